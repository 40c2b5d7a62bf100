/*
 * Narrows another filter by name: a group passes only if the wrapped filter accepts it and the
 * parsed search expression matches the group name.
 */
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterName : NewsgroupFilter
  {
    StringSearch find;

    NewsgroupFilter other;

    public NewsgroupFilterName(string strFind, NewsgroupFilter other)
    {
      // The search text is parsed once here, so each Filter call reuses the result.
      find = StringSearch.Parse(strFind);
      this.other = other;
    }

    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      if (!other.Filter(group, isSubscribed))
        return false;

      return find.Search(group.Name);
    }

    public override XImage GetIcon()
    {
      return XImage.None;
    }
  }
}
