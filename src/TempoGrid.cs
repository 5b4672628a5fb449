using System;
using System.Windows;
using System.Windows.Media;

namespace nplay24
{
    /// <summary>
    /// Four beat cells of a bar at CurrentTempo, the current beat lit.
    /// </summary>
    public class TempoGrid : FrameworkElement
    {
        // Metering time of the first beat of a bar.
        private TimeSpan origin = TimeSpan.Zero;

        private static readonly Brush OnBrush = Brushes.White;
        private static readonly Brush OffBrush = new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40));

        /// <summary>
        /// Makes now the first beat of a bar.
        /// </summary>
        public void Reset()
        {
            origin = MainWindow.Instance.GetMeteringTime();
        }

        /// <summary>
        /// Position in the current 4-beat bar, 0..1; 0 when no tempo is known.
        /// </summary>
        public double Current
        {
            get
            {
                var tempo = MainWindow.Instance.CurrentTempo;
                if (tempo <= 0) return 0;
                var beats = (MainWindow.Instance.GetMeteringTime() - origin).TotalSeconds * tempo / 60.0;
                var bar = beats / 4.0;
                // Before the origin (after a seek back) it still runs 0..1.
                return bar - Math.Floor(bar);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth / 4;
            var h = ActualHeight;
            // Transparent background so the whole area takes the mouse.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, h));
            if (w <= 2 || h <= 2) return;

            var lit = MainWindow.Instance != null && MainWindow.Instance.CurrentTempo > 0 ? (int)(Current * 4) : -1;
            for (int i = 0; i < 4; i++)
            {
                dc.DrawRectangle(i == lit ? OnBrush : OffBrush, null, new Rect(i * w + 1, 1, w - 2, h - 2));
            }
        }
    }
}
