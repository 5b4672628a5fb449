using OpenTK.Graphics.OpenGL;
using System;
using System.Linq;

namespace nplay24
{
    public class ChordMeter : MeterBase
    {
        int[] note_maj2 = { 0, 5, 8 };
        int[] note_maj = { 0, 5, 8 };
        int[] note_min = { 0, 5, 9 };

        public ChordMeter(MeterGLWpfControl control) : base(control)
        {
        }

        public override void Render(TimeSpan obj)
        {
            // clear screen and return if clear request
            if (ClearRequest)
            {
                ClearRequest = false;
                GL.ClearColor(OpenTK.Mathematics.Color4.Black);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                return;
            }

            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(-1.0, 1, 1, -1, 1, -1);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();


            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            GL.Color4(0f, 0f, 0f, 0.5f);
            GL.Begin(PrimitiveType.TriangleStrip);

            GL.Vertex2(-1, -1);
            GL.Vertex2(1, -1);
            GL.Vertex2(-1, 1);
            GL.Vertex2(1, 1);

            GL.End();

            var W = GLControl.ActualWidth;
            var H = GLControl.ActualHeight;

            int OCTAVES = 4;

            GL.BlendFunc(BlendingFactor.One, BlendingFactor.One);

            if (TheAudioBuffer is not null && TheWaveOut is not null && TheMeteringSampleProvider is not null)
            {
                // Bin spacing of TheRawFFTResult, the lower half of a 32768-point FFT, e.g. 44100 Hz
                // gives about 1.35 Hz per bin.
                double freqResolution = TheAudioBufferWaveFormat.SampleRate * 0.5 / FFT_SAMPLES;

                double f1 = Util.GetFreq_0(27);
                double f2 = Util.GetFreq_0(27 + 12 * OCTAVES);

                int startIndex = (int)(f1 / freqResolution);
                // Capped at FFT_SAMPLES, half the FFT size, the bins below Nyquist.
                int endIndex = Math.Min(FFT_SAMPLES, (int)(f2 / freqResolution));

                GL.Begin(PrimitiveType.Triangles);

                // Brightness is normalised by the player's average level, so quiet and loud tracks
                // fill the wheel alike.
                double GAIN = 0.5 / MW.AverageLevel;

                for (int i = startIndex; i < endIndex; i++)
                {
                    double d_noteNumber1 = Util.GetNoteNumberDouble_5(freqResolution * i) % 12;

                    double v = Math.Min(1, SpectrumMeter.TheRawFFTResult[i] * GAIN);


                    if (MW.KeyColorEffect)
                    {
                        var color = MeterBase.getKeyColor((float)(d_noteNumber1 + 0.5), 0.6f, 1f);
                        GL.Color4(color.R * v, color.G * v, color.B * v, 1.0);
                    }
                    else
                        GL.Color4(ForeColor.R * v, ForeColor.G * v, ForeColor.B * v, 1.0);

                    // The semitone within the octave, 0 to 11; frac is the distance towards the next
                    // semitone.
                    int semitone = (int)Math.Truncate(d_noteNumber1);
                    double frac = d_noteNumber1 - semitone;

                    // Runs only once, so only the first entry of note_maj is used.
                    for (int j = 0; j < 1; j++)
                    {
                        // Multiplying the semitone by 7 modulo 12 places notes in circle-of-fifths
                        // order, e.g. semitone 7 lands at position 1; each note takes a 30 degree
                        // wedge, the added pi / 6 radians.
                        double theta = ((((semitone + note_maj[j]) * 7) % 12 + frac) / 12) * Math.PI * 2 - Math.PI / 2 - Math.PI / 6;
                        GL.Vertex2(0, 0);
                        GL.Vertex2(Math.Cos(theta), Math.Sin(theta));
                        GL.Vertex2(Math.Cos(theta + Math.PI / 6), Math.Sin(theta + Math.PI / 6));
                    }
                }
                GL.End();
            }
        }
    }
}
