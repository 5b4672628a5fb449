/*
 * Part of the main window that drives what is shown rather than what is played, apart from the
 * reverse-playback switch. It builds the visualizer menu from the meter list and preset list, and
 * it resets or reapplies the meter layout by clearing layout state before applying preset text. It
 * also fills the font menu, opens the chord and album-art windows, and handles clicks on the
 * twelve-note grid. Most properties raise change notifications so the XAML bindings refresh.
 * Playing time and progress are pushed in through UpdateTimerTexts, and the star flag of the
 * playing item is kept in step with the bookmark store.
 */
using Microsoft.Win32;
using NAudio.Wave;
using nplay24.Dialogs;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace nplay24;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Reverse playback is only possible when the current reader is a FloatBufferReader; for any
    /// other reader, or none, the request is rejected and the flag is stored as false.
    /// </summary>
    public bool IsReversePlay
    {
        set
        {
            if (TheAudioFileReader is FloatBufferReader fr)
            {
                isReversePlay = value;
                fr.Reverse = isReversePlay;
            }
            else
            {
                // Rejecting here means the backing field can never claim reverse playback for a
                // reader that cannot do it.
                isReversePlay = false;
            }

            // Raised even when the value was rejected, so a bound check box that was just ticked
            // reads the property again and shows false.
            OnPropertyChanged();
        }
        get => isReversePlay;
    }

    public enum SoundDeviceModes
    {
        NAudio,
        ASIO,
        WasApi
    }

    /// <summary>
    /// Rebuilds the whole visualizer menu; clearing first lets it be called again without
    /// duplicating items. Checked states, preset captions and meter colours are read once here, so
    /// they stay as they were until the menu is rebuilt.
    /// </summary>
    void createVisualizerMenu()
    {
        VisualizerMenuItem.Items.Clear();

        {
            var item = new MenuItem()
            {
                Header = "Edit Mode",
                IsCheckable = true,
                Icon = "✎"
            };
            // The binding path is resolved against the DataContext the menu item inherits, and
            // two-way mode lets the check mark both show and set edit mode.
            item.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsEditMode") { Mode = BindingMode.TwoWay });
            VisualizerMenuItem.Items.Add(item);

            VisualizerMenuItem.Items.Add(new Separator());
        }

        {
            var menu = new MenuItem()
            {
                Header = "Presets",
            };
            // n is the running index of the preset; the item whose index equals
            // currentLayoutPresetIndex is shown checked when the menu is built.
            var n = 0;
            foreach (var item in LayoutPreset.Items)
            {
                var m = new MenuItem()
                {
                    Header = item.Title,
                    IsChecked = n == currentLayoutPresetIndex
                };
                // Copied to a loop-local variable because n keeps changing; with three presets,
                // clicking the second stores 1, not the final value 3.
                var i = n;
                m.Click += (s, e) =>
                {
                    currentLayoutPresetIndex = i;
                    // LoadPreset resets the layout before applying the preset text, so presets do
                    // not pile onto the current layout.
                    LoadPreset(item.ConfigText);
                };
                menu.Items.Add(m);
                n++;
            }
            VisualizerMenuItem.Items.Add(menu);
        }

        {
            var item = new MenuItem
            {
                Header = "Next Preset",
                InputGestureText = "T"
            };
            item.Click += nextPreset_Click;
            VisualizerMenuItem.Items.Add(item);
        }

        VisualizerMenuItem.Items.Add(new Separator());
        {
            var topMenu = new MenuItem
            {
                Header = "All"
            };

            {
                // StaysOpenOnClick keeps the menu open so several bulk actions can be applied in a
                // row.
                var item = new MenuItem()
                {
                    Header = "Dock",
                    StaysOpenOnClick = true
                };
                item.Click += (s, e) =>
                {
                    foreach (var m in Meters)
                    {
                        m.IsFloating = false;
                    }
                };
                topMenu.Items.Add(item);
            }

            {
                var item = new MenuItem()
                {
                    Header = "Float",
                    StaysOpenOnClick = true
                };
                item.Click += (s, e) =>
                {
                    foreach (var m in Meters)
                    {
                        m.IsFloating = true;
                    }
                };
                topMenu.Items.Add(item);
            }

            topMenu.Items.Add(new Separator());

            {
                var item = new MenuItem()
                {
                    Header = "Show",
                    StaysOpenOnClick = true
                };
                item.Click += (s, e) =>
                {
                    foreach (var m in Meters)
                    {
                        m.IsEnabled = true;
                    }
                };
                topMenu.Items.Add(item);
            }

            {
                var item = new MenuItem()
                {
                    Header = "Hide",
                    StaysOpenOnClick = true
                };
                item.Click += (s, e) =>
                {
                    foreach (var m in Meters)
                    {
                        m.IsEnabled = false;
                    }
                };
                topMenu.Items.Add(item);
            }

            VisualizerMenuItem.Items.Add(topMenu);
        }

        VisualizerMenuItem.Items.Add(new Separator());

        foreach (var m in Meters)
        {
            // Blue marks meters that were floating when the menu was built. The meter is set as
            // DataContext so elements in the MeterMenuTemplate bind to it; FindResource throws if
            // that resource key is not found.
            var item = new MenuItem()
            {
                Header = m.DisplayName,
                Foreground = m.IsFloating ? Brushes.Blue : Brushes.Black,
                DataContext = m,
                StaysOpenOnClick = true,
                Template = VisualizerMenuItem.FindResource("MeterMenuTemplate") as ControlTemplate
            };
            VisualizerMenuItem.Items.Add(item);
        }
        VisualizerMenuItem.Items.Add(new Separator());

        {
            var item = new MenuItem()
            {
                Header = "File Browser",
                IsCheckable = true,
                StaysOpenOnClick = true
            };
            item.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsEnabledFileBrowser") { Mode = BindingMode.TwoWay });
            VisualizerMenuItem.Items.Add(item);
        }

        {
            var item = new MenuItem()
            {
                Header = "Controller",
                IsCheckable = true,
                StaysOpenOnClick = true
            };
            item.SetBinding(MenuItem.IsCheckedProperty, new Binding("IsEnabledController") { Mode = BindingMode.TwoWay });
            VisualizerMenuItem.Items.Add(item);
        }

        VisualizerMenuItem.Items.Add(new Separator());

        {
            var item = new MenuItem()
            {
                Header = "Load....",
            };
            item.Click += (s, e) =>
            {
                // The file is read completely before LoadPreset runs, so a failed read reports its
                // message and leaves the layout untouched.
                var openFileDialog = new OpenFileDialog();
                openFileDialog.DefaultExt = ".txt";
                openFileDialog.Filter = "Text(.txt)|*.txt";

                if (openFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        var text = File.ReadAllText(openFileDialog.FileName);
                        LoadPreset(text);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            };
            VisualizerMenuItem.Items.Add(item);
        }

        {
            var item = new MenuItem()
            {
                Header = "Save...",
            };
            item.Click += (s, e) =>
            {
                var saveDlg = new SaveFileDialog();
                saveDlg.DefaultExt = ".txt";
                saveDlg.Filter = "Text(.txt)|*.txt";

                if (saveDlg.ShowDialog() == true)
                {
                    // Config text is only built after the user has confirmed a target file.
                    var text = createConfigText(true);
                    try
                    {
                        File.WriteAllText(saveDlg.FileName, text);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            };
            VisualizerMenuItem.Items.Add(item);
        }
        VisualizerMenuItem.Items.Add(new Separator());

        {
            var item = new MenuItem()
            {
                Header = "Reset Layout",
            };
            item.Click += (s, e) =>
            {
                resetLayout(true);
            };
            VisualizerMenuItem.Items.Add(item);
        }
    }

    /// <summary>
    /// enabled decides whether the file browser, controller and dockable meters are shown after the
    /// reset. The menu and a middle click pass true, while LoadPreset passes false so these start
    /// disabled before the preset lines are applied.
    /// </summary>
    void resetLayout(bool enabled = true)
    {
        // Edit mode is switched off before sizes and positions are reset.
        IsEditMode = false;

        resetWindowSize();

        IsEnabledFileBrowser = enabled;
        IsEnabledController = enabled;

        foreach (var m in Meters)
        {
            // Float-only meters keep their enabled state and get their initial floating size
            // instead.
            if (m.IsFloatOnly)
            {
                m.DoFloatInitialSize();
            }
            else
            {
                m.IsEnabled = enabled;
            }
            // Every meter ends docked, and its saved floating rectangle, rotation angles and
            // z-order are cleared to Rect.Empty and zeros.
            m.IsFloating = false;
            m.FloatingRectBackup = Rect.Empty;
            m.AngleBackup = 0;
            m.AngleXBackup = 0;
            m.AngleYBackup = 0;
            m.ZIndexBackup = 0;
        }
    }

    private void DockButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns quietly if the sender is not a StackPanel or its DataContext is not a MeterBase.
        var m = (sender as StackPanel)?.DataContext as MeterBase;
        if (m == null) return;
        m.IsFloating = false;
    }
    private void FloatButton_Click(object sender, RoutedEventArgs e)
    {
        var m = (sender as StackPanel)?.DataContext as MeterBase;
        if (m == null) return;
        m.IsFloating = true;
        // A meter that has just floated is raised above the other floating meters.
        m.BringToFront();
    }

    public void LoadPreset(string text)
    {
        resetLayout(false);
        // Splits only on Environment.NewLine ("\r\n" on Windows), and None keeps empty entries.
        // For example, "A\r\n\r\nB" gives "A", "" and "B", while text using bare "\n" line breaks
        // stays one line.
        var lines = text.Split(Environment.NewLine, StringSplitOptions.None);
        loadConfigLines(lines);
        // Floating is applied last, after all config lines have set meter state.
        doFloatMeters();
    }

    public string TypeFaceText
    {
        get => typeFaceText;
        set
        {
            // The guard avoids creating a new FontFamily and raising a notification when the name
            // has not changed.
            if (typeFaceText == value) return;
            typeFaceText = value;
            OnPropertyChanged();
            // Setting FontFamily on the window lets child elements that do not set their own font
            // inherit it.
            FontFamily = new FontFamily(typeFaceText);
        }
    }

    void FontMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // The font list is built on the first opening only; later openings keep the items already
        // created, so fonts installed afterwards do not appear.
        if (fontFamilyList != null) return;

        fontFamilyList = new List<string>();
        var fonts = new System.Drawing.Text.InstalledFontCollection().Families;
        foreach (var font in fonts)
        {
            fontFamilyList.Add(font.Name);
        }

        var menu = sender as MenuItem;
        // Clears whatever items were defined before the list is filled.
        menu.Items.Clear();

        {
            var item = new MenuItem()
            {
                Header = "Default font"
            };
            item.Click += (s, e2) =>
            {
                // Goes through TypeFaceText, so the check and the window font change just as for a
                // picked family.
                TypeFaceText = "Yu Gothic UI";
            };
            menu.Items.Add(item);
            menu.Items.Add(new Separator());
        }

        foreach (var family in fontFamilyList)
        {
            // Each entry is drawn in its own typeface, and the per-iteration family variable gives
            // each click handler its own name.
            var item = new MenuItem()
            {
                Header = family,
                FontFamily = new FontFamily(family),
                Tag = family
            };
            item.Click += (s, e2) =>
            {
                TypeFaceText = family;
            };
            menu.Items.Add(item);
        }
    }

    void ResetAllSettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var r = MessageBox.Show("If you click OK, all settings will be cleared and this program will close automatically.\r\nAre you sure?", "Nplay24", MessageBoxButton.YesNo);
        if (r != MessageBoxResult.Yes) return;

        // The window is closed before the config file is deleted. A missing file is skipped, and
        // any deletion error is shown in a message box.
        this.Close();
        var configPath = getConfigFile();
        try
        {
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Chord3, Chord4, DetectedKey and BassKey follow one pattern: a notification is raised only
    /// when the text really changes.
    /// </summary>
    public string Chord3
    {
        get => chord3;
        set
        {
            if (chord3 == value) return;
            chord3 = value;
            OnPropertyChanged();
        }
    }
    public string Chord4
    {
        get => chord4;
        set
        {
            if (chord4 == value) return;
            chord4 = value;
            OnPropertyChanged();
        }
    }

    public string DetectedKey
    {
        get => detectedKey;
        set
        {
            if (detectedKey == value) return;
            detectedKey = value;
            OnPropertyChanged();
        }
    }

    public string BassKey
    {
        get => bassKey;
        set
        {
            if (bassKey == value) return;
            bassKey = value;
            OnPropertyChanged();
        }
    }

    private void EditModeButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A middle click on the edit-mode button performs a full reset with everything shown.
        if (e.MiddleButton == MouseButtonState.Pressed)
        {
            resetLayout();
            // Marking the preview event handled stops the routed event before it reaches later
            // handlers.
            e.Handled = true;
        }
    }

    private void TwUniformGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var tb = sender as TextBlock;
        if (tb == null) return;
        // Child order is reversed, so child 0 maps to 11 and child 3 maps to 8. A sender that is
        // not in the grid gives -1, and (11 + 1) % 12 turns that into 0.
        var index = 11 - TwUniformGrid.Children.IndexOf(tb);
        TwelveMeter.Instance.MouseDown( index % 12);
        // Capturing the mouse makes the matching MouseUp arrive at this TextBlock even if the
        // pointer leaves it.
        tb.CaptureMouse();
    }

    private void TwUniformGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        var tb = sender as TextBlock;
        // The index is computed the same way as on mouse down so the release goes to the same
        // note.
        var index = 11 - TwUniformGrid.Children.IndexOf(tb);
        TwelveMeter.Instance.MouseUp(index);
        tb.ReleaseMouseCapture();
    }


    public bool IsChordMatrixEnabled
    {
        get => isChordMatrixEnabled;
        set
        {
            if (isChordMatrixEnabled == value) return;
            isChordMatrixEnabled = value;
            OnPropertyChanged();

            // A window is only created when ChordWindow.Instance is null, which prevents a second
            // one. Owner ties it to this window, so it minimizes and closes with it.
            if (isChordMatrixEnabled)
            {
                if (ChordWindow.Instance == null)
                {
                    var w = new ChordWindow();
                    w.Owner = this;
                    w.Show();
                }
            }
            else
            {
                if (ChordWindow.Instance != null)
                {
                    ChordWindow.Instance.Close();
                }
            }
        }
    }

    // アルバムカバー🎨
    async private void albumCoverButton_Click(object sender, RoutedEventArgs e)
    {
        // The main window is minimized first, and the one-millisecond await lets the dispatcher
        // process that before the album window is shown.
        WindowState = WindowState.Minimized;
        await Task.Delay(1);

        if (AlbumArtWindow.Instance == null)
        {
            // The new window is not kept here; it is read back through AlbumArtWindow.Instance on
            // the next line.
            new AlbumArtWindow() { DataContext = this };
        }
        var window = AlbumArtWindow.Instance;
        // A minimized album window is restored, because Show and Activate alone would leave it
        // minimized.
        if(window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Show();
        window.Activate();
        window.Focus();
    }

    /// <summary>
    /// Unlike the left click, this leaves the main window as it is.
    /// </summary>
    private void albumCoverButton_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (AlbumArtWindow.Instance == null)
        {
            new AlbumArtWindow() { DataContext = this };
        }
        var window = AlbumArtWindow.Instance;
        window.Show();
        window.Activate();
        // Switching Topmost on and straight off brings the window to the top of the z-order
        // without keeping it always on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    public string CurrentTimeText
    {
        get => currentTimeText;
        set
        {
            if (currentTimeText == value) return;
            currentTimeText = value;
            OnPropertyChanged();
        }
    }

    public double CurrentTimeProgress
    {
        get => currentTimeProgress;
        set
        {
            if (currentTimeProgress == value) return;
            currentTimeProgress = value;
            OnPropertyChanged();
        }
    }

    public void UpdateTimerTexts()
    {
        // With no reader or no output device, both displays are cleared.
        if (TheAudioFileReader == null || TheWaveOut == null)
        {
            CurrentTimeText = "";
            CurrentTimeProgress = 0;
            return;
        }
        var currentTime = GetMeteringTime();
        // The "m" specifier gives only the minutes part of the time and the colon is escaped, so
        // 75 seconds shows "1:15" and 1:05:10 shows "5:10".
        CurrentTimeText = currentTime.ToString("m\\:ss");
        // Progress is a 0–1 fraction taken from the reader's position, while the text comes from
        // GetMeteringTime; a zero total time gives NaN or infinity.
        CurrentTimeProgress = TheAudioFileReader.CurrentTime.TotalMilliseconds / TheAudioFileReader.TotalTime.TotalMilliseconds;
    }

    public bool CurrentlyIsStar
    {
        get => currentlyIsStar;
        set
        {
            if (currentlyIsStar == value) return;
            currentlyIsStar = value;
            OnPropertyChanged();

            // The new state is written to the bookmark store, and the browser is reloaded only in
            // bookmark mode, where the list itself depends on stars.
            Bookmark.UpdateStar(PlayingBItem, currentlyIsStar);
            if (BrowserView1.IsBookmarkMode)
            {
                BrowserView1.Reload();
            }
            BrowserView1.browserGrid.Update();
        }
    }

    public BItem PlayingBItem
    {
        get => playingBItem;
        set
        {
            if (playingBItem == value) return;
            playingBItem = value;
            OnPropertyChanged();

            // A new playing item reads its star state from the bookmark store.
            UpdateCurrentlyIsStar();
        }
    }

    public void UpdateCurrentlyIsStar()
    {
        // A null item or a null path counts as not starred.
        var path = PlayingBItem?.Path;
        if (path != null)
        {
            CurrentlyIsStar = Bookmark.GetIsStar(path);
        }
        else
        {
            CurrentlyIsStar = false;
        }
    }
}
