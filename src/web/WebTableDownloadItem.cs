/*
 * Shows download items as a table, adding its columns in Print before base.Print renders the rows.
 * The columns are a checkbox keyed by the item hash, a fixed folder icon, the name, the size and
 * the number of files.
 */
using System.Collections.Generic;
using NntpApp.nntp.autodl;
using NntpApp.util;

namespace NntpApp.web
{
	/// <summary>
	/// Displays download items in a table
	/// </summary>
	public class WebTableDownloadItem : WebTable<DownloadWizardSelectLoader.DownloadItem>
	{
		public WebTableDownloadItem(List<DownloadWizardSelectLoader.DownloadItem> items)
			: base(items)
		{
		}

		public override void Print(WebContext ctx)
		{
			AddColumnCheckbox(string.Empty, delegate(DownloadWizardSelectLoader.DownloadItem item) {
				return item.Hash;
			}, delegate(DownloadWizardSelectLoader.DownloadItem a) {
				return true;
			});
			AddColumnImage(string.Empty, "20px", delegate(DownloadWizardSelectLoader.DownloadItem item) {
				return "folder.png";
			});
			AddColumn(ctx.GetResource("Download Wizard Select", "coltasks_name"), delegate(DownloadWizardSelectLoader.DownloadItem item) {
				// The label's for target is the escaped hash, the same value as the checkbox id,
				// so clicking the name toggles that item's box.
				return "<label for=\"" + HttpUtil.Escape(item.Hash) + "\">" + HttpUtil.Escape(item.Name) + "</label>";
			});
			AddColumn(ctx.GetResource("Download Wizard Select", "coltasks_size"), delegate(DownloadWizardSelectLoader.DownloadItem item) {
				return WebNntpUtil.FormatSize(item.Size);
			});
			AddColumn(ctx.GetResource("Download Wizard Select", "coltasks_files"), delegate(DownloadWizardSelectLoader.DownloadItem item) {
				return item.Files.Count.ToString();
			});
			base.Print(ctx);
		}
	}
}
