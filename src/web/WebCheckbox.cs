/*
 * Writes one HTML checkbox whose escaped name serves as both the name and the id, adds "checked"
 * when set, and emits all of it in a single ctx.Write.
 */
using System.Text;
using NntpApp.util;

namespace NntpApp.web {
    public class WebCheckbox : WebElement {
        
        private string name;
        private string caption;
        private bool isChecked;

        public WebCheckbox(string name, string caption, bool isChecked) {
            this.name = name;
            this.caption = caption;
            this.isChecked = isChecked;
        }

        public override void Print(WebContext ctx) {
            StringBuilder buf = new StringBuilder();
            buf.Append("<input type=\"checkbox\" name=\"");
            buf.Append(HttpUtil.Escape(name));
            buf.Append("\" id=\"");
            buf.Append(HttpUtil.Escape(name));
            buf.Append("\"");
            if (isChecked) buf.Append(" checked");
            buf.Append(">");
            // The label is linked to the box through its for attribute and is left out when the
            // caption is empty.
            if (StringUtil.IsNotEmpty(caption)) {
                buf.Append("<label for=\"");
                buf.Append(HttpUtil.Escape(name));
                buf.Append("\">");
                buf.Append(HttpUtil.Escape(caption));
                buf.Append("</label>");
            }
            ctx.Write(buf.ToString());
        }
    }
}
