/*
 * Abstract front for user-interface commands, reached through the static Instance, which a
 * subclass must assign before callers such as the account status updater or the flatrate API use
 * it. Nearly every member is abstract. The concrete parts are an OpenFile overload that passes no
 * articles and the flatrate switching, which reads and saves the flag through AppConfig and raises
 * the flatrate-changed event.
 */
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

using NntpApp.nntp.scheduler;
using NntpApp.search;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.nntp.config;
using NntpApp.util;
using Timer=System.Windows.Forms.Timer;

namespace NntpApp.nntp
{
	public abstract class AppCommands
	{
		/// <summary>
		/// Static, but assigned in the constructor, so it stays null until the first subclass
		/// instance exists and is replaced by each later one.
		/// </summary>
		protected static XResource resources;

		public static AppCommands Instance;
		public AppCommands()
		{
			resources = new XResource("Application");
		}
		public abstract void ShowProviderInfo();
		public abstract void ShowFlatrateInfo();
		public abstract void ShowFlatrateNotAvailable();
		public abstract void ShowFilegroupFiles(string groupName, Filegroup thread, string title, FilegroupView view);
		public abstract void ShowDownloadLimitInfo();
		public abstract void ShowAccountInvalidInfo();
		public abstract void InstallSetup(string setupPath);
		public abstract bool OpenFile(string path, bool inExternalApp, List<string> allFiles, List<Article> articles);
		public bool OpenFile(string path, bool inExternalApp, List<string> allFiles)
		{
			return OpenFile(path, inExternalApp, allFiles, null);
		}
		public abstract string AskRarArchivePassword(out bool allowSubmitPassword);
		public abstract void RunSchedulerAction(SchedulerAction action);
		/// <summary>
		/// Switches only when the stored state differs from the one requested, so asking for the
		/// current state changes nothing and shows nothing.
		/// </summary>
		public void SetFlatrateActivated(bool activated, bool showInfo)
		{
			if (AppConfig.Instance.GetFlatrateActivated() != activated) {
				ToggleFlatrate(showInfo);
			}
		}
		public void ToggleFlatrate(bool showInfo)
		{
			// If flatrate is not enabled, the stored flag is left untouched and only the
			// not-available notice can appear.
			if (AppConfig.Instance.GetFlatrateEnabled()) {
				bool activated = AppConfig.Instance.GetFlatrateActivated();
				activated = !activated;
				AppConfig.Instance.SetFlatrateActivated(activated);
				// The config is saved before FireFlatrateChanged, so listeners find the new value
				// already stored.
				AppConfig.Instance.Save();
				AppEvents.FireFlatrateChanged();
				// Info is shown only when switching on, never when switching off.
				if (activated) {
					if (showInfo) ShowFlatrateInfo();
				}
			} else {
				if (showInfo) ShowFlatrateNotAvailable();
			}
		}
		public abstract void UpdateGUI();
		public abstract void ShowConfigForm(ConfigTarget target);
		public abstract void OpenNewsgroup(string newsgroup);
		public abstract void RunUpdateCheck();
		public abstract void ShowAccountDisabledInfo();
		public abstract void ShowAccountNotExistsInfo();
		public abstract void OpenView(Link viewLink);
	}
}
