/*
 * Membership test for a fixed set of CRC32 values. A 65536-entry flag array indexed by the low 16
 * bits rejects most misses before the Map lookup.
 */
using NntpApp.util;

namespace NntpApp.par
{
    public class CRCHashSet
    {
        private const int SIZE = 65536;
        private const int SIZE_MASK = 65535;

        private uint[] crc32;
        private bool[] flags;
        private Map<uint, bool> Map; 

        public CRCHashSet(uint[] crc32)
        {
            this.crc32 = crc32;
            flags = new bool[SIZE];
            for (int i = 0; i < SIZE; i++)
                flags[i] = false;
            
            foreach (uint u in crc32)
                flags[u & SIZE_MASK] = true;

            Map = new Map<uint,bool>();
            foreach (uint u in crc32)
                Map[u] = true;
        }

        /// <summary>
        /// For 0x12345678, flags[0x5678] is checked first; the Map is consulted only when that flag
        /// is set.
        /// </summary>
        public bool Contains(uint test_crc)
        {
            if (!flags[test_crc & SIZE_MASK]) return false;
            return Map.ContainsKey(test_crc);
        }
    }
}
