/*
 * Shows a two-channel peak and RMS level meter. Execute reads the interleaved TheAudioBuffer just
 * before the current metering time to update the decaying peaks in CurrentLevels. Render eases the
 * shown RMS toward MW.RMSvalues and maps both values onto a -40..0 dB scale across the control
 * width. It then draws one bar per channel with peak-hold, maximum and loudness markers. All level
 * state lives in static arrays, so every LevelMeter instance shares it, and Reset clears it for
 * all of them.
 */
using NAudio.Wave;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using System;

namespace nplay24
{
	public class LevelMeter : MeterBase
	{
		/// <summary>
		/// Equals 10·log10(2), about 3.01 dB. Adding it makes a full-scale sine's RMS read 0 dB,
		/// like its peak.
		/// </summary>
		public const double AES_OFFSET = 3.010299957;
		public static double[] CurrentLevels = new double[2];
		public static double[] RMSValues = new double[2];
		public static double[] PeakLevel = new double[2];
		public static float[] PeakX = new float[2];
		public static float[] MaxX = new float[2];

		/// <summary>
		/// Number of Render calls a new peak-hold position stays put before it starts to decay.
		/// </summary>
		private const int holdperiod = 30;

		private static int[] peaktimes = new int[2];


		public LevelMeter(MeterGLWpfControl control)
			: base(control)
		{
		}

		public override void Clear()
		{
			base.Clear();
			InitVars();
		}

		public static void Reset()
		{
			for (int i = 0; i < 2; i++)
			{
				PeakX[i] = 0;
				MaxX[i] = 0;
				RMSValues[i] = 0;
				peaktimes[i] = 0;
				PeakLevel[i] = 0;
				CurrentLevels[i] = 0;
			}
		}

		public override void InitVars()
		{
			Reset();
		}
		/// <summary>
		/// Moves val toward tgt by at most 0.003 per call and snaps once within that distance. From
		/// 0.5 toward 0.51 it goes 0.503, 0.506, 0.509, then 0.51.
		/// </summary>
		void adjust(ref double val, double tgt)
		{
			var diff = tgt - val;
			if (Math.Abs(diff) < 0.003)
			{
				val = tgt;
				return;
			}
			if (diff > 0.0)
			{
				val += 0.003;
			}
			else
			{
				val -= 0.003;
			}
		}
		public override void Execute()
		{
			if (TheAudioBuffer == null || TheWaveOut == null || TheMeteringSampleProvider == null || TheAudioFileReader == null) return;

			double meteringtime = MW.GetMeteringTimeSeconds();
			double totaltime = TheAudioFileReader.TotalTime.TotalSeconds;
			// Maps playback time to a float index in the buffer: 30 s of 120 s in a
			// 10,000,000-float buffer gives 2,500,000.
			int idx = (int)((meteringtime / totaltime) * TheAudioBuffer.LongLength);

			if (idx >= TheAudioBuffer.LongLength) return;
			// Even alignment makes idx the first channel's sample and idx + 1 the second's.
			if (idx % 2 == 1) idx--;
			// The window reaches back 2500 floats, which is 1250 frames per channel. Closer to the
			// start, the levels are left unchanged.
			int startidx = idx - 2500;
			if (startidx < 0) return;
			// Peak
			float peak0 = 0;
			float peak1 = 0;

			int step = 2;
			for (int w = idx; w >= startidx; w -= step)
			{
				peak0 = Math.Max(peak0, Math.Abs(TheAudioBuffer[w]));
				peak1 = Math.Max(peak1, Math.Abs(TheAudioBuffer[w + 1]));
			}

			var v = MW.LoudenessVolume;
			peak0 *= v; peak1 *= v;


			// Peaks rise instantly but fall by 5% per call at most: 0.8 followed by silence
			// becomes 0.76, then 0.722.
			CurrentLevels[0] =
				Math.Max(peak0, CurrentLevels[0] * 0.95f);
			CurrentLevels[1] =
				Math.Max(peak1, CurrentLevels[1] * 0.95f);
		}

		public override void Render(TimeSpan obj)
		{
			if (ClearRequest)
			{
				GL.ClearColor(Color4.Black);
				GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
				ClearRequest = false;
				return;
			}
			if (TheAudioBuffer == null || TheWaveOut == null || TheMeteringSampleProvider == null || TheAudioFileReader == null) return;

			// RMSValues trails MW.RMSvalues at 0.003 per frame, smoothing the RMS bar.
			adjust(ref RMSValues[0], MW.RMSvalues[0]);
			adjust(ref RMSValues[1], MW.RMSvalues[1]);


			GL.MatrixMode(MatrixMode.Projection);   // Select The Projection Matrix
			GL.LoadIdentity();                          // Reset The Projection Matrix
			GL.Ortho(0, GLControl.ActualWidth, GLControl.ActualHeight, 0, 1, -1);
			GL.MatrixMode(MatrixMode.Modelview);    // Select The Modelview Matrix
			GL.LoadIdentity();                          // Reset The Modelview Matrix
			GL.ClearColor(Color4.Black);
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

			float[] level = new float[2];
			// Linear amplitude maps to a -40..0 dB span as 0..1. A peak of 0.1 is -20 dB, which
			// gives 0.5. Values under 0.01 go negative and values over 1 exceed 1.
			level[0] = (float)(CurrentLevels[0] == 0 ? 0 : ((40 + 20 * Math.Log10(CurrentLevels[0])) / 40));
			level[1] = (float)(CurrentLevels[1] == 0 ? 0 : ((40 + 20 * Math.Log10(CurrentLevels[1])) / 40));

			float[] rmsDb = new float[2];
			int k;

			float[] rmsLevel = new float[2];

			float width = (float)GLControl.ActualWidth;

			for (k = 0; k < 2; k++)
			{

				// A fresh peak is held for holdperiod frames, then shrinks by 5% per frame until a
				// louder level overtakes it.
				if (peaktimes[k] != 0)
				{
					peaktimes[k]--;
				}
				else if (PeakX[k] > 0f)
				{
					PeakX[k] *= 0.95f;
				}

				if (level[k] * width > PeakX[k])
				{
					PeakX[k] = level[k] * width;
					peaktimes[k] = holdperiod;
					PeakLevel[k] = level[k];
				}

				// MaxX only grows; Reset is the only thing that lowers it.
				if (MaxX[k] < PeakX[k]) MaxX[k] = PeakX[k];

				rmsDb[k] = (float)(AES_OFFSET + 20 * Math.Log10(RMSValues[k]));
				// rmsDb uses the same -40 dB floor as the peak scale, so -10 dB gives 0.75.
				rmsLevel[k] = RMSValues[k] == 0 ? 0 : (40 + rmsDb[k]) / 40;

			}


			GL.Disable(EnableCap.Texture2D);
			GL.ColorMaterial(MaterialFace.Front, ColorMaterialParameter.AmbientAndDiffuse);
			GL.Enable(EnableCap.ColorMaterial);

			int gap = 4;
			// The control height is split into two channel bands separated by gap. A 100 px
			// control gives bands 48 px tall, with the second starting at y = 52.
			int centerheight = (int)((GLControl.ActualHeight - gap) / 2.0);
			int bottomheight = centerheight + gap;


			Color4 color;
			if (MW.KeyColorEffect)
			{
				color = getKeyColor(SpectrumMeter.MaxKey, 0.6f, 1);
			}
			else
			{
				color = ForeColor;
			}
			// With loudness normalization on, the marker sits at the lower of the measured average
			// and the target.
			double level2 = MW.IsLoudnessNormalization ? Math.Min(MW.AverageLevelDb, MW.LoudnessTarget_dB) : MW.AverageLevelDb;
			double loudnesspos = width * (40 + level2) / 40.0;
			GL.Begin(PrimitiveType.Lines);
			GL.Color4(color.R, color.G, color.B, 0.4f);
			GL.Vertex2(loudnesspos, 0);
			GL.Vertex2(loudnesspos, GLControl.ActualHeight);
			GL.End();

			GL.PushMatrix();

			for (int ch = 0; ch < 2; ch++)
			{

				// Additive blending makes the two bars brighten where they overlap.
				GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.One);

				if (ch == 1)
					GL.Translate(0, bottomheight, 0);

				// Peak bar fading from black at the left to the colour scaled by the RMS level.
				GL.Begin(PrimitiveType.Polygon);
				GL.Color4(Color4.Black);
				GL.Vertex2(0, centerheight);
				GL.Vertex2(0, 0);
				GL.Color4(color.R * rmsLevel[ch], color.G * rmsLevel[ch], color.B * rmsLevel[ch], 1.0f);
				GL.Vertex2(level[ch] * width, 0);
				GL.Vertex2(level[ch] * width, centerheight);
				GL.End();

				// RMS bar, half transparent at the left, with brightness set by the peak level.
				GL.Begin(PrimitiveType.Polygon);
				GL.Color4(color.R * level[ch], color.G * level[ch], color.B * level[ch], 0.5f);
				GL.Vertex2(0, centerheight);
				GL.Vertex2(0, 0);
				GL.Color4(color.R * level[ch], color.G * level[ch], color.B * level[ch], 1.0f);
				GL.Vertex2(rmsLevel[ch] * width, 0);
				GL.Vertex2(rmsLevel[ch] * width, centerheight);
				GL.End();



				GL.Color4(color.R, color.G, color.B, 0.5f);
				GL.Begin(PrimitiveType.Lines);
				// The all-time maximum is marked by a vertical line plus a mid-height line running
				// on to the right edge.
				GL.Vertex2(MaxX[ch], centerheight / 2);
				GL.Vertex2(width, centerheight / 2);

				GL.Vertex2(MaxX[ch], 0);
				GL.Vertex2(MaxX[ch], centerheight);
				GL.End();

				GL.Color4(color.R, color.G, color.B, 1.0f);
				GL.Begin(PrimitiveType.Lines);
				GL.Vertex2(PeakX[ch], 0);
				GL.Vertex2(PeakX[ch], centerheight);
				GL.End();

				GL.Color4(1.0f, 1.0f, 1.0f, 0.5f);
				GL.Begin(PrimitiveType.Lines);
				GL.Vertex2(level[ch] * width, 0);
				GL.Vertex2(level[ch] * width, centerheight);
				GL.End();

				GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
				GL.Color4(Color4.Black);
				string s = $"{rmsDb[ch]:F1}";
				// Text is right-aligned against the end of the RMS bar, assuming 7 px per
				// character.
				int textWidth = s.Length * 7;
				GLText.DrawAscii(s, rmsLevel[ch] * width - textWidth - 1, 5 + centerheight / 2);

			}
			GL.PopMatrix();

		}
	}
}
