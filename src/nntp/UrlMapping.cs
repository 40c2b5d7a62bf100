/*
 * Resolves logical server keys, such as the search or chat server, to addresses: user overrides
 * come first, then built-in defaults, then the key itself. Overrides are kept in a binary file in
 * the given folder. Load fills them, and OverrideServerAddress writes the whole set back after
 * every change. Defaults are never written, so only overrides survive a restart.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp
{
    public class UrlMapping : ISerializeObject
    {
        public const string SearchServer = "searchserver";
        public const string ChatServer = "chatserver";
        public const string EditServer = "editserver";
        public const string UploadServer = "uploadserver";
        public const string ThumbnailServer = "pixserver";
        public const string UpdateServer = "updateserver";
        public const string TrackingServer = "trackingserver";

        /// <summary>
        /// Written as the first Int32 of the file and passed to Deserialize on load.
        /// </summary>
        private const int version = 1;

        public static UrlMapping Instance { get; set; }

        public Map<string, string> serverDefaults = new Map<string, string>();
        protected Map<string, string> serverMappings = new Map<string, string>();
        private string path = string.Empty;

        public UrlMapping(string path)
        {
            this.path = System.IO.Path.Combine(path, "servermappings.txt");
            serverDefaults.Add(TrackingServer,  "usability.tracking.example");
        }

        public void Load()
        {
            Load(this, this.path, false);
        }

        public void Save()
        {
            Save(this, this.path);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. Errors are logged and swallowed, so the
        /// caller continues either way.
        /// </summary>
        private static void Save(ISerializeObject obj, string path)
        {
            AppLog.Log(string.Format("Writing file: {0}", path));
            try
            {
                Stream stream = new BufferedStream(File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None));
                try
                {
                    BinaryWriter w = new BinaryWriter(stream);
                    w.Write(obj.SerializeVersion());
                    obj.Serialize(w);
                    w.Flush();

                    stream.SetLength(stream.Position);
                }
                finally
                {
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                AppLog.Log("Save", ex);
            }
        }

        private static bool Load(ISerializeObject obj, string path, bool searchResourceFile)
        {
            try
            {
                Stream stream = new BufferedStream(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read), 256 * 1024);
                if (stream == null)
                    return false;

                try
                {
                    BinaryReader r = new BinaryReader(stream);
                    int version = r.ReadInt32();
                    obj.Deserialize(r, version);
                    return true;
                }
                finally
                {
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                AppEvents.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Lookup order is override, then default, then the key unchanged, so an unknown key "foo"
        /// comes back as "foo".
        /// </summary>
        public string GetMappedUrl(string key)
        {
            if (this.serverMappings.ContainsKey(key))
                return this.serverMappings[key];

            if (this.serverDefaults.ContainsKey(key))
                return this.serverDefaults[key];

            return key;
        }

        /// <summary>
        /// Both properties return copies, so callers can't change the stored maps through them.
        /// </summary>
        public Map<string, string> ServerDefaults
        {
            get
            {
                return new Map<string,string>(this.serverDefaults);
            }
        }

        public Map<string, string> ServerMapping
        {
            get
            {
                return new Map<string, string>(this.serverMappings);
            }
        }

        public void OverrideServerAddress(string server, string newAddress)
        {
            // Empty or default values remove the override. A server with no default entry keeps
            // any non-empty address as its override.
            if (string.IsNullOrEmpty(newAddress) || newAddress.Equals(this.serverDefaults[server]))
                this.serverMappings.Remove(server);
            else
                this.serverMappings[server] = newAddress;
            // Every change is saved at once, including removals.
            this.Save();
        }

        /// <summary>
        /// For each override the format is a true flag, then the key string, then the value string.
        /// A single false ends the list, and Deserialize reads pairs until it meets it.
        /// </summary>
        public void Serialize(BinaryWriter w)
        {
            foreach (string k in serverMappings.Keys)
            {
                w.Write(true);
                w.Write(k);
                w.Write(serverMappings[k]);
            }
            w.Write(false);
        }

        /// <summary>
        /// Read entries are added to the current overrides without clearing them first; the version
        /// argument is not checked.
        /// </summary>
        public void Deserialize(BinaryReader r, int version)
        {
            while (r.ReadBoolean())
            {
                string key = r.ReadString();
                serverMappings[key] = r.ReadString();
            }
        }

        public int SerializeVersion()
        {
            return version;
        }

        public void SerializeClear()
        {
        }
    }
}
