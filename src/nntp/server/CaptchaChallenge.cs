/*
 * Carries a captcha image as PNG bytes along with its challenge hash.
 */
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class CaptchaChallenge
    {
        public byte[] ImageDataPNG;
        public string ChallengeHash;
    }
}
