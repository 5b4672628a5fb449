/*
 * Checks TempoDetector.Detect on a synthetic click track at 120 BPM, which must come back within
 * one BPM. It also checks 20 s of silence, which must give 0.
 */
using AudioDSP.Analyzers;
using Xunit;

namespace Player.Tests
{
    public class TempoDetectorTests
    {
        const int Rate = 44100;

        // Interleaved stereo of the given length, a 20 ms decaying 1 kHz click on each beat.
        static float[] ClickTrack(double bpm, double seconds)
        {
            var frames = (int)(Rate * seconds);
            var buf = new float[frames * 2];
            // At 120 BPM a beat is 44100 * 60 / 120 = 22050 frames. Beat stays a double and is
            // truncated only when used, so fractional periods don't add up rounding errors.
            var period = Rate * 60.0 / bpm;
            for (double beat = 0; beat < frames; beat += period)
            {
                var b = (int)beat;
                // Rate / 50 is 882 frames, or 20 ms. The b + i < frames test cuts off a click that
                // would run past the end of the buffer.
                for (int i = 0; i < Rate / 50 && b + i < frames; i++)
                {
                    // The envelope falls by a factor of e every 200 frames.
                    var v = (float)(0.8 * Math.Exp(-i / 200.0) * Math.Sin(2 * Math.PI * 1000 * i / Rate));
                    buf[(b + i) * 2] = v;
                    buf[(b + i) * 2 + 1] = v;
                }
            }
            return buf;
        }

        [Fact]
        public void DetectsTempoOfClickTrack()
        {
            var buf = ClickTrack(120, 20);
            var bpm = new TempoDetector().Detect(buf, 0, buf.Length, Rate);
            Assert.InRange(bpm, 119, 121);
        }

        [Fact]
        public void SilenceGivesZero()
        {
            var buf = new float[Rate * 2 * 20];
            Assert.Equal(0, new TempoDetector().Detect(buf, 0, buf.Length, Rate));
        }
    }
}
