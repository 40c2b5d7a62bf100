/*
 * A search query tied to one newsgroup, which LinkZalraDor writes out as the cn parameter.
 */
using NntpApp.nntp;

namespace NntpApp.search
{
    public class SearchQueryNewsgroup : SearchQuery
    {
		public Newsgroup Newsgroup;

		public SearchQueryNewsgroup(string search, Newsgroup newsgroup) : base(search)
		{
			Newsgroup = newsgroup;
		}
	}
}
