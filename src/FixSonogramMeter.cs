/*
 * Builds a 1024 by 1024 sonogram of the whole TheAudioBuffer once, in SetTexture, and draws it
 * stretched over the control on each Render. Each texture column is one FFT of a window ending at
 * that column's buffer position, shown on a logarithmic frequency axis from about 20 Hz up. Render
 * then shades the unplayed part and draws a playhead with a glow that pulses with the tempo grid.
 */
using NAudio.Dsp;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using System;
using System.Linq;

namespace nplay24
{
    public class FixSonogramMeter : MeterBase
    {
        /// <summary>
        /// One value per texture column from getMaxKey, static so it is shared by all instances.
        /// </summary>
        public static float[] MaxKeyBuffer = new float[1024];

        private Complex[] fftsample = new Complex[FFT_SAMPLES];
        private float[] fft_theResult = new float[8192];

        public FixSonogramMeter(MeterGLWpfControl control) : base(control)
        {
        }

        public override void SetTexture()
        {
            if (Tex is not null)
                Tex.Release();

            Tex = new Texture();
            Tex.Create(1024, 1024);
            Tex.Bind();
            // The new texture starts blank: a pending clear would only wipe the picture built here.
            ClearRequest = false;

            if (TheAudioBuffer is null || TheAudioBufferWaveFormat is null)
                return;

            fftsample = new Complex[FFT_SAMPLES];

            // Log2 of FFT_SAMPLES, so m is 14.
            int m = (int)Math.Log(FFT_SAMPLES, 2.0);

            int windowsize = 8192;

            // Bin of 20 Hz within those 8192 bins, e.g. 20 * 8192 / 22050, about 7.4, at 44100 Hz.
            double StartIndex = 20.0 * windowsize / (TheAudioBufferWaveFormat.SampleRate * 0.5);

            double step = (double)TheAudioBuffer.Length / Tex.Width;

            for (int x = 0; x < Tex.Width; x++)
            {
                long idx = (long)(x * step);

                if (idx % 2 == 1) idx--;
                // Columns whose window would start before the buffer are skipped and the loop
                // stops near the end, so those columns are left as they are.
                if ((idx + 32768) >= TheAudioBuffer.Length) break;
                if (idx - 32768 < 0) continue;

                for (int i = 0; i < FFT_SAMPLES; i++)
                {
                    // Window of FFT_SAMPLES floats taken every second float, from idx - 32768 up
                    // to idx - 2, so one channel of the interleaved buffer ending just before the
                    // column.
                    long index = idx + (i - FFT_SAMPLES) * 2;
                    fftsample[i].X = (float)(TheAudioBuffer[index] * FastFourierTransform.HammingWindow(i, FFT_SAMPLES));
                    fftsample[i].Y = 0;
                }

                FastFourierTransform.FFT(true, m, fftsample);

                // With FFT_SAMPLES points, the lower 8192 bins span 0 to Nyquist.
                for (int i = 0; i < windowsize; i++)
                {
                    fft_theResult[i] = (float)Math.Sqrt(fftsample[i].X * fftsample[i].X + fftsample[i].Y * fftsample[i].Y);
                }

                MaxKeyBuffer[x] = getMaxKey(fft_theResult);

                var c = Color4.White;

                for (int y = 0; y < Tex.Height; y++)
                {
                    var pos = x + ((Tex.Height - 1 - y)) * Tex.Width;
                    var yRatio = (double)y / Tex.Height;

                    // logarithmic
                    double logScale = Math.Pow(windowsize, yRatio);
                    // 8192 to the power yRatio runs from 1 to just under 8192, mapped onto
                    // StartIndex to 8192; at 44100 Hz row 0 reads bin 8.4 and row 1023 about 8118,
                    // so the index stays inside fft_theResult.
                    double bin = logScale / windowsize * (windowsize - StartIndex) + StartIndex;

                    float rawvalue = fft_theResult[(int)bin];

                    // Maps -70 dB to 0 and -30 dB to 1: a magnitude of 0.01, -40 dB, gives 0.75.
                    double brightness = Math.Max(0, (30 + 20 * Math.Log10(rawvalue) + 40) / 40);
                    brightness = Math.Min(brightness, 1);

                    Tex.texture_array[pos * 3 + 0] = (byte)((c.R * 255) * brightness);
                    Tex.texture_array[pos * 3 + 1] = (byte)((c.G * 255) * brightness);
                    Tex.texture_array[pos * 3 + 2] = (byte)((c.B * 255) * brightness);
                }
            }

            Tex.Upload();
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        }

        public override void Render(TimeSpan obj)
        {
            // clear screen and return if clear request
            if (ClearRequest)
            {
                ClearRequest = false;
                GL.ClearColor(OpenTK.Mathematics.Color4.Black);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                // The clear request also wipes the sonogram texture, not just the screen.
                Tex?.Bind();
                Tex?.Clear();
                return;
            }

            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(0, 1, 1, 0, 1, -1);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();

            GL.ClearColor(OpenTK.Mathematics.Color4.Black);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            if (TheMeteringSampleProvider is null || TheAudioFileReader is null)
            {
                return;
            }

            Tex.Bind();

            GL.Enable(EnableCap.Texture2D);

            GL.PushMatrix();
            GL.LoadIdentity();

            GL.Color4(ForeColor);
            GL.Begin(PrimitiveType.Quads);

            GL.TexCoord2(0, 0);
            GL.Vertex3(0, 0, 0);
            GL.TexCoord2(1, 0);
            GL.Vertex3(1, 0, 0);
            GL.TexCoord2(1, 1);
            GL.Vertex3(1, 1, 0);
            GL.TexCoord2(0, 1);
            GL.Vertex3(0, 1, 0);

            GL.End();

            GL.Disable(EnableCap.Texture2D);

            var playTime = GetMeteringTime().TotalSeconds;
            var length = TheAudioFileReader.TotalTime.TotalSeconds;

            // Playback fraction, 0 at the start and 1 at the end, in the 0 to 1 projection set
            // above.
            float p = (float)(playTime / length);

            GL.Begin(PrimitiveType.Quads);

            GL.Color4(0f, 0f, 0f, 0.5f);
            GL.Vertex3(p, 1f, 0f);
            GL.Vertex3(p, 0f, 0f);
            GL.Vertex3(1, 0, 0);
            GL.Vertex3(1, 1, 0);

            GL.End();

            var ratio = MainWindow.Instance.TempoGrid1.Current;
            // Sawtooth that falls from 1 to 0 four times per cycle of TempoGrid1.Current, e.g. 0.3
            // gives 1 - 0.2 = 0.8.
            var fade = (float)(1 - (ratio * 4 % 1));
            float InvWidth = 1f / (float)GLControl.ActualWidth;
            // 60 pixels times fade, in 0 to 1 units, behind the playhead; reverse playback puts
            // the glow on the right.
            var pos2 = p - InvWidth * 60f * fade * (MW.IsReversePlay ? -1f : 1f);

            GL.Begin(PrimitiveType.Quads);

            GL.Color4(1d, 1d, 1d, fade * 0.6);
            GL.Vertex3(p, 1f, 0f);
            GL.Vertex3(p, 0f, 0f);

            GL.Color4(ForeColor.R, ForeColor.G, ForeColor.B, 0.0f);
            GL.Vertex3(pos2, 0f, 0f);
            GL.Vertex3(pos2, 1f, 0f);

            GL.End();

            GL.Color4(Color4.White);
            GL.Begin(PrimitiveType.Lines);

            GL.Vertex3(p, 0f, 0f);
            GL.Vertex3(p, 1f, 0f);

            GL.End();

            GL.PopMatrix();
        }
    }
}
