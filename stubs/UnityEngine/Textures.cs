// Stands for Unity's textures and GPU objects (UnityEngine.Texture, Texture2D, ImageConversion, RenderTexture, Mesh, Material,
// Shader, Graphics, GL, UnityEngine.Rendering.CommandBuffer): Texture2D keeps its pixels and reads/writes PNG through
// StbImageSharp/StbImageWriteSharp; GPU work (shaders, meshes, command buffers) draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's textures and GPU objects on the CPU: textures hold a Color array with row 0
    /// at the bottom and sample it by the wrap mode. Only a Blit without a material and ReadPixels
    /// move pixels between textures. Meshes keep vertices only for bounds, and shaders, materials,
    /// command buffers and GL calls draw nothing.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBFloat = 11, RHalf = 15 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public abstract class Texture : Object
    {
        internal Color[] _pixels;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Always true, even after Apply asks to make the texture unreadable.
        /// </summary>
        public virtual bool isReadable => true;

        internal void Allocate(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color[Math.Max(0, newWidth * newHeight)];
        }

        int Wrap(int value, int size) =>
            wrapMode == TextureWrapMode.Clamp ? Math.Clamp(value, 0, size - 1) : ((value % size) + size) % size;

        internal Color Pixel(int x, int y) => width <= 0 || height <= 0 ? Color.clear : _pixels[Wrap(y, height) * width + Wrap(x, width)];

        internal Color Bilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.Lerp(Pixel(x0, y0), Pixel(x0 + 1, y0), tx);
            Color top = Color.Lerp(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white, _black;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mip and linear arguments are ignored: pixels stay full-precision floats,
        /// where Unity keeps them in the given format, so RGBA32 rounds each channel to 8 bits
        /// there.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
        }

        static Texture2D Solid(Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Array.Fill(texture._pixels, color);
            return texture;
        }
        public static Texture2D whiteTexture => _white ??= Solid(Color.white);
        public static Texture2D blackTexture => _black ??= Solid(Color.black);

        internal void Resize(int newWidth, int newHeight) => Allocate(newWidth, newHeight);

        public Color GetPixel(int x, int y) => Pixel(x, y);
        public Color GetPixelBilinear(float u, float v) => Bilinear(u, v);
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public Color32[] GetPixels32()
        {
            var result = new Color32[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }
        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped, where Unity wraps or clamps them by the
            // wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, colors.Length);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, width, height, colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            for (int row = 0; row < blockHeight; row++)
                for (int column = 0; column < blockWidth; column++)
                    SetPixel(x + column, y + row, colors[row * blockWidth + column]);
        }
        /// <summary>
        /// No-ops: pixels are read straight from the array, where Unity uploads them to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from RenderTexture.active: a render texture holds only what Graphics.Blit copied into it.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture active = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
                for (int column = 0; column < (int)source.width; column++)
                {
                    int sx = (int)source.x + column, sy = (int)source.y + row;
                    Color color = active != null && sx >= 0 && sy >= 0 && sx < active.width && sy < active.height ? active._pixels[sy * active.width + sx] : Color.clear;
                    SetPixel(destX + column, destY + row, color);
                }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Resize(image.Width, image.Height);
            // Image files list rows from the top; Unity's row 0 is the bottom.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int source = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex._pixels[y * image.Width + x] = new Color32(image.Data[source], image.Data[source + 1], image.Data[source + 2], image.Data[source + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex._pixels[y * tex.width + x];
                    int target = ((tex.height - 1 - y) * tex.width + x) * 4;
                    data[target] = c.r; data[target + 1] = c.g; data[target + 2] = c.b; data[target + 3] = c.a;
                }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        bool _created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { Allocate(width, height); }
        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        /// <summary>
        /// Only clears the flag; the pixels stay allocated.
        /// </summary>
        public void Release() { _created = false; }
        public void GenerateMips() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture(width, height, depthBuffer, format, readWrite);
            texture.Create();
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        /// <summary>
        /// Ids start at 1 in the order names are first asked for, so they differ from Unity's but
        /// stay the same within a run.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
        public bool isSupported => true;
    }

    /// <summary>Keeps nothing; no shader runs, so SetPass reports the pass unusable.</summary>
    public class Material : Object
    {
        public Material(Shader shader) { }
        public bool SetPass(int pass) => false;
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
        public void SetMatrix(string name, Matrix4x4 value) { }
        public void SetTexture(string name, Texture value) { }
        public void SetVector(string name, Vector4 value) { }
        public void SetVector(int nameId, Vector4 value) { }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Only vertices are kept, for bounds; triangles, UVs and colors are dropped.
        /// </summary>
        readonly List<Vector3> _vertices = new List<Vector3>();

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Count;
        public Vector3[] vertices { set { _vertices.Clear(); _vertices.AddRange(value); } }
        public int[] triangles { set { } }
        public Vector2[] uv { set { } }

        public void Clear(bool keepVertexLayout) { _vertices.Clear(); }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) { _vertices.Clear(); _vertices.AddRange(inVertices); }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetUVs(int channel, List<Vector3> uvs) { }
        public void SetUVs(int channel, List<Vector4> uvs) { }
        public void SetColors(List<Color> inColors) { }
        public void SetColors(List<Color32> inColors) { }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (_vertices.Count == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (var v in _vertices)
            {
                minX = MathF.Min(minX, v.x); minY = MathF.Min(minY, v.y); minZ = MathF.Min(minZ, v.z);
                maxX = MathF.Max(maxX, v.x); maxY = MathF.Max(maxY, v.y); maxZ = MathF.Max(maxZ, v.z);
            }
            bounds = new Bounds(new Vector3((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2), new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }
    }

    public static class Graphics
    {
        /// <summary>A plain copy (bilinear, as a GPU blit samples); with a material nothing is drawn.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source._pixels == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._pixels[y * dest.width + x] = source.Bilinear((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        public static Matrix4x4 modelview { set { } }
        /// <summary>
        /// Returns the matrix unchanged, where Unity adjusts it to the graphics API's conventions.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct RenderTargetIdentifier
    {
        /// <summary>
        /// Gives a default identifier, so the texture is not recorded.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(RenderTexture texture) => default;
    }

    /// <summary>Records nothing and draws nothing.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
    }
}
