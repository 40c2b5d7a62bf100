/*
 * Serializes a search link as the scheme prefix followed by query parameters that
 * LinkFactoryZalraDor.ParseLink reads back. Thread, file and image searches are checked in that
 * order, and any other target falls through to the base text.
 */
using NntpApp.nntp;
using NntpApp.search;
using NntpApp.util;
using ZalraDor.search;

namespace ZalraDor.nntp
{
    public class LinkZalraDor : Link
    {
        public LinkZalraDor(TargetEnum target, SearchQuery query)
            : base(target, query)
        {
        }

        public override string ToString()
        {
            if (IsSearchThread)
            {
				// A newsgroup query writes its encoded group name as cn. Any other query is cast
				// to SearchQueryZalraDor and writes an empty cn.
				if (SearchQuery is SearchQueryNewsgroup)
				{
					var q = SearchQuery as SearchQueryNewsgroup;
					return urlscheme + "q=" + URLEncoding.Encode(q.SearchText) + "&qt=t&cn=" + URLEncoding.Encode(q.Newsgroup.Name);
				}
				else
				{
					var q = SearchQuery as SearchQueryZalraDor;
					return urlscheme + "q=" + URLEncoding.Encode(q.SearchText) + "&qt=t&cn=";
				}
            }
            if (IsSearchFile)
            {
                if (SearchQuery is SearchQueryNewsgroup)
                {
                    var q = SearchQuery as SearchQueryNewsgroup;
                    return urlscheme + "q=" + URLEncoding.Encode(q.SearchText) + "&qt=f&cn=" + URLEncoding.Encode(q.Newsgroup.Name);
                }
                else
                {
                    var q = SearchQuery as SearchQueryZalraDor;
                    return urlscheme + "q=" + URLEncoding.Encode(q.SearchText) + "&qt=f&cn=";
                }
            }
            // Image links carry only q and qt=i, never cn, which matches the parser's image
            // branch.
            if (IsSearchImage)
            {
                var q = SearchQuery as SearchQueryZalraDor;
                return urlscheme + "q=" + URLEncoding.Encode(q.SearchText) + "&qt=i";
            }
			return base.ToString();
        }
    }
}
