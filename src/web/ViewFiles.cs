/*
 * Renders the Files tab page from the Main part of the "files" template.
 */
using NntpApp.util;

namespace NntpApp.web
{
    public class ViewFiles : WebPage
    {
        public ViewFiles()
        {
            SelectedTab = SelectedTabEnum.Files;
        }

        public override void Print(WebContext ctx)
        {
            Template template = ctx.GetTemplate("files");
            Title = ctx.GetResource("Application", "tab_files");
            Add(template.Get("Main"));
            base.Print(ctx);
        }
    }
}
