/*
 * Downloads an application update on a background thread and reports the outcome through events
 * raised on that thread. Start stores the mode and runs Run. Run fetches the setup bytes through
 * RpcClient with progress callbacks, raises NotFound when nothing comes back, and otherwise saves
 * the bytes into the download folder and raises Finished. Cancel only sets a flag: the download
 * call is not interrupted, but every later event and InstallUpdate are suppressed. InstallUpdate
 * hands the saved setup to the platform layer.
 */
using System;
using System.IO;

using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp.update
{
    public class DownloadUpdate
    {
        private UpdateVersionInfo info;
        private string setupPath;
        /// <summary>
        /// Volatile so the worker thread sees a Cancel made from another thread.
        /// </summary>
        private volatile bool canceled;
        private UpdateCheckMode mode;

        public event UpdateProgressDlg      Progress;
        public event UpdateFinishedDlg      Finished;
        public event UpdateErrorDlg         Error;
        public event UpdateNotFoundDlg      NotFound;

        public DownloadUpdate()
        {
        }

        public void Start(UpdateCheckMode mode)
        {
            this.mode = mode;
            ThreadUtil.StartThread("DownloadUpdate", new System.Threading.ThreadStart(Run));
        }

        public void Cancel()
            => canceled = true;

        private void Run()
        {
            try
            {
                NntpApp.Program.SetLanguage();

                if (canceled)
                    return;

                byte[] setupData = null;
                // Info is set both by this out argument and by each progress callback.
                using(RpcClient client = new RpcClient(RpcClient.ServerType.Update))
                    setupData = client.UpdateDownload(new UpdateProgressDlg(MyProgress), mode, out info);

                if (info == null || setupData == null)
                {
                    if (NotFound != null && !canceled)
                        NotFound();

                    return;
                }

                if (canceled)
                    return;

                setupPath = WriteSetupToFile(setupData, info);

                if (Finished != null && !canceled)
                    Finished(info);
            }
            catch(Exception e)
            {
                // Info may still be null here if the failure came before any progress report.
                if (Error != null && !canceled)
                    Error(info, e);

                AppLog.Log("Update", e);
            }
        }

        private void MyProgress(UpdateVersionInfo info, int percent)
        {
            // Keeps the latest info so that Error can report which version failed.
            this.info = info;

            if (Progress != null && !canceled)
                Progress(info, percent);
        }

        public void InstallUpdate()
        {
            if (!canceled && setupPath != null)
                PlatformSpecific.Instance.InstallSetup(setupPath);
        }

        private string WriteSetupToFile(byte[] setupData, UpdateVersionInfo info)
        {
            // Builds the name from the partner app name, "Setup_" and the version, passes it
            // through CheckFilename, and then appends the platform's setup extension.
            string name = SecurityUtil.CheckFilename(
                Partner.Instance.GetAppNameLink() + "Setup_" + info.Version, true)
                + PlatformSpecific.Instance.GetSetupFileExtension();

            string path = Path.Combine(AppConfig.Instance.GetDownloadFolder(), name);
                
            FileUtil.SaveBytesToFile(setupData, path);
            return path;
        }
    }
}
