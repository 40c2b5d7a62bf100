/*
 * Decodes yEnc data. FindStart looks within 100 lines for an "=ybegin" header, parses it and an
 * optional "=ypart" line into key/value maps, fills DecoderFileInfo with name, size, part numbers
 * and byte range, and leaves index on the first data line. Decode converts lines until "=yend" and
 * stores its CRC values.
 */
using System;
using System.IO;
using System.Text;
using NntpApp.util;

namespace NntpApp.nntp.codec
{
	public class YEnc : Decoder
	{
		private static string[] YEncParams =
			{ "part=", "name=", "size=", "begin=", "end=", "total=", "size=", "crc32=", "pcrc32=", "line=" };

		private string[] lines;
		private int index;

		private byte[] tmpOut = new byte[128];

		public YEnc()
		{
		}
		
		public override string GetName()
		{
			return "yenc";
		}

		public override void Init(string[] lines, int index)
		{
			this.lines = lines;
			this.index = 0;
		}

		public override bool FindStart(DecoderFileInfo info)
		{
			int max = Math.Min(lines.Length, index + 100);
			while (index < max) {
				string line = lines[index];
				
				// Decode ybegin
				if (line.StartsWith("=ybegin ")) {
					Map<string, string> attr = GetAttributes(line, info);
					Map<string, string> attrPart = null;
					if (index + 1 < max && lines[index + 1].StartsWith("=ypart "))
						attrPart = GetAttributes(lines[index + 1], info);
					
					// A null name or non-numeric size rejects the header; missing part and total
					// default to 1 and -1.
					string name = attr["name"];
					if (name == null) {
						return false;
					}
					info.FileName = SecurityUtil.CheckFilename(name, true);
					
					if (!StringUtil.GetLong(attr["size"], out info.FileSize)) {
						return false;
					}
					if (!StringUtil.GetInt(attr["part"], out info.PartIndex))
						info.PartIndex = 1;
					if (!StringUtil.GetInt(attr["total"], out info.PartCount))
						info.PartCount = -1;

					long partBegin = -1;
					long partEnd = -1;
					if (attrPart != null) {
						partBegin = StringUtil.ToLong(attrPart["begin"], -1);
						partEnd = StringUtil.ToLong(attrPart["end"], -1);
					}
					// Set only when both bounds parse; begin=1 end=320000 gives PartFileOffset 1
					// and PartSize 320000.
					if (partBegin != -1 && partEnd != -1) {
						info.PartFileOffset = partBegin;
						info.PartSize = partEnd - partBegin + 1;
					}
					info.LineBegin = index;
					index += (attrPart == null) ? 1 : 2;
					return true;
				}
				index++;
			}
			return false;
		}
		
		public override void Decode(DecoderFileInfo info, Stream stream)
		{
			// Without an "=yend" line every remaining line is decoded and LineEnd stays unchanged;
			// an "=yend" without a numeric size throws.
			while (index < lines.Length) {
				string line = lines[index];
				
				// Decode yend
				if (line.StartsWith("=yend ")) {
					// End
					Map<string, string> attr = GetAttributes(line, info);
					long size;
					if (!StringUtil.GetLong(attr["size"], out size)) {
						throw new AppException(ErrorCode.ErrDecoder, "yenc: end size missing");
					}

					info.PartCrc = attr["pcrc32"];
					info.FileCrc = attr["crc32"];
					
					info.LineEnd = index;
					break;
				}
				
				DecodeLine(stream, line);
				index++;
			}
		}

		private void DecodeLine(Stream stream, string line)
		{
			int lineLen = line.Length;

			// Output never has more bytes than the line has characters, so the line length is
			// enough.
			if (lineLen > tmpOut.Length)
				tmpOut = new byte[lineLen];

			int o = 0;
			// Each character minus 42 gives the byte, e.g. 'k' (107) becomes 65; after '=' the
			// next character first loses a further 64, and '=' as the last character throws. The
			// byte cast keeps the low 8 bits.
			for (int i = 0; i < lineLen; i++) {
				char ch = line[i];
				if (ch == '=') {
					if (i + 1 >= lineLen)
						throw new AppException(ErrorCode.ErrDecoder, "yenc: Invalid data");
					ch = (char)(line[++i] - 64);
				}
				tmpOut[o++] = (byte)(ch - 42);
			}
			stream.Write(tmpOut, 0, o);
		}
		
		private Map<string, string> GetAttributes(string line, DecoderFileInfo inf) {
			Map<string, string> map = new Map<string, string>();

			// The name is the whole rest of the line after " name=", so names with spaces survive;
			// the remainder is split on spaces into lowercase keys and values.
			int posName = line.IndexOf(" name=");

			// Workaround for "ZoneAlarm ESMTP"
			if (posName == -1 && line.IndexOf("name=") != -1) {
				// The header is broken by either ZoneAlarm or the poster
				line = FixZoneAlarm(line, inf);
				posName = line.IndexOf(" name=");
			}
			
			if (posName != -1) {
				map.Add("name", line.Substring(posName + " name=".Length).Trim());
				line = line.Substring(0, posName);
			}
			
			string[] all = line.Split(" ".ToCharArray());
			foreach (string a in all) {
				int idx = a.IndexOf('=');
				if (idx != -1)
					map.Add(a.Substring(0, idx).Trim().ToLower(), a.Substring(idx + 1).Trim());
			}
			
			return map;
		}
		
		/// <summary>
		/// Rebuilds a header with mangled spacing: whitespace before "name=" is removed, a space is
		/// put back before the first occurrence of each listed key, and the name is appended after
		/// " name=". If the compressed name has no spaces, a quoted file name from the subject
		/// replaces it when present.
		/// </summary>
		private string FixZoneAlarm(string line, DecoderFileInfo inf) {
			string name = null;
			int posName = line.IndexOf("name=");
			if (posName != -1) {
				name = line.Substring(posName + "name=".Length);
				line = line.Substring(0, posName);
				
				name = CompressSpaces(name);
				if (!ContainsSpaces(name)) {
					// Extract a good filename from the subject if possible
					string subjectFilename = ExtractFilenameFromSubject(inf.Subject);
					if (StringUtil.IsNotEmpty(subjectFilename))
						name = subjectFilename;
				}
			}
			
			line = RemoveSpaces(line);
			
			foreach (string s in YEncParams) {
				int idx = line.IndexOf(s);
				if (idx != -1)
					line = line.Substring(0, idx) + " " + line.Substring(idx);
			}
			
			if (name != null) {
				line = line + " name=" + name;
			}
			return line;
		}
		
		private static string RemoveSpaces(string line) {
			StringBuilder sb = new StringBuilder();
			foreach (char c in line) {
				if (c > 32)
					sb.Append(c);
			}
			return sb.ToString();
		}
		
		// remove multiple spaces in a row
		private static string CompressSpaces(string name) {
			// Whitespace runs become one space; leading and trailing whitespace is dropped.
			StringBuilder sb = new StringBuilder();
			bool spaceBefore = false;
			foreach (char c in name) {
				if (c > 32) {
					sb.Append(c);
					spaceBefore = true;
				} else if (spaceBefore) {
					sb.Append(' ');
					spaceBefore = false;
				}
			}
			
			return sb.ToString().Trim();
		}
		
		private static bool ContainsSpaces(string name) {
			foreach (char c in name) {
				if (c <= 32)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the text between the last two double quotes, e.g. [1/3] "my file.rar" yEnc gives
		/// my file.rar.
		/// </summary>
		private static string ExtractFilenameFromSubject(string subject) {
			if (StringUtil.IsEmpty(subject))
				return null;
			
			int p = subject.LastIndexOf('"');
			if (p == -1)
				return null;
			
			int start = subject.LastIndexOf('"', p - 1);
			if (start == -1)
				return null;
				
			return subject.Substring(start + 1, p - start - 1);
		}
	}
}
