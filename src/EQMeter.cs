/*
 * Draws a peak-hold spectrum as a filled area whose x follows KeyboardMeter's key layout, so each
 * bin sits above its note. Each frame clears the screen, reads SpectrumMeter.TheRawFFTResult,
 * updates the shared hold array and dims the lower part with a black gradient.
 */
using System;

using OpenTK.Graphics.OpenGL;

namespace nplay24
{
    public class EQMeter : MeterBase
    {
        /// <summary>
        /// Held bar heights per bin, as fractions of the control height; static, so shared by every
        /// EQMeter.
        /// </summary>
        public static double[] minifft_result_v = new double[8192];

        public EQMeter(MeterGLWpfControl control) : base(control)
        {
        }


        public override void InitVars()
        {
        }

        public override void Clear()
        {
            Array.Clear(minifft_result_v, 0, minifft_result_v.Length);
            base.Clear();
        }

        public override void Render(TimeSpan obj)
        {
            if (ClearRequest)
            {
                GL.ClearColor(OpenTK.Mathematics.Color4.Black);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                ClearRequest = false;
                return;
            }

            if (TheAudioBuffer is null || TheWaveOut is null)
            {
                return;
            }

            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(0, GLControl.ActualWidth, GLControl.ActualHeight, 0, 1, -1);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();

            GL.ClearColor(OpenTK.Mathematics.Color4.Black);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.Disable(EnableCap.Texture2D);
            GL.ColorMaterial(MaterialFace.Front, ColorMaterialParameter.Diffuse);
            GL.Enable(EnableCap.ColorMaterial);

            int SAMPLING_RATE = TheAudioBufferWaveFormat.SampleRate;

            int nyquist = SAMPLING_RATE / 2;
            int INDEXES = 8192;

            GL.PushMatrix();

            GL.Begin(PrimitiveType.TriangleStrip);
            GL.Color4(ForeColor);

            double gain_db = 60;

            int prev = -128;

            for (int i = 0; i < INDEXES; i++)
            {
                // Bin i is taken as i / 8192 of Nyquist, e.g. 4096 at 44100 Hz is 11025 Hz, then
                // turned into a note number and a pixel x; bins less than 2 pixels past the last
                // drawn one are skipped.
                int index = (int)((Util.GetNoteNumberDouble_5(i * 1d / INDEXES * nyquist) - 12 - KeyboardMeter.STARTKEY) * KeyboardMeter.KeyWidth);
                if ((index - prev) < 2)
                    continue;
                prev = index;

                // 60 dB of range above -85 dB: a magnitude of 0.01 is -40 dB, giving (-40 + 25 +
                // 60) / 60 = 0.75 of the height.
                double spec_h = ((20 * Math.Log10(SpectrumMeter.TheRawFFTResult[i]) + 25) + gain_db) / gain_db;

                // Rises at once, otherwise falls 5 percent per frame; skipped bins keep their
                // value.
                if (minifft_result_v[i] < spec_h)
                {
                    minifft_result_v[i] = spec_h;
                }
                else
                {
                    minifft_result_v[i] *= 0.95;
                    spec_h = minifft_result_v[i];
                }

                GL.Vertex2(index, GLControl.ActualHeight);
                GL.Vertex2(index, GLControl.ActualHeight - GLControl.ActualHeight * spec_h);

                // The column past the right edge is emitted before stopping, so the fill reaches
                // the edge.
                if (index > GLControl.ActualWidth)
                    break;
            }

            GL.End();

            GL.Begin(PrimitiveType.TriangleStrip);

            GL.Color4(0f, 0f, 0f, 0f);
            GL.Vertex2(0, 0);
            GL.Vertex2(GLControl.ActualWidth, 0);

            GL.Color4(0f, 0f, 0f, 0.75f);
            GL.Vertex2(0, GLControl.ActualHeight);
            GL.Vertex2(GLControl.ActualWidth, GLControl.ActualHeight);

            GL.End();

            GL.PopMatrix();
        }
    }
}
