/*
 * Builds the lines of a plain-text news posting. The setters store From, Subject, Newsgroups and
 * References in a MailHeader and keep the body lines. GetResult then adds newsreader, date,
 * content type and a generated Message-ID, and emits the headers in a fixed order, followed by one
 * blank separator line and the body. The added headers, including the Message-ID, are generated
 * again on each GetResult call. WrapLines is a separate static helper that splits long text lines
 * at spaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Text;
using System.Security.Cryptography;

using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp {
	public class MessageBuilder {
		
		private const string lookup = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
		private const int MaxLineLength = 72;
		
		private string email;
		private MailHeader header = new MailHeader();
		private string[] content = new String[0];
		
		private String escapeChars = "\"\\()";
		
		public MessageBuilder() {
		}
		
		/// <summary>
		/// The display name is quoted, with double quote, backslash and parentheses
		/// backslash-escaped: the name a"b gives "a\"b" &lt;email&gt;. The email is kept for the
		/// Message-ID.
		/// </summary>
		public void SetFrom(string username, string email) {
			this.email = email;
			string result = "\"" + this.escape(username) + "\" <" + email + ">";
			header.Set("from", result);
		}
		
		private string escape(string str) {
			StringBuilder result = new StringBuilder();
			foreach (char ch in str) {
				if (escapeChars.IndexOf(ch) != -1)
					result.Append("\\");
				result.Append(ch);
			}
			return result.ToString();
		}
		
		public void SetSubject(string subject) {
			header.Set("subject", subject);
		}
		
		public void SetNewsgroups(string newsgroups) {
			header.Set("newsgroups", newsgroups);
		}
		
		public void SetContent(string[] content) {
			this.content = content;
		}
		
		public void SetReference(string messageID) {
			if (messageID != null)
				header.Set("references", messageID);
		}

		/// <summary>
		/// An empty or null body is replaced by one empty line.
		/// </summary>
		private void SetOtherHeaders() {
			if (content == null || content.Length == 0)
				content = new string[]{String.Empty};
			header.Set("x-newsreader", Partner.Instance.GetAppNameLink() + " " + Partner.Instance.GetVersion());
			header.Set("date", Rfc822Date.Format(DateTime.Now));
			header.Set("content-type", "text/plain; charset=\"iso-8859-1\"");
			header.Set("message-id", CreateMessageID());
		}

		public string[] GetResult() {
			this.SetOtherHeaders();
			List<string> result = new List<string>();
			List<string> names = new List<string>(header.GetNames());
			names.Sort(new SortHeader());
			foreach (string headerName in names) {
				string name = headerName;
				foreach (string val in header.GetAll(name)) {
					// Header names are title-cased per value; Message-Id is then forced to the
					// Message-ID spelling.
					name = StringUtil.ToTitleCase(name);
					if (name.Equals("Message-Id"))
						name = "Message-ID";
					result.Add(name + ": " + val);
				}
			}
			// The empty line separates the headers from the body.
			result.Add(String.Empty);
			if (content != null)
				foreach (String l in content)
					result.Add(l);
			return result.ToArray();
		}
		
		/// <summary>
		/// Hashes all current header values, the body lines and the current tick count in hex with
		/// MD5. Each of the 16 hash bytes maps to one of the 62 letters and digits by byte mod 62;
		/// byte 200 gives 200 % 62 = 14, which is 'o'. The From email follows directly, inside
		/// angle brackets.
		/// </summary>
		private string CreateMessageID() {
			StringBuilder buf = new StringBuilder();
			foreach (string key in header.GetNames())
				buf.Append(header.Get(key));
			if (content != null)
				foreach (string ln in content)
					buf.Append(ln);
			buf.Append(Convert.ToString(DateTime.Now.Ticks, 16));
			
			byte[] messageID = Encoding.UTF8.GetBytes(buf.ToString());
			
			MD5 md5 = MD5.Create();
			byte[] hash = md5.ComputeHash(messageID);

			buf = new StringBuilder();
			buf.Append("<");
			foreach (byte b in hash)
				buf.Append(lookup[b % lookup.Length]);
			buf.Append(email);
			buf.Append(">");
			return buf.ToString();
		}
		
		public static string[] WrapLines(string[] lines) {
		    List<string> result = new List<string>();
		    foreach (string line in lines) {
		        WrapLine(result, line);
		    }
		    return result.ToArray();
		}
		
		/// <summary>
		/// Lines under 72 characters stay whole. Longer lines are cut at the last space at or
		/// before index 72, or else at the first space after it, and that space is dropped. An
		/// 80-character line with spaces at 10 and 70 gives lines of 70 and 9 characters. A line
		/// whose only space is at index 0, or which has none, is kept whole.
		/// </summary>
		private static void WrapLine(List<string> result, string line) {
		    while (true) {
		        // line is less than max length then add as is
    		    if (line.Length < MaxLineLength) {
    		        result.Add(line);
    		        return;
    		    }
    		    // get last space before max length
    		    int splitAt = line.LastIndexOf(" ", MaxLineLength);
    		    // if not found search for first space after
    		    if ((splitAt == -1) || (splitAt == 0))
    		        splitAt = line.IndexOf(" ", MaxLineLength);
    		    // if still not found then add rest of line as is
    		    if (splitAt == -1 || splitAt == 0) {
    		        result.Add(line);
    		        return;
    		    }
    		    result.Add(line.Substring(0, splitAt));
    		    line = line.Substring(splitAt+1, line.Length-splitAt-1);
		    }
		}
		
		/// <summary>
		/// Known headers come first, in the listed order; all others share the next rank and sort
		/// among themselves with CompareTo, so content-type, references and x-newsreader follow
		/// message-id.
		/// </summary>
		private class SortHeader : IComparer<string> {
			private static String[] order = new string[]{"from", "newsgroups", "subject", "date", "lines", "message-id"};
			public int Compare(string x, string y) {
				int c = GetIndex(x) - GetIndex(y);
				if (c == 0)
					return x.CompareTo(y);
				return c;
			}
			
			private int GetIndex(string str) {
				for (int i=0; i < order.Length; i++)
					if (order[i].Equals(str))
						return i;
				return order.Length;
			}
		}
	}
}
