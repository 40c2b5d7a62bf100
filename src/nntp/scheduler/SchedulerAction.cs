/*
 * Describes one scheduled action, with its kind, time and enabled flag, and carries it out.
 * Instances order by Time and then by Sort, the position that SchedulerUtil.Sort assigns, so
 * actions at the same time keep their list order. Run handles the pause, flatrate and speed-limit
 * kinds itself and passes every other action string to AppCommands.
 */
using System;
using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp.scheduler
{
  public class SchedulerAction : IComparable
  {
    public const string ActionPause = "pause";
    public const string ActionResume = "resume";
    public const string ActionUnlimited = "unlimited";
    public const string ActionNormal = "normal";
    public const string ActionLimit = "limit";
    public const string ActionNoLimit = "no_limit";
    public const string ActionExit = "exit";
    public const string ActionOff = "off";
    public const string ActionStandby = "standby";
    public const string ActionHibernate = "hibernate";

    public static readonly string[] Actions = new string[]
    {
      ActionPause, ActionResume, ActionUnlimited, ActionNormal,
      ActionLimit, ActionNoLimit, ActionExit, ActionOff, ActionStandby, ActionHibernate
    };

    private static XResource resources = new XResource("Scheduler");

    /// <summary>
    /// Looks up the resource key "action_" plus the name, such as "action_pause", and passes the
    /// text through TranslateAppName.
    /// </summary>
    public static string LocalizeAction(string action)
    {
      return resources.TranslateAppName(resources["action_" + action], false);
    }

    /// <summary>
    /// Breaks ties between equal times; SchedulerUtil.Sort assigns it.
    /// </summary>
    public int Sort;
    public bool Enabled;
    public string Action;
    /// <summary>
    /// Time of day as hours * 100 + minutes, for example 2130, the form SchedulerUtil parses and
    /// formats.
    /// </summary>
    public int Time;

    public int CompareTo(object obj)
    {
      // Throws InvalidCastException when obj is not a SchedulerAction.
      SchedulerAction act = (SchedulerAction)obj;
      int diff = this.Time.CompareTo(act.Time);
      if (diff != 0)
        return diff;
      return this.Sort.CompareTo(act.Sort);
    }

    public void Run()
    {
      // Strings compare by value. Exit, off, standby, hibernate and any unknown string all fall
      // through to RunSchedulerAction.
      if (this.Action == SchedulerAction.ActionPause)
        AppEvents.SetPauseDownloads(true);
      else if (this.Action == SchedulerAction.ActionResume)
        AppEvents.SetPauseDownloads(false);
      else if (this.Action == SchedulerAction.ActionUnlimited)
      {
        // Toggling only when the state differs means running unlimited or normal twice changes
        // nothing the second time.
        if (!AppConfig.Instance.GetFlatrateActivated())
          AppCommands.Instance.ToggleFlatrate(false);
      }
      else if (this.Action == SchedulerAction.ActionNormal)
      {
        if (AppConfig.Instance.GetFlatrateActivated())
          AppCommands.Instance.ToggleFlatrate(false);
      }
      else if (this.Action == SchedulerAction.ActionLimit)
      {
        AppConfig.Instance.SetBool("SpeedLimit.Enabled", true);
        AppConfig.Instance.InitDownloadSpeed();
      }
      else if (this.Action == SchedulerAction.ActionNoLimit)
      {
        AppConfig.Instance.SetBool("SpeedLimit.Enabled", false);
        AppConfig.Instance.InitDownloadSpeed();
      }
      else
        AppCommands.Instance.RunSchedulerAction(this);
    }
  }
}
