using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace FrameworkLibrary.Views
{
    /// <summary>
    /// A TextBox that holds a number. The typed text is committed by Enter or by leaving the box;
    /// text that is not a number goes back to the last value.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        private double _value = 0;

        public event EventHandler ValueInputed;

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Rounded for display, so a float such as 0.01f does not show as 0.00999999977.
                this.Text = value.ToString("0.####");
            }
        }

        public NumericTextBox()
        {
            this.Value = 0;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.Enter)
                Commit();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);

            Commit();
        }

        private void Commit()
        {
            double value;

            if (double.TryParse(this.Text, out value))
            {
                this.Value = value;

                if (ValueInputed != null)
                    ValueInputed(this, EventArgs.Empty);
            }
            else
                this.Value = _value;
        }
    }
}
