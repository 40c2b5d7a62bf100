/*
 * Loads the language files once into the section maps that XResource reads. Initialize must run
 * before any XResource is built. The language comes from Settings.Language, and for any language
 * other than English the English entries fill its gaps.
 */
using System;
using NntpApp.nntp;

namespace NntpApp.util {
	public class XResourceLoader {
		public static XResourceLoader Instance;
		Map<string, Map <string, string>> sections, sectionsDirect;

		private XResourceLoader() {
			System.Console.WriteLine("XResourceLoader.ctor " + Settings.Language);
			AppLog.Log("XResourceLoader.ctor " + Settings.Language);
			Load(Settings.Language);
		}
		public static void Initialize() {
			Instance = AppEvents.InitSingleton<XResourceLoader>(new XResourceLoader());
		}
		void Load(string lang) {
			lang = NormalizeLanguage(lang);

			// For English both fields share one map, since there is nothing to merge.
			sectionsDirect = sections = _Load(lang);

			if (lang != "en") {
				// The copy is taken before Join adds English keys, so sectionsDirect keeps only
				// the selected language's entries.
				sectionsDirect = Copy(sections);
				Join(sections, _Load("en"));
			}
		}
		Map<string, Map <string, string>> _Load(string lang) {
			Map<string, Map <string, string>> data = new Map<string, Map<string, string>>();

			string fileCommon = "language_common_" + lang + ".txt";
			if (ResourceData.Instance.GetData(fileCommon) != null)
				data = XResourceFile.Load(data, fileCommon);
			
			// The main file is read after the common file, so its keys replace common keys in the
			// same section.
			data = XResourceFile.Load(data, "language_" + lang + ".txt");
			return data;
		}
		public Map<string, string> Get(string section) {
			return sections[section];
		}
		public Map<string, string> GetDirect(string section) {
			return sectionsDirect[section];
		}
		/// <summary>
		/// 'EN-us' becomes 'en' and 'pt-BR' becomes 'pt'; a null or empty value means English.
		/// </summary>
		string NormalizeLanguage(string lang) {
			if (StringUtil.IsEmpty(lang)) lang = "en";
			lang = lang.Trim().ToLower();
			int i = lang.IndexOf('-');
			if (i != -1) lang = lang.Substring(0, i);
			return lang;
		}
		Map<string, Map<string, string>> Copy(Map<string, Map<string, string>> data) {
			Map<string, Map<string, string>> data2 = new Map<string, Map<string, string>>();
			foreach (string section in data.Keys)
				data2[section] = new Map<string, string>(data[section]);
			return data2;
		}
		/// <summary>
		/// Keys already in main win, and sections present only in add are attached by reference.
		/// </summary>
		void Join(Map<string, Map<string, string>> main, Map<string, Map<string, string>> add) {
			Set<string> sections = new Set<string>();
			sections.AddAll(main.Keys);
			sections.AddAll(add.Keys);
			foreach (string section in sections) {
				Map<string, string> mainI = main[section];
				Map<string, string> addI = add[section];

				if (mainI != null && addI != null) {
					foreach (string key in addI.Keys)
						if (!mainI.ContainsKey(key))
							mainI[key] = addI[key];
				} else if (mainI == null && addI != null) {
					main[section] = addI;
				}
			}
		}

	}
}
