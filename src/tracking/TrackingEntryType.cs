namespace NntpApp.tracking
{
	/// <summary>
	/// Kind of a TrackingLog entry.
	/// </summary>
	public enum TrackingEntryType
	{
		Info = 0
	}
}
