namespace NntpApp.web
{
	/// <summary>
	/// Part of a page: Print writes its HTML through ctx.Write. The base prints nothing.
	/// </summary>
	public abstract class WebElement
	{
		public virtual void Print(WebContext ctx)
		{
		}
	}
}
