/*
 * Decodes the rest of an article as one plain-text file. FindStart fails when only blank lines
 * remain; otherwise it names the file after the subject ("text" if empty) plus ".txt" and marks a
 * single part covering all lines from the start index, which Decode then writes.
 */
using System;
using System.IO;
using System.Text;
using NntpApp.util;

namespace NntpApp.nntp.codec
{
	public class TextDecoder : Decoder
	{
		private static readonly System.Text.Encoding TextEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1");

		private string[] lines;
		private int index;

		public TextDecoder()
		{
		}
		
		public override string GetName()
		{
			return "text";
		}

		public override void Init(string[] lines, int index)
		{
			this.lines = lines;
			this.index = index;
		}
		
		public override bool FindStart(DecoderFileInfo info)
		{
			if (IsEmpty())
				// Only whitespace in text file
				return false;
			
			if (StringUtil.IsEmpty(info.Subject))
				info.Subject = "text";
			info.FileName = SecurityUtil.CheckFilename(info.Subject, true).Trim() + ".txt";
			info.LineBegin = index;
			info.LineEnd = lines.Length - 1;
			info.PartCount = 1;
			info.PartFileOffset = 0;
			info.PartIndex = 1;
			return true;
		}

		private bool IsEmpty()
		{
			for (int i = index; i < lines.Length; i++)
				if (StringUtil.IsNotEmpty(lines[i]))
					return false;
			return true;
		}
		
		public override void Decode(DecoderFileInfo info, Stream streamOut)
		{
			StringBuilder sb = new StringBuilder();
			// Lines are rejoined with CRLF and the whole text trimmed before ISO-8859-1 encoding.
			// index reaches the end here, so a second call writes nothing.
			for (; index < lines.Length; index++) {
				sb.Append(lines[index]).Append("\r\n");
			}
			string str = sb.ToString().Trim();
			byte[] buf = TextEncoding.GetBytes(str);
			streamOut.Write(buf, 0, buf.Length);
		}
	}
}
