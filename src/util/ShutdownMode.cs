namespace NntpApp.util
{
	/// <summary>
	/// What to do with the computer once the downloads are done; stored as int in the config.
	/// </summary>
	public enum ShutdownMode
	{
		None = 0,
		Shutdown,
		Hibernate,
		Standby
	}
}
