using System;

namespace NntpApp.nntp.rar {
    /// <summary>
    /// Result codes of the unrar library (ERAR_*).
    /// </summary>
    public enum RarError : uint
    {
        Success = 0,
        EndOfArchive = 10,
        InsufficientMemory = 11,
        BadData = 12,
        BadArchive = 13,
        UnknownFormat = 14,
        OpenError = 15,
        CreateError = 16,
        CloseError = 17,
        ReadError = 18,
        WriteError = 19
    }

    /// <summary>
    /// Archive flags returned on open (ROADF_*).
    /// </summary>
    [Flags]
    public enum ArchiveFlags : uint
    {
        Volume = 0x1,
        FirstVolume = 0x100
    }

    /// <summary>
    /// Entry header flags (RHDF_*): the entry continues from the previous or on the next volume.
    /// </summary>
    [Flags]
    public enum FileFlags : uint
    {
        SplitBefore = 0x1,
        SplitAfter = 0x2
    }

    /// <summary>
    /// Messages of the library callback (UCM_*).
    /// </summary>
    public enum CallbackMessages : uint
    {
        VolumeChange = 0,
        ProcessData = 1,
        NeedPassword = 2
    }

    /// <summary>
    /// Kind of a VolumeChange callback (RAR_VOL_*): ask for a missing volume, or notify of the
    /// next one.
    /// </summary>
    public enum VolumeMessage : uint
    {
        Ask = 0,
        Notify = 1
    }
}
