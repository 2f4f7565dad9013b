/*
 * Sets up a borderless 640x480 form parked far off-screen at (-20000, -20000), kept out of the
 * taskbar and shown without activation.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LorbeVan.Winks {
    internal class OffscreenWinkRenderer : Form {
        public OffscreenWinkRenderer() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-20000, -20000);
            Size = new Size(640, 480);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            get {
                var p = base.CreateParams;
                // WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW stop the window from taking focus or
                // appearing in Alt+Tab.
                p.ExStyle |= 0x08000000 | 0x00000080;
                return p;
            }
        }
    }
}
