// Stand-in for OpenTK.GLWpfControl: a plain element (no GL context) that raises Render each frame while visible.
using System;
using System.Windows;
using System.Windows.Media;

namespace OpenTK.Wpf
{
    public class GLWpfControlSettings
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    public class GLWpfControl : FrameworkElement
    {
        public event Action<TimeSpan>? Render;

        TimeSpan lastRenderingTime;

        public void Start(GLWpfControlSettings settings)
        {
            CompositionTarget.Rendering += OnCompositionTargetRendering;
        }

        void OnCompositionTargetRendering(object? sender, EventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            // WPF may raise Rendering more than once for the same frame.
            var now = ((RenderingEventArgs)e).RenderingTime;
            if (now == lastRenderingTime)
            {
                return;
            }

            var delta = lastRenderingTime == TimeSpan.Zero ? TimeSpan.Zero : now - lastRenderingTime;
            lastRenderingTime = now;
            Render?.Invoke(delta);
        }
    }
}
