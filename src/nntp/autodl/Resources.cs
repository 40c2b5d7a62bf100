/*
 * Holds one shared "Download Wizard" resource table; the private constructor prevents instances.
 */
using NntpApp.util;

namespace NntpApp.nntp.autodl {
    public class Resources {
        public static XResource Instance = new XResource("Download Wizard");
        private Resources() { }
    }
}
