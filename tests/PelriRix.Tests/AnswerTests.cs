/*
 * Checks the answer path: a plain WinForms window stands in for the game, AppConfig holds the
 * chosen window's title and process id, and MainForm.Answer is expected to read that window's
 * question and return either the bank's answer or a message saying what went wrong. Other tests
 * call Ocr.Recognize and QuizBank.Find directly. The class joins the "app" collection, so it
 * shares the fixture's folders and recognition runtime. AppConfig and Ocr's non-public static
 * flags are process-wide, so each test sets the values it needs, and the Ocr flags are put back in
 * finally.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PelriRix.Tests
{
    [Collection("app")]
    public sealed class AnswerTests
    {
        private const string GameTitle = "梦幻答题测试窗口";

        public AnswerTests(AppFixture app)
        {
        }

        // A stand-in game window that shows one question.
        private static Form ShowQuestion(string question)
        {
            // The window sits at a fixed spot on screen with a white background, so the question
            // drawn in black is the only content.
            var game = new Form { Text = GameTitle, BackColor = Color.White, StartPosition = FormStartPosition.Manual, Location = new Point(40, 40), ClientSize = new Size(760, 120) };
            game.Controls.Add(new Label { Text = question, ForeColor = Color.Black, Font = new Font("Noto Sans CJK SC", 24f), AutoSize = true, Location = new Point(20, 36) });
            game.Show();
            // Pumps the message queue so the window and label are painted before anything looks at
            // them.
            Application.DoEvents();
            return game;
        }

        /// <summary>
        /// Builds MainForm with a throwaway token and runs its Answer through AppFixture.Ui, which
        /// pumps WinForms messages on this thread until the task completes. With a profile it also
        /// checks the header ("DisplayName  ·  IdText") and that the combo box already shows the
        /// title set in AppConfig.
        /// </summary>
        private static string Answer(UserProfile profile = null)
        {
            using (var main = new MainForm("token", profile ?? new UserProfile()))
            {
                if (profile != null)
                {
                    // The header and the kept choice, as the window opens.
                    Assert.Contains(main.Controls.OfType<Label>(), l => l.Text == profile.DisplayName + "  ·  " + profile.IdText);
                    Assert.Equal(GameTitle, main.Controls.OfType<ComboBox>().Single().Text);
                }
                return AppFixture.Ui(() => main.Answer());
            }
        }

        [Fact]
        public void AnswerShowsTheBankAnswerForTheChosenWindow()
        {
            using (ShowQuestion("红楼梦的作者是谁？"))
            {
                // Single throws unless exactly one listed window has the test title.
                var chosen = GameWindow.List().Single(w => w.Title == GameTitle);
                AppConfig.WindowTitle = chosen.Title;
                AppConfig.WindowPid = chosen.Pid;
                Assert.Equal("曹雪芹", Answer(new UserProfile { Id = 7, Nickname = "小石" }));
            }
        }

        [Fact]
        public void AnswerBranchesSayWhatWentWrong()
        {
            AppConfig.WindowTitle = "已经关闭的窗口";
            // No open window has this title, so the test expects the "chosen game window not
            // found" message.
            Assert.Equal("找不到已选的游戏窗口", Answer());

            using (ShowQuestion("今天晚上吃什么好呢朋友们"))
            {
                // The game restarted: another process, the same title.
                AppConfig.WindowTitle = GameTitle;
                // A process id that matches no window: the test still expects the title to lead to
                // the window and its question, which is not in the bank.
                AppConfig.WindowPid = 424242;
                Assert.Equal("题库中没有找到答案", Answer());

                // Forces Ocr into its failed state through its non-public static fields; finally
                // restores failed=false and ready=true so later tests find a working engine.
                FieldInfo failed = typeof(Ocr).GetField("_failed", BindingFlags.NonPublic | BindingFlags.Static);
                FieldInfo ready = typeof(Ocr).GetField("_ready", BindingFlags.NonPublic | BindingFlags.Static);
                failed.SetValue(null, true);
                ready.SetValue(null, false);
                try
                {
                    Assert.Equal("识字引擎启动失败", Answer());
                }
                finally
                {
                    failed.SetValue(null, false);
                    ready.SetValue(null, true);
                }
            }
        }

        [Fact]
        public void QuestionDrawnInABitmapIsReadAndAnswered()
        {
            using (var bitmap = new Bitmap(700, 100))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var font = new Font("Noto Sans CJK SC", 26f))
            {
                g.Clear(Color.White);
                g.DrawString("世界上最高的山峰是哪座？", font, Brushes.Black, 20, 20);
                OcrText text = Ocr.Recognize(bitmap);
                // A score above 0.5 means the recognizer is confident in what it read.
                Assert.True(text.Score > 0.5);
                Assert.Equal("珠穆朗玛峰", QuizBank.Find(text.Text));
            }
        }

        /// <summary>
        /// The test expects the exact lookup to pick the longest key found in the question and to
        /// give null where keys conflict or the text is only a fragment.
        /// </summary>
        [Fact]
        public void ExactLookUpTakesTheLongestKeyAndNeverAConflict()
        {
            Assert.Equal(30, QuizBank.Count);
            Assert.Equal("两次", QuizBank.Find("活动：门派闯关活动每天可以参加几次领取双倍奖励？"));
            Assert.Null(QuizBank.Find("帮派竞赛的报名时间在每周几？"));
            Assert.Null(QuizBank.Find("一年有多少"));
        }

        [Fact]
        public void FuzzyLookUpTakesACloseLineButNotANearTie()
        {
            // The question is preceded by a numbering line and contains a misread character, yet
            // the test expects the fuzzy match to land on the right line.
            Assert.Equal("孙悟空", QuizBank.Find("第3题\n西游记中唐僧的大徒弟是堆?"));
            // Differs from a bank question by only the disciple's rank, so the near tie is
            // expected to give null.
            Assert.Null(QuizBank.Find("西游记中唐僧的三徒弟是谁？"));
        }
    }
}
