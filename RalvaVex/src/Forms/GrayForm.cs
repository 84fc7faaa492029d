/*
 * A borderless dark form at 0.9 opacity that paints its own thick frame, logo and title, can be
 * dragged by pressing anywhere on its surface, and has a round close control anchored at the top
 * right. That control's Click runs two handlers in subscription order: subClose_Click, added in
 * InitializeComponent, sets DialogResult to Cancel, and then systemClose_Click, added in the
 * constructor, closes the form.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalvaVex.Forms {
    public class GrayForm: Form {
        public wsSystemClose systemClose;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        public const int WM_SYSCOMMAND = 0x112;
        public const int SC_MOVE = 0xF010;
        public const int HTCAPTION = 0x0002;
        public Image Logo { get; set; }
        public GrayForm() {
            Logo = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("RalvaVex.Logo1.png"));
            InitializeComponent();
            this.MouseDown += GrayForm_MouseDown;
            systemClose.Click += systemClose_Click;
        }

        private void InitializeComponent() {
            this.systemClose = new wsSystemClose();
            this.SuspendLayout();
            // 
            // systemClose
            // 
            this.systemClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.systemClose.BackColor = Color.FromArgb(64, 64, 64);
            this.systemClose.ForeColor = Color.Wheat;
            this.systemClose.Location = new Point(278, 6);
            this.systemClose.Name = "systemClose";
            this.systemClose.Size = new Size(15, 15);
            this.systemClose.TabIndex = 0;
            this.systemClose.Click += new EventHandler(this.subClose_Click);
            // 
            // GrayForm
            // 
            this.AutoScaleDimensions = new SizeF(9F, 19F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(64, 64, 64);
            this.ClientSize = new Size(300, 159);
            this.Controls.Add(this.systemClose);
            this.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.ForeColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Margin = new Padding(4);
            this.Name = "GrayForm";
            this.Opacity = 0.9;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "GrayForm";
            this.ResumeLayout(false);
        }

        private void systemClose_Click(object sender, EventArgs e) {
            this.Close();
        }
        public virtual void GrayForm_MouseDown(object sender, EventArgs e) {
                // Releasing the mouse capture taken by the press first lets the WM_SYSCOMMAND
                // request, SC_MOVE plus HTCAPTION, start a system drag as if the title bar had
                // been grabbed.
                ReleaseCapture();
                SendMessage(this.Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0); 
        }

        private void subClose_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.Cancel;
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Rectangle rect = this.DisplayRectangle;
            rect.Location = new Point(0, 0);
            rect.Inflate(-1, -1);
            // The 8-pixel pen is centered on a rectangle only 1 pixel inside the client area, so
            // part of its width is cut off at the form edge.
            Pen p = new Pen(Color.FromArgb(32, 32, 32),8);
            e.Graphics.DrawRectangle(p, rect);
            p.Dispose();
            if(Logo!=null)
                e.Graphics.DrawImage(Logo, 10, 8, 22, 22);
            SolidBrush brush = new SolidBrush(ForeColor);
            e.Graphics.DrawString(Text, Font, brush, 36, 8);
            brush.Dispose();

        }

    }
}
