/*
 * Holds the main window's settings with their defaults and restores them from saved text lines.
 * loadConfigLines splits each line at its first space into a key and a value and passes both to
 * applyConfigValue, which parses the value and sets the matching property, field or static member.
 * Values that pack several numbers go through loadStars (grid star sizes) and loadMeter (meter
 * placement). Lines are applied in order, so a key given twice keeps its last value, and Meter
 * lines repeat, one per meter.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using OpenTK.Mathematics;

namespace nplay24;

public partial class MainWindow
{
    public string CurrentDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    public string ShuffleAllRootFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

    /// <summary>
    /// Nextsong, neighbourInBrowser and randomFile read the backing field directly; this setter
    /// raises PropertyChanged on every assignment, even when the path is unchanged.
    /// </summary>
    public string CurrentFilePath
    {
        get => currentFilePath;
        set
        {
            currentFilePath = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// renewCore keeps this most recent first and trims it to MaxRecentFiles (10); a loaded list
    /// longer than that is only trimmed when the next track opens.
    /// </summary>
    public List<string> RecentFiles { get; set; } = new List<string>();
    public List<string> RecentlyOpenedDirPaths { get; set; } = new List<string>();
    public bool FolderShuffleRecursive { get; set; } = true;
    public DispatcherPriority TimerPriority { get; set; } = DispatcherPriority.Render;
    /// <summary>
    /// In milliseconds: the buffer length asked of WASAPI and MME outputs, and for those outputs
    /// also the latency GetMeteringTime subtracts from the reader time.
    /// </summary>
    public int DesiredLatency { get; set; } = 100;
    public int FrameRate { get; set; } = 60;
    public double RewindTime { get; set; } = 5;
    /// <summary>
    /// Seconds Play steps back when resuming from a pause; the result is clamped at zero, so
    /// resuming 0.5 s in restarts at 0.
    /// </summary>
    public double AutoRewindTime { get; set; } = 1;
    /// <summary>
    /// "MME", "WASAPI" or "ASIO:" plus a driver name, as createDeviceMenu lists them; createOutput
    /// treats any other text as MME.
    /// </summary>
    public string SoundDeviceNameText { get; set; } = "MME";

    private bool isLoudnessNormalization;
    public bool IsLoudnessNormalization
    {
        get => isLoudnessNormalization;
        set
        {
            isLoudnessNormalization = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// onMonitor turns this into a gain of at most 1: at a level of -8 dB the gain is 10^((-14 -
    /// -8) / 20) ≈ 0.5, while at -20 dB the formula gives 2 and is capped to 1.
    /// </summary>
    public double LoudnessTarget_dB { get; set; } = -14;
    public bool IsSingleClickPlay { get; set; }
    public bool IsPreviewEnabled { get; set; }
    public bool IsFifth { get; set; }
    public bool IsWasapiExclusiveMode { get; set; }
    /// <summary>
    /// Added to the output latency in GetMeteringTime, so a positive value moves the heard time
    /// further from the reader time.
    /// </summary>
    public double TimingCompensationMilliSec { get; set; }
    /// <summary>
    /// updateVolume multiplies this in only while the output is an AsioOut.
    /// </summary>
    public double AsioVolume { get; set; } = 1;
    public double BPFFreqValue { get; set; } = 1000;
    public double BPFQValue { get; set; } = 1;
    public bool AutoColorRandomize { get; set; }
    public bool BeatEffect { get; set; }
    public bool GamingEffect { get; set; }
    public bool IsLissajous { get; set; }

    private bool isEnabledController = true;
    public bool IsEnabledController
    {
        get => isEnabledController;
        set
        {
            isEnabledController = value;
            OnPropertyChanged();
        }
    }

    private bool isEnabledFileBrowser = true;
    public bool IsEnabledFileBrowser
    {
        get => isEnabledFileBrowser;
        set
        {
            isEnabledFileBrowser = value;
            OnPropertyChanged();
        }
    }

    public double DimValue { get; set; }
    public double BrightnessValueBackup { get; set; } = 1;
    public bool IsNplay25Mode { get; set; }

    /// <summary>
    /// Set by an "AlbumWindow True" line; the window is opened once the main window has loaded.
    /// </summary>
    private bool openAlbumWindowAtStart;

    /// <summary>
    /// Reads back the "Name value" lines that createConfigText writes. Unknown keys and lines that
    /// do not parse are skipped.
    /// </summary>
    private void loadConfigLines(string[] lines)
    {
        foreach (var line in lines)
        {
            // "Width 800" gives key "Width" and value "800"; the value keeps everything after the
            // first space, so paths containing spaces survive.
            var sp = line.IndexOf(' ');
            // A line with no space, or one starting with a space, has no key and is skipped.
            if (sp <= 0) continue;
            var key = line.Substring(0, sp);
            var val = line.Substring(sp + 1);
            // The catch is per line, so one bad value skips only its own line; loadMeter may
            // already have set some backups before a later field fails.
            try
            {
                applyConfigValue(key, val);
            }
            catch (Exception)
            {
            }
        }
    }

    private void applyConfigValue(string key, string val)
    {
        // Unknown keys fall through with no effect; int.Parse and double.Parse here use the
        // current culture's number format.
        switch (key)
        {
            case "CurrentDirectory": CurrentDirectory = val; break;
            case "ShuffleRootFolder": ShuffleAllRootFolder = val; break;
            case "File": CurrentFilePath = val; break;
            // Entries are joined by '|', and empty ones are dropped, so "a|b||" gives two paths.
            case "RecentFiles": RecentFiles = new List<string>(val.Split('|', StringSplitOptions.RemoveEmptyEntries)); break;
            case "RecentlyOpenedDirPaths": RecentlyOpenedDirPaths = new List<string>(val.Split('|', StringSplitOptions.RemoveEmptyEntries)); break;
            case "RepeatMode2": RepeatMode = (RepeatModes)int.Parse(val); break;
            // The overload is picked by the collection type, rows setting Height and columns
            // setting Width.
            case "RowDefinitionsA": loadStars(ControlPanel.RowDefinitions, val); break;
            case "ColumnDefinitionsA": loadStars(ControlPanel.ColumnDefinitions, val); break;
            case "RowDefinitions2A": loadStars(ControlPanel2.RowDefinitions, val); break;
            case "ColumnDefinitions2A": loadStars(ControlPanel2.ColumnDefinitions, val); break;
            case "FromSubDirectory": FromSubDirectory = bool.Parse(val); break;
            case "IsStereoDisplay": IsStereoDisplay = bool.Parse(val); break;
            case "IsStemPlayMode": IsStemPlayMode = bool.Parse(val); break;
            case "PlayMode": PlayMode = (PlayModes)int.Parse(val); break;
            case "BrowserC0": BrowserView1.Col0.Width = new GridLength(double.Parse(val)); break;
            case "BrowserC1": BrowserView1.Col1.Width = new GridLength(double.Parse(val)); break;
            case "BrowserC2": BrowserView1.Col2.Width = new GridLength(double.Parse(val)); break;
            case "BrowserSortMode": BrowserView.SortMode = (BrowserView.SortModes)int.Parse(val); break;
            case "FolderShuffleRecursive": FolderShuffleRecursive = bool.Parse(val); break;
            case "MeshMeter.CamDist": MeshMeter.CamDist = double.Parse(val); break;
            case "MeshMeter.CamDY": MeshMeter.CamDY = double.Parse(val); break;
            case "MeshMeter.RotY": MeshMeter.RotY = double.Parse(val); break;
            // Enum.Parse takes a member name or its number; anything else throws and the line is
            // skipped.
            case "TimerPriority": TimerPriority = Enum.Parse<DispatcherPriority>(val); break;
            case "DesiredLatency": DesiredLatency = int.Parse(val); break;
            case "FrameRate": FrameRate = int.Parse(val); break;
            case "RewindTime": RewindTime = double.Parse(val); break;
            case "AutoRewindTime": AutoRewindTime = double.Parse(val); break;
            case "SoundDeviceName2": SoundDeviceNameText = val; break;
            case "IsLoudnessNormalization": IsLoudnessNormalization = bool.Parse(val); break;
            case "LoudnessTarget_dB": LoudnessTarget_dB = double.Parse(val); break;
            case "IsSingleClickPlay": IsSingleClickPlay = bool.Parse(val); break;
            case "IsPreviewEnabled": IsPreviewEnabled = bool.Parse(val); break;
            case "IsFifth": IsFifth = bool.Parse(val); break;
            case "IsWasapiExclusiveMode": IsWasapiExclusiveMode = bool.Parse(val); break;
            case "TimingCompensationMilliSec": TimingCompensationMilliSec = double.Parse(val); break;
            case "AsioVolume": AsioVolume = double.Parse(val); break;
            case "BPFFreqValue": BPFFreqValue = double.Parse(val); break;
            case "BPFQValue": BPFQValue = double.Parse(val); break;
            case "TypeFaceText": TypeFaceText = val; break;
            case "Width": Width = double.Parse(val); break;
            case "Height": Height = double.Parse(val); break;
            case "Left": Left = double.Parse(val); break;
            case "Top": Top = double.Parse(val); break;
            // Only the flag is set here; the window itself needs the loaded main window.
            case "AlbumWindow": openAlbumWindowAtStart = bool.Parse(val); break;
            case "AlbumWidth": AlbumArtWindow.SWidth = double.Parse(val); break;
            case "AlbumHeight": AlbumArtWindow.SHeight = double.Parse(val); break;
            case "AlbumLeft": AlbumArtWindow.SLeft = double.Parse(val); break;
            case "AlbumTop": AlbumArtWindow.STop = double.Parse(val); break;
            case "KeyColor":
                // Three space-separated floats, red, green and blue, with alpha fixed at 1; fewer
                // than three parts throws and the line is dropped.
                var rgb = val.Split(' ');
                KeyColor = new Color4(float.Parse(rgb[0]), float.Parse(rgb[1]), float.Parse(rgb[2]), 1);
                break;
            case "AutoColorRandomize": AutoColorRandomize = bool.Parse(val); break;
            case "KeyColorEffect": KeyColorEffect = bool.Parse(val); break;
            case "BeatEffect": BeatEffect = bool.Parse(val); break;
            case "GamingEffect": GamingEffect = bool.Parse(val); break;
            case "IsLissajous": IsLissajous = bool.Parse(val); break;
            case "IsEnabledController": IsEnabledController = bool.Parse(val); break;
            case "IsEnabledFileBrowser": IsEnabledFileBrowser = bool.Parse(val); break;
            case "DimValue": DimValue = double.Parse(val); break;
            case "BrightnessValueBackup": BrightnessValueBackup = double.Parse(val); break;
            case "PhaseMeter_PhaseFactor": PhaseMeter.PhaseMeter_PhaseFactor = double.Parse(val); break;
            case "MeshMeter_Autocam": MeshMeter.MeshMeter_Autocam = bool.Parse(val); break;
            // One Meter line per meter; each is matched to its meter by display name.
            case "Meter": loadMeter(val); break;
            case "IsNplay25Mode": IsNplay25Mode = bool.Parse(val); break;
        }
    }

    /// <summary>
    /// Star sizes are restored by position; -1 marks a fixed or auto row that keeps its XAML size.
    /// </summary>
    private static void loadStars(IList<System.Windows.Controls.RowDefinition> defs, string val)
    {
        // Values map to definitions by index and the shorter list wins: "1 -1 2" on three rows
        // gives row 0 a 1* height, leaves row 1 as it is and gives row 2 2*.
        var v = val.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < v.Length && i < defs.Count; i++)
        {
            var d = double.Parse(v[i]);
            if (d != -1) defs[i].Height = new GridLength(d, GridUnitType.Star);
        }
    }

    /// <summary>
    /// The column twin of the row overload, setting Width instead of Height.
    /// </summary>
    private static void loadStars(IList<System.Windows.Controls.ColumnDefinition> defs, string val)
    {
        var v = val.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < v.Length && i < defs.Count; i++)
        {
            var d = double.Parse(v[i]);
            if (d != -1) defs[i].Width = new GridLength(d, GridUnitType.Star);
        }
    }

    /// <summary>
    /// "name,enabled,floating,x,y,w,h,a,ax,ay,z": the placement goes to the backups, which a meter
    /// takes back when it floats. A negative or infinite width is a saved Rect.Empty.
    /// </summary>
    private void loadMeter(string val)
    {
        var v = val.Split(',');
        // A name no meter has makes the whole line a no-op.
        var m = Meters.Find(a => a.DisplayName == v[0]);
        if (m == null) return;
        // Fewer than eleven fields makes one of these index reads throw, which loadConfigLines
        // catches.
        var w = double.Parse(v[5]);
        var h = double.Parse(v[6]);
        // Rect.Empty stores negative infinite sizes, which w < 0 catches; its X and Y are then
        // never parsed, so they cannot reach the Rect constructor.
        m.FloatingRectBackup = w < 0 || h < 0 || double.IsInfinity(w) ? Rect.Empty : new Rect(double.Parse(v[3]), double.Parse(v[4]), w, h);
        m.AngleBackup = double.Parse(v[7]);
        m.AngleXBackup = double.Parse(v[8]);
        m.AngleYBackup = double.Parse(v[9]);
        m.ZIndexBackup = int.Parse(v[10]);
        // Enabled and floating are set last so that a meter which starts floating finds its saved
        // placement already in the backups.
        m.IsEnabled = bool.Parse(v[1]);
        m.IsFloating = bool.Parse(v[2]);
    }
}
