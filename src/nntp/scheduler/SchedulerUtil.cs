/*
 * Converts scheduler times between the integer form hours * 100 + minutes and "HH:MM" text, and
 * orders lists of actions.
 */
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.scheduler
{
  public class SchedulerUtil
  {
    private SchedulerUtil()
    {
    }

    public static string FormatTime(int time)
    {
      // Splits the integer form into its parts: 930 gives hours 9 and minutes 30.
      return StringUtil.TwoDigits(time / 100) + ":" + StringUtil.TwoDigits(time % 100);
    }

    public static int ParseTime(string time)
    {
      // Returns -1 for empty or invalid text. Without a colon the text is taken as the integer
      // form with no range check, so "930" gives 930. "24:15" is accepted and wraps to 15, which
      // is 00:15.
      if (StringUtil.IsEmpty(time))
        return -1;
      int dp = time.IndexOf(':');
      if (dp == -1)
        return StringUtil.ToInt(time, -1);

      int hours = StringUtil.ToInt(time.Substring(0, dp), -1);
      int minutes = StringUtil.ToInt(time.Substring(dp + 1), -1);
      if (hours < 0 || hours > 24) return -1;
      if (minutes < 0 || minutes > 59) return -1;
      hours = hours % 24;
      return hours * 100 + minutes;
    }

    public static void Sort(List<SchedulerAction> actions)
    {
      // Numbers the actions 1, 2, ... in their current order before sorting, so equal times keep
      // that order even though List.Sort is not stable.
      int sort = 0;
      foreach (SchedulerAction action in actions)
        action.Sort = ++sort;
      actions.Sort();
    }
  }
}
