namespace NntpApp.nntp
{
	/// <summary>
	/// How far the user got with an article or thread; stored as a byte in articlestatus.dat.
	/// </summary>
	public enum ViewState : byte
	{
		New = 0,
		Seen,
		Requested,
		Download,
		Error
	}
}
