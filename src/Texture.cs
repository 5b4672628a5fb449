/*
 * Wraps one OpenGL 2D texture and a CPU-side RGB byte buffer. Create allocates both. Upload,
 * Replace and Clear act on whatever texture is bound to Texture2D, so call Bind first.
 */
using OpenTK.Graphics.OpenGL;

namespace nplay24 {
	public class Texture {
		int texture_id;

		public byte[] texture_array;

		int width;
		public int Width => width;

		int height;
		public int Height => height;

		public void Create(int i_width, int i_height) {
			width = i_width;
			height = i_height;
			// Three bytes per pixel, so 256 by 4 gives 3072 bytes.
			texture_array = new byte[width * height * 3];

			texture_id = GL.GenTexture();
		}

		public void Upload() {
			GL.TexImage2D(
				TextureTarget.Texture2D,
				0,
				PixelInternalFormat.Rgb,
				width,
				height,
				0,
				PixelFormat.Rgb,
				PixelType.UnsignedByte,
				texture_array
			);
		}

		/// <summary>
		/// The parameters hide the fields of the same names. The data is read as RGBA, four bytes
		/// per pixel, not RGB.
		/// </summary>
		public void Replace(int x, int y, int width, int height, byte[] texture_array) {
			GL.TexSubImage2D(
				TextureTarget.Texture2D,
				0,
				x,
				y,
				width,
				height,
				PixelFormat.Rgba,
				PixelType.UnsignedByte,
				texture_array
			);
		}

		public void Clear() {
			System.Array.Clear(texture_array, 0, texture_array.Length);
			// Sends the zeroed buffer over the whole texture.
			GL.TexSubImage2D(
				TextureTarget.Texture2D,
				0,
				0,
				0,
				width,
				height,
				PixelFormat.Rgb,
				PixelType.UnsignedByte,
				texture_array
			);
		}

		public void Bind() {
			GL.BindTexture(TextureTarget.Texture2D, texture_id);
		}

		public void Release() {
			GL.DeleteTexture(texture_id);
		}
	}
}
