using System.IO;
using NntpApp.par;

namespace NntpApp.nntp.verify
{
    /// <summary>
    /// Running CRC-32 (IEEE) as SFV files and yEnc trailers hold it, built on the table in CRC.
    /// </summary>
    public class CRC32
    {
        private uint crc = CRC.InitialCRC;

        public CRC32()
        {
        }

        public void Update(byte[] buffer, int offset, int count)
        {
            crc = CRC.UpdateBlock(crc, buffer, offset, count);
        }

        /// <summary>
        /// The finished CRC of all bytes so far as a signed int; "ffffffff" in an SFV file reads
        /// as -1 too.
        /// </summary>
        public int GetCRC()
        {
            return (int)CRC.Invert(crc);
        }

        public static int GetFileCRC(string path)
        {
            CRC32 crc = new CRC32();
            Stream stream = File.OpenRead(path);
            try
            {
                byte[] buf = new byte[64 * 1024];
                int r;
                while ((r = stream.Read(buf, 0, buf.Length)) > 0)
                    crc.Update(buf, 0, r);
            }
            finally
            {
                stream.Close();
            }
            return crc.GetCRC();
        }
    }
}
