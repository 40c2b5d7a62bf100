namespace NntpApp.nntp.autodl
{
	/// <summary>
	/// Steps of a wizard download in the order they run; stored as an int in wizard.dat.
	/// </summary>
	public enum DownloadState
	{
		Initial = 0,
		Scan,
		Search,
		Download,
		Repair,
		PostProcess,
		Finished,
		Error
	}
}
