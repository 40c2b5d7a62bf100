/*
 * Maps Settings.LanguageID to a site host and a query-string language token, which ZalraDorPartner
 * uses when it builds account URLs. Both switches handle IDs 0, 2, 3, 4 and 8, and any other ID,
 * such as 1, gets the fallback.
 */
using NntpApp.nntp;

namespace NntpApp.util
{
    public class ZalradorDomain
    {
        public static string GetDomainByLanguage()
        {
            switch (Settings.LanguageID)
            {
                case 0:
                    return "www.zalrador.example";
                case 2:
                    return "www.zalrador-fr.example";
                case 8:
                    return "www.zalrador-it.example";
                case 3:
                    return "www.zalrador-es.example";
                case 4:
                    return "www.zalrador-nl.example";
                default:
                    return "www.zalrador-com.example";
            }
        }

        /// <summary>
        /// Returns a complete key=value pair, so callers append it after '&amp;' with no key of
        /// their own. For example, LanguageID 8 yields sLangToken=IT.
        /// </summary>
        public static string GetLangToken()
        {
            switch (Settings.LanguageID)
            {
                case 0:
                    return "sLangToken=DE";
                case 2:
                    return "sLangToken=FR";
                case 8:
                    return "sLangToken=IT";
                case 3:
                    return "sLangToken=ES";
                case 4:
                    return "sLangToken=NL";
                default:
                    return "sLangToken=ENG";
            }
        }
    }
}
