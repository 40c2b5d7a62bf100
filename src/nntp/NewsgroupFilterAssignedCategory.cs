/*
 * A filter that passes exactly the groups the caller flags as subscribed, ignoring the group
 * itself, and shows a checked-box icon.
 */
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterAssignedCategory : NewsgroupFilter
  {
    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      return isSubscribed;
    }

    public override string ToString()
    {
      return resources["assigned_category"];
    }

    public override XImage GetIcon()
    {
      return XImage.CheckboxOn;
    }
  }
}
