/*
 * Exception carrying a numeric error code alongside its message; the constants name codes 1 to 12.
 */
using System;

namespace NntpApp.nntp.server
{
    public class RpcException : Exception
    {
        public const int ErrGeneral = 1;
        public const int ErrLoginFailed = 2;
        public const int ErrFileNotFound = 3;
        public const int ErrUpdateRequired = 4;
        public const int ErrNoPermission = 5;
        public const int ErrThreadNotFound = 6;
        public const int ErrGroupNotFound = 7;
        public const int ErrChatNickAlreadyUsed = 8;
        public const int ErrChatNickNotSet = 9;
        public const int ErrChatLocked = 10;
        public const int ErrMaintenance = 11;
        public const int ErrTrial = 12;

        /// <summary>
        /// Set from the constructor argument, which is not checked against the listed constants.
        /// </summary>
        public int ErrorCode;

        public RpcException(string msg, int errorCode)
            : base(msg)
        {
            this.ErrorCode = errorCode;
        }
    }
}
