/*
 * Encodes and decodes the values of a remote call over one stream. Writes go byte by byte through
 * an RpcWriteStream wrapper and reach the underlying stream on Flush. Reads pull through a
 * 4096-byte buffer that can switch to gzip decompression. Integers are big-endian, lists carry a
 * flag before each element, and received strings are cached under sequential IDs so a later
 * message can refer to one by number.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using Ionic.Zlib;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class RpcStream
    {
        /// <summary>
        /// Checked on every refill. Once a gzip reader exists it stays in use until
        /// EndOfMethodCall, even if this is turned off.
        /// </summary>
        public bool EnableGZipCompression;
        private Stream streamBase;
        private Stream streamRead;
        private Stream streamReadGZip;
        private Stream streamWrite;
        private int bufInSize;
        private int bufInOff;
        /// <summary>
        /// Received strings keyed by the ID they were given on arrival; both ends must number
        /// strings in the same order.
        /// </summary>
        private Map<int, string> idToString = new Map<int, string>();
        private int nextID = 1;
        private byte[] bufIn = new byte[4096];

        public RpcStream(Stream stream)
        {
            streamBase = stream;
            streamRead = stream;
            streamReadGZip = null;
            streamWrite = new RpcWriteStream(stream);
        }

        public void Flush()
        {
            streamWrite.Flush();
        }

        public void Close()
        {
            streamBase.Close();
        }

        private void Out(int b)
        {
            streamWrite.WriteByte((byte)b);
        }

        /// <summary>
        /// Returns the next byte as 0 to 255, refilling the buffer when it is used up.
        /// </summary>
        private int In()
        {
            if (bufInOff >= bufInSize) RefillInBuffer();
            return bufIn[bufInOff++] & 0xff;
        }

        private void RefillInBuffer()
        {
            if (EnableGZipCompression)
            {
                // The gzip reader is created on first use and leaves the underlying stream open,
                // so closing it in EndOfMethodCall does not close the connection.
                if (streamReadGZip == null) streamReadGZip = new GZipStream(streamRead, CompressionMode.Decompress, true);
                bufInSize = streamReadGZip.Read(bufIn, 0, bufIn.Length);
            }
            else bufInSize = streamRead.Read(bufIn, 0, bufIn.Length);

            bufInOff = 0;
            // A read of zero bytes means the stream has ended, which surfaces as
            // EndOfStreamException rather than as a zero value.
            if (bufInSize <= 0) throw new EndOfStreamException();
        }

        public void EndOfMethodCall()
        {
            if (streamReadGZip != null)
            {
                streamReadGZip.Close();
                streamReadGZip = null;
            }
        }

        /// <summary>
        /// Only the low 16 bits are sent, high byte first: 0x1234 goes out as 0x12 then 0x34.
        /// </summary>
        public void SendWord(int w)
        {
            Out(w >> 8);
            Out(w);
        }

        public int GetWord()
        {
            int high = In();
            int low = In();
            // Bytes 0x01 then 0x02 give 258.
            return (high << 8) | low;
        }

        public void SendInt(int i)
        {
            Out(i >> 24);
            Out(i >> 16);
            Out(i >> 8);
            Out(i);
        }

        public int GetByte()
        {
            return In();
        }

        public int GetInt()
        {
            int i1 = In();
            int i2 = In();
            int i3 = In();
            int i4 = In();
            // Reassembles four bytes high first. 0xFF 0xFF 0xFF 0xFF yields -1 because the top
            // byte fills the sign bit.
            return (i1 << 24) | (i2 << 16) | (i3 << 8) | i4;
        }

        public void SendLong(long val)
        {
            // Emits eight bytes, shifting by 56, then 48, and so on down to 0, most significant
            // first.
            for (int i = 8 * 7; i >= 0; i -= 8) Out((int)(val >> i));
        }

        public long GetLong()
        {
            long val = 0;
            // Each byte is widened to long before shifting, so shifts of 32 and more keep their
            // bits.
            for (int i = 8 * 7; i >= 0; i -= 8) val |= (long)In() << i;
            return val;
        }

        public void SendString(string str)
        {
            // Null is sent as an empty string. The length counts UTF-16 code units, and each unit
            // is sent as two bytes.
            if (str == null) str = string.Empty;
            SendInt(str.Length);
            foreach (char c in str) SendWord(c);
        }

        public string GetString()
        {
            return GetString(512 * 1024);
        }

        public string GetString(int maxLength)
        {
            // A leading true flag means the string was seen before and only its ID follows.
            if (GetBool())
            {
                int id = GetInt();
                string str = idToString[id];
                if (str == null) throw new Exception("Internal error (string compression)");
                return str;
            }
            else
            {
                // At 2000 entries the map empties but nextID keeps counting, so earlier IDs no
                // longer resolve. A new string takes the next ID even when the cache is cleared
                // right after it is stored.
                int id = nextID++;
                string str = Encoding.UTF8.GetString(GetByteArray(maxLength));
                idToString[id] = str;
                if (idToString.Count >= 2000) idToString.Clear();
                return str;
            }
        }

        public void SendStringA(string str)
        {
            SendInt(str.Length);
            foreach (char c in str) Out(c);
        }

        public string GetStringA()
        {
            return GetString();
        }

        public void SendBool(bool val)
        {
            Out(!val ? 0 : 1);
        }

        public bool GetBool()
        {
            return In() != 0 ? true : false;
        }

        public void SendDate(DateTime date)
        {
            // Only Ticks are sent, so the DateTimeKind is not carried across.
            SendLong(date.Ticks);
        }

        public DateTime GetDate()
        {
            return new DateTime(GetLong());
        }

        public byte[] GetByteArray(int maxLength)
        {
            int length = GetInt();

            // Negative or oversized lengths are rejected before allocating, so a bad length cannot
            // force a large buffer.
            if (length < 0 || length > maxLength)
                throw new Exception("Invalid byte array length: " + length);

            if (length == 0) return new byte[0];
            byte[] buffer = new byte[length];

            int bufferOff = 0;

            while (length > 0)
            {
                // Copies straight from the input buffer in chunks, refilling as needed, instead of
                // reading one byte at a time.
                if (bufInOff >= bufInSize) RefillInBuffer();

                int copySize = Math.Min(length, bufInSize - bufInOff);
                Array.Copy(bufIn, bufInOff, buffer, bufferOff, copySize);
                bufferOff += copySize;
                length -= copySize;
                bufInOff += copySize;
            }

            return buffer;
        }

        public void SendByteArray(byte[] data, int off, int len)
        {
            // Null data is sent as length zero, which the reader receives as an empty array.
            if (data == null)
            {
                SendInt(0);
                return;
            }

            SendInt(len);
            // Goes through the same write stream as Out, so order relative to earlier values is
            // kept.
            streamWrite.Write(data, off, len);
        }

        public void SendLongList(IEnumerable<long> list)
        {
            // Each element is preceded by true and the list ends with false. A null list sends
            // only the false, the same as an empty one.
            if (list != null)
            {
                foreach (long val in list)
                {
                    SendBool(true);
                    SendLong(val);
                }
            }

            SendBool(false);
        }

        public void SendIntList(IEnumerable<int> list)
        {
            if (list != null)
            {
                foreach (int val in list)
                {
                    SendBool(true);
                    SendInt(val);
                }
            }

            SendBool(false);
        }
    }
}
