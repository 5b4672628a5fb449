using NAudio.Dsp;
using NAudio.Wave;

namespace nplay24
{
    public class Chord
    {
        /// <summary>
        /// One MIDI note number per step of step_sec: the strongest FFT bin between about 40 and
        /// 260 Hz in a window centred on the step, or -1 when that band is silent there.
        /// </summary>
        public static int[]? AnalyseBass(float[] buf, WaveFormat format, double step_sec = 0.1)
        {
            int ch = format.Channels;
            int rate = format.SampleRate;
            int frames = buf.Length / ch;

            // The bass band needs no more than about 2 kHz of sample rate: each block of dec frames
            // is averaged to one mono value (a plain low-pass), so the FFT stays short.
            int dec = Math.Max(1, rate / 2000);
            double drate = (double)rate / dec;
            int n = frames / dec;
            var low = new float[n];
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                int start = i * dec * ch;
                for (int j = 0; j < dec * ch; j++)
                {
                    sum += buf[start + j];
                }
                low[i] = (float)(sum / (dec * ch));
            }

            // 1024 points at about 2 kHz: half a second per window, bins about 2 Hz apart.
            const int m = 10;
            const int size = 1 << m;
            int lowBin = (int)Math.Ceiling(40.0 * size / drate);
            int highBin = Math.Min(size / 2 - 1, (int)(260.0 * size / drate));

            int steps = (int)Math.Ceiling(frames / (step_sec * rate));
            var result = new int[steps];
            var fft = new Complex[size];
            for (int s = 0; s < steps; s++)
            {
                int first = (int)((s + 0.5) * step_sec * drate) - size / 2;
                for (int i = 0; i < size; i++)
                {
                    int idx = first + i;
                    float v = idx >= 0 && idx < n ? low[idx] : 0;
                    fft[i].X = (float)(v * FastFourierTransform.HammingWindow(i, size));
                    fft[i].Y = 0;
                }
                FastFourierTransform.FFT(true, m, fft);

                int best = -1;
                double bestMag = 0;
                for (int k = lowBin; k <= highBin; k++)
                {
                    double mag = Math.Sqrt(fft[k].X * fft[k].X + fft[k].Y * fft[k].Y);
                    if (mag > bestMag)
                    {
                        bestMag = mag;
                        best = k;
                    }
                }

                // NAudio scales the forward FFT by 1/size, so a sine of amplitude a gives about
                // 0.27a here; below 1e-4 (about -70 dB) the window counts as silent.
                result[s] = bestMag < 1e-4 ? -1 : Util.GetNoteNumber_5(best * drate / size);
            }
            return result;
        }
    }
}
