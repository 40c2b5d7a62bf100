/*
 * Renders the auto-download wizard page: a table of the download manager's tasks plus a toolbar
 * whose buttons send a cmd parameter. Print handles any pending command first. A command always
 * ends in a redirect, so the table is only built on a plain request. Pause, cancel and restart act
 * on the tasks that FindTasks resolves from the posted IDs through AutoDownloadManager.Instance,
 * while comments redirects to the first selected task's comment view.
 */
using System;
using System.Collections.Generic;

using NntpApp.nntp;
using NntpApp.nntp.autodl;

using NntpApp.util;

namespace NntpApp.web
{
  public class ViewWizard : WebPage
  {
    //--- Constructor ---
    public ViewWizard()
    {
      SelectedTab = SelectedTabEnum.Wizard;
      ShowProgressInTitle = true;
    }

    //--- Methods ---
    public override void Print(WebContext ctx)
    {
      // ProcessCommands must come first: when a cmd parameter is present it throws a WebRedirect,
      // so nothing below runs for that request.
      ProcessCommands(ctx);

      Title = ctx.GetResource("Application", "tab_wizard");

      Template tSelf = ctx.GetTemplate("wizard");

      InitToolbar(ctx);

      List<DownloadTask> tasks = AutoDownloadManager.Instance.GetTasks();
      ctx.Set("list", GetTaskList(ctx, tasks));

      Add(tSelf.Get("Main"));

      base.Print(ctx);
    }

    private WebElement GetTaskList(WebContext ctx, List<DownloadTask> tasks)
    {
      WebTable<DownloadTask> t = new WebTable<DownloadTask>(tasks);

      // The checkbox value is the task ID, which FindTasks matches against the posted "ID" list,
      // and the name column's label refers to that same ID through its for attribute.
      t.AddColumnCheckbox("", delegate(DownloadTask task) { return task.ID.ToString(); });
      t.AddColumnImage("", "20px", delegate(DownloadTask task) { return GetIcon(task); });
      t.AddColumn(ctx.GetResource("Download Wizard", "col_name"), delegate(DownloadTask task) { return "<label for=\"" + task.ID + "\">" + HttpUtil.Escape(task.Name) + "</label>"; });
      t.AddColumn(ctx.GetResource("Download Wizard", "col_size"),
        delegate(DownloadTask task)
        {
          long size = task.Size;
          return size <= 0 ? string.Empty : WebNntpUtil.FormatSize(size);
        }
      );
      t.AddColumn(ctx.GetResource("Download Wizard", "col_found"),
        delegate(DownloadTask task)
        {
          int avail = task.AvailablePercent;
          // Values above 100 are split: 130 becomes "100% / 30%", while 85 stays "85%".
          return avail > 100 ? "100% / " + (avail - 100) + "%" : avail + "%";
        }
      );
      t.AddColumn(ctx.GetResource("Download Wizard", "col_status"),
        delegate(DownloadTask task)
        {
          string text;
          XColor color;
          DownloadWizardUtil.GetDownloadTaskStatus(task, out text, out color);
          // Black status text is only escaped; any other color goes through
          // WebNntpUtil.FormatColor.
          return color != XColor.Black ? WebNntpUtil.FormatColor(text, color) : HttpUtil.Escape(text);
        });
      t.AddColumn(ctx.GetResource("Download Wizard", "col_complete"),
        delegate(DownloadTask task)
        {
          int progress = task.Progress;
          // Progress is capped at 100 and negative values leave the cell empty: 120 shows "100%",
          // -1 shows nothing.
          progress = Math.Min(100, progress);
          return progress >= 0 ? progress + "%" : string.Empty;
        }
      );

      return t;
    }

    private string GetRes(WebContext ctx, string entry)
    {
      return ctx.GetResource("Download Wizard", entry);
    }

    private void ProcessCommands(WebContext ctx)
    {
      string cmd = ctx.GetParam("cmd");
      if (StringUtil.IsNotEmpty(cmd))
      {
        // Names are matched exactly; an unknown non-empty cmd runs nothing but still redirects.
        if (cmd == "pause") CmdPause(ctx);
        if (cmd == "cancel") CmdCancel(ctx);
        // CmdComments may throw its own redirect to a filegroup, which leaves this method before
        // the redirect to /wizard below is reached.
        if (cmd == "comments") CmdComments(ctx);
        if (cmd == "restart") CmdRestart(ctx);

        // after processing of the command redirect to this page, so the user cant reload the command accidentaly
        throw new WebRedirect("/wizard");
      }
    }

    private void InitToolbar(WebContext ctx)
    {
      // The last argument is the cmd value that ProcessCommands matches, so the two must be kept
      // in step.
      Toolbar.AddCmd("toolbar-pause", ctx.GetResource("Download Wizard", "bPause"), "pause");
      Toolbar.AddCmd("toolbar-cancel", ctx.GetResource("Download Wizard", "bCancel"), "cancel");
      Toolbar.AddCmd("toolbar-comment", ctx.GetResource("Download Wizard", "bComments"), "comments");
      Toolbar.AddCmd("toolbar-refresh", ctx.GetResource("Download Wizard", "miRestart"), "restart");
    }

    private string GetIcon(DownloadTask task)
    {
      DownloadState state = task.State;
      // Pause is checked before state, so a paused task shows the pause icon whatever its state;
      // default(DownloadState) gets the search icon, and any state not listed gives null.
      if (task.Pause) return WebImages.PauseSmall;
      if (state == DownloadState.Error) return WebImages.Incomplete;
      if (state == DownloadState.Download || state == DownloadState.Repair || state == DownloadState.PostProcess) return WebImages.Requested;
      if (state == DownloadState.Finished) return WebImages.Folder;
      if (state == DownloadState.Search || state == DownloadState.Scan || state == default(DownloadState)) return WebImages.SearchSmall;
      return null;
    }

    private void CmdPause(WebContext ctx)
    {
      bool isAnyPaused = false;
      List<DownloadTask> tasks = FindTasks(ctx);
      // isAnyPaused becomes true as soon as one selected task is not paused; then every selected
      // task is paused except finished ones. Only when all are already paused are they all
      // unpaused, finished ones included. Example: one paused and one running task both end up
      // paused.
      foreach (DownloadTask task in tasks) if (!task.Pause) isAnyPaused = true;

      foreach (DownloadTask task in tasks)
      {
        if (isAnyPaused && task.State == DownloadState.Finished) continue;

        AutoDownloadManager.Instance.PauseTask(task, isAnyPaused);
      }
    }

    private void CmdCancel(WebContext ctx)
    {
      foreach (DownloadTask task in FindTasks(ctx))
      {
        AutoDownloadManager.Instance.RemoveTask(task, false);
      }
    }

    private void CmdComments(WebContext ctx)
    {
      foreach (DownloadTask task in FindTasks(ctx))
      {
        // The first selected task with a KnownThreadID above zero wins; if none has one, nothing
        // happens here.
        if (task.KnownThreadID > 0)
          throw new WebRedirect("/filegroup/" + task.KnownThreadID + "?view=comments");
      }
    }

    private void CmdRestart(WebContext ctx)
    {
      foreach (DownloadTask task in FindTasks(ctx))
      {
        // Finished tasks are left alone; every other selected task is restarted.
        if (task.State != DownloadState.Finished)
          AutoDownloadManager.Instance.RestartTask(task);
      }
    }

    private List<DownloadTask> FindTasks(WebContext ctx)
    {
      Dictionary<long, DownloadTask> allTasks = new Dictionary<long, DownloadTask>();
      // If two tasks shared an ID, the later one in the manager's list would win.
      foreach (DownloadTask task in AutoDownloadManager.Instance.GetTasks()) allTasks[task.ID] = task;

      List<DownloadTask> result = new List<DownloadTask>();
      List<long> ids = ctx.GetParamLongList("ID");
      foreach (long id in ids)
      {
        // IDs no longer known to the manager are dropped. The result follows the order of the
        // posted IDs, and a repeated ID appears twice.
        if (allTasks.ContainsKey(id)) result.Add(allTasks[id]);
      }
      return result;
    }
  }
}
