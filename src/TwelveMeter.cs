using System.Collections.Generic;
using System.Linq;

namespace nplay24
{
    /// <summary>
    /// Folds the spectrum into 12 pitch classes each frame, feeds the chord matrix and names the
    /// chord, key and bass in MainWindow. It has no control of its own: MainWindow paints the 12
    /// blocks from Chroma.
    /// </summary>
    public class TwelveMeter
    {
        public static TwelveMeter Instance = null!;

        /// <summary>
        /// Length of one step of BassLine in seconds.
        /// </summary>
        public const double BassStepSec = 0.1;

        /// <summary>
        /// The track's bass note per step (Chord.AnalyseBass), -1 where there is none.
        /// </summary>
        public static int[]? BassLine;

        /// <summary>
        /// Energy per pitch class, index 0 = C, the largest being 1.
        /// </summary>
        public double[] Chroma = new double[12];

        private double[] bassChroma = new double[12];

        public void Execute()
        {
            var format = MainWindow.TheAudioBufferWaveFormat;
            if (MainWindow.TheAudioBuffer == null || format == null) return;

            var fft = SpectrumMeter.TheRawFFTResult;
            var binHz = format.SampleRate / 2.0 / fft.Length;
            Array.Clear(Chroma, 0, 12);
            Array.Clear(bassChroma, 0, 12);

            // From A0 (27.5 Hz) to C8 (4186 Hz); below about 260 Hz (C4) the energy also goes to
            // the bass.
            var first = (int)Math.Ceiling(27.5 / binHz);
            var last = Math.Min(fft.Length - 1, (int)(4186.0 / binHz));
            for (int i = first; i <= last; i++)
            {
                var f = i * binHz;
                var pc = Util.GetNoteNumber_5(f) % 12;
                var e = (double)fft[i] * fft[i];
                Chroma[pc] += e;
                if (f < 260)
                {
                    bassChroma[pc] += e;
                }
            }

            var max = Chroma.Max();
            // Silence: nothing to name.
            if (max == 0) return;
            for (int i = 0; i < 12; i++)
            {
                Chroma[i] /= max;
            }
            var bassMax = bassChroma.Max();
            if (bassMax > 0)
            {
                for (int i = 0; i < 12; i++)
                {
                    bassChroma[i] /= bassMax;
                }
            }

            // The bass of the current step of the bass line, else the strongest bass pitch class.
            var bass = -1;
            if (BassLine != null)
            {
                var step = (int)(MainWindow.Instance.GetMeteringTime().TotalSeconds / BassStepSec);
                if (step >= 0 && step < BassLine.Length && BassLine[step] >= 0)
                {
                    bass = BassLine[step] % 12;
                }
            }
            if (bass < 0)
            {
                bass = Array.IndexOf(bassChroma, bassChroma.Max());
            }

            ChordDetectorCore.Detect_ChordMatrix(Chroma, bassChroma, bass);

            var mw = MainWindow.Instance;
            mw.Chord3 = chordName(bass, strongest(3));
            mw.Chord4 = chordName(bass, strongest(4));
            var key = ChordDetectorCore.DetectKey(strongest(7));
            mw.DetectedKey = key == -1 ? "" : ChordDetectorCore.KeyName[key];
            mw.BassKey = ChordDetectorCore.KeyName[bass];
        }

        /// <summary>
        /// Bits (bit 0 = C) of the n strongest pitch classes; 0 when fewer than n carry at least a
        /// tenth of the strongest one's energy.
        /// </summary>
        private uint strongest(int n)
        {
            var sounding = Enumerable.Range(0, 12).Where(i => Chroma[i] >= 0.1).OrderByDescending(i => Chroma[i]).Take(n).ToList();
            if (sounding.Count < n) return 0;
            uint bits = 0;
            foreach (var pc in sounding)
            {
                bits |= 1u << pc;
            }
            return bits;
        }

        /// <summary>
        /// Names of the chords the bits make with the bass as root, else as slash chords over the
        /// bass; "" when none.
        /// </summary>
        private static string chordName(int bass, uint bits)
        {
            var names = new List<ChordName>();
            if (ChordDetectorCore.Detect_new(bass, false, bits, ref names) == 0)
            {
                ChordDetectorCore.Detect_new(bass, true, bits, ref names);
            }
            return string.Join(" ", names.Select(n => n.Text));
        }

        /// <summary>
        /// Sounds pitch class pc (0 = C) in the middle octave.
        /// </summary>
        public void MouseDown(int pc)
        {
            MainWindow.TheMidi.NoteOn(0, 60 + pc, 127);
        }

        public void MouseUp(int pc)
        {
            MainWindow.TheMidi.AllNotesOffByArray(0);
        }
    }
}
