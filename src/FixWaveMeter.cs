/*
 * Draws a whole-track waveform overview with a playhead. SetTexture scans TheAudioBuffer once and
 * paints each texture column as a vertical span from that column's lowest to highest sample. When
 * MW.KeyColorEffect is on, each column is tinted with its key colour. Render stretches this
 * texture over the control every frame and overlays the playback position, computed from
 * GetMeteringTime over the file's TotalTime. The picture only changes when SetTexture runs again.
 */
using NAudio.Wave;
using System;
using System.IO;

namespace nplay24
{
	public class FixWaveMeter : MeterBase
	{
		public FixWaveMeter(MeterGLWpfControl control)
			: base(control)
		{
		}
		public override void SetTexture()
		{
			if (Tex != null)
			{
				// The previous texture is released before the new one takes its place in Tex.
				Tex.Release();
			}

			Texture t = new Texture();

			t.Create(4096, 128);
			t.Bind();

			Tex = t;
			// The new texture starts blank: a pending clear would only wipe the picture built here.
			ClearRequest = false;
			if (TheAudioBuffer == null) return;
			// Fractional samples per column. For example, 4,096,000 buffered floats give 1000 per
			// column, so column 3 covers indices 3000 to 4000.
			double samplesPerColumn = (double)TheAudioBuffer.LongLength / t.Width;

			for (int i = 0; i < t.Width - 1; i++)
			{
				long startx = (long)(i * samplesPerColumn);
				// Both bounds are rounded down to even indices. With 1000.5 per column, column 1
				// gets startx 1000 and endx 2001, which becomes 2000.
				if (startx % 2 == 1) startx--;
				long endx = (long)((i + 1) * samplesPerColumn);
				if (endx % 2 == 1) endx--;

				// The extremes start inverted, so the first sample read replaces both.
				float nMax = -1;
				float nMin = 1;
				// The step keeps reads near 512 per column: 1000 samples use step 2, and 10240
				// samples use step 20.
				long step = Math.Max(2, (endx - startx) / 512);

				// endx is inclusive, so neighbouring columns both read their shared boundary
				// sample.
				for (long x = startx; x <= endx; x += step)
				{
					nMax = Math.Max(TheAudioBuffer[x], nMax);
					nMin = Math.Min(TheAudioBuffer[x], nMin);
				}


				// Four columns share each MaxKeyBuffer entry, so column 10 reads entry 2.
				OpenTK.Mathematics.Color4 color = MW.KeyColorEffect ?
					getKeyColor(FixSonogramMeter.MaxKeyBuffer[i / 4], 0.6f, 1f) :
					OpenTK.Mathematics.Color4.White;

				for (int y = 0; y < t.Height; y++)
				{
					// texture_array is row-major with three bytes (RGB) per pixel.
					int idx = i + y * t.Width;
					// Row 0 maps to +1, row 64 to 0 and row 127 to just above -1. A column with
					// nMin -0.5 and nMax 0.5 lights rows 32 through 96.
					var yval = ((-2f * y / t.Height) + 1f);
					if (nMin <= yval && nMax >= yval)
					{
						t.texture_array[idx * 3] = (byte)(color.R * 255);
						t.texture_array[idx * 3 + 1] = (byte)(color.G * 255);
						t.texture_array[idx * 3 + 2] = (byte)(color.B * 255);
					}
					else
					{
						t.texture_array[idx * 3] = 0;
						t.texture_array[idx * 3 + 1] = 0;
						t.texture_array[idx * 3 + 2] = 0;
					}
				}
			}
			t.Upload();

			OpenTK.Graphics.OpenGL.GL.TexParameter(OpenTK.Graphics.OpenGL.TextureTarget.Texture2D, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMinFilter, (int)OpenTK.Graphics.OpenGL.All.Linear);
			OpenTK.Graphics.OpenGL.GL.TexParameter(OpenTK.Graphics.OpenGL.TextureTarget.Texture2D, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMagFilter, (int)OpenTK.Graphics.OpenGL.All.Linear);

		}

		public override void Render(TimeSpan obj)
		{
			// A pending clear blanks the frame and the texture, then skips all drawing for this
			// call.
			if (ClearRequest)
			{
				ClearRequest = false;
				OpenTK.Graphics.OpenGL.GL.ClearColor(OpenTK.Mathematics.Color4.Black);
				OpenTK.Graphics.OpenGL.GL.Clear(OpenTK.Graphics.OpenGL.ClearBufferMask.ColorBufferBit | OpenTK.Graphics.OpenGL.ClearBufferMask.DepthBufferBit);
				Tex?.Bind();
				Tex?.Clear();
				return;
			}

			OpenTK.Graphics.OpenGL.GL.BlendFunc(OpenTK.Graphics.OpenGL.BlendingFactor.SrcAlpha, OpenTK.Graphics.OpenGL.BlendingFactor.OneMinusSrcAlpha);
			OpenTK.Graphics.OpenGL.GL.MatrixMode(OpenTK.Graphics.OpenGL.MatrixMode.Projection);   // Select The Projection Matrix
			OpenTK.Graphics.OpenGL.GL.LoadIdentity();                           // Reset The Projection Matrix
			// The unit square with y pointing down, so texture coordinates and the fractional
			// playhead position can be used directly as x.
			OpenTK.Graphics.OpenGL.GL.Ortho(0, 1, 1, 0, 1, -1);
			OpenTK.Graphics.OpenGL.GL.MatrixMode(OpenTK.Graphics.OpenGL.MatrixMode.Modelview);    // Select The Modelview Matrix
			OpenTK.Graphics.OpenGL.GL.LoadIdentity();                           // Reset The Modelview Matrix
			OpenTK.Graphics.OpenGL.GL.ClearColor(OpenTK.Mathematics.Color4.Black);
			OpenTK.Graphics.OpenGL.GL.Clear(OpenTK.Graphics.OpenGL.ClearBufferMask.ColorBufferBit | OpenTK.Graphics.OpenGL.ClearBufferMask.DepthBufferBit);

			if (TheMeteringSampleProvider == null || TheAudioFileReader == null) return;

			OpenTK.Graphics.OpenGL.GL.Enable(OpenTK.Graphics.OpenGL.EnableCap.Texture2D);
			Tex.Bind();

			OpenTK.Graphics.OpenGL.GL.PushMatrix();
			OpenTK.Graphics.OpenGL.GL.LoadIdentity();
			// With key colours the texture already carries its tint, so white leaves it unchanged.
			// Otherwise ForeColor tints the white waveform.
			OpenTK.Graphics.OpenGL.GL.Color4(MW.KeyColorEffect ? OpenTK.Mathematics.Color4.White : ForeColor);

			OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Polygon);
			OpenTK.Graphics.OpenGL.GL.TexCoord2(0, 0); OpenTK.Graphics.OpenGL.GL.Vertex3(0, 0, 0);
			OpenTK.Graphics.OpenGL.GL.TexCoord2(1, 0); OpenTK.Graphics.OpenGL.GL.Vertex3(1, 0, 0);
			OpenTK.Graphics.OpenGL.GL.TexCoord2(1, 1); OpenTK.Graphics.OpenGL.GL.Vertex3(1, 1, 0);
			OpenTK.Graphics.OpenGL.GL.TexCoord2(0, 1); OpenTK.Graphics.OpenGL.GL.Vertex3(0, 1, 0);

			OpenTK.Graphics.OpenGL.GL.End();

			OpenTK.Graphics.OpenGL.GL.Disable(OpenTK.Graphics.OpenGL.EnableCap.Texture2D);

			double time = GetMeteringTime().TotalSeconds;
			double length = TheAudioFileReader.TotalTime.TotalSeconds;
			// Playhead position as a fraction of the track: 30 s into a 120 s file gives 0.25.
			float posx = (float)(time / length);

			// Without key colours, everything right of the playhead is dimmed with 50% black.
			if (!MW.KeyColorEffect)
			{
				OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Polygon);
				OpenTK.Graphics.OpenGL.GL.Color4(0.0f, 0.0f, 0.0f, 0.5f);
				OpenTK.Graphics.OpenGL.GL.Vertex3(posx, 1, 0);
				OpenTK.Graphics.OpenGL.GL.Vertex3(posx, 0, 0);
				OpenTK.Graphics.OpenGL.GL.Vertex3(1, 0, 0);
				OpenTK.Graphics.OpenGL.GL.Vertex3(1, 1, 0);
				OpenTK.Graphics.OpenGL.GL.End();
			}

			// fade is 1 minus the fractional part of Current*4. Current 2.1 gives 8.4, which gives
			// fade 0.6, so fade restarts at 1 each time Current passes a multiple of 0.25.
			float fade = (float)(1.0 - (MainWindow.Instance.TempoGrid1.Current * 4.0) % 1.0);
			float InvWidth = 1f / (float)GLControl.ActualWidth;
			// The trail is up to 60 pixels wide. InvWidth turns pixels into unit coordinates, and
			// in reverse play the trail goes right of the playhead instead of left.
			float right = posx - (InvWidth * 60 * fade * (MW.IsReversePlay ? -1 : 1));

			OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Polygon);
			// The gradient runs from white at the playhead to fully transparent ForeColor at the
			// trail's far edge.
			OpenTK.Graphics.OpenGL.GL.Color4(1f, 1f, 1f, fade * 0.6f);
			OpenTK.Graphics.OpenGL.GL.Vertex3(posx, 1, 0);
			OpenTK.Graphics.OpenGL.GL.Vertex3(posx, 0, 0);
			OpenTK.Graphics.OpenGL.GL.Color4(ForeColor.R, ForeColor.G, ForeColor.B, 0.0f);
			OpenTK.Graphics.OpenGL.GL.Vertex3(right, 0, 0);
			OpenTK.Graphics.OpenGL.GL.Vertex3(right, 1, 0);
			OpenTK.Graphics.OpenGL.GL.End();
			OpenTK.Graphics.OpenGL.GL.Color4(OpenTK.Mathematics.Color4.White);

			// Solid white playhead line drawn over the trail.
			OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Lines);
			OpenTK.Graphics.OpenGL.GL.Vertex3(posx, 0, 0);
			OpenTK.Graphics.OpenGL.GL.Vertex3(posx, 1, 0);
			OpenTK.Graphics.OpenGL.GL.End();

			OpenTK.Graphics.OpenGL.GL.PopMatrix();
		}
	}
}
