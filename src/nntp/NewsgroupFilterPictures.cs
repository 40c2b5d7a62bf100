/*
 * Classifies newsgroups as images. A known type matches only the erotic category; otherwise binary
 * groups are tested against a fixed set of name prefixes in one combined check.
 */
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterPictures : NewsgroupFilter
  {
    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      // Groups with any known type return here and never reach the prefix list.
      if (IsKnownType(group))
        return group.NewsgroupType == ServerCategory.EROTIC.Code;

      if (!IsBinary(group))
        return false;

      string name = group.Name;

      return (name.StartsWith("alt.binaries.picture") ||
        name.StartsWith("alt.binaries.nospam") || 
        name.StartsWith("alt.binaries.erotica") ||
        name.StartsWith("alt.binaries.image") ||
        name.StartsWith("alt.binaries.nude") || 
        name.StartsWith("alt.binaries.fetish") || 
        name.StartsWith("alt.bainaries.picture"));
    }

    public override string ToString()
    {
      return resources.GetString("images");
    }

    public override XImage GetIcon()
    {
      return XImage.Image;
    }
  }
}
