using System.Drawing;
using System.Windows.Forms;

namespace FenvaNix
{
    // 淡金主题窗口的基类：深色底 + 浅色字，子类只管布局
    internal class GoldForm : Form
    {
        public GoldForm()
        {
            // Labels on these forms are transparent with light text, so the dark back colour
            // comes from here unless a form sets its own.
            BackColor = Color.FromArgb(24, 21, 17);
            ForeColor = Color.FromArgb(240, 234, 222);
        }
    }
}
