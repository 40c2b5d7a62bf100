using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NntpApp.util;

namespace NntpApp.nntp.rar {
    /// <summary>
    /// Answer to a password request: ContinueOperation false stops the extraction.
    /// </summary>
    public class PasswordRequiredEventArgs : EventArgs
    {
        public string Password = string.Empty;
        public bool ContinueOperation = false;
    }

    /// <summary>
    /// BytesExtracted is the running total of the current entry; it starts again at 0 for each
    /// entry.
    /// </summary>
    public class ExtractionProgressEventArgs : EventArgs
    {
        public long BytesExtracted;
    }

    public delegate void PasswordRequiredHandler(object sender, PasswordRequiredEventArgs e);
    public delegate void ExtractionProgressHandler(object sender, ExtractionProgressEventArgs e);

    /// <summary>
    /// Base of the unrar library wrappers: the open/read/extract cycle is left to the
    /// implementation, the library callbacks end in the On* methods here. A callback result of 1
    /// lets the library go on, -1 aborts.
    /// </summary>
    public abstract class Unrar : IDisposable {

        public enum OpenMode
        {
            List = 0,
            Extract = 1
        }

        protected enum Operation
        {
            Skip = 0,
            Test = 1,
            Extract = 2
        }

        /// <summary>
        /// Index 0 is the fallback for unknown codes; 1 to 5 are fixed by the implementations
        /// (open failures and a broken header).
        /// </summary>
        private static readonly string[] errors = {
            "Unknown error",
            "Not enough memory",
            "Archive data is damaged (CRC error)",
            "File is not a valid archive",
            "Archive could not be opened",
            "Archive header is broken",
            "Unknown archive format",
            "File could not be created",
            "File could not be closed",
            "File could not be read",
            "File could not be written"
        };

        public event PasswordRequiredHandler PasswordRequired;
        public event ExtractionProgressHandler ExtractionProgress;

        protected string comment = string.Empty;
        protected RARFileInfo currentFile;
        private string archivePathName = string.Empty;
        private string password = string.Empty;

        public string ArchivePathName
        {
            get { return archivePathName; }
            set { archivePathName = value; }
        }

        /// <summary>
        /// The entry of the last ReadHeader, or null.
        /// </summary>
        public RARFileInfo CurrentFile
        {
            get { return currentFile; }
        }

        public virtual string Password
        {
            get { return password; }
            set { password = value; }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public abstract void Dispose(bool disposing);

        public abstract void Close();

        public abstract void Open(string archivePathName, OpenMode openMode);

        /// <summary>
        /// Reads the next entry into CurrentFile; false at the end of the archive.
        /// </summary>
        public abstract bool ReadHeader();

        public abstract void Skip();

        public abstract void Extract(string destinationPath, string destinationName);

        /// <summary>
        /// Extracts the current entry to the full path destinationName.
        /// </summary>
        public void Extract(string destinationName)
        {
            Extract(string.Empty, destinationName);
        }

        public static string Err(int index)
        {
            if (index < 0 || index >= errors.Length) index = 0;
            return errors[index];
        }

        /// <summary>
        /// MS-DOS date and time: seconds/2 in bits 0-4, minutes 5-10, hours 11-15, day 16-20,
        /// month 21-24, years since 1980 from bit 25. An invalid value gives DateTime.MinValue.
        /// </summary>
        protected static DateTime FromMSDOSTime(uint dosTime)
        {
            int sec = (int)(dosTime & 0x1f) * 2;
            int min = (int)(dosTime >> 5) & 0x3f;
            int hour = (int)(dosTime >> 11) & 0x1f;
            int day = (int)(dosTime >> 16) & 0x1f;
            int month = (int)(dosTime >> 21) & 0x0f;
            int year = (int)(dosTime >> 25) + 1980;
            try
            {
                return new DateTime(year, month, day, hour, min, sec);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Throws the exception for a library result code other than success.
        /// </summary>
        protected void ProcessFileError(int result)
        {
            switch ((RarError)result)
            {
                case RarError.Success:
                case RarError.EndOfArchive:
                    return;
                case RarError.InsufficientMemory: throw new OutOfMemoryException(Err(1));
                case RarError.BadData: throw new IOException(Err(2));
                case RarError.BadArchive: throw new IOException(Err(3));
                case RarError.OpenError: throw new IOException(Err(4));
                case RarError.UnknownFormat: throw new IOException(Err(6));
                case RarError.CreateError: throw new IOException(Err(7));
                case RarError.CloseError: throw new IOException(Err(8));
                case RarError.ReadError: throw new IOException(Err(9));
                case RarError.WriteError: throw new IOException(Err(10));
                default: throw new IOException(Err(0) + " (" + result + ")");
            }
        }

        /// <summary>
        /// A volume was opened; extraction always goes on.
        /// </summary>
        protected int OnNewVolume(string volume)
        {
            AppLog.Trace("unrar", "new volume " + volume);
            return 1;
        }

        /// <summary>
        /// The library asks for a volume it did not find: the path when it exists by now, else
        /// "" to abort.
        /// </summary>
        protected string OnMissingVolume(string volume)
        {
            if (volume != null && File.Exists(volume))
                return volume;
            return string.Empty;
        }

        /// <summary>
        /// p2 bytes of the current entry were unpacked; reported as the entry's running total.
        /// </summary>
        protected int OnDataAvailable(IntPtr p1, int p2)
        {
            long done = p2;
            if (currentFile != null)
            {
                currentFile.BytesExtracted += p2;
                done = currentFile.BytesExtracted;
            }
            ExtractionProgressHandler handler = ExtractionProgress;
            if (handler != null)
            {
                ExtractionProgressEventArgs e = new ExtractionProgressEventArgs();
                e.BytesExtracted = done;
                handler(this, e);
            }
            return 1;
        }

        /// <summary>
        /// p1 is the library's password buffer of p2 bytes. The listeners' answer is written
        /// into it, zero-terminated; without an answer the operation is aborted.
        /// </summary>
        protected int OnPasswordRequired(IntPtr p1, int p2)
        {
            PasswordRequiredHandler handler = PasswordRequired;
            if (handler == null)
                return -1;
            PasswordRequiredEventArgs e = new PasswordRequiredEventArgs();
            handler(this, e);
            if (!e.ContinueOperation || StringUtil.IsEmpty(e.Password))
                return -1;
            byte[] pwd = Encoding.Default.GetBytes(e.Password);
            int len = Math.Min(pwd.Length, p2 - 1);
            for (int i = 0; i < len; i++)
                Marshal.WriteByte(p1, i, pwd[i]);
            Marshal.WriteByte(p1, len, 0);
            return 1;
        }

        /// <summary>
        /// A header starting a new entry was read into currentFile.
        /// </summary>
        protected void OnNewFile()
        {
            AppLog.Trace("unrar", "new file " + currentFile.FileName);
        }
    }
}
