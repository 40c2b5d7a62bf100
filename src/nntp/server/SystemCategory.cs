/*
 * Defines the fixed set of built-in binary newsgroup categories as shared instances, each wrapping
 * a preset category and taking its name. Callers look them up by the base ID or by the preset's
 * ID. GetAll builds the list offered to the user from the interface language and the erotic filter
 * setting.
 */
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class SystemCategory : NewsgroupList.Category
    {
        public static readonly SystemCategory BinaryVideos = new SystemCategory(PresetGroupCategory.BinaryVideos);
        public static readonly SystemCategory BinaryMusic = new SystemCategory(PresetGroupCategory.BinaryMusic);
        public static readonly SystemCategory BinarySoftware = new SystemCategory(PresetGroupCategory.BinarySoftware);
        public static readonly SystemCategory BinaryGames = new SystemCategory(PresetGroupCategory.BinaryGames);
        public static readonly SystemCategory BinaryBooks = new SystemCategory(PresetGroupCategory.BinaryBooks);
        public static readonly SystemCategory BinaryEroticImage = new SystemCategory(PresetGroupCategory.BinaryEroticImage);
        public static readonly SystemCategory BinaryEroticVideo = new SystemCategory(PresetGroupCategory.BinaryEroticVideo);

        public static readonly SystemCategory BinaryEnglish = new SystemCategory(PresetGroupCategory.BinaryEnglish);
        public static readonly SystemCategory BinaryFrench = new SystemCategory(PresetGroupCategory.BinaryFrench);
        public static readonly SystemCategory BinaryGerman = new SystemCategory(PresetGroupCategory.BinaryGerman);
        public static readonly SystemCategory BinaryDutch = new SystemCategory(PresetGroupCategory.BinaryDutch);
        public static readonly SystemCategory BinaryItalian = new SystemCategory(PresetGroupCategory.BinaryItalian);
        public static readonly SystemCategory BinarySpanish = new SystemCategory(PresetGroupCategory.BinarySpanish);

        /// <summary>
        /// Declared after the instances it lists because static initializers run in text order;
        /// above them it would hold nulls.
        /// </summary>
        private static readonly SystemCategory[] AllCategories =
			new SystemCategory[] {
										BinaryVideos, BinaryMusic, BinarySoftware, BinaryGames,
										BinaryBooks, BinaryEroticImage, BinaryEroticVideo,
										BinaryEnglish, BinaryFrench, BinaryGerman, BinaryDutch,
                                        BinaryItalian, BinarySpanish
									  };

        private PresetGroupCategory presetCategory;
        private string shortName;

        /// <summary>
        /// Private, so the thirteen fields above are the only instances.
        /// </summary>
        private SystemCategory(PresetGroupCategory presetCategory) : base(presetCategory.Name)
        {
            this.presetCategory = presetCategory;
            this.shortName = presetCategory.ShortName;
        }

        public PresetGroupCategory PresetCategory
        {
            get { return presetCategory; }
        }

        public string ShortName
        {
            get { return shortName; }
        }

        /// <summary>
        /// True only for the two erotic presets, which GetAll leaves out when the erotic filter is
        /// on.
        /// </summary>
        public bool IsErotic
        {
            get { return this.presetCategory == PresetGroupCategory.BinaryEroticImage || this.presetCategory == PresetGroupCategory.BinaryEroticVideo; }
        }

        /// <summary>
        /// Order: the category for the current language if there is one, then five general ones,
        /// then the two erotic ones unless filtered, giving 5 to 8 entries. Other languages'
        /// categories are never included.
        /// </summary>
        public static List<SystemCategory> GetAll()
        {
            List<SystemCategory> all = new List<SystemCategory>();
            SystemCategory lang = GetLanguageCategory();
            if (lang != null)
                all.Add(lang);

            all.Add(BinaryVideos);
            all.Add(BinaryMusic);
            all.Add(BinarySoftware);
            all.Add(BinaryGames);
            all.Add(BinaryBooks);
            if (!AppConfig.Instance.GetFilterErotic())
            {
                all.Add(BinaryEroticImage);
                all.Add(BinaryEroticVideo);
            }
            return all;
        }

        /// <summary>
        /// Matches on the base category ID, while GetByExternalID matches on the preset's ID. Both
        /// scan all thirteen and return null on no match.
        /// </summary>
        public static SystemCategory GetByInternalID(int ID)
        {
            foreach (SystemCategory c in AllCategories)
                if (c.ID == ID)
                    return c;
            return null;
        }

        public static SystemCategory GetByExternalID(int sysCatID)
        {
            foreach (SystemCategory c in AllCategories)
                if (c.PresetCategory.ID == sysCatID)
                    return c;
            return null;
        }

        /// <summary>
        /// Only six languages have a category. Any other gives null, and GetAll then starts with
        /// Videos.
        /// </summary>
        public static SystemCategory GetLanguageCategory()
        {
            switch (Settings.LanguageID)
            {
                case Language.English:
                    return SystemCategory.BinaryEnglish;
                case Language.French:
                    return SystemCategory.BinaryFrench;
                case Language.German:
                    return SystemCategory.BinaryGerman;
                case Language.Dutch:
                    return SystemCategory.BinaryDutch;
                case Language.Italian:
                    return SystemCategory.BinaryItalian;
                case Language.Spanish:
                    return SystemCategory.BinarySpanish;
            }
            return null;
        }
    }
}
