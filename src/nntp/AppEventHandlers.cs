/*
 * Declares the handler signatures of the application's events: a handler attached to an event must
 * match its delegate, the parameters carry the data a firing hands over, and parameterless ones
 * only signal that something changed.
 */
using System;
using NntpApp.nntp.server;
using NntpApp.task;

namespace NntpApp.nntp
{
	// The types of the AppEvents events, one per event, with the arguments its Fire method passes.

	public delegate void GroupSelectedHandler(Newsgroup group);
	public delegate void GroupUnselectedHandler();
	public delegate void FileDownloadedHandler(string path);
	public delegate void ThreadSelectedHandler(string groupName, Filegroup thread);
	public delegate void ThreadSelectedInfoHandler(string groupName, Filegroup thread, ThreadAnalyser info);
	public delegate void ThreadUpdatedHandler(string threadID);
	public delegate void QueueUpdatedHandler();
	public delegate void StatusChangedHandler();
	/// <summary>
	/// NewsServerList fires this after it loads a new server list, so GetList may then return other
	/// servers.
	/// </summary>
	public delegate void ServerListChangedHandler();
	public delegate void SubscribedChangedHandler();
	public delegate void FailedDownloadHandler(TaskDownload task);
	public delegate void HeaderDownloadChangedHandler();
	public delegate void ConfigChangedHandler();
	public delegate void FileDeletedHandler(string path);
	public delegate void ClientUpdatedHandler(string newsgroup);
	public delegate void GroupCategoriesChangedHandler();
	/// <summary>
	/// NewsServerList reloads its server list only on DownloadFolderPathChanged, which follows
	/// saving the SSL choice.
	/// </summary>
	public delegate void DownloadFolderChangedHandler(DownloadFolderMessage message);
	/// <summary>
	/// NewsServerList reloads its server list on each firing, using the anonymous search server
	/// until an account is configured.
	/// </summary>
	public delegate void AccountChangedHandler();
	public delegate void PauseChangedHandler(bool paused);
	public delegate void FlatrateChangedHandler();
	public delegate void PartnerInfoChangedHandler();
	public delegate void WebserverSettingsChangedHandler();
	public delegate void AccountStatusChangedHandler(AccountStatusEnum status, long bytesLeft, bool canRename);
	public delegate void AppStatusChangedHandler(object sender, string text);
	public delegate void StatisticsUpdatedHandler();
	public delegate void AppErrorHandler(Exception e, bool notifyUser);
	public delegate void RpcServerConnectFailedHandler(string server, int port);
}
