// Stand-in for the maker's RPC server: the exe's entry point, a thin wrapper around ZalraDorServer.
//   mono ZalraDorServer.exe [--settings FILE] [--set key=value]...   serve until stopped
//   mono ZalraDorServer.exe [--set host=ADDR] --write-mappings CFGPATH    point the client at this server
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZalraDorStub
{
	public static class Program
	{
		/// <summary>
		/// The RPC server keys of the client's UrlMapping.
		/// </summary>
		private static readonly string[] ServerKeys =
		{
			"searchserver", "editserver", "chatserver", "pixserver", "uploadserver", "updateserver"
		};

		public static int Main(string[] args)
		{
			string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalrador.conf");
			List<string> overrides = new List<string>();
			string mappingsPath = null;

			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--settings":
						settingsPath = args[++i];
						break;
					case "--set":
						overrides.Add(args[++i]);
						break;
					case "--write-mappings":
						mappingsPath = args[++i];
						break;
					default:
						Console.Error.WriteLine("usage: ZalraDorServer.exe [--settings FILE] [--set key=value]... | --write-mappings CFGPATH");
						return 2;
				}
			}

			ServerSettings settings = ServerSettings.Load(settingsPath);
			foreach (string line in overrides)
				settings.Set(line);
			if (mappingsPath != null)
			{
				WriteMappings(mappingsPath, settings.Host == "127.0.0.1" ? "localhost" : settings.Host);
				return 0;
			}

			ZalraDorServer server = new ZalraDorServer(settings);
			server.Start();
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>
		/// Writes CFGPATH/servermappings.txt in UrlMapping's BinaryWriter format (Int32 version 1,
		/// then true, key, value for each entry, then false), keeping entries of other keys.
		/// </summary>
		private static void WriteMappings(string cfgPath, string host)
		{
			string path = Path.Combine(cfgPath, "servermappings.txt");
			Dictionary<string, string> mappings = new Dictionary<string, string>();
			if (File.Exists(path))
			{
				using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
				{
					r.ReadInt32();
					while (r.ReadBoolean())
					{
						string key = r.ReadString();
						mappings[key] = r.ReadString();
					}
				}
			}
			foreach (string key in ServerKeys)
				mappings[key] = host;

			Directory.CreateDirectory(cfgPath);
			using (BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				w.Write(1);
				foreach (KeyValuePair<string, string> mapping in mappings)
				{
					w.Write(true);
					w.Write(mapping.Key);
					w.Write(mapping.Value);
				}
				w.Write(false);
			}
			Console.WriteLine("wrote " + path);
		}
	}
}
