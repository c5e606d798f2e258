/*
 * Mutable RGBA colour with float components. The scalar multiply and the addition operators each
 * return a new instance, so callers can write blends such as (1 - t) * a + t * b.
 */
using System.Windows;
using System.Windows.Controls;

namespace ui
{
    // 32bit浮動小数点数のカラー.
    public class Color32f
    {
        /// <summary>
        /// Components are never clamped, so arithmetic can leave 0..1: 2 * (0.6, 0, 0, 1) gives
        /// (1.2, 0, 0, 2).
        /// </summary>
        private float r_, g_, b_, a_;

        public Color32f()
        {
            r_ = g_ = b_ = 0.0f;
            a_ = 1.0f;
        }

        public Color32f(float r, float g, float b)
        {
            r_ = r;
            g_ = g;
            b_ = b;
            a_ = 1.0f;
        }

        public Color32f(float r, float g, float b, float a)
        {
            r_ = r;
            g_ = g;
            b_ = b;
            a_ = a;
        }


        public float R
        {
            get { return r_; }
            set { r_ = value; }
        }

        public float G
        {
            get { return g_; }
            set { g_ = value; }
        }

        public float B
        {
            get { return b_; }
            set { b_ = value; }
        }

        public float A
        {
            get { return a_; }
            set { a_ = value; }
        }

        /// <summary>
        /// Scales alpha too. Only the scalar-on-the-left form exists, so c * 0.5f does not compile.
        /// </summary>
        public static Color32f operator*(float s, Color32f c)
        {
            return new Color32f(
                s * c.R,
                s * c.G,
                s * c.B,
                s * c.A);
        }

        /// <summary>
        /// Adds alpha as well; when the two weights sum to 1, as in an interpolation, an alpha of 1
        /// stays 1.
        /// </summary>
        public static Color32f operator +(Color32f c1, Color32f c2)
        {
            return new Color32f(
                c1.R + c2.R,
                c1.G + c2.G,
                c1.B + c2.B,
                c1.A + c2.A);
        }

    }
}
