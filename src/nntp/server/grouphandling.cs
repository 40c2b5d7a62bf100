/*
 * Defines a fixed set of newsgroup wizard categories as static instances, each with a numeric ID,
 * localized full and short names from an XResource, and an icon. The ID range decides whether a
 * category is binary or text. Static helpers build filter lists and check language categories
 * against Settings.LanguageID. PresetGroups is a single shared cache from category ID to newsgroup
 * lists: Get serves cached lists that hold enough groups and fetches all the others from the
 * server in one RpcClient call.
 */
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server
{
	public class PresetGroupCategory
	{
		// --------------------------------------------------------------------
		// Resources

		public static XResource resources = new XResource("Newsgroup Wizard Category");

		// --------------------------------------------------------------------
		// Binary Groups

		public const int ID_EROTIC_VIDEO = 11;
		public const int ID_EROTIC_IMAGE = 12;
		public const int ID_MUSIC = 14;
		public const int ID_VIDEOS = 15;
		public const int ID_SOFTWARE = 16;
		public const int ID_GAMES = 17;
		public const int ID_BOOKS = 18;

		/// <summary>
		/// These instances are created during static initialization after resources, which their
		/// constructor uses to look up names. Static field initializers run in textual order, so
		/// resources must stay declared above them.
		/// </summary>
		public static PresetGroupCategory BinaryEroticVideo = new PresetGroupCategory(ID_EROTIC_VIDEO, XImage.MovieErotic);
		public static PresetGroupCategory BinaryEroticImage = new PresetGroupCategory(ID_EROTIC_IMAGE, XImage.Image);
		public static PresetGroupCategory BinaryMusic = new PresetGroupCategory(ID_MUSIC, XImage.Audio);
		public static PresetGroupCategory BinaryVideos = new PresetGroupCategory(ID_VIDEOS, XImage.Movie);
		public static PresetGroupCategory BinarySoftware = new PresetGroupCategory(ID_SOFTWARE, XImage.TypeApplication);
		public static PresetGroupCategory BinaryGames = new PresetGroupCategory(ID_GAMES, XImage.Game);
		public static PresetGroupCategory BinaryBooks = new PresetGroupCategory(ID_BOOKS, XImage.TypeBook);

		// --------------------------------------------------------------------
		// Different languages

		public const int ID_GERMAN = 10;
		public const int ID_FRENCH = 20;
		public const int ID_DUTCH = 21;
		public const int ID_ITALIAN = 22;
		public const int ID_SPANISH = 23;
		public const int ID_ENGLISH = 24;

		public static PresetGroupCategory BinaryGerman = new PresetGroupCategory(ID_GERMAN, XImage.LanguageDE);
		public static PresetGroupCategory BinaryFrench = new PresetGroupCategory(ID_FRENCH, XImage.LanguageFR);
		public static PresetGroupCategory BinaryDutch = new PresetGroupCategory(ID_DUTCH, XImage.LanguageNL);
		public static PresetGroupCategory BinaryItalian = new PresetGroupCategory(ID_ITALIAN, XImage.LanguageIT);
		public static PresetGroupCategory BinarySpanish = new PresetGroupCategory(ID_SPANISH, XImage.LanguageES);
		public static PresetGroupCategory BinaryEnglish = new PresetGroupCategory(ID_ENGLISH, XImage.LanguageEN);

		// --------------------------------------------------------------------
		// Text Groups

		public const int ID_TXT_GERMAN = 40;
		public const int ID_TXT_COMPUTER = 41;
		public const int ID_TXT_RECREATION = 42;
		public const int ID_TXT_CULTURE = 43;
		public const int ID_TXT_POLITICS = 44;
		public const int ID_TXT_SPORTS = 45;
		public const int ID_TXT_BUSINESS = 46;
		public const int ID_TXT_SCIENCE = 47;

		public static PresetGroupCategory TextGerman = new PresetGroupCategory(ID_TXT_GERMAN, XImage.Text);
		public static PresetGroupCategory TextComputer = new PresetGroupCategory(ID_TXT_COMPUTER, XImage.Text);
		public static PresetGroupCategory TextRecreation = new PresetGroupCategory(ID_TXT_RECREATION, XImage.Text);
		public static PresetGroupCategory TextCulture = new PresetGroupCategory(ID_TXT_CULTURE, XImage.Text);
		public static PresetGroupCategory TextPolitics = new PresetGroupCategory(ID_TXT_POLITICS, XImage.Text);
		public static PresetGroupCategory TextSports = new PresetGroupCategory(ID_TXT_SPORTS, XImage.Text);
		public static PresetGroupCategory TextBusiness = new PresetGroupCategory(ID_TXT_BUSINESS, XImage.Text);
		public static PresetGroupCategory TextScience = new PresetGroupCategory(ID_TXT_SCIENCE, XImage.Text);

		// --------------------------------------------------------------------
		// Arrays of Groups for iteration

		public static PresetGroupCategory[] All = new PresetGroupCategory[] { BinaryGerman, BinaryFrench, BinaryDutch, BinaryItalian, BinarySpanish, BinaryEnglish,
																				BinaryBooks, BinaryGames, BinaryMusic, BinarySoftware, BinaryVideos, BinaryEroticImage, BinaryEroticVideo,
																				TextGerman, TextComputer, TextRecreation, TextCulture, TextPolitics, TextSports, TextBusiness, TextScience };

		/// <summary>
		/// Holds the same thirteen binary categories as All but in a different order, and the
		/// filter lists follow this order.
		/// </summary>
		public static PresetGroupCategory[] AllBinary = new PresetGroupCategory[] { BinaryGerman, BinaryFrench, BinaryDutch, BinaryItalian, 
																					BinarySpanish, BinaryEnglish, BinaryBooks, BinaryEroticImage, BinaryEroticVideo, 
																					BinaryGames, BinaryMusic, BinarySoftware, BinaryVideos };

		public static PresetGroupCategory[] AllText = new PresetGroupCategory[] { TextGerman, TextComputer, TextRecreation, TextCulture, TextPolitics, TextSports, TextBusiness, TextScience };

		// --------------------------------------------------------------------

		private int id;
		private string name;
		private string shortName;
		private XImage icon;

		/// <summary>
		/// Resolves the full and short names once here and stores them, so Name and ShortName keep
		/// the values found at type initialization.
		/// </summary>
		private PresetGroupCategory(int id, XImage icon)
		{
			this.id = id;
			this.name = GetNameByID(id, false);
			this.shortName = GetNameByID(id, true);
			this.icon = icon;
		}

		public int ID
		{
			get { return id; }
		}

        public string Name
        {
			get { return name; }
		}

		public string ShortName
		{
			get { return shortName;	}
		}

		public XImage Icon
		{
			get { return icon; }
		}

		public override string ToString()
		{
			return this.Name;
		}

		// --------------------------------------------------------------------

		public static string GetNameByID(int id, bool shortName)
		{
			// Looks up the short name first, for example "cat_12.short" for id 12. If that entry
			// is missing, it falls back to the full-name key "cat_12", so ShortName equals Name.
			if (shortName)
			{
				string str = resources.GetStringNull("cat_" + id + ".short");
				if (str != null)
					return str;
			}
			return resources.GetString("cat_" + id);
		}

		public static string PrefixBinary
		{
			get
			{
				return resources["binary"];
			}
		}

		public static string PrefixText
		{
			get
			{
				return resources["text"];
			}
		}

		public static List<NewsgroupFilter> GetCategoryFilterList()
		{
	        List<NewsgroupFilter> filter = new List<NewsgroupFilter>();

			foreach (PresetGroupCategory category in AllBinary)
            {
                // Drops language categories that do not match the user's language and always drops
                // BinaryEnglish. With German settings, BinaryGerman stays while the other five
                // language categories go; with English settings, BinaryEnglish is still dropped.
                if (IsDifferentLanguageCategory(category) || category == PresetGroupCategory.BinaryEnglish)
					continue;

				filter.Add(new NewsgroupFilterCategory(category, category.Name));
            }
			return filter;
		}

		public static List<NewsgroupFilter> GetCategoryFilterListUpload()
		{
			List<NewsgroupFilter> filter = new List<NewsgroupFilter>();

			foreach (PresetGroupCategory category in AllBinary)
                if (!IsLanguageCategory(category) && !IsEroticCategory(category) && category != BinaryBooks)
                    filter.Add(new NewsgroupFilterCategory(category, category.Name));

			return filter;
		}

		// --------------------------------------------------------------------

		public static bool IsLanguageCategory(PresetGroupCategory category)
		{
			// TextGerman counts as a language category even though its ID lies in the text range.
			return category == PresetGroupCategory.BinaryGerman || category == PresetGroupCategory.BinaryFrench || 
				category == PresetGroupCategory.BinaryDutch || category == PresetGroupCategory.BinaryItalian || 
				category == PresetGroupCategory.BinarySpanish || category == PresetGroupCategory.BinaryEnglish ||
				category == PresetGroupCategory.TextGerman;
		}

		public static bool IsEroticCategory(PresetGroupCategory category)
		{
			return category == PresetGroupCategory.BinaryEroticImage || category == PresetGroupCategory.BinaryEroticVideo;
		}

		public static bool IsDifferentLanguageCategory(PresetGroupCategory category)
		{
			// Each language category differs unless it matches the current setting. Categories
			// that are not language categories never count as different.
			if (category == PresetGroupCategory.BinaryGerman || category == PresetGroupCategory.TextGerman) 
				return Settings.LanguageID != Language.German;

			if (category == PresetGroupCategory.BinaryFrench) 
				return Settings.LanguageID != Language.French;
			
			if (category == PresetGroupCategory.BinaryDutch) 
				return Settings.LanguageID != Language.Dutch;
			
            if (category == PresetGroupCategory.BinaryItalian) 
				return Settings.LanguageID != Language.Italian;

            if (category == PresetGroupCategory.BinarySpanish) 
				return Settings.LanguageID != Language.Spanish;
			
            if (category == PresetGroupCategory.BinaryEnglish) 
				return Settings.LanguageID != Language.English;

			return false;
		}

		public static PresetGroupCategory GetBinaryLanguageCategory()
		{
			// Languages outside these six yield null, so callers must handle a missing category.
			switch (Settings.LanguageID)
			{
				case Language.German:
					return PresetGroupCategory.BinaryGerman;

				case Language.French:
					return PresetGroupCategory.BinaryFrench;

				case Language.Dutch:
					return PresetGroupCategory.BinaryDutch;

				case Language.Italian:
					return PresetGroupCategory.BinaryItalian;

				case Language.Spanish:
					return PresetGroupCategory.BinarySpanish;

				case Language.English:
					return PresetGroupCategory.BinaryEnglish;

				default:
					return null;
			}
		}

		public bool IsBinary
		{
			get
			{
				// Binary IDs lie from 1 to 39, which covers both the language IDs (10, 20–24) and
				// the content IDs (11–18). Text IDs start at 40, so any ID of 40 or more is text.
				return id >= 1 && id <= 39;
			}
		}

		public bool IsText
		{
			get
			{
				return id >= ID_TXT_GERMAN;
			}
		}
	}

    public class PresetGroups
    {
		/// <summary>
		/// Number is the group count requested when the list was fetched; Groups may hold fewer
		/// groups if the server returned fewer.
		/// </summary>
		private class Entry
		{
			public int Number;
			public List<Newsgroup> Groups;
		}

		public static readonly PresetGroups Instance = new PresetGroups();

        private PresetGroups() {}
        
        // --------------------------------------------------------------------

		private Map<int, Entry> categoryIDToEntry = new Map<int, Entry>();

		/// <summary>
		/// For IDs [15, 16] and number 50: if 15 is cached with Number 100, its list is taken
		/// through ListUtil.First with 50. If 16 was cached with Number 20, it counts as a miss, is
		/// fetched again with 50, and its cache entry is replaced.
		/// </summary>
		public Map<int, List<Newsgroup>> Get(List<int> categoryIDs, int number)
		{
			Map<int, List<Newsgroup>> results = new Map<int, List<Newsgroup>>();

			Set<int> miss = new Set<int>();
			foreach (int categoryID in categoryIDs)
			{
				// The lock covers only this read and the later store, not the remote fetch between
				// them. The code treats a null result as a miss.
				Entry entry; lock (this){ entry = categoryIDToEntry[categoryID]; }
				// A cached entry is reused only if it was fetched for at least as many groups as
				// are requested now.
				if (entry == null || entry.Number < number)
					miss.Add(categoryID);
				else results[categoryID] = ListUtil.First(number, entry.Groups);
			}

			if (miss.Count > 0)
			{
				Map<int, List<ServerGroup>> categoryIDToServerGroup = new Map<int, List<ServerGroup>>();
				// All missing categories go in a single request with their IDs sorted, and the
				// using block disposes the proxy afterwards.
				using (RpcClient proxy = new RpcClient(RpcClient.ServerType.EditAnonymous))
					categoryIDToServerGroup = proxy.GetPresetGroups(miss.GetEntriesSortedList(), number);

				foreach (int categoryID in miss)
				{
					// A category missing from the reply converts to null and becomes an empty
					// list. That empty list is cached with the requested number, so later calls
					// with the same or a smaller number do not fetch it again.
					List<ServerGroup> serverGroups = categoryIDToServerGroup[categoryID];
					List<Newsgroup> groups = ConvertToNewsgroups(serverGroups);
					if (groups == null)
						groups = new List<Newsgroup>();

					Entry entry = new Entry();
					entry.Groups = groups;
					entry.Number = number;

					lock (this) { categoryIDToEntry[categoryID] = entry; }
					// Freshly fetched lists are returned as received, without the ListUtil.First
					// call applied to cached ones.
					results[categoryID] = groups;
				}
			}

			return results;
		}

		private List<Newsgroup> ConvertToNewsgroups(List<ServerGroup> serverGroups)
		{
			// A null input passes through as null, and Get replaces it with an empty list.
			if (serverGroups == null)
				return null;

			List<Newsgroup> groups = new List<Newsgroup>();
			foreach (ServerGroup serverGroup in serverGroups)
				groups.Add(serverGroup.ToNewsgroup());
			return groups;
		}
    }
}
