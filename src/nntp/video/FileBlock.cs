using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NntpApp.nntp.audio;
using NntpApp.nntp.rar;

namespace NntpApp.nntp.video
{
    /// <summary>
    /// A stretch of playable bytes: Data in memory, or Length bytes at Offset of the file.
    /// </summary>
    public class FileBlock
    {
        public byte[] Data;
        public long Offset;
        public long Length;

        /// <summary>
        /// The playable bytes of one file in play order. A rar volume (format 1.5 to 4) gives the
        /// stored data of each uncompressed, unencrypted playable entry, also the pieces that
        /// continue from or on another volume; any other file is one block as a whole. An empty
        /// list means nothing in the file can be played (e.g. packed entries or RAR 5 volumes).
        /// </summary>
        public static List<FileBlock> ExtractBlocks(string path)
        {
            List<FileBlock> blocks = new List<FileBlock>();
            using (Stream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long fileLength = stream.Length;
                if (!UnRarUtil.FileHasRarHeader(path))
                {
                    if (fileLength > 0)
                        blocks.Add(CreateBlock(0, fileLength));
                    return blocks;
                }

                // RAR 5 continues the signature with 01 00 instead of 00.
                stream.Position = 6;
                if (stream.ReadByte() != 0)
                    return blocks;

                BinaryReader reader = new BinaryReader(stream);
                long pos = 0; // the 7-byte marker reads as a block of its own
                while (pos + 7 <= fileLength)
                {
                    stream.Position = pos;
                    reader.ReadUInt16(); // header crc
                    byte type = reader.ReadByte();
                    ushort flags = reader.ReadUInt16();
                    ushort headSize = reader.ReadUInt16();
                    if (headSize < 7)
                        break;
                    long addSize = 0;
                    if (type == 0x74) // file header
                    {
                        long packSize = reader.ReadUInt32();
                        reader.ReadBytes(4 + 1 + 4 + 4 + 1); // unpacked size, host os, crc, time, version
                        byte method = reader.ReadByte();
                        ushort nameSize = reader.ReadUInt16();
                        reader.ReadUInt32(); // attributes
                        if ((flags & 0x100) != 0) // 64-bit sizes
                        {
                            packSize |= (long)reader.ReadUInt32() << 32;
                            reader.ReadUInt32();
                        }
                        string name = Encoding.Default.GetString(reader.ReadBytes(nameSize));
                        // Unicode names follow the plain name after a zero byte.
                        int zero = name.IndexOf('\0');
                        if (zero != -1)
                            name = name.Substring(0, zero);
                        addSize = packSize;

                        bool stored = method == 0x30;
                        bool encrypted = (flags & 0x04) != 0;
                        bool directory = (flags & 0xe0) == 0xe0;
                        if (stored && !encrypted && !directory && packSize > 0 && Player.CanPlayFile(name))
                            blocks.Add(CreateBlock(pos + headSize, packSize));
                    }
                    else if ((flags & 0x8000) != 0) // block carries data after its header
                    {
                        addSize = reader.ReadUInt32();
                    }
                    if (type == 0x7b) // end of archive
                        break;
                    pos += headSize + addSize;
                }
            }
            return blocks;
        }

        private static FileBlock CreateBlock(long offset, long length)
        {
            FileBlock block = new FileBlock();
            block.Offset = offset;
            block.Length = length;
            return block;
        }
    }
}
