/*
 * Describes a website that uploads can link to, with a match pattern, a dotted category and a
 * language. The category is localized through a resource table, and a static filter keeps the
 * sites that suit the current UI language.
 */
using System.Collections.Generic;
using NntpApp.util;
using System;

namespace NntpApp.nntp.upload
{
	public class UploadWebsite
	{
        public UploadWebsite(string name) { this.Name = name; }
        public UploadWebsite() { }

        static XResource resources = new XResource("Newsgroup Category");

        public long ID;     
        public string Name;
        public string Link;
        public string LinkMatch;

        /// <summary>
        /// Example: movies.action
        /// </summary>
        public string Category;
        public string CategoryLocalized
        {
            get
            {
                string str = resources.GetStringNull(Category);
                if (str == null)
                {
                    // If the full key, such as movies.action, has no entry, the part before the
                    // first dot (movies) is looked up. With no entry at all, the result is an
                    // empty string.
                    int pos = Category.IndexOf('.');
                    if (pos != -1) str = resources.GetStringNull(Category.Substring(0, pos));
                }
                return str ?? string.Empty;
            }
        }

        /// <summary>
        /// Example: en, fr, de
        /// </summary>
        public string Language;

        /// <summary>
        /// Removes websites with the wrong language
        /// </summary>
        public static List<UploadWebsite> FilterLanguage(List<UploadWebsite> list)
        {
            if (list == null) return null;
            List<UploadWebsite> newlist = new List<UploadWebsite>();
            foreach (UploadWebsite site in list)
            {
                // Sites without a language are kept. Otherwise a substring test runs on the
                // lowercased field, so "en, fr" is kept when LanguageShort is fr.
                if (StringUtil.IsEmpty(site.Language) ||
                    site.Language.ToLower().Contains(Settings.LanguageShort))
                {
                    newlist.Add(site);
                }
            }
            return newlist;
        }
	}
}
