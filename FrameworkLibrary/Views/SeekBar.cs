/*
 * Draws a bar whose filled part shows a fraction from 0 to 1 and lets the user set it with the
 * left mouse button. Pressing captures the mouse, so dragging keeps updating the fraction even
 * after the pointer leaves the bar, until the button is released. Each change, whether made by
 * code or by the mouse, is redrawn and raised through ChangeValue with the clamped value.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FrameworkLibrary.Views
{
    /// <summary>
    /// A horizontal bar that the user drags; Value runs from 0 at the left to 1 at the right.
    /// </summary>
    public class SeekBar : FrameworkElement
    {
        private double _value = 0;

        public delegate void ChangeValueHandler(double value);
        public event ChangeValueHandler ChangeValue;

        public double Value
        {
            get { return _value; }
            set
            {
                // Clamped, so a drag past either end stops at 0 or 1; x = 250 on a 200-wide bar
                // gives 1.25, stored as 1.
                _value = Math.Max(0, Math.Min(1, value));
                this.InvalidateVisual();

                // Raised on every set, including sets from code and sets that leave the value
                // unchanged.
                if (ChangeValue != null)
                    ChangeValue(_value);
            }
        }

        public SeekBar()
        {
            this.MinHeight = 16;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double width = this.ActualWidth;
            double height = this.ActualHeight;

            drawingContext.DrawRectangle(Brushes.Transparent, new Pen(Brushes.Gray, 1), new Rect(0, 0, width, height));
            drawingContext.DrawRectangle(SystemColors.HighlightBrush, null, new Rect(0, 0, width * _value, height));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // Capture keeps OnMouseMove arriving while the button is held, even outside the bar.
            this.CaptureMouse();
            SetValueFromMouse(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (this.IsMouseCaptured)
                SetValueFromMouse(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            this.ReleaseMouseCapture();
        }

        private void SetValueFromMouse(MouseEventArgs e)
        {
            // Before layout the width is 0 and the division would give no usable fraction, so the
            // value is left as it is.
            if (this.ActualWidth > 0)
                this.Value = e.GetPosition(this).X / this.ActualWidth;
        }
    }
}
