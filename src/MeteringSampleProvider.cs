/*
 * Passes samples through from the wrapped provider unchanged and, while MonitorEvent has handlers,
 * reports left and right RMS levels over roughly the last Duration seconds. Each Read stores the
 * sums of squares of its block, drops blocks older than the window and raises the event
 * synchronously on the calling thread.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace nplay24
{
    public class MeteringSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;

        /// <summary>
        /// One instance reused for every event, so its values are overwritten by the next Read.
        /// </summary>
        private readonly MonitorEventArgs args;

        long lastMeteringTick = Environment.TickCount64;

        public List<RMSBlock> RMSBlocks = new List<RMSBlock>();
        public double Duration { get; set; } = 3;

        public MeteringSampleProvider(ISampleProvider i_source)
        {
            source = i_source;
            args = new MonitorEventArgs();
        }

        public int Read(float[] buffer, int offset, int count)
        {
            var nRead = source.Read(buffer, offset, count);

            lastMeteringTick = Environment.TickCount64;

            if (MonitorEvent is not null)
            {
                float left_sum = 0, right_sum = 0;
                int n = 0;

                // The buffer is read as interleaved left and right pairs; an odd trailing float is
                // dropped.
                var num = (nRead % 2 == 1)?(nRead-1): nRead;

                for (int i = offset; i < offset + num; i+=2)
                {
                    left_sum += buffer[i] * buffer[i];
                    right_sum += buffer[i + 1] * buffer[i + 1];
                    n++;
                }

                var rb = new RMSBlock()
                {
                    sum_left_square = left_sum,
                    sum_right_square = right_sum,
                    count = n,
                };

                RMSBlocks.Add(rb);

                // 3秒分列挙

                double sum_left = 0;
                double sum_right = 0;

                // Window in frames, as count is in pairs: 44100 Hz times 3 s is 132300 frames,
                // about 259 blocks of 512 frames.
                var thr = (long)(WaveFormat.SampleRate * Duration);
                long total = 0;
                for (var i = RMSBlocks.Count - 1; i >= 0; i--)
                {
                    var p = RMSBlocks[i];
                    sum_left += p.sum_left_square;
                    sum_right += p.sum_right_square;
                    total += p.count;
                    // Walks newest to oldest; once the window is exceeded, all older blocks are
                    // removed, keeping the one that crossed it, and nothing is removed when that
                    // one is the oldest.
                    if (total > thr && i > 0)
                    {
                        RMSBlocks.RemoveRange(0, i);
                        break;
                    }
                }

                args.left = Math.Sqrt(sum_left / total);
                args.right = Math.Sqrt(sum_right / total);

                MonitorEvent(this, args);
            }

            return nRead;
        }

        public event EventHandler<MonitorEventArgs> MonitorEvent;

        public class MonitorEventArgs : EventArgs
        {
            public double left;
            public double right;
        }

        public WaveFormat WaveFormat
        {
            get { return source.WaveFormat; }
        }

        public class RMSBlock
        {
            public double sum_left_square;
            public double sum_right_square;
            public int count;
        }
    }
}
