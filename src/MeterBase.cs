using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;

namespace nplay24
{
    /// <summary>
    /// A meter drawn on its own GL control, docked in MainWindow's MeterDockPanel or floating on
    /// its FloatCanvas.
    /// </summary>
    public abstract class MeterBase : INotifyPropertyChanged
    {
        public const int FFT_SAMPLES = 16384;

        public event PropertyChangedEventHandler? PropertyChanged;

        public MeterGLWpfControl GLControl { get; }

        public static MainWindow MW => MainWindow.Instance;

        public static float[]? TheAudioBuffer => MainWindow.TheAudioBuffer;
        public static WaveFormat? TheAudioBufferWaveFormat => MainWindow.TheAudioBufferWaveFormat;
        public static WaveStream? TheAudioFileReader => MainWindow.TheAudioFileReader;
        public static MeteringSampleProvider? TheMeteringSampleProvider => MainWindow.TheMeteringSampleProvider;
        public static IWavePlayer? TheWaveOut => MainWindow.TheWaveOut;

        public Color4 ForeColor { get; set; } = Color4.White;

        /// <summary>
        /// Set by Clear; the next Render blanks the control and resets it.
        /// </summary>
        public bool ClearRequest { get; set; }

        protected Texture? Tex;

        /// <summary>
        /// The name shown in the Visualizer menu and used for the meter's line in the config.
        /// </summary>
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// A float-only meter never docks.
        /// </summary>
        public bool IsFloatOnly { get; set; }

        public Rect FloatingRectBackup { get; set; } = Rect.Empty;
        public double AngleBackup { get; set; }
        public double AngleXBackup { get; set; }
        public double AngleYBackup { get; set; }
        public int ZIndexBackup { get; set; }

        private bool isEnabled = true;
        private bool isFloating;
        private Rect floatingRect = Rect.Empty;
        private double angle;
        private double angleX;
        private double angleY;
        private int zIndex;

        private bool dragging;
        private Point dragStart;
        private Rect dragRect;

        protected MeterBase(MeterGLWpfControl control)
        {
            GLControl = control;
            control.Meter = this;
            control.Render += t =>
            {
                // The meters' fades and text need alpha blending, which GL starts with off.
                GL.Enable(EnableCap.Blend);
                Render(t);
            };

            var menu = new ContextMenu();
            var floatItem = new MenuItem { Header = "Float" };
            floatItem.Click += (s, e) =>
            {
                IsFloating = true;
                BringToFront();
            };
            var dockItem = new MenuItem { Header = "Dock" };
            dockItem.Click += (s, e) => IsFloating = false;
            var hideItem = new MenuItem { Header = "Hide" };
            hideItem.Click += (s, e) => IsEnabled = false;
            menu.Items.Add(floatItem);
            menu.Items.Add(dockItem);
            menu.Items.Add(hideItem);
            // WPF opens it on a right click.
            control.ContextMenu = menu;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Redraws, so that a new ForeColor shows while paused.
        /// </summary>
        public void SetColor()
        {
            GLControl.InvalidateVisual();
        }

        public virtual void Clear()
        {
            ClearRequest = true;
            GLControl.InvalidateVisual();
        }

        public virtual void InitVars()
        {
        }

        /// <summary>
        /// Runs each frame before drawing.
        /// </summary>
        public virtual void Execute()
        {
        }

        /// <summary>
        /// Runs once for each new track.
        /// </summary>
        public virtual void SetTexture()
        {
        }

        public abstract void Render(TimeSpan obj);

        public TimeSpan GetMeteringTime()
        {
            return MW.GetMeteringTime();
        }

        /// <summary>
        /// The note number of the strongest bin, the bins being SampleRate / 2 / fft.Length Hz
        /// apart. Bin 0 (DC) is skipped.
        /// </summary>
        public static float getMaxKey(float[] fft)
        {
            var format = TheAudioBufferWaveFormat;
            if (format == null) return 0;
            var best = 1;
            for (int i = 2; i < fft.Length; i++)
            {
                if (fft[i] > fft[best]) best = i;
            }
            return Util.GetNoteNumber_5(best * (format.SampleRate / 2.0 / fft.Length));
        }

        /// <summary>
        /// One hue per pitch class: note % 12 goes round the colour wheel, C at red.
        /// </summary>
        public static Color4 getKeyColor(float note, float s, float v)
        {
            var h = (note % 12 + 12) % 12 / 12f;
            return Color4.FromHsv(new System.Numerics.Vector4(h, s, v, 1));
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                GLControl.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Moves the control between the dock panel and the floating canvas. Docking keeps the
        /// floating placement in the backups; floating again takes it back.
        /// </summary>
        public bool IsFloating
        {
            get => isFloating;
            set
            {
                if (IsFloatOnly) value = true;
                if (isFloating == value) return;

                var c = GLControl;
                (c.Parent as Panel)?.Children.Remove(c);
                if (value)
                {
                    isFloating = true;
                    MW.FloatCanvas.Children.Add(c);
                    if (FloatingRectBackup.IsEmpty)
                    {
                        DoFloatInitialSize();
                    }
                    else
                    {
                        floatingRect = FloatingRectBackup;
                        angle = AngleBackup;
                        angleX = AngleXBackup;
                        angleY = AngleYBackup;
                        zIndex = ZIndexBackup;
                    }
                    applyFloating();
                }
                else
                {
                    FloatingRectBackup = floatingRect;
                    AngleBackup = angle;
                    AngleXBackup = angleX;
                    AngleYBackup = angleY;
                    ZIndexBackup = zIndex;
                    isFloating = false;

                    c.Width = double.NaN;
                    c.Height = double.NaN;
                    c.RenderTransform = Transform.Identity;
                    Panel.SetZIndex(c, 0);

                    // Docked meters keep the order of MainWindow.Meters.
                    var dock = MW.MeterDockPanel;
                    var index = 0;
                    foreach (var m in MW.Meters)
                    {
                        if (m == this) break;
                        if (m.GLControl.Parent == dock) index++;
                    }
                    dock.Children.Insert(index, c);
                }
                OnPropertyChanged();
            }
        }

        public Rect FloatingRect
        {
            get => floatingRect;
            set
            {
                floatingRect = value;
                applyFloating();
            }
        }

        /// <summary>
        /// Rotation in degrees about the centre while floating.
        /// </summary>
        public double Angle
        {
            get => angle;
            set
            {
                angle = value;
                applyFloating();
            }
        }

        /// <summary>
        /// Horizontal skew in degrees while floating.
        /// </summary>
        public double AngleX
        {
            get => angleX;
            set
            {
                angleX = value;
                applyFloating();
            }
        }

        /// <summary>
        /// Vertical skew in degrees while floating.
        /// </summary>
        public double AngleY
        {
            get => angleY;
            set
            {
                angleY = value;
                applyFloating();
            }
        }

        public int ZIndex
        {
            get => zIndex;
            set
            {
                zIndex = value;
                applyFloating();
            }
        }

        private void applyFloating()
        {
            if (!isFloating) return;
            var c = GLControl;
            Canvas.SetLeft(c, floatingRect.X);
            Canvas.SetTop(c, floatingRect.Y);
            c.Width = floatingRect.Width;
            c.Height = floatingRect.Height;
            var tg = new TransformGroup();
            tg.Children.Add(new SkewTransform(angleX, angleY));
            tg.Children.Add(new RotateTransform(angle));
            c.RenderTransformOrigin = new Point(0.5, 0.5);
            c.RenderTransform = tg;
            Panel.SetZIndex(c, zIndex);
        }

        /// <summary>
        /// The placement a meter floats at when it has none saved: each meter a little below and
        /// right of the one before, float-only ones square.
        /// </summary>
        public void DoFloatInitialSize()
        {
            var offset = 24 * Math.Max(0, MW.Meters.IndexOf(this));
            angle = 0;
            angleX = 0;
            angleY = 0;
            FloatingRect = IsFloatOnly
                ? new Rect(40 + offset, 60 + offset, 300, 300)
                : new Rect(40 + offset, 60 + offset, 480, 160);
        }

        public void BringToFront()
        {
            var top = MW.Meters.Where(m => m != this).Select(m => m.ZIndex).DefaultIfEmpty(0).Max();
            if (ZIndex <= top) ZIndex = top + 1;
        }

        /// <summary>
        /// Mouse input outside edit mode, for meters that take clicks (the keyboard).
        /// </summary>
        public virtual void OnMouseDown(MouseButtonEventArgs e)
        {
        }

        public virtual void OnMouseMove(MouseEventArgs e)
        {
        }

        public virtual void OnMouseUp(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// In edit mode a left drag moves a floating meter. MeterGLWpfControl sends edit-mode input
        /// here for every meter, whatever its overrides do with clicks.
        /// </summary>
        public void DragMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || !MW.IsEditMode || !IsFloating) return;
            BringToFront();
            dragging = true;
            dragStart = e.GetPosition(MW.FloatCanvas);
            dragRect = FloatingRect;
            GLControl.CaptureMouse();
            e.Handled = true;
        }

        public void DragMouseMove(MouseEventArgs e)
        {
            if (!dragging) return;
            var d = e.GetPosition(MW.FloatCanvas) - dragStart;
            FloatingRect = new Rect(dragRect.X + d.X, dragRect.Y + d.Y, dragRect.Width, dragRect.Height);
        }

        public void DragMouseUp(MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            GLControl.ReleaseMouseCapture();
        }

        /// <summary>
        /// In edit mode the wheel resizes a floating meter about its centre.
        /// </summary>
        public virtual void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (!MW.IsEditMode || !IsFloating) return;
            var k = e.Delta > 0 ? 1.1 : 1 / 1.1;
            var r = FloatingRect;
            var w = r.Width * k;
            var h = r.Height * k;
            FloatingRect = new Rect(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
            e.Handled = true;
        }
    }
}
