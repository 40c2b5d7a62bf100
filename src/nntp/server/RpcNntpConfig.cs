/*
 * Holds connection tuning values with defaults: three speed parameters plus send and receive
 * timeouts in seconds.
 */
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class RpcNntpConfig
    {
        public int AdjustSpeedParam = 50;
        public int MinSpeedParam = 10;
        public int MinSpeedTimeoutSeconds = 120;
        public int SendTimeoutSeconds = 10;
        public int ReceiveTimeoutSeconds = 10;
    }
}
