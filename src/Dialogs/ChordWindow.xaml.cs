/*
 * Shows a chord matrix of 12 keys by ChordDetectorCore.ChordCount chords, a strip of each key's
 * best chords, and one panel for the current top chord, all coloured by Render from static
 * ChordDetectorCore state. Pressing a cell pauses the main player, sounds that chord on MIDI
 * channel 0 and paints the cell red. Releasing stops the notes and resumes playback only if the
 * player was playing at press time, as recorded in isPlayed. The static Instance points at the
 * open window until it closes, when the main window's matrix flag is also turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using nplay24;
using OpenTK.Mathematics;

namespace nplay24.Dialogs;

/// <summary>
/// ChordWindow.xaml の相互作用ロジック
/// </summary>
public partial class ChordWindow : Window
{
    // リアルタイムコードネームを表示するウインドウ
    Brush[] KeyColorBrushes = new SolidColorBrush[12];
    /// <summary>
    /// Filled together with KeyColorBrushes, one entry per key index 0..11.
    /// </summary>
    System.Windows.Media.Color[] KeyColor = new System.Windows.Media.Color[12];

    /// <summary>
    /// Render reads each cell's TextBlock as Children[0], so the TextBlock must stay the first
    /// child of every Grid.
    /// </summary>
    Grid[,] grids; // [12,ChordCount] のグリッドのコールバックを持つため保持しておく
    /// <summary>
    /// Indexed [key, position in that key's best list], so each row of bestUniformGrid is one key
    /// and each column is one rank.
    /// </summary>
    Grid[,] bestGrids;

    /// <summary>
    /// Records whether the player was playing when the current press began, so the matching release
    /// knows whether to resume. Clicks that play nothing set it false, so their release resumes
    /// nothing.
    /// </summary>
    bool isPlayed = false;

    /// <summary>
    /// Item held down right now, or null. Render paints it red, and this takes precedence over the
    /// top-chord highlight.
    /// </summary>
    public ChordDetectorCore.ChordMatrixItem? ClickedChordMatrixItem;

    public static ChordWindow Instance;
    public ChordWindow()
    {
        // Render (called at the end of Init) reads KeyColorBrushes, so the brushes must exist
        // first. Init fills uniformGrid1, so it must follow InitializeComponent.
        Instance = this;
        initKeyColorBrushes();
        InitializeComponent();
        Init();
    }

    private void initKeyColorBrushes()
    {
        for (int i = 0; i < 12; i++)
        {
            // Color4 channels are floats and are scaled to bytes with truncation, so 0.5 becomes
            // 127.
            OpenTK.Mathematics.Color4 c = MeterBase.getKeyColor(i, 0.6f, 1f);
            System.Windows.Media.Color wc =
                System.Windows.Media.Color.FromArgb(255,
                    (byte)(c.R*255), (byte)(c.G*255), (byte)(c.B*255));
            KeyColor[i] = wc;
            KeyColorBrushes[i] = new SolidColorBrush(wc);
        }
    }

    private void Init()
    {
        // With Rows fixed, UniformGrid derives the column count from the children. Adding 12 cells
        // per chord gives one row per chord and one column per key.
        uniformGrid1.Rows = ChordDetectorCore.ChordCount;
        uniformGrid1.Children.Clear();

        grids = new Grid[12, ChordDetectorCore.ChordCount];
        for (int chordID = 0; chordID < ChordDetectorCore.ChordCount; chordID++)
        {
            for (int key = 0; key < 12; key++)
            {
                Grid g = new()
                {
                    Margin = new(0, 0, 0, 0),
                    Background = Brushes.Black
                };
                uniformGrid1.Children.Add(g);
                grids[key, chordID] = g;

                // vm is declared inside the loop body, so each handler captures its own item.
                ChordDetectorCore.ChordMatrixItem vm = ChordDetectorCore.ChordMatrixItems[key, chordID];
                TextBlock tb = new() {
                    Text = vm.ChordName.Text,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes.Black,
                    Foreground = Brushes.White,
                    TextAlignment = TextAlignment.Center,
                };
                g.Children.Add(tb);
                // The player state is read before Pause, so the release handler can restore it.
                // Capturing the mouse makes the release reach this same grid even if the pointer
                // has left it.
                g.MouseLeftButtonDown += (s, e) => {
                    isPlayed = MainWindow.Instance.IsPlaying;
                    MainWindow.Instance.Pause();
                    play(vm.ChordName);
                    ClickedChordMatrixItem = vm;
                    Render();
                    g.CaptureMouse();
                    e.Handled = true;
                };
                g.MouseLeftButtonUp += (s, e) => {
                    // PlayWithoutRewind is called on release only when isPlayed was true at press time;
                    // otherwise the player stays paused.
                    if (isPlayed) {
                        MainWindow.Instance.PlayWithoutRewind();
                    }
                    play_stop();
                    ClickedChordMatrixItem = null;
                    Render();
                    g.ReleaseMouseCapture();
                    e.Handled = true;
                };
            }
        }

        bestUniformGrid.Columns = ChordDetectorCore.BestChordCount;
        bestUniformGrid.Children.Clear();

        bestGrids = new Grid[12, ChordDetectorCore.BestChordCount];
        // Keys are added from 11 down to 0, so key 11 fills the top row and key 0 the bottom row.
        for (int key=11; key>=0; key--)
        {
            for (int pos = 0; pos < ChordDetectorCore.BestChordCount; pos++)
            {
                Grid g = new()
                {
                    Margin = new(0, 0, 1, 1),
                    Background = Brushes.Black
                };
                bestUniformGrid.Children.Add(g);
                bestGrids[key, pos] = g;

                TextBlock tb = new()
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    Background = Brushes.Black,
                    Foreground = Brushes.White,
                    TextAlignment = System.Windows.TextAlignment.Left,
                    Margin = new(2, 0, 0, 0)
                };
                g.Children.Add(tb);

                // key and pos are for-loop variables, which all iterations share in closures;
                // without these copies every handler would see the final loop values.
                int tmpkey = key;
                int tmppos = pos;
                g.MouseLeftButtonDown += (s, e) =>
                {
                    List<ChordDetectorCore.ChordMatrixItem> arr = ChordDetectorCore.BestChordMatrixItems[tmpkey];
                    // A key's best list can hold fewer entries than the number of columns, so a
                    // click on an empty slot does nothing, and its release resumes nothing.
                    if (arr.Count <= tmppos) { isPlayed = false; return; }

                    ChordDetectorCore.ChordMatrixItem item = arr[tmppos];
                    isPlayed = MainWindow.Instance.IsPlaying;
                    MainWindow.Instance.Pause();
                    play(item.ChordName);
                    ClickedChordMatrixItem = item;
                    Render();
                    g.CaptureMouse();
                    e.Handled = true;
                };
                g.MouseLeftButtonUp += (s, e) =>
                {
                    if (isPlayed)
                    {
                        MainWindow.Instance.PlayWithoutRewind();
                    }
                    play_stop();
                    ClickedChordMatrixItem = null;
                    Render();
                    g.ReleaseMouseCapture();
                    e.Handled = true;
                };
            }
        }

        Render();
    }

    public void Render()
    {
        for (int chordID = 0; chordID < ChordDetectorCore.ChordCount; chordID++)
        {
            for (int key = 0; key < 12; key++)
            {
                ChordDetectorCore.ChordMatrixItem cmi = ChordDetectorCore.ChordMatrixItems[key, chordID];
                TextBlock tb = (grids[key, chordID].Children[0] as TextBlock)!;

                if (cmi == ClickedChordMatrixItem)
                {
                    tb.Foreground = Brushes.White;
                    tb.Background = Brushes.Red;
                }
                else if (cmi == ChordDetectorCore.TopChordMatrixItem)
                {
                    tb.Foreground = Brushes.Black;
                    tb.Background = Brushes.DeepSkyBlue;
                }
                else
                {
                    // Intensity is expected in 0..1 and drives only the blue channel. For example,
                    // 0.5 gives a background of (0, 0, 127).
                    byte grayByte = (byte)(cmi.Intensity*255);
                    tb.Background = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(255, 0,0, grayByte));

                    // Chords with a nonzero PlayCount get cyan text, other chords get grey. The
                    // floors of 96 and 48 keep text visible on dark cells: at intensity 0.2 (byte
                    // 51) the cyan text uses 96, while the grey text stays at 51.
                    if (cmi.PlayCount != 0)
                    {
                        byte grayByte2 = System.Math.Max((byte)96, grayByte);
                        tb.Foreground = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(255, 0,grayByte2,grayByte2));
                    }
                    else
                    {
                        byte grayByte2 = System.Math.Max((byte)48, grayByte);
                        tb.Foreground = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(255, grayByte2,grayByte2, grayByte2));
                    }
                }
            }
        }

        for (int keyID = 0; keyID < 12; keyID++)
        {
            List<ChordDetectorCore.ChordMatrixItem> chordMatrixItemList = ChordDetectorCore.BestChordMatrixItems[keyID];
            // Only the first Count cells of the key's row are written, and the others keep their
            // last contents. A list longer than BestChordCount would index past bestGrids.
            for (int chordID = 0; chordID < chordMatrixItemList.Count; chordID++)
            {
                ChordDetectorCore.ChordMatrixItem? cmi = chordMatrixItemList[chordID];
                TextBlock tb = (bestGrids[keyID, chordID].Children[0] as TextBlock)!;
                // A null entry blanks the text and leaves the cell's colours as they were.
                tb.Text = cmi?.ChordName.Text;

                if (cmi != null)
                {
                    if (cmi == ClickedChordMatrixItem)
                    {
                        tb.Foreground = Brushes.White;
                        tb.Background = Brushes.Red;
                    }
                    else if (cmi == ChordDetectorCore.TopChordMatrixItem)
                    {
                        tb.Foreground = Brushes.Black;
                        tb.Background = KeyColorBrushes[keyID];
                    }
                    else
                    {
                        tb.Foreground = KeyColorBrushes[keyID];
                        tb.Background = Brushes.Black;
                    }
                }
            }
        }

        {
            // Bass picks the brush, so it must lie in 0..11.
            ChordName? chordName = ChordDetectorCore.TopChordMatrixItem?.ChordName;
            if (chordName != null)
            {
                oneChordTextBlock.Text = chordName.Text;
                oneChordGrid.Background = KeyColorBrushes[chordName.Bass];
            }
        }
    }

    /// <summary>
    /// A null chord silences channel 0. Otherwise each set bit i of the chord's Bits is an interval
    /// above the root, folded into the octave from 60. For example, key 2 with bits 0, 4 and 7
    /// sounds notes 62, 66 and 69, plus the bass note at 36 + Bass.
    /// </summary>
    private void play(ChordName? cn)
    {
        if (cn == null) {
            MainWindow.TheMidi.AllNotesOffByArray(0);
        }
        else {
            ChordStruct c = ChordDetectorCore.ChordStructs[cn.ChordIndex];
            int key = cn.Key;

            for (int i = 0; i < 12; i++)
            {
                if ((c.Bits & (1u << i)) != 0)
                {
                    MainWindow.TheMidi.NoteOn(0, 60 + ((i + key) % 12), 127);
                }
            }
            MainWindow.TheMidi.NoteOn(0, cn.Bass + 36, 127);
        }
    }

    /// <summary>
    /// Silences channel 0, the only channel play uses.
    /// </summary>
    private void play_stop()
    {
        {
            MainWindow.TheMidi.AllNotesOffByArray(0);
        }
    }
    
    /// <summary>
    /// Clearing Instance stops other code from reaching a closed window through it.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        Instance = null!;

        MainWindow.Instance.IsChordMatrixEnabled = false;
    }

    /// <summary>
    /// Lets the main window's keyboard shortcuts work while this window has focus.
    /// </summary>
    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        MainWindow.Instance.DoKeyDown(e);
    }

    /// <summary>
    /// This is bound to MouseUp rather than the left-button event, so releasing any button ends a
    /// hold started by oneChordGrid_MouseDown.
    /// </summary>
    private void oneChordGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (isPlayed)
        {
            MainWindow.Instance.PlayWithoutRewind();
        }
        play_stop();
        ClickedChordMatrixItem = null;
        Render();
        oneChordGrid.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// A left press pauses and sounds the top chord. A right press toggles playback through
    /// ClickPlayButton and sounds the chord only if that left the player paused. A middle press
    /// only toggles playback.
    /// </summary>
    private void oneChordGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed||e.RightButton == MouseButtonState.Pressed)
        {
            ChordName? chordName = ChordDetectorCore.TopChordMatrixItem?.ChordName;
            // With no top chord there is nothing to sound, so the release must not resume
            // playback.
            if (chordName == null) { isPlayed = false; return; }

            oneChordTextBlock.Text = chordName.Text;
            oneChordGrid.Background = KeyColorBrushes[chordName.Bass];

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                isPlayed = MainWindow.Instance.IsPlaying;
                MainWindow.Instance.Pause();
                play(chordName);
            }
            else
            {
                // isPlayed is read after the toggle, so the release resumes only if the toggle
                // started playback.
                MainWindow.Instance.ClickPlayButton();
                isPlayed = MainWindow.Instance.IsPlaying;
                if (MainWindow.Instance.IsPausing)
                {
                    play(chordName);
                }
            }
            ClickedChordMatrixItem = ChordDetectorCore.TopChordMatrixItem;
            Render();
            oneChordGrid.CaptureMouse();
        }
        else if (e.MiddleButton == MouseButtonState.Pressed)
        {
            MainWindow.Instance.ClickPlayButton();
            isPlayed = MainWindow.Instance.IsPlaying;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Render writes only cells that are within each best list's length, so the best cells are
    /// blanked here after the detector is reset.
    /// </summary>
    public void Clear()
    {
        ChordDetectorCore.Clear();

        foreach (Grid g in bestGrids) {
            TextBlock tb = (g.Children[0] as TextBlock)!;
            tb.Text = "";
            tb.Background = Brushes.Black;
        }

        Render();
    }

    /// <summary>
    /// A middle press anywhere in the window toggles playback. The cell handlers react only to the
    /// left button, so a middle press on them still reaches this handler.
    /// </summary>
    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.MiddleButton == MouseButtonState.Pressed)
        {
            MainWindow.Instance.ClickPlayButton();
        }
    }

    private void clearButton_Click(object sender, RoutedEventArgs e)
    {
        Clear();
    }
}
