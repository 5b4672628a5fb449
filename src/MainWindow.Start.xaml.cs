/*
 * Sets up the main window, runs it and shuts it down, and keeps the colour and pitch-class display
 * state its bindings read. The constructor registers encodings, builds meters, shortcuts and
 * menus, loads config and bookmarks, and sets DataContext last. Window_Loaded lists the startup
 * folder, starts a dispatcher timer that calls Draw each frame, opens paths that arrive through
 * ListenToPipeAsync, and opens a file given on the command line. Window_Closing saves config and
 * bookmarks before it stops playback and closes the side windows.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using nplay24.Dialogs;
using OpenTK.Mathematics;

namespace nplay24;

public partial class MainWindow
{
    private bool fromSubDirectory;
    private string totalTimeText = "";
    private bool isStereoDisplay;
    private bool isStemPlayMode;
    private RepeatModes repeatMode = RepeatModes.OFF;
    private PlayModes playMode = PlayModes.Folder;
    private bool isReversePlay;
    private string? typeFaceText;
    private string chord3 = "";
    private string chord4 = "";
    private string detectedKey = "";
    private string bassKey = "";
    private bool isChordMatrixEnabled;
    private string currentTimeText = "";
    private double currentTimeProgress;
    private bool currentlyIsStar;
    private BItem? playingBItem;
    private string currentFilePath = "";
    private List<string>? fontFamilyList;
    private Dictionary<string, RoutedEventHandler> shortcuts = new Dictionary<string, RoutedEventHandler>();
    private int currentLayoutPresetIndex = -1;
    private bool isCreatingStem;

    public static double Tuning = 440;

    private Color4 keyColor = new Color4(0.3f, 0.8f, 1f, 1f);
    private Color4 color0 = new Color4(0.05f, 0.05f, 0.05f, 1f);
    /// <summary>
    /// One colour per pitch class, index 0 being C, with the same hues the meters use.
    /// </summary>
    private Color4[] rainbowColor = Enumerable.Range(0, 12).Select(i => MeterBase.getKeyColor(i, 0.6f, 1f)).ToArray();

    /// <summary>
    /// FixBrush is derived from this value, so its change is raised here too; updateMetersColor
    /// passes the new colour on to the meters.
    /// </summary>
    public Color4 KeyColor
    {
        get => keyColor;
        set
        {
            keyColor = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FixBrush));
            updateMetersColor();
        }
    }

    /// <summary>
    /// A new brush is built on each read; toColor drops the alpha.
    /// </summary>
    public Brush FixBrush => new SolidColorBrush(toColor(KeyColor));

    private DispatcherTimer? renderTimer;

    public MainWindow()
    {
        // Set first, because meter code reaches the window through MainWindow.Instance
        // (MeterBase.MW).
        Instance = this;
        // FileUtil decodes Shift_JIS tags, which .NET only knows once the code pages are registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        InitializeComponent();
        ChordDetectorCore.Init();
        TheMidi = new Midi();
        createMeters();
        setShortcuts();
        setupStemUniformGrid();
        PlayModeComboBox.ItemsSource = Enum.GetValues<PlayModes>();
        loadConfig();
        doFloatMeters();
        Bookmark.LoadBookmarks();
        createVisualizerMenu();
        createDirMenu();
        createDeviceMenu();
        updateRecentMenu();
        // Set after loadConfig, so the first binding pass reads the loaded values.
        DataContext = this;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Falls back to CurrentDirectory when the saved file no longer exists.
        BrowserView1.LoadDirectory(File.Exists(CurrentFilePath) ? CurrentFilePath : CurrentDirectory, true, true, -1);

        // For example, a FrameRate of 60 gives a tick about every 16.7 ms.
        renderTimer = new DispatcherTimer(TimerPriority) { Interval = TimeSpan.FromSeconds(1.0 / FrameRate) };
        renderTimer.Tick += (s, e2) => Draw();
        renderTimer.Start();

        // Dispatcher.Invoke runs openFile on the window's thread, whatever thread the callback
        // comes from; the returned task is not awaited.
        _ = ListenToPipeAsync(path => Dispatcher.Invoke(() => openFile(path)));

        if (openAlbumWindowAtStart)
        {
            new AlbumArtWindow() { DataContext = this }.Show();
        }

        // args[0] is the program itself, so only the first real argument is opened and the rest
        // are ignored.
        var args = Environment.GetCommandLineArgs();
        if (args.Length > 1)
        {
            openFile(args[1]);
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        SaveConfig();
        Bookmark.SaveBookmarks();
        // The timer stops before the reader is disposed, so no later Tick runs Draw against a
        // disposed reader.
        renderTimer?.Stop();
        TheWaveOut?.Stop();
        TheWaveOut?.Dispose();
        TheAudioFileReader?.Dispose();
        AlbumArtWindow.Instance?.Close();
        ChordWindow.Instance?.Close();
    }

    /// <summary>
    /// A path from the command line or the pipe: its folder is listed, then it plays.
    /// </summary>
    private void openFile(string path)
    {
        // Strips spaces and then any surrounding quotes, so "\"song.mp3\"" becomes song.mp3.
        path = path.Trim().Trim('"');
        // A missing or unsupported path does nothing.
        if (!File.Exists(path) || !BrowserView.IsSupportedFile(path)) return;
        BrowserView1.LoadDirectory(path, true, true, -1);
        renew(path, true);
        Activate();
    }

    private void openDirectory(string dir)
    {
        // LoadDirectory's first flag leaves bookmark mode.
        BrowserView1.LoadDirectory(dir, true, true, -1);
        createDirMenu();
    }

    // The folder changes in many places (the grid, a typed path, the pipe...), so the menu is
    // brought up to date each time it opens.
    private void DirMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        createDirMenu();
    }

    private static System.Windows.Media.Color toColor(Color4 c)
    {
        // Each channel is clamped before scaling, so 1.2 gives 255 rather than wrapping; the cast
        // truncates, so 0.5 gives 127.
        return System.Windows.Media.Color.FromRgb((byte)(Math.Clamp(c.R, 0, 1) * 255), (byte)(Math.Clamp(c.G, 0, 1) * 255), (byte)(Math.Clamp(c.B, 0, 1) * 255));
    }

    /// <summary>
    /// Paints the 12 pitch-class blocks from TwelveMeter's chroma; child 0 is B and child 11 is C.
    /// </summary>
    private void updateTwelveBlocks()
    {
        var chroma = TwelveMeter.Instance?.Chroma;
        // With no TwelveMeter or no chroma yet, the blocks keep their previous colours.
        if (chroma == null) return;
        for (int pc = 0; pc < 12; pc++)
        {
            var v = (float)chroma[pc];
            // Pitch class pc is coloured by the frequency of note 60 + pc.
            var freq = GetFreq(60 + pc);
            Color4 c;
            if (KeyColorEffect)
            {
                c = getColor(freq);
                // The channels are scaled by the chroma value, so v = 0.5 halves the brightness
                // while alpha stays 1.
                c = new Color4(c.R * v, c.G * v, c.B * v, 1);
            }
            else
            {
                c = getColor2(freq, v);
            }
            ((TextBlock)TwUniformGrid.Children[11 - pc]).Background = new SolidColorBrush(toColor(c));
        }
    }

    private void createStemMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var path = CurrentFilePath;
        // The track is renewed only when createStem succeeds and stem play mode is on.
        if (createStem(path, force: true) && IsStemPlayMode)
        {
            renew(path, true);
        }
    }

    private void deleteStemMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var item = BrowserView1.GetCurrentItem();
        // Acts on the selected browser item, which may differ from the playing file that
        // createStem uses; with no selection, or a folder selected, nothing happens.
        if (item == null || item.IsDir) return;
        deleteStemCore(new List<string> { item.Path });
    }
}
