using NAudio.Dsp;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;

namespace nplay24
{
    /// <summary>
    /// Computes the spectrum the other meters read (KeyboardMeter, ChordMeter, EQMeter,
    /// TwelveMeter) and draws it as bars on a log frequency scale.
    /// </summary>
    public class SpectrumMeter : MeterBase
    {
        /// <summary>
        /// Magnitudes of the lower half of a 32768-point FFT of the left channel at the metering
        /// time: bins SampleRate / 32768 Hz apart.
        /// </summary>
        public static float[] TheRawFFTResult = new float[FFT_SAMPLES];

        /// <summary>
        /// Note number of the strongest bin of TheRawFFTResult.
        /// </summary>
        public static float MaxKey;

        private const int FFT_SIZE = FFT_SAMPLES * 2;
        private const int BAR_WIDTH = 4;

        private Complex[] fftsample = new Complex[FFT_SIZE];
        private float[] window = new float[FFT_SIZE];

        public SpectrumMeter(MeterGLWpfControl control) : base(control)
        {
            for (int i = 0; i < FFT_SIZE; i++)
            {
                window[i] = (float)FastFourierTransform.HammingWindow(i, FFT_SIZE);
            }
        }

        public override void Clear()
        {
            Array.Clear(TheRawFFTResult, 0, TheRawFFTResult.Length);
            MaxKey = 0;
            base.Clear();
        }

        public override void Execute()
        {
            if (TheAudioBuffer is null || TheAudioBufferWaveFormat is null || TheAudioFileReader is null) return;

            var buf = TheAudioBuffer;
            // Play position mapped to the interleaved buffer, moved down to a left sample.
            long idx = (long)(MW.GetMeteringTimeSeconds() / TheAudioFileReader.TotalTime.TotalSeconds * buf.LongLength);
            if (idx % 2 == 1) idx--;

            // The window ends at the play position; samples before the start of the track are 0.
            for (int i = 0; i < FFT_SIZE; i++)
            {
                long index = idx + (i - FFT_SIZE) * 2L;
                var v = index >= 0 && index < buf.LongLength ? buf[index] : 0f;
                fftsample[i].X = v * window[i];
                fftsample[i].Y = 0;
            }

            // Log2 of 32768.
            FastFourierTransform.FFT(true, 15, fftsample);

            for (int i = 0; i < FFT_SAMPLES; i++)
            {
                TheRawFFTResult[i] = (float)Math.Sqrt(fftsample[i].X * fftsample[i].X + fftsample[i].Y * fftsample[i].Y);
            }
            MaxKey = getMaxKey(TheRawFFTResult);
        }

        public override void Render(TimeSpan obj)
        {
            if (ClearRequest)
            {
                ClearRequest = false;
                GL.ClearColor(Color4.Black);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                return;
            }

            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(0, GLControl.ActualWidth, GLControl.ActualHeight, 0, 1, -1);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
            GL.ClearColor(Color4.Black);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            if (TheAudioBufferWaveFormat is null) return;

            GL.Disable(EnableCap.Texture2D);

            var height = GLControl.ActualHeight;
            var nyquist = TheAudioBufferWaveFormat.SampleRate / 2.0;
            var binHz = nyquist / FFT_SAMPLES;
            var bars = (int)(GLControl.ActualWidth / BAR_WIDTH);
            // Bars are spaced evenly on a log scale from 20 Hz to the Nyquist frequency.
            var logLow = Math.Log(20);
            var logHigh = Math.Log(nyquist);

            GL.Begin(PrimitiveType.Quads);
            for (int b = 0; b < bars; b++)
            {
                var f0 = Math.Exp(logLow + (logHigh - logLow) * b / bars);
                var f1 = Math.Exp(logLow + (logHigh - logLow) * (b + 1) / bars);
                var i0 = (int)(f0 / binHz);
                var i1 = Math.Min(FFT_SAMPLES, Math.Max(i0 + 1, (int)(f1 / binHz)));

                // A bar shows the strongest bin it covers.
                float peak = 0;
                for (int i = i0; i < i1; i++)
                {
                    peak = Math.Max(peak, TheRawFFTResult[i]);
                }

                // The same scale as EQMeter: -85 dB at the bottom, -25 dB at the top.
                var h = Math.Clamp((20 * Math.Log10(peak) + 85) / 60, 0, 1);

                var color = MW.KeyColorEffect ? getKeyColor(Util.GetNoteNumber_5(Math.Sqrt(f0 * f1)), 0.6f, 1f) : ForeColor;
                GL.Color4(color.R, color.G, color.B, 1f);

                float x = b * BAR_WIDTH;
                GL.Vertex2(x, height - h * height);
                GL.Vertex2(x + BAR_WIDTH - 1, height - h * height);
                GL.Vertex2(x + BAR_WIDTH - 1, height);
                GL.Vertex2(x, height);
            }
            GL.End();
        }
    }
}
