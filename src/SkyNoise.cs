/*
 * Deterministic 2D value noise built on an integer hash. Hash maps a lattice point to 0..1, and
 * Value, Tiled and Wrapped blend the four corner hashes of a cell with smoothstep weights. Tiled
 * wraps the lattice along y only, and Wrapped wraps along both axes. Loop, Torus and Fbm sum
 * octaves of these on ever finer grids and divide by the summed amplitudes, so the result stays in
 * 0..1. No state is shared between calls.
 */
using System;

namespace ValriNex
{
    public static class SkyNoise
    {
        public static double Hash(int x, int y)
        {
            // Unchecked lets the multiplications wrap around instead of throwing in a checked
            // build.
            unchecked
            {
                var v = (uint)(x * 374761393 + y * 668265263 + 1013904223);
                v = (v ^ (v >> 13)) * 1274126177u;
                v ^= v >> 16;
                // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
                return (v & 0xFFFFFF) / 16777216.0;
            }
        }

        public static double Value(double x, double y)
        {
            var xi = (int)Math.Floor(x);
            var yi = (int)Math.Floor(y);
            var xf = x - xi;
            var yf = y - yi;
            // The weight 3t²−2t³ has zero slope at both cell edges, so neighbouring cells join
            // without creases.
            var sx = xf * xf * (3 - 2 * xf);
            var sy = yf * yf * (3 - 2 * yf);
            var a = Hash(xi, yi);
            var b = Hash(xi + 1, yi);
            var c = Hash(xi, yi + 1);
            var d = Hash(xi + 1, yi + 1);
            // This is a bilinear blend in expanded form: it gives a at sx=sy=0 and d at sx=sy=1.
            return a + (b - a) * sx + (c - a) * sy + (a - b - c + d) * sx * sy;
        }

        static double Tiled(double x, double y, int period)
        {
            var xi = (int)Math.Floor(x);
            var yi = (int)Math.Floor(y);
            var xf = x - xi;
            var yf = y - yi;
            var sx = xf * xf * (3 - 2 * xf);
            var sy = yf * yf * (3 - 2 * yf);
            // The double modulo keeps the row index in 0..period−1 even for negative rows, for
            // example yi=−1 with period 4 gives 3.
            var iy0 = ((yi % period) + period) % period;
            // The last row pairs with row 0, so the pattern repeats every period rows.
            var iy1 = (iy0 + 1) % period;
            var a = Hash(xi, iy0);
            var b = Hash(xi + 1, iy0);
            var c = Hash(xi, iy1);
            var d = Hash(xi + 1, iy1);
            return a + (b - a) * sx + (c - a) * sy + (a - b - c + d) * sx * sy;
        }

        /// <summary>Value noise that wraps in both directions, over <paramref name="cellsU" /> cells along u and <paramref name="cellsV" /> cells along v. Each octave uses a different salt so the layers do not line up.</summary>
        public static double Torus(double u, double v, int cellsU, int cellsV, int octaves)
        {
            double sum = 0, amp = 1, norm = 0;
            for (var o = 0; o < octaves; o++)
            {
                // Scaling by the cell counts makes u and v in 0..1 span exactly one period;
                // doubling the counts each octave keeps every octave seamless.
                sum += amp * Wrapped(u * cellsU, v * cellsV, cellsU, cellsV, 31 * o);
                norm += amp;
                amp *= 0.55;
                cellsU *= 2;
                cellsV *= 2;
            }

            // With zero octaves, norm stays 0 and the division yields NaN.
            return sum / norm;
        }

        static double Wrapped(double x, double y, int px, int py, int salt)
        {
            var xi = (int)Math.Floor(x);
            var yi = (int)Math.Floor(y);
            var xf = x - xi;
            var yf = y - yi;
            var sx = xf * xf * (3 - 2 * xf);
            var sy = yf * yf * (3 - 2 * yf);
            var ix = ((xi % px) + px) % px;
            var ix1 = (ix + 1) % px;
            var iy = ((yi % py) + py) % py;
            var iy1 = (iy + 1) % py;
            var a = Hash(ix + salt, iy);
            var b = Hash(ix1 + salt, iy);
            var c = Hash(ix + salt, iy1);
            var d = Hash(ix1 + salt, iy1);
            return a + (b - a) * sx + (c - a) * sy + (a - b - c + d) * sx * sy;
        }

        /// <summary>Value noise that wraps along v with period <paramref name="cells" /> and does not wrap along x.</summary>
        public static double Loop(double x, double v, int cells, int octaves)
        {
            double sum = 0, amp = 1, norm = 0;
            for (var o = 0; o < octaves; o++)
            {
                sum += amp * Tiled(x, v * cells, cells);
                norm += amp;
                amp *= 0.55;
                x = x * 2 + 17.3;
                cells *= 2;
            }

            return sum / norm;
        }

        public static double Fbm(double x, double y, int octaves)
        {
            double sum = 0, amp = 1, norm = 0;
            for (var o = 0; o < octaves; o++)
            {
                sum += amp * Value(x, y);
                norm += amp;
                amp *= 0.5;
                x *= 2.03;
                y *= 2.03;
            }

            return sum / norm;
        }
    }
}
