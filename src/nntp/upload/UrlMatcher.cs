/*
 * Tests a URL against a pattern with * wildcards. Both are split into protocol, host and path,
 * with the query and fragment dropped. Each part must match its counterpart case-insensitively
 * through a recursive wildcard comparison, so a pattern matches only URLs that split into the same
 * number of parts.
 */
using System;
using System.Collections.Generic;

namespace NntpApp.nntp.upload
{
	public class UrlMatcher
	{
        private static bool MatchesSub(string test, string match)
        {
            if (test == match) return true;

            // A leading * tries the rest of the pattern against every suffix of test, starting
            // with the whole string, and a trailing * matches anything. For example, *.com against
            // abc.com succeeds at the suffix .com.
            if (match.Length > 0 && match[0] == '*')
            {
                match = match.Substring(1);
                if (match.Length == 0) return true;

                for (int i = 0; i < test.Length; i++)
                {
                    if (MatchesSub(test.Substring(i), match)) return true;
                }

                return false;
            }
            if (test.Length > 0 && match.Length > 0 && test[0] == match[0])
            {
                return MatchesSub(test.Substring(1), match.Substring(1));
            }

            return false;
        }

        /// <summary>
        /// Splits an URL into: protocol, domain, path 
        /// </summary>
        private static List<string> SplitUrl(string url)
        {
            List<string> parts = new List<string>();
            int pos = url.IndexOf(':');
            if (pos == -1)
            {
                parts.Add(url);
                return parts;
            }

            parts.Add(url.Substring(0, pos + 1));
            url = url.Substring(pos + 1);

            pos = url.IndexOf('?');
            if (pos != -1) url = url.Substring(0, pos);
            pos = url.IndexOf('#');
            if (pos != -1) url = url.Substring(0, pos);

            if (!url.StartsWith("//"))
            {
                parts.Add(url);
                return parts;
            }

            pos = url.IndexOf('/', 2);
            if (pos == -1)
            {
                parts.Add(url);
                parts.Add("/");
                return parts;
            }

            parts.Add(url.Substring(0, pos));
            parts.Add(url.Substring(pos));
            return parts;
        }

        public static bool Matches(string testUrl, string matchUrl)
        {
            List<string> testParts = SplitUrl(testUrl);
            List<string> matchParts = SplitUrl(matchUrl);

            if (testParts.Count != matchParts.Count || testParts.Count == 0) return false;
            for (int i = 0; i < testParts.Count; i++)
            {
                if (!MatchesSub(testParts[i].ToLower(), matchParts[i].ToLower())) return false;
            }
            return true;
        }
	}
}
