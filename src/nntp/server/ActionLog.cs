/*
 * A record of one logged action: a kind from the listed constants, a creation time, three free
 * text parameters, and the ids of the related thread, file, group and user. The nested classes
 * give DelegateComparer keys for sorting lists of records by different columns.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.server
{
  public class ActionLog
  {
    public const string ActionRenameThread = "rename_thread";
    public const string ActionDeleteThumbnail = "delete_thumbnail";
    public const string ActionBanChatUser = "ban_chat_user";
    public const string ActionChatLink = "chat_link";
    public const string ActionComment = "comment";
    public const string ActionRequestBan = "request_ban";
    public const string ActionVoteResult = "vote_result";
    public const string ActionNewUpload = "new_upload";

    public long ID;
    public string Action;
    public DateTime Created;
    public string Param1;
    public string Param2;
    public string Param3;
    public long ThreadID;
    public long FileID;
    public long GroupID;
    public long UserID;

    public string SearchableText;

    /// <summary>
    /// Get returns the primary key; Get2, where overridden, returns a second key.
    /// </summary>
    public class SortAction : DelegateComparer<ActionLog>
    {
      public SortAction() : base() { }
      /// <summary>
      /// Sorts by action name, with the creation time as the second key.
      /// </summary>
      public override IComparable Get(ActionLog log) { return log.Action; }
      public override IComparable Get2(ActionLog log) { return log.Created; }
    }
    public class SortCreated : DelegateComparer<ActionLog>
    {
      public SortCreated() : base() { }
      public override IComparable Get(ActionLog log) { return log.Created; }
    }
    public class SortParam1 : DelegateComparer<ActionLog>
    {
      public SortParam1() : base() { }
      public override IComparable Get(ActionLog log) { return log.Param1; }
    }
    public class SortParam2 : DelegateComparer<ActionLog>
    {
      public SortParam2() : base() { }
      public override IComparable Get(ActionLog log) { return log.Param2; }
    }
    public class SortParam3 : DelegateComparer<ActionLog>
    {
      public SortParam3() : base() { }
      public override IComparable Get(ActionLog log) { return log.Param3; }
    }
    public class SortThreadID : DelegateComparer<ActionLog>
    {
      public SortThreadID() : base() { }
      /// <summary>
      /// Groups records by thread id, with the creation time as the second key.
      /// </summary>
      public override IComparable Get(ActionLog log) { return log.ThreadID; }
      public override IComparable Get2(ActionLog log) { return log.Created; }
    }
  }
}
