using System.Collections.Generic;

namespace NntpApp.web
{
	/// <summary>
	/// Carries variables for an element: when printed it sets them in the context, in the order
	/// they were given, and then prints the inner element.
	/// </summary>
	public class TemplateWrapper : WebElement
	{
		private WebElement inner;
		private List<KeyValuePair<string, WebElement>> values = new List<KeyValuePair<string, WebElement>>();

		public TemplateWrapper(WebElement inner)
		{
			this.inner = inner;
		}

		public void Set(string name, string value)
		{
			Set(name, value == null ? null : new TemplateElementTextEsc(value));
		}

		public void Set(string name, WebElement value)
		{
			values.Add(new KeyValuePair<string, WebElement>(name, value));
		}

		public void SetNoEsc(string name, string value)
		{
			Set(name, value == null ? null : new TemplateElementText(value));
		}

		public override void Print(WebContext ctx)
		{
			foreach (KeyValuePair<string, WebElement> value in values)
				ctx.Set(value.Key, value.Value);
			inner.Print(ctx);
		}
	}
}
