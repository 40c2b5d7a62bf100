/*
 * Plain data carriers for chat: ChatMessage holds the fields of every message type, and ChatUser
 * describes one participant, with equality by nickname and a comparer that groups users before
 * ordering them by name.
 */
using System;
using NntpApp.par;
using NntpApp.util;
using NntpApp.nntp.server;
using NntpApp.task;
using NntpApp.nntp.rar;

namespace NntpApp.nntp.chat {
public class ChatMessage {
    public MessageTypeEnum MessageType;
    public string User;
    public bool UserIsAdmin;
    public string Message;
    public long RoomID;
    public XImage Image;
    /// <summary>
    /// Every message starts with the default user color unless a sender color is set.
    /// </summary>
    public XColor Color = ChatUtil.DefaultUserColor;
    public Set<string> SpamLinks;
    public Map<string, Filegroup> LinkToThread;

    public bool ShowDate;
    public bool ShowTime;
    public DateTime Date;
    public bool IsColor;
    public DateTime DateReceived;

    public ChatUser[] UserList;
    
    public long VoteID;
    public string VoteBanUser;
    public int VoteTime;
    public ChatMessage[] VoteMessageHistory;
    
    public Filegroup CommentThread;
    public long CommentThreadID;
    public string CommentThreadTitle;
    public string CommentUser;
    public int CommentRating;
    public string CommentText;
    public Filegroup RenameFilegroup;

    public long CommentID = 0;

    public ChatMessage() {
        // DateReceived is local time at construction, separate from the Date carried by the
        // message.
        this.DateReceived = DateTime.Now;
    }
    /// <summary>
    /// Values are explicit numbers, so reordering the members does not change them.
    /// </summary>
    public enum MessageTypeEnum {
        Message = 1,
        UserEnter = 2,
        UserLeave = 3,
        UserList = 4,
        Ping = 5,
        PingPong = 6,
        PrivateMessage = 7,
        BannedUser = 8,
        BanVote = 9,
        Comment = 10,
        Filetransfer = 11,
        Welcome = 12,
        RequestBan = 13,
        NickChanged = 14,
        RenameFilegroup = 15,
        Notify = 16,
        ChatModMessage = 17,
    }
}



public class ChatUser {
    public static readonly DelegateComparer<ChatUser> SortAdminName = new SortAdminNameImpl();

    public string Nickname;
    public bool IsAdmin;
    public bool IsAnonymous;
    public bool IsKnown;
    public bool IsActive;
    public XColor Color = ChatUtil.DefaultUserColor;

    public ChatUser(string nickname, bool isAdmin) {
        this.Nickname = nickname;
        this.IsAdmin = isAdmin;
        // Anonymous and known status are fixed from the nickname at construction; a later config
        // change does not update them.
        this.IsAnonymous = ChatUtil.IsAnonymous(nickname);
        this.IsKnown = AppConfig.Instance.IsChatKnownUser(nickname);
        this.IsActive = false;
    }
    /// <summary>
    /// Compares nickname only, so admin flags, color and the other fields are ignored, matching
    /// GetHashCode.
    /// </summary>
    public override bool Equals(object obj) {
        // A null obj or one that is not a ChatUser is not equal.
        ChatUser b = obj as ChatUser;
        return b != null && Nickname == b.Nickname;
    }
    public override int GetHashCode() {
        return Nickname.GetHashCode();
    }
    public override string ToString() {
        return Nickname;
    }
    
    private class SortAdminNameImpl : DelegateComparer<ChatUser> {
        public SortAdminNameImpl() {}
        /// <summary>
        /// Group rank for sorting: admins 1, known 2, active 3, others 4; anonymity is tested
        /// first, so an anonymous admin still ranks 5. Get2 supplies the nickname.
        /// </summary>
        public override IComparable Get(ChatUser user) {
            if (user.IsAnonymous)
                return 5;
            if (user.IsAdmin)
                return 1;
            if (user.IsKnown)
                return 2;
            if (user.IsActive)
                return 3;
            return 4;
        }
        public override IComparable Get2(ChatUser user) {
            return user.Nickname;
        }
    }
}

}
