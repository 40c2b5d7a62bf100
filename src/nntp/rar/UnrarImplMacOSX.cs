/*
 * Wraps the native unrar library through P/Invoke to open a RAR archive, walk its entries and
 * extract or skip each one. Open fills an RAROpenArchiveDataEx, turns the listed failure codes
 * into exceptions, stores the native handle, registers RARCallback and applies the password.
 * ReadHeader then loads the next entry into currentFile, and Skip or Extract act on that entry.
 * During processing the library calls RARCallback, which routes volume changes, data blocks and
 * password requests to the base-class hooks. archiveHandle is the shared state: zero means no
 * archive is open, and Close and Dispose reset it to zero.
 */
using System;
using System.Runtime.InteropServices;
using NntpApp.util;
using System.IO;

namespace NntpApp.nntp.rar {
    /// <summary>
    /// Encapsulates the functionality necessary to extract .rar archives.
    /// </summary>
    public class UnrarImplMacOSX : Unrar {

        #region win32 API declarations

        /// <summary>
        /// Holds the UNRAR.DLL header structure (__RAROpenArchiveDataEx)
        /// </summary>
        public struct RAROpenArchiveDataEx
        {
            /// <summary>
            /// Passed as a pointer to an ANSI string, and Open appends an explicit NUL to the name.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string        ArcName;
            public uint          OpenMode;
            public uint          OpenResult;
            [MarshalAs(UnmanagedType.LPStr)]
            public string        CmtBuf;
            public uint          CmtBufSize;
            public uint          CmtSize;
            public uint          CmtState;
            public uint          Flags;
            /// <summary>
            /// A fixed inline block of 32 values, and Initialize allocates exactly that many.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public uint[]		Reserved;

            public void Initialize() 
            {
                // The comment buffer is 65536 NUL characters, and CmtBufSize reports the same
                // count to the library.
                CmtBuf = new string('\0', 65536);
                CmtBufSize = 65536;
                Reserved = new uint[32];
            }
        }

        /// <summary>
        /// Holds the UNRAR.DLL header structure (__RARHeaderDataEx)
        /// </summary>
        public struct RARHeaderDataEx
        {
            /// <summary>
            /// A fixed-size inline buffer of 1024 characters that the library fills in place.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=1024)]
            public string        ArcName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=1024)]
            public string        FileName;
            public uint          Flags;       
            public uint          PackSize;    
            /// <summary>
            /// The high 32 bits of the packed size, combined with PackSize in ReadHeader.
            /// UnpSizeHigh works the same way for the unpacked size.
            /// </summary>
            public uint          PackSizeHigh;
            public uint          UnpSize;     
            public uint          UnpSizeHigh; 
            public uint          HostOS;      
            public uint          FileCRC;     
            public uint          FileTime;    
            public uint          UnpVer;      
            public uint          Method;      
            public uint          FileAttr;    
            [MarshalAs(UnmanagedType.LPWStr)]
            public string        CmtBuf;      
            public uint          CmtBufSize;  
            public uint          CmtSize;     
            public uint          CmtState;    
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=1024)]
            public uint[]		 Reserved;    

            public void Initialize() 
            {
                CmtBuf = new string('\0', 65536);
                CmtBufSize = 65536;
            }
        }

        /// <summary>
        /// Specified a callback's message 
        /// </summary>
        private delegate int UNRARCallback(uint msg, int UserData, IntPtr p1, int p2);


        /// <summary>
        /// Unmanaged UNRARDLL.DLL call
        /// </summary>
        [DllImport("unrar.dll")]
        private static extern IntPtr RAROpenArchive(ref RAROpenArchiveDataEx archiveData);

        /// <summary>
        /// Unmanaged UNRARDLL.DLL call
        /// </summary>
        [DllImport("unrar.dll")]
        private static extern int RARCloseArchive(IntPtr hArcData);

        /// <summary>
        /// Unmanaged UNRARDLL.DLL call
        /// </summary>
        [DllImport("unrar.dll")]
        private static extern int RARReadHeader(IntPtr hArcData, ref RARHeaderDataEx headerData);

        /// <summary>
        /// Unmanaged UNRARDLL.DLL call
        /// </summary>
        [DllImport("unrar.dll")]
        private static extern int RARProcessFile(IntPtr hArcData, int operation, 
            [MarshalAs(UnmanagedType.LPTStr)] string destPath,
            [MarshalAs(UnmanagedType.LPTStr)] string destName);

        [DllImport("unrar.dll")]
        private static extern void RARSetCallback(IntPtr hArcData, UNRARCallback callback, int userData);

        [DllImport("unrar.dll")]
        private static extern void RARSetPassword(IntPtr hArcData, [MarshalAs(UnmanagedType.LPStr)] string password);


        #endregion

        #region private members
        private ArchiveFlags archiveFlags;
        /// <summary>
        /// Holds the delegate for the object's lifetime so the native side can keep using the
        /// pointer it received in RARSetCallback.
        /// </summary>
        private UNRARCallback callback;
        /// <summary>
        /// Zero means no archive is open. Close, Dispose, the Password setter and ReadHeader all
        /// test this field.
        /// </summary>
        private IntPtr archiveHandle = new IntPtr(0);
        /// <summary>
        /// Nothing in this class changes this flag, so Open always takes the branch that allocates
        /// a comment buffer.
        /// </summary>
        private bool retrieveComment = true;
        /// <summary>
        /// An empty password means Open makes no RARSetPassword call.
        /// </summary>
        private string password = string.Empty;
        private RARHeaderDataEx header = new RARHeaderDataEx();
        #endregion

        #region instance methods
        public UnrarImplMacOSX() 
        {
            // The delegate is created once here and reused for every archive this instance opens.
            this.callback = new UNRARCallback(this.RARCallback);
        }

        public UnrarImplMacOSX(string archivePathName):this()
        {
            ArchivePathName = archivePathName;
        }




        /// <summary>
        /// Closes the handle without checking the result and ignores the disposing flag.
        /// </summary>
        public override void Dispose(bool disposing) 
        {
            if (archiveHandle != IntPtr.Zero) 
            {
                RARCloseArchive(archiveHandle);
                archiveHandle = IntPtr.Zero;
            }
        }

        public override string Password
        {
            get { return password; }
            set
            {
                password = value;
                // On an open archive the new password takes effect at once; otherwise Open applies
                // it later.
                if (archiveHandle != IntPtr.Zero) RARSetPassword(archiveHandle, value);
            }
        }



        /// <summary>
        /// Close currently open .rar file.
        /// </summary>
        public override void Close() 
        {
            AppLog.Trace("unrar", "UnRar.Close()");
            // Calling Close with nothing open does nothing.
            if (archiveHandle == IntPtr.Zero) return;
            int result = RARCloseArchive(archiveHandle);
            // Only a zero result clears the handle. A nonzero code goes to ProcessFileError and
            // the handle is left as it was.
            if (result != 0) ProcessFileError(result);
            else archiveHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Open specified .rar file
        /// </summary>
        /// <exception cref="IOException">Thrown if the archive name was not specified or the archive could not be opened</exception>
		public void Open() 
        {
            // An empty ArchivePathName throws before any native call is made.
            if (ArchivePathName.Length == 0) throw new IOException("Archive name has not been set.");
            Open(ArchivePathName, OpenMode.Extract);
        }

        public override void Open(string archivePathName, OpenMode openMode) 
        {
            IntPtr result = IntPtr.Zero;
            // Opening a second archive first closes the one that is already open.
            if (archiveHandle != IntPtr.Zero) Close();

            this.ArchivePathName = archivePathName;

            // Set up open structure

            RAROpenArchiveDataEx openArchiveData = new NntpApp.nntp.rar.UnrarImplMacOSX.RAROpenArchiveDataEx();
            openArchiveData.Initialize();
            // The explicit NUL terminates the ANSI name passed to the library.
            openArchiveData.ArcName = this.ArchivePathName + '\0';
            openArchiveData.OpenMode = (uint)openMode;
            // open with comment
            if (retrieveComment)
            {
                openArchiveData.CmtBuf = new string('\0', 65536);
                openArchiveData.CmtBufSize = 65536;
            }
            // open without comment
            else
            {
                openArchiveData.CmtBuf = null;
                openArchiveData.CmtBufSize = 0;
            }

            // Try to open file
            result = RAROpenArchive(ref openArchiveData);
            // Only the four listed codes throw. Any other nonzero OpenResult falls through, and
            // the returned handle is stored anyway.
            if (openArchiveData.OpenResult != (uint)RarError.Success)
            {
                switch ((RarError)openArchiveData.OpenResult)
                {
                    case RarError.InsufficientMemory: throw new OutOfMemoryException(Unrar.Err(1));
                    case RarError.BadData: throw new IOException(Unrar.Err(2));
                    case RarError.BadArchive: throw new IOException(Unrar.Err(3));
                    case RarError.OpenError: throw new IOException(Unrar.Err(4));
                }
            }

            // Set the variables if everything went ok
            archiveHandle = result;
            archiveFlags = (ArchiveFlags)openArchiveData.Flags;

            //Specify the callback routine
            RARSetCallback(archiveHandle, this.callback, this.GetHashCode());

			// check if the comment has been retrieved
            if (openArchiveData.CmtState == 1)
                comment = openArchiveData.CmtBuf.ToString();

            if (password.Length != 0)
                RARSetPassword(archiveHandle, password);
            // Reports the first volume through the same hook that RARCallback uses for later
            // volumes.
            OnNewVolume(ArchivePathName);
        }

        /// <summary>
        /// Call this method to read the next entry in the .rar file (the header for the next file).
        /// Return true if another file was found in the archive, or false if no more files found.
        /// </summary>
        /// <returns>True if next entry was successfully read, otherwise false if no more files in .rar archive</returns>
        /// <exception cref="IOException">Thrown if the archive was not open or the header could not be read</exception>
        public override bool ReadHeader() 
        {
            if (archiveHandle == IntPtr.Zero) throw new IOException("Archive is not open.");
            // A fresh header each time, with its comment buffer set by Initialize, so no fields
            // carry over from the previous entry.
            this.header = new RARHeaderDataEx();
            header.Initialize();
            this.currentFile = null;

            int result = RARReadHeader(archiveHandle, ref header);
            AppLog.Trace("unrar", "result of RARReadHeader is "+result);
            // EndOfArchive ends iteration normally and BadArchive throws. Other nonzero codes are
            // not checked and go on to build an entry.
            if (result == (int)RarError.EndOfArchive) return false;
            if (result == (int)RarError.BadArchive) throw new IOException(Unrar.Err(5));

            if ((header.Flags & (uint)FileFlags.SplitBefore) != 0 && currentFile != null) 
                currentFile.ContinuedFromPrevious = true;
            else 
            {
                currentFile = new RARFileInfo();
                
                currentFile.FileName = header.FileName.ToString();
                if ((header.Flags & (uint)FileFlags.SplitAfter) != 0)
                    currentFile.ContinuedOnNext = true;
			
                // The long cast avoids uint overflow. For example, PackSizeHigh 1 and PackSize 5
                // give 4294967296 + 5 = 4294967301.
                if (header.PackSizeHigh != 0)
                    currentFile.PackedSize = (long)header.PackSizeHigh * 0x100000000 + header.PackSize;
                else
                    currentFile.PackedSize = header.PackSize;

                if (header.UnpSizeHigh != 0)
                    currentFile.UnpackedSize = (long)header.UnpSizeHigh * 0x100000000 + header.UnpSize;
                else
                    currentFile.UnpackedSize = header.UnpSize;

                currentFile.HostOS       = (int)header.HostOS;
                currentFile.FileCRC      = header.FileCRC;
                // FileTime arrives in packed MS-DOS date/time form and is converted to a managed
                // time.
                currentFile.FileTime     = FromMSDOSTime(header.FileTime);
                currentFile.VersionToUnpack = (int)header.UnpVer;
                currentFile.Method       = (int)header.Method;
                currentFile.FileAttributes = (int)header.FileAttr;
                currentFile.BytesExtracted = 0;

                // The entry is marked as a directory only when all three bits in 0xe0 are set.
                if ((header.Flags & 0xe0) == 0xe0)
                    currentFile.IsDirectory = true;

                // without this check, the unrar handler goes into an infinite loop.
                if (header.FileTime == 0 && header.FileCRC == 0 && currentFile.FileName == String.Empty)
                    return false;

                // Fires only after currentFile is fully filled in for the new entry.
                OnNewFile();
            }

            return true;
        }

        /// <summary>
        /// Skip current file
        /// </summary>
        public override void Skip() 
        {
            // Acts on the entry from the last successful ReadHeader. Empty destination strings are
            // passed because skipping writes nothing.
            int result = RARProcessFile(archiveHandle, (int)Operation.Skip, String.Empty, String.Empty);
            if (result != 0) ProcessFileError(result);	
        }
        
        /// <summary>
        /// Extract currently found file
        /// </summary>
        public override void Extract(string destinationPath, string destinationName) 
        {
            AppLog.Trace("extract", "UnRar.Extract to path="+destinationPath+" name="+destinationName);
            // Path and name go to the library unchanged, and a nonzero result is passed to
            // ProcessFileError.
            int result = RARProcessFile(archiveHandle, (int)Operation.Extract, destinationPath, destinationName);
            AppLog.Trace("extract", "UnRar.Extract finished. result= "+result);
            if (result != 0) ProcessFileError(result);
        }
        #endregion

        #region Utility methods

        /// <summary>
        /// Starts from -1 and returns it for unhandled messages. Exceptions are logged and not
        /// rethrown, so they never reach native code, and the method then returns whatever result
        /// was last assigned.
        /// </summary>
        private int RARCallback(uint msg, int UserData, IntPtr p1, int p2)
        {
            int result = -1;
            try {
            AppLog.Trace("unrar", "RARCallback");
            String volumeName= String.Empty;
            String nextVolume= String.Empty;
            switch ((CallbackMessages)msg) 
            {
                case CallbackMessages.VolumeChange:
                    AppLog.Trace("unrar", "RARCallback VolumeChange");    
                    // For volume messages, p1 points to the volume name as an ANSI string and p2
                    // holds the kind of volume message.
                    volumeName = Marshal.PtrToStringAnsi(p1); 
                    AppLog.Trace("unrar", "message = "+(VolumeMessage)(uint)p2+", Volume= "+volumeName);    
                      
                    if (p2 == (int) VolumeMessage.Notify) 
                    {
                        // The hook's return value goes straight back to the library.
                        result = OnNewVolume(volumeName);
                    }
                    else if (p2 == (int) VolumeMessage.Ask) 
                    {
                        AppLog.Trace("unrar", "RARCallback: ask() "+nextVolume);
                        nextVolume = OnMissingVolume(volumeName);
                        AppLog.Trace("unrar", "after OnMissingVolume");
                        AppLog.Trace("unrar", "OnMissingVolume() returns "+nextVolume);
                        // An empty answer from OnMissingVolume returns -1 to the library.
                        if (nextVolume.Length == 0)
                        {
                            result = -1;
                        }
                        else
                        {
                            // A different name is copied into the native buffer one byte per
                            // character (only the low byte of each char), then NUL-terminated. If
                            // the name is unchanged, the buffer is left as it is and 1 is still
                            // returned.
                            if (nextVolume != volumeName) {
                                for (int i = 0; i < nextVolume.Length; i++)
                                {
                                    Marshal.WriteByte(p1, i, (byte)nextVolume[i]);
                                }
                                Marshal.WriteByte(p1, nextVolume.Length, 0);
                            }
                            result = 1;
                        }
                        AppLog.Trace("unrar", "RARCallback returns "+result);
                    }        
                    break;               
                case CallbackMessages.ProcessData:
                    AppLog.Trace("unrar", "RARCallback ProcessData");
                    // p1 points to the data block and p2 gives its size, and both are forwarded to
                    // the hook.
                    result = OnDataAvailable(p1, p2);
                    break;
                case CallbackMessages.NeedPassword:
                    AppLog.Trace("unrar", "RARCallback NeedPassword");
                    // p1 and p2 are passed unchanged to OnPasswordRequired, whose return value
                    // goes back to the library.
                    result = OnPasswordRequired(p1, p2);
                    break;
            }
            } catch (Exception e) {
                AppLog.Log(e);
            }
            return result;
        }


        #endregion Utility methods

    }

}
