using System;
using System.Collections.Generic;
using System.Globalization;

namespace NntpApp.nntp
{
	/// <summary>
	/// Header fields of a mail or news article (RFC 822). Names are kept in lower case and looked
	/// up case-insensitively; a name may hold several values, in the order they were read.
	/// </summary>
	public class MailHeader
	{
		List<string> names = new List<string>();
		Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();

		/// <summary>
		/// Reads header lines from start up to the empty line that ends them, joining folded
		/// lines. Returns the index of the first body line, or -1 if a line is no header line or
		/// the empty line is missing (the fields read until then are kept).
		/// </summary>
		public int Parse(string[] lines, int start)
		{
			string lastName = null;
			for (int i = start; i < lines.Length; i++)
			{
				string line = lines[i];
				if (line.Length == 0)
					return i + 1;
				if (line[0] == ' ' || line[0] == '\t')
				{
					// folded: continues the value of the previous field
					if (lastName == null)
						return -1;
					List<string> list = values[lastName];
					list[list.Count - 1] = (list[list.Count - 1] + " " + line.Trim()).Trim();
					continue;
				}
				int colon = line.IndexOf(':');
				if (colon <= 0)
					return -1;
				lastName = line.Substring(0, colon).Trim().ToLower();
				Add(lastName, line.Substring(colon + 1).Trim());
			}
			return -1;
		}

		void Add(string name, string value)
		{
			List<string> list;
			if (!values.TryGetValue(name, out list))
			{
				list = new List<string>();
				values[name] = list;
				names.Add(name);
			}
			list.Add(value);
		}

		/// <summary>
		/// First value of the field, null if it is missing.
		/// </summary>
		public string Get(string name)
		{
			List<string> list;
			if (values.TryGetValue(name.ToLower(), out list))
				return list[0];
			return null;
		}

		/// <summary>
		/// Replaces all values of the field with this one.
		/// </summary>
		public void Set(string name, string value)
		{
			name = name.ToLower();
			if (values.ContainsKey(name))
				values[name] = new List<string> { value };
			else
				Add(name, value);
		}

		public string[] GetAll(string name)
		{
			List<string> list;
			if (values.TryGetValue(name.ToLower(), out list))
				return list.ToArray();
			return new string[0];
		}

		/// <summary>
		/// The field names in the order they first appeared.
		/// </summary>
		public string[] GetNames()
		{
			return names.ToArray();
		}
	}

	public static class Rfc822Date
	{
		/// <summary>
		/// e.g. "Tue, 03 Mar 2009 14:05:09 +0100"; the zone is the local one unless the date is UTC.
		/// </summary>
		public static string Format(DateTime date)
		{
			TimeSpan offset = date.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(date);
			string zone = (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString("hhmm", CultureInfo.InvariantCulture);
			return date.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + zone;
		}
	}
}
