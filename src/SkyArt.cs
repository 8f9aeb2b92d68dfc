/*
 * Builds the mod's textures in two ways. Make fills a white RGBA32 texture pixel by pixel from an
 * alpha function of uv, and most helpers call it with a fixed size, wrap mode, mipmap choice and
 * one of the SkyTextures alpha functions. Surface, Network and Disk instead decode image files
 * from disk. When the file is absent they log a warning and return a 4×4 texture from Make, plain
 * white or fully transparent. Every texture built through Make is uploaded and made non-readable
 * before it returns, so callers such as Along and Trail only change wrap settings afterwards.
 */
using System;
using System.IO;
using UnityEngine;

namespace ValriNex
{
    // The mod's sprites, written from code or read from file.
    internal static class SkyArt
    {
        // White pixels whose alpha comes from the pixel centre's uv.
        public static Texture2D Make(int width, int height, TextureWrapMode wrap,
                                     Func<float, float, float> alpha, bool mipmaps = false)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps);
            var pixels = new Color32[width * height];

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Alpha is sampled at each pixel's centre, so for width 4 the columns see u =
                    // 0.125, 0.375, 0.625 and 0.875, never exactly 0 or 1. Clamping keeps the byte
                    // cast below in range.
                    float a = Mathf.Clamp01(alpha((x + 0.5f) / width, (y + 0.5f) / height));
                    // The cast truncates, so a = 0.999 gives 254 and only a = 1 reaches 255. Row y
                    // starts at index y * width, and in Unity's layout row 0 is the bottom row.
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }

            tex.SetPixels32(pixels);
            tex.wrapMode = wrap;
            // Trilinear filtering and 8× anisotropy are set only for mipmapped textures; the rest
            // keep the filter they were created with.
            if (mipmaps)
            {
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 8;
            }
            // The first argument rebuilds the mip chain from level 0. The second, true, frees the
            // CPU copy, so the pixels cannot be read or set again after this.
            tex.Apply(mipmaps, true);
            return tex;
        }

        /// <summary>
        /// A tall 128×512 strip, always mipmapped, that repeats across u but stays clamped along v,
        /// the opposite of Trail.
        /// </summary>
        private static Texture2D Along(Func<float, float, float> alpha)
        {
            var tex = Make(128, 512, TextureWrapMode.Clamp, alpha, true);
            tex.wrapModeU = TextureWrapMode.Repeat;
            return tex;
        }

        // Plain white, fully opaque.
        public static Texture2D White() => Make(4, 4, TextureWrapMode.Repeat, (u, v) => 1f);

        /// <summary>
        /// Like White and Lobe, built without mipmaps, so Make skips the trilinear and anisotropy
        /// settings.
        /// </summary>
        public static Texture2D Glow() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Glow);

        public static Texture2D Point() => Make(32, 32, TextureWrapMode.Repeat, SkyTextures.Point, true);

        public static Texture2D Galaxy() => Make(512, 512, TextureWrapMode.Repeat, SkyTextures.Galaxy, true);

        public static Texture2D Rays() => Make(256, 256, TextureWrapMode.Clamp, SkyTextures.Rays, true);

        public static Texture2D Wisp() => Make(256, 256, TextureWrapMode.Clamp, SkyTextures.Wisp, true);

        // Clamped across, repeating along v.
        public static Texture2D Trail()
        {
            var tex = Make(256, 128, TextureWrapMode.Clamp, SkyTextures.Trail, true);
            tex.wrapModeV = TextureWrapMode.Repeat;
            return tex;
        }

        public static Texture2D Puff() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Puff, true);

        public static Texture2D Burst() => Make(384, 384, TextureWrapMode.Repeat, SkyTextures.Burst, true);

        public static Texture2D Needle() => Make(256, 64, TextureWrapMode.Repeat, SkyTextures.Needle, true);

        public static Texture2D Hex() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Hex, true);

        public static Texture2D Disc() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Disc, true);

        public static Texture2D RingGhost() => Make(256, 256, TextureWrapMode.Repeat, SkyTextures.RingGhost, true);

        public static Texture2D Star() => Make(256, 256, TextureWrapMode.Repeat, SkyTextures.Star, true);

        public static Texture2D Beam() => Along(SkyTextures.Beam);

        public static Texture2D Sheath() => Along(SkyTextures.Sheath);

        public static Texture2D Lobe() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Lobe);

        public static Texture2D JetLobe() => Make(256, 256, TextureWrapMode.Repeat, SkyTextures.JetLobe, true);

        // A picture from file, clamped along u and repeating along v; white if the file is missing.
        public static Texture2D Surface(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning("[ValriNex] star texture missing: " + path);
                return White();
            }

            // LoadImage resizes the texture to the decoded image, so the 2×2 given here does not
            // last. Its second argument, true, leaves the result non-readable, as Make's Apply
            // does.
            var tex = new Texture2D(2, 2, TextureFormat.RGB24, true);
            tex.LoadImage(File.ReadAllBytes(path), true);
            tex.wrapModeU = TextureWrapMode.Clamp;
            tex.wrapModeV = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 8;
            return tex;
        }

        // Like Surface, but fully transparent if the file is missing.
        public static Texture2D Network(string path)
        {
            // Passes an existing file to Surface, so the wrap and filter settings match. Only the
            // missing case differs: alpha 0 through Make, so the white pixels are invisible.
            if (File.Exists(path)) return Surface(path);

            Debug.LogWarning("[ValriNex] star texture missing: " + path);
            return Make(4, 4, TextureWrapMode.Repeat, (u, v) => 0f);
        }

        // A disc picture from file, with its alpha.
        public static Texture2D Disk(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning("[ValriNex] disk texture missing: " + path);
                return White();
            }

            // Unlike Surface, asks for RGBA32 so the file's alpha can be kept.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.LoadImage(File.ReadAllBytes(path), true);
            tex.wrapModeU = TextureWrapMode.Clamp;
            tex.wrapModeV = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 8;
            return tex;
        }
    }
}
