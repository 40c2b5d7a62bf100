namespace NntpApp.web
{
	/// <summary>
	/// The navigation item a page highlights.
	/// </summary>
	public enum SelectedTabEnum
	{
		None = 0,
		Newsgroups,
		Search,
		Transferlist,
		Wizard,
		Settings,
		MemberArea,
		Help,
		Files
	}
}
