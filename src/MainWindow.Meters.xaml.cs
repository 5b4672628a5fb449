using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace nplay24;

public partial class MainWindow
{
    public List<MeterBase> Meters { get; } = new List<MeterBase>();

    private bool isEditMode;
    private bool keyColorEffect;

    /// <summary>
    /// In edit mode floating meters are dragged with the left button and resized with the wheel.
    /// </summary>
    public bool IsEditMode
    {
        get => isEditMode;
        set
        {
            if (isEditMode == value) return;
            isEditMode = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Colours the meters by the pitch they show instead of KeyColor.
    /// </summary>
    public bool KeyColorEffect
    {
        get => keyColorEffect;
        set
        {
            if (keyColorEffect == value) return;
            keyColorEffect = value;
            OnPropertyChanged();
            // The whole-track waveform bakes the colours into its texture.
            if (TheAudioBuffer != null)
            {
                foreach (var m in Meters.OfType<FixWaveMeter>())
                {
                    m.SetTexture();
                }
            }
        }
    }

    /// <summary>
    /// One control and meter for each kind, docked in MeterDockPanel in this order; the chord
    /// wheel floats, as it needs a square.
    /// </summary>
    void createMeters()
    {
        Meters.Add(new LevelMeter(new MeterGLWpfControl()) { DisplayName = "Level" });
        Meters.Add(new FixWaveMeter(new MeterGLWpfControl()) { DisplayName = "Wave" });
        Meters.Add(new FastWaveMeter(new MeterGLWpfControl()) { DisplayName = "FastWave" });
        Meters.Add(new FixSonogramMeter(new MeterGLWpfControl()) { DisplayName = "Sonogram" });
        Meters.Add(new EQMeter(new MeterGLWpfControl()) { DisplayName = "EQ" });
        Meters.Add(new KeyboardMeter(new MeterGLWpfControl()) { DisplayName = "Keyboard" });
        Meters.Add(new ChordMeter(new MeterGLWpfControl()) { DisplayName = "Chord", IsFloatOnly = true });
        Meters.Add(new SpectrumMeter(new MeterGLWpfControl()) { DisplayName = "Spectrum" });

        foreach (var m in Meters)
        {
            if (m.IsFloatOnly)
            {
                m.IsFloating = true;
            }
            else
            {
                MeterDockPanel.Children.Add(m.GLControl);
            }
        }

        TwelveMeter.Instance = new TwelveMeter();
        updateMetersColor();
    }

    /// <summary>
    /// After a config or preset load: a meter that was already floating (a float-only one) takes
    /// the placement the load put in its backups. The others took theirs when they floated.
    /// </summary>
    void doFloatMeters()
    {
        foreach (var m in Meters)
        {
            if (!m.IsFloating || m.FloatingRectBackup.IsEmpty) continue;
            m.FloatingRect = m.FloatingRectBackup;
            m.Angle = m.AngleBackup;
            m.AngleX = m.AngleXBackup;
            m.AngleY = m.AngleYBackup;
            m.ZIndex = m.ZIndexBackup;
        }
    }

    /// <summary>
    /// Back to the size of MainWindow.xaml, centred on the work area.
    /// </summary>
    void resetWindowSize()
    {
        WindowState = WindowState.Normal;
        Width = 1000;
        Height = 720;
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }
}
