using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenvaNix;
using Xunit;

namespace PelriRix.Tests
{
    [Collection("app")]
    public sealed class LoginTests
    {
        private readonly AppFixture _app;

        public LoginTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void QrLoginEndsInTheConfirmedProfile()
        {
            // Confirm waits for a code newer than this one, so it confirms the code the new
            // LoginForm requests rather than an older one.
            string before = _app.Server.LastUuid;
            using (var login = new LoginForm())
            {
                Task.Run(() => _app.Confirm(before, "小石", "13800138000"));
                // If login never completes, the timer closes the dialog after 20 s, so the test
                // fails on its result instead of hanging.
                var giveUp = new Timer { Interval = 20000 };
                giveUp.Tick += delegate { login.Close(); };
                giveUp.Start();
                Assert.Equal(DialogResult.OK, login.ShowDialog());
                giveUp.Stop();
                Assert.Equal(32, login.Token.Length);
                Assert.Equal("小石", login.Profile.DisplayName);
                Assert.True(login.Profile.Id > 0);
                Assert.Equal(200, ApiClient.GetUserInfo(login.Token).Code);
            }
        }

        [Fact]
        public void SavedTokenCountsForThisBootOnly()
        {
            AppConfig.SaveToken("token-of-this-boot");
            Assert.Equal("token-of-this-boot", AppConfig.TokenForCurrentBoot);
            AppConfig.ClearToken();
            Assert.Equal("", AppConfig.TokenForCurrentBoot);
        }

        [Fact]
        public void AgreementIsRenderedAndItsButtonsAnswer()
        {
            using (var agreement = new AgreementForm())
            {
                string text = agreement.Controls.OfType<RichTextBox>().Single().Text;
                Assert.StartsWith("青石工坊全能答题器 用户协议\n", text);
                Assert.Contains("截图范围：\u3000仅限您选择的游戏窗口", text);
                Assert.DoesNotContain("**", text);
                Assert.DoesNotContain("| ---", text);
                agreement.Show();
                agreement.Controls.OfType<Button>().Single(b => b.Text == "不同意，退出软件").PerformClick();
                Assert.Equal(DialogResult.Cancel, agreement.DialogResult);
            }
        }

        [Fact]
        public void OnlyTheNewestTokenOfAUserIsValid()
        {
            string first = _app.Login("13900000001");
            Assert.Equal(200, ApiClient.GetUserInfo(first).Code);
            // A second login for the same phone replaces the user's token, so the first one must
            // now be refused with a message.
            string second = _app.Login("13900000001");
            var stale = ApiClient.GetUserInfo(first);
            Assert.NotEqual(200, stale.Code);
            Assert.False(string.IsNullOrEmpty(stale.Msg));
            Assert.Equal("13900000001", UserProfile.From(ApiClient.GetUserInfo(second).Data).Phone);
            Assert.NotEqual(200, ApiClient.GetUserInfo("unknown-token").Code);
        }

        [Fact]
        public void FeedbackGoesOutWithTheRecentLogLines()
        {
            string token = _app.Login("13900000002");
            // Written just before sending, so finding it in the feedback file shows that recent
            // log lines go out with the content.
            Diagnostics.Write("反馈前的最后一条日志");
            AppFixture.Ui(async () =>
            {
                var form = new FeedbackForm("答题器", "1.0.0", content => ApiClient.SendFeedback(token, content));
                form.Show();
                form.Controls.OfType<TextBox>().Single().Text = "答案显示不全";
                // Closes the "问题反馈" box that the test expects after sending; a modal box left open
                // would block the loop below.
                AppFixture.CloseWhenShown("问题反馈");
                form.Controls.OfType<Button>().Single(b => b.Text == "发送反馈").PerformClick();
                while (!form.IsDisposed) await Task.Delay(50);
                return 0;
            });
            string sent = File.ReadAllText(Path.Combine(_app.Root, "feedback.log"));
            Assert.Contains("答案显示不全", sent);
            Assert.Contains("反馈前的最后一条日志", sent);
            // SendFeedback returns text when sending fails; a token the server does not know must
            // not pass as success.
            Assert.NotNull(ApiClient.SendFeedback("unknown-token", "x"));
        }

        [Fact]
        public void ServerDownGivesAMessageNotAnException()
        {
            _app.Server.Stop();
            try
            {
                var r = ApiClient.CreateQrCode();
                Assert.False(r.Ok);
                Assert.Contains("网络", r.Msg);
                Assert.Contains("网络", ApiClient.SendFeedback("any", "x"));
            }
            finally
            {
                // The new server starts with no codes, users or requests, so tokens and LastUuid
                // from before the stop no longer count.
                _app.StartServer();
            }
        }
    }
}
