/*
 * Groups exception types for failures to rename, read and write a file. Each stores the path in
 * File and also passes it as the message, with the cause as inner exception where one is given.
 */
using System;

namespace NntpApp.par
{
    public class Errors
    {
        private Errors()
        {
        }

        public class RenameFileException : Exception
        {
            public string File;
            public RenameFileException(string file) : base(file) { this.File = file; }
            public RenameFileException(string file, Exception e) : base(file, e) { this.File = file; }
        }

        public class ReadFileException : Exception
        {
            public string File;
            public ReadFileException(string file, Exception e) : base(file, e) { this.File = file; }
        }

        public class WriteFileException : Exception
        {
            public string File;
            public WriteFileException(string file, Exception e) : base(file, e) { this.File = file; }
        }
    }
}
