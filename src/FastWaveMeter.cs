/*
 * Draws a scrolling waveform that ends at the current playback position on the right edge and runs
 * back in time towards the left. The position is mapped from playback time onto the interleaved
 * TheAudioBuffer, then one float pair out of every 8 floats is drawn as a vertical line, either as
 * two channel traces or as their sum.
 */
using NAudio.Wave;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using OpenTK.Wpf;
using System;

namespace nplay24
{
    public class FastWaveMeter : MeterBase
    {
        public FastWaveMeter(MeterGLWpfControl control) : base(control)
        {
        }

        public override void Render(TimeSpan obj)
        {
            if (ClearRequest)
            {
                ClearRequest = false;
                GL.ClearColor(OpenTK.Mathematics.Color4.Black);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                return;
            }

            if (TheAudioBuffer is null || TheWaveOut is null || TheMeteringSampleProvider is null || TheAudioFileReader is null)
            {
                return;
            }

            int SKIP = 8;

            double sec = MW.GetMeteringTimeSeconds();
            double length = TheAudioFileReader.TotalTime.TotalSeconds;
            // Playback fraction times the float count, e.g. 30 s of 120 s in a 1,000,000-float
            // buffer gives float 250000.
            long waveo = (long)((sec / length) * TheAudioBuffer.LongLength);
            waveo = ((waveo / SKIP) * SKIP); //ガクッとしないように
            if (waveo >= TheAudioBuffer.Length)
                return;

            if (waveo % 2 == 1)
                waveo--;

            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            // x is in pixels; y runs from -2 at the top to 2 at the bottom, so positive samples
            // point downward.
            GL.Ortho(0, GLControl.ActualWidth, 2, -2, 1, -1);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();

            GL.ClearColor(OpenTK.Mathematics.Color4.Black);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            GL.Color4(ForeColor);
            GL.Begin(PrimitiveType.Lines);

            double x = GLControl.ActualWidth - 1;

            // Left channel around y = -1 in the upper half, right around y = 1 in the lower half.
            if (MW.IsStereoDisplay)
            {
                long idx = waveo;
                while (idx >= 0)
                {
                    var ws_l = TheAudioBuffer[idx];
                    var ws_r = TheAudioBuffer[idx + 1];

                    GL.Vertex3(x, -1, 0);
                    GL.Vertex3(x, -1 + ws_l, 0);

                    GL.Vertex3(x, 1, 0);
                    GL.Vertex3(x, 1 + ws_r, 0);

                    // Each half-pixel step moves back 8 floats, so an 800-pixel control shows
                    // about 1600 steps, 12800 floats or 6400 stereo frames.
                    x -= 1.0 / 2;

                    if (x <= 0)
                        break;

                    idx -= SKIP;
                }
            }
            else
            {
                long idx = waveo;
                while (idx >= 0)
                {
                    var ws1 = TheAudioBuffer[idx];
                    var ws2 = TheAudioBuffer[idx + 1];
                    // The sum of both channels spans up to plus or minus 2, the whole height
                    // around y = 0.
                    var ws = (ws1 + ws2);

                    GL.Vertex3(x, 0, 0);
                    GL.Vertex3(x, 0 + ws, 0);

                    x -= 1.0 / 2;

                    if (x <= 0)
                        break;

                    idx -= SKIP;
                }
            }

            GL.End();
        }
    }

}
