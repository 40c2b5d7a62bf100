/*
 * Filters search results by newsgroup, dropping articles and filegroups from erotic newsgroups
 * when the erotic filter setting is on. The setting is read once in the constructor, and each
 * newsgroup's decision is cached in a map, so NntpUtil.IsEroticNewsgroup runs at most once per
 * name per instance.
 */
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server {
public class FilterSearchResults {
	private bool filterErotica;
	private Map<string,bool> includeNewsgroups = new Map<string,bool>();

	public FilterSearchResults() {
		// A snapshot of the setting; a later change needs a new instance.
		this.filterErotica = AppConfig.Instance.GetFilterErotic();
	}

	public bool IncludeArticle(Article article) {
		return IncludeNewsgroup(article.Newsgroup);
	}

	public bool IncludeFilegroup(Filegroup thread) {
		return IncludeNewsgroup(thread.Newsgroup);
	}

	/// <summary>
	/// Returns a new list in the input order; the input list is not changed.
	/// </summary>
	public List<Article> FilterArticles(List<Article> articles) {
		List<Article> filteredArticles = new List<Article>();
		foreach (Article article in articles) {
			if (IncludeArticle(article))
				filteredArticles.Add(article);
		}

		return filteredArticles;
	}

	public List<Filegroup> FilterFilegroups(List<Filegroup> filegroups) {
		List<Filegroup> filteredGroups = new List<Filegroup>();
		foreach (Filegroup filegroup in filegroups) {
			if (IncludeFilegroup(filegroup))
				filteredGroups.Add(filegroup);
		}

		return filteredGroups;
	}

	public bool IncludeNewsgroup(string newsgroup) {
		// Items with no newsgroup are always kept and never cached.
		if (newsgroup == null)
			return true;

		if (includeNewsgroups.ContainsKey(newsgroup))
			return includeNewsgroups[newsgroup];

		bool include = true;

		if (filterErotica && NntpUtil.IsEroticNewsgroup(newsgroup))
			include = false;

		includeNewsgroups[newsgroup] = include;
		return include;
	}

}

}
