namespace NntpApp.nntp.verify
{
    /// <summary>
    /// Result of checking a file against its verify entry. Unknown means not checked yet.
    /// </summary>
    public enum VerifyStatus
    {
        Unknown = 0,
        NotFound,
        Found,
        Damaged,
        Correct
    }
}
