using NAudio.Wave;
using nplay24;
using Xunit;

public class MeteringSampleProviderTests
{
    /// <summary>
    /// Hands out one second (100 stereo frames) per read: left at the next queued level, right at half.
    /// </summary>
    private class LevelSource : ISampleProvider
    {
        public Queue<float> Levels = new Queue<float>();
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(100, 2);

        public int Read(float[] buffer, int offset, int count)
        {
            var level = Levels.Dequeue();
            for (int i = 0; i < count; i += 2)
            {
                buffer[offset + i] = level;
                buffer[offset + i + 1] = level / 2;
            }
            return count;
        }
    }

    [Fact]
    public void Rms_CoversAboutDurationSecondsAndDropsOlderBlocks()
    {
        var source = new LevelSource();
        var meter = new MeteringSampleProvider(source) { Duration = 3 };
        double left = 0, right = 0;
        meter.MonitorEvent += (s, e) => { left = e.left; right = e.right; };
        var buf = new float[200];

        foreach (var level in new[] { 1f, 1f, 1f, 1f, 0.5f })
        {
            source.Levels.Enqueue(level);
            meter.Read(buf, 0, buf.Length);
        }
        // The window is the newest 3 s plus the block that crossed the limit: three loud, one quiet.
        Assert.Equal(Math.Sqrt((3 + 0.25) / 4), left, 6);
        Assert.Equal(left / 2, right, 6);
        Assert.Equal(4, meter.RMSBlocks.Count);

        for (int i = 0; i < 4; i++)
        {
            source.Levels.Enqueue(0.5f);
            meter.Read(buf, 0, buf.Length);
        }
        Assert.Equal(0.5, left, 6);
    }
}
