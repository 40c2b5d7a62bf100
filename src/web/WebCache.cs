/*
 * Process-wide cache of web data, keyed by prefixed strings and reached through the single
 * Instance. Reads return whatever is stored, whatever its age. Entries older than MaxAgeMinutes
 * are dropped only by a sweep that Add runs when cleanupEntries.Check() returns true.
 */
using System;
using System.Collections.Generic;

using NntpApp.nntp;
using NntpApp.nntp.server;

using NntpApp.util;

namespace NntpApp.web
{
  public class WebCache
  {
    private const int MaxAgeMinutes = 15;

    public delegate T GetCachedDlg<T>();

    private class Entry
    {
      public object Value;
      public DateTime Created;
    }

    //--- Static ---
    public static readonly WebCache Instance = new WebCache();

    //--- Members ---
    private Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
    private EachInterval cleanupEntries = new EachInterval(new TimeSpan(0, 1, 0));

    //--- Constructors ---
    private WebCache()
    {
    }

    //--- Methods ---
    public T Get<T>(string key, GetCachedDlg<T> get)
    {
      lock (this)
      {
        // A stored null still counts as a hit. The loader below runs outside the lock, so two
        // threads missing the same key can both call it; the later Add overwrites the earlier
        // entry.
        if (entries.ContainsKey(key)) return (T)entries[key].Value;
      }

      T value = get();
      Add(key, value);
      return value;
    }

    public void SetFilegroup(Filegroup fg)
    {
      // Each key carries a kind prefix such as "filegroup:", so equal IDs of different kinds don't
      // collide.
      if (fg != null) Add("filegroup:" + fg.FilegroupID, fg);
    }

    public Filegroup GetFilegroup(long filegroupID)
    {
      return (Filegroup)Get("filegroup:" + filegroupID);
    }

    public void SetFilegroupFiles(long fgID, List<Article> files)
    {
      Add("filegroup_files:" + fgID, files);
    }

    public List<Article> GetFilegroupFiles(long fgID)
    {
      return (List<Article>)Get("filegroup_files:" + fgID);
    }

    public void SetFilegroupNFO(long fgID, string nfo)
    {
      Add("filegroup_nfo:" + fgID, nfo);
    }

    public string GetFilegroupNFO(long fgID)
    {
      return (string)Get("filegroup_nfo:" + fgID);
    }

    public void SetFilegroupComments(long fgID, List<Comment> comments)
    {
      Add(FilegroupComments(fgID), comments);
    }

    public List<Comment> GetFilegroupComments(long fgID)
    {
      return (List<Comment>)Get(FilegroupComments(fgID));
    }

    public void RemoveFilegroupComments(long fgID)
    {
      Remove(FilegroupComments(fgID));
    }

    private string FilegroupComments(long fgID)
    {
      return "filegroup_comments:" + fgID;
    }

    public void SetArticle(Article article)
    {
      // Only ServerArticle instances are stored, keyed by their FileID; other articles are
      // ignored.
      if (article is ServerArticle) Add("article:" + ((ServerArticle)article).FileID, article);
    }

    public Article GetArticle(long fileID)
    {
      return (Article)Get("article:" + fileID);
    }


    private object Get(string key)
    {
      lock (this)
      {
        // A missing key yields null, which the typed getters cast to a null reference.
        return !entries.ContainsKey(key) ? null : entries[key].Value;
      }
    }

    private void Add(string key, object value)
    {
      lock (this)
      {
        if (cleanupEntries.Check())
          DoCleanupEntries();

        Entry entry = new Entry();
        entry.Value = value;
        entry.Created = DateTime.Now;
        entries[key] = entry;
      }
    }

    private void Remove(string key)
    {
      lock (this)
      {
        if (entries.ContainsKey(key)) entries.Remove(key);
      }
    }

    private void DoCleanupEntries()
    {
      lock (this)
      {
        // Keys are copied first so entries can be removed while looping. Math.Abs also drops an
        // entry dated ahead of the clock once it is 15 minutes away. An entry made 16 minutes ago
        // goes; one made 14 minutes ago stays.
        foreach (string key in new List<string>(entries.Keys))
        {
          Entry entry = entries[key];

          if (Math.Abs((DateTime.Now - entry.Created).TotalMinutes) >= MaxAgeMinutes)
          {
            entries.Remove(key);
          }
        }
      }
    }
  }
}
