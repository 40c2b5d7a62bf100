/*
 * Classifies newsgroups as games. A known type decides alone; otherwise a binary group passes when
 * its name has a games or emulators prefix, contains "game", or starts with the cd.image prefix.
 */
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
  public class NewsgroupFilterGames : NewsgroupFilter
  {
    public override bool Filter(Newsgroup group, bool isSubscribed)
    {
      if (IsKnownType(group))
        return group.NewsgroupType == ServerCategory.GAME.Code;

      if (!IsBinary(group))
        return false;

      string name = group.Name;

      if (name.StartsWith("alt.binaries.games") || name.StartsWith("alt.binaries.emulators"))
        return true;

      if (name.IndexOf("game") != -1)
        return true;

      // The applications filter also accepts this prefix, so such a group shows under both
      // categories.
      if (name.StartsWith("alt.binaries.cd.image"))
        return true;

      return false;
    }

    public override string ToString()
    {
      return resources.GetString("games");
    }

    public override XImage GetIcon()
    {
      return XImage.Game;
    }
  }
}
