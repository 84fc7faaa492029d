/*
 * A round button that draws the text in Lab centered over a circle. Normally it shows a 1-pixel
 * ForeColor ring with ForeColor text; while the mouse rests on it, it shows a filled ForeColor
 * disc with the text in BackColor. MouseHover and MouseLeave set ShowOuter and repaint. rect holds
 * the circle's bounds, the client area inset by 1 pixel, and is recomputed on every size change.
 * No Region is set, so the corners outside the circle stay visible in BackColor and still take
 * clicks.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RalvaVex.wsControls {
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(Button))]
    public class wsRoundButton : UserControl {
        Rectangle rect;
        bool ShowOuter = false;
        BufferedGraphicsContext bgc;
        BufferedGraphics bg; 
        public wsRoundButton() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Lab = "x";
            Size = new Size(15, 15);
            BackColor = Color.FromArgb(64, 64, 64);
            ForeColor = Color.Wheat;
            // Size is set before the SizeChanged handler is attached, so rect is computed here
            // once; for 15 by 15 it is (1, 1, 13, 13).
            rect = this.ClientRectangle;
            rect.Inflate(-1, -1);
            this.MouseHover += new EventHandler(SystemClose_MouseHover);
            this.MouseLeave += new EventHandler(SystemClose_MouseLeave);
            this.SizeChanged += new EventHandler(UserButton_SizeChanged);
        }
        public virtual void SystemClose_MouseHover(object sender, EventArgs e) {
            ShowOuter = true;
            this.Refresh();
        }
        public virtual void SystemClose_MouseLeave(object sender, EventArgs e) {
            ShowOuter = false;
            this.Refresh();
        }
        public string Lab { get; set; }

        private void UserButton_SizeChanged(object sender, EventArgs e) {
            rect = this.ClientRectangle;
            rect.Inflate(-1, -1);
        }
       
        public virtual void OnDraw(Graphics g) {
            g.Clear(this.BackColor);
            SizeF size = g.MeasureString(Lab, this.Font);
            // Centers the text by halving the space left over in width and height; text larger
            // than the control gets a negative offset and is cut off on both sides.
            PointF center = new PointF((this.Width - size.Width) / 2, (this.Height - size.Height) / 2);
            if (ShowOuter) {
                SolidBrush fill = new SolidBrush(this.ForeColor);
                SolidBrush text = new SolidBrush(this.BackColor);
                // A pie that sweeps the full 360 degrees fills the whole ellipse in rect.
                g.FillPie(fill, rect, 0f, 360);
                g.DrawString(Lab, Font, text,center);
                fill.Dispose();
                text.Dispose();
            }
            else {
                Pen pen = new Pen(ForeColor, 1);
                SolidBrush text = new SolidBrush(this.ForeColor);
                g.DrawString(Lab, Font, text,center);
                g.DrawEllipse(pen, rect);
                pen.Dispose();
                text.Dispose();
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            // Each paint allocates a new buffer and disposes it after rendering.
            bgc = BufferedGraphicsManager.Current;
            bg = bgc.Allocate(e.Graphics, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
            OnDraw(bg.Graphics);
            bg.Render(e.Graphics);
            bg.Dispose();
        }
    }
}
