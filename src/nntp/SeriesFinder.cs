/*
 * Finds the posts that belong to the same series as a selected article. Candidates must share the
 * author, the text between numbers and the count of numbers. They are sorted by their numbers, and
 * every subset of number positions is scored as a sequence, with gaps recorded as missing. If the
 * full subject finds nothing and CutSubject is on, each shorter subject prefix is tried and the
 * best score is kept. The chosen list is then extended with a RAR-named post and the preferred
 * verification post, and callers read FoundArticles and MissingInfo after a true result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NntpApp.nntp.verify;
using NntpApp.util;
using NntpApp.nntp.rar;

namespace NntpApp.nntp
{
  public class SeriesFinder
  {
    /// <summary>
    /// Holds the matched series, sorted by its numbers, followed by any RAR and verification posts
    /// appended afterwards.
    /// </summary>
    public List<Article> FoundArticles;
    /// <summary>
    /// Holds one text per run of missing numbers for the winning combination, such as "2 / 4 - 6".
    /// </summary>
    public List<string> MissingInfo;

    /// <summary>
    /// When false, only the full subject is tried and no truncated retries run.
    /// </summary>
    public bool CutSubject = true;

    /// <summary>
    /// The best combination score of the last inner Find; the outer loop compares it across subject
    /// lengths.
    /// </summary>
    private double ResultScore;
    private int SubjectLength; // -1 for original subject

    public SeriesFinder()
    {
    }

    /// <summary>
    /// Returns true when a series of at least two posts is found. Truncated lengths run from 1 up
    /// to one less than the longest subject, with that longest length capped at 100, so there are
    /// at most 99 retries. Only a strictly higher score replaces an earlier result, so on ties the
    /// shortest length wins.
    /// </summary>
    public bool Find(List<Article> articles, Article selected, bool ignoreIncomplete)
    {
      if (ignoreIncomplete)
        articles = RemoveIncompleteArticles(articles);

      // The author match uses exact string equality, so any difference in case or spacing excludes
      // a post.
      articles = RemoveOtherAuthors(articles, selected.Author);
      this.SubjectLength = -1;
      if (Find(articles, selected))
        return true;

      if (!CutSubject)
        return false;

      // try again with limited subject length
      int maxSubjectLength = Math.Min(GetMaxSubjectLength(articles), 100);

      bool foundOneResult = false;
      double score = 0;
      List<string> missing = null;
      List<Article> found = null;
      for (int i = 1; i < maxSubjectLength; i++)
      {
        this.SubjectLength = i;
        if (Find(articles, selected))
        {
          if (!foundOneResult || this.ResultScore > score)
          {
            foundOneResult = true;
            score = this.ResultScore;
            // Keeping the references is enough, because each inner Find assigns new lists instead
            // of changing earlier ones.
            missing = this.MissingInfo;
            found = this.FoundArticles;
          }
        }
      }

      if (!foundOneResult)
        return false;

      this.MissingInfo = missing;
      this.FoundArticles = found;
      // after the best result is known, we can search for the additional files
      FindRarFile(this.FoundArticles, articles);
      FindParFile(this.FoundArticles, articles);
      return true;
    }

    /// <summary>
    /// Runs one pass at the current SubjectLength. It filters by text, then by number count, sorts,
    /// and scores every non-empty subset of number positions, keeping the highest score; on ties
    /// the first subset wins.
    /// </summary>
    private bool Find(List<Article> articles, Article selected)
    {
      List<Article> allArticles = articles;
      articles = RemoveDifferentWords(articles, GetSubject(selected));
      if (articles.Count <= 1)
        return false;

      Map<Article, List<object>> numbers;
      int countNums;
      articles = GetNumbers(articles, GetSubject(selected), out numbers, out countNums);
      if (countNums < 1)
        return false;
      // Capped at 10 positions, so at most 1023 subsets are scored. Numbers beyond the tenth never
      // get a bit and are ignored by ExtractCombination.
      countNums = Math.Min(countNums, 10);

      if (articles.Count <= 1)
        return false;

      // The order is required: GetScore reads the list as an ascending sequence and skips any
      // value that is not above the previous one.
      articles.Sort(new SortByNumbers(numbers));

      double bestScore = -1;
      int best = -1;
      int test = 1 << countNums;
      for (int i = 1; i < test; i++)
      {
        double res = GetScore(articles, numbers, i, null);
        if (best == -1 || res > bestScore)
        {
          bestScore = res;
          best = i;
        }
      }

      this.FoundArticles = articles;
      this.MissingInfo = new List<string>();
      this.ResultScore = bestScore;
      // Runs the winning combination a second time only to fill MissingInfo with the gap texts.
      GetScore(articles, numbers, best, this.MissingInfo);

      // but because they have the same subject and rar -> the found result is better
      FindRarFile(this.FoundArticles, allArticles);

      // but because they have the same subject and nearly same size -> the found result is better
      FindParFile(this.FoundArticles, allArticles);

      return true;
    }

    private static List<Article> RemoveOtherAuthors(List<Article> articles, string author)
    {
      List<Article> ff = new List<Article>();

      foreach (Article a in articles)
      {
        if (a.Author == author)
          ff.Add(a);
      }
      return ff;
    }

    /// <summary>
    /// Keeps the articles whose non-digit runs equal those of the selected subject. "Show 01 of 12"
    /// and "Show 07 of 12" both pass, since only their numbers differ. The text comparison is
    /// case-sensitive.
    /// </summary>
    private List<Article> RemoveDifferentWords(List<Article> articles, string subject)
    {
      List<object> words = TokenizeWordsOnly(subject);
      List<Article> ff = new List<Article>();

      foreach (Article article in articles)
      {
        List<object> tmp = TokenizeWordsOnly(GetSubject(article));
        if (ListUtil.Equals(words, tmp))
          ff.Add(article);
      }
      return ff;
    }

    /// <summary>
    /// Drops articles whose subject holds a different count of numbers than the selected one, and
    /// maps each kept article to its numbers for sorting and scoring. countNums is the selected
    /// subject's count.
    /// </summary>
    public List<Article> GetNumbers(List<Article> articles, string subject,
      out Map<Article, List<object>> numbers, out int countNums)
    {
      numbers = new Map<Article, List<object>>();
      countNums = 0;
      List<object> need = TokenizeNumbersOnly(subject);
      countNums = need.Count;
      List<Article> ff = new List<Article>();

      foreach (Article article in articles)
      {
        List<object> tmp = TokenizeNumbersOnly(GetSubject(article));
        if (tmp.Count == countNums)
        {
          ff.Add(article);
          numbers.Add(article, tmp);
        }
      }
      return ff;
    }

    /// <summary>
    /// Treats the chosen positions as group keys plus one counter: every selected number but the
    /// last identifies a group, and the last must rise within it. Each rise counts as found and
    /// each skipped value as missed. The score is found - 0.2 * missed, multiplied by 0.8 per
    /// selected position, so extra positions must earn their place. Example: counters 1, 2, 4 on
    /// one position give 3 - 0.2 = 2.8, then 2.8 * 0.8 = 2.24.
    /// </summary>
    public double GetScore(List<Article> articles, Map<Article, List<object>> numbers,
      int combination, List<string> missing)
    {
      int missed = 0;
      int found = 0;

      int cs = GetCombinationSize(combination);
      int[] cur = new int[cs];
      for (int i = 0; i < cs; i++)
        cur[i] = -1;
      int[] tmp = new int[cs];

      foreach (Article article in articles)
      {
        ExtractCombination(numbers[article], combination, tmp);

        for (int i = 0; i < cs - 1; i++)
        {
          if (tmp[i] != cur[i])
          {
            cur[i] = tmp[i];
            // A changed group key starts a new run, so the counter may restart from a low value.
            cur[cs - 1] = -1;
          }
        }
        int last = cur[cs - 1];
        int curr = tmp[cs - 1];
        // Duplicates and descending values are skipped without being counted.
        if (last >= curr)
          continue;

        found++;
        // For the first value of a run, 2 to 9 is assumed to start at 1, so a first value of 4
        // counts 1 to 3 as missing. Any other value counts as the start, so a constant 12 in every
        // post scores just 1 found.
        if (last == -1)
          last = (1 < curr && curr < 10) ? 0 : (curr - 1);
        // Jumps larger than 50 are treated as contiguous rather than as missing posts.
        if (curr - last > 50) last = curr - 1;
        if (curr > last + 1)
        {
          missed += curr - last - 1;
          if (missing != null)
            missing.Add(FormatMissing(tmp, last + 1, curr - 1));
        }
        for (int i = 0; i < cs; i++)
          cur[i] = tmp[i];

      }

      double ret = found - missed * 0.2;
      for (int c = combination; c != 0; c >>= 1)
        if ((c & 1) == 1)
          ret *= 0.8;

      return ret;
    }

    /// <summary>
    /// Counts the set bits, which gives the number of selected positions.
    /// </summary>
    private static int GetCombinationSize(int comb)
    {
      int size = 0;
      for (; comb != 0; comb >>= 1)
        if ((comb & 1) == 1)
          size++;
      return size;
    }

    /// <summary>
    /// Copies the numbers whose bit is set, with the lowest bit standing for the first number. For
    /// example, comb 0b101 on [3, 1, 5] gives [3, 5]. result must have GetCombinationSize(comb)
    /// slots.
    /// </summary>
    private static void ExtractCombination(List<object> numbers, int comb, int[] result)
    {
      int j = 0;
      for (int i = 0; i < numbers.Count; i++)
      {
        if ((comb & 1) == 1)
          result[j++] = (int)numbers[i];
        comb >>= 1;
      }
    }

    /// <summary>
    /// Writes the group-key numbers first, then the missing range: cur [2, 7] with 4 to 6 gives "2
    /// / 4 - 6". A single missing value prints without a range.
    /// </summary>
    private static string FormatMissing(int[] cur, int from, int to)
    {
      StringBuilder tmp = new StringBuilder();
      for (int i = 0; i < cur.Length - 1; i++)
      {
        if (tmp.Length > 0)
          tmp.Append(" / ");
        tmp.Append(cur[i]);
      }
      if (tmp.Length > 0)
        tmp.Append(" / ");
      if (from == to)
        tmp.Append(from);
      else
        tmp.Append(from).Append(" - ").Append(to);
      return tmp.ToString();
    }

    private static List<object> TokenizeNumbersOnly(string str)
    {
      return Tokenize(str, true, false);
    }

    private static List<object> TokenizeWordsOnly(string str)
    {
      return Tokenize(str, false, true);
    }

    /// <summary>
    /// Splits the string into alternating runs of digits and non-digits. Digit runs become int
    /// values, so "007" gives 7. Other runs become substrings, spaces and punctuation included. For
    /// example, "Part 01.r02" gives the numbers [1, 2] and the words ["Part ", ".r"].
    /// </summary>
    private static List<object> Tokenize(string str, bool getNums, bool getWords)
    {
      List<object> result = new List<object>();
      string up = str.ToLower();
      int len = str.Length;
      for (int i = 0; i < len; i++)
      {
        char ch = str[i];
        if (char.IsDigit(ch))
        {
          int tmp = 0;
          for (; i < len; i++)
          {
            ch = str[i];
            if (char.IsDigit(ch))
              tmp = tmp * 10 + ch - '0';
            else
              break;
          }
          // Steps back one so the outer loop's increment lands on the first character after the
          // run.
          i--;
          if (getNums)
            result.Add(tmp);
        }
        else
        {
          int start = i;
          int end = i;
          i++;
          for (; i < len; i++)
          {
            if (char.IsDigit(str[i]))
              break;
            end = i;
          }
          i--;
          if (getWords)
            result.Add(str.Substring(start, end - start + 1));
        }
      }
      return result;
    }

    // append the rar file of the found files
    private void FindRarFile(List<Article> foundArticles, List<Article> allArticles)
    {
      if (foundArticles.Count == 0)
        return;

      Article lastFoundArticle = foundArticles[foundArticles.Count - 1];
      string subject = lastFoundArticle.Subject;
      // Takes the first ".rNN" in the last found subject, turns it into ".rar", and adds every
      // same-author post whose lower-cased subject matches once all digits are removed. For
      // example, "Movie.r07 (12/50)" matches "Movie.rar (3/50)".
      int i = FindRarIndex(subject);
      if (i == -1)
        return;

      // i + 4 never exceeds the length, because FindRarIndex only returns an index below Length -
      // 3.
      subject = subject.Substring(0, i) + ".rar" + subject.Substring(i + 4, subject.Length - i - 4);
      subject = subject.ToLower();
      foreach (Article a in allArticles)
      {
        if (!EqualsIgnoreNumbers(a.Subject.ToLower(), subject))
          continue;

        if (a.Author != lastFoundArticle.Author)
          continue;

        if (foundArticles.Contains(a))
          continue;

        foundArticles.Add(a);
      }
    }

    // Append a PAR or PAR2 file to the found files, ex. the file with the
    // name similar to the uploaded file and the smallest size
    private void FindParFile(List<Article> foundArticles, List<Article> allArticles)
    {
      if (foundArticles.Count == 0)
        return;

      // Builds a base name from the last found subject, using the RAR part base name or else the
      // name without its extension. Among verification posts that contain it and are not replies,
      // it keeps the lowest priority number, then the smallest size. Unlike the RAR search, the
      // author is not checked here.
      Article lastFoundArticle = foundArticles[foundArticles.Count - 1];
      string subject = lastFoundArticle.Subject;
      string fn = NntpUtil.GetFilenameFromSubject(subject);
      if (fn.Length < 5)
        return;

      UnRarUtil.RarPart rarPart = UnRarUtil.GetPartInfo(fn);
      if (rarPart != null)
        fn = rarPart.BaseName;
      else
        fn = FileNameUtil.GetFilenameWithoutExtension(fn); // "NeverFall-COMPLETE_(+40)[Pal]"

      if (fn.Length < 3)
        return;

      fn = fn.ToLower();

      // text for comparisen
      int bestSize = -1;
      int bestPrio = -1;
      Article bestCandidate = null;
      foreach (Article a in allArticles)
      {
        if (a.Subject.ToLower().IndexOf(fn) == -1) // names are partly equal
          continue;

        if (!VerifyUtil.IsVerifyArticle(a)) // it is a verify or par or sfv file
          continue;

        if (a.Subject.ToLower().StartsWith("re:")) // no reply posts
          continue;

        int curPrio = GetVerifyPrio(a.Subject.ToLower());
        bool curSmaller = a.Size < bestSize; // note: this implies best != null
        // A lower priority always wins; at equal priority only a strictly smaller size replaces
        // the candidate.
        if (bestCandidate == null || curPrio < bestPrio || (curSmaller && curPrio <= bestPrio))
        {
          bestCandidate = a;
          bestSize = a.Size;
          bestPrio = curPrio;
        }
      }
      if (bestCandidate != null && !foundArticles.Contains(bestCandidate))
        foundArticles.Add(bestCandidate);
    }

    /// <summary>
    /// Lower values are preferred: 1 for ".par2" in the subject, 2 for other PAR or PAR2 matches, 3
    /// for ".sfv" and 4 otherwise.
    /// </summary>
    private static int GetVerifyPrio(string subject)
    {
      if (subject.IndexOf(".par2") != -1)
        return 1;

      if (VerifyUtil.IsParOrPar2Article(subject))
        return 2;

      if (subject.IndexOf(".sfv") != -1)
        return 3;

      return 4;
    }

    private bool EqualsIgnoreNumbers(string a, string b)
    {
      a = RemoveNumbers(a);
      b = RemoveNumbers(b);
      return a.Equals(b);
    }

    private string RemoveNumbers(string str)
    {
      StringBuilder ret = new StringBuilder();
      string subject = str;
      for (int i = 0; i < subject.Length; i++)
      {
        char c = subject[i];
        if (!Char.IsDigit(c))
          ret.Append(c);
      }
      return ret.ToString();
    }

    private int FindRarIndex(string subject)
    {
      // Stops at Length - 4 so subject[i + 3] stays in range. The R may be either case, but two
      // digits must follow, so ".rar" itself never matches.
      for (int i = 0; i < subject.Length - 3; i++)
      {
        if (subject[i] != '.')
          continue;
        if (subject[i + 1] != 'r' && subject[i + 1] != 'R')
          continue;
        if (Char.IsDigit(subject[i + 2]) && Char.IsDigit(subject[i + 3]))
          return i;
      }
      return -1;
    }

    private List<Article> RemoveIncompleteArticles(List<Article> articles)
    {
      List<Article> ff = new List<Article>();
      foreach (Article a in articles)
      {
        if (a.IsComplete())
          ff.Add(a);
      }
      return ff;
    }

    private static int GetMaxSubjectLength(List<Article> articles)
    {
      int len = 0;
      foreach (Article article in articles)
        len = Math.Max(len, article.Subject.Length);
      return len;
    }

    /// <summary>
    /// With SubjectLength at -1 the full subject is used; otherwise the subject is cut to that many
    /// characters, so trailing text that differs between posts drops out of the word and number
    /// checks.
    /// </summary>
    private string GetSubject(Article article)
    {
      string subject = article.Subject;
      if (SubjectLength != -1 && subject.Length > SubjectLength)
        subject = subject.Substring(0, SubjectLength);
      return subject;
    }

    private class SortByNumbers : IComparer<Article>
    {
      Map<Article, List<object>> numbers;

      public SortByNumbers(Map<Article, List<object>> numbers)
      {
        this.numbers = numbers;
      }

      /// <summary>
      /// Compares position by position. Indexing ny at nx's positions relies on GetNumbers having
      /// kept only lists of equal length.
      /// </summary>
      public int Compare(Article x, Article y)
      {
        List<object> nx = numbers[x];
        List<object> ny = numbers[y];
        for (int i = 0; i < nx.Count; i++)
        {
          int cmp = ((int)nx[i]).CompareTo((int)ny[i]);
          if (cmp != 0)
            return cmp;
        }
        return 0;
      }
    }
  }
}
