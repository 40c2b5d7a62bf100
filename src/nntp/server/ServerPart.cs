/*
 * One part of a multi-part server file: its part number, message ID and size.
 */
namespace NntpApp.nntp.server
{
    public class ServerPart
    {
        public int PartNum;
        public string MessageID;
        public int Size;
    }
}
