// Stand-in for OpenTK's GL bindings: the immediate-mode calls the meters make, drawing nothing (no GL context here).
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL
{
    public static class GL
    {
        static int lastTextureId;

        /// <summary>
        /// Every call in this stub except GenTexture and GetError has an empty body and draws or
        /// changes nothing, whereas OpenTK's GL forwards each call to the OpenGL driver of the
        /// current context.
        /// </summary>
        public static void ClearColor(Color4 color) { }

        public static void Clear(ClearBufferMask mask) { }

        public static void MatrixMode(MatrixMode mode) { }

        public static void LoadIdentity() { }

        public static void Ortho(double left, double right, double bottom, double top, double zNear, double zFar) { }

        public static void PushMatrix() { }

        public static void PopMatrix() { }

        public static void Translate(float x, float y, float z) { }

        public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) { }

        public static void Enable(EnableCap cap) { }

        public static void Disable(EnableCap cap) { }

        public static void ColorMaterial(MaterialFace face, ColorMaterialParameter mode) { }

        public static void Begin(PrimitiveType mode) { }

        public static void End() { }

        public static void Vertex2(int x, int y) { }

        public static void Vertex2(float x, float y) { }

        public static void Vertex2(double x, double y) { }

        public static void Vertex3(float x, float y, float z) { }

        public static void Vertex3(double x, double y, double z) { }

        public static void Color4(Color4 color) { }

        public static void Color4(float red, float green, float blue, float alpha) { }

        public static void Color4(double red, double green, double blue, double alpha) { }

        public static void TexCoord2(int s, int t) { }

        public static void TexCoord2(float s, float t) { }

        // Each call hands out a new id, as a real driver would.
        public static int GenTexture()
        {
            // Ids start at 1 and are never reused after DeleteTexture, whereas a real driver may
            // hand out a deleted name again.
            return ++lastTextureId;
        }

        public static void BindTexture(TextureTarget target, int texture) { }

        public static void DeleteTexture(int texture) { }

        public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) { }

        public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, byte[] pixels) { }

        public static void TexSubImage2D(TextureTarget target, int level, int xoffset, int yoffset, int width, int height, PixelFormat format, PixelType type, byte[] pixels) { }

        public static ErrorCode GetError()
        {
            // Always NoError in this stub, while OpenGL's glGetError returns and clears an error
            // flag set by a failed call.
            return ErrorCode.NoError;
        }
    }

    // Values are those of the OpenGL headers.
    [System.Flags]
    public enum ClearBufferMask
    {
        DepthBufferBit = 0x0100,
        ColorBufferBit = 0x4000,
    }

    public enum PrimitiveType
    {
        Lines = 0x0001,
        Triangles = 0x0004,
        TriangleStrip = 0x0005,
        Quads = 0x0007,
        Polygon = 0x0009,
    }

    public enum MatrixMode
    {
        Modelview = 0x1700,
        Projection = 0x1701,
    }

    public enum BlendingFactor
    {
        One = 1,
        SrcAlpha = 0x0302,
        OneMinusSrcAlpha = 0x0303,
    }

    public enum EnableCap
    {
        Blend = 0x0BE2,
        ColorMaterial = 0x0B57,
        Texture2D = 0x0DE1,
    }

    public enum MaterialFace
    {
        Front = 0x0404,
    }

    public enum ColorMaterialParameter
    {
        Diffuse = 0x1201,
        AmbientAndDiffuse = 0x1602,
    }

    public enum TextureTarget
    {
        Texture2D = 0x0DE1,
    }

    public enum TextureParameterName
    {
        TextureMagFilter = 0x2800,
        TextureMinFilter = 0x2801,
    }

    public enum TextureMinFilter
    {
        Linear = 0x2601,
    }

    public enum TextureMagFilter
    {
        Linear = 0x2601,
    }

    public enum PixelInternalFormat
    {
        Rgb = 0x1907,
        Rgba = 0x1908,
    }

    public enum PixelFormat
    {
        Rgb = 0x1907,
        Rgba = 0x1908,
    }

    public enum PixelType
    {
        UnsignedByte = 0x1401,
    }

    public enum ErrorCode
    {
        NoError = 0,
    }

    public enum All
    {
        Linear = 0x2601,
    }
}
