using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using nplay24.Dialogs;
using NVorbis.NAudioSupport;
using OpenTK.Mathematics;

namespace nplay24;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    public static MainWindow Instance = null!;

    /// <summary>
    /// The whole track, interleaved stereo, in TheAudioBufferWaveFormat.
    /// </summary>
    public static float[]? TheAudioBuffer;
    public static WaveFormat? TheAudioBufferWaveFormat;
    public static WaveStream? TheAudioFileReader;
    public static MeteringSampleProvider? TheMeteringSampleProvider;
    public static IWavePlayer? TheWaveOut;
    public static Midi TheMidi = null!;

    // A-B loop points, in heard time.
    private TimeSpan timeA, timeB;

    // The last stage before the output; its Volume is kept up to date by updateVolume.
    private VolumeSampleProvider? volumeProvider;

    // Latency of the current output in ms, between the reader time and what is heard.
    private double outputLatencyMs;

    private const int MaxRecentFiles = 10;

    // Counts renewCore calls, so that only the latest one opens its track.
    private int loadTicket;

    #region State

    private Modes mode = Modes.Stop;
    public Modes Mode
    {
        get => mode;
        set
        {
            if (mode == value) return;
            mode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsPlaying));
            OnPropertyChanged(nameof(IsPausing));
        }
    }

    public bool IsPlaying => Mode is Modes.Play or Modes.Wait_B or Modes.AB;

    public bool IsPausing => Mode is Modes.Pause or Modes.Pause_Wait_B or Modes.Pause_AB;

    private double volumeVal = 100;
    /// <summary>
    /// Master volume, 0..100.
    /// </summary>
    public double VolumeVal
    {
        get => volumeVal;
        set
        {
            if (volumeVal == value) return;
            volumeVal = value;
            OnPropertyChanged();
            updateStemMix();
            updateVolume();
        }
    }

    private double speedVal = 100;
    /// <summary>
    /// Playback speed in percent.
    /// </summary>
    public double SpeedVal
    {
        get => speedVal;
        set
        {
            if (speedVal == value) return;
            speedVal = value;
            OnPropertyChanged();
            if (TheAudioFileReader is FloatBufferReader fr)
            {
                fr.Speed = speedVal / 100.0;
            }
        }
    }

    public double[] RMSvalues { get; } = new double[2];
    public double AverageLevel { get; private set; }
    public double AverageLevelDb { get; private set; }
    public float LoudenessVolume { get; private set; } = 1;

    #endregion

    #region Loading

    public async void renew(string path, bool play)
    {
        await renewCore(path, IsStemPlayMode);
        if (TheAudioFileReader == null) return;

        if (play)
        {
            Mode = Modes.Play;
            Play();
        }
        else
        {
            Mode = Modes.Stop;
        }
    }

    public async Task renewCore(string path, bool isStem)
    {
        // The stems are made first when their cache is missing or stale; without them the whole
        // track plays.
        if (isStem)
        {
            isStem = createStem(path);
        }
        // Closing first also keeps Draw from seeing the old track at its end while this one loads.
        closeOutput();
        var ticket = ++loadTicket;
        try
        {
            // Stems play from the cached mix (44.1 kHz), so the buffer is decoded from it too.
            var (buffer, format, bassLine) = await Task.Run(() => decodeFile(isStem ? SpleeterWindow.GetAudioFilePath(path, "") : path));
            // A later load (e.g. Next pressed again) was started meanwhile: it wins.
            if (ticket != loadTicket) return;
            TheAudioBuffer = buffer;
            TheAudioBufferWaveFormat = format;
            TwelveMeter.BassLine = bassLine;

            WaveStream reader;
            if (isStem)
            {
                string[] types = ["drums", "bass", "vocal", "other", ""];
                var inputs = types.Select(t => (WaveStream)new WaveFileReader(SpleeterWindow.GetAudioFilePath(path, t))).ToArray();
                reader = new WaveMixerStream16_32(inputs);
            }
            else
            {
                reader = new FloatBufferReader(buffer, format) { Reverse = IsReversePlay, Speed = SpeedVal / 100.0 };
                if (IsReversePlay)
                {
                    // Played backwards, a track starts from its end.
                    reader.Position = reader.Length;
                }
            }
            TheAudioFileReader = reader;
            if (isStem)
            {
                // Only the buffer reader plays backwards; the setter turns the flag off for stems.
                IsReversePlay = false;
                resetStemMix();
            }

            TheMeteringSampleProvider = new MeteringSampleProvider(reader.ToSampleProvider());
            TheMeteringSampleProvider.MonitorEvent += onMonitor;
            volumeProvider = new VolumeSampleProvider(TheMeteringSampleProvider);
            TheWaveOut = createOutput();
            TheWaveOut.Init(volumeProvider);
            outputLatencyMs = TheWaveOut is AsioOut asio
                ? asio.PlaybackLatency * 1000.0 / format.SampleRate
                : DesiredLatency;
            updateVolume();
        }
        catch (Exception ex)
        {
            if (ticket != loadTicket) return;
            closeOutput();
            Mode = Modes.Stop;
            MessageBox.Show(ex.Message);
            return;
        }

        CurrentFilePath = path;
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecentFiles)
        {
            RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
        }
        updateRecentMenu();

        PlayingBItem = readPlayingItem(path);
        TotalTimeText = TheAudioFileReader.TotalTime.ToString(@"m\:ss");
        DetectTempo();

        if (AutoColorRandomize)
        {
            KeyColor = Color4.FromHsv(new System.Numerics.Vector4((float)Random.Shared.NextDouble(), 0.6f, 1, 1));
        }

        // The sonogram fills MaxKeyBuffer, which the waveform's key colours read, so it goes first.
        foreach (var m in Meters.OrderByDescending(m => m is FixSonogramMeter))
        {
            m.Clear();
            m.SetTexture();
        }
        ChordWindow.Instance?.Clear();
        LevelMeter.Reset();
    }

    /// <summary>
    /// Decodes a whole file to interleaved stereo floats (mono is doubled), with its bass line.
    /// </summary>
    private static (float[] buffer, WaveFormat format, int[]? bassLine) decodeFile(string path)
    {
        using WaveStream stream = Path.GetExtension(path).Equals(".ogg", StringComparison.OrdinalIgnoreCase)
            ? new VorbisWaveReader(path)
            : new AudioFileReader(path);
        var source = (ISampleProvider)stream;
        if (source.WaveFormat.Channels == 1)
        {
            source = new MonoToStereoSampleProvider(source);
        }
        var format = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);

        // Both readers give float samples, so Length / 4 is the sample count before stereo.
        var data = new float[Math.Max(0, stream.Length / 4 * 2 / stream.WaveFormat.Channels)];
        var chunk = new float[format.SampleRate * 2];
        var count = 0;
        int n;
        while ((n = source.Read(chunk, 0, chunk.Length)) > 0)
        {
            // Compressed formats only estimate their length, so the buffer may have to grow.
            if (count + n > data.Length)
            {
                Array.Resize(ref data, Math.Max(data.Length * 2, count + n));
            }
            Array.Copy(chunk, 0, data, count, n);
            count += n;
        }
        Array.Resize(ref data, count);

        return (data, format, Chord.AnalyseBass(data, format, TwelveMeter.BassStepSec));
    }

    private static BItem readPlayingItem(string path)
    {
        var bi = new BItem { Path = path, Name = Path.GetFileName(path) };
        try
        {
            FileUtil.ReadTag(bi, true);
        }
        catch (Exception)
        {
        }

        if (bi.ImageSource == null)
        {
            var dir = Path.GetDirectoryName(path) ?? "";
            foreach (var name in new[] { "folder.jpg", "cover.jpg" })
            {
                var image = Path.Combine(dir, name);
                if (File.Exists(image))
                {
                    bi.ImageSource = FileUtil.LoadImage(image);
                    break;
                }
            }
        }
        return bi;
    }

    private IWavePlayer createOutput()
    {
        var name = SoundDeviceNameText ?? "";
        var type = name.StartsWith("ASIO:") ? SoundDeviceTypes.ASIO
            : name == "WASAPI" ? SoundDeviceTypes.WASAPI
            : SoundDeviceTypes.MME;
        switch (type)
        {
            case SoundDeviceTypes.ASIO:
                return new AsioOut(name.Substring("ASIO:".Length));
            case SoundDeviceTypes.WASAPI:
                return new WasapiOut(IsWasapiExclusiveMode ? AudioClientShareMode.Exclusive : AudioClientShareMode.Shared, DesiredLatency);
            default:
                return new WaveOutEvent { DesiredLatency = DesiredLatency };
        }
    }

    private void closeOutput()
    {
        if (TheWaveOut != null)
        {
            TheWaveOut.Stop();
            TheWaveOut.Dispose();
            TheWaveOut = null;
        }
        TheAudioFileReader?.Dispose();
        TheAudioFileReader = null;
        TheMeteringSampleProvider = null;
        volumeProvider = null;
    }

    /// <summary>
    /// Runs on the audio thread each time the output reads from the metering stage.
    /// </summary>
    private void onMonitor(object? sender, MeteringSampleProvider.MonitorEventArgs e)
    {
        RMSvalues[0] = e.left;
        RMSvalues[1] = e.right;
        AverageLevel = (e.left + e.right) / 2;
        AverageLevelDb = LevelMeter.AES_OFFSET + 20 * Math.Log10(AverageLevel);
        // The gain that brings the level down to the target; quiet tracks are never boosted.
        LoudenessVolume = IsLoudnessNormalization
            ? (float)Math.Min(1, Math.Pow(10, (LoudnessTarget_dB - AverageLevelDb) / 20))
            : 1;
        updateVolume();
    }

    private void updateVolume()
    {
        var vp = volumeProvider;
        if (vp == null) return;
        // Stems take the master volume in their mix gains (updateStemMix).
        var v = TheAudioFileReader is WaveMixerStream16_32 ? 1.0 : VolumeVal / 100.0;
        v *= LoudenessVolume;
        if (TheWaveOut is AsioOut)
        {
            v *= AsioVolume;
        }
        vp.Volume = (float)v;
    }

    #endregion

    #region Transport

    /// <summary>
    /// Starts, or resumes from a pause after rewinding AutoRewindTime seconds.
    /// </summary>
    public void Play()
    {
        if (TheWaveOut == null || TheAudioFileReader == null) return;
        if (IsPausing)
        {
            var t = GetMeteringTime() - TimeSpan.FromSeconds(AutoRewindTime);
            TheAudioFileReader.CurrentTime = t < TimeSpan.Zero ? TimeSpan.Zero : t;
        }
        PlayWithoutRewind();
    }

    /// <summary>
    /// Starts, or resumes exactly where Pause left off.
    /// </summary>
    public void PlayWithoutRewind()
    {
        if (TheWaveOut == null || TheAudioFileReader == null) return;
        Mode = Mode switch
        {
            Modes.Wait_B or Modes.Pause_Wait_B => Modes.Wait_B,
            Modes.AB or Modes.Pause_AB => Modes.AB,
            _ => Modes.Play,
        };
        TheWaveOut.Play();
    }

    public void Pause()
    {
        if (TheWaveOut == null) return;
        TheWaveOut.Pause();
        Mode = Mode switch
        {
            Modes.Play => Modes.Pause,
            Modes.Wait_B => Modes.Pause_Wait_B,
            Modes.AB => Modes.Pause_AB,
            _ => Mode,
        };
    }

    public void ClickPlayButton()
    {
        if (TheWaveOut == null || TheAudioFileReader == null)
        {
            var item = BrowserView1.GetCurrentItem();
            if (item != null && !item.IsDir)
            {
                renew(item.Path, true);
            }
            return;
        }

        if (IsPlaying)
        {
            Pause();
        }
        else
        {
            Play();
        }
    }

    private void playButton_Click(object sender, RoutedEventArgs e)
    {
        ClickPlayButton();
    }

    private void stopButton_Click(object sender, RoutedEventArgs e)
    {
        TheWaveOut?.Stop();
        if (TheAudioFileReader != null)
        {
            // Played backwards, a track starts from its end.
            TheAudioFileReader.Position = IsReversePlay ? TheAudioFileReader.Length : 0;
        }
        Mode = Modes.Stop;
        // The whole-track pictures stay: the track is still loaded.
        foreach (var m in Meters.Where(m => m is not (FixWaveMeter or FixSonogramMeter)))
        {
            m.Clear();
        }
    }

    /// <summary>
    /// Play → Wait_B (A set) → AB (B set, loops) → Play; the paused forms step the same way.
    /// </summary>
    private void abButton_Click(object sender, RoutedEventArgs e)
    {
        if (TheAudioFileReader == null) return;
        var now = GetMeteringTime();
        switch (Mode)
        {
            case Modes.Play:
                timeA = now;
                Mode = Modes.Wait_B;
                break;
            case Modes.Wait_B:
                timeB = now;
                Mode = Modes.AB;
                break;
            case Modes.AB:
                Mode = Modes.Play;
                break;
            case Modes.Pause:
                timeA = now;
                Mode = Modes.Pause_Wait_B;
                break;
            case Modes.Pause_Wait_B:
                timeB = now;
                Mode = Modes.Pause_AB;
                break;
            case Modes.Pause_AB:
                Mode = Modes.Pause;
                break;
        }
    }

    private void returnToZeroButton_Click(object sender, RoutedEventArgs e)
    {
        if (TheAudioFileReader == null) return;
        TheAudioFileReader.CurrentTime = Mode is Modes.AB or Modes.Pause_AB ? timeA : TimeSpan.Zero;
        Draw(waitForRedraw: true);
    }

    private void RTZPauseButton_Click(object sender, RoutedEventArgs e)
    {
        returnToZeroButton_Click(sender, e);
        Pause();
    }

    private void prevSongButton_Click(object sender, RoutedEventArgs e)
    {
        Nextsong(-1);
    }

    private void nextSongButton_Click(object sender, RoutedEventArgs e)
    {
        Nextsong(1);
    }

    /// <summary>
    /// Moves to another song by PlayMode: dir 1 is next, -1 previous. Also called at a track's end.
    /// </summary>
    public void Nextsong(int dir)
    {
        string? next;
        switch (PlayMode)
        {
            case PlayModes.Folder:
                next = neighbourInBrowser(dir);
                if (next == null)
                {
                    // Past the last file without repeat: playback ends.
                    if (dir > 0) stopButton_Click(null!, null!);
                    return;
                }
                BrowserView1.SetCursor(next, -1);
                break;
            case PlayModes.ShuffleFolder:
                var folder = string.IsNullOrEmpty(currentFilePath) ? CurrentDirectory : Path.GetDirectoryName(currentFilePath);
                next = randomFile(folder, FolderShuffleRecursive);
                break;
            case PlayModes.ShuffleAll:
                var root = Directory.Exists(ShuffleAllRootFolder) ? ShuffleAllRootFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                next = randomFile(root, true);
                break;
            default: // One
                if (RepeatMode == RepeatModes.ON && TheAudioFileReader != null)
                {
                    TheAudioFileReader.Position = 0;
                    Mode = Modes.Play;
                    Play();
                }
                else
                {
                    stopButton_Click(null!, null!);
                }
                return;
        }

        if (next == null)
        {
            stopButton_Click(null!, null!);
            return;
        }
        renew(next, true);
    }

    /// <summary>
    /// The next file (folders skipped) in the browser list from the playing one; null past either
    /// end unless RepeatMode wraps around.
    /// </summary>
    private string? neighbourInBrowser(int dir)
    {
        var items = BrowserView1.BItems;
        var i = items.FindIndex(b => string.Equals(b.Path, currentFilePath, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            i = dir > 0 ? -1 : items.Count;
        }
        for (int n = 0; n < items.Count; n++)
        {
            i += dir;
            if (i < 0 || i >= items.Count)
            {
                if (RepeatMode != RepeatModes.ON) return null;
                i = dir > 0 ? 0 : items.Count - 1;
            }
            if (!items[i].IsDir)
            {
                return items[i].Path;
            }
        }
        return null;
    }

    /// <summary>
    /// A random supported file under dir, other than the playing one when there is a choice.
    /// </summary>
    private string? randomFile(string? dir, bool recursive)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
        var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true };
        var files = Directory.EnumerateFiles(dir, "*", options).Where(BrowserView.IsSupportedFile).ToList();
        if (files.Count > 1)
        {
            files.Remove(currentFilePath);
        }
        return files.Count == 0 ? null : files[Random.Shared.Next(files.Count)];
    }

    public void Seek(double fraction)
    {
        var reader = TheAudioFileReader;
        if (reader == null) return;
        var pos = (long)(reader.Length * Math.Clamp(fraction, 0, 1));
        reader.Position = pos - pos % reader.BlockAlign;
        Draw(waitForRedraw: true);
        ChordWindow.Instance?.Clear();
    }

    #endregion

    #region Timing and drawing

    /// <summary>
    /// The position being heard now: the reader is ahead by the output latency, or behind it when
    /// playing backwards.
    /// </summary>
    public TimeSpan GetMeteringTime()
    {
        if (TheAudioFileReader == null) return TimeSpan.Zero;
        var latency = outputLatencyMs + TimingCompensationMilliSec;
        var ms = TheAudioFileReader.CurrentTime.TotalMilliseconds + (IsReversePlay ? latency : -latency);
        return TimeSpan.FromMilliseconds(Math.Max(0, ms));
    }

    public double GetMeteringTimeSeconds()
    {
        return GetMeteringTime().TotalSeconds;
    }

    /// <summary>
    /// Called each frame by the render timer, and with waitForRedraw after a jump while paused.
    /// </summary>
    public void Draw(bool waitForRedraw = false)
    {
        if (IsPlaying || waitForRedraw)
        {
            foreach (var m in Meters)
            {
                m.Execute();
            }
            TwelveMeter.Instance.Execute();
            ChordWindow.Instance?.Render();
        }
        UpdateTimerTexts();
        updateTwelveBlocks();
        TempoGrid1.InvalidateVisual();

        var reader = TheAudioFileReader;
        if (reader != null)
        {
            // Played backwards, B lies before A.
            if (Mode == Modes.AB && (IsReversePlay ? reader.CurrentTime <= timeB : reader.CurrentTime >= timeB))
            {
                reader.CurrentTime = timeA;
            }
            else if (Mode == Modes.Play && !IsReversePlay && reader.Position >= reader.Length)
            {
                Nextsong(1);
            }
            else if (Mode == Modes.Play && IsReversePlay && reader.Position <= 0)
            {
                // Played backwards to the start: stop there rather than open the next track at
                // its start, where reverse play would end at once.
                stopButton_Click(null!, null!);
            }
        }

        // Subtracting keeps the comparison right when TickCount wraps around.
        if (reqRecalcTempoTick != 0 && Environment.TickCount - reqRecalcTempoTick >= 0)
        {
            reqRecalcTempoTick = 0;
            DoDetectTempo(true);
        }
    }

    #endregion

    #region Menus

    /// <summary>
    /// MME, WASAPI and each ASIO driver; the choice is used from the next track on.
    /// </summary>
    private void createDeviceMenu()
    {
        DeviceMenuItem.Items.Clear();
        var names = new List<string> { "MME", "WASAPI" };
        names.AddRange(AsioOut.GetDriverNames().Select(d => "ASIO:" + d));
        foreach (var name in names)
        {
            var mi = new MenuItem
            {
                // A single underscore would be taken as an access key.
                Header = name.Replace("_", "__"),
                IsCheckable = true,
                IsChecked = name == SoundDeviceNameText,
            };
            mi.Click += (s, e) =>
            {
                SoundDeviceNameText = name;
                foreach (var other in DeviceMenuItem.Items.OfType<MenuItem>())
                {
                    other.IsChecked = other == mi;
                }
            };
            DeviceMenuItem.Items.Add(mi);
        }
    }

    private void updateRecentMenu()
    {
        RecentMenuItem.Items.Clear();
        foreach (var path in RecentFiles)
        {
            if (!File.Exists(path)) continue;
            var mi = new MenuItem
            {
                Header = Path.GetFileName(path).Replace("_", "__"),
                ToolTip = path,
            };
            mi.Click += (s, e) =>
            {
                // The folder is listed first so that next and previous follow it.
                BrowserView1.LoadDirectory(path, true, true, -1);
                renew(path, true);
            };
            RecentMenuItem.Items.Add(mi);
        }
    }

    #endregion
}
