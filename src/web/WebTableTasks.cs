/*
 * Lists tasks as table rows. Its columns are built in Print from "Transferlist Tab" resources
 * through GetRes: a checkbox by task ID, a state icon, the queue text, the status, the size, the
 * date and the newsgroup.
 */
using System;
using NntpApp.nntp;
using NntpApp.task;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// Displays a list of tasks in the transfer app
	/// </summary>
	class WebTableTasks : WebTable<Task>
	{
		public WebTableTasks(System.Collections.Generic.List<Task> tasks)
			: base(tasks)
		{
		}

		public override void Print(WebContext ctx)
		{
			AddColumnCheckbox(string.Empty, delegate(Task task) { return task.ID.ToString(); });
			AddColumnImage(string.Empty, "20px", delegate(Task task) {
				// Canceled takes precedence over paused; only a task that is neither uses its own
				// icon via WebImages.
				return task.Canceled ? "delete2.png" :
					task.Paused ? "pause_small.png" : WebImages.Get(task.GetIcon());
			});
			AddColumn(GetRes(ctx, "col_queue"), delegate(Task task) {
				// The label targets the task ID, the same value the checkbox column uses as its
				// id.
				return "<label for=\"" + task.ID + "\">" + HttpUtil.Escape(task.QueueText) + "</label>";
			});
			AddColumn(GetRes(ctx, "col_status"), delegate(Task task) {
				// If the task or the whole app is paused, the text is paused. Otherwise a
				// non-negative Progress shows as a percentage, so 42 gives "42%". Otherwise a set
				// start date means active, and none means waiting.
				return !task.Paused && !AppEvents.IsPaused ? (
					task.Progress >= 0 ? task.Progress + "%" :
					task.DateStarted != DateTime.MinValue ? GetRes(ctx, "status_active") :
					GetRes(ctx, "status_wait"))
					: GetRes(ctx, "status_paused");
			});
			AddColumn(GetRes(ctx, "col_size"), delegate(Task task) {
				long size = task.Size;
				// A size of zero or below shows as an empty cell, and so does a date left at
				// DateTime.MinValue in the next column.
				return size <= 0 ? String.Empty : WebNntpUtil.FormatSize(size);
			});
			AddColumn(GetRes(ctx, "col_date"), delegate(Task task) {
				DateTime date = task.Date;
				return date == DateTime.MinValue ? String.Empty : WebNntpUtil.FormatDate(date);
			});
			AddColumn(GetRes(ctx, "col_newsgroup"), delegate(Task task) {
				return WebNntpUtil.FormatNewsgroup(task.Newsgroup);
			});
			
			base.Print(ctx);
		}

		private static string GetRes(WebContext ctx, string name)
		{
			return ctx.GetResource("Transferlist Tab", name);
		}
	}
}
