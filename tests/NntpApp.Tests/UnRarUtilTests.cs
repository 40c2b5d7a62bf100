/*
 * Checks how volume file names split into base name, zero-based part number and naming style, and
 * that rebuilding a name from those parts round-trips.
 */
using NntpApp.nntp.rar;
using Xunit;

namespace NntpApp.Tests
{
	public class UnRarUtilTests
	{
		/// <summary>
		/// Part numbers are zero-based: .rar is 0 and .r00 is 1, so .s01 lands at 102; part01 is 0
		/// and an unpadded part7 is 6.
		/// </summary>
		[Theory]
		[InlineData("/dl/Movie.rar", "Movie", 0, UnRarUtil.NameStyle.StyleRar)]
		[InlineData("/dl/Movie.r00", "Movie", 1, UnRarUtil.NameStyle.StyleRar)]
		[InlineData("Movie.s01", "Movie", 102, UnRarUtil.NameStyle.StyleRar)]
		[InlineData("Movie.part01.rar", "Movie", 0, UnRarUtil.NameStyle.StylePart)]
		[InlineData("Movie.part7.rar", "Movie", 6, UnRarUtil.NameStyle.StylePart)]
		[InlineData("movie.avi.001", "movie.avi", 0, UnRarUtil.NameStyle.Style001)]
		public void VolumeNamesGiveBaseNameAndZeroBasedPart(string name, string baseName, int part, UnRarUtil.NameStyle style)
		{
			UnRarUtil.RarPart p = UnRarUtil.GetPartInfo(name);
			Assert.Equal(baseName, p.BaseName);
			Assert.Equal(part, p.Part);
			Assert.Equal(style, p.NameStyle);

			// CreateRarName is the inverse, as VideoPlaylist names missing volumes.
			UnRarUtil.RarPart back = UnRarUtil.GetPartInfo(UnRarUtil.CreateRarName(baseName, part, style));
			Assert.Equal(part, back.Part);
			Assert.True(back.Matches(p, false));
		}

		[Fact]
		public void VolumesOfOneArchiveMatchIgnoringCase()
		{
			UnRarUtil.RarPart first = UnRarUtil.GetPartInfo("Movie.part01.rar");
			Assert.True(first.Matches(UnRarUtil.GetPartInfo("movie.PART02.rar"), true));
			Assert.False(first.Matches(UnRarUtil.GetPartInfo("movie.r00"), true));
			Assert.False(first.Matches(UnRarUtil.GetPartInfo("Other.part02.rar"), true));
			// A name in none of the three styles gives null instead of a RarPart.
			Assert.Null(UnRarUtil.GetPartInfo("readme.nfo"));
		}
	}
}
