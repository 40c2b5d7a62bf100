/*
 * Shows the login form and checks submitted credentials. A successful check sets a session cookie
 * and redirects to the requested local page. When no account is configured yet, the first
 * submitted credentials are tested against the server and kept only if that test succeeds.
 */
using System;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.util;

namespace NntpApp.web
{
    public class ViewLogin : WebPage
    {
        public ViewLogin()
        {
        }

        public override void Print(WebContext ctx)
        {
            Title = "Login";

            InitContentBox(ctx);

            // A successful login throws a WebRedirect, so the form below is built only when there
            // was no attempt or the attempt failed.
            DoLogin(ctx);

            ctx.Set("r", ctx.GetParam("r"));
            Template template = ctx.GetTemplate("login");
            Add(template.Get("Main"));

            base.Print(ctx);
        }

        private void DoLogin(WebContext ctx)
        {
            string login = ctx.GetParam("username");
            string password = ctx.GetParam("password");
            if (StringUtil.IsEmpty(login) || StringUtil.IsEmpty(password)) return;

            if (!AppConfig.Instance.IsAccountConfigured) TryInitAccount(login, password);

            // The username is compared trimmed and case-insensitively, and the password trimmed
            // but case-sensitive. For example, " Alice " matches "alice".
            if (AppConfig.Instance.IsAccountConfigured
                && NormalizeUsername(login) == NormalizeUsername(AppConfig.Instance.GetLogin())
                && NormalizePassword(password) == NormalizePassword(PlatformSpecific.Instance.GetPassword()))
            {
                WebSession.SetSessionCookie(ctx.Response);
                RedirectNext(ctx);
                return;
            }

            ctx.Set("info", ctx.GetTemplate("login").Get("Failed"));
        }

        /// <summary>
        /// Stores the trimmed credentials and runs an RPC test. When the test fails or throws, the
        /// previous login and password are restored, with null replaced by empty. The config is
        /// saved in every case, and an exception is rethrown after logging.
        /// </summary>
        private void TryInitAccount(string login, string password)
        {
            string oldLogin = AppConfig.Instance.GetLogin();
            string oldPassword = PlatformSpecific.Instance.GetPassword();
            bool success = false;
            try
            {
                AppConfig.Instance.SetLogin(login.Trim(), password.Trim());
                try
                {
                    using (RpcClient client = new RpcClient())
                    {
                        success = (client.Test() == RpcClient.TestResultEnum.Success);
                    }
                }
                catch (Exception error)
                {
                    AppLog.Log(error);
                    success = false;
                    throw;
                }
            }
            finally
            {
                if (!success) AppConfig.Instance.SetLogin(oldLogin ?? string.Empty, oldPassword ?? string.Empty);
                AppConfig.Instance.Save();
            }
        }

        private void RedirectNext(WebContext ctx)
        {
            string next = ctx.GetParam("r");
            // Falls back to "/" when r is empty, is not a local path, or points back to /login.
            // "/" is then sent on to /newsgroups.
            if (StringUtil.IsEmpty(next) || !IsLocalPath(next) || next.StartsWith("/login")) next = "/";
            if (next == "/") next = "/newsgroups";
            throw new WebRedirect(next);
        }

        private static bool IsLocalPath(string path)
        {
            // Accepts only paths that start with a single "/". It rejects "//x" and "/\x", which
            // would name another host, and any path containing control characters.
            if (path == null || !path.StartsWith("/") || path.StartsWith("//") || path.StartsWith("/\\")) return false;
            foreach (char c in path) if (char.IsControl(c)) return false;
            return true;
        }

        private string NormalizeUsername(string str) { return (str == null) ? string.Empty : str.Trim().ToLower(); }
        private string NormalizePassword(string str) { return (str == null) ? string.Empty : str.Trim(); }
    }
}
