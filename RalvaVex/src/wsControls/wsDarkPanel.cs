/*
 * A Panel whose constructor sets no border, a dark background of RGB 32,32,32 and a size of 300 by
 * 75.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace RalvaVex.wsControls {
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(Panel))]
    public class wsDarkPanel : Panel {
        public wsDarkPanel() {
            this.BorderStyle = BorderStyle.None;
            BackColor = Color.FromArgb(32, 32, 32);
            Size = new Size(300, 75);
        }
    }
}
