/*
 * Chooses and configures the application's branding from a one-letter partner type and a partner
 * ID, then stores the result in the shared Partner.Instance. InitPartner tries IsSeltaRelPartnerID
 * first, then the empty-ID rule, then the per-type rules, and for some types it then sets URL
 * templates in which '#' stands for the partner ID. Each nested subclass calls the base
 * constructor first and overwrites only the fields that differ, so version, accountPrefix and
 * apiPort are shared by all brandings.
 */
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.nntp
{
    public class ZalraDorPartner : Partner
    {
        /// <summary>
        /// These are the type codes that InitPartner accepts. 't' always selects SeltaRelPartner,
        /// and 'x' and 'g' select it only when the ID is not empty.
        /// </summary>
        public const char PartnerTypeZalraDor = 'u';
        public const char PartnerTypeSeltaRel = 't';
        public const char PartnerTypeElreren = 'a';
        public const char PartnerTypeVeltezo = 'w';
        public const char PartnerTypeVeltezoSeltaRel = 'x';
        public const char PartnerTypeMeltaLin = 'f';
        public const char PartnerTypeMeltaLinSeltaRel = 'g';

        private ZalraDorPartner()
        {
            windowTitle = "ZalraDor v{0} by Weltetec";
            icon = "zalrador.ico";
            linkTitle = null;
            linkURL = null;
            rewriteDisclaimer = null;
            showHybridLogo = true;
            appName = "ZalraDor";
            appNameLink = "ZalraDor";
            controllerPort = 42399;
            version = "5.62";
            accountPrefix = "avi";
            apiPort = 42444;
        }

        /// <summary>
        /// With no partner ID, the link has no TD. With a custom URL, each '#' becomes the ID. For
        /// example, for ID 406789 with LanguageID 0, the Veltezo URL becomes
        /// "...ATP=406789&amp;RST=UNXDE&amp;bClient=1&amp;dl=am&amp;sLangToken=DE".
        /// </summary>
        public override string GetCreateAccountURL()
        {
            if (StringUtil.IsEmpty(Settings.PartnerID))
                return "http://" + ZalradorDomain.GetDomainByLanguage() + "/index.cfm?bClient=1&dl=am";
            // The language token comes from ZalradorDomain, so under LanguageID 3 the appended
            // suffix is &sLangToken=ES.
            if (StringUtil.IsNotEmpty(createAccountURL))
                return createAccountURL.Replace("#", Settings.PartnerID) + "&" + ZalradorDomain.GetLangToken();
            return "http://" + ZalradorDomain.GetDomainByLanguage() + "/index.cfm?bClient=1&dl=am&TD=" + Settings.PartnerID;
        }

        public override string GetCreateAccountExternalURL()
        {
            if (StringUtil.IsNotEmpty(createAccountExternalURL))
                return createAccountExternalURL;

            // Removing bClient=1 leaves its separator behind, so the empty-ID URL becomes
            // .../index.cfm?&dl=am. A preset createAccountExternalURL skips this step and is
            // returned as it is.
            return GetCreateAccountURL().Replace("bClient=1", string.Empty);
        }

        public override string GetTestAccountURL()
        {
            // The built-in template keeps its leading '!' and its '#' placeholder, because no ID
            // is substituted in this method.
            if (testAccountURL == null)
                return "!http://www.zalrador.example/zalradorde/ClientServiceApp/createTrialAccount.cfm?pp_id=#";
            return testAccountURL;
        }

        public override string TranslateAppName(string str, bool removeName)
        {
            return PartnerUtil.ReplaceAppName(str, removeName, "ZalraDor");
        }

        private static bool IsSeltaRelPartnerID(char partnerType, string partnerID)
        {
            // Type 't' counts as SeltaRel for any ID, even an empty one, so 't' never reaches the
            // empty-ID rule in InitPartner.
            if (partnerType == PartnerTypeSeltaRel)
                return true;
            if (partnerType != PartnerTypeZalraDor && partnerType != PartnerTypeElreren)
                return false;

            // For 'u' and 'a', only these seven exact IDs match. C# string == is an ordinal
            // comparison, so an ID with extra spaces fails.
            return partnerID == "394058" || partnerID == "399531" || partnerID == "399570" || partnerID == "400020" || partnerID == "400591" || partnerID == "400753" || partnerID == "400724";
        }

        /// <summary>
        /// The order is significant. The SeltaRel check runs first, so listed IDs win over both the
        /// empty-ID rule and the 'u'/'a' special IDs. An empty ID yields plain branding with no
        /// partner URLs, even for types 'w', 'x', 'f' and 'g'.
        /// </summary>
        public static void InitPartner(char partnerType, string partnerID)
        {
            if (IsSeltaRelPartnerID(partnerType, partnerID))
            {
                Instance = new SeltaRelPartner();
                return;
            }

            if (StringUtil.IsEmpty(partnerID))
            {
                Instance = new ZalraDorPartner();
                return;
            }

            // A 'u' ID that matches neither special ID falls through every later test to the plain
            // default at the end, while an 'a' ID reaches its own block further down.
            if (partnerType == PartnerTypeZalraDor || partnerType == PartnerTypeElreren)
            {
                if (partnerID == "376662")
                {
                    Instance = new LanraroLoadPartner();
                    return;
                }

                if (partnerID == "388342")
                {
                    Instance = new ObrorixPartner();
                    return;
                }
            }

            // ID 406789 gets Lorvevel branding, and every other ID gets the default. Both use the
            // same Veltezo links.
            if (partnerType == PartnerTypeVeltezo)
            {
                if (partnerID == "406789")
                    Instance = new LorvevelPartner();
                else
                    Instance = new ZalraDorPartner();
                // These templates are set after construction. GetCreateAccountURL later replaces
                // each '#' in the create template with Settings.PartnerID and appends the language
                // token.
                Instance.SetTestAccountURL("http://www.veltezo.example/AF_TP/Rel/index.cfm?DL=CreateFree&ATP=#&Rst=UNXDE");
                Instance.SetCreateAccountURL("http://www.veltezo.example/AF_TP/rel/index.cfm?ATP=#&RST=UNXDE&bClient=1&dl=am");
                return;
            }
            // Type 'x' uses SeltaRelPartner branding and the same templates as 'w', plus an
            // iSrc=22 parameter.
            if (partnerType == PartnerTypeVeltezoSeltaRel)
            {
                Instance = new SeltaRelPartner();
                Instance.SetTestAccountURL("http://www.veltezo.example/AF_TP/Rel/index.cfm?DL=CreateFree&ATP=#&Rst=UNXDE&iSrc=22");
                Instance.SetCreateAccountURL("http://www.veltezo.example/AF_TP/rel/index.cfm?ATP=#&RST=UNXDE&bClient=1&iSrc=22&dl=am");
                return;
            }
            // Type 'f' keeps the default branding. Its test template uses TAD=# and Rst=UNXCOM,
            // while its create template uses ATP=# and RST=UNXDE.
            if (partnerType == PartnerTypeMeltaLin)
            {
                Instance = new ZalraDorPartner();
                Instance.SetTestAccountURL("http://www.meltalin.example/AF_TA/Rel/index.cfm?DL=CreateFree&TAD=#&Rst=UNXCOM");
                Instance.SetCreateAccountURL("http://www.meltalin.example/AF_TA/rel/index.cfm?ATP=#&RST=UNXDE&bClient=1&dl=am");
                return;
            }
            // Type 'g' relates to 'f' as 'x' relates to 'w': it uses SeltaRelPartner branding and
            // the same templates with iSrc=22 added.
            if (partnerType == PartnerTypeMeltaLinSeltaRel)
            {
                Instance = new SeltaRelPartner();
                Instance.SetTestAccountURL("http://www.meltalin.example/AF_TA/Rel/index.cfm?DL=CreateFree&TAD=#&Rst=UNXCOM&iSrc=22");
                Instance.SetCreateAccountURL("http://www.meltalin.example/AF_TA/rel/index.cfm?ATP=#&RST=UNXDE&bClient=1&iSrc=22&dl=am");
                return;
            }
            // This is reached only by 'a' IDs that are neither listed SeltaRel IDs nor the two
            // special IDs. The host in the create template is computed once, here, not at each
            // GetCreateAccountURL call.
            if (partnerType == PartnerTypeElreren)
            {
                Instance = new ZalraDorPartner();
                Instance.SetTestAccountURL("http://www.zalrador.example/index.cfm?DL=CreateFree&TD=#");
                Instance.SetCreateAccountURL("http://" + ZalradorDomain.GetDomainByLanguage() + "/index.cfm?TD=#&bClient=1&dl=am");
                return;
            }
            // Any other type code, and type 'u' with an unmatched ID, ends here, and this method
            // sets no URL templates for it.
            Instance = new ZalraDorPartner();
        }

        /// <summary>
        /// Turns off the hybrid logo and presets testAccountURL, which GetTestAccountURL then
        /// returns instead of the built-in template. For 'x' and 'g', InitPartner calls
        /// SetTestAccountURL after this constructor runs.
        /// </summary>
        private class SeltaRelPartner : ZalraDorPartner
        {
            public SeltaRelPartner() : base()
            {
                windowTitle = "NewsRelay";
                icon = "seltarel.ico";
                linkTitle = null;
                linkURL = "http://www.newsrelay.example/";
                rewriteDisclaimer = "NewsRelay";
                showHybridLogo = false;
                appName = "NewsRelay";
                appNameLink = "NewsRelay";
                // Controller ports per branding: default 42399, LanraroLoad 42400, Obrorix and
                // Lorvevel 42401, SeltaRel 42402.
                controllerPort = 42402;
                testAccountURL = "!http://www.zalrador.example/zalradorde/ClientServiceApp/createAccount22.cfm?pp_id=#";
            }
        }

        /// <summary>
        /// Chosen only for type 'u' or 'a' with ID 376662. Like ObrorixPartner, it changes display
        /// fields and controllerPort but no URLs.
        /// </summary>
        private class LanraroLoadPartner : ZalraDorPartner
        {
            public LanraroLoadPartner() : base()
            {
                windowTitle = "lanraro:load v{0} - powered by ZalraDor";
                icon = "lanraro.ico";
                linkTitle = "lanraro:load";
                linkURL = "http://go.lanraro.example/load/load";
                rewriteDisclaimer = null;
                showHybridLogo = true;
                appName = "lanraro:load";
                appNameLink = "lanraro load";
                controllerPort = 42400;
            }
        }

        private class ObrorixPartner : ZalraDorPartner
        {
            public ObrorixPartner() : base()
            {
                windowTitle = "ObroRix Pro";
                icon = "bit.ico";
                linkTitle = "ObroRix Pro";
                linkURL = "http://www.obrorix.example/obrorixpro.php";
                rewriteDisclaimer = null;
                showHybridLogo = true;
                appName = "GarraRen Pro";
                appNameLink = "GarraRen Pro";
                controllerPort = 42401;
            }
        }
        private class LorvevelPartner : ZalraDorPartner
        {
            public LorvevelPartner()
                : base()
            {
                windowTitle = "Lorvevel v{0}";
                icon = "lorvevel.ico";
                linkTitle = "Lorvevel";
                linkURL = "http://www.lorvevel.example/downloads/";
                rewriteDisclaimer = null;
                showHybridLogo = true;
                appName = "Lorvevel";
                appNameLink = "Lorvevel";
                // Lorvevel is the only branding here that sets splashScreen.
                splashScreen = "lorvevel_splash.png";
                controllerPort = 42401;
            }
        }
    }
}
