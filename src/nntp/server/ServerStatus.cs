/*
 * Computes download statistics for the status bar once a second on a background thread: speed,
 * flat-rate share, bytes left, estimated time left, progress percent and account text. Each pass
 * builds a new Statistics object and publishes it, firing the statistics event, only when it
 * differs from the current one. Speed, the time-left average and the progress window carry state
 * from pass to pass in unlocked fields. The constructor runs one pass directly before starting the
 * loop.
 */
using System;
using System.Text;
using System.Threading;
using NntpApp.util;
using NntpApp.nntp;
using NntpApp.nntp.proxy;

namespace NntpApp.nntp.server
{
    public class ServerStatus
    {
        public static ServerStatus Instance;
        public class Statistics
        {
            public double FlatrateRatio = 0.0;
            public long BytesReceived = 0;
            public long SizeLeft = 0;

            public double Speed = 0.0;
            public XColor SpeedColor = XColor.Black;
            public string SpeedText;
            public string TimeLeftText;
            public int ProgressPercent = -1;
            public int ProgressPercentRaw = -1;

            public string AccountStatus = null;

            /// <summary>
            /// Compares only the listed fields. SpeedText, TimeLeftText and ProgressPercentRaw are
            /// left out, so a change in those alone fires no event.
            /// </summary>
            public override bool Equals(object obj)
            {
                ServerStatus.Statistics f = obj as ServerStatus.Statistics;
                return f != null && f.FlatrateRatio == FlatrateRatio && f.BytesReceived == BytesReceived &&
                    f.SizeLeft == SizeLeft && f.Speed == Speed && f.SpeedColor == SpeedColor && 
                    f.ProgressPercent == ProgressPercent && f.AccountStatus == AccountStatus;
            }
        }

        /// <summary>
        /// Static, but set in the instance constructor, so Plural works only after Initialize.
        /// </summary>
        private static XResource resources;
        private Statistics statistics = new Statistics();
        private long lastBytesNormal = 0;
        private long lastBytesFlat = 0;
        private DateTime oldTime = DateTime.Now;
        private long oldBytes = 0;

        private double lastSpeed = 0.0;
        private double avgSpeed = 0.0;

        /// <summary>
        /// Progress window: the bytes received when the window opened and the byte total where it
        /// ends. A windowPercent of -1 means no window is open.
        /// </summary>
        private long windowBytesStarted = 0;
        private long windowBytesFinished = 0;
        private int windowPercent = -1;

        private ServerStatus()
        {
            resources = new XResource("StatusBar");
            try
            {
                Update();
            }
            catch (Exception ex) { AppLog.Log(ex); }

            ThreadUtil.StartThread("Status", delegate
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    try { Update(); }
                    catch (Exception ex) { AppLog.Log(ex); }
                }
            });
        }

        public static void Initialize()
        {
            Instance = AppEvents.InitSingleton(new ServerStatus());
        }

        private void Update()
        {
            Statistics s = new Statistics();
            Random r = new Random();

            // Test mode fills in random values so the display changes every second.
            if (ClientTest.Instance.TestKeepStatisticsBusy)
            {
                s.SpeedText = "Random(Test) " + r.Next(1000);
                s.Speed = 2000000 - this.statistics.Speed;
                s.BytesReceived = this.statistics.BytesReceived + 1000;
                s.SizeLeft = r.Next(200000);
                s.ProgressPercent = r.Next(100);
                s.ProgressPercentRaw = s.ProgressPercent;
                s.TimeLeftText = "random " + r.Next(1000);
                s.AccountStatus = "Random" + r.Next(100);
            }
            else
            {
                long bytesNormal = NntpProtocol.GetBytesReceived(true, false);
                long bytesFlat = NntpProtocol.GetBytesReceived(false, true);
                // Share of flat-rate bytes in this interval: 300 flat and 700 normal bytes give
                // 0.3. With no bytes the share stays 0.
                long diffNormal = bytesNormal - this.lastBytesNormal;
                long diffFlat = bytesFlat - this.lastBytesFlat;
                double flatrateRatio = 0;
                if (diffFlat + diffNormal > 0)
                    flatrateRatio = (double)diffFlat / (diffFlat + diffNormal);

                s.FlatrateRatio = flatrateRatio;
                this.lastBytesNormal = bytesNormal;
                this.lastBytesFlat = bytesFlat;

                long allBytes = SpeedLimitController.Instance.GetTotalBytes();
                s.BytesReceived = allBytes;
                // Byte delta since the previous pass, cast to int.
                int dBytes = (int)(allBytes - oldBytes);
                oldBytes = allBytes;

                DateTime newTime = DateTime.Now;
                TimeSpan dTime = (newTime - oldTime);
                double sec = dTime.TotalSeconds;

                double speed = 0;
                // Intervals under 10 ms leave speed at 0. Otherwise the new rate is averaged with
                // the last speed: 100000 B/s before and 200000 bytes in 1 s give 150000 B/s, shown
                // as 1200 kbit/s (150 kbyte/s).
                if (sec >= 0.010)
                {
                    if (dBytes <= 0)
                        speed = 0.0;
                    else
                        speed = (this.lastSpeed + (dBytes / sec)) / 2.0;
                }
                this.lastSpeed = speed;

                if (AppEvents.IsPaused)
                    s.SpeedText = resources["pause"];
                else
                    s.SpeedText = ((int)(speed / 125)) + " kbit/s (" + ((int)(speed / 1000)) + " kbyte/s)";

                oldTime = newTime;

                // Color
                s.SpeedColor = XColor.Black;
                // First match wins: paused, then speed limit on, then at least a 25% flat-rate
                // share above 5000 B/s, or flat rate turned on at or below 5000 B/s.
                if (AppEvents.IsPaused)
                    s.SpeedColor = XColor.DarkBlue;
                else if (SpeedLimitController.Instance.IsEnabled())
                    s.SpeedColor = XColor.DarkRed;
                else if (speed > 5000 && flatrateRatio >= 0.25)
                    s.SpeedColor = XColor.DarkGreen;
                else if (speed <= 5000 && AppConfig.Instance.GetFlatrateActivated())
                    s.SpeedColor = XColor.DarkGreen;

                long sizeLeft = DownloadProgress.GetSizeLeft();
                if (sizeLeft < 0) sizeLeft = 0;
                s.SizeLeft = sizeLeft;

                // Time left is computed only above 1500 B/s; otherwise TimeLeftText stays null in
                // the new Statistics.
                if (speed > 1500)
                {
                    // ------ TIMELEFT ------
                    double weight = 0.10;
                    // Running average with weight 0.1, starting from 0: a first speed of 2000 B/s
                    // gives avgSpeed 200.
                    avgSpeed = (1 - weight) * avgSpeed + speed * (weight);

                    // Seconds left are bytes left divided by the average speed. For 5000 s the
                    // text is 1 hour and (5000/60)%60 = 23 min.
                    int timeLeft = (int)((1.0 / avgSpeed) * sizeLeft);
                    if (timeLeft <= 0)
                        s.TimeLeftText = null;
                    else if (timeLeft < 60)
                        s.TimeLeftText = Plural(timeLeft, "time_sec", "time_secs");
                    else if (timeLeft < 60 * 60)
                        s.TimeLeftText = Plural(timeLeft / 60, "time_min", "time_mins");
                    else
                    {
                        string min = resources["time_min_short"];
                        s.TimeLeftText = Plural(timeLeft / (60 * 60), "time_hour", "time_hours") + ", " +
                            ((timeLeft / 60) % 60) + " " + min;
                    }
                }

                s.Speed = speed;
                s.ProgressPercent = GetProgressPercent(s, out s.ProgressPercentRaw);

                s.AccountStatus = AccountManager.Instance.MainAccount.AccountStatusText;
            }

            if (!statistics.Equals(s))
            {
                this.statistics = s;
                AppEvents.FireStatisticsUpdated();
            }
        }

        public Statistics GetStatistics()
        {
            return this.statistics;
        }

        /// <summary>
        /// A count of 1 uses the singular resource key; 0 and every other count use the plural.
        /// </summary>
        private static string Plural(int num, string single, string multi)
        {
            return num + " " + resources.GetString(num == 1 ? single : multi);
        }

        /// <summary>
        /// Returns the percent done within the current window, capped at 99 while bytes remain,
        /// with 0 reported as -1. rawPercent gets the 0..100 value whenever bytes are left and the
        /// window is valid.
        /// </summary>
        private int GetProgressPercent(Statistics stats, out int rawPercent)
        {
            int percent;
            long sizeLeft = stats.SizeLeft;
            long bytesReceived = stats.BytesReceived;

            if (AppEvents.IsPaused || stats.Speed <= 0)
                percent = -1;
            else if (sizeLeft <= 10 * 1000 * 1000 && this.windowPercent == -1)
            {
                percent = 0;
                this.windowBytesStarted = bytesReceived;
                this.windowBytesFinished = bytesReceived + sizeLeft;
            }
            else if (sizeLeft <= 0)
            {
                percent = -1;
                this.windowBytesStarted = bytesReceived;
                this.windowBytesFinished = bytesReceived;
            }
            else
            {
                // The start never moves forward, while the end follows the latest size left. Start
                // 1,000,000, received 3,000,000 and left 2,000,000 give end 5,000,000 and
                // 2,000,000*100/4,000,000 = 50%.
                this.windowBytesStarted = Math.Min(this.windowBytesStarted, bytesReceived);
                this.windowBytesFinished = bytesReceived + sizeLeft;

                if (this.windowBytesFinished > this.windowBytesStarted)
                {
                    percent = (int)Math.Round(
                        (bytesReceived - this.windowBytesStarted) * 100.0 /
                        (this.windowBytesFinished - this.windowBytesStarted));
                    percent = Math.Max(0, percent);
                    percent = Math.Min(99, percent);
                }
                else
                    percent = -1;
            }

            if (percent != this.windowPercent)
            {
                this.windowPercent = percent;
            }

            // windowPercent has already stored 0, so the window stays open on the next pass, yet
            // 0% is shown as no progress.
            if (percent == 0)
                percent = -1;

            rawPercent = percent;
            if (sizeLeft > 0 && this.windowBytesFinished > this.windowBytesStarted)
            {
                rawPercent = (int)Math.Round(
                        (bytesReceived - this.windowBytesStarted) * 100.0 /
                        (this.windowBytesFinished - this.windowBytesStarted));
                rawPercent = Math.Max(0, Math.Min(rawPercent, 100));
            }

            return percent;
        }
    }
}
