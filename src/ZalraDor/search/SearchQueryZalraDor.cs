/*
 * A search query that carries a server category. The one-argument constructor sets it to
 * ServerCategory.ALL, and the two-argument one chains to it and then overrides it.
 */
using NntpApp.search;
using NntpApp.nntp.server;

namespace ZalraDor.search
{
    public class SearchQueryZalraDor : SearchQuery
    {
        public ServerCategory SearchCategory;

        public SearchQueryZalraDor(string search)
			: base(search)
        {
            SearchCategory = ServerCategory.ALL;
        }

        public SearchQueryZalraDor(string search, ServerCategory category)
            : this(search)
        {
            SearchCategory = category;
        }
    }
}
