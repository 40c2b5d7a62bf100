/*
 * Holds a partner's branding and endpoint settings in protected fields that subclasses can fill,
 * and exposes them through virtual getters. Several getters prefer a value from AppConfig.Instance
 * and use the field only when that value is empty. Other getters fall back to a related field or a
 * fixed default. One Partner is installed process-wide through InitPartner, and
 * PartnerUtil.ReplaceAppName reads it to swap or strip a search token in text. Until InitPartner
 * runs, Instance is null and ReplaceAppName returns its input unchanged.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class Partner
    {
        /// <summary>
        /// Stays null until InitPartner assigns it, so readers such as PartnerUtil.ReplaceAppName
        /// must check for null first.
        /// </summary>
        public static Partner Instance;

        protected string windowTitle;
        protected string icon;
        protected string linkTitle;
        protected string linkURL;
        protected string rewriteDisclaimer;
        protected bool showHybridLogo;
        /// <summary>
        /// Starts as an empty string rather than null, so ReplaceAppName's emptiness check treats
        /// an unconfigured partner as having no name and leaves text untouched.
        /// </summary>
        protected string appName = String.Empty;
        protected string appNameTitle;
        protected string appNameLink = String.Empty;
        protected string testAccountURL;
        protected string createAccountURL;
        protected string createAccountExternalURL;
        protected string fetchSetupCmdsURL;
        protected int controllerPort;
        protected int apiPort;
        protected string version;
        protected string splashScreen;
        protected string accountPrefix;
        protected string aboutLogo;
        
        public Partner()
        {
        }

        public void SetTestAccountURL(string url)
        {
            testAccountURL = url;
        }

        public void SetCreateAccountURL(string url)
        {
            createAccountURL = url;
        }

        public void SetCreateAccountExternalURL(string url)
        {
            createAccountExternalURL = url;
        }

        public string GetFetchSetupCmdsURL(string guid)
        {
            // Replaces every '#' in the template with the guid; for example, template "cmds/#"
            // with guid "abc" gives "cmds/abc". A null or empty template yields null rather than
            // an empty string.
            return String.IsNullOrEmpty(fetchSetupCmdsURL) ? null : fetchSetupCmdsURL.Replace("#", guid);
        }

        public void SetAPIPort(int port)
        {
            apiPort = port;
        }

        public virtual string GetWindowTitle()
        {
            string title = AppConfig.Instance.GetPartnerWindowTitle();
            // A non-empty config title wins; otherwise the field is returned, which may be null.
            return StringUtil.IsNotEmpty(title) ? title : windowTitle;
        }

        public virtual string GetIcon()
        {
            return icon;
        }

        public virtual string GetLinkTitle()
        {
            string title = AppConfig.Instance.GetPartnerLinkTitle();
            if (StringUtil.IsNotEmpty(title))
                return title;

            if (StringUtil.IsNotEmpty(linkTitle))
                return linkTitle;

            // Unlike GetWindowTitle, this never returns null: when both sources are empty, it
            // returns an empty string.
            return String.Empty;
        }

        public virtual string GetLinkURL()
        {
            string url = AppConfig.Instance.GetPartnerLinkURL();
            if (StringUtil.IsNotEmpty(url))
                return url;

            if (StringUtil.IsNotEmpty(linkURL))
                return linkURL;

            return String.Empty;
        }

        public virtual string GetCreateAccountURL()
        {
            return createAccountURL;
        }

        public virtual string GetCreateAccountExternalURL()
        {
            // An empty external URL falls back to the plain create-account URL.
            return StringUtil.IsNotEmpty(createAccountExternalURL) ? createAccountExternalURL : createAccountURL;
        }

        public virtual string GetRewriteDisclaimer()
        {
            // Normalises an empty disclaimer to null, so callers only need a null check.
            return StringUtil.IsNotEmpty(rewriteDisclaimer) ? rewriteDisclaimer : null;
        }

        public virtual bool GetShowHybridLogo()
        {
            return showHybridLogo;
        }

        public virtual string GetAppName()
        {
            return appName;
        }

        public virtual string GetAppNameLink()
        {
            // Only null triggers the fallback. The field's default is an empty string, so this
            // returns "" unless a subclass sets appNameLink to null.
            return (appNameLink == null) ? GetAppName() : appNameLink;
        }

        public virtual string GetAppNameTitle()
        {
            // appNameTitle defaults to null, so by default this returns the app name.
            return (appNameTitle == null) ? GetAppName() : appNameTitle; 
        }

        public virtual string GetTestAccountURL()
        {
            return testAccountURL;
        }

        public virtual int GetControllerPort()
        {
            // Any zero or negative port counts as unset and is replaced by 42399.
            return controllerPort <= 0 ? 42399 : controllerPort;
        }

        public virtual int GetAPIPort()
        {
            return apiPort;
        }

        public virtual string GetVersion()
        {
            return version;
        }

        public virtual string TranslateAppName(string str, bool removeName)
        {
            // The base implementation ignores both arguments and returns str as given; subclasses
            // may override it.
            return str;
        }

        public virtual bool IsCustomSplashscreen()
        {
            // Any non-null value counts as custom, even an empty string.
            return splashScreen != null;
        }

        public virtual string GetCustomSplashscreen()
        {
            return splashScreen;
        }

        public virtual string GetAccountPrefix()
        {
            return accountPrefix;
        }

        public virtual string GetAboutLogo()
        {
            return aboutLogo;
        }

        public static void InitPartner(Partner partner)
        {
            Instance = partner;
        }
    }

    
    public static class PartnerUtil
    {
        public static string ReplaceAppName(string str, bool removeName, string search)
        {
            if (StringUtil.IsEmpty(str) || Partner.Instance == null)
                return str;

            string appName = Partner.Instance.GetAppName();
            if (StringUtil.IsEmpty(appName))
                return str;

            //
            // replace 'XY' in e.g. XY.readme.txt
            //
            int index = 0;
            while (index < str.Length)
            {
                // Each search resumes from index. In replace mode, index has been moved past the
                // inserted name, so a name that contains the token is not matched again. In remove
                // mode, the text has shifted left onto index.
                index = str.IndexOf(search, index);
                if (index == -1)
                    break;

                // don't replace www.XY.com
                if (index - 4 >= 0 && str.Substring(index - 4, 4).ToLower() == "www.")
                {
                    // Moves past the kept occurrence so the loop does not find it again.
                    index += search.Length;
                    continue;
                }

                if (removeName)
                {
                    str = str.Substring(0, index) + str.Substring(index + search.Length);
                    // Tidies the spaces left by the removal. "Get XY now" becomes "Get  now" with
                    // index 4, and since positions 3 and 4 are both spaces, one is dropped, giving
                    // "Get now". "XY Tool" loses its leading space, and "Tool XY" loses its
                    // trailing one.
                    if (index - 1 >= 0 && index < str.Length && str[index - 1] == ' ' && str[index] == ' ')
                        str = str.Substring(0, index) + str.Substring(index + 1);
                    else if (index == 0 && str.Length >= 1 && str[0] == ' ')
                        str = str.Substring(1);
                    else if (index == str.Length && str.Length >= 1 && str[str.Length - 1] == ' ')
                        str = str.Substring(0, str.Length - 1);
                }
                else
                {
                    str = str.Substring(0, index) + appName + str.Substring(index + search.Length);
                    index += appName.Length;
                }
            }
            return str;
        }
    }
}
