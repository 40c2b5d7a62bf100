using System;

namespace NntpApp.nntp.rar {
    /// <summary>
    /// One entry of a rar archive as read from its header. BytesExtracted counts the unpacked
    /// bytes of this entry while it is extracted.
    /// </summary>
    public class RARFileInfo
    {
        public string FileName;
        public bool ContinuedFromPrevious;
        public bool ContinuedOnNext;
        public bool IsDirectory;
        public long PackedSize;
        public long UnpackedSize;
        public int HostOS;
        public uint FileCRC;
        public DateTime FileTime;
        public int VersionToUnpack;
        public int Method;
        public int FileAttributes;
        public long BytesExtracted;
    }
}
