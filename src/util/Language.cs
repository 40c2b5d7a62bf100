/*
 * Being const, these values are copied into calling code at compile time, so a changed Settings
 * value reaches callers only once they are rebuilt.
 */
using NntpApp.nntp;

namespace NntpApp.util
{
	/// <summary>
	/// Language IDs, the numbers of Settings.LanguageID_*.
	/// </summary>
	public static class Language
	{
		public const int German = Settings.LanguageID_German;
		public const int English = Settings.LanguageID_English;
		public const int French = Settings.LanguageID_French;
		public const int Spanish = Settings.LanguageID_Spanish;
		public const int Dutch = Settings.LanguageID_Dutch;
		public const int Italian = Settings.LanguageID_Italian;
	}
}
