using System.Windows.Input;
using System.Windows.Media;
using OpenTK.Wpf;

namespace nplay24
{
    /// <summary>
    /// The GL surface of one meter; its mouse input goes to that meter.
    /// </summary>
    public class MeterGLWpfControl : GLWpfControl
    {
        public MeterBase? Meter { get; set; }

        public MeterGLWpfControl()
        {
            // The meters draw in immediate mode, so a 2.1 context is enough.
            Start(new GLWpfControlSettings { MajorVersion = 2, MinorVersion = 1 });
        }

        // The whole rectangle takes the mouse, drawn or not.
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            return new PointHitTestResult(this, hitTestParameters.HitPoint);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // In edit mode every meter, the keyboard too, is dragged rather than clicked.
            if (MeterBase.MW.IsEditMode) Meter?.DragMouseDown(e);
            else Meter?.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (MeterBase.MW.IsEditMode) Meter?.DragMouseUp(e);
            else Meter?.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (MeterBase.MW.IsEditMode) Meter?.DragMouseMove(e);
            else Meter?.OnMouseMove(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            Meter?.OnMouseWheel(e);
        }
    }
}
