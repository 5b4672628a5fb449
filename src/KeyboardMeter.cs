/*
 * Draws a piano keyboard along the bottom of the control, with the live spectrum shown as vertical
 * bars over the keys. The left mouse button plays single notes through MainWindow.TheMidi. Render
 * recomputes the static KeyWidth and STARTKEY from the control width every frame, and noteon uses
 * those same values to turn a mouse position back into a key number. Hit-testing therefore follows
 * the last rendered layout. Each semitone takes KeyWidth pixels, while white keys are 12/7 as wide
 * so seven fill an octave. lastkey holds the sounding note and drives the red highlight.
 */
using OpenTK.Mathematics;
using System;
using System.Windows;
using System.Windows.Input;

namespace nplay24
{
    public class KeyboardMeter : MeterBase
	{
		/// <summary>
		/// keyheight is the height in pixels of the keyboard strip at the bottom of the control.
		/// blackkeyheight is how far black keys reach down into that strip.
		/// </summary>
		private const int keyheight = 24;
		private const int blackkeyheight = 18;
		public static int KeyWidth { get; private set; } = 6;
		public static int STARTKEY = 36;

		/// <summary>
		/// Indexed by semitone within the octave, starting at C. keyNames follows the same order.
		/// </summary>
		bool[] blackkeysarray = [false, true, false, true, false, false, true, false, true, false, true, false];
		string[] keyNames = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

		/// <summary>
		/// -1 means no note is held; any other value is both highlighted and sounding.
		/// </summary>
		int lastkey = -1;
		double lastkeyfreq = 0;
		/// <summary>
		/// Semitone offsets of the seven white keys. noteon uses them to turn a white-key index
		/// back into a note.
		/// </summary>
		int[] white_idx = [0, 2, 4, 5, 7, 9, 11];

		public KeyboardMeter(MeterGLWpfControl control)
			: base(control)
		{
		}
		public override void SetTexture()
		{
		}
		public override void Render(TimeSpan obj)
		{
			if (ClearRequest)
			{
				OpenTK.Graphics.OpenGL.GL.ClearColor(OpenTK.Mathematics.Color4.Black);
				OpenTK.Graphics.OpenGL.GL.Clear(OpenTK.Graphics.OpenGL.ClearBufferMask.ColorBufferBit | OpenTK.Graphics.OpenGL.ClearBufferMask.DepthBufferBit);
				ClearRequest = false;
				return;
			}

			OpenTK.Graphics.OpenGL.GL.BlendFunc(OpenTK.Graphics.OpenGL.BlendingFactor.SrcAlpha, OpenTK.Graphics.OpenGL.BlendingFactor.OneMinusSrcAlpha);
			OpenTK.Graphics.OpenGL.GL.MatrixMode(OpenTK.Graphics.OpenGL.MatrixMode.Projection);
			OpenTK.Graphics.OpenGL.GL.LoadIdentity();
			OpenTK.Graphics.OpenGL.GL.Ortho(0, GLControl.ActualWidth, GLControl.ActualHeight, 0, 1, -1);
			OpenTK.Graphics.OpenGL.GL.MatrixMode(OpenTK.Graphics.OpenGL.MatrixMode.Modelview);
			OpenTK.Graphics.OpenGL.GL.LoadIdentity();
			OpenTK.Graphics.OpenGL.GL.ClearColor(OpenTK.Mathematics.Color4.Black);
			OpenTK.Graphics.OpenGL.GL.Clear(OpenTK.Graphics.OpenGL.ClearBufferMask.ColorBufferBit | OpenTK.Graphics.OpenGL.ClearBufferMask.DepthBufferBit);
			int width = (int)GLControl.ActualWidth;
			int height = (int)GLControl.ActualHeight;

			// Widths and resulting layouts: 1080 px gives KeyWidth 10 and numkeys 9, so STARTKEY
			// is 24. 300 px gives KeyWidth 5 and numkeys 5, so 24. 200 px gives KeyWidth 5 and
			// numkeys 3.33, so 36.
			KeyWidth = Math.Max(5, width / 108);
			double numkeys = (double)width / KeyWidth / 12;
			// Narrow views start higher: 3 octaves or fewer start at 48, up to 4 at 36, otherwise
			// at 24.
			STARTKEY = (numkeys <= 3) ? 48 :
				(numkeys <= 4) ? 36 :
				24;

			int top = height - keyheight;
			int btop = top + blackkeyheight;

			OpenTK.Graphics.OpenGL.GL.Color4(ForeColor.R, ForeColor.G, ForeColor.B, 0.5f);
			OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
			OpenTK.Graphics.OpenGL.GL.Vertex2(0, top);
			OpenTK.Graphics.OpenGL.GL.Vertex2(width, top);
			OpenTK.Graphics.OpenGL.GL.Vertex2(width, height);
			OpenTK.Graphics.OpenGL.GL.Vertex2(0, height);
			OpenTK.Graphics.OpenGL.GL.End();

			OpenTK.Graphics.OpenGL.GL.Color4(OpenTK.Mathematics.Color4.Black);
			OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Lines);
			OpenTK.Graphics.OpenGL.GL.Vertex2(0, top);
			OpenTK.Graphics.OpenGL.GL.Vertex2(width, top);
			//lines
			for (int i = 0; i * KeyWidth * 12 / 7 < width; i++)
			{
				// Integer math spaces the separators 12/7 KeyWidth apart. KeyWidth 6 gives x = 0,
				// 10, 20, 30, 41, 51, 61, 72.
				int x = i * KeyWidth * 12 / 7;
				OpenTK.Graphics.OpenGL.GL.Vertex2(x, height);
				OpenTK.Graphics.OpenGL.GL.Vertex2(x, top);
			}
			OpenTK.Graphics.OpenGL.GL.End();

			//black keys
			int k = 0;
			OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
			for (int i = 0; i < width; i += KeyWidth)
			{
				if (blackkeysarray[k % 12])
				{
					OpenTK.Graphics.OpenGL.GL.Vertex2(i, top);
					OpenTK.Graphics.OpenGL.GL.Vertex2(i + KeyWidth, top);
					OpenTK.Graphics.OpenGL.GL.Vertex2(i + KeyWidth, btop);
					OpenTK.Graphics.OpenGL.GL.Vertex2(i, btop);
				}
				k++;
			}
			OpenTK.Graphics.OpenGL.GL.End();

			if (TheAudioBuffer != null && TheWaveOut != null && TheMeteringSampleProvider != null)
            {
				// Additive blending lets the many high-frequency bins that land on one key add up
				// to a brighter bar.
				OpenTK.Graphics.OpenGL.GL.BlendFunc(OpenTK.Graphics.OpenGL.BlendingFactor.One, OpenTK.Graphics.OpenGL.BlendingFactor.One);
				OpenTK.Graphics.OpenGL.GL.Color4(ForeColor.R, ForeColor.G, ForeColor.B, 0.5f);
				// TheRawFFTResult holds the FFT_SAMPLES bins below Nyquist of a 32768 point FFT, so each bin
				// covers half the sample rate divided by FFT_SAMPLES, about 1.35 Hz at 44100 Hz.
				double deltaFreq = TheAudioBufferWaveFormat.SampleRate * 0.5 / FFT_SAMPLES; // Pitch resolution [Hz/bin]
				int start_note = STARTKEY;
				double startfreq = Util.GetFreq_0(start_note);
				double top_note = start_note + 12 * numkeys;
				double endfreq = Util.GetFreq_0(top_note);
				int start_peakbin = (int)(startfreq / deltaFreq);
				// Bins are capped at FFT_SAMPLES, the number below Nyquist.
				int end_peakbin = Math.Min(FFT_SAMPLES, (int)(endfreq / deltaFreq));
				OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
				double halfKeyWidth = KeyWidth / 2.0;
				// A bin at half of MW.AverageLevel reaches full brightness; anything louder is
				// capped at 1.
				double lvlratio = 2.0 / MW.AverageLevel;
				for (int bin_idx = start_peakbin; bin_idx < end_peakbin; bin_idx++)
				{
					//Note Num = NoteNum0 + 12 * log2(Freq / 440)
					double note = Util.GetNoteNumberDouble_5(deltaFreq * bin_idx);
					bool isBlackKey = blackkeysarray[(int)note % 12];
					// Fractional note numbers put each bin between keys in proportion to its
					// pitch.
					double xpos = (note - start_note) * KeyWidth;
					double val = Math.Min(1.0, SpectrumMeter.TheRawFFTResult[bin_idx] * lvlratio);
					if (MW.KeyColorEffect)
					{
						OpenTK.Mathematics.Color4 color =
							MeterBase.getKeyColor((float)note, 0.6f, 1f);
						OpenTK.Graphics.OpenGL.GL.Color4(color.R * val, color.G * val, color.B * val, 1d);
					}
					else
					{
						OpenTK.Graphics.OpenGL.GL.Color4(ForeColor.R * val, ForeColor.G * val, ForeColor.B * val, 1d);
					}
					// Bars run from the top of the control down to the keyboard for black-key
					// notes, or through it to the bottom for white-key notes.
					OpenTK.Graphics.OpenGL.GL.Vertex2(xpos - halfKeyWidth, 0);
					OpenTK.Graphics.OpenGL.GL.Vertex2(xpos + halfKeyWidth, 0);
					OpenTK.Graphics.OpenGL.GL.Vertex2(xpos + halfKeyWidth, isBlackKey ? top : height);
					OpenTK.Graphics.OpenGL.GL.Vertex2(xpos - halfKeyWidth, isBlackKey ? top : height);
				}
				OpenTK.Graphics.OpenGL.GL.End();

			}

			if (lastkey != -1)
			{
				OpenTK.Graphics.OpenGL.GL.BlendFunc(OpenTK.Graphics.OpenGL.BlendingFactor.SrcAlpha, OpenTK.Graphics.OpenGL.BlendingFactor.OneMinusSrcAlpha);
				//draw highlighted key
				int x = KeyWidth * (lastkey - STARTKEY);
				OpenTK.Graphics.OpenGL.GL.Color4(1.0f, 0.0f, 0.0f, 1.0f);
				OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
				OpenTK.Graphics.OpenGL.GL.Vertex2(x, top);
				OpenTK.Graphics.OpenGL.GL.Vertex2(x + KeyWidth, top);
				OpenTK.Graphics.OpenGL.GL.Vertex2(x + KeyWidth, btop);
				OpenTK.Graphics.OpenGL.GL.Vertex2(x, btop);
				// White keys also get the strip below the black keys filled in.
				if (!blackkeysarray[lastkey % 12])
				{
					OpenTK.Graphics.OpenGL.GL.Vertex2(x, height);
					OpenTK.Graphics.OpenGL.GL.Vertex2(x + KeyWidth, height);
					OpenTK.Graphics.OpenGL.GL.Vertex2(x + KeyWidth, btop);
					OpenTK.Graphics.OpenGL.GL.Vertex2(x, btop);
				}
				OpenTK.Graphics.OpenGL.GL.End();

				GLText.DrawAscii($"{lastkeyfreq:F1}", x, 9);
				// The label is the note name plus octave: key 60 gives "C3".
				GLText.DrawAscii($"{keyNames[lastkey % 12]}{(lastkey / 12) - 2} ", x, top);


			}
		}

		public override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
		{
			// The right button is left to the base class.
			if (e.RightButton == MouseButtonState.Pressed)
			{
				base.OnMouseDown(e);
				return;
			}

			// Capturing the mouse keeps move and release events coming while dragging outside the
			// control.
			GLControl.CaptureMouse();
			noteon(e.GetPosition(GLControl));
		}
		private void noteon(Point pos, bool move = false)
		{

			int top = (int)GLControl.ActualHeight - keyheight;
			int btop = top + blackkeyheight;
			int key = 0;
			// Above the bottom of the black keys, x maps straight to a semitone. With KeyWidth 6
			// and STARTKEY 36, x = 50 gives key 44.
			if (pos.Y < btop)
			{
				key = STARTKEY + (int)(pos.X / KeyWidth);
			}
			else
			{
				// In the lower strip only white keys count. With KeyWidth 6, x = 50 gives w =
				// 350/72 = 4, so white_idx[4] = 7 and the key is STARTKEY + 7. w goes negative
				// only when the pointer is at least one white-key width left of the control.
				int w = (int)(pos.X * 7 / (KeyWidth * 12));
				if (w >= 0)
				{
					key = STARTKEY + 12 * (w / 7) + white_idx[w % 7];
				}
				else
				{
					key = -1;
				}
			}
			// While dragging within the same key, the note is not retriggered.
			if (move && key == lastkey) return;
			// All notes are released before each new note, so at most one note sounds.
			MainWindow.TheMidi.AllNotesOffByArray(0);
			// Keys outside the MIDI range 0..127 only silence output, and lastkey keeps its
			// previous value.
			if (key >= 0 && key <= 127)
			{
				MainWindow.TheMidi.NoteOn(0, key, 127);
				lastkey = key;
				lastkeyfreq = Util.GetFreq_0(lastkey);
			}
			GLControl.InvalidateVisual();
		}
		public override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				noteon(e.GetPosition(GLControl), true);
			}
		}
		public override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
		{
			MainWindow.TheMidi.AllNotesOffByArray(0);
			// Clearing lastkey removes the highlight on the next render.
			lastkey = -1;
			GLControl.InvalidateVisual();
			GLControl.ReleaseMouseCapture();
		}

	}
}
