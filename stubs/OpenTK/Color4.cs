// Stand-in for OpenTK.Mathematics.Color4: an RGBA colour of floats with HSV conversion.
using System;
using System.Numerics;

namespace OpenTK.Mathematics
{
    public struct Color4
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color4(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Color4 Black => new Color4(0, 0, 0, 1);

        public static Color4 White => new Color4(1, 1, 1, 1);

        /// <summary>
        /// X = hue (0..1, a full turn), Y = saturation, Z = value, W = alpha.
        /// </summary>
        public static Color4 FromHsv(Vector4 hsv)
        {
            var h = (hsv.X - MathF.Floor(hsv.X)) * 6;
            var s = hsv.Y;
            var v = hsv.Z;

            var sector = (int)h % 6;
            var f = h - MathF.Floor(h);
            var p = v * (1 - s);
            var q = v * (1 - s * f);
            var t = v * (1 - s * (1 - f));

            return sector switch
            {
                0 => new Color4(v, t, p, hsv.W),
                1 => new Color4(q, v, p, hsv.W),
                2 => new Color4(p, v, t, hsv.W),
                3 => new Color4(p, q, v, hsv.W),
                4 => new Color4(t, p, v, hsv.W),
                _ => new Color4(v, p, q, hsv.W),
            };
        }

        /// <summary>
        /// This stub takes and returns System.Numerics.Vector4, here and in FromHsv, where OpenTK's
        /// Color4 uses OpenTK.Mathematics.Vector4.
        /// </summary>
        public static Vector4 ToHsv(Color4 c)
        {
            var max = MathF.Max(c.R, MathF.Max(c.G, c.B));
            var min = MathF.Min(c.R, MathF.Min(c.G, c.B));
            var delta = max - min;

            float h = 0;
            if (delta > 0)
            {
                if (max == c.R)
                {
                    h = (c.G - c.B) / delta;
                    if (h < 0)
                    {
                        h += 6;
                    }
                }
                else if (max == c.G)
                {
                    h = (c.B - c.R) / delta + 2;
                }
                else
                {
                    h = (c.R - c.G) / delta + 4;
                }
            }

            var s = max > 0 ? delta / max : 0;
            return new Vector4(h / 6, s, max, c.A);
        }
    }
}
