/*
 * Requests a trial account from a partner web service. The URL is built from the partner's
 * template plus email, version, a verification hash, an optional captcha and the language. It is
 * sent over HTTP, and the reply is cut down to a plain message for the caller. The class also
 * reads the machine's MAC address once, caches it and logs only a letter-encoded form of it.
 */
using System;
using System.Text;
using System.IO;
using NntpApp.util;
using System.Security.Cryptography;

namespace NntpApp.nntp.server
{
    public static class ServerTrialAccountUtil
    {
        private static Encoding RequestEncoding = Encoding.UTF8;
        private static Encoding ResponseEncoding = Encoding.UTF8;

        /// <summary>
        /// Returns the trimmed reply text; the caller decides whether it means success.
        /// </summary>
        public static string CreateTestAccount(string email, string captchaChallenge, string captchaResponse)
        {
            string url = GetURL(email, captchaChallenge, captchaResponse);
            string result = SendHttpRequest(url);
            return GetErrorMessage(result);
        }

        private static string SendHttpRequest(string url)
        {
            HttpClient client = new HttpClient();
            client.UserAgent = Partner.Instance.GetAppNameLink() + " " + Partner.Instance.GetVersion();
            client.SetEncoding(ResponseEncoding);

            // A leading "!" selects POST: the text after the first "?" becomes the body and the
            // rest the target, so "!a?x=1" posts "x=1" to "a".
            if (url.StartsWith("!"))
            {
                url = url.Substring(1);
                string postData = string.Empty;

                int idx = url.IndexOf('?');
                if (idx != -1)
                {
                    postData = url.Substring(idx + 1);
                    url = url.Substring(0, idx);
                }
                return client.GetStringByPost(url, postData);
            }
            else
            {
                return client.GetString(url);
            }
        }

        /// <summary>
        /// Null or empty replies become an empty string. Text from the first "&lt;/td&gt;" on is
        /// dropped, and "&lt;br&gt;" becomes a newline.
        /// </summary>
        private static string GetErrorMessage(string result)
        {
            if (StringUtil.IsEmpty(result))
                result = string.Empty;
            result = result.Trim();
            int idx = result.IndexOf("</td>");
            if (idx != -1)
                result = result.Substring(0, idx).Trim();
            result = result.Replace("<br>", "\n");
            return result;
        }

        private static string GetURL(string email, string captchaChallenge, string captchaResponse)
        {
            string url = Partner.Instance.GetTestAccountURL();
            
            string partnerID = Settings.PartnerID;
            // Each "#" in the template becomes the encoded partner ID, or nothing when none is
            // set.
            url = url.Replace("#", URLEncoding.Encode(partnerID == null ? string.Empty : partnerID));

            StringBuilder builder = new StringBuilder();
            builder.Append(url);
            builder.Append("&");
                builder.Append("email="); builder.Append(URLEncoding.Encode(email));
                builder.Append("&version="); builder.Append(URLEncoding.Encode(Partner.Instance.GetVersion()));
                // The verify value is the MD5 of the email with a fixed suffix appended, in
                // uppercase hex.
                builder.Append("&verify="); builder.Append(URLEncoding.Encode(GetMD5(email + "VERIFY_SALT_PLACEHOLDER")));

            // Captcha is sent only when both parts are present, joined as challenge_response.
            if (StringUtil.IsNotEmpty(captchaChallenge) && StringUtil.IsNotEmpty(captchaResponse))
            {
                builder.Append("&captcha="); builder.Append(URLEncoding.Encode(captchaChallenge + "_" + captchaResponse));
            }
            builder.Append("&language="); builder.Append(URLEncoding.Encode(Settings.Language));
            return builder.ToString();
        }

        /// <summary>
        /// Each byte becomes two hex digits, high nibble first, giving 32 characters that are then
        /// uppercased.
        /// </summary>
        private static string GetMD5(string str)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] input = Encoding.UTF8.GetBytes(str);
            byte[] hash = md5.ComputeHash(input);

            StringBuilder sb = new StringBuilder();
            foreach (byte x in hash)
            {
                sb.Append(Convert.ToString((x >> 4) & 0xF, 16));
                sb.Append(Convert.ToString((x) & 0xF, 16));
            }

            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// The cached result includes the empty string, so the platform is asked at most once per
        /// process.
        /// </summary>
        private static string macAddress = null;
        public static string GetMacAddress()
        {
            if (macAddress != null)
                return macAddress;

            string mac = string.Empty;
            try
            {
                mac = PlatformSpecific.Instance.GetMacAddress();
            }
            catch { }

            // Errors and null both become an empty string; with developer features on, the address
            // is always blanked.
            if (mac == null)
                mac = string.Empty;

            if (Settings.DeveloperFeaturesEnabled)
                mac = string.Empty;

            AppLog.Log("Account: " + EncodeMac(mac));

            macAddress = mac;
            return mac;
        }

        /// <summary>
        /// Empty input gives "-". Otherwise each character is XORed with a running offset and 42,
        /// and the low then high four bits become letters from 'C' to 'R', two per character. The
        /// offset runs 5, 10, 16, 23 and so on.
        /// </summary>
        private static string EncodeMac(string addr)
        {
            if (StringUtil.IsEmpty(addr))
                return "-";

            StringBuilder builder = new StringBuilder();
            int offset = 1;
            int shaddow = 4;
            foreach (char c in addr)
            {
                offset += shaddow++;
                int code = c ^ offset ^ 42;
                char h = (char)('C' + (code & 0x0F));
                char l = (char)('C' + ((code >> 4) & 0x0F));
                builder.Append(h);
                builder.Append(l);
            }
            return builder.ToString();
        }
    }
}
