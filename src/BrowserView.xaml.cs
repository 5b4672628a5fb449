/*
 * Lists a folder's subfolders and supported audio files, or the bookmarks, as BItems and draws
 * them as rows. LoadDirectory and Reload fill BItems and sort them. They also place the cursor by
 * path or by index. BrowserGrid keeps the cursor, scroll and layout numbers in Data, indexed into
 * BItems, and draws from them. A click or play-mark hit on the grid calls back into
 * BrowserView.DoubleClick. SortMode is static, so every BrowserView shares it. The loading flag
 * stops the IsBookmarkMode callback from reloading while LoadDirectory switches that mode off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace nplay24
{
    /// <summary>
    /// The file browser: a folder (or the bookmarks) listed as rows drawn by BrowserGrid.
    /// </summary>
    public partial class BrowserView : UserControl
    {
        /// <summary>
        /// Name sorts by file name, and Title sorts by DisplayName, so untagged files fall back to
        /// their names.
        /// </summary>
        public enum SortModes { Name, Title, Artist, Album, Track }

        /// <summary>
        /// Holds lowercase extensions with the dot, because IsSupportedFile compares them against a
        /// lowercased Path.GetExtension.
        /// </summary>
        private static readonly string[] supportedExtensions = { ".mp3", ".wav", ".ogg", ".flac", ".m4a", ".wma", ".aiff" };

        public static SortModes SortMode = SortModes.Name;

        /// <summary>
        /// Every change of IsBookmarkMode runs Reload through this callback, switching the list
        /// between bookmarks and the current folder.
        /// </summary>
        public static readonly DependencyProperty IsBookmarkModeProperty = DependencyProperty.Register(
            nameof(IsBookmarkMode), typeof(bool), typeof(BrowserView),
            new PropertyMetadata(false, (d, e) => ((BrowserView)d).Reload()));

        /// <summary>
        /// The grid's cursor, Top, playing and mouseover values are indexes into this list, so
        /// replacing or re-sorting it must be followed by SetCursor or Update.
        /// </summary>
        public List<BItem> BItems { get; private set; } = new List<BItem>();

        // Set while LoadDirectory leaves bookmark mode, so that change does not reload the old folder.
        private bool loading;

        public BrowserView()
        {
            InitializeComponent();
            browserGrid.View = this;
            // Loaded can fire again when the control re-enters the visual tree, so removing the
            // handler first keeps it attached once.
            Loaded += (s, e) =>
            {
                // A new track moves the playing mark.
                MainWindow.Instance.PropertyChanged -= mainWindow_PropertyChanged;
                MainWindow.Instance.PropertyChanged += mainWindow_PropertyChanged;
            };
        }

        public bool IsBookmarkMode
        {
            get => (bool)GetValue(IsBookmarkModeProperty);
            set => SetValue(IsBookmarkModeProperty, value);
        }

        public static bool IsSupportedFile(string path)
        {
            // A path with no extension gives an empty string, which matches nothing, so the path
            // is rejected.
            return supportedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>
        /// Lists a folder; a file path lists its folder with the cursor on the file, else the cursor
        /// goes to the given index.
        /// </summary>
        public void LoadDirectory(string path, bool leaveBookmarkMode, bool remember, int cursor)
        {
            string? file = null;
            if (File.Exists(path))
            {
                file = path;
                path = Path.GetDirectoryName(path)!;
            }
            // A path that does not exist leaves the list, the text box and CurrentDirectory
            // unchanged.
            if (!Directory.Exists(path))
                return;
            // Normalising lets the recent-folder check and path matching compare like forms:
            // "C:\Music\" becomes "C:\Music", while a root such as "C:\" keeps its separator.
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

            if (leaveBookmarkMode && IsBookmarkMode)
            {
                // With loading set, the Reload fired by the property callback returns at once
                // instead of listing the old folder.
                loading = true;
                IsBookmarkMode = false;
                loading = false;
            }

            var mw = MainWindow.Instance;
            var items = new List<BItem>();
            // Default EnumerationOptions skip hidden and system entries and ignore folders that
            // cannot be read instead of throwing.
            foreach (var dir in Directory.GetDirectories(path, "*", new EnumerationOptions()))
            {
                items.Add(new BItem { Path = dir, Name = Path.GetFileName(dir), IsDir = true });
            }
            // With FromSubDirectory on, files from all nested folders join one flat list. Only the
            // top-level subfolders appear as folder rows.
            var options = new EnumerationOptions { RecurseSubdirectories = mw.FromSubDirectory };
            foreach (var f in Directory.EnumerateFiles(path, "*", options))
            {
                if (!IsSupportedFile(f))
                    continue;
                var bi = new BItem { Path = f, Name = Path.GetFileName(f), IsStar = Bookmark.GetIsStar(f) };
                // A file whose tags cannot be read is still listed, with empty tag fields, so it
                // shows under its file name.
                try
                {
                    FileUtil.ReadTag(bi);
                }
                catch (Exception)
                {
                }
                items.Add(bi);
            }
            BItems = items;
            sortItems();

            dirTextBox.Text = path;
            mw.CurrentDirectory = path;
            // The recent list gets each folder once, compared case-insensitively; Reload passes
            // remember false and adds nothing.
            if (remember && !mw.RecentlyOpenedDirPaths.Any(d => d.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                mw.RecentlyOpenedDirPaths.Add(path);
            }
            // Top starts at 0 so ScrollToCursor, reached through SetCursor, only scrolls as far as
            // needed to show the cursor.
            browserGrid.Data.Top = 0;
            // When no file was given, a cursor of -1 is clamped to 0, the first row.
            SetCursor(file, cursor);
        }

        /// <summary>
        /// Reads the list again (folder or bookmarks), keeping the cursor on the same item.
        /// </summary>
        public void Reload()
        {
            // This skips the reload LoadDirectory triggers while it leaves bookmark mode, since
            // that call is already listing the new folder.
            if (loading)
                return;
            // The path and index are taken before BItems is replaced, as they refer to the old
            // list.
            var path = GetCurrentItem()?.Path;
            var index = browserGrid.Data.cursor;
            if (IsBookmarkMode)
            {
                BItems = Bookmark.BookmarkDic.Values.ToList();
                sortItems();
            }
            else
            {
                // Passes the old index so that if the item is gone, the cursor stays near its
                // former position. Bookmark mode is left alone, and the folder is not added to the
                // recent list.
                LoadDirectory(MainWindow.Instance.CurrentDirectory, false, false, index);
            }
            // Finds the same item again by path. For example, if the cursor was on row 4 and a new
            // file sorts before it, the cursor moves to row 5 with it.
            SetCursor(path, index);
        }

        /// <summary>
        /// Puts the cursor on the item with this path, or on the index when the path is not listed.
        /// </summary>
        public void SetCursor(string? path, int index)
        {
            // Paths are matched case-insensitively. A null path skips the search and uses the
            // index.
            var i = path == null ? -1 : BItems.FindIndex(b => string.Equals(b.Path, path, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                i = index;
            // Clamps to the list bounds: with 5 items, an index of 7 becomes 4 and -1 becomes 0.
            // An empty list gives 0.
            browserGrid.Data.cursor = Math.Clamp(i, 0, Math.Max(0, BItems.Count - 1));
            browserGrid.ScrollToCursor();
        }

        public BItem? GetCurrentItem()
        {
            var i = browserGrid.Data.cursor;
            // Returns null when the list is empty or the cursor is out of range.
            return i >= 0 && i < BItems.Count ? BItems[i] : null;
        }

        public void MoveCursor(int delta)
        {
            // A null path forces the index branch of SetCursor, so moving past either end stops at
            // the first or last row.
            SetCursor(null, browserGrid.Data.cursor + delta);
        }

        /// <summary>
        /// Enters the folder under the cursor, or plays the file.
        /// </summary>
        public void DoubleClick()
        {
            var item = GetCurrentItem();
            if (item == null)
                return;
            // Opening a folder leaves bookmark mode and records the folder as recent. A file is
            // handed to MainWindow.renew.
            if (item.IsDir)
                LoadDirectory(item.Path, true, true, -1);
            else
                MainWindow.Instance.renew(item.Path, true);
        }

        public void upButton_Click(object? sender, RoutedEventArgs? e)
        {
            var dir = MainWindow.Instance.CurrentDirectory;
            // An empty CurrentDirectory (no folder listed yet) or a root with no parent does
            // nothing.
            var parent = string.IsNullOrEmpty(dir) ? null : Directory.GetParent(dir);
            if (parent == null)
                return;
            LoadDirectory(parent.FullName, true, true, -1);
            // The cursor goes to the folder we came from.
            SetCursor(dir, 0);
        }

        private void dirTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            // A path that does not exist changes nothing, and the text box keeps what was typed.
            LoadDirectory(dirTextBox.Text.Trim(), true, true, -1);
            // Away from the text box, so the window's shortcuts work again.
            browserGrid.Focus();
            e.Handled = true;
        }

        private void header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each header's Tag must hold a SortModes member name, as Enum.Parse throws on
            // anything else.
            var mode = Enum.Parse<SortModes>((string)((FrameworkElement)sender).Tag);
            // The title header switches between tag title and file name.
            if (mode == SortModes.Title && SortMode == SortModes.Title)
                mode = SortModes.Name;
            SortMode = mode;
            // The item under the cursor is captured before sorting so the cursor follows it to its
            // new row.
            var path = GetCurrentItem()?.Path;
            sortItems();
            SetCursor(path, 0);
        }

        private void header_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Column widths come from the header columns in Update, so a header resize must redraw
            // the rows.
            browserGrid.Update();
        }

        private void mainWindow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A new playing track only needs the mark moved. Toggling FromSubDirectory changes
            // which files are listed, so it needs a full reload.
            if (e.PropertyName == nameof(MainWindow.PlayingBItem))
                browserGrid.Update();
            else if (e.PropertyName == nameof(MainWindow.FromSubDirectory))
                Reload();
        }

        // Folders first by name, then files by SortMode; ties fall back to the path.
        private void sortItems()
        {
            // List.Sort is not stable, so the final path comparison gives equal items a fixed
            // order.
            BItems.Sort((a, b) =>
            {
                if (a.IsDir != b.IsDir)
                    return a.IsDir ? -1 : 1;
                var c = 0;
                // Folders skip the mode compare, leaving c at 0, so they always order by path.
                if (!a.IsDir)
                {
                    c = SortMode switch
                    {
                        SortModes.Title => compare(a.DisplayName, b.DisplayName),
                        SortModes.Artist => compare(a.Artist, b.Artist),
                        SortModes.Album => compare(a.Album, b.Album),
                        SortModes.Track => a.Track.CompareTo(b.Track),
                        _ => compare(a.Name, b.Name),
                    };
                    // Artist ties fall back to album and then track, and album ties fall back to
                    // track. Two songs by one artist on one album, tracks 2 and 1, put track 1
                    // first.
                    if (c == 0 && SortMode == SortModes.Artist)
                        c = compare(a.Album, b.Album);
                    if (c == 0 && (SortMode == SortModes.Artist || SortMode == SortModes.Album))
                        c = a.Track.CompareTo(b.Track);
                }
                return c != 0 ? c : compare(a.Path, b.Path);
            });
        }

        private static int compare(string? a, string? b)
        {
            // This is case-insensitive in the current culture, and a null value sorts before any
            // string.
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Draws the rows of BrowserView.BItems; layout and cursor state live in Data.
    /// </summary>
    public class BrowserGrid : FrameworkElement
    {
        // Width of the mark column (play mark, heart); the first header column has the same width.
        public const int MarkWidth = 36;

        /// <summary>
        /// Holds the row height, first visible row (Top), cursor, playing and hover rows, column
        /// widths and scrollbar sizes used by Update, OnRender and the mouse handlers.
        /// </summary>
        public BrowserData Data;
        public BrowserView? View;

        private bool draggingScrollbar;
        private Typeface typeface = new Typeface("Segoe UI");
        private double fontSize = 12;
        private double pixelsPerDip = 1;

        /// <summary>
        /// These values hold until the first Update. A playing or mouseover value of -1 means no
        /// row. Focusable lets a click take focus from the folder text box.
        /// </summary>
        public BrowserGrid()
        {
            Data.dy = 20;
            Data.left_x = MarkWidth;
            Data.scrollbar_width = 8;
            Data.playing = -1;
            Data.mouseover = -1;
            Focusable = true;
        }

        /// <summary>
        /// Recomputes the layout, the playing row and the stars, and redraws.
        /// </summary>
        public void Update()
        {
            if (View == null)
                return;
            var items = View.BItems;
            var count = items.Count;

            // Each row is 1.6 times the font size, rounded up; a font size of 12 gives 19.2, which
            // becomes 20.
            Data.dy = (int)Math.Ceiling(TextElement.GetFontSize(this) * 1.6);
            Data.y0 = 0;
            // Counts only full rows and never fewer than 1; a height of 300 with a row height of
            // 20 gives 15.
            Data.displayItems = Math.Max(1, (int)(ActualHeight / Data.dy));
            Data.cursor = Math.Clamp(Data.cursor, 0, Math.Max(0, count - 1));
            // Top stops where the last row can show at the bottom. With 40 items and 15 visible,
            // Top stays between 0 and 25.
            Data.Top = Math.Clamp(Data.Top, 0, Math.Max(0, count - Data.displayItems));

            var playingPath = MainWindow.Instance?.CurrentFilePath;
            // Gives -1 when the playing file is not in this list.
            Data.playing = items.FindIndex(b => string.Equals(b.Path, playingPath, StringComparison.OrdinalIgnoreCase));
            foreach (var b in items)
            {
                // Stars are re-read from the bookmarks on each update, so a heart added elsewhere
                // shows on the next redraw.
                b.IsStar = Bookmark.GetIsStar(b.Path);
            }

            Data.w_title = (int)View.Col0.ActualWidth;
            Data.w_artist = (int)View.Col1.ActualWidth;
            Data.w_album = (int)View.Col2.ActualWidth;
            // The year column takes whatever width the mark column, three header columns and
            // scrollbar leave, and never goes below 0.
            Data.w_year = Math.Max(0, (int)ActualWidth - Data.left_x - Data.w_title - Data.w_artist - Data.w_album - Data.scrollbar_width);
            // The thumb height is the visible share of the height, at least 8 pixels: 300 pixels
            // with 15 of 60 rows visible gives 75. When every row fits, it is 0 and no scrollbar
            // is drawn.
            Data.scrollbar_height = count <= Data.displayItems ? 0 : Math.Max(8, (int)(ActualHeight * Data.displayItems / count));
            InvalidateVisual();
        }

        public void ScrollToCursor()
        {
            // The first Update clamps the cursor and refreshes displayItems so the checks below
            // use current numbers; the second applies the new Top.
            Update();
            // This scrolls only as far as needed: with Top 0, 15 rows visible and the cursor on
            // 20, Top becomes 6.
            if (Data.cursor < Data.Top)
                Data.Top = Data.cursor;
            else if (Data.cursor >= Data.Top + Data.displayItems)
                Data.Top = Data.cursor - Data.displayItems + 1;
            Update();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent background makes the whole area take mouse input.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (View == null)
                return;

            var fg = TextElement.GetForeground(this);
            // Font, size and DPI are read on each render from the inherited values, and drawText
            // uses them through the fields.
            typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            fontSize = TextElement.GetFontSize(this);
            pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var d = Data;
            var items = View.BItems;

            // The loop draws up to displayItems + 1 rows, so a partly visible row below the last
            // full one is drawn too.
            for (int i = 0; i <= d.displayItems && d.Top + i < items.Count; i++)
            {
                var index = d.Top + i;
                var b = items[index];
                double y = d.y0 + i * d.dy;

                if (index == d.cursor || index == d.mouseover)
                {
                    // The cursor row gets a stronger tint than the hovered row. The tint stops
                    // short of the scrollbar strip.
                    dc.PushOpacity(index == d.cursor ? 0.3 : 0.12);
                    dc.DrawRectangle(fg, null, new Rect(0, y, Math.Max(0, ActualWidth - d.scrollbar_width), d.dy));
                    dc.Pop();
                }

                // The first 18 pixels hold the play mark. The next 18, up to MarkWidth, hold the
                // heart or folder icon.
                if (index == d.playing)
                    drawText(dc, "▶", 0, y, 18, fg);
                else if (index == d.mouseover && d.mouseoverOnPlayMark && !b.IsDir)
                    drawText(dc, "▷", 0, y, 18, fg);
                if (b.IsStar)
                    drawText(dc, "♥", 18, y, 18, Brushes.HotPink);
                else if (b.IsDir)
                    drawText(dc, "📁", 18, y, 18, fg);

                double x = d.left_x;
                drawText(dc, b.IsDir ? b.Name : b.DisplayName, x, y, d.w_title, fg);
                x += d.w_title;
                drawText(dc, b.Artist, x, y, d.w_artist, fg);
                x += d.w_artist;
                drawText(dc, b.Album, x, y, d.w_album, fg);
                x += d.w_album;
                drawText(dc, b.Year, x, y, d.w_year, fg);
            }

            if (d.scrollbar_height > 0)
            {
                dc.PushOpacity(0.4);
                // The thumb top follows Top's share of the list: Top 25 of 60 items in 300 pixels
                // puts it at 125.
                var top = ActualHeight * d.Top / items.Count;
                dc.DrawRectangle(fg, null, new Rect(ActualWidth - d.scrollbar_width, top, d.scrollbar_width, d.scrollbar_height));
                dc.Pop();
            }
        }

        private void drawText(DrawingContext dc, string? text, double x, double y, double width, Brush brush)
        {
            // Columns narrower than 8 pixels are skipped. Text gets 2 pixels of padding on each
            // side, is cut with an ellipsis, and is centred vertically in the row.
            if (string.IsNullOrEmpty(text) || width < 8)
                return;
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, brush, pixelsPerDip)
            {
                MaxTextWidth = width - 4,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            dc.DrawText(ft, new Point(x + 2, y + (Data.dy - ft.Height) / 2));
        }

        private int hitRow(Point p)
        {
            // This maps a y position to a list index: y 45 with a row height of 20 and Top 10 is
            // row 12. A point past the last item gives -1.
            var row = Data.Top + (int)Math.Floor((p.Y - Data.y0) / Data.dy);
            return row >= 0 && View != null && row < View.BItems.Count ? row : -1;
        }

        private void scrollTo(double y)
        {
            if (View == null || ActualHeight <= 0)
                return;
            // Puts the row at the clicked share of the list in the middle of the view: y 150 of
            // 300 with 60 items and 15 visible gives Top 23. Update clamps the result.
            Data.Top = (int)(y / ActualHeight * View.BItems.Count) - Data.displayItems / 2;
            Update();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Update();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // The window's font and colour are inherited; a change needs new row heights and a redraw.
            if (e.Property == TextElement.FontFamilyProperty || e.Property == TextElement.FontSizeProperty || e.Property == TextElement.ForegroundProperty)
                Update();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Three rows per notch.
            Data.Top -= e.Delta / 40;
            Update();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            // While dragging, the mouse is captured, so moves outside the control keep scrolling.
            if (draggingScrollbar)
            {
                scrollTo(p.Y);
                return;
            }
            var row = hitRow(p);
            var onMark = p.X < 18;
            // The control redraws only when the hovered row or the play-mark zone changes, not on
            // every move.
            if (row != Data.mouseover || onMark != Data.mouseoverOnPlayMark)
            {
                Data.mouseover = row;
                Data.mouseoverOnPlayMark = onMark;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            Data.mouseover = -1;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (View == null)
                return;
            // Taking focus from the folder text box lets the window's shortcuts work again.
            Focus();
            var p = e.GetPosition(this);
            // The strip counts as a scrollbar only when a thumb is drawn; otherwise a click there
            // selects a row.
            if (Data.scrollbar_height > 0 && p.X >= ActualWidth - Data.scrollbar_width)
            {
                draggingScrollbar = true;
                CaptureMouse();
                scrollTo(p.Y);
                return;
            }
            var row = hitRow(p);
            if (row < 0)
                return;
            Data.cursor = row;
            Update();

            // The play mark and single-click mode play at once; otherwise a double click does.
            var singleClickPlay = MainWindow.Instance.IsSingleClickPlay || p.X < 18;
            // In single-click mode, or on the play mark, the first click plays and the second
            // click of a double click does nothing more. Otherwise only the second click plays.
            if (e.ClickCount == 1 && singleClickPlay || e.ClickCount == 2 && !singleClickPlay)
                View.DoubleClick();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (draggingScrollbar)
            {
                draggingScrollbar = false;
                // This ends the drag started on the scrollbar strip and returns mouse input to
                // normal hit testing.
                ReleaseMouseCapture();
            }
        }
    }
}
