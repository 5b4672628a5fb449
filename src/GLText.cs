/*
 * Renders short ASCII strings in OpenGL from a glyph texture built once, on first use.
 * createTexture draws characters 32 to 126 into a 128-pixel square bitmap, copies it into an RGBA
 * array and uploads it. DrawAscii then emits one textured quad per character from the matching
 * grid cell. Both make GL calls, so they need a current GL context, and the texture id is kept in
 * the static field for later calls.
 */
using System.Drawing;
using System.Drawing.Text;
using OpenTK.Graphics.OpenGL;

namespace nplay24
{
    /// <summary>
    /// Draws ASCII text in the current colour as textured quads, 7 x 12 pixels a character, from
    /// a font texture made with System.Drawing on first use.
    /// </summary>
    public static class GLText
    {
        private const int CHAR_WIDTH = 7;
        private const int CHAR_HEIGHT = 12;
        private const int COLUMNS = 16;
        /// <summary>
        /// 16 columns of 7 pixels take 112 pixels, and 95 glyphs fill 6 rows of 12 pixels (72), so
        /// the grid fits in 128.
        /// </summary>
        private const int TEX_SIZE = 128;

        private static int textureId = -1;

        /// <summary>
        /// Glyphs of chars 32..126 in a 16-column grid, white with the glyph's coverage as alpha.
        /// </summary>
        private static void createTexture()
        {
            var pixels = new byte[TEX_SIZE * TEX_SIZE * 4];
            using (var bmp = new Bitmap(TEX_SIZE, TEX_SIZE))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var font = new Font(FontFamily.GenericMonospace, 11, GraphicsUnit.Pixel))
                {
                    // On black, each pixel's red channel equals the glyph's coverage, which
                    // becomes the alpha below.
                    g.Clear(Color.Black);
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    for (int c = 32; c <= 126; c++)
                    {
                        var n = c - 32;
                        // 'A' (65) gives n 33, which is column 1, row 2, drawn at 7, 24.
                        g.DrawString(((char)c).ToString(), font, Brushes.White,
                            n % COLUMNS * CHAR_WIDTH, n / COLUMNS * CHAR_HEIGHT, StringFormat.GenericTypographic);
                    }
                }

                for (int y = 0; y < TEX_SIZE; y++)
                {
                    for (int x = 0; x < TEX_SIZE; x++)
                    {
                        var p = (y * TEX_SIZE + x) * 4;
                        pixels[p] = 255;
                        pixels[p + 1] = 255;
                        pixels[p + 2] = 255;
                        pixels[p + 3] = bmp.GetPixel(x, y).R;
                    }
                }
            }

            textureId = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, textureId);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, TEX_SIZE, TEX_SIZE, 0,
                OpenTK.Graphics.OpenGL.PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            // A minification filter without mipmaps is needed, because this single-level texture
            // would otherwise not be usable for sampling.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
        }

        /// <summary>
        /// x, y is the top left of the first character, in a projection with y growing downward.
        /// </summary>
        public static void DrawAscii(string text, float x, float y)
        {
            if (textureId < 0) createTexture();

            GL.Enable(EnableCap.Texture2D);
            GL.BindTexture(TextureTarget.Texture2D, textureId);
            GL.Begin(PrimitiveType.Quads);
            foreach (var ch in text)
            {
                var n = ch - 32;
                // For 'A', u0 is 7/128 and v0 is 24/128. The cell spans 7/128 across and 12/128
                // down.
                var u0 = (float)(n % COLUMNS * CHAR_WIDTH) / TEX_SIZE;
                var v0 = (float)(n / COLUMNS * CHAR_HEIGHT) / TEX_SIZE;
                var u1 = u0 + (float)CHAR_WIDTH / TEX_SIZE;
                var v1 = v0 + (float)CHAR_HEIGHT / TEX_SIZE;
                // Texture row 0 is the bitmap's top row, so putting v0 at the smaller y keeps
                // glyphs upright when y grows downward.
                GL.TexCoord2(u0, v0); GL.Vertex2(x, y);
                GL.TexCoord2(u1, v0); GL.Vertex2(x + CHAR_WIDTH, y);
                GL.TexCoord2(u1, v1); GL.Vertex2(x + CHAR_WIDTH, y + CHAR_HEIGHT);
                GL.TexCoord2(u0, v1); GL.Vertex2(x, y + CHAR_HEIGHT);
                x += CHAR_WIDTH;
            }
            GL.End();
            GL.Disable(EnableCap.Texture2D);
        }
    }
}
