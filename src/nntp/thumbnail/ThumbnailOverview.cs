using System;

namespace NntpApp.nntp.thumbnail
{
    /// <summary>
    /// Thumbnails of one group on one day. Date is the day as the int yyyyMMdd, e.g. 20240315; the
    /// same value selects the day in the thumbnails_for_group calls.
    /// </summary>
    public class ThumbnailOverview
    {
        public long GroupID;
        public int Date;
        public long FileIDFirst;
        public long FileIDLast;
        public int NumFiles;

        public static DateTime ToDateTime(int date)
        {
            return new DateTime(date / 10000, date / 100 % 100, date % 100);
        }
    }

    /// <summary>
    /// Called for each thumbnail received, first without and then again with its content;
    /// returning false stops the transfer.
    /// </summary>
    public delegate bool ReceiveThumbnailDlg(object receiveParam, Thumbnail thumbnail, int numTotal);
}
