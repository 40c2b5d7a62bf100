/*
 * Registers default host names for six server roles and loads stored mappings from the
 * configuration path. Initialize creates the single Instance from Program.CfgPath.
 */
using NntpApp.util;

namespace NntpApp.nntp
{
	public class ZalraDorSettings : UrlMapping
    {
		private ZalraDorSettings(string path)
            : base(path)
        {
			serverDefaults.Add(SearchServer, "search.zalrador.example");
			serverDefaults.Add(ChatServer, "chat.zalrador.example");
			serverDefaults.Add(EditServer, "edit.zalrador.example");
			serverDefaults.Add(UploadServer, "upload.zalrador.example");
			serverDefaults.Add(ThumbnailServer, "pix.zalrador.example");
			serverDefaults.Add(UpdateServer, "update.zalrador.example");

			// serverMappings is built from serverDefaults before Load runs, so every role starts
			// with the host set above.
			serverMappings = new Map<string, string>(serverDefaults);
            Load();
		}

		public static void Initialize()
		{
			Instance = new ZalraDorSettings(Program.CfgPath);
			if (Settings.DeveloperFeaturesEnabled)
			{
				AppLog.Log("Trying to load Server Mappings...");
				Instance.Load();
			}
		}
	}
}
