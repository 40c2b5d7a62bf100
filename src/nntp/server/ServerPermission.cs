/*
 * Answers which account actions are allowed, computing each answer afresh on every read from
 * AppConfig, AccountManager and Program flags. Every property except TrialExpired requires a
 * configured account. Several also exclude an expired trial, and some exclude trial or extra
 * accounts.
 */
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class ServerPermission
    {
        public static bool ChatWriteAllowed
        {
            get
            {
                return AppConfig.Instance.IsAccountConfigured && !AppConfig.Instance.IsTrialAccount && !AppConfig.Instance.IsTrialExpired();
            }
        }

        public static bool ChatKickvotingAllowed
        {
            get
            {
                // Allowed for users with rename permission or chat admins, not for every
                // configured account.
                return AppConfig.Instance.IsAccountConfigured && (Program.RenameAllowed || Program.IsChatAdmin) && !AppConfig.Instance.IsTrialExpired();
            }
        }

        public static bool FilegroupRenameAllowed
        {
            get
            {
                return AppConfig.Instance.IsAccountConfigured && Program.RenameAllowed && !AppConfig.Instance.IsTrialExpired();
            }
        }

        public static bool CreateCommentAllowed
        {
            get
            {
                return AppConfig.Instance.IsAccountConfigured && !AppConfig.Instance.IsTrialExpired() && !AppConfig.Instance.IsTrialAccount && !AppConfig.Instance.IsExtraAccount();
            }
        }

        public static bool CreateUploadAllowed
        {
            get
            {
                // Only requires a configured account; trial state is not checked.
                return AppConfig.Instance.IsAccountConfigured;
            }
        }

        public static bool CreateNzbAllowed
        {
            get
            {
                return AppConfig.Instance.IsAccountConfigured && !AppConfig.Instance.IsTrialExpired();
            }
        }

        public static bool FlatrateAvailable
        {
            get
            {
                return AppConfig.Instance.IsAccountConfigured && !AppConfig.Instance.IsTrialAccount;
            }
        }

        public static bool TrialExpired
        {
            get
            {
                // Without a configured account this reports not expired, while DownloadAllowed
                // still refuses through its own check.
                if (!AppConfig.Instance.IsAccountConfigured) return false;
                if (AccountManager.Instance.MainAccount.IsAccountDisabled) return true;

                // Reaching the download limit counts as expired only for trial accounts or when
                // flatrate is off. A flatrate user past the limit stays not expired.
                if (AccountManager.Instance.MainAccount.DownloadLimitReached)
                    if (AppConfig.Instance.IsTrialAccount || !AppConfig.Instance.GetFlatrateEnabled()) return true;

                return false;
            }
        }

        public static bool DownloadAllowed
        {
            get
            {
                // Uses this class's TrialExpired, not IsTrialExpired, so a disabled main account
                // blocks downloads.
                return AppConfig.Instance.IsAccountConfigured && !TrialExpired;
            }
        }
    }
}
