/*
 * Download statistics record: provider and address IDs, bytes downloaded and speed.
 */
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class ServerStatistics
    {
        public long ProviderID;
        public long AddressID;
        public long BytesDownloaded;
        public long Speed;
    }
}
