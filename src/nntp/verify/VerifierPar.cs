/*
 * Reads the file list of a version-1 PAR file into VerifyFileInfo entries. GetFileInfos checks the
 * 8-byte signature and reads the file count at byte 56, followed by the offset of the first file
 * entry. It then calls ReadFileEntry once per file. Each call seeks to the shared offset and moves
 * it past its entry. Any malformed value throws, and the stream is closed either way.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using NntpApp.par;

namespace NntpApp.nntp.verify
{
    public class VerifierPar : Verifier
    {
        public VerifierPar()
        {
        }

        public override List<VerifyFileInfo> GetFileInfos(string verifyFile)
        {
            Stream stream = File.OpenRead(verifyFile);
            try
            {
                CheckHeader(stream);
                // The file count is the 64-bit value at byte 56, and the offset of the first entry
                // is the 64-bit value right after it.
                stream.Seek(56, SeekOrigin.Begin);
                long numFiles = ParUtil.ReadQWord(stream);
                // A count outside 0 to 255 throws; VerifyManager turns that into a null list.
                if (numFiles < 0 || numFiles > 255) 
                    throw new Exception("Invalid number of files: " + numFiles);
                long dataOffset = ParUtil.ReadQWord(stream);

                List<VerifyFileInfo> result = new List<VerifyFileInfo>();
                for (long i = 0; i < numFiles; i++)
                    result.Add(ReadFileEntry(stream, ref dataOffset));

                return result;
            }
            finally
            {
                stream.Close();
            }
        }

        private void CheckHeader(Stream stream)
        {
            string header = "PAR" + "\0" + "\0" + "\0" + "\0" + "\0";
            for (int i = 0; i < header.Length; i++)
            {
                char ch = header[i];
                if (stream.ReadByte() != ch) throw new Exception("Invalid Header");
            }
        }

        /// <summary>
        /// Each entry is 56 fixed bytes (entry size, status, file size, full MD5, MD5_16k) followed
        /// by the name.
        /// </summary>
        private VerifyFileInfo ReadFileEntry(Stream stream, ref long offset)
        {
            VerifyFileInfo fileInfo = new VerifyFileInfo();
            
            stream.Seek(offset, SeekOrigin.Begin);

            long fileEntrySize = ParUtil.ReadQWord(stream);
            // The entry size must cover the 56 fixed bytes and must fit between the offset and the
            // end of the stream.
            if (fileEntrySize < 56 || fileEntrySize > stream.Length - offset)
                throw new Exception("Invalid file entry size: " + fileEntrySize);
            long status = ParUtil.ReadQWord(stream);

            fileInfo.IsSize = true;
            fileInfo.Size = ParUtil.ReadQWord(stream);
            fileInfo.IsMD5 = true;
            fileInfo.MD5 = ParUtil.ReadByteArray(stream, 16);
            fileInfo.IsMD5_16k = true;
            fileInfo.MD5_16k = ParUtil.ReadByteArray(stream, 16);

            // The name fills the rest of the entry as 2-byte characters, low byte first: a 76-byte
            // entry gives (76 - 56) / 2 = 10 characters.
            long nameLength = (fileEntrySize - 56) / 2;
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < nameLength; i++)
            {
                char ch = (char) stream.ReadByte();
                ch |= (char)(stream.ReadByte() << 8);
                str.Append(ch);
            }
            fileInfo.Filename = str.ToString();

            // Moves the caller's offset so the next ReadFileEntry starts right after this entry.
            offset += fileEntrySize;
            return fileInfo;
        }
    }
}
