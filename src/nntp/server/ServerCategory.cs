/*
 * Defines the fixed set of search categories, each a code with a localized title, and looks
 * categories up by code. Static fields initialize in textual order, so resources exists before any
 * category is built and List is filled before CodeToCategory copies it; reordering these
 * declarations would break that. The short-name arrays hold separate instances with the same
 * codes, titled from the .short resource keys when those exist.
 */
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class ServerCategory
    {
        private static XResource resources = new XResource("Newsgroup Category");
        public string Title;
        public string Code;
        public static readonly ServerCategory ALL = new ServerCategory("ALL", false);
        public static readonly ServerCategory MUSIC = new ServerCategory("MUSIC", false);
        public static readonly ServerCategory MOVIE = new ServerCategory("MOVIE", false);
        public static readonly ServerCategory EROTIC = new ServerCategory("EROTIC", false);
        public static readonly ServerCategory APP = new ServerCategory("APP", false);
        public static readonly ServerCategory GAME = new ServerCategory("GAME", false);
        public static readonly ServerCategory BOOK = new ServerCategory("BOOK", false);
        /// <summary>
        /// UNKNOWN is not in List, so GetByCode never maps a code to it.
        /// </summary>
        public static readonly ServerCategory UNKNOWN = new ServerCategory("?", false);
        public static readonly ServerCategory[] List = new ServerCategory[] { ALL, MUSIC, MOVIE, EROTIC, APP, GAME, BOOK };
        public static readonly ServerCategory[] ListSearch = new ServerCategory[] { ALL, MUSIC, MOVIE, EROTIC, APP, GAME, BOOK };

        public static readonly ServerCategory[] ListShortName = new ServerCategory[]
        {
            new ServerCategory(ALL, true),
            new ServerCategory(MUSIC, true),
            new ServerCategory(MOVIE, true),
            new ServerCategory(EROTIC, true),
            new ServerCategory(APP, true),
            new ServerCategory(GAME, true),
            new ServerCategory(BOOK, true)
        };

        public static readonly ServerCategory[] ListSearchShortName = new ServerCategory[]
        {
            new ServerCategory(ALL, true),
            new ServerCategory(MUSIC, true),
            new ServerCategory(MOVIE, true),
            new ServerCategory(EROTIC, true),
            new ServerCategory(APP, true),
            new ServerCategory(GAME, true),
            new ServerCategory(BOOK, true)
        };

        private static Map<string, ServerCategory> CodeToCategory = InitCodeToCategory();

        public override string ToString()
        {
            return Title;
        }

        /// <summary>
        /// Creates a new instance rather than reusing sameCode, so short-name entries are not
        /// reference-equal to ALL, MUSIC and the others; compare Code instead.
        /// </summary>
        public ServerCategory(ServerCategory sameCode, bool shortName)
            : this(sameCode.Code, shortName)
        {
        }

        public ServerCategory(string code, bool shortName)
        {
            // For code MUSIC with shortName true, the key MUSIC.short is tried first, and MUSIC is
            // the fallback when that yields null.
            if (shortName) Title = resources.GetStringNull(code + ".short");
            if (!shortName || Title == null) Title = resources.GetString(code);
            Code = code;
        }

        private static Map<string, ServerCategory> InitCodeToCategory()
        {
            Map<string, ServerCategory> map = new Map<string, ServerCategory>();
            // Only the long-title instances from List are registered.
            foreach (ServerCategory cat in List) map[cat.Code] = cat;
            return map;
        }

        public static ServerCategory GetByCode(string code)
        {
            // A null code gives null without touching the map.
            if (code == null) return null;
            return CodeToCategory[code];
        }
    }
}
