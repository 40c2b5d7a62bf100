using System;

namespace NntpApp.nntp.update
{
    /// <summary>
    /// Setup flavour of the program. Sent to the update server as its int value, so the order must
    /// stay as it is.
    /// </summary>
    public enum ProgramVariant
    {
        Windows,
        OSX_DMG_Universal,
        OSX_DMG_i386,
        OSX_DMG_PPC,
        OSX_PKG_Universal,
        OSX_PKG_i386,
        OSX_PKG_PPC,
        Linux,
        Linux_DEB,
        Linux_RPM
    }

    /// <summary>
    /// Read from and sent to the update server as its int value.
    /// </summary>
    public enum ReleaseType
    {
        Release = 0,
        Beta = 1
    }

    /// <summary>
    /// Why an update check runs; every mode except Automatic asks the server as if the oldest
    /// version were installed.
    /// </summary>
    public enum UpdateCheckMode
    {
        Automatic = 0,
        UpdateTest,
        UserRequest,
        Forced
    }

    public delegate void UpdateProgressDlg(UpdateVersionInfo info, int percent);
    public delegate void UpdateFinishedDlg(UpdateVersionInfo info);
    public delegate void UpdateErrorDlg(UpdateVersionInfo info, Exception error);
    public delegate void UpdateNotFoundDlg();
}
