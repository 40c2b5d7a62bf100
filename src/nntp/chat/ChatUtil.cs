/*
 * Helpers for chat nicknames and message text. A nickname is passed through NormalizeNickname,
 * which strips characters and rejects reserved names, then through CheckNickname, which caps its
 * length, before it is stored in the app config. A background thread can send a nickname to the
 * chat server and store the name it returns. Anonymous names are recognised by a localized prefix.
 */
using System;
using System.Text;
using System.Threading;

using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp.chat {
	public static class ChatUtil {
		public const int MaxMessageLines = 5;
		public const int MaxNicknameLength = 12;

		public static XResource resources = new XResource("Chat Util");

		/// <summary>
		/// Localized prefix; the static constructor falls back to "anonymous" when the resource is
		/// missing and keeps a lower-case copy for comparisons.
		/// </summary>
		private static string anonymousPrefix = resources["username_anonymous"];
		private static string anonymousPrefixLower;
		public static readonly XColor DefaultUserColor = XColor.FromArgb(70, 70, 70);

		static ChatUtil() {
			if(anonymousPrefix == null)
				anonymousPrefix = "anonymous";
			anonymousPrefixLower = anonymousPrefix.ToLower();
		}

		public static string AnonymousPrefix {
			get { return anonymousPrefix; }
		}

		public static long GetRoomID() {
			return Settings.ChatRoomID;
		}

		public static void SetNickname(string nickname) {
			nickname = NormalizeNickname(nickname);
			nickname = CheckNickname(nickname);
			AppConfig.Instance.Set("Chat.Nickname", nickname);
		}

		public static string GetNickname() {
			string nickname = AppConfig.Instance.GetString("Chat.Nickname");
			// An empty stored nickname is replaced by the anonymous resource text and saved, so
			// later reads return it directly.
			if(StringUtil.IsEmpty(nickname)) {
				nickname = resources["username_anonymous"];
				AppConfig.Instance.Set("Chat.Nickname", nickname);
			}
			return nickname;
		}

		/// <summary>
		/// Truncation happens before trimming, so the result can be shorter than 12: "abcdefghijk
		/// lmn" cuts to "abcdefghijk " and trims to "abcdefghijk". Null passes through unchanged.
		/// </summary>
		public static string CheckNickname(string nickname) {
			if(nickname == null) return nickname;
			if(nickname.Length > MaxNicknameLength)
				nickname = nickname.Substring(0, MaxNicknameLength);
			nickname = nickname.Trim();
			return nickname;
		}

		/// <summary>
		/// Returns null for a name that is empty after cleanup or, for non-admin users, one
		/// containing the app name, "support" or "admin" in any case, or equal to "*". Example: "
		/// Bob\tSmith " trims to "Bob\tSmith", then loses the tab and becomes "BobSmith".
		/// </summary>
		public static string NormalizeNickname(string nickname) {
			if(StringUtil.IsEmpty(nickname)) return null;

			nickname = nickname.Trim();
			nickname = RemoveSpecialChars(nickname);
			nickname = nickname.Trim();
			if(StringUtil.IsEmpty(nickname)) return null;

			if(!Program.IsAdmin) {
				string low = nickname.ToLower();
				if(low.IndexOf(Partner.Instance.GetAppName().ToLower()) != -1 ||
					low.IndexOf("support") != -1 ||
					low.IndexOf("admin") != -1 ||
					low == "*")
					return null;
			}

			return nickname;
		}

		/// <summary>
		/// True only for a stored nickname that survives normalization and does not start with the
		/// anonymous prefix.
		/// </summary>
		public static bool IsValidNickname() {
			string nickname = GetNickname();
			if(StringUtil.IsEmpty(nickname)) return false;

			nickname = NormalizeNickname(nickname);
			if(StringUtil.IsEmpty(nickname)) return false;

			if(IsAnonymous(nickname)) return false;
			return true;
		}

		public static bool IsAnonymous(string nickname) {
			if(nickname == null) return false;
			return nickname.ToLower().StartsWith(anonymousPrefixLower);
		}

		public static void SetServerNickname(string nickname) {
			// Only the length is capped here; normalization happens when SetNickname stores the
			// server's reply.
			nickname = CheckNickname(nickname);
			new SetServerChatnameThread(nickname);
		}

		private class SetServerChatnameThread {
			private string name;

			public SetServerChatnameThread(string name) {
				this.name = name;
				ThreadUtil.StartThread("SetChatname", new ThreadStart(Run));
			}

			private void Run() {
				// Any exception escaping the retries is swallowed, so the thread ends quietly.
				try {
					// Up to three attempts, with a three-second wait after each failure; on
					// success the name returned by the server, not the one sent, is stored.
					for(int x = 0; x < 3; x++) {
						try {
							using(RpcClient c = new RpcClient(RpcClient.ServerType.Chat)) {
								name = c.ChatSetNickname(name);
								SetNickname(name);
							}
							break;
						} catch(Exception) {
							Thread.Sleep(new TimeSpan(0, 0, 3));
						}
					}
				} catch(Exception) {
				}
			}
		}

		/// <summary>
		/// Keeps ordinary spaces and drops the character ɕ and every other whitespace or control
		/// character.
		/// </summary>
		private static string RemoveSpecialChars(string nickname) {
			StringBuilder sb = new StringBuilder();
			foreach(char ch in nickname) {
				switch(ch) {
					case ' ':
						sb.Append(ch);
						continue;
					case 'ɕ':
						continue;
				}

				if(char.IsWhiteSpace(ch) || char.IsControl(ch))
					continue;

				sb.Append(ch);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Removes any chars from the message that are not allowed in chat.
		/// </summary>
		public static string NormalizeMessage(string msg) {
			if(StringUtil.IsEmpty(msg)) return null;

			msg = msg.Trim();

			StringBuilder sb = new StringBuilder();
			foreach(char ch in msg) {
				// Unlike nicknames, tabs and line breaks are kept, so multi-line messages keep
				// their layout; other whitespace, control characters and ɕ are dropped.
				switch(ch) {
					case ' ':
					case '\t':
					case '\r':
					case '\n':
						sb.Append(ch);
						continue;
				}

				if(ch == 'ɕ' || char.IsWhiteSpace(ch) || char.IsControl(ch))
					continue;

				sb.Append(ch);
			}

			msg = sb.ToString();
			// Returns null rather than an empty string when nothing is left.
			if(StringUtil.IsEmpty(msg)) return null;

			return msg;
		}

		/// <summary>
		/// Adds a smiley to the current message. Ensures that there is a blank
		/// space between the end of the current message and the smiley.
		/// </summary>
		public static string AddSmiley(string msg, string code) {
			// Example: "hi" with ":)" gives "hi :) ", and "hi " gives the same result with no
			// double space; an empty code returns msg unchanged.
			if(StringUtil.IsEmpty(code)) return msg;
			if(msg.Length > 0 && !char.IsWhiteSpace(msg, msg.Length - 1))
				msg += " ";

			msg += code + " ";
			return msg;
		}
	}
}
