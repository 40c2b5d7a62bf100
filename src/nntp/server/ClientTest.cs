/*
 * Holds public test switches that simulate account states and feature limits, and runs "test:"
 * commands that set them. The constructor registers each command name with its handler and then
 * loads the persisted switches from AppConfig. Most handlers set a switch, store all persisted
 * switches with Save and ask AccountStatusUpdater for an immediate refresh, some also raising the
 * account-changed event. IsValidTestCommand runs the same handler with checkOnly set, so a command
 * can be checked without side effects.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NntpApp.nntp.server {

public class ClientTest {

	public bool      TestAccountStatus = false;
	public AccountStatusEnum AccountStatus = AccountStatusEnum.OK;
	/// <summary>
	/// TestKeepStatisticsBusy and TestTrackingExpired are neither read by Load nor written by Save,
	/// and CmdReset does not clear them, so once set they last until the process ends.
	/// </summary>
	public bool      TestKeepStatisticsBusy = false;
	public bool      TestNoFlatrate = false;
	public bool      TestNoAdmin = false;
	public bool      TestNoNet = false;
	public bool	     TestNoRename = false;
	public bool      TestFreezoneAdmin = false;
	public bool      TestTrialAccount = false;
	public bool      TestDownloadWizardNoPar = false;
	public bool      TestDownloadWizardNoNzb = false;
	public bool      TestTrackingExpired = false;

	public static readonly ClientTest Instance = new ClientTest();

	/// <summary>
	/// Keys are command names with the "test:" prefix already removed.
	/// </summary>
	private Dictionary<string, TestCmd> cmds = new Dictionary<string, TestCmd>();

	/// <summary>
	/// When checkOnly is true a handler must change nothing and only report whether the command is
	/// known.
	/// </summary>
	private delegate bool TestCmd(string param, bool checkOnly);

	private ClientTest() {
		cmds["reset"] = CmdReset;
		cmds["account_ok"] = delegate(string param, bool checkOnly) { return CmdSetAccountStatus(AccountStatusEnum.OK, param, checkOnly); };
		cmds["account_disabled"] = delegate(string param, bool checkOnly) { return CmdSetAccountStatus(AccountStatusEnum.Disabled, param, checkOnly); };
		cmds["account_not_found"] = delegate(string param, bool checkOnly) { return CmdSetAccountStatus(AccountStatusEnum.NotExists, param, checkOnly); };
		cmds["account_limit"] = delegate(string param, bool checkOnly) { return CmdSetAccountStatus(AccountStatusEnum.DownloadLimit, param, checkOnly); };
		cmds["no_flatrate"] = CmdNoFlatrate;
		cmds["no_admin"] = CmdNoAdmin;
		cmds["no_net"] = CmdNoNet;
		cmds["no_rename"] = CmdNoRename;
		cmds["trial_account"] = CmdTrialAccount;
		cmds["trial_expired"] = CmdTrialExpired;
		cmds["update_account"] = CmdUpdateAccount;
		cmds["freezone_admin"] = CmdFreezoneAdmin;
		cmds["reset_filter_info"] = CmdResetFilterInfo;
		cmds["provider_info"] = CmdProviderInfo;
		cmds["dw_no_par"] = CmdDownloadWizardNoPar;
		cmds["dw_no_nzb"] = CmdDownloadWizardNoNzb;
		cmds["expire_tracking"] = CmdExpireTracking;
		cmds["keep_statistics_busy"] = CmdSetKeepStatisticsBusy;
		// Runs after registration and after the field initialisers, so stored values replace the
		// defaults above.
		Load();
	}

	public bool IsValidTestCommand(string cmd) {
		return RunTestCommand(cmd, true);
	}

	public bool RunTestCommand(string cmd) {
		return RunTestCommand(cmd, false);
	}

	private bool RunTestCommand(string cmd, bool checkOnly) {
		try {
			// Example: "test:no_net" passes this check and is reduced to "no_net" below.
			if (!cmd.StartsWith("test:"))
				return false;

			cmd = cmd.Substring("test:".Length);
			string param = null;
			int idx = cmd.IndexOf(':');
			// A parameter after a second colon is split off and the name is looked up with an "@"
			// prefix: "test:x:5" looks up "@x" with param "5".
			if (idx != -1) {
				param = cmd.Substring(idx+1);
				cmd = "@" + cmd.Substring(0, idx);
			}

			// Unknown names give false rather than an exception, which is what IsValidTestCommand
			// relies on.
			if (!cmds.ContainsKey(cmd))
				return false;

			return cmds[cmd](param, checkOnly);
		}
		catch (Exception ex) {
			AppLog.Log(ex);
			return false;
		}
	}

	/// <summary>
	/// Restores the persisted switches to their defaults, then refreshes and raises the
	/// account-changed event before saving.
	/// </summary>
	private bool CmdReset(string param, bool checkOnly) {
		if (!checkOnly) {
			TestAccountStatus = false;
			AccountStatus = AccountStatusEnum.OK;
			TestNoFlatrate = false;
			TestNoAdmin = false;
			TestNoNet = false;
			TestNoRename = false;
			TestFreezoneAdmin = false;
			TestTrialAccount = false;
			TestDownloadWizardNoPar = false;
			TestDownloadWizardNoNzb = false;
			UpdateStatus(true);
			Save();
		}

		return true;
	}

	private bool CmdSetKeepStatisticsBusy(string param, bool checkOnly) {
		if (!checkOnly)
			TestKeepStatisticsBusy = true;
		return true;
	}

	/// <summary>
	/// Shared by the four account_* commands, which differ only in the status passed in.
	/// </summary>
	private bool CmdSetAccountStatus(AccountStatusEnum status, string param, bool checkOnly) {
		if (!checkOnly) {
			TestAccountStatus = true;
			AccountStatus = status;
			Save();
			UpdateStatus();
		}

		return true;
	}

	private bool CmdNoFlatrate(string param, bool checkOnly) {
		if (!checkOnly) {
			TestNoFlatrate = true;
			Save();
			UpdateStatus();
		}

		return true;
	}

	/// <summary>
	/// no_admin and freezone_admin each clear the other, so these commands never leave both set.
	/// </summary>
	private bool CmdNoAdmin(string param, bool checkOnly) {
		if (!checkOnly) {
			TestNoAdmin = true;
			TestFreezoneAdmin = false;
			Save();
			UpdateStatus();
		}

		return true;
	}

	private bool CmdFreezoneAdmin(string param, bool checkOnly) {
		if (!checkOnly) {
			TestNoAdmin = false;
			TestFreezoneAdmin = true;
			Save();
			UpdateStatus();
		}

		return true;
	}

	private bool CmdNoNet(string param, bool checkOnly) {
		if (!checkOnly) {
			TestNoNet = true;
			Save();
			UpdateStatus();
		}

		return true;
	}

	private bool CmdNoRename(string param, bool checkOnly) {
		if (!checkOnly) {
			TestNoRename = true;
			Save();
			UpdateStatus();
		}

		return true;
	}

	private bool CmdExpireTracking(string param, bool checkOnly) {
		if (!checkOnly) {
			TestTrackingExpired = true;
			Save();
			UpdateStatus();
		}

		return true;
	}

	private bool CmdTrialAccount(string param, bool checkOnly) {
		if (!checkOnly) {
			TestTrialAccount = true;
			Save();
			UpdateStatus(true);
		}

		return true;
	}

	/// <summary>
	/// Sets both the trial switch and a forced TrialExpired status, then raises the account-changed
	/// event.
	/// </summary>
	private bool CmdTrialExpired(string param, bool checkOnly) {
		if (!checkOnly) {
			TestTrialAccount = true;
			TestAccountStatus = true;
			AccountStatus = AccountStatusEnum.TrialExpired;
			Save();
			UpdateStatus(true);
		}

		return true;
	}

	private bool CmdUpdateAccount(string param, bool checkOnly) {
		if (!checkOnly)
			UpdateStatus(true);
		return true;
	}

	/// <summary>
	/// Changes only AppConfig's filter-info flag, none of this class's switches.
	/// </summary>
	private bool CmdResetFilterInfo(string param, bool checkOnly) {
		if (!checkOnly) {
			AppConfig.Instance.SetFilterInfoSeen(false);
			AppConfig.Instance.Save();
		}
		return true;
	}

	/// <summary>
	/// Unlike most commands this one saves without asking for a status refresh.
	/// </summary>
	private bool CmdDownloadWizardNoPar(string param, bool checkOnly) {
		if (!checkOnly) {
			TestDownloadWizardNoPar = true;
			Save();
		}

		return true;
	}

	private bool CmdDownloadWizardNoNzb(string param, bool checkOnly) {
		if (!checkOnly) {
			TestDownloadWizardNoNzb = true;
			Save();
		}

		return true;
	}

	private bool CmdProviderInfo(string param, bool checkOnly) {
		if (!checkOnly) {
			string name = "ProviderInfo";
			// Runs on its own named thread after a half-second pause, so the command returns
			// before the provider info is shown.
			ThreadStart showProviderInfo = delegate {
				Thread.Sleep(500);
				AppCommands.Instance.ShowProviderInfo();
			};
			util.ThreadUtil.StartThread(name, showProviderInfo);
		}
		return true;
	}

	private void UpdateStatus() {
		UpdateStatus(false);
	}

	/// <summary>
	/// The refresh always runs; the account-changed event is raised only when accountChanged is
	/// true.
	/// </summary>
	private void UpdateStatus(bool accountChanged) {
		AccountStatusUpdater.Instance.UpdateStatusNow();
		if (accountChanged)
			AppEvents.FireAccountChanged();
	}

	private void Load() {
		AppConfig config = AppConfig.Instance;
		TestAccountStatus = config.GetBool("test_TestAccountStatus", false);
		// With no stored value the status defaults to NotExists, not the OK of the field
		// initialiser.
		AccountStatus = (AccountStatusEnum)config.GetInt("test_AccountStatus", (int)AccountStatusEnum.NotExists);
		TestNoFlatrate = config.GetBool("test_NoFlatrate", false);
		TestNoAdmin = config.GetBool("test_NoAdmin", false);
		TestNoNet = config.GetBool("test_NoNet", false);
		TestNoRename = config.GetBool("test_NoRename", false);
		TestFreezoneAdmin = config.GetBool("test_FreezoneAdmin", false);
		TestTrialAccount = config.GetBool("test_TrialAccount", false);
		TestDownloadWizardNoPar = config.GetBool("test_DW_NoPar", false);
		TestDownloadWizardNoNzb = config.GetBool("test_DW_NoNzb", false);
	}

	/// <summary>
	/// Writes every persisted switch and saves the config, so each command stores the whole set;
	/// key names must match those in Load.
	/// </summary>
	private void Save() {
		AppConfig config = AppConfig.Instance;
		config.SetBool("test_TestAccountStatus", TestAccountStatus);
		config.Set("test_AccountStatus", (int)AccountStatus);
		config.SetBool("test_NoFlatrate", TestNoFlatrate);
		config.SetBool("test_NoAdmin", TestNoAdmin);
		config.SetBool("test_NoNet", TestNoNet);
		config.SetBool("test_NoRename", TestNoRename);
		config.SetBool("test_FreezoneAdmin", TestFreezoneAdmin);
		config.SetBool("test_TrialAccount", TestTrialAccount);
		config.SetBool("test_DW_NoPar", TestDownloadWizardNoPar);
		config.SetBool("test_DW_NoNzb", TestDownloadWizardNoNzb);
		config.Save();
	}

}

}
