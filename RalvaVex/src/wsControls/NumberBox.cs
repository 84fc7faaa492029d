/*
 * A text box that shows a decimal clamped to NumberMin..NumberMax with comma groups, and edits it
 * digit by digit. Up, Down or the wheel add or subtract the place value of the digit left of the
 * caret. Typed text is read back on Enter or loss of focus through GetNumber, which keeps the old
 * value if the text doesn't parse. UpdateText clamps, reformats and restores the caret.
 * NumberChanged is raised by the setter, by the step methods, and by Enter or loss of focus when
 * the parsed value changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace RalvaVex.wsControls {
    [ToolboxItem(true)]
    [ToolboxBitmap(typeof(NumericUpDown))]
    public class NumberBox: TextBox {
        public event EventHandler NumberChanged;
        /// <summary>
        /// Writing this field directly skips the clamping, reformatting and NumberChanged that the
        /// Number setter and the methods below apply.
        /// </summary>
        public decimal number;



        public NumberBox() {
            BorderStyle = BorderStyle.None;
            Font = new Font("Swis721 Ex BT", 14.25f);
            ForeColor = Color.FromArgb(128, 255, 128);
            BackColor = Color.FromArgb(32, 32, 32);
            Size= new Size(175, 28);
            TextAlign = HorizontalAlignment.Right;
            DecimalPlaces = 0;
            Digits = 13;
            NumberMax = 1000000000; //1GHz
            NumberMin = 50000000; //50MHz
            // NumberMin and NumberMax are set first so that the setter's UpdateText can clamp;
            // 4,000,000,000 is above NumberMax, so the box starts at 1,000,000,000.
            Number = 4000000000; //4GHz
            Interval = 1;
            this.KeyDown += new KeyEventHandler(NumberBox_KeyDown);
            this.MouseWheel += new MouseEventHandler(NumberBox_MouseWheel);
            this.LostFocus += new EventHandler(NumberBox_LostFocus);

        }


        private void NumberBox_LostFocus(object sender, EventArgs e) {
            bool changed;
            GetNumber(out changed);
            if(changed) {
                UpdateText();
                if (NumberChanged != null)
                    NumberChanged(this, new EventArgs());
            }
        }

        private void NumberBox_Leave(object sender, EventArgs e) {
            bool changed;
            GetNumber(out changed);
            if(changed) {

                UpdateText();
                if (NumberChanged != null)
                    NumberChanged(this, new EventArgs());
            }
        }

        public decimal Number {
            get {
                return number;
            }
            set {
                if (number == value)
                    return;
                // The value is stored before UpdateText may clamp it, so listeners reading Number
                // in NumberChanged see the clamped value.
                number = value;
                UpdateText();
                if(NumberChanged!=null)
                    NumberChanged(this, new EventArgs());
            }
        }

        public int DecimalPlaces { get; set; }                                   //количество крайних правых цифр = 0 <=> целое без знаков после запятой
        public ushort Digits { get; set; }                                       //количество цифр в целой части числа
        public decimal Interval { get; set; }                                    //шаг чувствительности


        protected void NumberBox_KeyDown(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Up:
                    e.Handled = true;
                    NumberUp();
                    break;
                case Keys.Down:
                    e.Handled = true;
                    NumberDown();
                    break;
                case Keys.Left:
                    // This code never sets the caret below 1, which keeps it to the right of the
                    // first character.
                    if (this.SelectionStart > 1)
                        this.SelectionStart--;
                    else
                        this.SelectionStart = 1;
                    break;
                case Keys.Right:
                    if (this.SelectionStart < this.Text.Length - 1)
                        this.SelectionStart++;
                    break;
                case Keys.Return:
                    bool changed;
                    GetNumber(out changed);//if enter then update
                    if (changed) {
                        UpdateText();
                        if (NumberChanged != null)
                            NumberChanged(this, new EventArgs());
                    }
                    break;
                default:
                    break;
            }
        }
  
        private void NumberBox_MouseWheel(object sender, MouseEventArgs e) {
            // A Delta of zero counts as a step down.
            if (e.Delta > 0)
                NumberUp();
            else
                NumberDown();
            UpdateText();
        }
        
        public bool ValidateText() {

            string num = Text;
            for (int i = 1; i < num.Length - 1; i++)
                if (!((num[i] >= '0' && num[i] <= '9') ||
                     (num[i] == ',') || (num[i] == '.')
                     ))
                    num = num.Remove(i);
            try {
                // Convert.ToDecimal throws on text it can't parse under the current culture, and
                // that is reported as false.
                GetNumber();
            } catch {
                return false;
            }
            UpdateText();
            return true;
        }

        private int GetNumber() {
            int pos = this.SelectionStart;
            int n = 0;
            // Counts the non-digit characters from the caret to the end, that is the group commas
            // right of the caret; NumberUp and NumberDown subtract this count to find the digit
            // position.
            for (int i = pos; i < this.Text.Length; i++)
                if (Text[i] < '0' || Text[i] > '9')
                    n++;
            // Trim drops only leading and trailing commas; the group commas inside are left for
            // the parser.
            string text = Text.Trim(new char[] { ',' });
            number = Convert.ToDecimal(text);
            return n;
        }

        private int GetNumber(out bool changed) {
            decimal old = number;
            int pos = this.SelectionStart;
            int n = 0;
            for (int i = pos; i < this.Text.Length; i++)
                if (Text[i] < '0' || Text[i] > '9')
                    n++;
            string text = Text.Trim(new char[] { ',' });
            // Text that is no number keeps the number as it was.
            if (!Decimal.TryParse(text, out number))
                number = old;
            changed = number != old;
            return n;
        }
        public decimal NumberMin { get; set; } 
        public decimal NumberMax { get; set; } 


        public virtual void UpdateText() {
            if (number < NumberMin)
                number = NumberMin;
            if (number > NumberMax)
                number= NumberMax;
            string num = number.ToString("F" + DecimalPlaces.ToString());
            int L = num.Length;
            if (DecimalPlaces > 0)
                L = num.Length - DecimalPlaces - 1;
            // Inserts a comma every three digits, counting back from the end of the integer part.
            // Example: 1000000000 with DecimalPlaces 0 starts with L at 10 and gets commas at 7, 4
            // and 1, giving 1,000,000,000.
            for (; L > 3; ) {
                L -= 3;
                num = num.Insert(L, ",");
            }
            // The caret keeps its distance from the end of the text, so it stays at the same digit
            // place, and it is held at 1 or more. Example: caret 5 in 1,000,000,000 is 8 from the
            // end; after a step to 999,000,000 (11 characters) the caret goes to 3, still right of
            // the millions digit.
            int v = Text.Length - SelectionStart;
            Text = num;
            v = num.Length - v;
            if (v < 1)
                v = 1;
            this.SelectionStart = v > Text.Length ? num.Length : v;
        }

        public void NumberDown() {
            bool changed;
            int offset =  GetNumber(out changed); //моя магия
            // rel is the place value of the digit just left of the caret, and the step is the
            // larger of rel and Interval. Example: in 1,000,000,000 with the caret at 5, the text
            // from the caret holds 2 commas, so the exponent is 13 - 5 - 2 - 0 = 6, the step is
            // 1,000,000, and NumberDown gives 999,000,000.
            decimal rel = (decimal)(Math.Pow(10, this.Text.Length - this.SelectionStart - offset - DecimalPlaces));
            number -= this.Interval > rel ? this.Interval : rel;
            UpdateText();
            if (NumberChanged != null)
                NumberChanged(this, new EventArgs());
        }
        public void NumberUp() {
            bool changed;
            int offset =  GetNumber(out changed); //моя магия
            decimal rel = (decimal)(Math.Pow(10, this.Text.Length - this.SelectionStart - offset - DecimalPlaces));
            // From 1,000,000,000 this gives 1,001,000,000, which UpdateText clamps back to
            // NumberMax; NumberChanged is raised anyway.
            number += this.Interval > rel ? this.Interval : rel;
            UpdateText();
            if (NumberChanged != null)
                NumberChanged(this, new EventArgs());
        }
    }
}
