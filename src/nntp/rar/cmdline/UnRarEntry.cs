/*
 * Holds one archive member as parsed from unrar's listing; ToString shows just its file name.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.rar.cmdline {
	public class UnRarEntry {
		public string Filename;
		public long Filesize;
		public DateTime Date;
		public bool IsEncrypted;
		public uint CRC;

		public override string ToString () {
			return Filename;
		}
	}
}
