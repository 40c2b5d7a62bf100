using NntpApp.util;
using NntpApp.nntp.server;

namespace NntpApp.nntp
{
    public static class ZalraDorConfig
    {
        private const string ShowSplashscreen = "ShowSplashscreen";

        /// <summary>
        /// The partner rule is checked first, so a stored true cannot bring the splash back. When
        /// nothing is stored, the setting counts as true.
        /// </summary>
        public static bool GetShowSplashscreen()
        {
            if (IsSplashscreenDisabled())
                return false;
            return AppConfig.Instance.GetBool(ShowSplashscreen, true);
        }

        /// <summary>
        /// True only for a named branding other than "ZalraDor" that has no custom splash screen. A
        /// null Instance or an empty name counts as not disabled.
        /// </summary>
        public static bool IsSplashscreenDisabled()
        {
            if (Partner.Instance != null && Partner.Instance.IsCustomSplashscreen())
                return false; // CustomSplashscreen supersedes partner setting
            var appname = Partner.Instance == null ? null : Partner.Instance.GetAppName();
            if (StringUtil.IsEmpty(appname) || appname == "ZalraDor")
                return false;
            return true;
        }

        public static void SetShowSplashscreen(bool val)
        {
            AppConfig.Instance.SetBool(ShowSplashscreen, val);
        }
    }
}
