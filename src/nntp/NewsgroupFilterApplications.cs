/*
 * Classifies newsgroups as software. A group with a known type matches only when that type is the
 * application category. Otherwise only binary groups pass, and only when their name has one of
 * three fixed prefixes or contains "application".
 */
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterApplications : NewsgroupFilter
  {
    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      // A known type decides alone, so the name rules below never override it.
      if (IsKnownType(group))
        return group.NewsgroupType == ServerCategory.APP.Code;

      if (!IsBinary(group))
        return false;

      string name = group.Name;

      if (name.StartsWith("alt.binaries.warez") ||
        name.StartsWith("alt.binaries.mac.") ||
        name.StartsWith("alt.binaries.cd.image"))
        return true;

      if (name.IndexOf("application") != -1)
        return true;
      
      return false;
    }

    public override string ToString()
    {
      return resources.GetString("software");
    }

    public override XImage GetIcon()
    {
      return XImage.Compressed;
    }
  }
}
