/*
 * Adds a shared header row to a form. It places a logo on the left and two right-aligned,
 * ellipsis-trimmed labels starting at textLeft: a clickable line that opens the trading site
 * through the shell, and a nickname and ID line beneath it. The label widths come from
 * form.ClientSize, so call this after the form's size is set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace FenvaNix
{
    // 统一的顶部栏：Logo + 昵称/ID + 「点击打开畅玩服交易平台」跳转
    public static class GoldHeader
    {
        public static void Build(Form form, Image logo, string nickname, string idText, int textLeft = 152)
        {
            var logoBox = new PictureBox { Image = logo, };
            logoBox.SizeMode = PictureBoxSizeMode.Zoom;
            logoBox.Size = new Size(120, 29);
            logoBox.Location = new Point(24, 12);
            form.Controls.Add(logoBox);

            // The labels run from textLeft to a 24-pixel right margin but never get narrower than
            // 120; a 480-wide form with the default 152 gives 304.
            var tradeWidth = Math.Max(120, form.ClientSize.Width - textLeft - 24);
            var trade = new Label { Text = "点击打开畅玩服交易平台", Font = new Font("微软雅黑", 9F), ForeColor = Color.FromArgb(166, 158, 142), BackColor = Color.Transparent, };
            trade.AutoSize = false;
            trade.AutoEllipsis = true;
            trade.TextAlign = ContentAlignment.MiddleRight;
            trade.SetBounds(textLeft, 10, tradeWidth, 20);
            trade.Cursor = Cursors.Hand;
            trade.Click += (sender, e) =>
            {
                // Any failure to launch the browser is swallowed, so a click never raises an
                // exception into the form.
                try
                {
                    Process.Start(new ProcessStartInfo("https://www.trade-portal.example") { UseShellExecute = true });
                }
                catch
                {
                }
            };
            form.Controls.Add(trade);

            var userLabel = new Label { Text = nickname + "  ·  " + idText, Font = new Font("微软雅黑", 8.5F), ForeColor = Color.FromArgb(226, 190, 106), BackColor = Color.Transparent, };
            userLabel.AutoSize = false;
            userLabel.AutoEllipsis = true;
            userLabel.TextAlign = ContentAlignment.MiddleRight;
            userLabel.SetBounds(textLeft, 32, tradeWidth, 18);
            form.Controls.Add(userLabel);
        }
    }
}
