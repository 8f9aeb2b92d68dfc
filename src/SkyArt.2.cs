/*
 * Builds the sky's textures. Most are drawn in code by Make, which samples an opacity function at
 * each pixel centre into a white RGBA texture. The named builders choose the size, the wrap mode
 * and whether to mipmap, and most of them pass one of SkyTextures' functions. Disk instead loads
 * an image file, and falls back to a plain white texture when the file is missing.
 */
using System;
using System.IO;
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Textures drawn in code, and the one read from disk.
    /// </summary>
    static class SkyArt
    {
        /// <summary>
        /// Draws a texture one pixel at a time: white, with its opacity given by a
        /// function from position to opacity, both zero to one.
        /// </summary>
        public static Texture2D Make(int width, int height, TextureWrapMode wrap, Func<float, float, float> alpha, bool mipmaps = false)
        {
            var image = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps);
            var pixels = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    // The function is sampled at pixel centres, so with width 4 the columns get u
                    // = 0.125, 0.375, 0.625 and 0.875, never exactly 0 or 1. Clamp01 keeps any
                    // result outside zero to one from overflowing the byte cast.
                    float a = Mathf.Clamp01(alpha((col + 0.5f) / width, (row + 0.5f) / height));
                    // Rows are stored one after another. SetPixels32 takes the first row as the
                    // bottom, so v = 0 is the bottom of the image.
                    pixels[row * width + col] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            image.SetPixels32(pixels);
            image.wrapMode = wrap;
            if (mipmaps) { image.filterMode = FilterMode.Trilinear; image.anisoLevel = 8; }
            // The second argument drops the CPU copy once uploaded, so these pixels cannot be read
            // back or edited afterward.
            image.Apply(mipmaps, true);
            return image;
        }

        /// <summary>Along the strand: clamped along its length, repeating across it.</summary>
        static Texture2D Along(Func<float, float, float> alpha)
        {
            var image = Make(128, 512, TextureWrapMode.Clamp, alpha, true);
            // Make clamped both axes, so only U is switched back to repeating here.
            image.wrapModeU = TextureWrapMode.Repeat;
            return image;
        }

        public static Texture2D White() => Make(4, 4, TextureWrapMode.Repeat, (u, v) => 1f);
        public static Texture2D Glow() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Glow);
        public static Texture2D Point() => Make(32, 32, TextureWrapMode.Repeat, SkyTextures.Point, true);
        public static Texture2D Galaxy() => Make(512, 512, TextureWrapMode.Repeat, SkyTextures.Galaxy, true);
        public static Texture2D Rays() => Make(256, 256, TextureWrapMode.Clamp, SkyTextures.Rays, true);
        public static Texture2D Wisp() => Make(256, 256, TextureWrapMode.Clamp, SkyTextures.Wisp, true);
        public static Texture2D Needle() => Make(256, 64, TextureWrapMode.Repeat, SkyTextures.Needle, true);
        public static Texture2D Hex() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Hex, true);
        public static Texture2D Disc() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Disc, true);
        public static Texture2D RingGhost() => Make(256, 256, TextureWrapMode.Repeat, SkyTextures.RingGhost, true);
        public static Texture2D Star() => Make(256, 256, TextureWrapMode.Repeat, SkyTextures.Star);
        public static Texture2D Beam() => Along(SkyTextures.Beam);
        public static Texture2D Sheath() => Along(SkyTextures.Sheath);
        public static Texture2D Lobe() => Make(128, 128, TextureWrapMode.Repeat, SkyTextures.Lobe);
        public static Texture2D JetLobe() => Make(256, 256, TextureWrapMode.Repeat, SkyTextures.JetLobe, true);

        /// <summary>
        /// A texture read from disk. A missing one is logged and replaced by plain white.
        /// </summary>
        public static Texture2D Disk(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning("[ValriNex] disk texture missing: " + path);
                // Each call creates a new 4×4 texture.
                return White();
            }
            // 2×2 is only a placeholder, because LoadImage resizes the texture to the file's own
            // dimensions.
            var image = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            image.LoadImage(File.ReadAllBytes(path), true);
            image.wrapModeU = TextureWrapMode.Clamp;
            image.wrapModeV = TextureWrapMode.Repeat;
            return image;
        }
    }
}
