/*
 * Kinds of download folder change that the DownloadFolderChanged event reports.
 */
namespace NntpApp.nntp
{
	public enum DownloadFolderMessage
	{
		DownloadFolderBecameAvailable,
		DownloadFolderBecameUnavailable,
		DownloadFolderContentsChanged,
		DownloadFolderPathChanged
	}
}
