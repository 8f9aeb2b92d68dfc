/*
 * Holds a colour with alpha as four floats and blends two colours.
 */
using System;

namespace ValriNex {
    public struct Rgba {
        public float r, g, b, a;

        public Rgba(float r, float g, float b, float a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// t is clamped to 0..1 first, so t of 1.5 returns y and 0.25 moves a quarter of the way.
        /// </summary>
        public static Rgba Lerp(Rgba x, Rgba y, float t) {
            t = Math.Max(0f, Math.Min(1f, t));
            return new Rgba(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }
}
