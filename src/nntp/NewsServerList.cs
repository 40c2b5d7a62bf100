using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
	/// <summary>
	/// The news servers (providers) the server's server_list names, with the NNTP timeouts sent
	/// along, and the download speed measured per server and address.
	/// </summary>
	public class NewsServerList
	{
		public static NewsServerList Instance;

		public int NntpSendTimeoutSeconds = 10;
		public int NntpReceiveTimeoutSeconds = 10;

		static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);

		List<NewsServer> servers = new List<NewsServer>();
		int adjustSpeedPercent = 50;
		bool sslAvailable;

		/// <summary>
		/// Smoothed bytes per second by server ID, then address ID.
		/// </summary>
		Dictionary<long, Dictionary<long, double>> speeds = new Dictionary<long, Dictionary<long, double>>();

		object syncLoad = new object();
		bool reload;

		/// <summary>
		/// Loads the list in the background, again whenever the account changes and every minute
		/// while loading fails.
		/// </summary>
		public static void Initialize()
		{
			Instance = AppEvents.InitSingleton(new NewsServerList());
			AppEvents.AccountChanged += Instance.Reload;
			// The download settings page saves the SSL choice and then fires this.
			AppEvents.DownloadFolderChanged += message => { if (message == DownloadFolderMessage.DownloadFolderPathChanged) Instance.Reload(); };
			ThreadUtil.StartThread("NewsServerList", Instance.Run);
		}

		void Reload()
		{
			lock (syncLoad)
			{
				reload = true;
				Monitor.PulseAll(syncLoad);
			}
		}

		void Run()
		{
			while (!AppEvents.ClosingApp)
			{
				bool loaded = Load();
				lock (syncLoad)
				{
					if (!reload)
						Monitor.Wait(syncLoad, loaded ? Timeout.InfiniteTimeSpan : RetryInterval);
					reload = false;
				}
			}
		}

		bool Load()
		{
			try
			{
				RpcNntpConfig config;
				List<NewsServer> list;
				using (RpcClient rpc = new RpcClient(AppConfig.Instance.IsAccountConfigured ? RpcClient.ServerType.Search : RpcClient.ServerType.SearchAnonymous))
				{
					list = rpc.GetServerList(out config);
				}
				SetServers(list, config);
				AppLog.Log("News servers: " + string.Join(", ", list));
				AppEvents.FireServerListChanged();
				return true;
			}
			catch (Exception e)
			{
				AppLog.Log("Load server list", e);
				return false;
			}
		}

		/// <summary>
		/// Takes the servers and settings of a server_list reply. A server with both kinds of
		/// addresses keeps the SSL ones if SSL is enabled in the settings, else the plain ones.
		/// </summary>
		public void SetServers(List<NewsServer> list, RpcNntpConfig config)
		{
			bool ssl = AppConfig.Instance.GetEnableSSL();
			bool available = false;
			foreach (NewsServer s in list)
			{
				available |= s.Addresses.Exists(a => a.SSL);
				List<NewsServerAddress> chosen = s.Addresses.FindAll(a => a.SSL == ssl);
				if (chosen.Count > 0 && chosen.Count < s.Addresses.Count)
				{
					s.Addresses = chosen;
					s.UpdateConnectionID();
				}
			}
			lock (this)
			{
				servers = new List<NewsServer>(list);
				NntpSendTimeoutSeconds = config.SendTimeoutSeconds;
				NntpReceiveTimeoutSeconds = config.ReceiveTimeoutSeconds;
				adjustSpeedPercent = config.AdjustSpeedParam;
				sslAvailable = available;
			}
		}

		/// <summary>
		/// The servers a command may use, fastest first (unmeasured ones count as 0, the server
		/// order breaks ties): upload servers for uploads, else the others; flatrate servers only
		/// for commands that allow them while the account's flatrate is activated, and then alone
		/// unless the flatrate is optional; for streaming only servers that support it.
		/// </summary>
		public List<NewsServer> GetList(bool useFlatrate, bool uploadServer, bool useStreaming)
		{
			bool flatrate = useFlatrate && AppConfig.Instance.GetFlatrateActivated();
			bool flatrateOnly = flatrate && !AppConfig.Instance.GetFlatrateOptional();
			lock (this)
			{
				List<NewsServer> result = new List<NewsServer>();
				foreach (NewsServer s in servers)
				{
					if (s.UploadServer != uploadServer)
						continue;
					if (s.Flatrate ? !flatrate : flatrateOnly && !uploadServer)
						continue;
					if (useStreaming && !s.ClientStreaming)
						continue;
					result.Add(s);
				}
				return result.OrderByDescending(s => GetSpeed(s.ID)).ToList();
			}
		}

		double GetSpeed(long serverID)
		{
			Dictionary<long, double> addresses;
			if (!speeds.TryGetValue(serverID, out addresses) || addresses.Count == 0)
				return 0;
			return addresses.Values.Max();
		}

		/// <summary>
		/// Forgets the measured speed of a server that failed to connect or log in, so it drops
		/// behind the servers that deliver.
		/// </summary>
		public void ResetSpeed(long serverID)
		{
			lock (this)
			{
				speeds.Remove(serverID);
			}
		}

		/// <summary>
		/// Adds the speed of one received article: the first one is taken as it is, later ones
		/// move the value by the server's adjust percentage towards the new speed.
		/// </summary>
		public void UpdateSpeed(long serverID, long addressID, double bytesPerSecond, int size)
		{
			lock (this)
			{
				Dictionary<long, double> addresses;
				if (!speeds.TryGetValue(serverID, out addresses))
				{
					addresses = new Dictionary<long, double>();
					speeds[serverID] = addresses;
				}
				double speed;
				if (addresses.TryGetValue(addressID, out speed))
					speed += (bytesPerSecond - speed) * adjustSpeedPercent / 100.0;
				else
					speed = bytesPerSecond;
				addresses[addressID] = speed;
			}
		}

		/// <summary>
		/// Whether a server offers an SSL address (the settings show the SSL option only then).
		/// </summary>
		public bool GetSSLAvailable()
		{
			return sslAvailable;
		}
	}
}
