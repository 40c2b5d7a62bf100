/*
 * Identifies JPEG, PNG, GIF and BMP files from the signature in their first bytes rather than from
 * their names. The path overload reads a small header block and passes it to the byte overload.
 */
using System.IO;

namespace NntpApp.util {
	public class FileTypeIdentifier {
		public enum FileType {
			Jpg, Gif, Png, Bmp, Unknown
		}

		private FileTypeIdentifier() {}

		public static FileType GetFileType(byte[] header, int len) {
			if (len < 4) return FileType.Unknown;

			// Packs the first four bytes big-endian, so the JPEG test can mask off the fourth byte
			// while the others compare whole four-byte signatures.
			long bintag = ((header[0] & 0xFFL)<<24) | ((header[1] & 0xFFL)<<16) | ((header[2] & 0xFFL)<<8) | (header[3] & 0xFFL);
			if ((bintag & 0xffffff00L) == 0xffd8ff00L) return FileType.Jpg;
			if (bintag == 0x89504E47L) return FileType.Png;
			if (bintag == 0x47494638L) return FileType.Gif;
			if (header[0] == 66 && header[1] == 77)return FileType.Bmp;
			return FileType.Unknown;
		}

		public static FileType GetFileType(string path) {
			if (StringUtil.IsEmpty(path)) return FileType.Unknown;
			Stream fp = File.Open(path, 
				FileMode.Open, FileAccess.Read, 
				FileShare.ReadWrite);
			try {
				byte[] data = new byte[256];
				int i = fp.Read(data, 0, data.Length);
				return GetFileType(data, i);
			} finally {
				fp.Close();
			}
		}

		public static bool IsImageType(FileType type) {
			return type == FileType.Jpg || type == FileType.Gif || type == FileType.Png || type == FileType.Bmp;
		}
	}
}
