namespace NntpApp.nntp.server
{
    /// <summary>
    /// Account state as the server sends it with account_status (an int on the wire); the order
    /// gives the wire values. 0 doubles as InvalidName.
    /// </summary>
    public enum AccountStatusEnum
    {
        NameInvalid = 0,
        InvalidName = NameInvalid,
        OK,
        PasswordIncorrect,
        NotExists,
        Disabled,
        DownloadLimit,
        TrialExpired,
        MultipleTrial,
        OtherError
    }
}
