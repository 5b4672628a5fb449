/*
 * A small companion window for a music player, whose buttons, seek bar and menus all forward to
 * the shared main window found through MainWindow.Instance. Its size and position live in static
 * properties, so each new instance opens where the last one was closed, and the static Instance
 * points at the one open window. On the grid, a left click that never moves toggles playback, a
 * press dragged more than 3 pixels moves the window, and a right press builds a menu of favourites
 * and browser files. Clicking or dragging on the progress bar seeks by the pointer's fraction of
 * the bar width, and a 200 ms timer refreshes the main window's time texts while this window is
 * loaded. Dropping a supported file loads it into the browser and hands it to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TagLib.Matroska;

namespace nplay24
{
    /// <summary>
    /// AlbumArtWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AlbumArtWindow : Window
    {
        public AlbumArtWindow()
        {
            InitializeComponent();
            // The geometry comes from the static S* properties that Window_Closing fills, so the
            // first window uses 450 by 512 at (10,10) and later ones reuse the last closed
            // window's bounds.
            this.Width = SWidth;
            this.Height = SHeight;
            this.Top = STop;
            this.Left = SLeft;
            // Instance is cleared again in both Window_Closing and Window_Closed.
            Instance = this;
        }

        /// <summary>
        /// The main window is looked up on each use, so this is null whenever MainWindow.Instance
        /// is.
        /// </summary>
        public MainWindow? MW => MainWindow.Instance;

        public static AlbumArtWindow? Instance { get; set; }

        public static double SWidth { get; set; } = 450;
        public static double SHeight { get; set; } = 512;
        public static double STop { get; set; } = 10;
        public static double SLeft { get; set; } = 10;

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The geometry is saved while the window still exists, so the next AlbumArtWindow can
            // restore it.
            SWidth = this.Width;
            SHeight = this.Height;
            STop = this.Top;
            SLeft = this.Left;
            Instance = null;
            // A minimized main window is restored first so that Activate and Focus can bring it
            // back into view.
            if (MW?.WindowState == WindowState.Minimized)
            {
                MW.WindowState = WindowState.Normal;
            }
            MW?.Activate();
            // Switching Topmost on and then off raises the main window above other windows without
            // leaving it pinned on top.
            MW!.Topmost = true;
            MW!.Topmost = false;
            MW.Focus();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Instance = null;
        }

        private void PrevButton_Click(object sender, RoutedEventArgs e)
        {
            // -1 and 1 step one track back or forward through Nextsong.
            MW?.Nextsong(-1);
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            MW?.ClickPlayButton();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            MW?.Nextsong(1);
        }

        /// <summary>
        /// startPoint holds where the left press began, so Grid_MouseMove can measure the drag
        /// distance. mouseMode carries the press state from MouseDown through MouseMove to MouseUp.
        /// </summary>
        private Point startPoint;
        private bool isDragging;
        private MouseModes mouseMode = MouseModes.Default;
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Presses are ignored while a context menu is open. Ctxmenu_Closed sets ctxmenu back
            // to null.
            if (ctxmenu != null) { return; }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                startPoint = e.GetPosition(this);
                // DragStandby means pressed but not yet moved. MouseUp in this state counts as a
                // click, and a move past 3 pixels turns it into a window drag.
                mouseMode = MouseModes.DragStandby;
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                showContextMenu();
            }
        }
        /// <summary>
        /// A fresh menu is built on each call: a favourites submenu if there are any bookmarks,
        /// then a separator, one entry per file in the browser list, another separator and Cancel.
        /// </summary>
        private void showContextMenu()
        {
            bool IsFavEnabled = true;
            bool IsBrowserEnabled = true;

            ctxmenu = new ContextMenu();
            ctxmenu.Closed += Ctxmenu_Closed;

            MainWindow? mw = MainWindow.Instance;
            List<BItem>? bitems = mw?.BrowserView1?.BItems;
            // Without a browser item list no menu is built or opened, so ctxmenu is reset at once.
            if (bitems == null) { ctxmenu = null; return; }
            if (IsFavEnabled && Bookmark.BookmarkDic.Count > 0)
            {
                MenuItem fav = new MenuItem();
                fav.Header = "Favorites";
                List<BItem> favorites = Bookmark.BookmarkDic
                    .Select(a => a.Value).ToList();
                // Favourites are listed in order of DisplayName so the submenu does not follow
                // dictionary order.
                favorites.Sort((a, b) =>
                {
                    return string.Compare(a.DisplayName, b.DisplayName);
                });
                foreach (BItem b in favorites)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = b.DisplayName;
                    mi.InputGestureText = b.Artist;
                    // The favourite that matches CurrentFilePath is marked as playing, and every
                    // other favourite gets a heart.
                    if (mw!.CurrentFilePath == b.Path)
                    {
                        mi.Icon = "▶";
                    }
                    else
                    {
                        mi.Icon = "♥";
                    }
                    mi.Click += (s, e) =>
                    {
                        // Bookmark mode is switched on before renew is called, so the browser is
                        // already in that mode when the chosen path arrives.
                        MW!.BrowserView1.IsBookmarkMode = true;
                        mw.renew(b.Path, true); };
                    fav.Items.Add(mi);
                }

                ctxmenu.Items.Add(fav);
                ctxmenu.Items.Add(new Separator());

            }


            if (IsBrowserEnabled)
            {
                foreach (BItem b in bitems!)
                {
                    // Directories are skipped. A starred file that is playing shows both marks, a
                    // starred file shows a heart, and any other file has no icon.
                    if (b.IsDir == false)
                    {
                        MenuItem mi = new MenuItem();
                        mi.Header = b.DisplayName;
                        mi.InputGestureText = b.Artist;
                        if (mw!.CurrentFilePath == b.Path)
                        {
                            mi.Icon = b.IsStar ? "♥▶" : "▶";
                        }
                        else if (b.IsStar)
                        {
                            mi.Icon = "♥";
                        }


                        mi.Click += (s, e) => { mw.renew(b.Path, true); };
                        ctxmenu.Items.Add(mi);
                    }
                }
            }
            ctxmenu.Items.Add(new Separator());
            MenuItem cancel = new MenuItem();
            cancel.Header = "Cancel";
            cancel.Icon = "✖";
            // Closing the menu raises Closed, which clears ctxmenu.
            cancel.Click += (s, e) => { ctxmenu.IsOpen = false; };
            ctxmenu.Items.Add(cancel);



            ctxmenu.IsOpen = true;
        }

        /// <summary>
        /// This menu lists the same favourites as showContextMenu, but at the top level and without
        /// browser files. With no bookmarks, only the separator and Cancel remain.
        /// </summary>
        private void showFavContextMenu()
        {


            ctxmenu = new ContextMenu();
            ctxmenu.Closed += Ctxmenu_Closed;
            MainWindow? mw = MainWindow.Instance;
            if (Bookmark.BookmarkDic.Count > 0)
            {
                List<BItem> favorites = Bookmark.BookmarkDic
                    .Select(a => a.Value).ToList();
                favorites.Sort((a, b) =>
                {
                    return string.Compare(a.DisplayName, b.DisplayName);
                });
                foreach (BItem b in favorites)
                {
                    MenuItem mi = new MenuItem();
                    mi.Header = b.DisplayName;
                    mi.InputGestureText = b.Artist;
                    if (mw!.CurrentFilePath == b.Path)
                    {
                        mi.Icon = "▶";
                    }
                    else
                    {
                        mi.Icon = "♥";
                    }
                    mi.Click += (s, e) => {
                        MW!.BrowserView1.IsBookmarkMode = true;
                        mw.renew(b.Path, true); 
                    };
                    ctxmenu.Items.Add(mi);
                }


            }
            ctxmenu.Items.Add(new Separator());
            MenuItem cancel = new MenuItem();
            cancel.Header = "Cancel";
            cancel.Icon = "✖";
            cancel.Click += (s, e) => { ctxmenu.IsOpen = false; };
            ctxmenu.Items.Add(cancel);



            ctxmenu.IsOpen = true;
        }



        private void Ctxmenu_Closed(object sender, RoutedEventArgs e)
        {
            // Clearing the field lets Grid_MouseDown react again and lets the next menu be built.
            ctxmenu = null;
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release that is still in standby never passed the drag threshold, so it counts as
            // a click and toggles play.
            if (mouseMode == MouseModes.DragStandby)
            {
                mouseMode = MouseModes.Default;
                MW!.ClickPlayButton();
            }
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (mouseMode == MouseModes.DragStandby)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point currentPosition = e.GetPosition(this);
                    // For a press at (100,100), moving to (102,102) gives about 2.83 and moving to
                    // (103,100) gives exactly 3, so both stay in standby. Moving to (104,100)
                    // starts the drag.
                    if ((startPoint - currentPosition).Length > 3)
                    {
                        mouseMode = MouseModes.Dragging;
                        this.Cursor = Cursors.SizeAll;
                        // DragMove returns only after the button is released, so the mode and
                        // cursor are reset afterwards. The following MouseUp then sees Default and
                        // does not toggle play.
                        DragMove();
                        mouseMode = MouseModes.Default;
                        this.Cursor = null;
                    }
                }
                else
                {
                    // A move with the left button already up drops the standby, so a later MouseUp
                    // is not taken as a click.
                    mouseMode = MouseModes.Default;
                }


            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }


        #region Timer
        private DispatcherTimer theDispatcherTimer;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // DispatcherTimer ticks on the UI thread, so UpdateTimerTexts can touch controls
            // directly. The timer is stopped and unhooked in Window_Unloaded.
            theDispatcherTimer = new DispatcherTimer();
            theDispatcherTimer.Interval = TimeSpan.FromMilliseconds(200);
            theDispatcherTimer.Tick += TheDispatcherTimer_Tick;
            theDispatcherTimer.Start();
        }
        #endregion

        private void TheDispatcherTimer_Tick(object? sender, EventArgs e)
        {
            MainWindow.Instance?.UpdateTimerTexts();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            theDispatcherTimer.Tick -= TheDispatcherTimer_Tick;
            theDispatcherTimer.Stop();
        }


        #region ProgressBar

        /// <summary>
        /// This state is kept apart from mouseMode, so seeking on the bar and dragging the window
        /// do not affect each other.
        /// </summary>
        private MouseModes progressBarMouseMode = MouseModes.Default;

        private void progressBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The fraction is the click X divided by the bar width: a click at 150 on a 300-wide
            // bar seeks to 0.5.
            double fraction = e.GetPosition(progressBar).X / progressBar.ActualWidth;
            MW!.Seek(fraction);

            // Marking the event handled keeps it from also reaching Grid_MouseDown, which would
            // start a drag standby.
            e.Handled = true;

            progressBarMouseMode = MouseModes.Dragging;
            // The capture keeps MouseMove and MouseUp arriving while the pointer is outside the
            // bar. The fraction can then fall below 0 or go above 1, and it is passed to Seek
            // unchanged.
            progressBar.CaptureMouse();
        }

        private void progressBar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (progressBarMouseMode == MouseModes.Dragging)
            {
                e.Handled = true;
                progressBarMouseMode = MouseModes.Default;

                progressBar.ReleaseMouseCapture();
            }
        }

        private void progressBar_MouseMove(object sender, MouseEventArgs e)
        {

            if (progressBarMouseMode == MouseModes.Dragging)
            {
                double fraction = e.GetPosition(progressBar).X / progressBar.ActualWidth;
                MW!.Seek(fraction);
                e.Handled = true;
            }
        }





        #endregion

        private void TitleGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // On the title area the window drags at once, without the 3 pixel threshold used on
            // the grid.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// ctxmenu is the menu currently open, or null. Both menu builders, Ctxmenu_Closed and
        /// Grid_MouseDown share it.
        /// </summary>
        private ContextMenu? ctxmenu;
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            showContextMenu();
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // ドロップされたデータにファイルが含まれているか確認
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // ドロップされたファイルのパスを配列として取得
                var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
                // 最初のファイルのパスを取得
                string filePath = files.FirstOrDefault()!;

                // Only the first dropped path is used, and any further paths are ignored.
                if (filePath != null)
                {
                    if (nplay24.BrowserView.IsSupportedFile(filePath))
                    {
                        // The browser is loaded from the dropped path before renew is given the
                        // same path.
                        MW!.BrowserView1.LoadDirectory(filePath, true, true, -1);
                        MW!.renew(filePath, true);

                    }
                }
            }
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // ドラッグされたデータがファイルを含んでいるか確認
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // File data is offered as copy or scroll, and anything else is refused. Handled
                // keeps this choice from being overridden.
                e.Effects = DragDropEffects.Copy | DragDropEffects.Scroll; // ファイルがドロップ可能であることを示す
            }
            else
            {
                e.Effects = DragDropEffects.None; // それ以外のデータはドロップ不可
            }
            e.Handled = true;
        }

        private void StarGrid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            showFavContextMenu();
        }








        /// <summary>
        /// Default is idle, DragStandby is pressed but not yet moved, and Dragging is an active
        /// window move or progress-bar seek.
        /// </summary>
        private enum MouseModes
        {
            Default,
            DragStandby,
            Dragging,
        }


    }
}
