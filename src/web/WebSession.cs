/*
 * Issues and checks the "zalrador" session cookie for the web interface. The session ID is a
 * SHA-256 hash of the login, the password and a random salt created once per process, encoded as
 * letters. It is computed lazily under a lock and recomputed whenever AccountChanged fires, so old
 * cookies stop matching after an account change or a restart. CheckLogin accepts a request that
 * carries the current cookie. It also accepts a request from loopback or from the machine's own
 * address when an account is configured, and then sets the cookie on the response.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using NntpApp.nntp;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
    // ------------------------------------------------------------------
    // WebSession
    // ------------------------------------------------------------------
    public class WebSession
    {
        // Instance data
        private static object syncInitSessionID = new object();
        /// <summary>
        /// Holds the cached session ID. null means it has not been computed yet.
        /// </summary>
        private static string sessionID = null;
        /// <summary>
        /// Ensures the AccountChanged handler is subscribed only once.
        /// </summary>
        private static bool initEventHandler = false;
        /// <summary>
        /// Static initialisers run in textual order, so the salt exists before any session ID is
        /// calculated.
        /// </summary>
        private static readonly string sessionSalt = CreateSessionSalt();

        // ------------------------------------------------------------
        // createSessionSalt
        // ------------------------------------------------------------
        private static string CreateSessionSalt()
        {
            // 32 bytes from the cryptographic RNG, Base64-encoded into the hashed string.
            byte[] salt = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(salt);
            }
            return Convert.ToBase64String(salt);
        }

        // ------------------------------------------------------------
        // WebSession
        // ------------------------------------------------------------
        public WebSession()
        {
        }

        // ------------------------------------------------------------
        // getSessionID
        // ------------------------------------------------------------
        public static string GetSessionID()
        {
            // Unlocked fast path. InitSessionID checks sessionID again under the lock, so two
            // racing callers compute it only once.
            if (sessionID == null) {
                InitSessionID();
            }
            return sessionID;
        }

        // ------------------------------------------------------------
        // initSessionID
        // ------------------------------------------------------------
        private static void InitSessionID()
        {
            lock (syncInitSessionID) {
                // Already done?
                if (sessionID != null) {
                    return;
                }

                // Listener
                if (!initEventHandler) {
                    // The handler is subscribed on first initialisation rather than in a static
                    // constructor.
                    AppEvents.AccountChanged += AppEvents_AccountChanged;
                    initEventHandler = true;
                }

                // Init
                sessionID = CalcSessionID(AppConfig.Instance.GetLogin(), PlatformSpecific.Instance.GetPassword());
            }
        }

        // ------------------------------------------------------------
        // calcSessionID
        // ------------------------------------------------------------
        public static string CalcSessionID(string username, string password)
        {
            // The ID depends on the login, password, a random per-process salt and a fixed suffix,
            // so it stays the same until the account changes or the process restarts.
            string str = String.Format("{0}/{1}/{2}/zalrador", username, password, sessionSalt);
            // SHA-256 of the UTF-8 string gives 32 bytes.
            byte[] arr = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(str));
            StringBuilder builder = new StringBuilder(64);
            foreach (byte b in arr) {
                char ch = (char) b;
                // Each byte becomes two letters from 'a' to 'p', high nibble first. For example,
                // 0x3C gives "dm". The result is always 64 characters.
                builder.Append((char) ('a' + ((ch >> 4) & 0x0F)));
                builder.Append((char) ('a' + ((ch >> 0) & 0x0F)));
            }
            // Any call, whatever the credentials, also replaces the cached ID used for cookies.
            sessionID = builder.ToString();
            return builder.ToString();
        }

        // ------------------------------------------------------------
        // checkLogin
        // ------------------------------------------------------------
        public static bool CheckLogin(HttpRequest req, HttpResponse res)
        {
            // Check session cookie
            if (ContainsValidSessionCookie(req)) {
                // A valid cookie is accepted from any address.
                return true;
            }

            // Local access: Allow
            if (IsLocalRequest(req) && AppConfig.Instance.IsAccountConfigured) {
                // A local request is accepted only once an account exists. The cookie is set so
                // later requests pass by cookie.
                SetSessionCookie(res);
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------
        // isLocalRequest
        // ------------------------------------------------------------
        private static bool IsLocalRequest(HttpRequest req)
        {
            // Treated as local when the remote address is loopback or matches the address reported
            // by NetworkUtil.
            return (IsIPAddress(req, "127.0.0.1") || IsIPAddress(req, NetworkUtil.GetIPAddress()));
        }

        // ------------------------------------------------------------
        // isIPAddress
        // ------------------------------------------------------------
        private static bool IsIPAddress(HttpRequest req, string checkAddress)
        {
            if (StringUtil.IsNotEmpty(req.RemoteAddress) && StringUtil.IsNotEmpty(checkAddress)) {
                return (req.RemoteAddress == checkAddress || req.RemoteAddress.StartsWith(checkAddress + ":"));
            }
            return false;
        }

        // ------------------------------------------------------------
        // containsValidSessionCookie
        // ------------------------------------------------------------
        public static bool ContainsValidSessionCookie(HttpRequest req)
        {
            // Without a configured account, no cookie is accepted at all.
            if (!AppConfig.Instance.IsAccountConfigured) {
                return false;
            }

            // Check Cookie
            String zalradorCookie = "zalrador=" + GetSessionID();
            foreach (String cookie in req.Header.GetAll("cookie")) {
                // The test is a substring match on each cookie header, so "zalrador=<id>" may
                // appear anywhere among the other cookies.
                if (cookie.Contains(zalradorCookie)) {
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------
        // setSessionCookie
        // ------------------------------------------------------------
        public static void SetSessionCookie(HttpResponse res)
        {
            // path=/ sends the cookie for every page. Without Expires or Max-Age, browsers drop it
            // when they close.
            res.Header.Set("Set-Cookie", "zalrador=" + GetSessionID() + "; path=/");
        }

        // ------------------------------------------------------------
        // AppEvents_AccountChanged
        // ------------------------------------------------------------
        private static void AppEvents_AccountChanged() {
            lock (syncInitSessionID) {
                // The lock is re-entrant, so the nested lock in InitSessionID does not block. The
                // new ID uses the changed credentials.
                sessionID = null;
                InitSessionID(); // force recalc session-id
            }
        }
    }
}
