/*
 * Defines the two fixed web themes, each with a numeric ID, a name, and a display name read from
 * the "Config: Web" resource under the key "theme_" plus the name. Current returns the theme
 * chosen in WebConfig, and GetByID searches AllThemes, returning null for an unknown ID.
 */
using NntpApp.util;

namespace NntpApp.web
{
    // ------------------------------------------------------------------
    // WebTheme
    // ------------------------------------------------------------------
    public class WebTheme
    {
        /// <summary>
        /// Declared before the theme fields because static fields initialise in textual order, and
        /// the constructor needs resources.
        /// </summary>
        private static XResource resources = new XResource("Config: Web");

        public static readonly WebTheme ThemeVista = new WebTheme(1, "Vista");
        public static readonly WebTheme ThemeMac = new WebTheme(2, "Mac");

        /// <summary>
        /// Must follow the theme fields, or it would capture nulls.
        /// </summary>
        public static readonly WebTheme[] AllThemes = new WebTheme[] {
            ThemeVista, ThemeMac
        };

        // Instance data
        public int ID;
        public string Name;
        public string TranslatedName;

        // ------------------------------------------------------------------
        // WebTheme
        // ------------------------------------------------------------------
        public WebTheme(int ID, string name)
        {
            this.ID = ID;
            this.Name = name;
            // The translation is looked up once, when the theme is created.
            this.TranslatedName = resources.Get("theme_" + Name);
        }

        // ------------------------------------------------------------------
        // Current
        // ------------------------------------------------------------------
        public static WebTheme Current {
            get { return WebConfig.GetTheme(); }
        }

        // ------------------------------------------------------------------
        // GetByID
        // ------------------------------------------------------------------
        public static WebTheme GetByID(int ID)
        {
            foreach (WebTheme theme in AllThemes) {
                if (theme.ID == ID) {
                    return theme;
                }
            }
            // An unknown ID gives null, so callers must handle a missing theme.
            return null;
        }

        // ------------------------------------------------------------------
        // ToString
        // ------------------------------------------------------------------
        public override string ToString()
        {
            // Lets lists and combo boxes show the translated name.
            return TranslatedName;
        }
    }
}
