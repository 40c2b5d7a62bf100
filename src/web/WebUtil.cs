/*
 * HTML helpers for the web pages. They build themed image tags, links, shortened text and no-break
 * wrappers, and keep a cache of parsed page templates keyed by theme name and template name. Image
 * paths include the current theme's ID, so switching theme changes which files are requested.
 */
using System;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.web
{
    // ----------------------------------------------------------------------
    // WebUtil
    // ----------------------------------------------------------------------
    public class WebUtil
    {
        /// <summary>
        /// Shared across request threads, so every read and write takes a lock on it.
        /// </summary>
        private static Dictionary<String, Template> templateCache = new Dictionary<String, NntpApp.web.Template>();

        // ------------------------------------------------------------
        // image
        // ------------------------------------------------------------
        public static string Image(string imgFile)
        {
            if (StringUtil.IsEmpty(imgFile)) {
                return String.Empty;
            }
            // The file name is inserted unescaped. Only the alt text in the overload below is
            // escaped.
            return "<img src=\"/res/" + WebTheme.Current.ID + "/" + imgFile + "\" border=\"0\"/>";
        }

        // ------------------------------------------------------------
        // image
        // ------------------------------------------------------------
        public static string Image(string imgFile, string altText)
        {
            if (StringUtil.IsEmpty(imgFile)) {
                return String.Empty;
            }
            return "<img src=\"/res/" + WebTheme.Current.ID + "/" + imgFile + "\" alt=\"" + HttpUtil.Escape(altText) + "\" title=\"" + HttpUtil.Escape(altText) + "\" border=\"0\"/>";
        }

        // ------------------------------------------------------------
        // link
        // ------------------------------------------------------------
        public static string Link(string link, string txt)
        {
            if (StringUtil.IsEmpty(txt)) {
                return String.Empty;
            }
            if (StringUtil.IsEmpty(link)) {
                // With no link, the text is returned unwrapped. Both values are inserted as given,
                // without escaping.
                return txt;
            }
            return "<a href=\"" + link + "\">" + txt + "</a>";
        }

        // ------------------------------------------------------------
        // limitLength
        // ------------------------------------------------------------
        public static string LimitLength(string txt, int len)
        {
            if (StringUtil.IsEmpty(txt) || txt.Length <= len) {
                return txt;
            }

            // Find first pos before/after length
            int pos2 = (int) (len * 1.25);
            if (txt.Length <= pos2) {
                return txt;
            }
            int pos1 = len;
            for (int i = len; i < Math.Min(pos2, txt.Length); i++) {
                Char c = txt[i];
                // Cuts one character before the first space or punctuation found. For example,
                // with len 4, "abcd efgh" becomes "abc..". If no break is found before pos2, the
                // cut is at len.
                if (Char.IsWhiteSpace(c) || Char.IsPunctuation(c)) {
                    pos1 = i - 1;
                    break;
                }
            }

            // Substring
            return txt.Substring(0, pos1) + "..";
        }

        // ------------------------------------------------------------
        // getTemplate
        // ------------------------------------------------------------
        public static Template GetTemplate(string name, string themeName)
        {
            // Templates are cached per theme, so the same name in different themes is parsed
            // separately.
            string cacheKey = themeName + "/" + name;

            // Check cache
            lock (templateCache) {
                // The lookup and the load are not under one lock, so two threads may parse the
                // same template, and the last store wins.
                if (templateCache.ContainsKey(cacheKey)) {
                    return templateCache[cacheKey];
                }
            }

            // Load
            byte[] data = ResourceData.Instance.GetData(name + ".tpl", themeName);
            if (data != null) {
                string str = System.Text.Encoding.UTF8.GetString(data);
                Template template = TemplateParser.ParseString(str, themeName);
                // A null parse result is not cached. It is returned as null, and the next call
                // tries again.
                if (template != null) {

                    // Add to cache
                    lock (templateCache) {
                        templateCache[cacheKey] =  template;
                    }
                }
                
                // Done
                return template;
            }
            // Thrown only when the resource data is missing, not when parsing returns null.
            throw new Exception(String.Format("Template '{0}' not found", name));
        }

        // ------------------------------------------------------------
        // Nobr
        // ------------------------------------------------------------
        public static string Nobr(String str)
        {
            // null becomes an empty nobr element rather than an error.
            return "<nobr>" + ((str == null) ? String.Empty : str) + "</nobr>";
        }
    }
}
