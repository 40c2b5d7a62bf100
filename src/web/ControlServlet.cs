/*
 * Serves control URLs of the form /ctl/<magic>/<command>. The magic is a 16-letter random code
 * kept in the app config under WebCtlMagic and created on first use. The only command acted on is
 * "exit", which shuts the program down; any other path returns without writing anything.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using NntpApp.nntp;
using NntpApp.util;
using NntpApp.util.httpd;

namespace NntpApp.web
{
    public class ControlServlet : HttpServlet
    {
        public const string Prefix = "/ctl/";

        private RandomNumberGenerator rnd = RandomNumberGenerator.Create();

        /// <summary>
        /// Returns the stored code, or creates and saves one on first call. The lock keeps two
        /// concurrent first calls from each creating and storing a different code.
        /// </summary>
        public string GetMagicCode()
        {
            lock (this)
            {
                string magic = AppConfig.Instance.GetString("WebCtlMagic");
                if (StringUtil.IsEmpty(magic))
                {
                    StringBuilder buf = new StringBuilder();
                    byte[] data = new byte[1];
                    for (int count = 0; count < 16; count++)
                    {
                        // Bytes of 234 or above are drawn again, because 234 is 9 × 26. The kept
                        // values 0..233 then map evenly onto the 26 letters 'a'..'z'.
                        do rnd.GetBytes(data); while (data[0] >= 234);
                        buf.Append((char)('a' + data[0] % 26));
                    }
                    magic = buf.ToString();
                    AppConfig.Instance.Set("WebCtlMagic", magic);
                }
                return magic;
            }
        }

        public override void Run(HttpRequest req, HttpResponse res)
        {
            string path = req.Path;

            // Each check below strips its part of the path. Any mismatch returns without output,
            // so "/ctl/<magic>/exit" is the only shape that triggers an action.
            if (!path.StartsWith(Prefix)) return;
            path = path.Substring(Prefix.Length);

            string magic = GetMagicCode();

            if (!path.StartsWith(magic)) return;
            path = path.Substring(magic.Length);

            if (!path.StartsWith("/")) return;
            string cmd = path.Substring(1);

            if (cmd == "exit") DoExit();
        }

        private void DoExit()
        {
            Program.DoExit();
        }
    }
}
