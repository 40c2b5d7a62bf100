/*
 * Resolves a content type from the last extension of a file name through one lookup in a static
 * table that is filled once and only read afterwards.
 */
using System.Collections.Generic;
using System.IO;

namespace NntpApp.util
{
	/// <summary>
	/// Content type for a file name by its extension; unknown extensions give
	/// application/octet-stream.
	/// </summary>
	public static class MimeType
	{
		const string Default = "application/octet-stream";

		/// <summary>
		/// Keys carry the leading dot and are lower case, matching the lookup key built in
		/// GetByFilename; several extensions share a type, e.g. .divx and .xvid both map to
		/// video/x-msvideo.
		/// </summary>
		static readonly Dictionary<string, string> types = new Dictionary<string, string>
		{
			{ ".mp3", "audio/mpeg" },
			{ ".mp2", "audio/mpeg" },
			{ ".ogg", "audio/ogg" },
			{ ".oga", "audio/ogg" },
			{ ".flac", "audio/flac" },
			{ ".wav", "audio/wav" },
			{ ".wma", "audio/x-ms-wma" },
			{ ".m4a", "audio/mp4" },
			{ ".aac", "audio/aac" },
			{ ".m3u", "audio/x-mpegurl" },
			{ ".pls", "audio/x-scpls" },
			{ ".avi", "video/x-msvideo" },
			{ ".divx", "video/x-msvideo" },
			{ ".xvid", "video/x-msvideo" },
			{ ".mpg", "video/mpeg" },
			{ ".mpeg", "video/mpeg" },
			{ ".vob", "video/mpeg" },
			{ ".ts", "video/mp2t" },
			{ ".mp4", "video/mp4" },
			{ ".m4v", "video/mp4" },
			{ ".mkv", "video/x-matroska" },
			{ ".webm", "video/webm" },
			{ ".ogv", "video/ogg" },
			{ ".mov", "video/quicktime" },
			{ ".wmv", "video/x-ms-wmv" },
			{ ".asf", "video/x-ms-asf" },
			{ ".flv", "video/x-flv" },
			{ ".3gp", "video/3gpp" },
			{ ".jpg", "image/jpeg" },
			{ ".jpeg", "image/jpeg" },
			{ ".gif", "image/gif" },
			{ ".png", "image/png" },
			{ ".bmp", "image/bmp" },
			{ ".txt", "text/plain" },
			{ ".nfo", "text/plain" },
			{ ".sfv", "text/plain" },
			{ ".htm", "text/html" },
			{ ".html", "text/html" },
			{ ".css", "text/css" },
			{ ".js", "application/javascript" },
			{ ".xml", "text/xml" },
			{ ".nzb", "application/x-nzb" },
			{ ".pdf", "application/pdf" },
			{ ".zip", "application/zip" },
			{ ".rar", "application/x-rar-compressed" },
		};

		public static string GetByFilename(string filename)
		{
			string type;
			// Path.GetExtension keeps only the last extension and returns an empty string when
			// there is none, so "Movie.MKV" gives ".mkv" and video/x-matroska, while "a.tar.gz"
			// gives ".gz", not in the table, and falls through.
			if (filename != null && types.TryGetValue(Path.GetExtension(filename).ToLowerInvariant(), out type))
				return type;
			return Default;
		}
	}
}
