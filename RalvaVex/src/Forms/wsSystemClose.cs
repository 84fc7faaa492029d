/*
 * A small round close button. Each paint clips the control to an ellipse of its client area and
 * fills it with BackColor, or with red at alpha 128 while the mouse rests on it, then draws an X
 * in ForeColor. MouseHover and MouseLeave flip the ShowOuter flag and call Refresh so the look
 * changes at once. Each paint draws into an off-screen BufferedGraphics surface and then copies it
 * to the real Graphics.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.ComponentModel;

namespace RalvaVex.Forms {
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(Button))]
    public class wsSystemClose: UserControl {
        bool ShowOuter = false;
        BufferedGraphicsContext bgc;
        BufferedGraphics bg;
        public wsSystemClose() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Size = new Size(15, 15);
            BackColor = Color.FromArgb(64, 64, 64);
            ForeColor = Color.Wheat;
            this.MouseHover += new EventHandler(SystemClose_MouseHover);
            this.MouseLeave += new EventHandler(SystemClose_MouseLeave);
        }
        public virtual void SystemClose_MouseHover(object sender, EventArgs e) {
            ShowOuter = true;
            this.Refresh();
        }
        public virtual void SystemClose_MouseLeave(object sender, EventArgs e) {
            ShowOuter = false;
            this.Refresh();
        }
        public virtual void OnDraw(Graphics g) {
            System.Drawing.Drawing2D.GraphicsPath roundUser = new System.Drawing.Drawing2D.GraphicsPath();
            Rectangle rt = this.ClientRectangle;
            roundUser.AddEllipse(rt);
            // Setting Region on every draw keeps the shape matched to the current size, since
            // ResizeRedraw repaints after a resize; the part outside the ellipse is neither shown
            // nor clickable.
            this.Region= new Region(roundUser);
            roundUser.Dispose();
            if (ShowOuter)
                g.Clear(Color.FromArgb(128, Color.Red));
            else
                g.Clear(this.BackColor);
            Pen p = new Pen(ForeColor, 1);
            // The diagonals run corner to corner of the whole square, and the region cuts their
            // ends off at the ellipse edge.
            g.DrawLine(p, 0, 0, this.Width, this.Height);
            g.DrawLine(p, this.Width, 0, 0, this.Height);
            // A 2 pixel ring in BackColor smooths the jagged region edge.
            p.Dispose();
            p = new Pen(this.BackColor, 2);
            g.DrawEllipse(p, rt);
            p.Dispose();
        }
        protected override void OnPaint(PaintEventArgs e) {
            // As in wsRoundButton, the buffer is disposed after each paint.
            bgc = BufferedGraphicsManager.Current;
            bg = bgc.Allocate(e.Graphics, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
            OnDraw(bg.Graphics);
            bg.Render(e.Graphics);
            bg.Dispose();
        }
    }
}
