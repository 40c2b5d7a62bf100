using System;
using System.Collections.Generic;

using NntpApp.util;

namespace NntpApp.nntp.update
{
    /// <summary>
    /// One released version as the update server describes it, with its change text per language.
    /// </summary>
    public class UpdateVersionInfo
    {
        public string Version;
        public ReleaseType ReleaseType;
        public string UpdateURL;
        public int SetupSize;
        public string UpdateOnlyIfOlder;
        public DateTime Created;
        public DateTime LastModified;
        public ProgramVariant Variant;

        private Dictionary<string, string> changes = new Dictionary<string, string>();

        public void SetChangesForLanguage(string lang, string text)
        {
            changes[lang] = text;
        }

        /// <summary>
        /// Null for a language without change text.
        /// </summary>
        public string GetChangesForLanguage(string lang)
        {
            string text;
            return changes.TryGetValue(lang, out text) ? text : null;
        }

        public IEnumerable<string> GetLanguages()
        {
            return changes.Keys;
        }

        /// <summary>
        /// Compares the numbers of the version strings as numbers, e.g. "5.63" is newer than
        /// "5.62" and "6.01" newer than "5.99".
        /// </summary>
        public bool IsNewerThanCurrentVersion
        {
            get { return StringUtil.CompareStringNumbers(Version, PlatformSpecific.Instance.GetProgramVersion()) > 0; }
        }
    }
}
