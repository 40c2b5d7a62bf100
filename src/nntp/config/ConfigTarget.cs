namespace NntpApp.nntp.config
{
	/// <summary>
	/// The page AppCommands.ShowConfigForm opens.
	/// </summary>
	public enum ConfigTarget
	{
		Default = 0
	}
}
