/*
 * Static-only holder for an extension-based file type info call; the private constructor blocks
 * instances.
 */
using NntpApp.util;

namespace NntpApp.nntp {
	public class FiletypeInfo {
		private FiletypeInfo() {}

		public static void ShowFileTypeInfo(string ext) {
		}
	}
}
