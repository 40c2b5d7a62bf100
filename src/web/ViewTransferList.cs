/*
 * Renders the transfer list page, first applying a toolbar command to the selected tasks. Print
 * runs ProcessCommand before it fetches the visible tasks, so a cancel, move or pause is already
 * reflected in the table built right after. The selection comes from the submitted `ID` values,
 * matched against the tasks visible at that moment.
 */
using System.Collections.Generic;
using NntpApp.nntp;
using NntpApp.task;

namespace NntpApp.web
{
	public class ViewTransferList : WebPage
	{
		public ViewTransferList()
		{
			SelectedTab = SelectedTabEnum.Transferlist;
			// The page title also shows progress.
			ShowProgressInTitle = true;
		}
		
		public override void Print(WebContext ctx)
		{
			Template tpl = ctx.GetTemplate("transferlist");

			ProcessCommand(ctx);
			Title = ctx.GetResource("Application", "tab_transfer");
			
			List<Task> tasks = TaskManager.Instance.GetVisibleTasks();
			ctx.Set("list", new WebTableTasks(tasks));
			
			InitToolbar(ctx);
			
			Add(tpl.Get("Main"));
			
			base.Print(ctx);
		}
		
		private void InitToolbar(WebContext ctx)
		{
			Toolbar.Add("toolbar-checkall", ctx.GetResource("Web", "select_all"), "javascript:checkAll(f.ID)");
			Toolbar.Add("toolbar-checkrange", ctx.GetResource("Web", "select_range"), "javascript:checkRange(f.ID)");
			Toolbar.AddCmd("toolbar-cancel", GetRes(ctx, "bCancel"), "cancel");
			Toolbar.AddCmd("toolbar-up", GetRes(ctx, "bMoveUp"), "move_up");
			Toolbar.AddCmd("toolbar-down", GetRes(ctx, "bMoveDown"), "move_down");
			Toolbar.AddCmd("toolbar-pause", GetRes(ctx, "bPause"), "pause");
		}
		
		private static string GetRes(WebContext ctx, string name)
		{
			return ctx.GetResource("Transferlist Tab", name);
		}
		
		private void ProcessCommand(WebContext ctx)
		{
			string cmd = ctx.GetParam("cmd");
			// A missing or unknown command does nothing.
			if (cmd != null) if (cmd == "cancel") CmdCancel(ctx);
			else if (cmd == "move_up") CmdMoveUp(ctx);
			else if (cmd == "move_down") CmdMoveDown(ctx);
			else if (cmd == "pause") CmdPause(ctx);
		}

		/// <summary>
		/// IDs that match no visible task are dropped. The result follows the order of the
		/// submitted IDs, so a repeated ID yields the same task twice.
		/// </summary>
		private List<Task> GetTasks(WebContext ctx)
		{
			List<Task> tasks = TaskManager.Instance.GetVisibleTasks();
			Dictionary<long, Task> map = new Dictionary<long, Task>();
			foreach (Task task in tasks)
				map[task.ID] = task;
			
			List<Task> result = new List<Task>();
			foreach (long id in ctx.GetParamLongList("ID"))
			{
				if (map.ContainsKey(id))
					result.Add(map[id]);
			}
			
			return result;
		}
		
		private void CmdCancel(WebContext ctx)
		{
			foreach (Task task in GetTasks(ctx))
				task.Canceled = true;
		}
		
		private void CmdMoveUp(WebContext ctx)
		{
			List<Task> selection = GetTasks(ctx);
			TaskDownloadScheduler.Instance.MoveTasks(selection, true);
		}
		
		private void CmdMoveDown(WebContext ctx)
		{
			List<Task> selection = GetTasks(ctx);
			TaskDownloadScheduler.Instance.MoveTasks(selection, false);
		}
		
		private void CmdPause(WebContext ctx)
		{
			List<Task> selection = GetTasks(ctx);
			
			// If any selected task is running, every pausable task in the selection is paused;
			// only when all are already paused are they resumed. For example, one paused and one
			// running task both end up paused.
			bool pause = false;
			foreach (Task task in selection)
			{
				if (task.Paused == false)
				{
					pause = true;
					break;
				}
			}
			
			// Tasks that cannot be paused are skipped here, but their state still counted in the
			// check above.
			foreach (Task task in selection)
				if (task.CanBePaused)
				task.Paused = pause;
		}
	}
}
