/*
 * Checks that FloatBufferReader serves an interleaved float array as a byte stream: forward,
 * backward from a set position, at half speed and after seeking by time. The format is 4 Hz stereo
 * float, so one frame is 8 bytes and four frames make a second.
 */
using NAudio.Wave;
using nplay24;
using Xunit;

namespace Player.Tests
{
    public class FloatBufferReaderTests
    {
        // Four stereo frames: frame i holds (i, -i).
        private static readonly float[] Frames = [0, 0, 1, -1, 2, -2, 3, -3];
        private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(4, 2);

        private static float[] ReadAll(FloatBufferReader reader)
        {
            var result = new List<float>();
            var bytes = new byte[24]; // three frames per call
            int n;
            // Reads until Read returns 0 and turns every 4 bytes back into a float. The 32-byte
            // source needs one full 24-byte read and then a short 8-byte one.
            while ((n = reader.Read(bytes, 0, bytes.Length)) > 0)
            {
                for (int i = 0; i < n; i += 4)
                {
                    result.Add(BitConverter.ToSingle(bytes, i));
                }
            }
            return result.ToArray();
        }

        [Fact]
        public void ForwardReadsFramesInOrderThenStops()
        {
            var reader = new FloatBufferReader(Frames, Format);
            Assert.Equal(Frames, ReadAll(reader));
            Assert.Equal(reader.Length, reader.Position);
        }

        [Fact]
        public void ReverseReadsFramesBeforeThePositionBackwards()
        {
            var reader = new FloatBufferReader(Frames, Format) { Reverse = true };
            reader.Position = 3 * 8; // before frame 3
            // Only the order of the frames is reversed; each frame keeps its left-then-right
            // order.
            Assert.Equal([2, -2, 1, -1, 0, 0], ReadAll(reader));
            Assert.Equal(0, reader.Position);
        }

        [Fact]
        public void HalfSpeedRepeatsEachFrame()
        {
            var reader = new FloatBufferReader(Frames, Format) { Speed = 0.5 };
            // Each of the 4 frames comes out twice: 16 floats, or 64 bytes.
            Assert.Equal([0, 0, 0, 0, 1, -1, 1, -1, 2, -2, 2, -2, 3, -3, 3, -3], ReadAll(reader));
        }

        [Fact]
        public void CurrentTimeFollowsTheBufferPosition()
        {
            // 4 frames per second: setting 0.5 s lands on frame 2.
            var reader = new FloatBufferReader(Frames, Format);
            reader.CurrentTime = TimeSpan.FromSeconds(0.5);
            var bytes = new byte[8];
            Assert.Equal(8, reader.Read(bytes, 0, 8));
            Assert.Equal(2f, BitConverter.ToSingle(bytes, 0));
            // Reading one 8-byte frame from frame 2 moves the position to frame 3, which is 0.75
            // s.
            Assert.Equal(TimeSpan.FromSeconds(0.75), reader.CurrentTime);
        }
    }
}
