// Stand-in for NAudio.Vorbis' VorbisWaveReader: an IEEE float WaveStream over NVorbis' VorbisReader.
using System;
using NAudio.Wave;
using NVorbis;

namespace NVorbis.NAudioSupport
{
    public class VorbisWaveReader : WaveStream, ISampleProvider
    {
        readonly VorbisReader reader;
        readonly WaveFormat waveFormat;
        float[] floatBuffer = Array.Empty<float>();

        public VorbisWaveReader(string fileName)
        {
            reader = new VorbisReader(fileName);
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public override WaveFormat WaveFormat => waveFormat;

        // The reader counts sample frames; a frame is BlockAlign bytes (4 per channel).
        public override long Length => reader.TotalSamples * waveFormat.BlockAlign;

        public override long Position
        {
            get => reader.SamplePosition * waveFormat.BlockAlign;
            set => reader.SamplePosition = value / waveFormat.BlockAlign;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var floatCount = count / 4;
            if (floatBuffer.Length < floatCount)
            {
                floatBuffer = new float[floatCount];
            }

            var read = Read(floatBuffer, 0, floatCount);
            Buffer.BlockCopy(floatBuffer, 0, buffer, offset, read * 4);
            return read * 4;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            return reader.ReadSamples(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                reader.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
