using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace nplay24
{
    /// <summary>
    /// A WaveStream over a decoded track held in memory (IEEE float, interleaved). It can play
    /// backwards and step through the buffer faster or slower than real time.
    /// </summary>
    public class FloatBufferReader : WaveStream
    {
        private readonly float[] buffer;
        private readonly WaveFormat waveFormat;
        private readonly int channels;
        private readonly long totalFrames;

        // Read position in frames. It is fractional because Speed need not be 1.
        private double framePos;

        public FloatBufferReader(float[] buffer, WaveFormat format)
        {
            this.buffer = buffer;
            waveFormat = format;
            channels = format.Channels;
            totalFrames = buffer.LongLength / channels;
        }

        /// <summary>
        /// Plays backwards: each read returns the frames just before the position, last first.
        /// </summary>
        public bool Reverse { get; set; }

        /// <summary>
        /// Buffer frames advanced per output frame (1 = normal speed, 0.5 = half speed).
        /// </summary>
        public double Speed { get; set; } = 1.0;

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => buffer.LongLength * sizeof(float);

        public override long Position
        {
            get => (long)framePos * waveFormat.BlockAlign;
            set => framePos = Math.Clamp(value / waveFormat.BlockAlign, 0, totalFrames);
        }

        public override int Read(byte[] dest, int offset, int count)
        {
            var frameBytes = waveFormat.BlockAlign;
            var frames = count / frameBytes;
            var written = 0;
            while (written < frames)
            {
                long src;
                if (Reverse)
                {
                    if (framePos <= 0)
                    {
                        framePos = 0;
                        break;
                    }
                    src = (long)Math.Ceiling(framePos) - 1;
                    framePos -= Speed;
                }
                else
                {
                    if (framePos >= totalFrames)
                    {
                        framePos = totalFrames;
                        break;
                    }
                    src = (long)framePos;
                    framePos += Speed;
                }
                MemoryMarshal.AsBytes(buffer.AsSpan((int)(src * channels), channels))
                    .CopyTo(dest.AsSpan(offset + written * frameBytes, frameBytes));
                written++;
            }
            return written * frameBytes;
        }
    }
}
