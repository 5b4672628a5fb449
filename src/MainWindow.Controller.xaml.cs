/*
 * Builds the directory menu, detects and corrects song tempo, handles seeking and A-B loop
 * shifting, mixes separated stems, manages the stem cache files and routes keyboard shortcuts for
 * the main window. createDirMenu rebuilds DirMenuItem on each call from the root folder, the
 * current file, special folders, ready drives and the recent-directory list, which it sorts so
 * that overlap can dim the prefix each path shares with the one above it. Tempo flows from
 * DetectTempo or DoDetectTempo into CurrentTempo, and tap input sets tapTempo, which adjustTempo
 * uses to snap a detected tempo to a ratio near the taps. StemParams holds four stem settings, and
 * updateStemMix turns them into gains in slots 0–3 of the mixer stream, with slot 4 used instead
 * when every stem is at full volume. Key presses are looked up by key name in the shortcuts table
 * that setShortcuts fills, and each maps to a click handler called with null arguments.
 */
using NAudio.Wave;
using nplay24.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using static nplay24.MainWindow;
using static OpenTK.Graphics.OpenGL.GL;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.Intrinsics.X86.Avx10v1;
using static System.Windows.Forms.AxHost;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MessageBox = System.Windows.MessageBox;
using NVorbis.NAudioSupport;
using RadioButton = System.Windows.Controls.RadioButton;
using System.Windows.Data;
using System.Security.Cryptography;
using AudioDSP.Analyzers;


#pragma warning disable CS8618
#pragma warning disable CS8600
#pragma warning disable CS8602

namespace nplay24
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Clears the menu first so repeated calls never stack duplicate items, then adds the
        /// groups in a fixed order: root, Browse, current file, special folders, drives and recent
        /// directories, with separators between groups.
        /// </summary>
        private void createDirMenu()
        {
            DirMenuItem.Items.Clear();

            // The root entry is added only when the folder exists at the moment the menu is built.
            if (Directory.Exists(ShuffleAllRootFolder))
            {
                var mi = new MenuItem()
                {
                    Header = "Root (" + ShuffleAllRootFolder + ")",
                    Icon = "🏠",
                };
                mi.Click += (s, e) =>
                {
                    openDirectory(ShuffleAllRootFolder);
                };
                DirMenuItem.Items.Add(mi);

            }

            {

                var mi = new MenuItem()
                {
                    Header = "Browse...",
                    Icon = "📁",
                };
                mi.Click += (s, e) =>
                {

                    // Browse starts the folder picker in CurrentDirectory and, on OK, loads the
                    // choice through BrowserView1.LoadDirectory rather than openDirectory.
                    var dialog = new WindowsAPICodePack.Dialogs.CommonOpenFileDialog { IsFolderPicker = true, InitialDirectory = CurrentDirectory };
                    if (dialog.ShowDialog(Instance) == WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                    {
                        BrowserView1.LoadDirectory(dialog.FileName, true, true, -1);
                    }
                };
                DirMenuItem.Items.Add(mi);
            }

            // Offered only while the current file still exists; the click opens that file's folder
            // first and only then sets the browser cursor to the file.
            if (CurrentFilePath != null && File.Exists(CurrentFilePath))
            {

                var mi = new MenuItem()
                {
                    Header = "Current",
                    Icon = "🔈",
                };
                mi.Click += (s, e) =>
                {
                    openDirectory(System.IO.Path.GetDirectoryName(CurrentFilePath));
                    BrowserView1.SetCursor(CurrentFilePath, -1);
                };
                DirMenuItem.Items.Add(mi);
            }

            DirMenuItem.Items.Add(new Separator());

            {
                var mi = new MenuItem()
                {
                    Header = "Music",
                    Icon = "♫",
                };
                mi.Click += (s, e) =>
                {
                    openDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                };
                DirMenuItem.Items.Add(mi);
            }

            {
                var mi = new MenuItem()
                {
                    Header = "Desktop",
                    Icon = "🖥\uFE0F",
                };
                mi.Click += (s, e) =>
                {
                    openDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                };
                DirMenuItem.Items.Add(mi);
            }

            {
                var mi = new MenuItem()
                {
                    Header = "Documents",
                    Icon = "🗎",
                };
                mi.Click += (s, e) =>
                {
                    openDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                };
                DirMenuItem.Items.Add(mi);
            }

            DirMenuItem.Items.Add(new Separator());

            // Drives that are not ready are skipped, and any exception while reading one drive is
            // swallowed, so one bad drive does not stop the rest of the list.
            foreach (var drive in Directory.GetLogicalDrives())
            {
                try
                {
                    var di = new DriveInfo(drive);
                    if (!di.IsReady) continue;

                    // Sizes use decimal gigabytes with integer division, so 499,999,999,999 free
                    // bytes are shown as 499GB.
                    var mi = new MenuItem()
                    {
                        Header = $"{drive} {di.VolumeLabel} {di.DriveType} {di.DriveFormat} {di.AvailableFreeSpace / 1000 / 1000 / 1000}GB Free / {di.TotalSize / 1000 / 1000 / 1000}GB",
                        Icon = "🖴",
                    };

                    // Each iteration of foreach has its own drive variable, so each menu item
                    // opens its own drive.
                    mi.Click += (s, e) => openDirectory(drive);
                    DirMenuItem.Items.Add(mi);
                }
                catch (Exception) { }

            }

            DirMenuItem.Items.Add(new Separator());

            // Sorts a copy, so entries that share a parent sit next to each other;
            // RecentlyOpenedDirPaths itself keeps its own order.
            var sortedDirs = RecentlyOpenedDirPaths.ToList();
            sortedDirs.Sort();

            // pDir holds the last directory actually added, so directories that no longer exist
            // are skipped without affecting the dimmed prefix.
            var pDir = "";
            foreach (var dir in sortedDirs)
            {
                if (!Directory.Exists(dir)) continue;

                string part1, part2;
                // With C:\Music\A above C:\Music\B, overlap returns 9, so "C:\Music\" is drawn at
                // 0.3 opacity and "B" at full. The first entry gets -1 from the empty pDir and is
                // shown whole. A path that matches the one above in every segment gets a value
                // past its length, so it is also shown whole.
                var ov = overlap(pDir, dir);
                if (ov > 0 && ov < dir.Length)
                {
                    part1 = dir.Substring(0, ov);
                    part2 = dir.Substring(ov);

                }
                else
                {
                    part1 = "";
                    part2 = dir;
                }
                var sp = new StackPanel() { Orientation = Orientation.Horizontal };
                sp.Children.Add(new TextBlock() { Text = part1, Opacity = 0.3 });
                sp.Children.Add(new TextBlock() { Text = part2, });

                var mi = new MenuItem()
                {
                    Header = sp,
                };


                mi.Click += (s2, e2) => openDirectory(dir);

                // A middle click removes the entry from both the open menu and the recent list. A
                // right click opens the folder through the shell. Marking the event handled stops
                // it from also counting as an ordinary click.
                mi.MouseDown += (s3, e3) =>
                {
                    if (e3.MiddleButton == MouseButtonState.Pressed)
                    {
                        DirMenuItem.Items.Remove(mi);
                        RecentlyOpenedDirPaths.Remove(dir);
                        e3.Handled = true;
                    }
                    else if (e3.RightButton == MouseButtonState.Pressed)
                    {
                        Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
                        e3.Handled = true;
                    }
                };

                // The current directory is ticked, using a case-insensitive comparison.
                if (dir.Equals(CurrentDirectory, StringComparison.CurrentCultureIgnoreCase))
                    mi.IsChecked = true;

                DirMenuItem.Items.Add(mi);
                pDir = dir;
            }
        }

        /// <summary>
        /// Returns the number of leading characters the two strings share, or -1 when either is
        /// blank. The result can end in the middle of a folder name, for example 8 for C:\Music and
        /// C:\Musical.
        /// </summary>
        private int overlap_old(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return -1;
            if (string.IsNullOrWhiteSpace(b)) return -1;

            int i;
            for (i = 0; i < a.Length && i < b.Length; i++)
            {
                if (a[i] != b[i]) break;
            }
            return i;
        }

        /// <summary>
        /// Compares whole backslash-separated segments and adds each matching segment's length plus
        /// one for its separator. For C:\Music\A and C:\Music\B this gives 3 + 6 = 9, which is the
        /// length of "C:\Music\". Returns -1 when either string is blank.
        /// </summary>
        private int overlap(string dir1, string dir2)
        {
            if (string.IsNullOrWhiteSpace(dir1)) return -1;
            if (string.IsNullOrWhiteSpace(dir2)) return -1;

            var d1 = dir1.Split('\\');
            var d2 = dir2.Split('\\');

            int i, l = 0;
            for (i = 0; i < d1.Length && i < d2.Length; i++)
            {
                if (d1[i] != d2[i]) break;
                l += d1[i].Length + 1;
            }
            return l;
        }
        public bool FromSubDirectory
        {
            get => fromSubDirectory;
            set
            {
                fromSubDirectory = value;
                OnPropertyChanged(nameof(FromSubDirectory));
            }
        }

        /// <summary>
        /// Analyzes at most seven minutes of the buffer from the start, counted as SampleRate ×
        /// Channels × 60 × 7 entries, or 37,044,000 at 44.1 kHz stereo. The result is written into
        /// the SongLength label and also seeds tapTempo, so later adjustTempo calls snap against
        /// the detected tempo until the user taps.
        /// </summary>
        private void DetectTempo()
        {
            if (TheAudioFileReader == null || TheAudioBuffer == null) return;

            var td = new TempoDetector();
            var tlen = TheAudioBuffer.Length;
            tlen = Math.Min(tlen, TheAudioBufferWaveFormat.SampleRate * TheAudioBufferWaveFormat.Channels * 60 * 7);
            CurrentTempo = td.Detect(TheAudioBuffer, 0, tlen, TheAudioFileReader.WaveFormat.SampleRate);
            SongLength = TheAudioFileReader.TotalTime.ToString(@"m\:ss") + $" / {CurrentTempo:F1} BPM";
            TapTextBlock.Text = "Tap";
            tapTempo = CurrentTempo;
        }

        public string TotalTimeText
        {
            get => totalTimeText;
            set
            {
                if (totalTimeText == value) return;
                totalTimeText = value;
                OnPropertyChanged(nameof(TotalTimeText));
            }
        }


        /// <summary>
        /// Callers must make sure TheAudioFileReader and TheAudioBuffer are both set, since neither
        /// is checked here.
        /// </summary>
        private int getBufferIndex()
        {
            double ct = TheAudioFileReader.CurrentTime.TotalSeconds;
            double tt = TheAudioFileReader.TotalTime.TotalSeconds;
            // Maps the reader's time position proportionally onto an index into TheAudioBuffer. If
            // the file is 4:00 long, the position is 1:00 and the buffer has 1,000,000 entries,
            // the result is 250,000. The "/ 2 * 2" rounds down to an even index, the left sample.
            return (int)(ct / tt * TheAudioBuffer.Length) / 2 * 2;
        }
        /// <summary>
        /// recalcingTempo keeps a second call from starting while one runs and is cleared on every
        /// exit path. The analysis runs on the thread pool, and its result is applied back on the
        /// caller's context after the await.
        /// </summary>
        private async void DoDetectTempo(bool limitter)
        {
            if (recalcingTempo) return;
            recalcingTempo = true;
            if (TheAudioFileReader == null) { recalcingTempo = false; return; }
            if (TheAudioBuffer == null) { recalcingTempo = false; return; }
            var tempo = await Task.Run(() =>
            {
                var startIndex = getBufferIndex();
                // Takes up to SampleRate × 30 entries from the playback position but stops
                // SampleRate × 15 entries short of the end. At 44.1 kHz that is at most 1,323,000
                // entries ending 661,500 before the end. Near the end this leaves 8192 or fewer
                // entries, so -1 is returned and CurrentTempo is set to 0.
                var sampleCount = Math.Min(TheAudioBufferWaveFormat.SampleRate * 30, TheAudioBuffer.Length - startIndex - TheAudioBufferWaveFormat.SampleRate * 15);
                if (sampleCount > 8192)
                {
                    var td = new TempoDetector();
                    return td.Detect(TheAudioBuffer, startIndex, sampleCount, TheAudioBufferWaveFormat.SampleRate);
                }
                else return -1;
            });
            if (tempo < 0)
            {
                CurrentTempo = 0;
            }
            else
            {
                // With the limiter on, a new tempo within 10% of the current one is taken as is:
                // 120 to 126 is 5% and is accepted. Larger jumps are snapped through adjustTempo:
                // a reading of 62 with a tap tempo of 124 becomes 124. When CurrentTempo is 0 the
                // ratio is not finite, the test fails and the snapping branch is used.
                if (limitter)
                {
                    if (Math.Abs(CurrentTempo - tempo) / CurrentTempo < 0.1)
                    {
                        CurrentTempo = tempo;
                    }
                    else
                        CurrentTempo = adjustTempo(tempo, tapTempo);
                }
                else
                {
                    CurrentTempo = tempo;
                }

            }
            recalcingTempo = false;
        }

        /// <summary>
        /// A tap that comes more than lastclick_delay ms after the previous one starts a new series
        /// and records only the time. The next tap adds the first tick, and a tempo is shown from
        /// the third tap on. At most tempoNum ticks are kept, so the average follows the most
        /// recent taps.
        /// </summary>
        private void tempoStackPanel_MouseDown(object sender, RoutedEventArgs e)
        {
            var now = Environment.TickCount;
            if (now - lastTempoClicked > lastclick_delay)
            {
                tempoTicks.Clear();
                TapTextBlock.Text = "Tap!";
                tapTempo = 0;
                lastTempoClicked = now;
                return;
            }
            else

                lastTempoClicked = now;

            tempoTicks.Add(now);
            while (tempoTicks.Count > tempoNum)
                tempoTicks.RemoveAt(0);
            if (tempoTicks.Count < 2)
            {
                TapTextBlock.Text = "Tap!!";
                tapTempo = 0;
                return;
            }
            // The mean interval runs from the oldest kept tick to now. Ticks at 1000 and 1500 ms
            // give 500 ms, which is 120 BPM.
            var dd = (double)(now - tempoTicks[0]) / (tempoTicks.Count - 1);
            tapTempo = 60000.0 / dd;


            // Divides out the playback speed so the tap tempo refers to the unscaled audio: 120
            // taps at SpeedVal 50 become 240.
            tapTempo /= SpeedVal / 100.0;



            TapTextBlock.Text = tapTempo.ToString("F1");

            CurrentTempo = adjustTempo(CurrentTempo, tapTempo);

            // Schedules a recalculation four beats after the tap; at 120 BPM that is 2000 ms.
            reqRecalcTempoTick = now + 60000 * 4 / (int)tapTempo;

            TempoGrid1.Reset();
        }

        /// <summary>
        /// Halving works by setting tapTempo to half and letting adjustTempo pick the matching
        /// ratio: 120 becomes 60. A tempo of 8 or less stays unchanged, because the current value
        /// is already within 6 of its half. A recalculation is scheduled five seconds later.
        /// </summary>
        private void HalfTempoButton_Click(object sender, RoutedEventArgs e)
        {
            tapTempo = CurrentTempo / 2;
            CurrentTempo = adjustTempo(CurrentTempo, tapTempo);
            reqRecalcTempoTick = Environment.TickCount + 5000;
            TempoGrid1.Reset();
        }

        /// <summary>
        /// Doubling works the same way through the 2× candidate: 120 becomes 240. A tempo of 6 or
        /// less stays unchanged, because the current value is already within 6 of its double.
        /// </summary>
        private void DoubleTempoButton_Click(object sender, RoutedEventArgs e)
        {
            tapTempo = CurrentTempo * 2;
            CurrentTempo = adjustTempo(CurrentTempo, tapTempo);
            reqRecalcTempoTick = Environment.TickCount + 5000;
            TempoGrid1.Reset();
        }

        /// <summary>
        /// Returns tempo unchanged when the tapTempo field is 0, meaning no tap yet. Otherwise
        /// candidates are tried in the order 1, 3, 2, 1/2, 3/2, 2/3, 4/3 and 3/4 times tempo, and
        /// the first within 6 BPM of tap is returned. For tempo 90 and tap 120, the candidates 90,
        /// 270, 180, 45, 135 and 60 miss and 4/3 gives 120. When none match, tempo is returned as
        /// is.
        /// </summary>
        private double adjustTempo(double tempo, double tap)
        {
            if (tapTempo == 0) return tempo;

            var threshold = 6;
            if (Math.Abs(tempo - tap) < threshold) return tempo;
            var triple = tempo * 3.0;
            if (Math.Abs(triple - tap) < threshold) return triple;

            var twice = tempo * 2.0;
            if (Math.Abs(twice - tap) < threshold) return twice;

            var half = tempo * 1.0 / 2.0;
            if (Math.Abs(half - tap) < threshold) return half;

            var threeHalves = tempo * 3.0 / 2.0;
            if (Math.Abs(threeHalves - tap) < threshold) return threeHalves;

            var twoThirds = tempo * 2.0 / 3.0;
            if (Math.Abs(twoThirds - tap) < threshold) return twoThirds;

            var fourThirds = tempo * 4.0 / 3.0;
            if (Math.Abs(fourThirds - tap) < threshold) return fourThirds;

            var threeQuarters = tempo * 3.0 / 4.0;
            if (Math.Abs(threeQuarters - tap) < threshold) return threeQuarters;
            return tempo;
        }

        /// <summary>
        /// Forces an unrestricted detection from the current position. DoDetectTempo is not
        /// awaited, so the grid resets before the new tempo arrives.
        /// </summary>
        private void TempoGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DoDetectTempo(false);

            TempoGrid1.Reset();
        }

        /// <summary>
        /// Shift gives ×5, Ctrl gives ×30, and both together give ×150.
        /// </summary>
        private double getKeyboardMag()
        {
            var mag = 1.0;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) mag *= 5;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) mag *= 30;
            return mag;
        }
        /// <summary>
        /// In A-B mode the loop is moved back one loop length. Otherwise the jump is RewindTime
        /// seconds times the modifier factor times the speed factor: RewindTime 5 with Shift at
        /// speed 100 seeks −25,000 ms.
        /// </summary>
        private void RevButton_Click(object sender, RoutedEventArgs e)
        {
            if (Mode == Modes.AB)
            {
                shiftAB(false);
            }
            else
            {
                seek2(-1000.0 * RewindTime * getKeyboardMag() * (SpeedVal / 100.0));
            }
        }

        /// <summary>
        /// Mirror of RevButton_Click: moves the A-B loop forward, or seeks forward by the same
        /// amount.
        /// </summary>
        private void FwdButton_Click(object sender, RoutedEventArgs e)
        {
            if (Mode == Modes.AB)
            {
                shiftAB(true);
            }
            else
            {
                seek2(1000.0 * RewindTime * getKeyboardMag() * (SpeedVal / 100.0));
            }

        }

        /// <summary>
        /// Clamps the target to the range 0 to TotalTime. While paused, the output plays for 200 ms
        /// and pauses again so the new spot can be heard. A backward jump raises IsReversePlay for
        /// that preview, unless a reverse preview is already running.
        /// </summary>
        private async void seek2(double msec)
        {
            if (TheAudioFileReader == null)
                return;

            var t = TheAudioFileReader.CurrentTime.TotalMilliseconds;
            t += msec;
            if (t < 0) t = 0;
            if (t > TheAudioFileReader.TotalTime.TotalMilliseconds) t = TheAudioFileReader.TotalTime.TotalMilliseconds;

            TheAudioFileReader.CurrentTime = TimeSpan.FromMilliseconds(t);
            if (Mode == Modes.Pause)
            {
                if (msec < 0 && !IsReversePlay)
                {
                    IsReversePlay = true;
                    TheWaveOut.Play();
                    await Task.Delay(200);
                    TheWaveOut.Pause();
                    IsReversePlay = false;
                }
                else
                {
                    TheWaveOut.Play();
                    await Task.Delay(200);
                    TheWaveOut.Pause();
                }
            }
            Draw(waitForRedraw: true);
            ChordWindow.Instance?.Clear();
        }

        /// <summary>
        /// AB間をずらす
        /// </summary>
        /// <param name="fwd"></param>
        private void shiftAB(bool fwd)
        {
            // Moves the loop by its own length and keeps that length. A=10 s and B=14 s moved
            // forward give 14 and 18 s. Moving A=2 s and B=6 s back gives A=−2, which is clamped
            // to 0 with B=4, so the length is kept but the loop does not move a full step.
            // Playback then jumps to A.
            if (TheAudioFileReader == null)
                return;

            var delta = timeB - timeA;
            timeA += fwd ? delta : -delta;
            if (timeA < TimeSpan.Zero)
                timeA = TimeSpan.Zero;
            timeB = timeA + delta;
            TheAudioFileReader.CurrentTime = timeA;
            Draw(waitForRedraw: true);
            ChordWindow.Instance?.Clear();
        }

        public bool IsStereoDisplay
        {
            get => isStereoDisplay; set
            {
                if (isStereoDisplay == value) return;
                isStereoDisplay = value;
                OnPropertyChanged(nameof(IsStereoDisplay));
            }
        }

        public bool IsStemPlayMode
        {
            get => isStemPlayMode; set
            {
                if (isStemPlayMode == value) return;
                isStemPlayMode = value;
                OnPropertyChanged(nameof(IsStemPlayMode));
            }
        }

        public StemParam[] StemParams { get; set; }
        /// <summary>
        /// True only when every stem is enabled and at a volume above 0.999; with an empty array
        /// the count and the length are both 0, so it is also true.
        /// </summary>
        private bool getStemBypassStatus()
        {
            int c = 0;
            foreach (var s in StemParams)
            {
                if (s.Enabled && s.Volume > 0.999)
                {
                    c++;
                }
            }
            return c == StemParams.Length;
        }

        /// <summary>
        /// The index is not used; all slots are recomputed.
        /// </summary>
        public void UpdateMix(int idx)
        {
            updateStemMix();
        }
        private void resetStemMix()
        {
            foreach (var s in StemParams)
            {
                s.Reset();
            }
            updateStemMix();
        }

        /// <summary>
        /// Does nothing unless the reader is the mixer stream. When every stem is at full volume,
        /// the stem slots are zeroed and slot 4 gets the master volume alone. Otherwise each stem
        /// slot gets master × stem volume, or 0 when the stem is disabled, and slot 4 gets 0.
        /// VolumeVal 80 with a vocal volume of 0.5 gives 0.4.
        /// </summary>
        private void updateStemMix()
        {
            var mixer = TheAudioFileReader as WaveMixerStream16_32;
            if (mixer == null) return;
            var masterVolume = (float)(VolumeVal / 100.0);

            if (getStemBypassStatus())
            {
                foreach (var s in StemParams)
                {
                    mixer.Mix[s.Index] = 0;
                }
                mixer.Mix[4] = masterVolume;
                return;
            }

            foreach (var s in StemParams)
            {
                mixer.Mix[s.Index] = s.Enabled ? masterVolume * s.Volume : 0;
            }
            mixer.Mix[4] = 0;
        }

        /// <summary>
        /// Expects stemUniformGrid and muteButtonsUniformGrid to hold at least four Buttons and
        /// volumeUniformGrid at least four PotControls, in the order Drums, Bass, Vocal, Other,
        /// which become mixer slots 0–3. The copy into index is needed because the for variable is
        /// shared by all the closures.
        /// </summary>
        private void setupStemUniformGrid()
        {
            StemParams = new StemParam[4];
            string[] names = ["Drums", "Bass", "Vocal", "Other"];
            for (int i = 0; i < StemParams.Length; i++)
            {
                StemParams[i] = new StemParam
                {
                    Volume = 1.0f,
                    Name = names[i],
                    Enabled = true,
                    Index = i,
                };

                var b = (Button)stemUniformGrid.Children[i];
                var index = i;
                b.Click += (s, e) =>
                {
                    // Left click solos: clicking a disabled stem, or an enabled one among several,
                    // enables only that stem. Clicking the only enabled stem turns all of them
                    // back on.
                    var enabledCount = StemParams.Count(a => a.Enabled);
                    if (StemParams[index].Enabled)
                    {

                        if (enabledCount == 1)
                        {
                            foreach (var sp in StemParams)
                                sp.Enabled = true;
                        }
                        else
                        {
                            foreach (var sp in StemParams)
                                sp.Enabled = sp.Index == index ? true : false;
                        }

                    }
                    else
                    {
                        foreach (var sp in StemParams)
                            sp.Enabled = sp.Index == index ? true : false;
                    }
                };
                // Right-clicking the stem button and clicking its mute button both flip just that
                // stem.
                b.MouseRightButtonDown += (s, e) =>
                {
                    StemParams[index].Enabled = !StemParams[index].Enabled;
                };

                var mb = (Button)muteButtonsUniformGrid.Children[i];
                mb.Click += (s, e) =>
                {
                    StemParams[index].Enabled = !StemParams[index].Enabled;
                };

                var pc = (PotControl)volumeUniformGrid.Children[i];
                pc.ToolTip = StemParams[i].Name;
                // Two-way binding keeps the knob and StemParams[i].Volume in step.
                pc.SetBinding(PotControl.ValueProperty, new Binding($"StemParams[{i}].Volume") { Mode = BindingMode.TwoWay });
            }

        }

        /// <summary>
        /// Acts only while playing the file the browser cursor is on. It pauses, remembers the
        /// position, reloads the file as stems, and restores the position only after the await, so
        /// the new reader receives it before play resumes.
        /// </summary>
        private async void stemToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            if (TheAudioFileReader == null)
                return;

            if (!File.Exists(currentFilePath))
                return;
            if (Mode != Modes.Play) return;
            var item = BrowserView1.GetCurrentItem();
            if (item == null) return;
            if (item.Path != currentFilePath) return;

            Pause();
            var position = TheAudioFileReader.CurrentTime;
            await renewCore(currentFilePath, isStem: true);

            TheAudioFileReader.CurrentTime = position;
            Play();
        }

        /// <summary>
        /// Needs conversion when the stem file is missing or was last written before the source
        /// file. An empty path or a missing source file gives false.
        /// </summary>
        private bool checkNeedsStemConvert(string original)
        {
            if (string.IsNullOrEmpty(original)) return false;
            if (!File.Exists(original)) return false;

            var stem = SpleeterWindow.GetAudioFilePath(original, "");
            if (!File.Exists(stem))
            {
                return true;
            }
            var fi1 = new FileInfo(original);
            var fi2 = new FileInfo(stem);
            if (fi1.LastWriteTime > fi2.LastWriteTime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false without doing anything while another stem job runs. It stops playback and
        /// runs the modal SpleeterWindow. Afterwards it reloads the browser and returns false only
        /// if the window reports an error. It returns true when no conversion is needed.
        /// </summary>
        public bool createStem(string path, bool force = false)
        {
            if (isCreatingStem) { return false; }
            if (force || checkNeedsStemConvert(path))
            {
                isCreatingStem = true;
                stopButton_Click(null, null);
                var spw = new SpleeterWindow(path, FixBrush)
                {
                    Owner = this,

                };
                spw.ShowDialog();
                isCreatingStem = false;
                BrowserView1.LoadDirectory(path, true, true, -1);
                return !spw.ErrorOccured;

            }
            return true;
        }

        /// <summary>
        /// Besides stopping, disposes the reader and sets it to null, so code that checks
        /// TheAudioFileReader sees that no file is loaded.
        /// </summary>
        private void superStop()
        {
            stopButton_Click(null, null);
            if (TheAudioFileReader != null)
            {
                TheAudioFileReader.Dispose();
                TheAudioFileReader = null;
            }
        }

        /// <summary>
        /// Sets isCreatingStem for the whole run, so createStem refuses to start meanwhile.
        /// Playback is torn down before the cache paths are gathered.
        /// </summary>
        public void deleteStemCore(List<string> fileList)
        {
            if (fileList == null || fileList.Count == 0) return;
            isCreatingStem = true;
            superStop();

            // Collects the existing cache files for each input across these five type keys.
            string[] types = ["", "other", "bass", "vocal", "drums"];
            var cacheFiles = new List<string>();

            for (int i = 0; i < fileList.Count; i++)
            {
                var f = fileList[i];
                foreach (var type in types)
                {
                    string path = SpleeterWindow.GetAudioFilePath(f, type);
                    if (File.Exists(path))
                    {
                        cacheFiles.Add(path);
                    }
                }
            }
            if (cacheFiles.Count != 0)
            {
                string caption = "";
                // Up to ten paths are listed in the confirmation; above that only the count is
                // shown.
                if (cacheFiles.Count <= 10)
                {
                    caption = $"STEM キャッシュファイル {cacheFiles.Count} 個を削除します。\r\n" + string.Join(",\r\n", cacheFiles) + $"\r\nよろしいですか?\r\n";
                }
                else
                {
                    caption = $"STEM キャッシュファイル {cacheFiles.Count} 個を削除します。よろしいですか?\r\n";
                }


                if (MessageBox.Show(caption, "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    int cnt = 0;
                    // Each delete is tried on its own, and a failure is swallowed so the rest
                    // still get deleted.
                    foreach (var f in cacheFiles)
                    {
                        try
                        {
                            File.Delete(f);
                            cnt++;
                        }
                        catch (Exception) { }
                    }
                    // Files that could not be deleted are reported with the count that was.
                    if (cnt != cacheFiles.Count)
                    {
                        MessageBox.Show($"STEM キャッシュファイル {cacheFiles.Count} 個のうち {cnt} 個を削除しました。{cacheFiles.Count - cnt} 個は削除できませんでした。");
                    }
                }
            }
            // The browser is reloaded from the first input path whether or not anything was
            // deleted.
            BrowserView1.LoadDirectory(fileList[0], true, true, -1);

            isCreatingStem = false;

        }

        /// <summary>
        /// Lets other windows feed key events into the same shortcut table.
        /// </summary>
        public void DoKeyDown(KeyEventArgs e)
        {
            Window_KeyDown(null, e);
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys are ignored while the directory text box has focus, so typing a path does not
            // trigger shortcuts.
            if (BrowserView1.dirTextBox.IsKeyboardFocused) return;
            var name = e.Key.ToString();
            if (shortcuts.ContainsKey(name))
            {
                // Handlers receive null sender and args, so each handler in the table must work
                // without them.
                shortcuts[name](null, null);
            }
        }


        private void browserUpButton_Click(object sender, RoutedEventArgs e)
        {
            BrowserView1.upButton_Click(null, null);
        }



        /// <summary>
        /// Clears first because Dictionary.Add throws on a key that is already present. Several
        /// keys share one handler, for example the four stop keys.
        /// </summary>
        private void setShortcuts()
        {



            shortcuts.Clear();
            shortcuts.Add(nameof(Key.Space), playButton_Click);

            shortcuts.Add(nameof(Key.Return), enterButton_Click);
            shortcuts.Add(nameof(Key.Back), browserUpButton_Click);
            shortcuts.Add(nameof(Key.Up), upButton_Click);
            shortcuts.Add(nameof(Key.Down), downButton_Click);

            shortcuts.Add(nameof(Key.Left), RevButton_Click);
            shortcuts.Add(nameof(Key.Right), FwdButton_Click);

            shortcuts.Add(nameof(Key.Decimal), stopButton_Click);
            shortcuts.Add(nameof(Key.D0), stopButton_Click);
            shortcuts.Add(nameof(Key.NumPad0), stopButton_Click);
            shortcuts.Add(nameof(Key.OemPeriod), stopButton_Click);

            shortcuts.Add(nameof(Key.N), nextSongButton_Click);
            shortcuts.Add(nameof(Key.B), prevSongButton_Click);

            shortcuts.Add(nameof(Key.OemQuestion), abButton_Click);
            shortcuts.Add(nameof(Key.A), abButton_Click);
            shortcuts.Add(nameof(Key.R), returnToZeroButton_Click);
            shortcuts.Add(nameof(Key.OemBackslash), returnToZeroButton_Click);
            shortcuts.Add(nameof(Key.P), RTZPauseButton_Click);
            shortcuts.Add(nameof(Key.Divide), abButton_Click);

            shortcuts.Add(nameof(Key.T), nextPreset_Click);
        }

        /// <summary>
        /// Cycles through the presets and then one extra default step: with three presets, presses
        /// go 0, 1, 2, default layout (index −1), 0 and so on.
        /// </summary>
        private void nextPreset_Click(object sender, RoutedEventArgs e)
        {
            currentLayoutPresetIndex++;
            if (currentLayoutPresetIndex >= LayoutPreset.Items.Count)
            {
                currentLayoutPresetIndex = -1;
                resetLayout(enabled: true);
            }
            else
            {
                var item = LayoutPreset.Items[currentLayoutPresetIndex];
                LoadPreset(item.ConfigText);
            }
        }

        /// <summary>
        /// When the cursor is on the file already loaded, Enter restarts it from position 0;
        /// otherwise the browser handles it as a double-click.
        /// </summary>
        private void enterButton_Click(object sender, RoutedEventArgs e)
        {
            if (BrowserView1.GetCurrentItem()?.Path == CurrentFilePath)
            {
                if (TheWaveOut != null && TheAudioFileReader != null)
                {
                    TheAudioFileReader.Position = 0;
                    Mode = Modes.Play;
                    Play();
                    return;
                }
            }
            BrowserView1.DoubleClick();
        }

        /// <summary>
        /// Only Ctrl by itself changes the song; Ctrl with another modifier, or no modifier, moves
        /// the browser cursor.
        /// </summary>
        private void upButton_Click(object sender, RoutedEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                Nextsong(-1);
            }
            else
            {
                BrowserView1.MoveCursor(-1);
            }
        }
        private void downButton_Click(object sender, RoutedEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                Nextsong(1);
            }
            else
            {
                BrowserView1.MoveCursor(1);
            }
        }

        public RepeatModes RepeatMode
        {
            get => repeatMode;
            set
            {
                // Both names are raised because IsRepeatMode is derived from repeatMode.
                if (repeatMode == value) return;
                repeatMode = value;
                OnPropertyChanged(nameof(RepeatMode));
                OnPropertyChanged(nameof(IsRepeatMode));
            }
        }
        public bool IsRepeatMode
        {
            // Reads true only for RepeatModes.ON; setting it writes ON or OFF through RepeatMode.
            get => repeatMode == RepeatModes.ON; set
            {
                RepeatMode = value ? RepeatModes.ON : RepeatModes.OFF;
            }
        }
        private void repeatButton_Click(object sender, RoutedEventArgs e)
        {

            // Any value other than OFF becomes OFF.
            if (RepeatMode == RepeatModes.OFF)
            {
                RepeatMode = RepeatModes.ON;
            }
            else
            {
                RepeatMode = RepeatModes.OFF;
            }
            OnPropertyChanged(null);
        }



        public PlayModes PlayMode
        {
            get => playMode;
            set
            {
                // Notification is sent only on a real change and passes null instead of a property
                // name.
                if (playMode == value) return;
                playMode = value;
                OnPropertyChanged(null);
            }
        }

    }
}
