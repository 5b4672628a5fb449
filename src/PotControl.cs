/*
 * Draws a round knob and sets Value from a vertical drag made under mouse capture. Value is a
 * two-way dependency property, clamped to 0..1 and marked AffectsRender, so every change redraws
 * the pointer.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace nplay24
{
    /// <summary>
    /// A knob for a value of 0..1: drag up to raise it, down to lower it.
    /// </summary>
    public class PotControl : FrameworkElement
    {
        /// <summary>
        /// The coerce callback clamps, so a drag past either end, or a bound value of 1.5, stays at
        /// 1.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(PotControl),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender,
                null, (d, v) => Math.Clamp((double)v, 0.0, 1.0)));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        // Pixels of vertical drag for the whole range.
        const double DragRange = 100;

        private double dragStartY;
        private double dragStartValue;

        private static readonly Brush FaceBrush = Brushes.DimGray;
        private static readonly Pen RimPen = new Pen(Brushes.Gray, 1);
        private static readonly Pen PointerPen = new Pen(Brushes.White, 2);

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            dragStartY = e.GetPosition(this).Y;
            dragStartValue = Value;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IsMouseCaptured) return;
            // Measured from the press position: starting at 0.5 and moving up 30 px gives 0.5 + 30
            // / 100 = 0.8.
            Value = dragStartValue + (dragStartY - e.GetPosition(this).Y) / DragRange;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // Transparent background so the whole area takes the mouse.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            // Leaves a 2 px margin; a control too small for a face draws nothing but still takes
            // the mouse.
            var r = Math.Min(w, h) / 2 - 2;
            if (r <= 0) return;
            var c = new Point(w / 2, h / 2);
            dc.DrawEllipse(FaceBrush, RimPen, c, r, r);

            // The pointer sweeps 270 degrees, from lower left (0) to lower right (1).
            var a = (-135 + 270 * Value) * Math.PI / 180;
            // The angle runs clockwise from straight up: Value 0 gives -135 degrees, with sin and
            // cos both about -0.707, so the tip sits lower left; Value 0.5 points straight up.
            var tip = new Point(c.X + r * Math.Sin(a), c.Y - r * Math.Cos(a));
            dc.DrawLine(PointerPen, c, tip);
        }
    }
}
