/*
 * Lists archive members by running unrar's vt command and parsing its output with a small state
 * machine. Between two divider lines of dashes, lines are taken in groups of three: a name line,
 * then a fixed-column line carrying size, date and CRC, then a third line that is read but not
 * used. Each group becomes an UnRarEntry, the recovery record is dropped and a name already seen
 * is kept only once. Recognized error text on standard error throws through CheckError.
 */
using System;
using System.IO;
using NntpApp.util;
using System.Collections.Generic;

namespace NntpApp.nntp.rar.cmdline {
	public class UnRarListFiles {
		public string RarFile, Password;
		private enum State { 
			Init,
			File1, // File name
			File2, // size, date, CRC, type, dict 
			File3 }; // attributes, os, v, method
		State state;

		public UnRarListFiles () {
		}

		public List <UnRarEntry> Run () {
			List <UnRarEntry> entries = new List<UnRarEntry> ();
			Dictionary <string, bool> processedFiles = new Dictionary <string, bool> ();
			state = State.Init;
			string param = "vt -v" 
				+ (Password == null || Password.Length == 0 ? " -p-" : " -p\"" + UnRarCmdUtil.Esc (Password) + "\"") 
				+ " -y -c- -- \"" + UnRarCmdUtil.Esc (RarFile) + "\"";
			
			UnRarCommand cmd = new UnRarCommand (param);
			cmd.Call ();
			try {
				string file1 = null, file2 = null, file3 = null;
				string line;
				bool isError;
				while (cmd.ReadLine (out line, out isError)) {
					if (isError) {
						UnRarCmdUtil.CheckError (line);
						continue;
					}
					
					if (state == State.Init) {
						if (IsDividerLine (line))
							state = State.File1;
					} else if (state == State.File1) {
						if (IsDividerLine (line))
							state = State.Init;
						else {
							// Empty lines and lines starting with a letter are skipped, so a name
							// line must start with another character such as a space or the '*' of
							// an encrypted member.
							if (line.Length == 0 || Char.IsLetter (line [0]))
								continue;
							file1 = line;
							state = State.File2;
						}
					} else if (state == State.File2) { 
						file2 = line;
						state = State.File3;
					} else if (state == State.File3) {
						file3 = line;
						// An entry that fails to parse is dropped, but the state still returns to
						// File1 for the next group.
						UnRarEntry entry = ParseEntry (file1, file2, file3);
						if (entry != null) {
							// The first occurrence of a name wins.
							if (!processedFiles.ContainsKey (entry.Filename)) {
								processedFiles [entry.Filename] = true;
								entries.Add (entry);
							}
						}
						state = State.File1;
					}
				}
			} finally {
				cmd.Finished ();
			}
			return entries;
		}

		/// <summary>
		/// A divider holds only dashes and whitespace with at least 40 dashes, so an empty line is
		/// not a divider.
		/// </summary>
		private bool IsDividerLine (string line) {
			int count = 0;
			foreach (char c in line) {
				if (c == '-')
					count++;
				else if (!Char.IsWhiteSpace (c))
					return false;
			}
			return count >= 40;
		}

		private UnRarEntry ParseEntry (string file1, string file2, string file3) {
			try {
				UnRarEntry entry = new UnRarEntry ();
				entry.Filename = file1.Trim ();
				if (entry.Filename == "RR")
					return null; // Recovery Record
				// Size is read from columns 8 to 21 of the second line; a parse failure is caught
				// below and drops the entry.
				entry.Filesize = Int64.Parse (file2.Substring (8, 14).Trim ());
				entry.IsEncrypted = false;
				if (entry.Filename.StartsWith ("*")) {
					entry.IsEncrypted = true;
					entry.Filename = entry.Filename.Substring (1);
				}
				entry.Date = ParseDate (file2);
				entry.CRC = ParseCRC (file2);
				return entry;
			} catch (Exception e) {
				AppLog.Log (e);
				return null;
			}
		}

		/// <summary>
		/// Fixed columns: day at 37, month at 40, two-digit year at 43, hour at 46 and minute at
		/// 49. Years 51 to 99 map to 1951 to 1999 and 0 to 50 map to 2000 to 2050, e.g. 07 becomes
		/// 2007. A zero day or month gives DateTime.MinValue.
		/// </summary>
		private static DateTime ParseDate (string file2) {
			int year, month, day, hour, min;
			day = Get2Digits (file2, 37);
			month = Get2Digits (file2, 40);
			year = Get2Digits (file2, 43);
			year += year > 50 ? 1900 : 2000;
			hour = Get2Digits (file2, 46);
			min = Get2Digits (file2, 49);
			if (day == 0 || month == 0)
				return DateTime.MinValue;
			return new DateTime (year, month, day, hour, min, 0);
		}

		/// <summary>
		/// Reads eight hex digits from column 63, e.g. 1A2B3C4D becomes 0x1A2B3C4D; any non-hex
		/// character counts as 0.
		/// </summary>
		private static uint ParseCRC (string file2) {
			string tmp = file2.Substring (63, 8);
			uint res = 0;
			for (int i = 0; i < 8; i++)
				res = (res << 4) | (GetHexValue (file2, 63 + i));
			return res;
		}

		private static uint GetHexValue (string str, int idx) {
			if (idx >= str.Length)
				return 0;
			char c = str [idx];
			if (c >= '0' && c <= '9')
				return (uint)(c - '0');
			else if (c >= 'A' && c <= 'F')
				return (uint)(c - 'A' + 10);
			else if (c >= 'a' && c <= 'f')
				return (uint)(c - 'a' + 10);
			return 0;
		}

		private static int Get2Digits (string str, int idx) {
			return int.Parse (str.Substring (idx, 2));
		}
	}
}
