/*
 * Sums 16-bit PCM streams into IEEE-float stereo at the sample rate of inputs[0], scaling each
 * input by its Mix entry, which Read reads anew on every call. Position counts output bytes (8 per
 * frame), and a seek maps that frame onto each input's own block size. Disposing the mixer
 * disposes its inputs.
 */
using System;
using NAudio.Wave;

namespace nplay24
{
    /// <summary>
    /// Mixes 16-bit PCM streams (mono or stereo, one sample rate) into IEEE float stereo, each
    /// input scaled by its gain in Mix.
    /// </summary>
    public class WaveMixerStream16_32 : WaveStream
    {
        private readonly WaveStream[] inputs;
        private readonly WaveFormat waveFormat;
        private long position;
        private byte[] inBuffer = new byte[0];
        private float[] mixBuffer = new float[0];

        /// <summary>
        /// One gain per input, 1 at start.
        /// </summary>
        public float[] Mix;

        public WaveMixerStream16_32(WaveStream[] inputs)
        {
            this.inputs = inputs;
            // No input is resampled, so all inputs must share the rate of inputs[0]; an empty
            // array throws here.
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(inputs[0].WaveFormat.SampleRate, 2);
            Mix = new float[inputs.Length];
            Array.Fill(Mix, 1f);
        }

        public override WaveFormat WaveFormat => waveFormat;

        /// <summary>
        /// The longest input, in output bytes.
        /// </summary>
        public override long Length
        {
            get
            {
                long frames = 0;
                foreach (var input in inputs)
                {
                    frames = Math.Max(frames, input.Length / input.WaveFormat.BlockAlign);
                }
                return frames * waveFormat.BlockAlign;
            }
        }

        public override long Position
        {
            get => position;
            set
            {
                // Rounds down to a whole output frame. For example, value 1003 gives frame 125 (8
                // bytes per float stereo frame) and position 1000, and a 16-bit stereo input is
                // set to byte 500. A shorter input is clamped to its end.
                var frame = value / waveFormat.BlockAlign;
                position = frame * waveFormat.BlockAlign;
                foreach (var input in inputs)
                {
                    input.Position = Math.Min(frame * input.WaveFormat.BlockAlign, input.Length);
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var frames = count / waveFormat.BlockAlign;
            if (mixBuffer.Length < frames * 2) mixBuffer = new float[frames * 2];
            Array.Clear(mixBuffer, 0, frames * 2);

            var framesOut = 0;
            for (int k = 0; k < inputs.Length; k++)
            {
                var input = inputs[k];
                var channels = input.WaveFormat.Channels;
                var bytes = frames * input.WaveFormat.BlockAlign;
                if (inBuffer.Length < bytes) inBuffer = new byte[bytes];

                var got = 0;
                // Loops because a WaveStream may return fewer bytes than asked; a 0 marks the
                // input's end.
                while (got < bytes)
                {
                    var n = input.Read(inBuffer, got, bytes - got);
                    if (n == 0) break;
                    got += n;
                }
                var inFrames = got / input.WaveFormat.BlockAlign;
                // The longest input sets the output length, so shorter inputs leave silence (the
                // cleared mixBuffer) after their end.
                framesOut = Math.Max(framesOut, inFrames);

                // Folds the 16-bit to ±1 scaling into the gain: a sample of 16384 at Mix 0.5 gives
                // 0.25.
                var gain = Mix[k] / 32768f;
                // A muted input is still read above, so it stays in step with the others.
                if (gain == 0) continue;
                for (int f = 0; f < inFrames; f++)
                {
                    // Mono goes to both channels.
                    var l = BitConverter.ToInt16(inBuffer, f * channels * 2);
                    var r = channels == 1 ? l : BitConverter.ToInt16(inBuffer, f * channels * 2 + 2);
                    mixBuffer[f * 2] += l * gain;
                    mixBuffer[f * 2 + 1] += r * gain;
                }
            }

            var outBytes = framesOut * waveFormat.BlockAlign;
            Buffer.BlockCopy(mixBuffer, 0, buffer, offset, outBytes);
            position += outBytes;
            return outBytes;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var input in inputs)
                {
                    input.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
