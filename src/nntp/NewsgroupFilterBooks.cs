/*
 * Classifies newsgroups as books. The book category type matches directly. Binary groups also
 * match when their name contains an e-book or audiobook term, or equals one listed group.
 */
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterBooks : NewsgroupFilter
  {
    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      // A group with some other known type is not rejected here; it still falls through to the
      // binary name checks.
      if (group.NewsgroupType == ServerCategory.BOOK.Code)
        return true;

      if (!IsBinary(group))
        return false;

      string name = group.Name;

      if (name.IndexOf("ebook") != -1)
        return true;

      if (name.IndexOf("e-book") != -1)
        return true;

      if (name.IndexOf("audiobook") != -1)
        return true;

      if (name.Equals("alt.binaries.sounds.mp3.german.hoerspiele"))
        return true;

      return false;
    }

    public override string ToString()
    {
      return resources.GetString("books");
    }

    public override XImage GetIcon()
    {
      return XImage.Text;
    }
  }
}
