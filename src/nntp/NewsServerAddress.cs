using System;
using System.Collections.Generic;

namespace NntpApp.nntp
{
  public class NewsServerAddress
  {
    public long ID;
    /// <summary>
    /// IP or DNS
    /// </summary>
    public string Host;
    public int Port;
    public bool SSL;
    public string SSLName;
    public SSLFlagsEnum SSLFlags;

    /// <summary>
    /// When set, the start and end hours give the UTC offsets this address prefers; the end may be
    /// lower than the start to wrap around.
    /// </summary>
    public bool IsTimeZone;
    public int TimeZoneStart;
    public int TimeZoneEnd;

    public NewsServerAddress(long ID, string host, int port)
    {
      this.ID = ID;
      this.Host = host;
      this.Port = port;
    }

    public override string ToString()
    {
      return Host + ":" + Port + (!SSL ? string.Empty : " (SSL)");
    }

    /// <summary>
    /// Pings every address and returns the one with the lowest latency.
    /// If a time zone is specified for an address and it matches the local time, the returned
    /// result is from addresses in the same time zone.
    /// </summary>
    public static NewsServerAddress PingAddresses(List<NewsServerAddress> addresses)
    {
      // Returns null for no addresses, and a single address is returned without pinging.
      if (addresses == null || addresses.Count == 0)
        return null;
      if (addresses.Count == 1)
        return addresses[0];

      // check the addresses for time zone matches
      List<NewsServerAddress> matches = new List<NewsServerAddress>();
      // A failure while reading the time zone is only logged, and the search falls back to pinging
      // all addresses.
      try
      {
        // The offset is rounded to whole hours, e.g. +5:30 becomes 6 and +5:45 becomes 6.
        int tz = (int)Math.Round(GetCurrentTimeZone().TotalHours);
        foreach (NewsServerAddress match in addresses)
        {
          if (match.MatchesTimeZone(tz))
          {
            AppLog.Log("Address " + match.Host + " matches the current timezone (" + tz + ")");
            matches.Add(match);
          }
        }
      }
      catch (Exception ex)
      {
        AppLog.Log(ex);
      }

      NewsServerAddress bestAddress;

      // Zone matches win even if a non-matching address would answer faster.
      if (matches.Count >= 1)
      {
        bestAddress = _Ping(matches);
        if (bestAddress != null)
          return bestAddress;
      }

      // didn't find any zone matches or they are all not reachable,
      // so we ping the rest of the addresses
      // we still have to ping the time zone matches again, because they might be faster than the others
      bestAddress = _Ping(addresses);

      // no ping result? return first address
      if (bestAddress == null && addresses.Count >= 1)
        bestAddress = addresses[0];

      return bestAddress;
    }

    static NewsServerAddress _Ping(List<NewsServerAddress> addresses)
    {
      NewsServerAddress bestAddress = null;
      // A ping of -1 means failure and is never chosen; on a tie the earlier address wins.
      int bestPing = Int32.MaxValue;
      foreach (NewsServerAddress address in addresses)
      {
        int ping = TcpPing.Ping(address.Host, address.Port);
        AppLog.Log("Ping " + address.Host + " -> " + (ping == -1 ? "failed" : ping + " ms"));
        if (ping != -1 && (bestAddress == null || ping < bestPing))
        {
          bestAddress = address;
          bestPing = ping;
        }
      }
      return bestAddress;
    }

    public bool MatchesTimeZone(int timeZone)
    {
      if (!IsTimeZone)
        return false;

      // With start 22 and end 2, the range wraps, so 23, 0 and 2 match while 12 does not.
      if (TimeZoneEnd >= TimeZoneStart)
        return timeZone >= TimeZoneStart && timeZone <= TimeZoneEnd;
      else
        return timeZone >= TimeZoneStart || timeZone <= TimeZoneEnd;
    }

    /// <summary>
    /// Returns the standard-time offset by looking back up to 12 months for a date outside daylight
    /// saving, so the zone setting does not shift in summer.
    /// </summary>
    static TimeSpan GetCurrentTimeZone()
    {
      TimeZone tz = TimeZone.CurrentTimeZone;
      for (int i = 0; i < 12; i++)
      {
        DateTime d = DateTime.Now.AddMonths(-i);
        if (!tz.IsDaylightSavingTime(d))
          return tz.GetUtcOffset(d);
      }
      // Reached only when no date in the last year was outside daylight saving.
      return tz.GetUtcOffset(DateTime.Now);
    }
  }
}
