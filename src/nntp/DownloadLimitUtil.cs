using System;

using NntpApp.util;

namespace NntpApp.nntp {

// - stellt fest ob UpdateStatus notwendig ist
// - bei Erreichen des Download-Limits wird Flatrate aktiviert
public class DownloadLimitUtil {

	public static readonly DownloadLimitUtil Instance = new DownloadLimitUtil();
	private DownloadLimitUtil() {
		AppEvents.AccountChanged += delegate() { lastChecked = DateTime.MinValue; };
	}
	private DateTime lastChecked = DateTime.MinValue;		// "never"
	private String limitInfoSeen;
	
	public void UpdateStatus() {
		lock(this) {
			// Limits status requests to one per minute; MinValue forces an immediate check, and an
			// account change resets it to that.
			if(lastChecked == DateTime.MinValue || (DateTime.Now - lastChecked).TotalMinutes >= 1) {
				lastChecked = DateTime.Now;
				AccountStatusUpdater.Instance.UpdateStatusNow();
			}
		}
	}

	public void DownloadLimitReached(Account account) {
		if(AppCommands.Instance == null)	// call by cmdline, no commands!
			return;
		// Serializes calls so two threads cannot both activate flatrate or both show the notice.
		lock(this) {	// reentrance
			try {
				// show this info only once per login
				if(account.DownloadLimitReached)
					if(AppConfig.Instance.GetFlatrateEnabled() && !AppConfig.Instance.IsTrialAccount) {
						if(!AppConfig.Instance.GetFlatrateActivated()) {
							// check wegen Mehrfach-Hinweis
							AppConfig.Instance.SetFlatrateActivated(true);
							AppConfig.Instance.Save();
							AppEvents.FireFlatrateChanged();
							AppCommands.Instance.ShowDownloadLimitInfo();
						}
					}
					else if(limitInfoSeen != AppConfig.Instance.GetLogin()) {
						// Without flatrate the notice is shown once per login name.
						limitInfoSeen = AppConfig.Instance.GetLogin();
						AppCommands.Instance.ShowDownloadLimitInfo();
					}
			}
			catch(Exception e) {
				AppLog.Log(e);
			}
		}
	}

}

}
