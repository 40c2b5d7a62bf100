using System;
using NntpApp.util;
using NntpApp.nntp.audio;
using NntpApp.nntp.rar.cmdline;

namespace NntpApp.nntp.rar {
    public static class RarExtracter {

        /// <summary>
        /// Lists the archive with the unrar command line and tells whether any entry is a file
        /// the player can play. An archive that cannot be listed (missing volume, encrypted,
        /// no unrar) counts as holding none.
        /// </summary>
        public static bool ContainsPlayableFiles(string rarFile)
        {
            try
            {
                UnRarListFiles list = new UnRarListFiles();
                list.RarFile = rarFile;
                foreach (UnRarEntry entry in list.Run())
                    if (Player.CanPlayFile(entry.Filename))
                        return true;
            }
            catch (Exception e)
            {
                AppLog.Log("List rar " + rarFile, e);
            }
            return false;
        }
    }
}
