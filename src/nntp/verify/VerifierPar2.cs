/*
 * Lists the file descriptions held in a PAR2 file. GetFileInfos walks packets from offset 0.
 * ReadPacket checks each packet's magic and length, reads its 16-byte type and advances the shared
 * offset by the packet length. Packets whose type is the file description type go to ReadFileInfo.
 * The walk ends at the first position without a valid packet header, including the end of the
 * file, so anything after a damaged packet is not read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using NntpApp.par;

namespace NntpApp.nntp.verify
{
    public class VerifierPar2 : Verifier
    {
        /// <summary>
        /// Position and size of one packet; OffsetData and LengthData describe the body after the
        /// 64-byte header.
        /// </summary>
        private class Packet
        {
            public const string Type_FileDescription = "PAR 2.0\0FileDesc";
            public long OffsetData;
            public long Length;
            public long LengthData;
            public string Type;
        }

        public VerifierPar2()
        {
        }

        public override List<VerifyFileInfo> GetFileInfos(string verifyFile)
        {
            List<VerifyFileInfo> list = new List<VerifyFileInfo>();

            Stream stream = File.OpenRead(verifyFile);
            try
            {
                long offset = 0;
                while (true)
                {
                    Packet packet = ReadPacket(stream, ref offset);
                    if (packet == null) break;
                    if (packet.Type.Equals(Packet.Type_FileDescription))
                    {
                        VerifyFileInfo verifyInfo = ReadFileInfo(stream, packet);
                        if (verifyInfo != null) list.Add(verifyInfo);
                    }
                }
            }
            finally
            {
                stream.Close();
            }
            return list;
        }

        /// <summary>
        /// Header layout: 8 bytes of magic, an 8-byte length, 32 skipped bytes and a 16-byte type.
        /// </summary>
        private const int LengthHeader = 64;

        private Packet ReadPacket(Stream stream, ref long offset)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            string header = "PAR2" + "\0" + "PKT";
            for (int i = 0; i < header.Length; i++)
            {
                char ch = header[i];
                if (stream.ReadByte() != ch)
                    return null;
            }

            Packet packet = new Packet();
            packet.Length = ParUtil.ReadQWord(stream);
            // A length below the header size or reaching past the end of the stream ends the
            // packet list, like a bad magic does.
            if (packet.Length < LengthHeader || packet.Length > stream.Length - offset)
                return null;

            // Skips 32 header bytes so the type is read from header offset 48.
            stream.Seek(32, SeekOrigin.Current);

            StringBuilder buf = new StringBuilder();
            for (int i = 0; i < 16; i++)
                buf.Append((char)stream.ReadByte());
            packet.Type = buf.ToString();

            packet.OffsetData = offset + LengthHeader;
            packet.LengthData = packet.Length - LengthHeader;
            offset += packet.Length;
            return packet;
        }

        private VerifyFileInfo ReadFileInfo(Stream stream, Packet packet)
        {
            // Skips the first 16 body bytes. The MD5, MD5_16k and size then take 40 bytes, so the
            // name starts at body offset 56.
            stream.Seek(packet.OffsetData + 16, SeekOrigin.Begin);
            VerifyFileInfo verifyInfo = new VerifyFileInfo();
            verifyInfo.IsMD5 = true;
            verifyInfo.MD5 = ParUtil.ReadByteArray(stream, 16);
            verifyInfo.IsMD5_16k = true;
            verifyInfo.MD5_16k = ParUtil.ReadByteArray(stream, 16);
            verifyInfo.IsSize = true;
            verifyInfo.Size = ParUtil.ReadQWord(stream);
            StringBuilder str = new StringBuilder();
            // Name bytes become characters one at a time and stop at the first zero, so padding is
            // dropped: a 68-byte body allows at most 12 name bytes.
            int len = (int)packet.LengthData - 56;
            for (int i = 0; i < len; i++)
            {
                char ch = (char) stream.ReadByte();
                if (ch == 0) break;
                str.Append(ch);
            }
            verifyInfo.Filename = str.ToString();
            return verifyInfo;
        }
    }
}
