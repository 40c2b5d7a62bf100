/*
 * A newsgroup filter that accepts every group, whatever its subscription state, shown with the
 * "all" resource text and a scroll icon.
 */
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterAllGroups : NewsgroupFilter
  {
    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      return true;
    }

    public override string ToString()
    {
      return resources["all"];
    }

    public override XImage GetIcon()
    {
      return XImage.Scroll;
    }
  }
}
