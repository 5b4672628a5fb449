using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NVorbis.NAudioSupport;

namespace nplay24
{
    /// <summary>
    /// Splits a track into drums, bass, vocal and other with the external spleeter program and
    /// keeps them, with the whole mix as WAV, in a cache under the config folder.
    /// </summary>
    public partial class SpleeterWindow : Window
    {
        private readonly string path;
        private bool running;

        /// <summary>
        /// True when a step failed; the window then stays open with its message.
        /// </summary>
        public bool ErrorOccured { get; private set; }

        public SpleeterWindow(string path, Brush brush)
        {
            InitializeComponent();
            this.path = path;
            BorderBrush = brush;
            progressBar.Foreground = brush;
            fileTextBlock.Text = path;
        }

        /// <summary>
        /// The cache file of a stem type ("drums", "bass", "vocal", "other"; "" is the whole mix):
        /// &lt;config folder&gt;/stems/&lt;hash of the full path&gt;/&lt;type&gt;.wav, the mix as mix.wav. Kept
        /// out of the music folders, so that no browser list or shuffle takes them for songs.
        /// </summary>
        public static string GetAudioFilePath(string original, string type)
        {
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(original))));
            var dir = Path.Combine(MainWindow.GetConfigDirectory(), "stems", hash);
            return Path.Combine(dir, (type == "" ? "mix" : type) + ".wav");
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            running = true;
            var tempDir = Path.Combine(Path.GetTempPath(), "nplay24-stems-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                var tempMix = Path.Combine(tempDir, "mix.wav");
                var outDir = Path.Combine(tempDir, "out");

                log("Converting to WAV...");
                await Task.Run(() =>
                {
                    using WaveStream reader = Path.GetExtension(path).Equals(".ogg", StringComparison.OrdinalIgnoreCase)
                        ? new VorbisWaveReader(path)
                        : new AudioFileReader(path);
                    // spleeter works and writes at 44.1 kHz, so the mix played beside its stems is too.
                    WaveFileWriter.CreateWaveFile16(tempMix, new WdlResamplingSampleProvider(reader.ToSampleProvider(), 44100));
                });

                var code = await runSpleeter(outDir, tempMix);
                if (code != 0) throw new Exception($"spleeter exited with code {code}.");

                // spleeter writes <out>/<input name>/<stem>.wav.
                var stemDir = Path.Combine(outDir, Path.GetFileNameWithoutExtension(tempMix));
                Directory.CreateDirectory(Path.GetDirectoryName(GetAudioFilePath(path, ""))!);
                string[][] moves = [["vocals", "vocal"], ["drums", "drums"], ["bass", "bass"], ["other", "other"]];
                foreach (var m in moves)
                {
                    File.Move(Path.Combine(stemDir, m[0] + ".wav"), GetAudioFilePath(path, m[1]), true);
                }
                // The mix goes last: its presence tells that the cache is complete.
                File.Move(tempMix, GetAudioFilePath(path, ""), true);
                log("Done.");
                running = false;
                Close();
            }
            catch (Exception ex)
            {
                ErrorOccured = true;
                running = false;
                log("Error: " + ex.Message);
                progressBar.IsIndeterminate = false;
                closeButton.Visibility = Visibility.Visible;
            }
            finally
            {
                try { Directory.Delete(tempDir, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs the separator with its output shown in the box; returns its exit code.
        /// </summary>
        private async Task<int> runSpleeter(string outDir, string input)
        {
            var psi = new ProcessStartInfo("spleeter")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "separate", "-p", "spleeter:4stems", "-o", outDir, input })
            {
                psi.ArgumentList.Add(a);
            }
            log("spleeter " + string.Join(" ", psi.ArgumentList));

            using var process = new Process { StartInfo = psi };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Dispatcher.InvokeAsync(() => log(e.Data)); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Dispatcher.InvokeAsync(() => log(e.Data)); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            return process.ExitCode;
        }

        private void log(string line)
        {
            logTextBox.AppendText(line + Environment.NewLine);
            logTextBox.ScrollToEnd();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // The window stays until the separation has finished or failed.
            if (running) e.Cancel = true;
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
