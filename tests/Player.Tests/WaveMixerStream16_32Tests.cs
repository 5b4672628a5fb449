/*
 * Checks that WaveMixerStream16_32 mixes mono and stereo 16-bit inputs into one 32-bit float
 * stereo stream, scales each input by its Mix gain, and seeks every input together. Wav builds the
 * inputs in memory, and ReadFloats pulls 8-byte output frames as floats.
 */
using NAudio.Utils;
using NAudio.Wave;
using nplay24;
using Xunit;

namespace Player.Tests
{
    public class WaveMixerStream16_32Tests
    {
        const int Rate = 44100;

        // An in-memory 16-bit WAV of the given interleaved samples.
        static WaveFileReader Wav(int channels, short[] samples)
        {
            var ms = new MemoryStream();
            // IgnoreDisposeStream lets disposing the writer finish the WAV without closing ms,
            // which is then rewound for reading.
            using (var w = new WaveFileWriter(new IgnoreDisposeStream(ms), new WaveFormat(Rate, 16, channels)))
            {
                w.WriteSamples(samples, 0, samples.Length);
            }
            ms.Position = 0;
            return new WaveFileReader(ms);
        }

        static float[] ReadFloats(WaveStream s, int frames)
        {
            var bytes = new byte[frames * 8];
            var n = s.Read(bytes, 0, bytes.Length);
            var f = new float[n / 4];
            Buffer.BlockCopy(bytes, 0, f, 0, n);
            return f;
        }

        [Fact]
        public void MixesInputsByGains()
        {
            // Mono 0.5 on both sides, stereo +0.25 / -0.25; the stereo one is longer.
            var mono = Wav(1, Enumerable.Repeat((short)16384, 10).ToArray());
            var stereo = Wav(2, Enumerable.Range(0, 40).Select(i => (short)(i % 2 == 0 ? 8192 : -8192)).ToArray());
            using var mixer = new WaveMixerStream16_32([mono, stereo]);
            mixer.Mix[1] = 0.5f;

            // Length follows the longer input: 20 stereo frames of 8 bytes, while the mono input
            // has only 10 frames.
            Assert.Equal(20 * 8, mixer.Length);
            var f = ReadFloats(mixer, 20);
            Assert.Equal(40, f.Length);
            // Mono gives 16384 / 32768 = 0.5 and the halved stereo input gives 8192 / 32768 * 0.5
            // = 0.125. Left is 0.5 + 0.125 = 0.625 and right is 0.5 - 0.125 = 0.375.
            Assert.Equal(0.625f, f[0], 4);
            Assert.Equal(0.375f, f[1], 4);
            // Past the mono input's end only the stereo one sounds.
            Assert.Equal(0.125f, f[30], 4);
            Assert.Equal(-0.125f, f[31], 4);
        }

        [Fact]
        public void SeekMovesEveryInput()
        {
            // Each sample holds its frame number.
            var mono = Wav(1, Enumerable.Range(0, 1000).Select(i => (short)i).ToArray());
            var stereo = Wav(2, Enumerable.Range(0, 2000).Select(i => (short)(i / 2)).ToArray());
            using var mixer = new WaveMixerStream16_32([mono, stereo]);

            // 800 bytes is output frame 100. Each input moves to its own frame 100, which is 2
            // bytes per frame for mono and 4 for stereo.
            mixer.Position = 100 * 8;
            Assert.Equal(100 * 2, mono.Position);
            Assert.Equal(100 * 4, stereo.Position);
            var f = ReadFloats(mixer, 1);
            // Both inputs hold 100 at that frame, and with their default gains they sum to 200 /
            // 32768.
            Assert.Equal(200 / 32768f, f[0], 6);
            Assert.Equal(101 * 8, mixer.Position);
        }
    }
}
