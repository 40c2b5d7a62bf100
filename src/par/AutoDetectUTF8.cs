/*
 * Repairs strings whose characters are the single bytes of UTF-8 text. Convert returns the input
 * unchanged unless two things hold: it has a character of 0x80 or above, and IsValidUTF8 accepts
 * the whole string as 1-, 2- or 3-byte sequences. Only then are the characters taken as bytes and
 * decoded. For example, the two characters 0xC3 0xA9 become "é".
 */
using System;
using System.Text;

namespace NntpApp.par
{
    public class AutoDetectUTF8
    {
        // no instances
        private AutoDetectUTF8()
        {
        }

        public static string Convert(string str)
        {
            // null
            if (str == null) return null;

            // not contains high ascii ?
            if (!ContainsHighBit(str)) return str;

            // not UTF-8 encoded
            if (!IsValidUTF8(str)) return str;

            // convert a string into a byte array
            byte[] bytes = new byte[str.Length];
            // The cast loses no bits, since IsValidUTF8 already rejected any character above 0xff.
            for (int i = 0; i < str.Length; i++)
                bytes[i] = (byte) str[i];

            // convert a byte array containing UTF-8 to a unicode string
            try
            {
                return Encoding.UTF8.GetString(bytes);
            }
            catch(Exception)
            {
                return str;
            }
        }

        private static bool ContainsHighBit(string str) 
        {
            foreach (char ch in str)
                if (ch >= 0x80)
                    return true;
            return false;
        }

        /// <summary>
        /// Checks only each lead byte's pattern and that the right number of 10xxxxxx bytes follow
        /// it.
        /// </summary>
        private static bool IsValidUTF8(string str) 
        {
            int len = str.Length;

            // Stray continuation bytes (10xxxxxx) and 4-byte leads both fall to the final else and
            // reject the string.
            for (int i = 0; i < len; i++) 
            {
                char ch = str[i];

                // 0xxxxxxx
                if (ch < 0x80)
                    continue;

                // non ascii, more 8 bites ?
                if (ch > 0xff) 
                    return false;

                // 110xxxxx 10xxxxxx
                if ((ch & 0xe0) == 0xc0) 
                {
                    // A 2-byte lead at the last index has no room for its continuation byte.
                    if (i + 1 >= len)
                        return false;
                    if ((str[i + 1] & 0xc0) != 0x80)
                        return false;
                    // Skips the continuation byte just checked; the 3-byte case below skips two.
                    i++;
                }
                    // 1110xxxx 10xxxxxxx 10xxxxxxx
                else if ((ch & 0xf0) == 0xe0) 
                {
                    if (i + 2 >= len)
                        return false;
                    if ((str[i + 1] & 0xc0) != 0x80)
                        return false;
                    if ((str[i + 2] & 0xc0) != 0x80)
                        return false;
                    i += 2;
                }
                    // 11110xxx
                else
                    return false;
            }

            return true;
        }
    }
}
