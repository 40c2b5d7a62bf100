namespace NntpApp.nntp.bookmark
{
    /// <summary>
    /// What a bookmark points to. Stored as Int32 in the bookmark file, so the values must not
    /// change.
    /// </summary>
    public enum BookmarkType
    {
        Filegroup = 0,
        FilegroupThumbnails,
        SearchFile,
        SearchThread,
        SearchImage,
        Newsgroup
    }
}
