/*
 * Xunit tests for the custom forms: GrayForm's painted frame and title, its close button ending a
 * modal dialog as Cancel, and the hover fill of wsRoundButton and wsSystemClose. Mouse events are
 * raised by calling Control's protected On... methods through reflection, and colors are read from
 * controls drawn into bitmaps.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using RalvaVex.Forms;
using RalvaVex.wsControls;
using Xunit;

public class FormTests
{
    // Raises a control's event the way the user's mouse does, through its protected On... method.
    static void Raise(Control control, string on, EventArgs e)
    {
        // Looks up the On... overload whose one parameter is exactly e's runtime type, such as
        // OnMouseDown(MouseEventArgs); a name without such an overload makes GetMethod return null
        // and Invoke throw.
        typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
    }

    static Color Pixel(Control control, int x, int y)
    {
        using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
        {
            // DrawToBitmap renders the control off screen, so the pixel shows its current paint
            // state.
            control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
            return bitmap.GetPixel(x, y);
        }
    }

    [Fact]
    public void GrayFormPaintsDragsAndClosesAsCancel()
    {
        using (GrayForm dialog = new GrayForm { Text = "Bench" })
        {
            dialog.Controls.Add(new wsRoundButton { Location = new Point(100, 60) });
            Assert.Equal(new Size(22, 22), dialog.Logo.Size);
            Exception failure = null;
            Color frame = Color.Empty;
            bool title = false;
            // ShowDialog blocks, so the checks run in Shown while the dialog is up.
            dialog.Shown += (s, e) =>
            {
                try
                {
                    Raise(dialog, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 50, 50, 0));
                    using (Bitmap bitmap = new Bitmap(dialog.Width, dialog.Height))
                    {
                        dialog.DrawToBitmap(bitmap, new Rectangle(0, 0, dialog.Width, dialog.Height));
                        frame = bitmap.GetPixel(2, 80);
                        // At least one pixel in this band must have brightness above 0.8, taken as
                        // the drawn title text.
                        for (int x = 36; x < 120; x++)
                            for (int y = 8; y < 28; y++)
                                title |= bitmap.GetPixel(x, y).GetBrightness() > 0.8;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is kept rather than thrown so the close click below still ends
                    // ShowDialog; it is asserted null afterwards.
                    failure = ex;
                }
                Raise(dialog.systemClose, "OnClick", EventArgs.Empty);
            };
            Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
            Assert.Null(failure);
            // Pixel (2, 80) must be the frame color 32, 32, 32.
            Assert.Equal(Color.FromArgb(32, 32, 32).ToArgb(), frame.ToArgb());
            Assert.True(title);
            Assert.False(dialog.Visible);
        }
    }

    [Fact]
    public void RoundButtonsFillOnHoverAndClearOnLeave()
    {
        using (Form form = new Form())
        {
            wsRoundButton button = new wsRoundButton { Size = new Size(40, 40) };
            wsSystemClose close = new wsSystemClose { Size = new Size(30, 30), Left = 60 };
            form.Controls.Add(button);
            form.Controls.Add(close);
            form.Show();

            Raise(button, "OnMouseHover", EventArgs.Empty);
            // Hover fills with Wheat, and leave restores the gray 64, 64, 64.
            Assert.Equal(Color.Wheat.ToArgb(), Pixel(button, 8, 20).ToArgb());
            Raise(button, "OnMouseLeave", EventArgs.Empty);
            Assert.Equal(Color.FromArgb(64, 64, 64).ToArgb(), Pixel(button, 8, 20).ToArgb());

            Raise(close, "OnMouseHover", EventArgs.Empty);
            Color red = Pixel(close, 15, 5);
            // The close button's red is checked by ranges, with the color shown in the failure
            // message.
            Assert.True(red.R > 100 && red.G < 50 && red.B < 50, red.ToString());
            Raise(close, "OnMouseLeave", EventArgs.Empty);
            Assert.Equal(Color.FromArgb(64, 64, 64).ToArgb(), Pixel(close, 15, 5).ToArgb());
        }
    }
}
