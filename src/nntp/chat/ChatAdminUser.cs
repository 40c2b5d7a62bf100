/*
 * Plain data record of a chat user's login, nickname, chat rooms and date.
 */
using System;

namespace NntpApp.nntp.chat
{
	public class ChatAdminUser {
		public string Login;
		public string Nickname;
		public string Chatrooms;
		public DateTime Date;
	}
}
