// Stand-in for the maker's RPC server: its settings (plain "key = value" file, see zalrador.conf).
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalraDorStub
{
	/// <summary>
	/// Listen port, the local NNTP server, the accounts and the groups to index.
	/// </summary>
	public class ServerSettings
	{
		public string Host = "127.0.0.1";
		public int Port = 443;
		public string NntpHost = "127.0.0.1";
		public int NntpPort = 119;
		public int NntpTlsPort = 563;
		public string NntpUser = string.Empty;
		public string NntpPassword = string.Empty;
		public int RefreshSeconds = 30;
		public string KeyFile = string.Empty;
		/// <summary>
		/// Lower-case login to password.
		/// </summary>
		public Dictionary<string, string> Accounts = new Dictionary<string, string>();
		/// <summary>
		/// Group name to the preset category IDs it belongs to.
		/// </summary>
		public Dictionary<string, List<int>> Groups = new Dictionary<string, List<int>>();

		public static ServerSettings Load(string path)
		{
			ServerSettings settings = new ServerSettings();
			foreach (string line in File.ReadAllLines(path))
			{
				string text = line.Trim();
				if (text.Length == 0 || text.StartsWith("#"))
					continue;
				settings.Set(text);
			}
			return settings;
		}

		/// <summary>
		/// Applies one "key = value" line.
		/// </summary>
		public void Set(string line)
		{
			int eq = line.IndexOf('=');
			if (eq < 0)
				throw new ArgumentException("Not a setting: " + line);
			string key = line.Substring(0, eq).Trim().ToLowerInvariant();
			string value = line.Substring(eq + 1).Trim();

			switch (key)
			{
				case "host": Host = value; break;
				case "port": Port = int.Parse(value); break;
				case "nntp.host": NntpHost = value; break;
				case "nntp.port": NntpPort = int.Parse(value); break;
				case "nntp.tlsport": NntpTlsPort = int.Parse(value); break;
				case "nntp.user": NntpUser = value; break;
				case "nntp.password": NntpPassword = value; break;
				case "refresh": RefreshSeconds = int.Parse(value); break;
				case "keyfile": KeyFile = value; break;
				case "account":
					{
						int colon = value.IndexOf(':');
						Accounts[value.Substring(0, colon).Trim().ToLowerInvariant()] = value.Substring(colon + 1).Trim();
						break;
					}
				case "group":
					{
						string[] words = value.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
						List<int> categories = new List<int>();
						for (int i = 1; i < words.Length; i++)
							categories.Add(int.Parse(words[i]));
						Groups[words[0].ToLowerInvariant()] = categories;
						break;
					}
				default:
					throw new ArgumentException("Unknown setting: " + key);
			}
		}
	}
}
