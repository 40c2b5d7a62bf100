/*
 * Keeps the client's settings as string key/value pairs and persists them to a binary file under
 * Program.CfgPath. Load reads the file through SerializeUtil, which calls back into SerializeClear
 * and Deserialize, and then creates the DelayedTask that later writes the file. Set and GetString
 * change and read the in-memory map. Save hands the write to that task, which runs _Save and,
 * through SerializeUtil, Serialize. Load must run before Save, because delayedSave is only created
 * in Load.
 */
using System;
using NntpApp.util;
using System.IO;
using System.Threading;


namespace NntpApp.nntp 
{
	/// <summary>
	/// stores configuration of the nntp client 
	/// </summary>
    public class NntpConfigAccessor : nntp.config.IAppConfigAccessor, ISerializeObject
    {
        #region Public Constants
        public const string DefaultCfgFile = "config.dat";
        #endregion

        #region Private Members
        private string CfgFile;
        Map<string, string> settings = new Map<string, string>();
        DelayedTask delayedSave;
        #endregion

        #region Public Constructors
        public NntpConfigAccessor():this(DefaultCfgFile) { }
        public NntpConfigAccessor(string configFile)
        {
            this.CfgFile = configFile;
        }
        #endregion

        #region Public Methods
        public void Load() {
            try {
                AppLog.Log("NntpConfigAccessor.Init(): load config file from " +
                            Path.Combine(Program.CfgPath, CfgFile));
                // A failure here is logged and not rethrown, so the task below is still created
                // and the accessor stays usable with whatever settings were read.
                SerializeUtil.Load(this, Path.Combine(Program.CfgPath, CfgFile), false);
            } catch (Exception ex) {
                AppLog.Log("Load config", ex);
            }
            // The wait passed to DelayedTask comes from the platform-specific setting for the
            // config file.
            delayedSave = new DelayedTask(PlatformSpecific.Instance.GetDelayedSaveWait(DelayedSaveFile.ConfigFile),
                                          new ThreadStart(this._Save));
        }

        public string GetString(string key) {
            return settings[key];
        }

        public void Set(string key, string value) {
            // Removing first and re-adding only a non-null value means Set(key, null) deletes the
            // key.
            if (settings.ContainsKey(key)) settings.Remove(key);
            if (value!=null) settings[key]=value;
        }

        public void Save() {
            // Writing happens in _Save, run by the task, not on the caller's thread.
            delayedSave.Run();
        }
        #endregion

        #region Private Methods


        private void _Save() {
            // Locks the same object as Serialize, so the map is written under one lock.
            lock(this) {
                SerializeUtil.Save(this, Path.Combine(Program.CfgPath, CfgFile), true);
            }
        }


        /// <summary>
        /// Layout: each entry is a true marker followed by key and value, and a final false ends
        /// the list. Two entries give true,k1,v1,true,k2,v2,false.
        /// </summary>
        public void Serialize(System.IO.BinaryWriter w)
        {
            lock(this) {
                foreach(string key in settings.Keys) {
                    w.Write(true);
                    w.Write(key);
                    w.Write(settings[key]);
                }
            }
            w.Write(false);
        }

        public void Deserialize(System.IO.BinaryReader r, int version)
        {
            // Reads entries until the false marker and ignores the version number. A repeated key
            // keeps the later value.
            while(r.ReadBoolean()) {
                string key = r.ReadString();
                string value = r.ReadString();
                settings[key]=value;
            }
        }

        public int SerializeVersion()
        {
            return 103;
        }

        public void SerializeClear()
        {
            settings.Clear();
        }
        #endregion
    }
}
