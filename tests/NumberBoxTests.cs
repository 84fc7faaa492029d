/*
 * Tests NumberBox the way a user meets it: arrow keys and the wheel step the digit left of the
 * caret, Enter and focus loss commit typed text, values above the limit clamp, and unparsable text
 * keeps the previous number. The form is shown so that Focus can move between the box and a second
 * TextBox.
 */
using System;
using System.Windows.Forms;
using RalvaVex.wsControls;
using Xunit;

public class NumberBoxTests
{
    // Keys, wheel and focus reach NumberBox through its own event handlers, as from the user.
    class UserBox : NumberBox
    {
        public void Press(Keys key) { OnKeyDown(new KeyEventArgs(key)); }
        public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 1, 1, delta)); }
    }

    [Fact]
    public void StepsCommitsAndClamps()
    {
        using (Form form = new Form())
        {
            UserBox box = new UserBox();
            TextBox other = new TextBox { Top = 40 };
            form.Controls.Add(box);
            form.Controls.Add(other);
            form.Show();
            // The starting value, 1,000,000,000, is also what 7,500,000,000 clamps to below.
            Assert.Equal("1,000,000,000", box.Text);
            Assert.Equal(1000000000m, box.Number);

            int changes = 0;
            box.NumberChanged += (s, e) => changes++;
            box.Number = 123456789;
            Assert.Equal("123,456,789", box.Text);
            // Index 6 falls between the 5 and the 6, so Up adds 10,000: 123,456,789 becomes
            // 123,466,789.
            box.SelectionStart = 6; // after the ten-thousands digit
            box.Press(Keys.Up);
            Assert.Equal(123466789m, box.Number);
            Assert.Equal("123,466,789", box.Text);
            box.Press(Keys.Down);
            box.Press(Keys.Down);
            Assert.Equal(123446789m, box.Number);
            box.Wheel(120);
            Assert.Equal(123456789m, box.Number);
            // Five changes: the assignment, Up, two Downs and the wheel, so setting Number from
            // code raises the event too.
            Assert.Equal(5, changes);

            box.Text = "200,000,000";
            box.Press(Keys.Return);
            Assert.Equal(200000000m, box.Number);
            Assert.Equal(6, changes);

            box.Text = "7,500,000,000";
            box.Press(Keys.Return);
            Assert.Equal(1000000000m, box.Number);
            Assert.Equal("1,000,000,000", box.Text);

            box.Text = "90000000";
            box.Focus();
            other.Focus();
            Assert.Equal(90000000m, box.Number);
            Assert.Equal("90,000,000", box.Text);

            // Text that is no number keeps the number, on Enter and focus loss; a step starts
            // from it.
            box.Text = "9x";
            box.Press(Keys.Return);
            box.Focus();
            other.Focus();
            Assert.Equal(90000000m, box.Number);
            box.Press(Keys.Down);
            Assert.True(box.Number < 90000000m);
        }
    }
}
