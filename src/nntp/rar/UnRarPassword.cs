/*
 * Supplies passwords to an Unrar extraction through its PasswordRequired event. It tries, in turn,
 * passwords cached in a process-wide map, passwords fetched once per file from a server through
 * RpcClient, and finally a user prompt. Files are keyed by an MD5 built from their bytes and
 * length, so every instance handling the same archive shares the cache. AddHandler prepares a run;
 * OnUncompressSuccess then caches the password that worked and, if the user allowed it, submits
 * that password to the server.
 */
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp.rar
{
  public class UnRarPassword
  {
    /// <summary>
    /// Null when the file is missing or hashing fails; the cache and the server are then skipped
    /// and only the user prompt is tried.
    /// </summary>
    private string hash;
    /// <summary>
    /// Passwords already handed out in the current run, so a failed one is not offered again.
    /// </summary>
    private Set<string> triedPasswords = new Set<string>();
    private string lastPassword;
    /// <summary>
    /// Set only to a password the user typed with submitting allowed; it is compared with the
    /// successful password before anything is sent.
    /// </summary>
    private string allowSubmitPassword;
    private bool askUser;

    public UnRarPassword(string rarFile, bool askUser)
    {
      this.hash = GetFileHash(rarFile);
      this.askUser = askUser;
    }

    //（NOTE: all static variable access need to be locked）
    static Map<string, string[]> localPasswords = new Map<string, string[]>();
    /// <summary>
    /// Hashes already asked of the server in this process. A call that throws leaves the hash
    /// unmarked, so it is queried again later.
    /// </summary>
    static Set<string> queriedServerForHashes = new Set<string>();

    /// <summary>
    /// Resets the per-run state before subscribing a new handler to the event.
    /// </summary>
    public void AddHandler(Unrar unrar)
    {
      lastPassword = null;
      triedPasswords.Clear();

      var eventHandler = new PasswordHandler(this);
      unrar.PasswordRequired += eventHandler.PasswordRequired;
    }

    public void OnUncompressSuccess()
    {
      if (hash != null && lastPassword != null)
      {
        lock (localPasswords)
        {
          // Replaces any cached list with just the password that worked, so it is tried first next
          // time.
          localPasswords[hash] = new string[] { lastPassword };
        }

        // after the first successful decompress, we submit the password to the server
        if (lastPassword != null && allowSubmitPassword != null && allowSubmitPassword == lastPassword)
        {
          try
          {
            using (var rpc = new RpcClient())
            {
              rpc.SendRarPassword(hash, lastPassword);
            }
          }
          catch (System.Exception ex)
          {
            AppLog.Log("Send rar password", ex);
          }
        }
      }

      lastPassword = null;
    }


    private string GetFileHash(string path)
    {
      try
      {
        if (FileUtil.ExistsFile(path))
          return MD5Util.GetMD5String(GetFileStartHash(path) + "|" + new System.IO.FileInfo(path).Length);
      }
      catch (System.Exception ex)
      {
        AppLog.Log(ex);
      }
      return null;
    }

    private string GetFileStartHash(string path)
    {
      // FileShare.ReadWrite lets the file be opened even while another handle has it open for
      // writing.
      System.IO.Stream input = System.IO.File.Open(path,
        System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
      try
      {
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        StreamUtil.Copy(input, output, 100 * 1000);
        return MD5Util.GetMD5String(output.ToArray());
      }
      finally
      {
        input.Close();
      }
    }

    private string[] GetLocalPassword()
    {
      if (hash == null)
        return null;

      lock (localPasswords)
      {
        return localPasswords[hash];
      }
    }

    /// <summary>
    /// Returns null with no network call when the hash is unknown or was already queried. A
    /// non-null answer also goes into the local cache, so later lookups find it there.
    /// </summary>
    public string[] GetServerPassword()
    {
      if (hash == null)
        return null;

      lock (queriedServerForHashes)
      {
        if (queriedServerForHashes.Contains(hash))
          return null;
      }

      try
      {
        using (var rpc = new RpcClient())
        {
          var res = rpc.QueryRarPassword(hash);
          if (res != null)
          {
            lock (localPasswords)
            {
              localPasswords[hash] = res;
            }
          }
          lock (queriedServerForHashes)
          {
            queriedServerForHashes.Add(hash);
          }
          return res;
        }
      }
      catch (System.Exception ex)
      {
        AppLog.Log("Query rar password", ex);
        return null;
      }
    }

    private string AskUserForPassword()
    {
      if (!askUser)
        return null;
      bool allowSubmit;

      // An empty answer is returned as it is; the handler treats it as no password.
      string pwd = AppCommands.Instance.AskRarArchivePassword(out allowSubmit);
      if (pwd != null)
      {
        if (allowSubmit)
          allowSubmitPassword = pwd;
      }
      return pwd;
    }

    private class PasswordHandler // make it a class to hold a link to the "main" instance
    {
      private UnRarPassword main;

      public PasswordHandler(UnRarPassword main)
      {
        this.main = main;
      }

      public void PasswordRequired(object sender, PasswordRequiredEventArgs e)
      {
        // A null result stops the extraction and clears the tried set. Otherwise the password
        // becomes lastPassword for OnUncompressSuccess to cache.
        string pwd = FindPassword();
        if (pwd == null)
        {
          e.ContinueOperation = false;

          main.lastPassword = null;
          main.triedPasswords = new Set<string>();
        }
        else
        {
          e.ContinueOperation = true;
          e.Password = pwd;

          main.lastPassword = pwd;
          main.triedPasswords.Add(pwd);
        }
      }

      /// <summary>
      /// The order matters: cached entries come first, then the server, whose answer also enters
      /// the cache, and last the user.
      /// </summary>
      private string FindPassword()
      {
        string pwd;

        // first try passwords from local cache and from server
        if (main.hash != null)
        {
          pwd = FindPassword(main.GetLocalPassword());
          if (pwd != null)
            return pwd;

          pwd = FindPassword(main.GetServerPassword());
          if (pwd != null)
            return pwd;
        }

        // last try user input
        pwd = main.AskUserForPassword();
        if (StringUtil.IsNotEmpty(pwd))
          return pwd;

        return null;
      }

      /// <summary>
      /// Returns the first non-empty password not yet tried. Choosing one clears
      /// allowSubmitPassword, so permission granted at an earlier prompt does not carry over to it.
      /// </summary>
      private string FindPassword(string[] pwds)
      {
        // Passwords found here come from the local cache or the server, so they are never marked
        // submittable.
        bool isLocal = true;
        if (pwds != null)
        {
          foreach (string pwd in pwds)
          {
            isLocal = true;
            if (StringUtil.IsNotEmpty(pwd) && !main.triedPasswords.Contains(pwd))
            {
              main.allowSubmitPassword = !isLocal ? pwd : null;
              return pwd;
            }
          }
        }
        return null;
      }
    }
  }
}
