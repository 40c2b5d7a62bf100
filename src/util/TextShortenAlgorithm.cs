namespace NntpApp.util
{
	/// <summary>
	/// How a text that is too long is shortened for display.
	/// </summary>
	public enum TextShortenAlgorithm
	{
		None = 0,
		Newsgroup
	}
}
