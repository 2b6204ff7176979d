/*
 * Starts the application. It sets up WinForms and logging, lets the updater end the run early, and
 * quietly readies the OCR runtime if it is already installed. It then settles on a login token:
 * the stored one is reused only if it was issued during this boot and the server still accepts it;
 * otherwise the login form runs and the new token is saved. Once the agreement dialog is accepted,
 * the main form runs with the token and the user profile. UserProfile holds the display fields
 * read from the user-info response.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FenvaNix;

namespace PelriRix
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Diagnostics.Init("PelriRixHelper");
            Application.SetCompatibleTextRenderingDefault(false);
            // Shows unhandled UI-thread exceptions in a message box instead of letting the default
            // handler deal with them.
            Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
            {
                MessageBox.Show("程序出现异常：" + e.Exception.Message, "梦幻商人全能答题器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // A true result ends Main here, before any OCR, login or agreement step.
            if (UpdateService.TryAutoUpdate("quiz")) return;

            // 运行库已装好就"静默准备"：加载 DLL + 预热线程提前拉起识字引擎。
            if (RuntimeInstaller.IsInstalled)
            {
                // Prepare has to run before WarmupOcr so the engine's libraries resolve from the
                // runtime folder.
                RuntimeInstaller.Prepare();
                WarmupOcr();
            }

            // 只认本次开机签发的凭证，否则清掉重新登录
            string token = AppConfig.TokenForCurrentBoot;
            // Clears a missing or previous-boot token from the file so the login below starts
            // clean.
            if (string.IsNullOrEmpty(token)) AppConfig.ClearToken();
            UserProfile profile = null;
            if (!string.IsNullOrEmpty(token))
            {
                var check = ApiClient.GetUserInfo(token);
                // Any code other than 200 discards the stored token and falls through to the login
                // form.
                if (check.Code == 200)
                {
                    profile = UserProfile.From(check.Data);
                }
                else
                {
                    AppConfig.ClearToken();
                    token = null;
                }
            }
            if (string.IsNullOrEmpty(token))
            {
                using (var login = new LoginForm())
                {
                    // Cancelling the login ends the program without saving anything.
                    if (login.ShowDialog() != DialogResult.OK) return;
                    token = login.Token;
                    profile = login.Profile;
                }
                // Only a freshly entered token is saved, which stamps it with this boot; a reused
                // token keeps its original stamp.
                AppConfig.SaveToken(token);
            }

            using (var agreement = new AgreementForm())
            {
                // The agreement is shown on every start, after login; declining it exits.
                if (agreement.ShowDialog() != DialogResult.OK) return;
            }
            using (var main = new MainForm(token, profile))
            {
                main.ShowDialog();
            }
        }

        // Kept out of Main: Mono's JIT would otherwise load the engine's assembly while compiling
        // Main, before Prepare has pointed it at the runtime directory.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WarmupOcr()
        {
            // 引擎配置放在 Ocr 里，这里只负责触发预热
            Ocr.Warmup();
        }
    }

    /// <summary>已登录用户的展示信息</summary>
    internal sealed class UserProfile
    {
        public long Id;
        public string Nickname = "";
        public string Phone = "";

        /// <summary>
        /// A null response gives Id 0 and empty strings, which the display properties below turn
        /// into placeholders.
        /// </summary>
        public static UserProfile From(Dictionary<string, object> data)
        {
            var p = new UserProfile();
            if (data == null) return p;
            p.Id = JsonUtil.GetLong(data, "id");
            p.Nickname = JsonUtil.GetString(data, "nickname");
            p.Phone = JsonUtil.GetString(data, "phone");
            return p;
        }

        public string IdText
        {
            // Zero or negative IDs show as dashes.
            get { return Id > 0 ? "ID：" + Id : "ID：--"; }
        }

        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Nickname)) return Nickname;
                // Only 11-character numbers are masked, e.g. 12345678901 becomes 123****8901;
                // other lengths fall back to the generic label.
                if (!string.IsNullOrEmpty(Phone) && Phone.Length == 11) return Phone.Substring(0, 3) + "****" + Phone.Substring(7);
                return "已登录用户";
            }
        }
    }
}
