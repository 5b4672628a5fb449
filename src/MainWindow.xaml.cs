/*
 * A partial of the main window holding equal-tempered pitch helpers, colour helpers for meters and
 * spectra, two menu handlers, and the saving and loading of settings. Settings are kept as one
 * "Key value" line each in a text file under the user's local application data folder. SaveConfig
 * makes sure the folder exists, builds the text with createConfigText and writes it over the file.
 * loadConfig reads the file back as lines and hands them to loadConfigLines. The window and meter
 * settings follow a "#NPLAY24_METER" marker, so createConfigText can emit that section alone.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using nplay24.Properties;
using NAudio.Wave;
using NAudio.Wave.Asio;
using NAudio.Wave.SampleProviders;
using OpenTK.Mathematics;
using Path = System.IO.Path;

namespace nplay24;

/// <summary>
///     MainWindow.xaml の相互作用ロジック
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Converts KeyColor to HSV and straight back, then gives the result to every meter in Meters.
    /// ForeColor is set before SetColor is called on each meter.
    /// </summary>
    private void updateMetersColor()
    {
        var col = Color4.FromHsv(Color4.ToHsv(KeyColor));
        foreach (var meter in Meters)
        {
            meter.ForeColor = col;
            meter.SetColor();
        }
    }


    /// <summary>
    /// Same curve as GetFreq but shifted down half a semitone, so the result is the lower edge of
    /// the note's band. For example, with Tuning 440, note 69 gives 440 * 2^(-0.5/12), about 427.5
    /// Hz.
    /// </summary>
    public static double GetFreq_5(int notenumber)
    {
        return Tuning * Math.Pow(2, (notenumber - 69.5) / 12);
    }

    /// <summary>
    /// Tuning is the frequency of note 69, and each 12 notes double it. With Tuning 440, note 81
    /// gives 880 and note 57 gives 220.
    /// </summary>
    public static double GetFreq(double notenumber)
    {
        return Tuning * Math.Pow(2, (notenumber - 69) / 12);
    }

    /// <summary>
    /// Inverse of GetFreq, with 0.5 added before the int cast. The cast truncates, so positive
    /// results are rounded to the nearest note. For example, a frequency 0.4 semitone above note 69
    /// gives 69.9, which becomes 69.
    /// </summary>
    public static int GetNoteNumber(double freq)
    {
        return (int)(Math.Log(freq / Tuning, 2) * 12 + 69.5);
    }

    /// <summary>
    /// Same value as GetNoteNumber before truncation, so the 0.5 offset is kept and the edges
    /// between notes fall on whole numbers.
    /// </summary>
    public static double GetNoteNumberDouble(double freq)
    {
        return Math.Log(freq / Tuning, 2) * 12 + 69.5;
    }

    /// <summary>
    /// Exact fractional note number with no offset, the true inverse of GetFreq.
    /// </summary>
    public static double GetNoteNumberDouble_0(double freq)
    {
        return Math.Log(freq / Tuning, 2) * 12 + 69;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName lets a property setter call this with no argument and still report its own
    /// name.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this,
            new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Picks one of 12 rainbowColor entries by pitch class. Adding 240 keeps the left operand
    /// non-negative for note numbers down to -240, since C# % keeps the sign of the dividend. For
    /// example, note 69 gives 309 % 12 = 9.
    /// </summary>
    private Color4 getColor(double freq)
    {
        var nth = (240 + GetNoteNumber(freq)) % 12;
        return rainbowColor[nth];
    }

    /// <summary>
    /// Linear blend from color0 at v = 0 to keyColor at v = 1, with alpha fixed at 1. Values of v
    /// outside 0..1 extrapolate past either end.
    /// </summary>
    private Color4 getColor2(double freq, float v)
    {
        var c = keyColor;

        var r = (c.R - color0.R) * v + color0.R;
        var g = (c.G - color0.G) * v + color0.G;
        var b = (c.B - color0.B) * v + color0.B;
        return new Color4(r, g, b, 1);
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Nplay24 (c) 2024-2026 Jane Example");
    }

    public static string GetConfigDirectory()
    {
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nplay24");
    }

    private string getConfigFile()
    {
        return System.IO.Path.Combine(GetConfigDirectory(), "Nplay24.txt");
    }

    /// <summary>
    /// A failure to create the folder is only shown to the user, not thrown. The write that follows
    /// in SaveConfig then reports its own error.
    /// </summary>
    private void createConfigDirectory()
    {
        var dir = GetConfigDirectory();
        if (System.IO.Directory.Exists(dir) == false)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }

    /// <summary>
    /// Booleans are written through ToString as True or False, and enums as their int value. With
    /// meteronly true, only the section from the marker onward is produced.
    /// </summary>
    private string createConfigText(bool meteronly = false)
    {
        var conf = new StringBuilder();
        if (meteronly == false)
        {
            conf.AppendLine($"CurrentDirectory {CurrentDirectory}");
            conf.AppendLine($"ShuffleRootFolder {ShuffleAllRootFolder}");
            if (String.IsNullOrEmpty(CurrentFilePath) == false)
            {
                conf.AppendLine($"File {CurrentFilePath}");
            }

            // Entries are joined with "|", and a separator is left after the last one as well.
            if (RecentFiles.Count > 0)
            {
                conf.Append($"RecentFiles ");
                foreach (var f in RecentFiles)
                {
                    conf.Append(f);
                    conf.Append("|");
                }

                conf.AppendLine("");
            }

            if (RecentlyOpenedDirPaths.Count > 0)
            {
                conf.Append($"RecentlyOpenedDirPaths ");
                foreach (var f in RecentlyOpenedDirPaths)
                {
                    conf.Append(f);
                    conf.Append("|");
                }

                conf.AppendLine("");
            }

            conf.AppendLine($"RepeatMode2 {(int)RepeatMode}");

            var row0 = new StringBuilder();
            // Star rows and columns store their star factor, and Auto or pixel sizes store -1, so
            // only the proportions of the star parts are kept.
            foreach (var rdef in ControlPanel.RowDefinitions) row0.Append(rdef.Height.IsStar == false ? "-1 " : rdef.Height.Value + " ");
            conf.AppendLine($"RowDefinitionsA {row0}");
            var col0 = new StringBuilder();
            foreach (var rdef in ControlPanel.ColumnDefinitions) col0.Append(rdef.Width.IsStar == false ? "-1 " : rdef.Width.Value + " ");

            conf.AppendLine($"ColumnDefinitionsA {col0}");

            var row2 = new StringBuilder();
            foreach (var rdef in ControlPanel2.RowDefinitions) row2.Append(rdef.Height.IsStar == false ? "-1 " : rdef.Height.Value + " ");

            conf.AppendLine($"RowDefinitions2A {row2}");
            var col2 = new StringBuilder();
            foreach (var rdef in ControlPanel2.ColumnDefinitions) col2.Append(rdef.Width.IsStar == false ? "-1 " : rdef.Width.Value + " ");

            conf.AppendLine($"ColumnDefinitions2A {col2}");

            conf.AppendLine($"FromSubDirectory {FromSubDirectory}");
            conf.AppendLine($"IsStereoDisplay {IsStereoDisplay}");

            conf.AppendLine($"IsStemPlayMode {IsStemPlayMode}");
            conf.AppendLine($"PlayMode {(int)PlayMode}");

            conf.AppendLine($"BrowserC0 {BrowserView1.Col0.Width.Value}");
            conf.AppendLine($"BrowserC1 {BrowserView1.Col1.Width.Value}");
            conf.AppendLine($"BrowserC2 {BrowserView1.Col2.Width.Value}");
            conf.AppendLine($"BrowserSortMode {(int)BrowserView.SortMode}");

            conf.AppendLine($"FolderShuffleRecursive {FolderShuffleRecursive}");

            conf.AppendLine($"MeshMeter.CamDist {MeshMeter.CamDist}");
            conf.AppendLine($"MeshMeter.CamDY {MeshMeter.CamDY}");
            conf.AppendLine($"MeshMeter.RotY {MeshMeter.RotY}");

            conf.AppendLine($"TimerPriority {TimerPriority}");
            conf.AppendLine($"DesiredLatency {DesiredLatency}");

            conf.AppendLine($"FrameRate {FrameRate}");
            conf.AppendLine($"RewindTime {RewindTime}");
            conf.AppendLine($"AutoRewindTime {AutoRewindTime}");

            conf.AppendLine($"SoundDeviceName2 {SoundDeviceNameText}");
            conf.AppendLine($"IsLoudnessNormalization {IsLoudnessNormalization}");
            conf.AppendLine($"LoudnessTarget_dB {LoudnessTarget_dB}");

            conf.AppendLine($"IsSingleClickPlay {IsSingleClickPlay}");
            conf.AppendLine($"IsPreviewEnabled {IsPreviewEnabled}");
            conf.AppendLine($"IsFifth {IsFifth}");
            conf.AppendLine($"IsWasapiExclusiveMode {IsWasapiExclusiveMode}");
            conf.AppendLine($"TimingCompensationMilliSec {TimingCompensationMilliSec}");
            conf.AppendLine($"AsioVolume {AsioVolume}");

            conf.AppendLine($"BPFFreqValue {BPFFreqValue}");
            conf.AppendLine($"BPFQValue {BPFQValue}");

            conf.AppendLine($"TypeFaceText {TypeFaceText}");
        }

        // A blank line and the marker start the window and meter section, which is written in both
        // modes.
        conf.AppendLine();
        conf.AppendLine("#NPLAY24_METER");
        // Size and position keys are left out of the file entirely while the window is minimized
        // or maximized. The values are truncated to whole pixels.
        if (WindowState == WindowState.Normal)
        {
            conf.AppendLine($"Width {(int)Width}");
            conf.AppendLine($"Height {(int)Height}");
            conf.AppendLine($"Left {(int)Left}");
            conf.AppendLine($"Top {(int)Top}");
        }

        // An open album window records its size and place only in its own Closing, which runs later.
        var album = AlbumArtWindow.Instance;
        if (album != null)
        {
            AlbumArtWindow.SWidth = album.Width;
            AlbumArtWindow.SHeight = album.Height;
            AlbumArtWindow.STop = album.Top;
            AlbumArtWindow.SLeft = album.Left;
        }
        // Records whether the album window is open now. The size and place keys come from the
        // static fields, so the last known values are kept even while it is closed.
        conf.AppendLine($"AlbumWindow {AlbumArtWindow.Instance != null}");
        conf.AppendLine($"AlbumWidth {AlbumArtWindow.SWidth}");
        conf.AppendLine($"AlbumHeight {AlbumArtWindow.SHeight}");
        conf.AppendLine($"AlbumLeft {AlbumArtWindow.SLeft}");
        conf.AppendLine($"AlbumTop {AlbumArtWindow.STop}");


        conf.AppendLine($"KeyColor {KeyColor.R} {KeyColor.G} {KeyColor.B}");
        conf.AppendLine($"AutoColorRandomize {AutoColorRandomize}");
        conf.AppendLine($"KeyColorEffect {KeyColorEffect}");
        conf.AppendLine($"BeatEffect {BeatEffect}");
        conf.AppendLine($"GamingEffect {GamingEffect}");
        conf.AppendLine($"IsLissajous {IsLissajous}");


        conf.AppendLine($"IsEnabledController {IsEnabledController}");
        conf.AppendLine($"IsEnabledFileBrowser {IsEnabledFileBrowser}");

        conf.AppendLine($"DimValue {DimValue}");
        conf.AppendLine($"BrightnessValueBackup {BrightnessValueBackup}");


        conf.AppendLine($"PhaseMeter_PhaseFactor {PhaseMeter.PhaseMeter_PhaseFactor}");

        conf.AppendLine($"MeshMeter_Autocam {MeshMeter.MeshMeter_Autocam}");


        foreach (var m in Meters)
        {
            // A disabled meter cannot stay floating: it is docked here, which changes live state
            // as a side effect of building the text.
            if (m.IsEnabled == false && m.IsFloating)
            {
                m.IsFloating = false;
            }

            // A floating meter saves its current rectangle, angles and z-order, and a docked one
            // saves the backup copies. The line holds eleven comma-separated fields, starting with
            // the display name.
            var rect = m.IsFloating ? m.FloatingRect : m.FloatingRectBackup;
            conf.AppendLine(
                $"Meter {m.DisplayName},{m.IsEnabled},{m.IsFloating},{rect.X},{rect.Y},{rect.Width},{rect.Height},{(m.IsFloating ? m.Angle : m.AngleBackup)},{(m.IsFloating ? m.AngleX : m.AngleXBackup)},{(m.IsFloating ? m.AngleY : m.AngleYBackup)},{(m.IsFloating ? m.ZIndex : m.ZIndexBackup)}");
        }

        conf.AppendLine($"IsNplay25Mode {IsNplay25Mode}");

        return conf.ToString();
    }

    /// <summary>
    /// The folder is created first because File.WriteAllText does not create missing directories.
    /// Any write error is shown in a message box and the old file may remain.
    /// </summary>
    private void SaveConfig()
    {
        createConfigDirectory();
        var path = getConfigFile();
        var conf = createConfigText();
        try
        {
            File.WriteAllText(path, conf);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message);
        }
    }

    private void loadConfig()
    {
        var path = getConfigFile();
        // With no file yet, or if reading fails, the method returns quietly and the current
        // settings stay as they are.
        if (File.Exists(path) == false)
        {
            return;
        }

        string[] conf = null;
        try
        {
            conf = File.ReadAllLines(path);
        }
        catch
        {
            return;
        }

        // All parsing of keys and values happens in loadConfigLines, which receives the whole file
        // as lines.
        loadConfigLines(conf);
    }
}
