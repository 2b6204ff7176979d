/*
 * Holds the dark-gold palette and two shared fonts, plus factories that give labels a transparent
 * background and buttons a flat, borderless look. Loaders turn embedded resources or Base64 text
 * into an Icon or Image, returning null on any failure. RoundPanel is a card-coloured panel whose
 * Region is rebuilt at each size change to clip it to rounded corners.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PelriRix
{
    // 淡金主题：颜色、字体和常用控件
    internal static class Theme
    {
        /// <summary>
        /// Bg and Text have the same values as GoldForm's back and fore colours, so forms built
        /// either way look alike.
        /// </summary>
        public static readonly Color Bg = Color.FromArgb(24, 21, 17);
        public static readonly Color Card = Color.FromArgb(36, 32, 26);
        public static readonly Color Input = Color.FromArgb(30, 27, 22);
        public static readonly Color Text = Color.FromArgb(240, 234, 222);
        public static readonly Color SubText = Color.FromArgb(166, 158, 142);
        public static readonly Color Gold = Color.FromArgb(226, 190, 106);
        public static readonly Color Orange = Color.FromArgb(255, 176, 103);
        public static readonly Color Gray = Color.FromArgb(52, 46, 36);

        /// <summary>
        /// These fonts are shared by every control that uses them, so they must not be disposed.
        /// </summary>
        public static readonly Font FontBase = new Font("微软雅黑", 9f);
        public static readonly Font FontSmall = new Font("微软雅黑", 8.5f);

        public static Label MakeLabel(string text, Font font, Color color)
        {
            // AutoSize until the caller sets bounds of its own.
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent, AutoSize = true, };
        }

        public static Button MakeButton(string text, Color back, Color fore)
        {
            var button = new Button { Text = text, BackColor = back, ForeColor = fore, Cursor = Cursors.Hand, };
            button.FlatStyle = FlatStyle.Flat;
            // With a flat style and no border, the back colour fills the whole button.
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>内嵌图标；资源缺失或损坏返回 null</summary>
        public static Icon LoadEmbeddedIcon(string name)
        {
            try
            {
                using (Stream stream = typeof(Theme).Assembly.GetManifestResourceStream(name))
                {
                    // A null stream means there is no resource with that manifest name, such as
                    // "PelriRix.app.ico".
                    return stream == null ? null : new Icon(stream);
                }
            }
            catch { return null; }
        }

        /// <summary>内嵌图片；资源缺失或损坏返回 null</summary>
        public static Image LoadEmbeddedImage(string name)
        {
            try
            {
                using (Stream stream = typeof(Theme).Assembly.GetManifestResourceStream(name))
                {
                    return stream == null ? null : CopyImage(stream);
                }
            }
            catch { return null; }
        }

        /// <summary>Base64 编码的图片（二维码）；为空或不是图片返回 null</summary>
        public static Image ImageFromBase64(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            try
            {
                // Text that isn't valid Base64 throws FormatException here, which the catch below
                // turns into null.
                using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
                {
                    return CopyImage(stream);
                }
            }
            catch { return null; }
        }

        // A GDI+ image keeps reading its stream, so a copy is returned and the stream can close.
        private static Image CopyImage(Stream stream)
        {
            using (Image image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }
    }

    // 圆角卡片面板
    internal sealed class RoundPanel : Panel
    {
        public int Radius = 12;

        public RoundPanel()
        {
            BackColor = Theme.Card;
            DoubleBuffered = true;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // A panel with zero width or height is skipped, because the corner arcs would have no
            // room.
            if (Width <= 0 || Height <= 0) return;
            // Example: a radius of 12 gives 24-pixel corner squares. On the 432 × 200 card the
            // right arcs start at x 407 (432 - 24 - 1) and the bottom arcs at y 175; the -1 keeps
            // them inside the last pixel column and row.
            int d = Radius * 2;
            using (var path = new GraphicsPath())
            {
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(Width - d - 1, 0, d, d, 270, 90);
                path.AddArc(Width - d - 1, Height - d - 1, d, d, 0, 90);
                path.AddArc(0, Height - d - 1, d, d, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
        }
    }
}
