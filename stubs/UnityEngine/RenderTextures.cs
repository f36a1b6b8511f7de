// Stand-in for the Unity engine (not Unity): textures with real pixel storage, render textures, image encoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63,
        RG16 = 62
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum CubemapFace
    {
        Unknown = -1,
        PositiveX = 0,
        NegativeX = 1,
        PositiveY = 2,
        NegativeY = 3,
        PositiveZ = 4,
        NegativeZ = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class Texture : Object
    {
        internal int standInWidth;
        internal int standInHeight;

        public virtual int width
        {
            get { return standInWidth; }
            set { standInWidth = value; }
        }

        public virtual int height
        {
            get { return standInHeight; }
            set { standInHeight = value; }
        }

        public TextureWrapMode wrapMode
        {
            get { return wrapModeU; }
            set
            {
                wrapModeU = value;
                wrapModeV = value;
            }
        }

        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;

        public virtual bool isReadable
        {
            get { return false; }
        }

        public virtual int mipmapCount
        {
            get { return 1; }
        }

        internal static int StandInMipCount(int w, int h)
        {
            int n = 1;
            int s = Math.Max(w, h);
            while (s > 1)
            {
                s >>= 1;
                n++;
            }
            return n;
        }

        internal static int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp || size <= 0)
            {
                return Math.Min(Math.Max(i, 0), Math.Max(size - 1, 0));
            }
            // Mirror and MirrorOnce fall through to plain repetition here, unlike Unity, which
            // reflects the coordinate at each edge for those modes.
            int m = i % size;
            return m < 0 ? m + size : m;
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _px;
        private int _mips = 1;
        private bool _readable = true;
        private TextureFormat _format;
        private bool _linear;

        private static Texture2D _white;
        private static Texture2D _black;

        internal Texture2D()
            : this(4, 4)
        {
        }

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture2D: width and height must be positive (" + width + "x" + height + ").");
            }
            _format = textureFormat;
            _linear = linear;
            Init(width, height, mipCount);
        }

        private void Init(int w, int h, int mipCount)
        {
            standInWidth = w;
            standInHeight = h;
            _mips = mipCount < 0 ? StandInMipCount(w, h) : Math.Max(1, Math.Min(mipCount, StandInMipCount(w, h)));
            _px = new Color32[w * h];
        }

        public TextureFormat format
        {
            get { return _format; }
        }

        public GraphicsFormat graphicsFormat
        {
            // Always one of the two RGBA8 formats, whatever the texture format. In Unity, an R8,
            // Alpha8 or RGB24 texture reports a graphics format of its own.
            get { return _linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB; }
        }

        public override int width
        {
            get { return standInWidth; }
            set { throw new InvalidOperationException("Texture2D.width can't be set; use Reinitialize."); }
        }

        public override int height
        {
            get { return standInHeight; }
            set { throw new InvalidOperationException("Texture2D.height can't be set; use Reinitialize."); }
        }

        public override bool isReadable
        {
            get { return _readable; }
        }

        public override int mipmapCount
        {
            get { return _mips; }
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!_white)
                {
                    _white = Solid(Color.white, "UnityWhite");
                }
                return _white;
            }
        }

        public static Texture2D blackTexture
        {
            get
            {
                if (!_black)
                {
                    _black = Solid(new Color(0f, 0f, 0f, 0f), "UnityBlack");
                }
                return _black;
            }
        }

        private static Texture2D Solid(Color c, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t._px.Length; i++)
            {
                t._px[i] = c;
            }
            return t;
        }

        // Pixels are kept at 8 bits a channel (the formats the game makes); single-channel formats
        // keep only what the format holds.
        private Color32 Store(Color32 c)
        {
            switch (_format)
            {
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, c.a);
                case TextureFormat.R8: return new Color32(c.r, 0, 0, 255);
                case TextureFormat.RGB24: return new Color32(c.r, c.g, c.b, 255);
                default: return c;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= standInWidth || y >= standInHeight)
            {
                return;
            }
            _px[y * standInWidth + x] = Store(color);
        }

        public Color GetPixel(int x, int y)
        {
            x = Wrap(x, standInWidth, wrapModeU);
            y = Wrap(y, standInHeight, wrapModeV);
            return _px[y * standInWidth + x];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * standInWidth - 0.5f;
            float fy = v * standInHeight - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, standInWidth, standInHeight, colors);
        }

        public void SetPixels(Color[] colors, int miplevel)
        {
            // Any level but 0 is silently dropped in this stub, unlike Unity, which writes the
            // colours into that mip level.
            if (miplevel == 0)
            {
                SetPixels(colors);
            }
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors.Length);
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    _px[(y + j) * standInWidth + x + i] = Store(colors[j * blockWidth + i]);
                }
            }
        }

        /// <summary>
        /// Readability is never checked in this stub, so this still works after Apply(…, true).
        /// Unity throws for a texture that is not readable.
        /// </summary>
        public Color[] GetPixels()
        {
            var r = new Color[_px.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = _px[i];
            }
            return r;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight, blockWidth * blockHeight);
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    r[j * blockWidth + i] = _px[(y + j) * standInWidth + x + i];
                }
            }
            return r;
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels32(0, 0, standInWidth, standInHeight, colors);
        }

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            // As with SetPixels, a level other than 0 is ignored here, whereas Unity writes that
            // mip level.
            if (miplevel == 0)
            {
                SetPixels32(colors);
            }
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors.Length);
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    _px[(y + j) * standInWidth + x + i] = Store(colors[j * blockWidth + i]);
                }
            }
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])_px.Clone();
        }

        // Only level 0 is stored; a lower mip level is its box average, (width >> level) wide.
        public Color32[] GetPixels32(int miplevel)
        {
            // Unity returns the mip data as last built by Apply. Here the level is recomputed from
            // level 0 on every call, so it shows pixel changes even without Apply.
            if (miplevel <= 0) return GetPixels32();
            int w = Math.Max(1, standInWidth >> miplevel), h = Math.Max(1, standInHeight >> miplevel);
            var res = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int x0 = x * standInWidth / w, x1 = Math.Max(x0 + 1, (x + 1) * standInWidth / w);
                    int y0 = y * standInHeight / h, y1 = Math.Max(y0 + 1, (y + 1) * standInHeight / h);
                    int r = 0, g = 0, bl = 0, al = 0, n = 0;
                    for (int j = y0; j < y1; j++)
                    {
                        for (int i = x0; i < x1; i++)
                        {
                            Color32 c = _px[j * standInWidth + i];
                            r += c.r; g += c.g; bl += c.b; al += c.a; n++;
                        }
                    }
                    res[y * w + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(bl / n), (byte)(al / n));
                }
            }
            return res;
        }

        private void CheckBlock(int x, int y, int w, int h, int have)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > standInWidth || y + h > standInHeight)
            {
                throw new ArgumentException("Texture2D: rectangle " + x + "," + y + " " + w + "x" + h + " is outside the " + standInWidth + "x" + standInHeight + " texture.");
            }
            if (have < w * h)
            {
                throw new ArgumentException("Texture2D: " + have + " pixels given for a " + w + "x" + h + " block.");
            }
        }

        // Raw data in the layout of the format (mip 0 only), one byte per 8-bit channel.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Only mip 0 and byte or Color32 elements are handled in this stub. Unity writes any
            // mip level and accepts any struct type whose bytes match the format's layout.
            if (mipLevel != 0)
            {
                return;
            }
            var bytes = new List<byte>();
            for (int i = sourceDataStartIndex; i < data.Length; i++)
            {
                object o = data[i];
                switch (o)
                {
                    case byte b: bytes.Add(b); break;
                    case Color32 c: bytes.Add(c.r); bytes.Add(c.g); bytes.Add(c.b); bytes.Add(c.a); break;
                    default: throw new NotSupportedException("Texture2D.SetPixelData: element type " + typeof(T).Name);
                }
            }
            LoadRawTextureData(bytes.ToArray());
        }

        private void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel();
            for (int i = 0; i < _px.Length && (i + 1) * bpp <= data.Length; i++)
            {
                int o = i * bpp;
                switch (_format)
                {
                    case TextureFormat.Alpha8: _px[i] = new Color32(255, 255, 255, data[o]); break;
                    case TextureFormat.R8: _px[i] = new Color32(data[o], 0, 0, 255); break;
                    case TextureFormat.RGB24: _px[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    default: _px[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
                }
            }
        }

        public byte[] GetRawTextureData()
        {
            int bpp = BytesPerPixel();
            var r = new byte[_px.Length * bpp];
            for (int i = 0; i < _px.Length; i++)
            {
                Color32 c = _px[i];
                int o = i * bpp;
                switch (_format)
                {
                    case TextureFormat.Alpha8: r[o] = c.a; break;
                    case TextureFormat.R8: r[o] = c.r; break;
                    case TextureFormat.RGB24: r[o] = c.r; r[o + 1] = c.g; r[o + 2] = c.b; break;
                    default: r[o] = c.r; r[o + 1] = c.g; r[o + 2] = c.b; r[o + 3] = c.a; break;
                }
            }
            return r;
        }

        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            byte[] raw = GetRawTextureData();
            if (typeof(T) == typeof(byte))
            {
                return new NativeArray<T>((T[])(object)raw, Allocator.None);
            }
            // Only byte is supported here. Unity reinterprets the same data as any struct type,
            // such as Color32.
            throw new NotSupportedException("Texture2D.GetRawTextureData<" + typeof(T).Name + ">");
        }

        private int BytesPerPixel()
        {
            switch (_format)
            {
                case TextureFormat.Alpha8:
                case TextureFormat.R8: return 1;
                case TextureFormat.RGB24: return 3;
                default: return 4;
            }
        }

        internal Color32[] StandInPixels
        {
            get { return _px; }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        /// <summary>
        /// Apply only updates the readability flag in this stub. Unity uploads the pixels to the
        /// GPU and, when updateMipmaps is set, rebuilds the stored mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        public void Compress(bool highQuality)
        {
            // Only the format field changes; the pixels stay 8-bit RGBA and GetRawTextureData
            // keeps giving four bytes a pixel. Unity rewrites the data as compressed DXT blocks.
            _format = TextureFormat.DXT5;
        }

        public bool Reinitialize(int width, int height)
        {
            Init(width, height, _mips > 1 ? -1 : 1);
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            _format = format;
            Init(width, height, hasMipMap ? -1 : 1);
            return true;
        }

        public bool Resize(int width, int height)
        {
            return Reinitialize(width, height);
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            return Reinitialize(width, height, format, hasMipMap);
        }

        // Reads from RenderTexture.active (whatever was blitted into it; black if nothing).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
            {
                for (int i = 0; i < sw; i++)
                {
                    Color c = rt != null ? rt.StandInPixel(sx + i, sy + j) : new Color(0f, 0f, 0f, 1f);
                    SetPixel(destX + i, destY + j, c);
                }
            }
        }

        internal override Object StandInClone()
        {
            var t = (Texture2D)base.StandInClone();
            t._px = (Color32[])_px.Clone();
            return t;
        }

        // Reads width and height from a PNG or JPEG header and resizes to them; pixels are not decoded.
        internal bool StandInLoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }
            int w = 0, h = 0;
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int p = 2;
                while (p + 9 < data.Length && data[p] == 0xFF)
                {
                    byte marker = data[p + 1];
                    int len = (data[p + 2] << 8) | data[p + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        h = (data[p + 5] << 8) | data[p + 6];
                        w = (data[p + 7] << 8) | data[p + 8];
                        break;
                    }
                    p += 2 + len;
                }
            }
            if (w <= 0 || h <= 0)
            {
                return false;
            }
            _format = TextureFormat.RGBA32;
            Init(w, h, _mips > 1 ? -1 : 1);
            if (markNonReadable)
            {
                _readable = false;
            }
            return true;
        }

        // PNG, RGBA 8-bit, rows top to bottom (texture rows are stored bottom-up).
        internal byte[] StandInEncodePng()
        {
            int w = standInWidth, h = standInHeight;
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = _px[y * w + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    raw[o++] = c.a;
                }
            }
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var zs = new ZLibStream(ms, CompressionLevel.Fastest, true))
                {
                    zs.Write(raw, 0, raw.Length);
                }
                z = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                Be(ihdr, 0, (uint)w);
                Be(ihdr, 4, (uint)h);
                ihdr[8] = 8;
                ihdr[9] = 6;
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", z);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void Be(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static uint[] _crcTable;

        private static void Chunk(Stream s, string type, byte[] data)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    t[n] = c;
                }
                _crcTable = t;
            }
            var head = new byte[8];
            Be(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++)
            {
                head[4 + i] = (byte)type[i];
            }
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++)
            {
                crc = _crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            }
            foreach (byte b in data)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            var tail = new byte[4];
            Be(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }
    }

    public sealed class Texture3D : Texture
    {
        private Color[] _px;
        private int _depth;

        internal Texture3D()
            : this(1, 1, 1, TextureFormat.RGBA32, false)
        {
        }

        /// <summary>
        /// textureFormat and mipChain are ignored here, so mipmapCount stays 1. Unity keeps the
        /// format and builds a mip chain when asked.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            standInWidth = width;
            standInHeight = height;
            _depth = depth;
            _px = new Color[width * height * depth];
            dimension = TextureDimension.Tex3D;
        }

        public int depth
        {
            get { return _depth; }
        }

        public override bool isReadable
        {
            get { return true; }
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, _px, Math.Min(colors.Length, _px.Length));
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < _px.Length; i++)
            {
                _px[i] = colors[i];
            }
        }

        public Color[] GetPixels()
        {
            return (Color[])_px.Clone();
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Cubemap : Texture
    {
        private readonly Color[][] _faces = new Color[6][];

        internal Cubemap()
            : this(1, TextureFormat.RGBA32, false)
        {
        }

        /// <summary>
        /// As with Texture3D, textureFormat and mipChain are ignored in this stub, and mipmapCount
        /// stays 1 even when a chain is requested.
        /// </summary>
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            standInWidth = width;
            standInHeight = width;
            for (int i = 0; i < 6; i++)
            {
                _faces[i] = new Color[width * width];
            }
            dimension = TextureDimension.Cube;
        }

        public override bool isReadable
        {
            get { return true; }
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            Array.Copy(colors, _faces[(int)face], Math.Min(colors.Length, _faces[(int)face].Length));
        }

        public void SetPixel(CubemapFace face, int x, int y, Color color)
        {
            _faces[(int)face][y * standInWidth + x] = color;
        }

        public Color GetPixel(CubemapFace face, int x, int y)
        {
            return _faces[(int)face][y * standInWidth + x];
        }

        public Color[] GetPixels(CubemapFace face)
        {
            return (Color[])_faces[(int)face].Clone();
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public TextureDimension dimension { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }

        public RenderTextureDescriptor(int width, int height)
            : this(width, height, RenderTextureFormat.Default, 0)
        {
        }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat)
            : this(width, height, colorFormat, 0)
        {
        }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            volumeDepth = 1;
            dimension = TextureDimension.Tex2D;
            sRGB = true;
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        private bool _created;

        // Content: a pixel array after a blit from pixels, else one colour (after a clear), else black.
        private Color[] _px;
        private Color? _solid;
        internal bool standInPooled;

        public static RenderTexture active { get; set; }

        internal RenderTexture()
            : this(256, 256, 0, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        /// <summary>
        /// RenderTextureReadWrite.Default always gives sRGB true here. In Unity, Default follows
        /// the project's colour space, so a gamma-space project gets a texture without sRGB
        /// conversion.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            standInWidth = width;
            standInHeight = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite != RenderTextureReadWrite.Linear;
            antiAliasing = 1;
            volumeDepth = 1;
            autoGenerateMips = true;
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; private set; }
        public int antiAliasing { get; set; }
        public int volumeDepth { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public override int mipmapCount
        {
            get { return useMipMap ? StandInMipCount(standInWidth, standInHeight) : 1; }
        }

        public RenderBuffer colorBuffer
        {
            get { return new RenderBuffer { standInOwner = this }; }
        }

        public RenderBuffer depthBuffer
        {
            get { return new RenderBuffer { standInOwner = this, standInDepth = true }; }
        }

        public RenderTextureDescriptor descriptor
        {
            get
            {
                return new RenderTextureDescriptor(standInWidth, standInHeight, format, depth)
                {
                    msaaSamples = antiAliasing,
                    volumeDepth = volumeDepth,
                    dimension = dimension,
                    sRGB = sRGB,
                    useMipMap = useMipMap,
                    autoGenerateMips = autoGenerateMips,
                    enableRandomWrite = enableRandomWrite
                };
            }
            set
            {
                standInWidth = value.width;
                standInHeight = value.height;
                format = value.colorFormat;
                depth = value.depthBufferBits;
                antiAliasing = Math.Max(1, value.msaaSamples);
                volumeDepth = Math.Max(1, value.volumeDepth);
                dimension = value.dimension == TextureDimension.None ? TextureDimension.Tex2D : value.dimension;
                sRGB = value.sRGB;
                useMipMap = value.useMipMap;
                autoGenerateMips = value.autoGenerateMips;
                enableRandomWrite = value.enableRandomWrite;
                _px = null;
            }
        }

        public override int width
        {
            get { return standInWidth; }
            set { standInWidth = value; _px = null; }
        }

        public override int height
        {
            get { return standInHeight; }
            set { standInHeight = value; _px = null; }
        }

        public bool Create()
        {
            _created = true;
            return true;
        }

        public void Release()
        {
            _created = false;
            _px = null;
        }

        public bool IsCreated()
        {
            return _created;
        }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            // Only size, colour format and depth bits are matched, and released textures stay in
            // the pool for good. Unity also matches the remaining descriptor settings and frees
            // temporaries that go unused for a few frames.
            for (int i = 0; i < Pool.Count; i++)
            {
                var rt = Pool[i];
                var d = rt.descriptor;
                if (rt && d.width == desc.width && d.height == desc.height && d.colorFormat == desc.colorFormat && d.depthBufferBits == desc.depthBufferBits)
                {
                    Pool.RemoveAt(i);
                    rt.descriptor = desc;
                    rt.standInPooled = false;
                    return rt;
                }
            }
            var made = new RenderTexture(desc) { name = "TempBuffer" };
            made.Create();
            return made;
        }

        public static RenderTexture GetTemporary(int width, int height)
        {
            return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer) { sRGB = readWrite != RenderTextureReadWrite.Linear });
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || temp.standInPooled)
            {
                return;
            }
            temp.standInPooled = true;
            Pool.Add(temp);
        }

        internal Color StandInPixel(int x, int y)
        {
            if (_px == null || x < 0 || y < 0 || x >= standInWidth || y >= standInHeight)
            {
                return _solid ?? new Color(0f, 0f, 0f, 1f);
            }
            return _px[y * standInWidth + x];
        }

        // What Graphics.Blit leaves behind: the source's pixels resampled (nearest), no shading.
        internal void StandInFill(Texture src, Vector2 scale, Vector2 offset)
        {
            int w = standInWidth, h = standInHeight;
            if (w <= 0 || h <= 0)
            {
                return;
            }
            if (src == null || src is RenderTexture rs && rs._px == null)
            {
                _px = null;
                _solid = src != null ? ((RenderTexture)src)._solid : null;
                return;
            }
            if (_px == null || _px.Length != w * h)
            {
                _px = new Color[w * h];
            }
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x;
                    float v = (y + 0.5f) / h * scale.y + offset.y;
                    _px[y * w + x] = SampleNearest(src, u, v);
                }
            }
        }

        // True when the whole texture is one colour (nothing but clears and solid blits so far).
        internal bool StandInIsSolid(out Color c)
        {
            c = _solid ?? new Color(0f, 0f, 0f, 1f);
            return _px == null;
        }

        internal void StandInClear(Color c)
        {
            _px = null;
            _solid = c;
        }

        private static Color SampleNearest(Texture src, float u, float v)
        {
            if (src == null || src.width <= 0 || src.height <= 0)
            {
                return new Color(0f, 0f, 0f, 1f);
            }
            int x = Wrap((int)Math.Floor(u * src.width), src.width, TextureWrapMode.Clamp);
            int y = Wrap((int)Math.Floor(v * src.height), src.height, TextureWrapMode.Clamp);
            if (src is Texture2D t2)
            {
                return t2.StandInPixels[y * t2.width + x];
            }
            if (src is RenderTexture rt)
            {
                return rt.StandInPixel(x, y);
            }
            return new Color(0f, 0f, 0f, 1f);
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Readability is not checked in this stub, so a texture marked non-readable still encodes.
        /// Unity refuses to encode a texture that is not readable.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            return tex.StandInEncodePng();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return tex.StandInLoadImage(data, false);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            return tex.StandInLoadImage(data, markNonReadable);
        }

        // Baseline JPEG of 8-bit RGBA rows (bottom row first), 4:4:4, one quantisation table and
        // the standard luminance Huffman tables for all three components.
        public static NativeArray<byte> EncodeNativeArrayToJPG<T>(NativeArray<T> input, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75) where T : struct
        {
            // Only byte arrays are taken, and the format argument is ignored, every pixel being
            // read as four bytes of RGBA. Unity accepts other element types and honours the given
            // graphics format.
            byte[] src = input.ToArray() as byte[];
            if (src == null)
            {
                throw new NotSupportedException("ImageConversion.EncodeNativeArrayToJPG: element type " + typeof(T).Name);
            }
            return new NativeArray<byte>(Jpeg.Encode(src, (int)width, (int)height, rowBytes == 0 ? (int)width * 4 : (int)rowBytes, quality), Allocator.Persistent);
        }

        private static class Jpeg
        {
            private static readonly int[] BaseQ =
            {
                16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55,
                14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
                18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
                49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
            };

            private static readonly byte[] DcBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
            private static readonly byte[] DcVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            private static readonly byte[] AcBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
            private static readonly byte[] AcVals =
            {
                0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
                0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
                0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
                0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
                0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
                0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
                0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
                0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
                0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
                0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
                0xf9, 0xfa
            };

            private sealed class Bits
            {
                public readonly MemoryStream s = new MemoryStream();
                private int _acc;
                private int _n;

                public void Put(int code, int len)
                {
                    for (int i = len - 1; i >= 0; i--)
                    {
                        _acc = (_acc << 1) | ((code >> i) & 1);
                        if (++_n == 8)
                        {
                            Emit();
                        }
                    }
                }

                private void Emit()
                {
                    s.WriteByte((byte)_acc);
                    if (_acc == 0xFF)
                    {
                        s.WriteByte(0);
                    }
                    _acc = 0;
                    _n = 0;
                }

                public void Flush()
                {
                    while (_n != 0)
                    {
                        Put(1, 1);
                    }
                }
            }

            private static void Codes(byte[] bits, byte[] vals, int[] code, int[] len)
            {
                int c = 0, k = 0;
                for (int l = 1; l <= 16; l++)
                {
                    for (int i = 0; i < bits[l - 1]; i++)
                    {
                        code[vals[k]] = c++;
                        len[vals[k]] = l;
                        k++;
                    }
                    c <<= 1;
                }
            }

            private static int Size(int v)
            {
                v = Math.Abs(v);
                int n = 0;
                while (v > 0)
                {
                    n++;
                    v >>= 1;
                }
                return n;
            }

            public static byte[] Encode(byte[] src, int w, int h, int stride, int quality)
            {
                quality = Math.Max(1, Math.Min(100, quality));
                int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
                var zig = new int[64];
                int zi = 0;
                for (int d = 0; d < 15; d++)
                {
                    for (int i = 0; i <= d; i++)
                    {
                        int r = d % 2 == 0 ? d - i : i;
                        int c = d - r;
                        if (r < 8 && c < 8)
                        {
                            zig[zi++] = r * 8 + c;
                        }
                    }
                }
                var q = new int[64];
                for (int i = 0; i < 64; i++)
                {
                    q[i] = Math.Max(1, Math.Min(255, (BaseQ[i] * scale + 50) / 100));
                }
                var dcCode = new int[256]; var dcLen = new int[256]; var acCode = new int[256]; var acLen = new int[256];
                Codes(DcBits, DcVals, dcCode, dcLen);
                Codes(AcBits, AcVals, acCode, acLen);
                var cos = new double[8, 8];
                for (int x = 0; x < 8; x++)
                {
                    for (int u = 0; u < 8; u++)
                    {
                        cos[x, u] = Math.Cos((2 * x + 1) * u * Math.PI / 16) * (u == 0 ? Math.Sqrt(0.5) : 1.0);
                    }
                }
                var outS = new MemoryStream();
                void Marker(int m, byte[] body)
                {
                    outS.WriteByte(0xFF);
                    outS.WriteByte((byte)m);
                    outS.WriteByte((byte)((body.Length + 2) >> 8));
                    outS.WriteByte((byte)(body.Length + 2));
                    outS.Write(body, 0, body.Length);
                }
                outS.WriteByte(0xFF);
                outS.WriteByte(0xD8);
                var dqt = new byte[65];
                for (int i = 0; i < 64; i++)
                {
                    dqt[1 + i] = (byte)q[zig[i]];
                }
                Marker(0xDB, dqt);
                Marker(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
                var dht = new List<byte> { 0x00 };
                dht.AddRange(DcBits); dht.AddRange(DcVals);
                dht.Add(0x10);
                dht.AddRange(AcBits); dht.AddRange(AcVals);
                Marker(0xC4, dht.ToArray());
                Marker(0xDA, new byte[] { 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });
                var bits = new Bits();
                var prevDc = new int[3];
                var blk = new double[3][];
                for (int c = 0; c < 3; c++)
                {
                    blk[c] = new double[64];
                }
                var coef = new int[64];
                for (int by = 0; by < h; by += 8)
                {
                    for (int bx = 0; bx < w; bx += 8)
                    {
                        for (int y = 0; y < 8; y++)
                        {
                            int sy = Math.Min(by + y, h - 1);
                            int row = (h - 1 - sy) * stride;
                            for (int x = 0; x < 8; x++)
                            {
                                int o = row + Math.Min(bx + x, w - 1) * 4;
                                double r = o + 2 < src.Length ? src[o] : 0, g = o + 2 < src.Length ? src[o + 1] : 0, b = o + 2 < src.Length ? src[o + 2] : 0;
                                blk[0][y * 8 + x] = 0.299 * r + 0.587 * g + 0.114 * b - 128;
                                blk[1][y * 8 + x] = -0.168736 * r - 0.331264 * g + 0.5 * b;
                                blk[2][y * 8 + x] = 0.5 * r - 0.418688 * g - 0.081312 * b;
                            }
                        }
                        for (int c = 0; c < 3; c++)
                        {
                            for (int v = 0; v < 8; v++)
                            {
                                for (int u = 0; u < 8; u++)
                                {
                                    double sum = 0;
                                    for (int y = 0; y < 8; y++)
                                    {
                                        for (int x = 0; x < 8; x++)
                                        {
                                            sum += blk[c][y * 8 + x] * cos[x, u] * cos[y, v];
                                        }
                                    }
                                    coef[v * 8 + u] = (int)Math.Round(sum / 4 / q[v * 8 + u]);
                                }
                            }
                            int diff = coef[0] - prevDc[c];
                            prevDc[c] = coef[0];
                            int sz = Size(diff);
                            bits.Put(dcCode[sz], dcLen[sz]);
                            if (sz > 0)
                            {
                                bits.Put(diff < 0 ? diff + (1 << sz) - 1 : diff, sz);
                            }
                            int run = 0;
                            for (int k = 1; k < 64; k++)
                            {
                                int a = Math.Max(-1023, Math.Min(1023, coef[zig[k]]));
                                if (a == 0)
                                {
                                    run++;
                                    continue;
                                }
                                while (run > 15)
                                {
                                    bits.Put(acCode[0xF0], acLen[0xF0]);
                                    run -= 16;
                                }
                                int asz = Size(a);
                                int sym = (run << 4) | asz;
                                bits.Put(acCode[sym], acLen[sym]);
                                bits.Put(a < 0 ? a + (1 << asz) - 1 : a, asz);
                                run = 0;
                            }
                            if (run > 0)
                            {
                                bits.Put(acCode[0x00], acLen[0x00]);
                            }
                        }
                    }
                }
                bits.Flush();
                var data = bits.s.ToArray();
                outS.Write(data, 0, data.Length);
                outS.WriteByte(0xFF);
                outS.WriteByte(0xD9);
                return outS.ToArray();
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Unknown = -1,
        None = 0,
        Any = 1,
        Tex2D = 2,
        Tex3D = 3,
        Cube = 4,
        Tex2DArray = 5,
        CubeArray = 6
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format)
        {
            return format == GraphicsFormat.R8G8B8A8_SRGB;
        }
    }
}
