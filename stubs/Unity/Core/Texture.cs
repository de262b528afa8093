// Stand-in for the Unity engine: Texture and Texture2D with real pixels; PNG/JPG through StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, RGBAHalf = 17, RGBAFloat = 20, BC4 = 26, BC5 = 27,
        BC7 = 25, ETC_RGB4 = 34, ETC2_RGB = 45, ETC2_RGBA8 = 47, ASTC_4x4 = 48, ASTC_5x5 = 49, ASTC_6x6 = 50, ASTC_8x8 = 51,
        ASTC_10x10 = 52, ASTC_12x12 = 53, R8 = 63, ARGBHalf = 98, ARGBFloat = 99
    }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public Texture() { Resources.Track(this); }
        internal static long memory;
        public static ulong currentTextureMemory => (ulong)Math.Max(0L, memory);
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual bool isReadable => false;
        public virtual int mipmapCount => 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public virtual UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat => UnityEngine.Experimental.Rendering.GraphicsFormat.None;
        // What ReadPixels sees of this texture as the active target; the rendering stand-in may answer for its targets.
        internal virtual Color ReadPixelAt(int x, int y) => Color.clear;
        public TextureWrapMode wrapModeV { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] px;
        int w, h;
        bool mips, linear, readable = true;
        internal long bytes;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain, linear, false) { }
        /// <summary>
        /// createUninitialized is ignored and every pixel starts as opaque white, unlike Unity,
        /// where that flag leaves the contents uninitialized.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
        {
            format = textureFormat; mips = mipChain; this.linear = linear;
            Init(width, height);
        }
        void Init(int nw, int nh)
        {
            w = Math.Max(1, nw); h = Math.Max(1, nh);
            px = new Color[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(1f, 1f, 1f, 1f);
            Account();
        }
        void Account() { memory -= bytes; bytes = (long)w * h * Bpp(format) * (mips ? 4 : 3) / 3; memory += bytes; }
        internal override void OnDestroyObject() { memory -= bytes; bytes = 0; }

        public override int width { get => w; set => throw new NotSupportedException("Texture2D size is set by Reinitialize."); }
        public override int height { get => h; set => throw new NotSupportedException("Texture2D size is set by Reinitialize."); }
        public override bool isReadable => readable;
        public override UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat => format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32
            ? (linear ? UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm : UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB) : UnityEngine.Experimental.Rendering.GraphicsFormat.None;
        internal override Color ReadPixelAt(int x, int y) => GetPixel(x, y);
        public override int mipmapCount => mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) : 1;

        static Texture2D Solid(Color c, string n) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n }; for (int i = 0; i < t.px.Length; i++) t.px[i] = c; return t; }
        static Texture2D white, gray, normal;
        public static Texture2D whiteTexture => white ??= Solid(Color.white, "UnityWhite");
        public static Texture2D linearGrayTexture => gray ??= Solid(new Color(0.5f, 0.5f, 0.5f, 1f), "UnityLinearGray");
        public static Texture2D normalTexture => normal ??= Solid(new Color(0.5f, 0.5f, 1f, 1f), "UnityNormalMap");

        public bool Reinitialize(int width, int height) { Init(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat fmt, bool hasMipMap) { format = fmt; mips = hasMipMap; Init(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat fmt, bool hasMipMap) => Reinitialize(width, height, fmt, hasMipMap);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded, and marking the texture unreadable only changes isReadable, so
        /// GetPixel, SetPixels and raw data still work, unlike Unity, which throws for an
        /// unreadable texture.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
        // Block compression is a GPU storage matter; the pixels stay as they are.
        public void Compress(bool highQuality) { }

        public Color GetPixel(int x, int y) => px[Idx(x, y)];
        int Idx(int x, int y)
        {
            x = wrapModeU == TextureWrapMode.Repeat ? ((x % w) + w) % w : Math.Clamp(x, 0, w - 1);
            y = wrapModeV == TextureWrapMode.Repeat ? ((y % h) + h) % h : Math.Clamp(y, 0, h - 1);
            return y * w + x;
        }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            var a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            var b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }
        public Color[] GetPixels() => (Color[])px.Clone();
        public Color32[] GetPixels32() { var r = new Color32[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = px[i]; return r; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }
        public void SetPixels(Color[] colors) { if (colors.Length < px.Length) throw new ArgumentException("Array size is too small."); Array.Copy(colors, px, px.Length); }
        public void SetPixels32(Color32[] colors) { if (colors.Length < px.Length) throw new ArgumentException("Array size is too small."); for (int i = 0; i < px.Length; i++) px[i] = colors[i]; }

        // Reads the active render target as far as it has pixels (nothing is drawn, so otherwise transparent black).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Texture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, src == null ? Color.clear : src.ReadPixelAt((int)source.x + x, (int)source.y + y));
        }

        // Raw data in the texture's own layout (rows bottom-up): 8-bit, half or float channels.
        static int Bpp(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1, TextureFormat.RGB24 => 3, TextureFormat.RGBAHalf or TextureFormat.ARGBHalf => 8,
            TextureFormat.RGBAFloat or TextureFormat.ARGBFloat => 16, _ => 4
        };
        static string Order(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 => "a", TextureFormat.R8 => "r", TextureFormat.RGB24 => "rgb",
            TextureFormat.ARGB32 or TextureFormat.ARGBHalf or TextureFormat.ARGBFloat => "argb", _ => "rgba"
        };
        static float Ch(Color c, char k) => k == 'r' ? c.r : k == 'g' ? c.g : k == 'b' ? c.b : c.a;
        /// <summary>
        /// Every format, the block-compressed ones included, comes out as uncompressed channels
        /// sized by Bpp and ordered by Order. Only the top mip level is included, unlike Unity,
        /// which returns the compressed blocks and the whole mip chain.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            int bpp = Bpp(format); var o = Order(format); int cs = bpp / o.Length;
            var d = new byte[px.Length * bpp];
            for (int i = 0; i < px.Length; i++)
                for (int k = 0; k < o.Length; k++)
                {
                    float v = Ch(px[i], o[k]); int at = i * bpp + k * cs;
                    if (cs == 1) d[at] = (byte)Math.Round(Mathf.Clamp01(v) * 255f);
                    else if (cs == 2) BitConverter.TryWriteBytes(d.AsSpan(at), (Half)v);
                    else BitConverter.TryWriteBytes(d.AsSpan(at), v);
                }
            return d;
        }
        /// <summary>
        /// This is a copy of the bytes, so writing into the array leaves the texture unchanged,
        /// unlike Unity, where the array views the texture's own data.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray(), Allocator.None);
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = Bpp(format); var o = Order(format); int cs = bpp / o.Length;
            if (data.Length < px.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < px.Length; i++)
            {
                var c = new Color(0f, 0f, 0f, 1f);
                for (int k = 0; k < o.Length; k++)
                {
                    int at = i * bpp + k * cs;
                    float v = cs == 1 ? data[at] / 255f : cs == 2 ? (float)BitConverter.ToHalf(data, at) : BitConverter.ToSingle(data, at);
                    switch (o[k]) { case 'r': c.r = v; if (o.Length == 1) c.g = c.b = v; break; case 'g': c.g = v; break; case 'b': c.b = v; break; default: c.a = v; break; }
                }
                px[i] = c;
            }
        }
        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct => LoadRawTextureData(MemoryMarshal.AsBytes(data.AsSpan()).ToArray());

        internal void LoadRgba(byte[] rgba, int nw, int nh, bool flip)
        {
            if (format != TextureFormat.RGB24 && format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32) format = TextureFormat.RGBA32;
            Init(nw, nh);
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int s = ((flip ? nh - 1 - y : y) * nw + x) * 4;
                    px[y * nw + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]);
                }
        }
        internal byte[] Rgba(bool flip)
        {
            var d = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(flip ? h - 1 - y : y) * w + x]; int s = (y * w + x) * 4;
                    d[s] = c.r; d[s + 1] = c.g; d[s + 2] = c.b; d[s + 3] = c.a;
                }
            return d;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.LoadRgba(img.Data, img.Width, img.Height, true);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.Rgba(true), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(tex.Rgba(true), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
}
