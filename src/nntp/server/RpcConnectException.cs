/*
 * Exception that wraps a connection failure, reusing its message and keeping it as InnerException.
 */
using System;

namespace NntpApp.nntp.server
{
    public class RpcConnectException : Exception
    {
        public RpcConnectException(Exception error)
            : base(error.Message, error)
        {
        }
    }
}
