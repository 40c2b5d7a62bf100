/*
 * Looks up localized strings by key for one named section, searching that section first and the
 * unnamed global section second. Each instance takes its four maps from XResourceLoader.Instance
 * when it is built, so the loader must be initialized before the first instance is created.
 * Section caches one instance per section name. The properties, indexers and format helpers all go
 * through _Get, while GetStringAlternative also consults the direct maps.
 */
using System.Collections.Generic;
using NntpApp.nntp.server;

namespace NntpApp.util {
	public class XResource {
		/// <summary>
		/// For a non-English language, the plain maps include English entries added as fallbacks,
		/// while the Direct maps hold only the selected language's entries, as XResourceLoader
		/// fills them.
		/// </summary>
		Map<string, string> valuesGlobal, valuesLocal;
		Map<string, string> valuesGlobalDirect, valuesLocalDirect;

		public XResource() : this(null) { }
		public XResource(string section) {
			if (section != null) {
				valuesLocal = XResourceLoader.Instance.Get(section);
				valuesLocalDirect = XResourceLoader.Instance.GetDirect(section);
			}
			valuesGlobal = XResourceLoader.Instance.Get(string.Empty);
			valuesGlobalDirect = XResourceLoader.Instance.GetDirect(string.Empty);
			
			// Missing maps are replaced by empty ones, so the lookups never have to test the maps
			// for null.
			if (valuesLocal == null) valuesLocal = new Map<string, string>();
			if (valuesLocalDirect == null) valuesLocalDirect = new Map<string, string>();
			if (valuesGlobal == null) valuesGlobal = new Map<string, string>();
			if (valuesGlobalDirect == null) valuesGlobalDirect = new Map<string, string>();
		}

		static Dictionary<string, XResource> Instances = new Dictionary<string, XResource>();
		
		public string OK { get { return GetString("ok"); } }
		public string Cancel { get { return GetString("cancel"); } }
		public string Title { get { return GetString("title"); } }
		public string Yes { get { return GetString("yes"); } }
		public string No { get { return GetString("no"); } }
		public string Delete { get { return GetString("delete"); } }
		
		/// <summary>
		/// A missing key returns the key itself, so an untranslated entry shows as its key instead
		/// of null.
		/// </summary>
		public string GetString(string key) { return _Get(key, key); }
		public string GetStringNull(string key) {
			return _Get(key, null);
		}
		/// <summary>
		/// Selected-language entries beat English fallbacks. With German selected and only English
		/// defining keyPrimary, a German keyAlternative is returned before the English keyPrimary.
		/// </summary>
		public string GetStringAlternative(string keyPrimary, string keyAlternative) {
			string res = _GetDirect(keyPrimary, null);
			if (res != null) return res;
			
			res = _GetDirect(keyAlternative, null);
			if (res != null) return res;
			
			res = _Get(keyPrimary, null);
			if (res != null) return res;
			
			res = _Get(keyAlternative, null);
			if (res != null) return res;
			
			return keyPrimary;
		}
		public int GetInt(string key, int def) { return StringUtil.ToInt(_Get(key, null), def); }

		public string Get(string key) { return _Get(key, key); }
		public string Get(string key, string def) {return _Get(key, def); }
		public bool Contains(string key) {
			return _Get(key, null) != null;
		}
		public string GetStringFormat(string key, object p1) {
			return string.Format(GetString(key), p1);
		}
		public string GetStringFormat(string key, object p1, object p2) {
			return string.Format(GetString(key), p1, p2);
		}
		public string GetStringFormat(string key, object p1, object p2, object p3) {
			return string.Format(GetString(key), p1, p2, p3);
		}

		public string AppName { get { return Partner.Instance.GetAppName(); } }
		public string TranslateAppName(string str, bool removeName) {
			return Partner.Instance.TranslateAppName(str, removeName);
		}
		
		public string this[string key] { get { return Get(key); } }
		public string this[string key, object param0] { get { return string.Format(Get(key), param0); } }
		public string this[string key, object param0, object param1] { get { return string.Format(Get(key), param0, param1); } }
		public string this[string key, object param0, object param1, object param2] { get { return string.Format(Get(key), param0, param1, param2); } }
		
		/// <summary>
		/// Each name gets one instance, kept for the life of the process. The lock guards the
		/// shared dictionary against concurrent callers.
		/// </summary>
		public static XResource Section(string section) {
			XResource instance;
			lock (Instances) {
				if (!Instances.TryGetValue(section, out instance))
					Instances[section] = instance = new XResource(section);
			}
			return instance;
		}
		/// <summary>
		/// A null from the map indexer counts as a missing key, and a local entry hides a global
		/// entry with the same key.
		/// </summary>
		string _Get(string key, string def) {
			string k = valuesLocal[key];
			if (k != null) return k;
			
			k = valuesGlobal[key];
			if (k != null) return k;
			
			return def;
		}
		string _GetDirect(string key, string def) {
			string k = valuesLocalDirect[key];
			if (k != null) return k;
			
			k = valuesGlobalDirect[key];
			if (k != null) return k;
			
			return def;
		}
	}
}
