using System;

namespace AudioDSP.Analyzers
{
    /// <summary>
    /// Estimates the tempo of interleaved stereo samples: an onset envelope (rise of energy per
    /// 10 ms hop) is autocorrelated over the lags of 60..180 BPM.
    /// </summary>
    public class TempoDetector
    {
        const double MinBpm = 60;
        const double MaxBpm = 180;
        const double HopSec = 0.01;

        /// <summary>
        /// start and count are indices into the interleaved buffer. Returns BPM, or 0 when the
        /// span is too short or silent.
        /// </summary>
        public double Detect(float[] buffer, int start, int count, int sampleRate)
        {
            var hop = Math.Max(1, (int)(sampleRate * HopSec));
            var hopSec = (double)hop / sampleRate;
            var frames = count / 2;
            var n = frames / hop;

            var minLag = (int)Math.Floor(60.0 / MaxBpm / hopSec);
            var maxLag = (int)Math.Ceiling(60.0 / MinBpm / hopSec);
            // At least two periods of the slowest tempo are needed.
            if (n < maxLag * 2 + 2) return 0;

            // Mean energy of the summed channels per hop.
            var energy = new double[n];
            for (int h = 0; h < n; h++)
            {
                double sum = 0;
                var i0 = start + h * hop * 2;
                var i1 = i0 + hop * 2;
                for (int i = i0; i < i1; i += 2)
                {
                    var m = buffer[i] + buffer[i + 1];
                    sum += m * m;
                }
                energy[h] = sum / hop;
            }

            var maxEnergy = 0.0;
            foreach (var e in energy) maxEnergy = Math.Max(maxEnergy, e);
            if (maxEnergy < 1e-8) return 0;

            // Onset envelope: positive differences of the log energy, without its mean.
            var onset = new double[n];
            for (int h = 1; h < n; h++)
            {
                var d = Math.Log10(energy[h] + 1e-10) - Math.Log10(energy[h - 1] + 1e-10);
                onset[h] = d > 0 ? d : 0;
            }
            var mean = 0.0;
            foreach (var o in onset) mean += o;
            mean /= n;
            for (int h = 0; h < n; h++) onset[h] -= mean;

            // Autocorrelation over one extra lag on each side for the interpolation.
            var ac = new double[maxLag + 2];
            for (int lag = minLag - 1; lag <= maxLag + 1; lag++)
            {
                double sum = 0;
                for (int h = 0; h + lag < n; h++)
                {
                    sum += onset[h] * onset[h + lag];
                }
                ac[lag] = sum / (n - lag);
            }

            // A weight around 120 BPM settles the choice between a tempo and its half or double.
            var best = -1;
            var bestScore = 0.0;
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                var bpm = 60.0 / (lag * hopSec);
                var oct = Math.Log(bpm / 120.0, 2);
                var score = ac[lag] * Math.Exp(-0.5 * oct * oct);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = lag;
                }
            }
            if (best < 0) return 0;

            // Parabolic interpolation of the peak.
            var y0 = ac[best - 1];
            var y1 = ac[best];
            var y2 = ac[best + 1];
            var den = y0 - 2 * y1 + y2;
            var shift = den < 0 ? 0.5 * (y0 - y2) / den : 0;
            if (Math.Abs(shift) > 0.5) shift = 0;

            return 60.0 / ((best + shift) * hopSec);
        }
    }
}
