/*
 * Keeps process-wide static configuration: runtime switches, the current language and its numeric
 * ID, connection and partner values, and link URLs read lazily from the "Links" resource.
 * InitLanguage stores the language tag, derives the numeric ID from its first two letters, and
 * copies that ID into ChatRoomID. The private constructor means only the static members are used.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp
{
	public class Settings
	{
		public const bool TestShowAllInfoMsg = false;
		public static bool FireTableLayerTimers = true;
		public static bool StatisticsUpdatedEventEnabled = true;

		public static bool LogToConsole = false;
		public static bool DebugNoPeriodicUpdates = false;
		
		public static bool Started = false;
		
		public const int ConfigFileVersion = 103;
		
		#region feature flags
		
		public static bool DeveloperFeaturesEnabled = false;
		#endregion
		
		#region language
		
		public const int LanguageID_German = 0;
		public const int LanguageID_English = 1;
		public const int LanguageID_French = 2;
		public const int LanguageID_Spanish = 3;
		public const int LanguageID_Dutch = 4;
		public const int LanguageID_Portugese = 5;
		public const int LanguageID_Romanian = 6;
		public const int LanguageID_Turkish = 7;
		public const int LanguageID_Italian = 8;
		public const int LanguageID_Chinese = 9;

		/// <summary>
		/// "en-US" stays in place until InitLanguage receives a non-empty tag; Program.SetLanguage
		/// builds its CultureInfo from this value.
		/// </summary>
		private static string _Language = "en-US";
		public static string Language { get { return _Language; } }
		private static int _LanguageID = LanguageID_English;
		public static int LanguageID { get { return _LanguageID; } }
		/// <summary>
		/// 1st 2 letters of Language
		/// </summary>
		public static string LanguageShort { get { return Language.Length < 2 ? "en" : Language.Substring(0, 2); } }
		
		#endregion
		#region common settings
		
		public static int MaxConnections = 4;
		public static long ChatRoomID = 0;
		public static int RegionID = 1;
		public static bool FreezoneEnabled = true;
		/// <summary>
		/// Volatile so that writes from one thread are seen by other threads without a lock.
		/// </summary>
		public static volatile bool EnablePipelining = true;
		public static bool CreateTrackingDictionary = false;
		public static bool ForceTracking = false;

		public static string PartnerID = String.Empty;
		public static char PartnerType = 'u';
		
		
		/// <summary>
		/// Set when the type's static fields are initialized, not by any explicit call.
		/// </summary>
		public static DateTime DateStarted = DateTime.Now;
		
		#endregion
		#region resources
		
		/// <summary>
		/// Created on the first Url access and reused afterwards.
		/// </summary>
		private static XResource _resources = null;
		/// <summary>
		/// Each URL property looks up its key again on every read; the returned text depends
		/// entirely on the resource contents.
		/// </summary>
		public static string UrlManual			{ get { return GetResources()["url_manual"]; } }
		public static string UrlMemberArea		{ get { return GetResources()["url_memberarea"]; } }
		public static string UrlClientStartpage	{ get { return GetResources()["url_clientstartpage"]; } }
		public static string UrlFaq				{ get { return GetResources()["url_faq"]; } }
		public static string UrlHomepage		{ get { return GetResources()["url_homepage"]; } }
		public static string UrlVLCPlayer		{ get { return GetResources()["url_vlc"]; } }
		public static string UrlWinAmp			{ get { return GetResources()["url_winamp"]; } }
		public static string UrlArticleSearch	{ get { return GetResources()["url_article_search"]; } }
		public static string UrlSupport			{ get { return GetResources()["url_support"]; } }
		
		/// <summary>
		/// A case-insensitive prefix test on the full tag, so "de-AT" counts as German.
		/// </summary>
		public static bool IsLanguageGerman		{ get { return Language != null && Language.ToLower().StartsWith("de"); } }
		public static bool IsLanguageEnglish	{ get { return Language != null && Language.ToLower().StartsWith("en"); } }
		
		/// <summary>
		/// A null or empty tag is ignored and the previous language is kept. For example, "fr-FR"
		/// gives ID 2, so ChatRoomID becomes 2.
		/// </summary>
		public static void InitLanguage(string language)
        {
        	if (String.IsNullOrEmpty(language))
        		return;
        	AppLog.Trace("lang", "Settings.InitLanguage " + language);
            _Language = language;
            _LanguageID = GetLanguageID(language);
            ChatRoomID = LanguageID;
        }

        /// <summary>
        /// Only the first two letters are matched, case-insensitively. "PT-br" maps to 5. A tag
        /// shorter than two characters, or an unlisted code such as "ja", falls back to English
        /// (1).
        /// </summary>
        private static int GetLanguageID(string language) 
        {
            if (language == null || language.Length < 2)
				return LanguageID_English;
			string lang = language.Substring(0, 2).ToLower();
			if (lang == null)
				return LanguageID_English;
			switch(lang) 
			{
				case "de": return LanguageID_German;
				case "en": return LanguageID_English;
				case "fr": return LanguageID_French;
				case "es": return LanguageID_Spanish;
				case "nl": return LanguageID_Dutch;
				case "pt": return LanguageID_Portugese;
				case "ro": return LanguageID_Romanian;
				case "tr": return LanguageID_Turkish;
				case "it": return LanguageID_Italian;
				case "zh": return LanguageID_Chinese;
			}
			// default
			return LanguageID_English;
        }
        
        private static XResource GetResources()
        {
        	// There is no locking around this lazy creation.
        	if (_resources == null)
        		_resources = new XResource("Links");
        	return _resources;
        }
        #endregion
        
        private Settings() 
        {
        }
	}
}
