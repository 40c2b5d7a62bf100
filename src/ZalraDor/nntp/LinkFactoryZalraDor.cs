/*
 * Plugs the zalrador scheme into the base link factory: it creates SearchQueryZalraDor defaults
 * and LinkZalraDor links, and turns parsed link parameters back into search links, reversing
 * LinkZalraDor.ToString.
 */
using NntpApp.search;
using NntpApp.nntp;
using ZalraDor.search;
using NntpApp.util;

namespace ZalraDor.nntp
{
    public class LinkFactoryZalraDor : LinkFactory
    {
        public LinkFactoryZalraDor()
            : base()
        {
        }

		public override string URLScheme
		{
			get { return "zalrador"; }
		}

		public override SearchQuery CreateDefaultQuery(string search)
        {
            return new SearchQueryZalraDor(search);
        }

        public override Link CreateLink(Link.TargetEnum target, SearchQuery query)
        {
            return new LinkZalraDor(target, query);
        }

        public override Link ParseLink(Map<string, string> param)
        {
            // Once qt is present, this factory owns the link. An unknown qt, or a null required
            // value, returns null without falling back to base.ParseLink.
            if (param.ContainsKey("qt"))
            {
                var qt = param["qt"];
                var q = param["q"];
                var cn = param["cn"];
				// The qt letters must match those LinkZalraDor.ToString writes: f for file, t for
				// thread and i for image.
				if (qt == "f" && q != null && cn != null)
				{
					// cn is looked up by name among the subscribed categories. The 'f' and 't'
					// cases need both q and cn, while 'i' needs only q.
					var newsgroup = new CategoryNewsgroup(NewsgroupList.Subscribed.FindCategoryByName(cn));
					return NewSearchFileLink(new SearchQueryNewsgroup(q, newsgroup));
				}
                if (qt == "t" && q != null && cn != null)
				{
					var newsgroup = new CategoryNewsgroup(NewsgroupList.Subscribed.FindCategoryByName(cn));
					return NewSearchThreadLink(new SearchQueryNewsgroup(q, newsgroup));
				}
                if (qt == "i" && q != null)
                    return NewSearchImageLink(q);
                return null;
            }
            return base.ParseLink(param);
        }
    }
}
