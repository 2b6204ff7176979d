/*
 * Provides two startup dialogs that report their outcome through DialogResult. LoginForm asks
 * ApiClient for a QR code when it is shown or when refresh is pressed. A UI-thread timer then
 * polls that code's status every two seconds until the server either confirms it with a token or
 * reports it expired. On confirmation with a token, it fetches the user profile, stores Token and
 * Profile for the caller and closes with OK. Every network call runs on the thread pool, and
 * LoadQr and PollTick check that the form still exists before touching controls. AgreementForm
 * loads a Markdown agreement from an embedded resource, renders it line by line into a read-only
 * RichTextBox with per-run fonts and colours, and closes with OK or Cancel depending on the button
 * pressed.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenvaNix;

namespace PelriRix
{
    // 登录窗口：内嵌微信扫码
    internal sealed class LoginForm : GoldForm
    {
        /// <summary>
        /// These are the results for the caller. They are set only by FinishLogin just before the
        /// form closes with OK, and otherwise stay at their defaults.
        /// </summary>
        public string Token = "";
        public UserProfile Profile = new UserProfile();

        readonly PictureBox _qrImage;
        readonly Label _wxStatus;
        readonly Button _refresh;
        readonly Timer _pollTimer;
        /// <summary>
        /// True while a poll request is in flight. The timer keeps ticking during the await, so
        /// this flag stops polls from overlapping, and LoadQr refuses to replace the code mid-poll.
        /// </summary>
        bool _polling;
        /// <summary>
        /// Uuid of the code being polled. Empty means there is no active code, which makes PollTick
        /// do nothing.
        /// </summary>
        string _qrUuid = "";

        public LoginForm()
        {
            Text = "青石工坊全能答题器 - 登录";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            // Scaling is off, so every location and bounds below is in fixed pixels within the
            // 420x620 client area.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            // A missing icon resource leaves the default form icon in place.
            var icon = Theme.LoadEmbeddedIcon("PelriRix.app.ico");
            if (icon != null) Icon = icon;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            ClientSize = new Size(420, 620);
            Font = Theme.FontBase;

            var logo = new PictureBox();
            logo.Image = Theme.LoadEmbeddedImage("PelriRix.logo.png");
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Size = new Size(166, 40);
            logo.Location = new Point(30, 30);
            Controls.Add(logo);

            var webText = Theme.MakeLabel("青石工坊畅玩服交易平台", new Font("微软雅黑", 8.5f), Theme.SubText);
            webText.AutoSize = false;
            webText.AutoEllipsis = true;
            webText.TextAlign = ContentAlignment.MiddleRight;
            webText.SetBounds(210, 22, 180, 18);
            webText.Cursor = Cursors.Hand;
            // Both site labels open the same page through OpenSite.
            webText.Click += (s, e) => OpenSite();
            Controls.Add(webText);

            var webUrl = Theme.MakeLabel("www.qingshi.example", new Font("微软雅黑", 9, FontStyle.Bold), Theme.Orange);
            webUrl.AutoSize = false;
            webUrl.TextAlign = ContentAlignment.MiddleRight;
            webUrl.SetBounds(210, 42, 180, 20);
            webUrl.Cursor = Cursors.Hand;
            webUrl.Click += (s, e) => OpenSite();
            Controls.Add(webUrl);

            var panel = new RoundPanel();
            panel.Location = new Point(20, 104);
            panel.Size = new Size(380, 360);
            Controls.Add(panel);

            _qrImage = new PictureBox();
            _qrImage.Size = new Size(200, 200);
            _qrImage.Location = new Point(90, 16);
            _qrImage.SizeMode = PictureBoxSizeMode.Zoom;
            _qrImage.BackColor = Color.White;
            panel.Controls.Add(_qrImage);

            _wxStatus = Theme.MakeLabel("正在获取二维码...", Theme.FontSmall, Theme.SubText);
            _wxStatus.AutoSize = false;
            _wxStatus.TextAlign = ContentAlignment.MiddleCenter;
            _wxStatus.Location = new Point(20, 228);
            _wxStatus.Size = new Size(340, 20);
            panel.Controls.Add(_wxStatus);

            _refresh = Theme.MakeButton("刷新二维码", Theme.Orange, Theme.Bg);
            _refresh.Size = new Size(340, 40);
            _refresh.Location = new Point(20, 256);
            _refresh.Click += (s, e) => LoadQr();
            panel.Controls.Add(_refresh);

            var tip = Theme.MakeLabel("使用微信登陆，同一时间仅1台设备可登录", Theme.FontSmall, Theme.SubText);
            tip.Location = new Point(20, 308);
            tip.MaximumSize = new Size(340, 0);
            panel.Controls.Add(tip);

            var wxIcon = new PictureBox();
            wxIcon.Image = Theme.LoadEmbeddedImage("PelriRix.gongzhonghao.png");
            wxIcon.SizeMode = PictureBoxSizeMode.Zoom;
            wxIcon.Size = new Size(210, 77);
            wxIcon.Location = new Point(105, 506);
            Controls.Add(wxIcon);

            var wxText = Theme.MakeLabel("关注青石工坊公众号 · 出货收菜都方便", Theme.FontSmall, Theme.SubText);
            wxText.AutoSize = false;
            wxText.TextAlign = ContentAlignment.MiddleCenter;
            wxText.SetBounds(20, 590, 380, 18);
            Controls.Add(wxText);

            // This is the Windows Forms timer, so Tick runs on the UI thread and the flags above
            // need no locking.
            _pollTimer = new Timer();
            _pollTimer.Interval = 2000;
            _pollTimer.Tick += PollTick;

            // The first code is requested only once the window is visible. Closing the form stops
            // the timer, so no further ticks start requests.
            Shown += (s, e) => LoadQr();
            FormClosed += (s, e) => _pollTimer.Stop();
        }

        async void LoadQr()
        {
            // Requests a fresh QR code and starts polling it. The old uuid is cleared and the
            // timer stopped first, so a stale code is never polled. On failure the status label
            // shows the server message or a retry prompt and the timer stays stopped, so the user
            // must press refresh.
            if (_polling) return;
            _pollTimer.Stop();
            _qrUuid = "";
            _refresh.Enabled = false;
            _refresh.Text = "正在生成二维码...";
            _wxStatus.Text = "二维码生成中，请稍候";
            // The previous image is disposed up front, so the box stays blank while the new code
            // is fetched or after a failure.
            if (_qrImage.Image != null) { _qrImage.Image.Dispose(); _qrImage.Image = null; }
            try
            {
                var r = await Task.Run(() => ApiClient.CreateQrCode());
                // The form may have closed while the request ran, so stop before touching its
                // controls.
                if (IsDisposed) return;
                if (!r.Ok || r.Data == null)
                {
                    _wxStatus.Text = string.IsNullOrEmpty(r.Msg) ? "二维码生成失败，请点击重试" : r.Msg;
                    return;
                }
                string uuid = JsonUtil.GetString(r.Data, "uuid");
                Image img = Theme.ImageFromBase64(JsonUtil.GetString(r.Data, "image"));
                if (uuid.Length == 0 || img == null)
                {
                    _wxStatus.Text = "二维码生成失败，请点击重试";
                    return;
                }
                _qrUuid = uuid;
                _qrImage.Image = img;
                _wxStatus.Text = "请使用微信扫一扫，扫码后自动登录";
                _pollTimer.Start();
            }
            finally
            {
                // Runs on every exit path, success or failure, so the refresh button becomes
                // usable again.
                _refresh.Enabled = true;
                _refresh.Text = "刷新二维码";
            }
        }

        async void PollTick(object sender, EventArgs e)
        {
            // Each tick asks the server for the current code's status. "confirmed" with a token
            // finishes login, and "expired" stops polling and asks for a refresh. Any other status
            // leaves the timer running, so the next tick asks again.
            if (_polling || _qrUuid.Length == 0) return;
            _polling = true;
            try
            {
                // 阻塞HTTP请求丢到线程池，不卡界面
                string uuid = _qrUuid;
                // The uuid was copied before the await, so a refresh during the request cannot
                // change which code this call asks about.
                var r = await Task.Run(() => ApiClient.PollQrCode(uuid));
                if (IsDisposed) return;
                if (!r.Ok || r.Data == null)
                {
                    _wxStatus.Text = string.IsNullOrEmpty(r.Msg) ? "登录状态查询失败，请重试" : r.Msg;
                    // A failed query stops polling. The user restarts it with the refresh button,
                    // which also fetches a new code.
                    _pollTimer.Stop();
                    return;
                }
                string status = JsonUtil.GetString(r.Data, "status");
                if (status == "confirmed")
                {
                    string token = JsonUtil.GetString(r.Data, "token");
                    _pollTimer.Stop();
                    // Clearing the uuid makes any tick that was already queued return at the guard
                    // instead of polling a used code.
                    _qrUuid = "";
                    // _polling stays true until FinishLogin completes, so no other tick runs
                    // during the profile request.
                    if (token.Length > 0) await FinishLogin(token);
                    else _wxStatus.Text = "登录失败，请刷新二维码重试";
                }
                else if (status == "expired")
                {
                    _pollTimer.Stop();
                    _qrUuid = "";
                    _wxStatus.Text = "二维码已过期，请点击刷新";
                }
            }
            finally
            {
                _polling = false;
            }
        }

        void OpenSite()
        {
            try
            {
                // Opens the site in the default browser. Any failure to launch is swallowed, so a
                // click cannot crash the form.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.qingshi.example") { UseShellExecute = true });
            }
            catch { }
        }

        async Task FinishLogin(string token)
        {
            // Fetches the profile for the confirmed token, then closes with OK. The token is kept
            // even if the profile request fails; in that case Profile is an empty UserProfile and
            // the caller still receives a login.
            var r = await Task.Run(() => ApiClient.GetUserInfo(token));
            Token = token;
            Profile = r.Ok ? UserProfile.From(r.Data) : new UserProfile();
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // 用户协议悬浮窗（淡金主题，逐段上色）
    internal sealed class AgreementForm : GoldForm
    {
        public AgreementForm()
        {
            Text = "请仔细阅读软件用户协议";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.FontBase;
            ClientSize = new Size(560, 620);

            var box = new RichTextBox();
            box.ReadOnly = true;
            box.ScrollBars = RichTextBoxScrollBars.Vertical;
            box.WordWrap = true;
            box.DetectUrls = false;
            box.BackColor = Theme.Input;
            box.ForeColor = Theme.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = Theme.FontSmall;
            box.SetBounds(20, 20, 520, 522);
            // LoadAgreement returns either the resource text or a fallback sentence, so rendering
            // always has a string to work with.
            RenderAgreement(box, LoadAgreement());
            // 把光标定位到文档最开头，避免最后一段被选中高亮
            box.Select(0, 0);
            Controls.Add(box);

            // Cancel tells the caller the agreement was declined.
            var cancel = Theme.MakeButton("不同意，退出软件", Theme.Gray, Theme.Text);
            cancel.SetBounds(20, 558, 250, 40);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            var agree = Theme.MakeButton("同意，继续使用", Theme.Orange, Color.FromArgb(20, 18, 14));
            agree.SetBounds(290, 558, 250, 40);
            agree.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(agree);
            // Pressing Enter triggers the agree button.
            AcceptButton = agree;
        }

        // Markdown 是规整的标题 + 列表短句单块体；逐段解析成带颜色/字号的富文本，
        // 让协议在淡金主题下依然易读，观感比整块黑字更自然。
        static void RenderAgreement(RichTextBox box, string markdown)
        {
            // The box is cleared first so it holds only this render. Lines are handled in a fixed
            // order: blank, table row, rule, headings, quote, then plain text. Each branch emits
            // its own trailing newline.
            box.Clear();
            Font bodySmall = Theme.FontSmall;
            // bodySmall is the shared theme font and is not disposed here. The four fonts created
            // here are released together with the box.
            Font boldSmall = new Font(bodySmall, FontStyle.Bold);
            Font h1 = new Font("微软雅黑", 13f, FontStyle.Bold);
            Font h2 = new Font("微软雅黑", 11f, FontStyle.Bold);
            Font h3 = new Font("微软雅黑", 10f, FontStyle.Bold);
            try
            {
                // CRLF and lone CR are normalised to LF so every line ending splits the same way.
                string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                foreach (string raw in lines)
                {
                    string line = raw.TrimEnd();
                    string trimmed = line.Trim();

                    // A blank line becomes an empty paragraph, which keeps the gap between
                    // sections.
                    if (trimmed.Length == 0)
                    {
                        AppendRun(box, "\n", bodySmall, Theme.Text);
                        continue;
                    }

                    if (trimmed.StartsWith("|"))
                    {
                        // 表格行：跳过分隔线，单元格之间用全角空格分隔，首格加冒号
                        if (IsTableSeparator(trimmed)) continue;
                        // Example: "| Name | Value |" gives the cells "Name" and "Value", rendered
                        // as a bold "Name：", a full-width space, then "Value". An empty cell is
                        // skipped along with the space that would follow it.
                        string body = trimmed.Trim('|');
                        string[] cells = body.Split('|');
                        for (int i = 0; i < cells.Length; i++)
                        {
                            string cell = cells[i].Trim();
                            if (cell.Length == 0) continue;
                            bool first = i == 0;
                            AppendInline(box, first ? cell + "：" : cell, first ? boldSmall : bodySmall, Theme.Text);
                            if (i < cells.Length - 1) AppendRun(box, "\u3000", bodySmall, Theme.Text);
                        }
                        AppendRun(box, "\n", bodySmall, Theme.Text);
                        continue;
                    }

                    // A line starting with --- becomes a grey rule of box-drawing characters.
                    if (trimmed.StartsWith("---"))
                    {
                        AppendRun(box, "────────────────────────\n", bodySmall, Theme.SubText);
                        continue;
                    }

                    if (trimmed.StartsWith("### "))
                    {
                        AppendInline(box, trimmed.Substring(4), h3, Theme.Text);
                        AppendRun(box, "\n", bodySmall, Theme.Text);
                        continue;
                    }
                    if (trimmed.StartsWith("## "))
                    {
                        AppendInline(box, trimmed.Substring(3), h2, Theme.Text);
                        AppendRun(box, "\n", bodySmall, Theme.Text);
                        continue;
                    }
                    // 表格行已在上文处理；这里只剩真正的一级标题（单个 #）
                    if (trimmed.StartsWith("# "))
                    {
                        AppendInline(box, trimmed.Substring(2), h1, Theme.Text);
                        AppendRun(box, "\n", bodySmall, Theme.Text);
                        continue;
                    }
                    // Quote lines drop the > and any spaces after it, and are drawn in the muted
                    // SubText colour.
                    if (trimmed.StartsWith(">"))
                    {
                        string content = trimmed.Substring(1).TrimStart();
                        AppendInline(box, content, bodySmall, Theme.SubText);
                        AppendRun(box, "\n", bodySmall, Theme.Text);
                        continue;
                    }

                    // Plain text keeps its leading indentation, since it uses line rather than
                    // trimmed.
                    AppendInline(box, line, bodySmall, Theme.Text);
                    AppendRun(box, "\n", bodySmall, Theme.Text);
                }
            }
            finally
            {
                // The box keeps drawing its runs with these fonts (Mono's RichTextBox holds them
                // rather than copying them), so they go when the box goes.
                box.Disposed += delegate
                {
                    // This handler is registered in finally, so these fonts are released with the
                    // box even if parsing stopped on an exception.
                    boldSmall.Dispose();
                    h1.Dispose();
                    h2.Dispose();
                    h3.Dispose();
                };
            }
        }

        // 判断是否为 Markdown 表格分隔线（| --- | --- |）
        static bool IsTableSeparator(string line)
        {
            // Example: "| --- | :-: |" strips to " --- | :-: ", which holds only allowed
            // characters, so the row is skipped. A row of pipes and spaces such as "|   |" also
            // counts, but a row of only pipes strips to empty and does not.
            string body = line.Trim().Trim('|');
            if (body.Length == 0) return false;
            foreach (char ch in body)
            {
                if (ch != '-' && ch != ':' && ch != '|' && ch != ' ') return false;
            }
            return true;
        }

        // 行内 **粗体**；反引号直接去掉
        static void AppendInline(RichTextBox box, string text, Font font, Color color)
        {
            // Backticks are removed first, then the text is scanned for ** pairs. Example: "a
            // **b** c" appends "a " in the given font, "b" in a bold copy, then " c". An opening
            // ** with no closing one is appended literally along with the rest of the text.
            text = text.Replace("`", "");
            int i = 0;
            while (i < text.Length)
            {
                int star = text.IndexOf("**", i, StringComparison.Ordinal);
                if (star < 0) { AppendRun(box, text.Substring(i), font, color); return; }
                int end = text.IndexOf("**", star + 2, StringComparison.Ordinal);
                if (end < 0) { AppendRun(box, text.Substring(i), font, color); return; }
                if (star > i) AppendRun(box, text.Substring(i, star - i), font, color);
                // Each bold span gets its own font, tied to the box's lifetime like the heading
                // fonts.
                Font bold = new Font(font, FontStyle.Bold);
                box.Disposed += delegate { bold.Dispose(); };
                AppendRun(box, text.Substring(star + 2, end - star - 2), bold, color);
                i = end + 2;
            }
        }

        // 按指定字体与颜色追加到文末
        static void AppendRun(RichTextBox box, string text, Font font, Color color)
        {
            // Empty text is skipped so that no zero-length run is added.
            if (text.Length == 0) return;
            // Moving the caret to the end with an empty selection makes the font and colour below
            // apply to the text appended next, not to existing text.
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionFont = font;
            box.SelectionColor = color;
            box.AppendText(text);
        }

        static string LoadAgreement()
        {
            try
            {
                var asm = typeof(AgreementForm).Assembly;
                // Reads the agreement embedded in the assembly as UTF-8. A missing resource or any
                // read error yields the fallback message instead of throwing.
                using (var stream = asm.GetManifestResourceStream("PelriRix.agreement.txt"))
                {
                    if (stream == null) return "用户协议加载失败。";
                    using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch { return "用户协议加载失败。"; }
        }
    }
}
