namespace NntpApp.web
{
	/// <summary>
	/// Text printed as it is, so it may hold HTML.
	/// </summary>
	public class TemplateElementText : WebElement
	{
		private string text;

		public TemplateElementText(string text)
		{
			this.text = text;
		}

		public override void Print(WebContext ctx)
		{
			ctx.Write(text);
		}
	}

	/// <summary>
	/// Text printed HTML-escaped.
	/// </summary>
	public class TemplateElementTextEsc : WebElement
	{
		private string text;

		public TemplateElementTextEsc(string text)
		{
			this.text = text;
		}

		public override void Print(WebContext ctx)
		{
			if (text != null)
				ctx.Write(util.HttpUtil.Escape(text));
		}
	}

	/// <summary>
	/// A {{name}} in a template: prints the value the context holds for the name when the block
	/// prints, nothing when it holds none.
	/// </summary>
	internal class TemplateElementVariable : WebElement
	{
		private string name;

		public TemplateElementVariable(string name)
		{
			this.name = name;
		}

		public override void Print(WebContext ctx)
		{
			WebElement value = ctx.GetVariable(name);
			if (value != null)
				value.Print(ctx);
		}
	}
}
