/*
 * Shows a fixed-size dialog where the user types a problem description, then combines that text
 * with up to 50 recent log lines from Diagnostics.RecentLines. The combined text goes to the
 * injected sender delegate on a background thread. A null result counts as success: a message box
 * is shown and the form closes with DialogResult.OK. Any other result is shown in the status
 * label, and the send button is enabled again.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenvaNix
{
    // 问题反馈：手动填写描述后提交，自动附带近期操作日志
    internal sealed class FeedbackForm : GoldForm
    {
        private readonly string _appName;
        private readonly string _version;
        /// <summary>
        /// Receives the full report text and returns null on success, otherwise an error message
        /// that is shown after the failure prefix.
        /// </summary>
        private readonly Func<string, string> _sender;
        private readonly TextBox _description;
        private readonly Label _status;
        private readonly Button _send;

        /// <summary>
        /// AutoScaleMode is None, so every SetBounds call below uses absolute pixels inside the
        /// 480x320 client area.
        /// </summary>
        public FeedbackForm(string appName, string version, Func<string, string> sender)
        {
            _appName = appName;
            _version = version;
            _sender = sender;
            Text = "问题反馈 - " + appName + " v" + version;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 320);
            ForeColor = Color.FromArgb(240, 234, 222);
            Font = new Font("微软雅黑", 9F);

            var title = new Label { Text = "问题反馈", Font = new Font("微软雅黑", 15F, FontStyle.Bold), ForeColor = Color.FromArgb(238, 208, 138), BackColor = Color.Transparent, };
            title.SetBounds(24, 18, 300, 30);
            Controls.Add(title);

            var hint = new Label { Text = "问题描述", ForeColor = Color.FromArgb(226, 190, 106), BackColor = Color.Transparent, };
            hint.SetBounds(24, 62, 200, 20);
            Controls.Add(hint);

            _description = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(30, 27, 22), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, };
            _description.SetBounds(24, 86, 432, 150);
            Controls.Add(_description);

            _status = new Label { Text = "", ForeColor = Color.FromArgb(166, 158, 142), BackColor = Color.Transparent, };
            _status.SetBounds(24, 246, 432, 20);
            Controls.Add(_status);

            _send = MakeButton("发送反馈", 24, 276, 180, Color.FromArgb(226, 190, 106), Color.FromArgb(24, 20, 12));
            _send.Click += SendClicked;
            Controls.Add(_send);

            var cancel = MakeButton("取消", 300, 276, 156, Color.FromArgb(52, 46, 36), Color.FromArgb(230, 224, 214));
            cancel.Click += (s, e) => Close();
            Controls.Add(cancel);
        }

        /// <summary>
        /// All buttons share a fixed height of 36 pixels and a flat, borderless look; only the
        /// position, width and colours vary.
        /// </summary>
        private static Button MakeButton(string text, int x, int y, int width, Color back, Color fore)
        {
            var button = new Button { Text = text, };
            button.SetBounds(x, y, width, 36);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = back;
            button.ForeColor = fore;
            button.Cursor = Cursors.Hand;
            return button;
        }

        private async void SendClicked(object sender, EventArgs e)
        {
            var description = _description.Text.Trim();
            if (description.Length == 0)
            {
                _status.Text = "请先填写问题描述";
                return;
            }
            // The description is capped at 2000 characters before the log budget is worked out
            // from it.
            if (description.Length > 2000)
            {
                description = description.Substring(0, 2000);
            }
            var logs = Diagnostics.RecentLines(50);
            const string attachHeader = "\r\n\r\n---------- 近期操作日志（最近 50 条） ----------\r\n";
            // The log budget keeps the whole report near 3900 characters. For example, a
            // 1000-character description leaves 2900 minus the header length. The floor of 200
            // means a long description can push the total past 3900.
            var maxLogChars = 3900 - description.Length - attachHeader.Length;
            if (maxLogChars < 200)
            {
                maxLogChars = 200;
            }
            if (logs.Length > maxLogChars)
            {
                // Keeps the last maxLogChars characters of the log text and drops the start.
                logs = logs.Substring(logs.Length - maxLogChars);
            }
            var content = description + attachHeader + logs;
            // Disabling the button while the request runs stops a second click from starting
            // another send.
            _send.Enabled = false;
            _status.Text = "正在发送...";
            var error = await Task.Run(() => _sender(content));
            // The user may close the form while the send is in flight, so controls are not touched
            // once it is disposed.
            if (IsDisposed)
            {
                return;
            }
            if (error == null)
            {
                MessageBox.Show(this, "反馈已提交，感谢您的反馈！", "问题反馈", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                _status.Text = "发送失败：" + error;
                _send.Enabled = true;
            }
        }
    }
}
