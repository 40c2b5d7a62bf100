/*
 * Groups a FileID with per-slice MD5 and CRC32 arrays.
 */
namespace NntpApp.par
{
    public class FileSlices
    {
        public MD5Hash FileID;
        public MD5Hash[] SliceMD5;
        public uint[] SliceCRC;
    }
}
