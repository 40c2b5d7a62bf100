using System;

namespace NntpApp.util
{
	/// <summary>
	/// Icon of a list entry. The values 0 to 47 index WebImages.XImageLookup, so their order is
	/// fixed; the Flag* bits are OR-ed onto an icon (FlagMask gives the icon back).
	/// </summary>
	[Flags]
	public enum XImage
	{
		None = 0,
		CheckboxOn,
		Folder,
		Text,
		Audio,
		Movie,
		Image,
		Compressed,
		Game,
		Scroll,
		// 10
		TypeApplication,
		TypeBook,
		MovieErotic,
		LanguageDE,
		LanguageFR,
		LanguageNL,
		LanguageIT,
		LanguageES,
		AdminDelete,
		PAR,
		// 20
		Info,
		TypeText,
		TypeUnknown,
		NZB,
		FolderUp,
		AudioPar,
		CompressedPar,
		Newsgroup,
		RatingX,
		NoRating,
		// 30
		Rating1,
		Rating2,
		Rating3,
		Rating4,
		Rating5,
		RatingX_S,
		NoRating_S,
		Rating1_S,
		Rating2_S,
		Rating3_S,
		// 40
		Rating4_S,
		Rating5_S,
		RatingBad,
		RatingNeutral,
		RatingGood,
		ArrowRightBlue,
		ArrowRightRed,
		Search,
		// 48: icons without an entry in WebImages.XImageLookup
		TypeX,
		InfoNoText,
		Video,
		VideoSample,
		PPVVideo,
		PPVVideoSample,
		LanguageEN,
		BinOther,
		BinGerman,
		BinEnglish,
		BinVideo,
		BinMusic,
		BinGames,
		BinSoftware,
		BinBooks,
		BinEroticImages,
		BinEroticVideos,
		BinFrench,
		BinItalian,
		BinSpanish,
		BinDutch,

		FlagMask = 0xFFFF,
		FlagDownloaded = 0x10000,
		FlagRequested = 0x20000,
		FlagIncomplete = 0x40000,
		FlagWorking = 0x80000,
		FlagDownloadedIncomplete = 0x100000,
		FlagUpload = 0x200000
	}
}
