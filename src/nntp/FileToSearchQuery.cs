/*
 * Turns a file path into a search query. For archive files the RAR base name is used as a quoted
 * phrase; otherwise, or when that yields nothing, lowercase keywords come from the file name.
 */
using System;
using NntpApp.nntp.rar;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class FileToSearchQuery
	{
		private FileToSearchQuery()
		{
		}

		public static string GetSearchQueryForFile(string path) {
			if (path == null)
				return null;
			string query = null;
			if (FileNameUtil.IsArchiveFile(path)) {
				try {
					// unrar module can create empty files so an exception is neceassary
					UnRarUtil.RarPart rarInfo = UnRarUtil.GetPartInfo(path);
					if (rarInfo != null)
						query = "\"" + rarInfo.BaseName + "\"";
				} catch {
				}
			}
			if (query == null)
				query = ExtractKeywords(path);
			
			return query;
		}

		private static string ExtractKeywords(string file) {
			if (StringUtil.IsEmpty(file))
				return null;
			file = FileNameUtil.GetFilenameWithoutFolder(file).ToLower();
			// Digits are separators too, so "some.movie_2004-part01.rar" splits into some, movie,
			// part, rar and empty pieces; short pieces and the listed words are dropped, leaving
			// "some movie".
			string[] parts = file.Split(" .[]-_\"'()0123456789".ToCharArray());
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (string part in parts) {
				string part2 = part.Trim();
				if (part2.Length <= 1 || part2 == "mp" || part2 == "rar" || part2 == "par" || part2 == "part")
					continue;
				if (sb.Length > 0)
					sb.Append(" ");
				sb.Append(part2);
			}
			if (sb.Length == 0)
				return null;
			return StringUtil.CondenseSpaces(sb.ToString());
		}
	}
}
