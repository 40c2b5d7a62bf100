/*
 * Wraps search text; a query counts as empty only when its text is exactly the empty string, not
 * null or whitespace.
 */
using NntpApp.nntp;

namespace NntpApp.search
{
	public class SearchQuery
	{
        public SearchQuery(string text)
        {
            this.SearchText = text;
        }

        public string SearchText { get;  set; }
        public bool IsEmpty { get { return SearchText == string.Empty; } }

        public static SearchQuery Empty = LinkFactory.Instance.CreateDefaultQuery(string.Empty);
	}
}
