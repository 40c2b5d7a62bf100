/*
 * A filter that passes only the groups the caller marks as subscribed, shown with the "subscribed"
 * label and a checked-box icon.
 */
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterSubscribed : NewsgroupFilter
  {
    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      return isSubscribed;
    }

    public override string ToString()
    {
      return resources["subscribed"];
    }

    public override XImage GetIcon()
    {
      return XImage.CheckboxOn;
    }
  }
}
