using System;

namespace NntpApp.nntp
{
	/// <summary>
	/// Certificate checks a news server address may skip; bits as sent in server_list.
	/// </summary>
	[Flags]
	public enum SSLFlagsEnum
	{
		None = 0,
		IgnoreName = 1,
		IgnoreRoot = 2,
		IgnoreAllErrors = 4
	}
}
