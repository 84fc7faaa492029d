/*
 * A Label whose constructor sets a dark background, RGB 32,32,32; everything else keeps the Label
 * defaults.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace RalvaVex.wsControls {
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(Label))]
    public class wsDarkLabel : Label {

        public wsDarkLabel() {
            BackColor = Color.FromArgb(32, 32, 32);
        }
    }
}
