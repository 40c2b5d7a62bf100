/*
 * A placeholder filter that rejects every group and shows no icon; it only carries the display
 * title given at construction.
 */
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterEmpty : NewsgroupFilter
  {
    string title;

    public NewsgroupFilterEmpty(string title)
    {
      this.title = title;
    }

    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      return false;
    }

    public override string ToString()
    {
      return title;
    }

    public override XImage GetIcon()
    {
      return XImage.None;
    }
  }
}
