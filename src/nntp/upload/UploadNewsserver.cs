using System;

namespace NntpApp.nntp.upload
{
    /// <summary>
    /// Guest login on an upload news server: the server's welcome line carries a challenge in
    /// brackets and the client logs in as "*" with the answer as password.
    /// </summary>
    public static class UploadNewsserver
    {
        /// <summary>
        /// The answer the upload servers expect is not known to this program, and it never uses
        /// an upload server, so a guest login is refused; NntpProtocol reports that as a failed
        /// connection.
        /// </summary>
        public static string GetResponse(string what)
        {
            throw new NotSupportedException("Guest login on upload news servers is not supported: " + what);
        }
    }
}
