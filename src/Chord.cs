using NAudio.Wave;

namespace nplay24
{
    public class Chord
    {
        public static int[]? AnalyseBass(float[] buf, WaveFormat format, double step_sec = 0.1)
        {
            // No bass analysis is done here; callers always get null and must handle it.
            return null;
        }
    }
}
