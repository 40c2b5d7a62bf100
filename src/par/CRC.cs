/*
 * Table-driven reflected CRC-32, with helpers for updating over single bytes, blocks and runs of
 * zeros, and for sliding a fixed-length window one byte at a time. Inside the update functions the
 * value is in pre-inverted form, starting at InitialCRC, and Invert gives the final value. To
 * slide, the caller XORs windowMask into the final CRC, calls SlideChar with the entering and
 * leaving bytes, and XORs windowMask back. Test checks this against full recomputation.
 */
using System;

namespace NntpApp.par
{
    public class CRC
    {
        // CCITT polynomial
        private static uint[] CCITT_Table = GenerateCRC32Table(0xedb88320);

        public const uint InitialCRC = 0xffffffff;

        public CRC()
        {
        }

        /// <summary>
        /// Bitwise LSB-first division: each of the 256 entries is that byte value's remainder after
        /// 8 shifts.
        /// </summary>
        private static uint[] GenerateCRC32Table(uint polynomial)
        {
            uint[] Thetable = new uint[256];
            for (uint i = 0; i < 256; ++i)
            {
                uint r = i;
                for (int j = 0; j < 8; ++j)
                    r = (r >> 1) ^ ((r & 1) == 0 ? 0 : polynomial);
                Thetable[i] = r;
            }
            return Thetable;
        }

        /// <summary>
        /// Generates CRC table for sliding window operation, CRC of all zero string does not change if we remove a prefix of zero bytes.
        /// </summary>
        public static uint[] GenerateWindowTable(long window)
        {
            // Entry i is byte i's table term carried through window further zero bytes. This is
            // what that byte still contributes once window bytes have followed it, and SlideChar
            // XORs it out for the leaving byte.
            uint[] CRCTable = CCITT_Table;
            uint[] result = new uint[256];

            for (int i = 0; i < 256; i++)
            {
                uint c = CRCTable[i];
                for (long j = 0; j < window; j++)
                    c = ((c >> 8) & 0xffffff) ^ CRCTable[c & 255];
                result[i] = c;
            }

            return result;
        }


        /// <summary>
        /// Computes CRC of zero string with given length.
        /// </summary>
        public static uint ComputeWindowMask(long window)
        {
            // Gives the standard CRC of window zero bytes. XORing a final CRC of window bytes with
            // it leaves only the part that depends on the data, which is the part SlideChar
            // updates.
            uint crc = InitialCRC;
            for (; window > 0; window--)
                crc = Update(crc, 0);
            crc ^= InitialCRC;
            
            return crc;
        }


        public static uint Update(uint crc, byte ch)
        {
            return ((crc >> 8) & 0xffffff) ^ CCITT_Table[(crc ^ ch) & 255];
        }


        public static uint UpdateBlock(uint crc, byte[] buffer, int off, int len)
        {
            while (len-- > 0)
                crc = ((crc >> 8) & 0xffffff) ^ CCITT_Table[(crc ^ buffer[off++]) & 255];
            return crc;
        }


        public static uint UpdateZero(uint crc, long length)
        {
            // The table index is crc & 255 because XOR with a zero byte changes nothing.
            for (long i = 0; i < length; i++)
                crc = ((crc >> 8) & 0xffffff) ^ CCITT_Table[crc & 255];
            return crc;
        }


        public static uint SlideChar(uint crc, byte chNew, byte chOld, uint[] windowtable)
        {
            // With a 3-byte window holding "ABC", passing chNew 'D' and chOld 'A' yields the value
            // for "BCD".
            return ((crc >> 8) & 0xffffff) ^ CCITT_Table[(crc ^ chNew) & 255] ^ windowtable[chOld];
        }
        
        
        public static uint Invert(uint crc)
        {
            return crc ^ InitialCRC;
        }


        /// <summary>
        /// Self-check with a 200-byte window over random data. Each of 999 slides is compared with
        /// a full CRC of the same 200 bytes, and any mismatch prints "Error".
        /// </summary>
        private static void Test()
        {
            int windowSize = 200;
            uint[] windowTable = GenerateWindowTable(windowSize);
            uint windowMask = ComputeWindowMask(windowSize);
            byte[] buf = new byte[10000];
            Random num = new Random();
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (byte)num.Next(256);

            uint crc = Invert(UpdateBlock(InitialCRC, buf, 0, windowSize));
            for (int i = 1; i < 1000; i++)
            {
                uint newerCrc = Invert(UpdateBlock(InitialCRC, buf, i, windowSize));
                crc = windowMask ^ SlideChar(windowMask ^ crc, buf[windowSize + i - 1], buf[i - 1], windowTable);
                if (newerCrc != crc)
                    Console.WriteLine("Error");
            }
            Console.WriteLine("done");
        }
    }
}
