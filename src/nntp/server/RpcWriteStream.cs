/*
 * Output wrapper for RpcStream that writes a two-byte header before the first block. It then
 * scrambles every block with a rolling 20-byte table before passing it to the wrapped stream. The
 * table and its index persist across blocks, so the reader must see the bytes in exactly the order
 * they were written.
 */
using System.IO;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class RpcWriteStream : BlockWriteStream
    {
        private Stream stream;
        private byte[] table;
        private int tableIndex;
        private bool firstBlock = true;

        public RpcWriteStream(Stream stream)
            : base(4096)
        {
            this.stream = stream;
            table = new byte[]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00
            };
            tableIndex = 0;
        }

        protected override void WriteBlock(byte[] buffer, int offset, int count)
        {
            if (firstBlock)
            {
                firstBlock = false;
                // The header bytes are written once, unscrambled, ahead of the first block's data.
                stream.WriteByte(0xff);
                stream.WriteByte(0x01);
            }

            // Scrambling happens in place, so the buffer handed in by the base class is changed.
            Scramble(buffer, offset, count);
            stream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            base.Flush();
            stream.Flush();
        }

        public override void Close()
        {
            base.Close();
            stream.Close();
        }

        private void Scramble(byte[] buffer, int offset, int count)
        {
            byte[] table = this.table;
            int tableIndex = this.tableIndex;
            int tableSize = this.table.Length;

            for (int i = offset; i < offset + count; i++)
            {
                byte val = buffer[i];
                // Each byte is XORed with the current entry, then its original value is added to
                // that entry, wrapping at 256. An entry of 5 and a byte of 3 send 6 and leave the
                // entry at 8.
                buffer[i] = (byte)(val ^ table[tableIndex]);
                table[tableIndex++] += val;
                // The index wraps after the 20th entry and carries over to the next call.
                if (tableIndex >= tableSize) tableIndex = 0;
            }

            this.tableIndex = tableIndex;
        }
    }
}
