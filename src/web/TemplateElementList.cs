using System.Collections.Generic;

namespace NntpApp.web
{
	/// <summary>
	/// Prints its elements in the order they were added; null elements are skipped.
	/// </summary>
	public class TemplateElementList : WebElement
	{
		private List<WebElement> elements = new List<WebElement>();

		public void Add(WebElement element)
		{
			elements.Add(element);
		}

		public override void Print(WebContext ctx)
		{
			foreach (WebElement element in elements) {
				if (element != null)
					element.Print(ctx);
			}
		}
	}
}
