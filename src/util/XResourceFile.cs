/*
 * Parses a resource text file into sections of key/value maps, layered over a copy of an existing
 * set of sections. The bytes are fetched by name through ResourceData, decoded with the encoding
 * named on the file's first line, and read line by line.
 */
using System;
using System.Text;
using NntpApp.nntp;

namespace NntpApp.util {
	public class XResourceFile {
		private XResourceFile() {}
		
		public static Map<string, Map<string, string>> Load(string file) {
			return Load(new Map<string, Map<string, string>>(), file);
		}
		public static Map<string, Map<string, string>> Load(Map<string, Map<string, string>> dictionary, string file) {
			Map<string, Map<string, string>> sections = new Map<string, Map<string, string>>(dictionary);
			try {
				byte[] data = ResourceData.Instance.GetData(file);
				Encoding encoding = GetEncoding(data);
				string text = encoding.GetString(data);

				Map<string, string> section = sections[string.Empty];
				if (section == null) {
					section = new Map<string, string>();
					sections[string.Empty] = section;
				}
				Map<string, string> sectionGlobal = section;
				
				// Tabs become spaces before trimming. Lines starting with '#', blank lines, and
				// lines with neither '=' nor '->' are ignored.
				foreach (string line_ in StringUtil.SplitLines(text)) {
					string line = line_.Replace("\t", " ").Trim();
					
					if (line.StartsWith("#")) continue;
					if (StringUtil.IsEmpty(line)) continue;
					if (line.StartsWith("[") && line.EndsWith("]")) {
						string sectionName = line.Substring(1, line.Length - 2);
						
						section = sections[sectionName];
						if (section == null) {
							section = new Map<string, string>();
							sections[sectionName] = section;
						}
					} else {
						int eq = line.IndexOf('=');
						if (eq != -1) {
							string key = line.Substring(0, eq).Trim();
							string value = line.Substring(eq + 1).Trim();
							section[key] = value;
						} else {
							// 'key -> other' stores the value the global section holds for 'other'
							// at this point; if there is no such entry, the text 'other' itself
							// becomes the value.
							int arrow = line.IndexOf("->");
							if (arrow != -1) {
								string key = line.Substring(0, arrow).Trim();
								string value = line.Substring(arrow + 2).Trim();
								string value2 = sectionGlobal[value];
								if (value2 != null) value = value2;
								section[key] = value;
							}
						}
					}
				}
				return sections;
			} catch (Exception ex) {
				AppLog.Log("Error loading resource file '" + file + "'", ex);
				return new Map<string, Map<string, string>>();
			}
		}
		
		/// <summary>
		/// The first line's bytes, minus spaces, control bytes, '#' and UTF-8 BOM bytes, form the
		/// encoding name, so '# utf-8' gives 'utf-8'. An empty or unknown name, such as one built
		/// from 'key=value', falls back to UTF-8.
		/// </summary>
		static Encoding GetEncoding(byte[] data) {
			try {
				StringBuilder sb = new StringBuilder();
				foreach (byte b in data) {
					if  (b == 0x0D || b == 0x0A)  break; // CR or LF
					if  (b == 0x23 || b <= 0x20 || b == 0xEF || b == 0xBB || b == 0xBF || b == '#')  continue; // ignore ' ', '#', UTF-8 BOM bytes
					sb.Append((char)b);
				}
				string name = sb.ToString();
				if (StringUtil.IsEmpty(name)) return Encoding.UTF8;
				return Encoding.GetEncoding(name);
			} catch (Exception) {
				return Encoding.UTF8;
			}
		}
	}
}
