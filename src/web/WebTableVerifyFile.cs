/*
 * Shows file verification results as a table with "PAR" resource captions: an icon chosen from the
 * file name, the escaped file name and the size.
 */
using NntpApp.nntp.verify;
using NntpApp.util;

namespace NntpApp.web
{
	class WebTableVerifyFile : WebTable<VerifyFileInfo>
	{
		public WebTableVerifyFile(System.Collections.Generic.List<VerifyFileInfo> files)
			: base(files)
		{
		}
		
		public override void Print(WebContext ctx)
		{
			AddColumnImage(string.Empty, "20px", delegate(VerifyFileInfo info) {
				return WebNntpUtil.GetFileIcon(info.Filename);
			});
			AddColumn(ctx.GetResource("PAR", "col_filename"), delegate(VerifyFileInfo info) {
				return HttpUtil.Escape(info.Filename);
			});
			AddColumn(ctx.GetResource("PAR", "col_size"), delegate(VerifyFileInfo info) {
				// A size of zero or below leaves the cell empty.
				return info.Size > 0 ? WebNntpUtil.FormatSize(info.Size) : string.Empty;
			});
			
			base.Print(ctx);
		}
	}
}
