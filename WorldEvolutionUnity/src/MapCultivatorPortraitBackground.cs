/*
 * Builds a mask of the paper background that touches a portrait's border. CreatePaperMask copies
 * the portrait through a temporary render texture to read its pixels. PaperMask estimates the
 * paper color as the per-channel median of pale, near-gray border pixels, then flood-fills inward
 * from the border across pixels near that color or nearly transparent. Reached pixels become white
 * and all others opaque black. A zone centered horizontally in the first rows is kept out of the
 * fill.
 */
using System;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapCultivatorPortraitBackground
    {
        /// <summary>
        /// Largest per-channel difference from the estimated paper color that still counts as
        /// paper.
        /// </summary>
        private const int PaperTolerance = 25;

        internal static Texture2D CreatePaperMask(Texture2D portrait)
        {
            // Blitting into a render texture and reading it back lets the pixels be read through
            // the GPU; sRGB writing follows the project color space, and the previous state is
            // restored in finally.
            RenderTexture linear = RenderTexture.GetTemporary(
                portrait.width, portrait.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture oldTarget = RenderTexture.active;
            bool oldSrgbWrite = GL.sRGBWrite;
            Texture2D pixelsToMask = null;
            try
            {
                GL.sRGBWrite = (QualitySettings.activeColorSpace ==
                    ColorSpace.Linear);
                Graphics.Blit(portrait, linear);
                RenderTexture.active = linear;
                pixelsToMask = new Texture2D(
                    portrait.width, portrait.height, TextureFormat.RGBA32,
                    false, true)
                {
                    name = portrait.name + " (temporary paper mask)",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                pixelsToMask.ReadPixels(
                    new Rect(0, 0, portrait.width, portrait.height), 0, 0, false);
                pixelsToMask.Apply(false, false);

                pixelsToMask.SetPixels32(PaperMask(
                    pixelsToMask.GetPixels32(),
                    portrait.width, portrait.height));
                pixelsToMask.Apply(false, true);
                // Clearing the local before returning stops finally from destroying the result,
                // and the caller owns it; on an exception the partial texture is destroyed.
                Texture2D result = pixelsToMask;
                pixelsToMask = null;
                return result;
            }
            finally
            {
                RenderTexture.active = oldTarget;
                GL.sRGBWrite = oldSrgbWrite;
                RenderTexture.ReleaseTemporary(linear);
                if (pixelsToMask != null)
                    Destroy(pixelsToMask);
            }
        }

        internal static Color32[] PaperMask(
            Color32[] pixels, int width, int height)
        {
            if (pixels == null || width <= 0 || height <= 0 ||
                pixels.Length != width * height)
                throw new ArgumentException(
                    "Portrait pixels must match the complete source dimensions.");
            var red = new int[256];
            var green = new int[256];
            var blue = new int[256];
            int count = 0;
            // Samples each border pixel: full top and bottom rows, then the side columns without
            // corners.
            for (int x = 0; x < width; x++)
            {
                SamplePaper(pixels[x], red, green, blue, ref count);
                SamplePaper(
                    pixels[x + width * (height - 1)], red, green, blue,
                    ref count);
            }
            for (int y = 1; y + 1 < height; y++)
            {
                SamplePaper(pixels[y * width], red, green, blue, ref count);
                SamplePaper(
                    pixels[y * width + width - 1], red, green, blue, ref count);
            }
            // With no paper-like samples, count is 0 and only near-transparent pixels become
            // eligible.
            Color32 background = new Color32(
                Median(red, count), Median(green, count),
                Median(blue, count), 255);
            var output = new Color32[pixels.Length];
            var eligible = new bool[pixels.Length];
            var queue = new int[pixels.Length];
            int read = 0;
            int write = 0;
            for (int index = 0; index < pixels.Length; index++)
            {
                Color32 pixel = pixels[index];
                float v = (index / width + 0.5f) / height;
                float u = (index % width + 0.5f) / width;
                // The protected half-width is 0.34 at v = 0 and narrows to 0.16 at v = 0.30; at v
                // = 0.15 it is 0.25.
                float poseRadius = 0.16f +
                    Mathf.Clamp01((0.30f - v) / 0.30f) * 0.18f;
                bool transparentOmega = pixel.a > 8 && v <= 0.30f &&
                    Mathf.Abs(u - 0.5f) <= poseRadius;
                eligible[index] = !transparentOmega && (pixel.a <= 8 || count > 0 &&
                    Math.Abs(pixel.r - background.r) <= PaperTolerance &&
                    Math.Abs(pixel.g - background.g) <= PaperTolerance &&
                    Math.Abs(pixel.b - background.b) <= PaperTolerance);
                output[index] = new Color32(0, 0, 0, 255);
            }
            // Seeds the queue from eligible border pixels; Visit clears the flag, so each pixel is
            // queued at most once and a queue of pixels.Length entries cannot overflow.
            for (int x = 0; x < width; x++)
            {
                Visit(x, eligible, queue, ref write);
                Visit(x + width * (height - 1), eligible, queue, ref write);
            }
            for (int y = 1; y + 1 < height; y++)
            {
                Visit(y * width, eligible, queue, ref write);
                Visit(y * width + width - 1, eligible, queue, ref write);
            }
            // Breadth-first fill over the four direct neighbours, turning each dequeued pixel
            // white.
            while (read < write)
            {
                int index = queue[read++];
                output[index] = new Color32(255, 255, 255, 255);
                int x = index % width;
                int y = index / width;
                if (x > 0) Visit(index - 1, eligible, queue, ref write);
                if (x + 1 < width) Visit(index + 1, eligible, queue, ref write);
                if (y > 0) Visit(index - width, eligible, queue, ref write);
                if (y + 1 < height)
                    Visit(index + width, eligible, queue, ref write);
            }
            return output;
        }

        private static void SamplePaper(
            Color32 pixel, int[] red, int[] green, int[] blue, ref int count)
        {
            // Accepts light, low-spread colors: (240,230,200) passes, while (250,200,150) fails
            // because its minimum is below 180.
            int minimum = Math.Min(pixel.r, Math.Min(pixel.g, pixel.b));
            int maximum = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
            if (minimum < 180 || maximum - minimum > 60)
                return;
            red[pixel.r]++;
            green[pixel.g]++;
            blue[pixel.b]++;
            count++;
        }

        /// <summary>
        /// Returns the first value whose cumulative count exceeds half; with 5 samples that is the
        /// third, and with 0 samples it returns 0.
        /// </summary>
        private static byte Median(int[] histogram, int count)
        {
            int seen = 0;
            for (int value = 0; value < histogram.Length; value++)
                if ((seen += histogram[value]) > count / 2)
                    return (byte)value;
            return 0;
        }

        private static void Visit(
            int index, bool[] eligible, int[] queue, ref int end)
        {
            if (!eligible[index]) return;
            eligible[index] = false;
            queue[end++] = index;
        }

        /// <summary>
        /// Destroys immediately outside play mode, where deferred Destroy is not allowed.
        /// </summary>
        private static void Destroy(UnityEngine.Object resource)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(resource);
            else UnityEngine.Object.DestroyImmediate(resource);
        }
    }
}
