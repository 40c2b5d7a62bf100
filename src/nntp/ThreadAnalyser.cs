namespace NntpApp.nntp
{
	/// <summary>
	/// Extra information on a selected thread, handed out with AppEvents.ThreadSelectedInfo.
	/// </summary>
	public class ThreadAnalyser
	{
	}
}
