/*
 * Runs connection, version, account and newsgroup checks on a background thread and reports each
 * outcome as an ErrorDiagnosisMessage through OnMessage. Callers add servers with AddTestServer
 * and then call Start; Run reports configuration notes, tests each server connection, checks for a
 * newer release, queries the account status and finally selects a test newsgroup. A failed
 * required server or an account status other than OK ends the run early. Cancel sets a flag
 * checked between steps, and Finished is raised only when the run was not cancelled; both events
 * fire on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.nntp.proxy;
using NntpApp.nntp.update;
using NntpApp.util;

namespace NntpApp.nntp.server {

public class ErrorDiagnosis {

     private static XResource resources = new XResource("Error Diagnosis");

	/// <summary>
	/// Volatile because Cancel is called from another thread than the worker that reads it.
	/// </summary>
	private volatile bool cancel;
	/// <summary>
	/// Not locked; servers must be added before Start.
	/// </summary>
	private List<TestServer> testServers = new List<TestServer>();

	public event MessageDlg OnMessage;
	public event FinishedDlg Finished;

	public delegate void MessageDlg(ErrorDiagnosisMessage msg);
	public delegate void FinishedDlg();
	/// <summary>
	/// Lets a caller change host and port just before a connection test; messages still show the
	/// server and port that were registered.
	/// </summary>
	public delegate void GetAddressDlg(ref string server, ref int port);

	private class TestServer {
		public string Server;
		public int Port;
		public bool Required;
		public GetAddressDlg GetAddress;

		public TestServer(string server, int port, bool required, GetAddressDlg getAddress) {
			Server = server;
			Port = port;
			Required = required;
			GetAddress = getAddress;
		}
	}

	public ErrorDiagnosis() {
	}

	public void Start() {
		ThreadUtil.StartThread("ErrorDiagnosis", new System.Threading.ThreadStart(Run));
	}

	public void Cancel() {
		cancel = true;
	}

	public void AddTestServer(string server, int port, bool required) {
		AddTestServer(server, port, required, null);
	}

	public void AddTestServer(string server, int port, bool required, GetAddressDlg getAddress) {
		testServers.Add(new TestServer(server, port, required, getAddress));
	}

	private void Run() {
		try {
			// The flag is checked only between steps, so a cancel during a step lets that step
			// finish first.
			if (cancel)
				return;

			TestConfig();

			foreach (TestServer testServer in testServers) {
				if (cancel)
					return;

				bool ok = TestConnection(testServer.Server, testServer.Port, testServer.GetAddress);
				// A failed optional server is reported and testing goes on; a failed required one
				// ends the run without the "finished" message.
				if (!ok && testServer.Required) {
					return;
				}
			}

			if (cancel)
				return;

			TestBetaVersion();

			if (cancel)
				return;

			if (!TestAccountStatus())
				return;

			if (cancel)
				return;

			TestNntp();

			AddMsg(ErrorType.Success, resources["finished"]);
		}
		catch (Exception ex) {
			// An unexpected exception becomes one error message carrying the full exception text.
			AddMsg(ErrorType.Error, ex.ToString());
		}
		finally {
			// The delegate is copied before the null check so an unsubscribe cannot clear it in
			// between; handler exceptions are swallowed so none escape the worker thread.
			FinishedDlg finished = Finished;
			if (!cancel && finished != null) {
				try {
					finished.Invoke();
				}
				catch (Exception ) {
					// ignore
				}
			}
		}
	}

	private bool TestConnection(string server, int port, GetAddressDlg getAddress) {
		try {
			string newServer = server;
			int newPort = port;
			if (getAddress != null)
				getAddress(ref newServer, ref newPort);
			// The connection is opened and closed at once; only reachability is tested.
			Socket socket = SocketFactory.Instance.Connect(newServer, newPort, false, 5, false, null, SSLFlagsEnum.None);
			Stream stream = socket.GetStream();
			stream.Close();
			socket.Close();
			AddMsg(ErrorType.Success, resources["success_connectiontest", server, port]);
			return true;
		}
		catch (Exception ex) {
			// Each "$" in the resource text becomes a line break.
			AddMsg(ErrorType.Error, resources["error_connectiontest", server, port, ex.Message].Replace("$", "\n"));
			return false;
		}
	}

	private bool TestAccountStatus() {
		try {
			RpcClient client = new RpcClient();
			long expireTime;
			bool strictAdmin;
			AccountStatusEnum status = client.GetAccountStatus(out expireTime, out strictAdmin);
			// TrialExpired is mapped to Disabled here, so the Disabled text is shown for it.
			if (status == AccountStatusEnum.TrialExpired)
				status = AccountStatusEnum.Disabled;

			// OK is Success and DownloadLimit is Warning, every other status is Error; only OK
			// lets Run go on.
			ErrorType errorType = ErrorType.Error;
			if (status == AccountStatusEnum.OK)
				errorType = ErrorType.Success;
			else if (status == AccountStatusEnum.DownloadLimit)
				errorType = ErrorType.Warning;

			// A status not listed in the switch leaves the text empty.
			string statusString = string.Empty;
			switch (status) {
				case AccountStatusEnum.Disabled: statusString = resources.TranslateAppName(resources["accountstatus_Disabled"], false); break;
				case AccountStatusEnum.DownloadLimit: statusString = resources.TranslateAppName(resources["accountstatus_DownloadLimit"], false); break;
				case AccountStatusEnum.InvalidName: statusString = resources.TranslateAppName(resources["accountstatus_InvalidName"], false); break;
				case AccountStatusEnum.MultipleTrial: statusString = resources.TranslateAppName(resources["accountstatus_MultipleTrial"], false); break;
				case AccountStatusEnum.NotExists: statusString = resources.TranslateAppName(resources["accountstatus_NotExists"], false); break;
				case AccountStatusEnum.OK: statusString = resources.TranslateAppName(resources["accountstatus_OK"], false); break;
				case AccountStatusEnum.OtherError: statusString = resources.TranslateAppName(resources["accountstatus_OtherError"], false); break;
				case AccountStatusEnum.PasswordIncorrect: statusString = resources.TranslateAppName(resources["accountstatus_PasswordIncorrect"], false); break;
				case AccountStatusEnum.TrialExpired: statusString = resources.TranslateAppName(resources["accountstatus_TrialExpired"], false); break;
			}

			AddMsg(errorType, statusString);
			return status == AccountStatusEnum.OK;
		}
		catch (Exception ex) {
			AddMsg(ErrorType.Error, resources.TranslateAppName(resources["error_accountstatus", ex.Message], false));
			return false;
		}
	}

	private void TestNntp() {
		try {
			NewsServer newsServer = GetTestServer();
			// With no configured server the protocol test is skipped and the success message is
			// still added.
			if (newsServer != null) {
				using (NntpProtocol nntp = new NntpProtocol(newsServer)) {
					// Any exception from connecting or selecting the group is reported by the
					// catch below.
					nntp.SelectGroup("alt.binaries.test", true);
				}
			}

			AddMsg(ErrorType.Success, resources["nntp_success"]);
		}
		catch (Exception ex) {
			AddMsg(ErrorType.Error, resources["nntp_error", ex.Message]);
		}
	}

	private NewsServer GetTestServer() {
		List<NewsServer> servers = NewsServerList.Instance.GetList(false, false, false);
		if (servers.Count == 0)
			return null;

		// Prefers the first server with ClientHeaders set that is not an upload server, otherwise
		// the first in the list.
		foreach (NewsServer server in servers)
			if (server.ClientHeaders && !server.UploadServer)
				return server;

		return servers[0];
	}

	private void TestBetaVersion() {
		try {
			// Failures of the update check are only logged and never stop the run.
			using (RpcClient client = new RpcClient(RpcClient.ServerType.Update)) {
				UpdateVersionInfo info = client.UpdateCheck(UpdateCheckMode.UserRequest);
                if ((info != null) && info.IsNewerThanCurrentVersion) {
                    // A newer beta is reported as Info, a newer release of any other type as
                    // Warning.
                    if (info.ReleaseType == ReleaseType.Beta)
                        AddMsg(ErrorType.Info, resources.TranslateAppName(resources["new_version_beta", info.Version], false));
                    else
                        AddMsg(ErrorType.Warning, resources.TranslateAppName(resources["new_version", info.Version], false));
                }
			}
		}
		catch (Exception ex) {
			AppLog.Log(ex);
		}
	}

	/// <summary>
	/// Adds informational notes only; nothing here stops the run.
	/// </summary>
	private void TestConfig() {
		if (AppConfig.Instance.ProxyConfig.ProxyType != ProxyType.NoProxy)
			AddMsg(ErrorType.Info, resources["info_proxyserver", AppConfig.Instance.ProxyConfig.ProxyServer]);

		if (AppEvents.IsPaused)
			AddMsg(ErrorType.Info, resources["info_pause"]);

		if (AppConfig.Instance.GetBool("SpeedLimit.Enabled", false))
			AddMsg(ErrorType.Info, resources["info_speedlimit"]);

		// Twelve or more configured connections adds a note.
		if (AppConfig.Instance.GetNntpConnections() >= 12)
			AddMsg(ErrorType.Info, resources["info_connections"]);

		if (AppConfig.Instance.GetFlatrateActivated()) {
			AddMsg(ErrorType.Info, resources["info_flatrate"]);
            if (!AppConfig.Instance.GetFlatrateOptional())
                AddMsg(ErrorType.Info, resources["info_flatrate_optional"]);
		}
	}

	private void AddMsg(ErrorType errorType, string text) {
		ErrorDiagnosisMessage msg = new ErrorDiagnosisMessage();
		msg.ErrorType = errorType;
		msg.Text = text;
		// Copied before the null check so a concurrent unsubscribe cannot clear it in between.
		MessageDlg onMessage = OnMessage;
		if (onMessage != null)
			onMessage(msg);
	}

}

}
