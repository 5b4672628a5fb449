/*
 * Checks Chord.AnalyseBass on a synthetic stereo buffer: with a 0.1 s step it should give one MIDI
 * note per step and -1 where there is no sound.
 */
using NAudio.Wave;
using nplay24;
using Xunit;

namespace Player.Tests
{
    public class ChordTests
    {
        const int Rate = 44100;

        [Fact]
        public void AnalyseBassFindsNotePerStepAndSilence()
        {
            // One second each of E2 (note 40, 82.4 Hz), silence and A1 (note 33, 55 Hz), stereo.
            var buf = new float[Rate * 3 * 2];
            for (int i = 0; i < Rate; i++)
            {
                var e2 = (float)(0.5 * Math.Sin(2 * Math.PI * 82.40689 * i / Rate));
                var a1 = (float)(0.5 * Math.Sin(2 * Math.PI * 55.0 * i / Rate));
                buf[i * 2] = buf[i * 2 + 1] = e2;
                // The A1 tone starts at frame 2 * Rate, so the middle second stays all zeros.
                buf[(2 * Rate + i) * 2] = buf[(2 * Rate + i) * 2 + 1] = a1;
            }

            var bass = Chord.AnalyseBass(buf, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2), 0.1)!;

            // 3 s at 0.1 s per step gives 30 entries, so second k covers steps 10k to 10k+9.
            Assert.Equal(30, bass.Length);
            // Steps whose window lies wholly inside one second.
            for (int s = 3; s <= 6; s++)
            {
                Assert.Equal(40, bass[s]);
                Assert.Equal(-1, bass[10 + s]);
                Assert.Equal(33, bass[20 + s]);
            }
        }
    }
}
