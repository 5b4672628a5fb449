/*
 * Converts between MIDI note numbers and frequencies, with note 69 at Tuning, and drains OpenGL
 * errors in debug builds.
 */
using System;
using System.Diagnostics;
using OpenTK.Graphics.OpenGL;

namespace nplay24 {
	class Util {
		public static double Tuning { get; set; } = 440.0;

		// [0, 127]
		public static double GetFreq_5(int notenumber) {
			// Offsets by half a semitone, so 69 maps to about 427.5 Hz at 440 tuning.
			return Tuning * Math.Pow(2.0, (notenumber - 69.5) / 12);
		}
		public static double GetFreq_0(double notenumber) {
			return Tuning * Math.Pow(2.0, (notenumber - 69.0) / 12);
		}

		// [0, 127]
		public static int GetNoteNumber_5(double freq) {
			// Casting to int truncates toward zero. For example, 440 Hz gives 69.5, which becomes
			// 69.
			return (int)(Math.Log(freq / Tuning, 2.0) * 12.0 + 69.5);
		}
		public static double GetNoteNumberDouble_5(double freq) {
			return Math.Log(freq / Tuning, 2.0) * 12.0 + 69.5;
		}
		public static int GetNoteNumber_0(double freq) {
			return (int)(Math.Log(freq / Tuning, 2.0) * 12.0 + 69.0);
		}
		public static double GetNoteNumberDouble_0(double freq) {
			return Math.Log(freq / Tuning, 2.0) * 12.0 + 69.0;
		}

		/// <summary>
		/// When DEBUG is not defined, calls to this method are removed.
		/// </summary>
		[Conditional("DEBUG")]
		public static void CheckGLError(string title) {
			ErrorCode error;
			// Each call to GetError returns one queued error, so the loop runs until none are
			// left.
			while ((error = GL.GetError()) != ErrorCode.NoError) {
				Console.WriteLine($"{title}: {error}");
			}
		}
	}
}
