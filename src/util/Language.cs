namespace NntpApp.util
{
	/// <summary>
	/// Language IDs, the same numbers as Settings.LanguageID_*.
	/// </summary>
	public static class Language
	{
		public const int German = 0;
		public const int English = 1;
		public const int French = 2;
		public const int Spanish = 3;
		public const int Dutch = 4;
		public const int Portugese = 5;
		public const int Romanian = 6;
		public const int Turkish = 7;
		public const int Italian = 8;
		public const int Chinese = 9;
	}
}
