/*
 * Lets the user pick a visible window from another process and remembers it in AppConfig by title
 * and process id. On the main button it finds that window again, copies its area of the screen,
 * and runs Ocr on the picture on a worker thread. The recognised text is looked up in QuizBank,
 * and the card shows the answer and the text read, with engine and question-bank status beneath
 * it. GameWindow supplies the window list, the lookup and the capture through user32. Side buttons
 * send feedback with the login token, check for updates, and copy diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenvaNix;

namespace PelriRix
{
    // 主窗口：选游戏窗口，截图识字，查题库出答案
    internal sealed class MainForm : GoldForm
    {
        private const string AppName = "青石工坊全能答题器";
        /// <summary>
        /// Used only by OpenFeedback, which sends feedback with it.
        /// </summary>
        private readonly string _token;
        private readonly ComboBox _windows;
        private readonly Button _answerButton;
        private readonly Label _answer;
        private readonly Label _read;
        private readonly Label _status;

        public MainForm(string token, UserProfile profile)
        {
            _token = token;
            // A null profile falls back to an empty UserProfile, so the header still has name and
            // id fields to read.
            profile = profile ?? new UserProfile();
            Text = AppName;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            var icon = Theme.LoadEmbeddedIcon("PelriRix.app.ico");
            if (icon != null) Icon = icon;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.FontBase;
            ClientSize = new Size(480, 500);
            GoldHeader.Build(this, Theme.LoadEmbeddedImage("PelriRix.logo.png"), profile.DisplayName, profile.IdText);

            var pick = Theme.MakeLabel("游戏窗口", Theme.FontBase, Theme.Gold);
            pick.Location = new Point(24, 72);
            Controls.Add(pick);

            _windows = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ForeColor = SystemColors.WindowText, };
            _windows.SetBounds(24, 96, 340, 28);
            // SelectionChangeCommitted fires only when the user makes a choice, so the selection
            // FillWindows sets in code never overwrites the saved window.
            _windows.SelectionChangeCommitted += (s, e) => KeepChoice();
            Controls.Add(_windows);

            var refresh = Theme.MakeButton("刷新列表", Theme.Gray, Theme.Text);
            refresh.SetBounds(376, 95, 80, 28);
            refresh.Click += (s, e) => FillWindows();
            Controls.Add(refresh);

            _answerButton = Theme.MakeButton("识别题目，查找答案", Theme.Orange, Color.FromArgb(20, 18, 14));
            _answerButton.Font = new Font("微软雅黑", 11f, FontStyle.Bold);
            _answerButton.SetBounds(24, 140, 432, 44);
            _answerButton.Click += async (s, e) => await Answer();
            Controls.Add(_answerButton);

            var card = new RoundPanel();
            card.SetBounds(24, 200, 432, 200);
            Controls.Add(card);

            _answer = Theme.MakeLabel("", new Font("微软雅黑", 18f, FontStyle.Bold), Theme.Gold);
            _answer.AutoSize = false;
            _answer.TextAlign = ContentAlignment.MiddleCenter;
            _answer.SetBounds(12, 12, 408, 80);
            card.Controls.Add(_answer);

            _read = Theme.MakeLabel("", Theme.FontSmall, Theme.SubText);
            _read.AutoSize = false;
            _read.AutoEllipsis = true;
            _read.SetBounds(12, 100, 408, 88);
            card.Controls.Add(_read);

            _status = Theme.MakeLabel("", Theme.FontSmall, Theme.SubText);
            _status.AutoSize = false;
            _status.SetBounds(24, 408, 432, 20);
            Controls.Add(_status);

            var feedback = Theme.MakeButton("问题反馈", Theme.Gray, Theme.Text);
            feedback.SetBounds(24, 444, 136, 36);
            feedback.Click += (s, e) => OpenFeedback();
            Controls.Add(feedback);

            var update = Theme.MakeButton("检查更新", Theme.Gray, Theme.Text);
            update.SetBounds(172, 444, 136, 36);
            update.Click += (s, e) => CheckUpdate();
            Controls.Add(update);

            var dump = Theme.MakeButton("复制诊断信息", Theme.Gray, Theme.Text);
            dump.SetBounds(320, 444, 136, 36);
            dump.Click += (s, e) =>
            {
                Clipboard.SetText(Diagnostics.Dump());
                _status.Text = "诊断信息已复制到剪贴板";
            };
            Controls.Add(dump);

            // The list is filled once here. After that only the refresh button reloads it, so
            // windows opened later appear only after a refresh.
            FillWindows();
            ShowStatus();
        }

        private void ShowStatus()
        {
            string engine = RuntimeInstaller.IsInstalled ? EngineState() : "识字运行库未安装";
            // Example: with 120 entries and no runtime this reads "本地题库 120 条 · 识字运行库未安装".
            _status.Text = "本地题库 " + QuizBank.Count + " 条 · " + engine;
        }

        // Ocr is touched only once the runtime is there: Mono loads the engine's assembly as soon
        // as a method that uses Ocr is compiled, and remembers a failed load.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string EngineState()
        {
            return Ocr.Ready ? "识字引擎已就绪" : Ocr.Failed ? "识字引擎启动失败" : "识字引擎准备中";
        }

        // 列出可见的顶层窗口（不含本程序的），并选中上次保存的窗口
        private void FillWindows()
        {
            _windows.Items.Clear();
            // This program's own windows are left out by process id, so they never appear as a
            // choice.
            int self = System.Diagnostics.Process.GetCurrentProcess().Id;
            foreach (var w in GameWindow.List())
            {
                if (w.Pid != self) _windows.Items.Add(w);
            }
            string title = AppConfig.WindowTitle;
            // With no saved choice the list has no selection, and Answer then asks for a window.
            if (title.Length == 0) return;
            foreach (GameWindow w in _windows.Items)
            {
                // The saved title must match exactly. When several windows share it, the first in
                // the list is chosen, which is the topmost.
                if (w.Title == title) { _windows.SelectedItem = w; return; }
            }
            // The saved window is not open now; it stays shown and is looked for again at use.
            _windows.Items.Insert(0, new GameWindow { Title = title, Pid = AppConfig.WindowPid });
            _windows.SelectedIndex = 0;
        }

        private void KeepChoice()
        {
            var w = _windows.SelectedItem as GameWindow;
            if (w == null) return;
            AppConfig.WindowTitle = w.Title;
            AppConfig.WindowPid = w.Pid;
        }

        /// <summary>截图、识字、查题库；返回显示在答案区的文字</summary>
        internal async Task<string> Answer()
        {
            // Each early exit returns through Show, so the answer area always names what stopped
            // the run. The order is window, screenshot, runtime, then recognition.
            if (AppConfig.WindowTitle.Length == 0) return Show("请先选择游戏窗口", "");
            IntPtr hwnd = GameWindow.Find(AppConfig.WindowTitle, AppConfig.WindowPid);
            if (hwnd == IntPtr.Zero) return Show("找不到已选的游戏窗口", "请确认游戏已打开，点击「刷新列表」后重新选择");
            // The screenshot is taken before the runtime check, so it shows the window as it was
            // when the button was pressed.
            Bitmap shot = GameWindow.Capture(hwnd);
            if (shot == null) return Show("游戏窗口截图失败", "请确认游戏窗口没有最小化");
            using (shot)
            {
                if (!RuntimeInstaller.EnsureInstalled(this)) return Show("需要先安装识字运行库", "点击「识别题目」按提示安装后即可使用");
                // The button stays off while recognition runs, so a second click can't start
                // another run; the finally block turns it back on.
                _answerButton.Enabled = false;
                _answer.Text = "";
                _read.Text = "正在识别题目...";
                try
                {
                    string failed = null;
                    OcrText text = await Task.Run(() =>
                    {
                        OcrText read = Ocr.Recognize(shot);
                        // Failed and Error are read on the worker right after Recognize, and the
                        // message is carried out through the captured variable.
                        if (Ocr.Failed) failed = Ocr.Error;
                        return read;
                    });
                    // The window may have closed during recognition, so an empty string is
                    // returned without touching any control.
                    if (IsDisposed) return "";
                    if (failed != null) return Show("识字引擎启动失败", failed);
                    if (text.Text.Length == 0) return Show("没有识别到文字", "请确认题目完整显示在游戏窗口中");
                    // A null from Find means no entry matched. The text read is shown either way
                    // so the user can compare it with the question.
                    string answer = QuizBank.Find(text.Text);
                    Diagnostics.Write(answer == null ? "题库未命中" : "题库命中");
                    return answer == null ? Show("题库中没有找到答案", "识别到：" + text.Text) : Show(answer, "识别到：" + text.Text);
                }
                catch (Exception ex)
                {
                    Diagnostics.Write("识别失败：" + ex.GetType().Name + " " + ex.Message);
                    return Show("识别失败", ex.Message);
                }
                finally
                {
                    // The status line is refreshed as well, since recognition may have moved the
                    // engine from preparing to ready or failed.
                    if (!IsDisposed) { _answerButton.Enabled = true; ShowStatus(); }
                }
            }
        }

        /// <summary>
        /// Sets both labels together and returns the answer text, so each exit from Answer can be a
        /// single return statement.
        /// </summary>
        private string Show(string answer, string detail)
        {
            _answer.Text = answer;
            _read.Text = detail;
            return answer;
        }

        private void OpenFeedback()
        {
            // The form gets a sender that returns null on success or the reason to show. The token
            // is bound here, so the form itself needs no login state.
            using (var form = new FeedbackForm(AppName, Diagnostics.Version, content => ApiClient.SendFeedback(_token, content)))
            {
                form.ShowDialog(this);
            }
        }

        // 手动检查更新：有新版就走更新窗口，装好后和启动时一样退出
        private void CheckUpdate()
        {
            bool notPublished;
            // A null result is split by notPublished into two cases: online updates not offered
            // for this tool, or a network failure.
            UpdateInfo info = UpdateService.Check("quiz", out notPublished);
            if (info == null)
            {
                MessageBox.Show(this, notPublished ? "本工具暂未开放在线更新" : "检查更新失败，请检查网络后重试", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Compared as Version objects, so 1.10 counts as newer than 1.9, unlike in a string
            // comparison.
            if (info.Version <= new Version(Diagnostics.Version))
            {
                MessageBox.Show(this, "当前已是最新版本 v" + Diagnostics.Version, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var form = new UpdateForm(info))
            {
                form.ShowDialog(this);
                // Only an applied update closes the main window; a cancelled or failed one leaves
                // it open.
                if (form.Applied) Close();
            }
        }
    }

    /// <summary>桌面上的一个顶层窗口（user32 枚举）</summary>
    internal sealed class GameWindow
    {
        /// <summary>
        /// Zero for the placeholder that FillWindows adds for a saved window that isn't open now.
        /// </summary>
        public IntPtr Handle;
        public string Title = "";
        public int Pid;

        /// <summary>
        /// The combo box shows each item through ToString, so every entry appears as its title.
        /// </summary>
        public override string ToString() { return Title; }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>可见且有标题的顶层窗口，按叠放次序从上到下</summary>
        public static List<GameWindow> List()
        {
            var list = new List<GameWindow>();
            try
            {
                EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
                {
                    // Returning true keeps EnumWindows going. Hidden and untitled windows are
                    // skipped without ending the enumeration.
                    if (!IsWindowVisible(hWnd)) return true;
                    // Titles longer than 255 characters are cut off, because the count passed
                    // includes the terminating null.
                    var text = new StringBuilder(256);
                    // GetWindowText returns the number of characters copied, so 0 means no title
                    // or a failed read.
                    if (GetWindowText(hWnd, text, text.Capacity) <= 0) return true;
                    uint pid;
                    GetWindowThreadProcessId(hWnd, out pid);
                    list.Add(new GameWindow { Handle = hWnd, Title = text.ToString(), Pid = (int)pid });
                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                // A failure here, such as user32 not loading, returns whatever windows were listed
                // before it, possibly none.
                Diagnostics.Write("枚举窗口失败：" + ex.GetType().Name + " " + ex.Message);
            }
            return list;
        }

        /// <summary>按进程 ID + 标题找回窗口；游戏重启过（进程变了）就只按标题找</summary>
        public static IntPtr Find(string title, int pid)
        {
            GameWindow byTitle = null;
            foreach (var w in List())
            {
                if (w.Title != title) continue;
                // Example: the saved title is at pid 100, and windows with that title exist at
                // pids 200 and 100. Pid 100's handle is returned. If only pid 200 remains, its
                // handle is returned instead.
                if (w.Pid == pid) return w.Handle;
                if (byTitle == null) byTitle = w;
            }
            return byTitle == null ? IntPtr.Zero : byTitle.Handle;
        }

        /// <summary>按窗口在屏幕上的位置截图（只截屏幕内的部分）；窗口没了或不在屏幕上返回 null</summary>
        public static Bitmap Capture(IntPtr hWnd)
        {
            try
            {
                RECT r;
                if (!GetWindowRect(hWnd, out r)) return null;
                // The virtual screen spans all monitors and can start at negative coordinates. A
                // minimized window reports a rectangle near -32000, far off screen, so the
                // intersection is empty and null is returned.
                Rectangle area = Rectangle.Intersect(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom), SystemInformation.VirtualScreen);
                if (area.Width <= 0 || area.Height <= 0) return null;
                var bitmap = new Bitmap(area.Width, area.Height);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // CopyFromScreen copies what is visible on screen, so any window lying over
                    // the game's area appears in the picture too.
                    g.CopyFromScreen(area.Left, area.Top, 0, 0, bitmap.Size);
                }
                // The caller owns the bitmap and must dispose it.
                return bitmap;
            }
            catch (Exception ex)
            {
                Diagnostics.Write("截图失败：" + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }
    }
}
