namespace NntpApp.nntp.server
{
    /// <summary>
    /// Severity of one diagnosis message.
    /// </summary>
    public enum ErrorType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
