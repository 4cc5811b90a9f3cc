// Stand-in for the Unity engine's render data: meshes (vertex streams and indices kept in the engine's byte
// layout), textures (pixels kept as their format's bytes, mip chain included), render textures (a Color buffer
// per slice that nothing draws into; only copies fill it), materials, shaders (found by name, their properties
// declared as materials set them), property blocks, asset bundles (the embedded ones are blank: they hold no
// asset) and gradients; with UnityEngine.Rendering's and UnityEngine.Experimental.Rendering's data types and
// the GPU readback (done at once). Nothing here renders.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13,
        BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC6H = 24, BC7 = 25,
        BC4 = 26, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4 = 34, EAC_R = 41, ETC2_RGB = 45, ETC2_RGBA8 = 47,
        RG16 = 62, R8 = 63, ETC_RGB4Crunched = 64, ETC2_RGBA8Crunched = 65,
    }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8,
        DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17,
        RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28,
    }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    /// <summary>Base of every texture. Texture2D, Cubemap and Texture2DArray keep a CPU copy of their pixels in
    /// the bytes of their format (layer after layer, each with its mip chain); a RenderTexture keeps Colors.</summary>
    public class Texture : Object
    {
        internal int Width, Height, Layers = 1, Mips = 1;
        internal TextureFormat Format = TextureFormat.RGBA32;
        internal bool Linear, Readable = true;
        byte[] _data = [];
        Texture _dataOwner;

        public virtual int width { get => Width; set => throw new UnityException("Failed setting the texture's width: only render textures can be resized."); }
        public virtual int height { get => Height; set => throw new UnityException("Failed setting the texture's height: only render textures can be resized."); }
        public virtual TextureDimension dimension { get => TextureDimension.Tex2D; set => throw new NotSupportedException("The texture's dimension is fixed."); }
        public virtual GraphicsFormat graphicsFormat => Formats.GraphicsOf(Format, Linear);
        public virtual int mipmapCount => Mips;
        public virtual bool isReadable => Readable;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = wrapModeW = value; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public uint updateCount { get; private set; }
        public void IncrementUpdateCount() => updateCount++;

        internal void InitData(int w, int h, int layers, TextureFormat format, int mipCount, bool linear)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            (Width, Height, Layers, Format, Linear) = (w, h, layers, format, linear);
            Mips = mipCount < 0 ? Formats.FullChain(w, h) : Math.Max(1, mipCount);
            _data = new byte[LayerBytes * layers];
            _dataOwner = this;
        }

        internal int MipWidth(int mip) => Math.Max(1, Width >> mip);
        internal int MipHeight(int mip) => Math.Max(1, Height >> mip);
        int LayerBytes { get { int n = 0; for (int m = 0; m < Mips; m++) n += Formats.Bytes(Format, MipWidth(m), MipHeight(m)); return n; } }
        int Offset(int layer, int mip) { int n = LayerBytes * layer; for (int m = 0; m < mip; m++) n += Formats.Bytes(Format, MipWidth(m), MipHeight(m)); return n; }

        internal byte[] Data => _data;
        internal virtual int Slices => Layers;
        /// <summary>The data, copied first if an Instantiate shares it with the original.</summary>
        internal byte[] OwnData()
        {
            if (!ReferenceEquals(_dataOwner, this)) { _data = (byte[])_data.Clone(); _dataOwner = this; }
            return _data;
        }
        internal Span<byte> Level(int layer, int mip, bool write) =>
            (write ? OwnData() : _data).AsSpan(Offset(layer, mip), Formats.Bytes(Format, MipWidth(mip), MipHeight(mip)));
        internal void CheckReadable()
        {
            if (!Readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        /// <summary>The Colors of one layer's mip (for a render texture, its slice, scaled to the mip's size).</summary>
        internal virtual Color[] ReadColors(int layer, int mip) => Formats.Decode(Level(layer, mip, false), Format, MipWidth(mip), MipHeight(mip));
        internal virtual void WriteColors(int layer, int mip, Color[] pixels) => Formats.Encode(pixels, Level(layer, mip, true), Format, MipWidth(mip), MipHeight(mip));

        /// <summary>Apply: the mips made again from the first, then (if asked) the CPU copy no longer readable.</summary>
        internal void ApplyData(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (updateMipmaps) RebuildMips();
            IncrementUpdateCount();
            if (makeNoLongerReadable) Readable = false;
        }

        internal void RebuildMips()
        {
            if (Formats.BlockBytes(Format) > 0) return;
            for (int layer = 0; layer < Layers; layer++)
                for (int m = 1; m < Mips; m++)
                    WriteColors(layer, m, Formats.Resample(ReadColors(layer, m - 1), MipWidth(m - 1), MipHeight(m - 1), MipWidth(m), MipHeight(m)));
        }

        /// <summary>What Graphics.Blit does to the pixels: the source's first slice, scaled bilinearly, into the
        /// destination's first slice (mip 0).</summary>
        internal static void Blit(Texture source, Texture destination)
        {
            // A null destination makes this return without drawing anything. In Unity,
            // Graphics.Blit with a null destination draws into the screen back buffer instead, so
            // code that blits to the screen sees no effect here.
            if (source == null || destination == null) return;
            Color[] pixels = Formats.Resample(source.ReadColors(0, 0), source.width, source.height, destination.width, destination.height);
            destination.WriteColors(0, 0, pixels);
            destination.updateCount++;
        }

        /// <summary>What Graphics.CopyTexture does: every layer (and every mip both have) copied as it is,
        /// byte for byte when both keep the same format.</summary>
        internal static void Copy(Texture source, Texture destination)
        {
            if (source == null || destination == null) return;
            if (source.width != destination.width || source.height != destination.height)
                throw new ArgumentException("Graphics.CopyTexture called with different texture sizes.");
            int layers = Math.Min(source.Slices, destination.Slices);
            // Any two formats are accepted. When the formats differ, or either side is a render
            // texture, each mip is decoded to Color and re-encoded in the destination's format.
            // Unity's Graphics.CopyTexture does no conversion and needs compatible formats, so a
            // copy between, say, RGBA32 and RFloat works here but fails in Unity.
            bool raw = source is not RenderTexture && destination is not RenderTexture && source.Format == destination.Format;
            for (int layer = 0; layer < layers; layer++)
                for (int mip = 0; mip < Math.Min(source.Mips, destination.Mips); mip++)
                    if (raw) source.Level(layer, mip, false).CopyTo(destination.Level(layer, mip, true));
                    else destination.WriteColors(layer, mip, source.ReadColors(layer, mip));
            destination.updateCount++;
        }

        internal static Color[] Cast(Color32[] colors) => Array.ConvertAll(colors, c => (Color)c);
    }

    public class Texture2D : Texture
    {
        static Texture2D s_black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) => InitData(width, height, 1, textureFormat, mipCount, linear);

        public static Texture2D blackTexture => s_black ??= Filled(Color.clear, "UnityBlack");
        static Texture2D Filled(Color color, string name)
        {
            Texture2D t = new(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels(Enumerable.Repeat(color, 16).ToArray());
            t.Apply(false, true);
            return t;
        }

        public TextureFormat format => Format;

        public void SetPixel(int x, int y, Color color, int mipLevel = 0)
        {
            CheckReadable();
            int w = MipWidth(mipLevel);
            if (x < 0 || y < 0 || x >= w || y >= MipHeight(mipLevel)) return;
            Color[] pixels = ReadColors(0, mipLevel);
            pixels[y * w + x] = color;
            WriteColors(0, mipLevel, pixels);
        }
        public Color[] GetPixels(int miplevel = 0) { CheckReadable(); return ReadColors(0, miplevel); }
        public Color32[] GetPixels32(int miplevel = 0) => Array.ConvertAll(GetPixels(miplevel), c => (Color32)c);
        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            CheckReadable();
            if (colors.Length != MipWidth(miplevel) * MipHeight(miplevel)) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            WriteColors(0, miplevel, colors);
        }
        public void SetPixels32(Color32[] colors, int miplevel = 0) => SetPixels(Cast(colors), miplevel);
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            Span<byte> level = Level(0, mipLevel, true);
            if (bytes.Length < level.Length) throw new ArgumentException("SetPixelData: not enough data for the mip level.");
            bytes[..level.Length].CopyTo(level);
        }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);
        public byte[] GetRawTextureData() { CheckReadable(); return (byte[])Data.Clone(); }
        /// <summary>A view of the texture's bytes: writes through it change the texture.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct { CheckReadable(); byte[] data = OwnData(); return new NativeArray<T>(data, 0, data.Length / Unsafe.SizeOf<T>()); }
        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            byte[] own = OwnData();
            if (data.Length < own.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Array.Copy(data, own, own.Length);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => ApplyData(updateMipmaps, makeNoLongerReadable);

        /// <summary>Block-compresses the texture to DXT1 (opaque formats) or DXT5.</summary>
        public void Compress(bool highQuality)
        {
            CheckReadable();
            if (Formats.BlockBytes(Format) > 0) return;
            Color[][] levels = Enumerable.Range(0, Mips).Select(m => ReadColors(0, m)).ToArray();
            bool alpha = Format is TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.RGBAHalf or TextureFormat.RGBAFloat or TextureFormat.Alpha8 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444;
            InitData(Width, Height, 1, alpha ? TextureFormat.DXT5 : TextureFormat.DXT1, Mips, Linear);
            for (int m = 0; m < Mips; m++) WriteColors(0, m, levels[m]);
        }

        /// <summary>Copies a rectangle of the active render texture into the texture's pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture active = RenderTexture.active;
            // With no active render texture this returns and leaves the pixels untouched. Unity
            // instead reads from the screen back buffer when RenderTexture.active is null.
            if (active == null) return;
            Color[] from = active.ReadColors(RenderTexture.ActiveSlice, 0), to = ReadColors(0, 0);
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= active.width || fy >= active.height || tx < 0 || ty < 0 || tx >= Width || ty >= Height) continue;
                    to[ty * Width + tx] = from[fy * active.width + fx];
                }
            WriteColors(0, 0, to);
            if (recalculateMipMaps) RebuildMips();
        }

        public byte[] EncodeToPNG() { CheckReadable(); return Formats.Png(GetPixels32(), Width, Height); }
    }

    public sealed class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain) => InitData(width, width, 6, textureFormat, mipChain ? -1 : 1, false);
        public override TextureDimension dimension => TextureDimension.Cube;
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0) { CheckReadable(); WriteColors((int)face, miplevel, colors); }
        public void SetPixelData<T>(T[] data, int mipLevel, CubemapFace face, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            Span<byte> level = Level((int)face, mipLevel, true);
            MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex))[..level.Length].CopyTo(level);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => ApplyData(updateMipmaps, makeNoLongerReadable);
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) => InitData(width, height, depth, textureFormat, mipChain ? -1 : 1, false);
        public override TextureDimension dimension => TextureDimension.Tex2DArray;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => ApplyData(updateMipmaps, makeNoLongerReadable);
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this(width, height, Formats.GraphicsOf(colorFormat, RenderTextureReadWrite.Default), GraphicsFormat.None)
        {
            this.depthBufferBits = depthBufferBits;
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat)
        {
            this = default;
            (this.width, this.height, graphicsFormat, this.depthStencilFormat) = (width, height, colorFormat, depthStencilFormat);
            (msaaSamples, volumeDepth, dimension, autoGenerateMips) = (1, 1, TextureDimension.Tex2D, true);
        }
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public int depthBufferBits
        {
            get => depthStencilFormat switch { GraphicsFormat.None => 0, GraphicsFormat.D16_UNorm => 16, GraphicsFormat.D32_SFloat => 32, _ => 24 };
            set => depthStencilFormat = value switch { <= 0 => GraphicsFormat.None, <= 16 => GraphicsFormat.D16_UNorm, <= 24 => GraphicsFormat.D24_UNorm_S8_UInt, _ => GraphicsFormat.D32_SFloat_S8_UInt };
        }
        public RenderTextureFormat colorFormat
        {
            get => graphicsFormat == GraphicsFormat.None ? (depthStencilFormat == GraphicsFormat.None ? RenderTextureFormat.ARGB32 : RenderTextureFormat.Depth) : Formats.RenderOf(graphicsFormat);
            set => graphicsFormat = Formats.GraphicsOf(value, sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        }
        public bool sRGB
        {
            get => GraphicsFormatUtility.IsSRGBFormat(graphicsFormat);
            set => graphicsFormat = Formats.GraphicsOf(colorFormat, value ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        }
        public TextureDimension dimension { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool useDynamicScale { get; set; }
    }

    /// <summary>A render target. Its pixels (a Color buffer per slice, made on first use) are filled only by
    /// copies (Graphics.Blit, Graphics.CopyTexture); a camera rendering into it draws nothing.</summary>
    public class RenderTexture : Texture
    {
        RenderTextureDescriptor _descriptor;
        Color[][] _slices;
        bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, Formats.GraphicsOf(format, readWrite), GraphicsFormat.None) { depthBufferBits = depth }) { }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            _descriptor = desc;
            Readable = false;
        }

        /// <summary>The render target set as active; ActiveSlice is its face or layer (Graphics.SetRenderTarget).</summary>
        public static RenderTexture active { get => s_active; set { s_active = value; ActiveSlice = 0; } }
        static RenderTexture s_active;
        internal static int ActiveSlice;

        public override int width { get => _descriptor.width; set => Resize(() => _descriptor.width = value); }
        public override int height { get => _descriptor.height; set => Resize(() => _descriptor.height = value); }
        public int volumeDepth { get => _descriptor.volumeDepth; set => Resize(() => _descriptor.volumeDepth = value); }
        public override TextureDimension dimension { get => _descriptor.dimension; set => Resize(() => _descriptor.dimension = value); }
        public RenderTextureFormat format { get => _descriptor.colorFormat; set => _descriptor.colorFormat = value; }
        public override GraphicsFormat graphicsFormat => _descriptor.graphicsFormat;
        public bool useMipMap { get => _descriptor.useMipMap; set => _descriptor.useMipMap = value; }
        public bool autoGenerateMips { get => _descriptor.autoGenerateMips; set => _descriptor.autoGenerateMips = value; }
        public RenderTextureDescriptor descriptor { get => _descriptor; set => Resize(() => _descriptor = value); }
        public override int mipmapCount => useMipMap ? (_descriptor.mipCount > 0 ? _descriptor.mipCount : Formats.FullChain(width, height)) : 1;
        internal override int Slices => dimension == TextureDimension.Cube ? 6 : Math.Max(1, volumeDepth);

        /// <summary>
        /// Nothing is allocated: Create only sets a flag and returns true every time, and Slice
        /// sets the same flag on any pixel access. Unity's Create returns false when the texture
        /// cannot be made.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() { _created = false; _slices = null; }
        /// <summary>
        /// The body is empty here, while Unity's GenerateMips fills the lower mips from mip 0 on
        /// the GPU. No mip above 0 is stored here: ReadColors makes one on demand by scaling down
        /// the slice, so a read gives much the same as after generation whether or not this is
        /// called.
        /// </summary>
        public void GenerateMips() { }
        /// <summary>
        /// Any change of size, depth, dimension or descriptor goes through here and drops the pixel
        /// buffers, at any time. Afterwards every slice reads as all-zero Colors. Unity logs an
        /// error when the size of a render texture that is already created is changed.
        /// </summary>
        void Resize(Action change) { change(); _slices = null; }
        internal override void OnDestroyed() { Release(); if (s_active == (object)this) s_active = null; base.OnDestroyed(); }

        Color[] Slice(int slice)
        {
            _created = true;
            _slices ??= new Color[Slices][];
            return _slices[slice] ??= new Color[width * height];
        }
        internal override Color[] ReadColors(int layer, int mip)
        {
            Color[] pixels = (Color[])Slice(layer).Clone();
            return mip == 0 ? pixels : Formats.Resample(pixels, width, height, Math.Max(1, width >> mip), Math.Max(1, height >> mip));
        }
        internal override void WriteColors(int layer, int mip, Color[] pixels)
        {
            // Writes to mips above 0 are dropped. A CopyTexture into a render texture therefore
            // fills only mip 0, and reading mip 1 later gives mip 0 scaled down, unlike Unity,
            // where each mip keeps what was copied into it.
            if (mip == 0) Array.Copy(pixels, Slice(layer), width * height);
        }

        /// <summary>
        /// Each call makes a new render texture, and ReleaseTemporary destroys it at once. Unity
        /// keeps a pool, so its GetTemporary can hand back a texture released earlier with that
        /// texture's old contents. Here a temporary always starts with zeroed pixels, and the name
        /// is always "TempBuffer".
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new(desc) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) DestroyImmediate(temp); }
    }

    /// <summary>Shader property values of a material, a property block or the globals, by property id. Colours
    /// and vectors share a slot (as the engine keeps them); a texture's scale and offset is the vector "name_ST".</summary>
    internal sealed class PropertyValues
    {
        internal Dictionary<int, object> Values = new();

        internal T Get<T>(int id, T fallback) => Values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        internal float GetFloat(int id) => Values.TryGetValue(id, out object v) ? v switch { float f => f, int i => i, _ => 0f } : 0f;
        internal int GetInteger(int id) => Values.TryGetValue(id, out object v) ? v switch { float f => (int)f, int i => i, _ => 0 } : 0;
        internal bool Has<T>(int id) => Values.TryGetValue(id, out object v) && v is T;
        internal static int ST(int id) => Shader.PropertyToID(Shader.IDToName(id) + "_ST");
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new();
        static readonly List<string> s_names = new();
        static readonly PropertyValues s_globals = new();
        internal readonly List<(string Name, ShaderPropertyType Type)> Properties = new();

        Shader(string name) { this.name = name; hideFlags = HideFlags.DontUnloadUnusedAsset; }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) { s_ids[name] = id = s_names.Count + 1; s_names.Add(name); }
                return id;
            }
        }
        internal static string IDToName(int id) { lock (s_ids) return id > 0 && id <= s_names.Count ? s_names[id - 1] : ""; }

        /// <summary>The loaded shader of that name; every shader the game uses counts as loaded, so one is
        /// made on the first look-up of a name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Live) if (Live.OfType<Shader>().FirstOrDefault(s => s.name == name && !s.Destroyed) is Shader found) return found;
            // For any non-empty name this never gives null: an unknown name gets a new shader with
            // no declared properties. Unity's Shader.Find returns null when no shader of that name
            // is loaded, so a null branch after Find is never taken here.
            return new Shader(name);
        }

        public bool isSupported => true;
        /// <summary>
        /// These are fixed for every shader here: render queue 2000, one pass and always supported.
        /// FindPassTagValue below always gives ShaderTagId.none. Unity takes all of them from the
        /// shader's source.
        /// </summary>
        public int renderQueue => 2000;
        public int passCount => 1;
        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int propertyIndex) => Properties[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => Properties[propertyIndex].Type;
        public int FindPropertyIndex(string propertyName) => Properties.FindIndex(p => p.Name == propertyName);
        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName) => ShaderTagId.none;
        internal bool Declares(int id) => FindPropertyIndex(IDToName(id)) >= 0;
        internal void Declare(int id, ShaderPropertyType type) { if (!Declares(id)) Properties.Add((IDToName(id), type)); }

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) { lock (s_globals) s_globals.Values[nameID] = value; }
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) { lock (s_globals) s_globals.Values[nameID] = value; }
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) { lock (s_globals) s_globals.Values[nameID] = value; }
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) { lock (s_globals) return s_globals.GetFloat(nameID); }
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) { lock (s_globals) return s_globals.Get(nameID, Vector4.zero); }
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) { lock (s_globals) return s_globals.Get<Texture>(nameID, null); }
    }

    public class Material : Object
    {
        PropertyValues _properties = new();
        List<string> _keywords = new();
        Dictionary<string, string> _tags = new();
        Material _owner;
        int _renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; _owner = this; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
            _owner = this;
        }

        /// <summary>The material's own containers, copied first if an Instantiate shares them with the original.</summary>
        PropertyValues Own()
        {
            if (!ReferenceEquals(_owner, this)) { _properties = new() { Values = new(_properties.Values) }; _keywords = new(_keywords); _tags = new(_tags); _owner = this; }
            return _properties;
        }
        void Set(int id, object value, ShaderPropertyType? type)
        {
            Own().Values[id] = value;
            if (type is ShaderPropertyType declared) shader?.Declare(id, declared);
        }

        public Shader shader { get; set; }
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000; set => _renderQueue = value; }
        public int passCount => shader != null ? shader.passCount : 0;
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get => _keywords.ToArray(); set { Own(); _keywords = new(value ?? []); } }
        public void EnableKeyword(string keyword) { Own(); if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { Own(); _keywords.Remove(keyword); }
        public void SetOverrideTag(string tag, string val) { Own(); _tags[tag] = val; }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            _properties = new() { Values = new(mat._properties.Values) };
            _keywords = new(mat._keywords);
            _tags = new(mat._tags);
            _renderQueue = mat._renderQueue;
            enableInstancing = mat.enableInstancing;
            _owner = this;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// A property counts as present when the shader declares it or the material holds a value
        /// for it. Unity's HasProperty asks only the shader. Set also declares each Float, Int,
        /// Color, Vector or Texture it stores, so setting any such name makes HasProperty true
        /// here, even where the real shader lacks it.
        /// </summary>
        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID) || _properties.Values.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value, ShaderPropertyType.Float);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => Set(nameID, value, ShaderPropertyType.Int);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, (Vector4)value, ShaderPropertyType.Color);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value, ShaderPropertyType.Vector);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value, ShaderPropertyType.Texture);
        public void SetFloatArray(string name, float[] values) => SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(int nameID, float[] values) => Set(nameID, (float[])values.Clone(), null);
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = ScaleOffset(name); Set(PropertyValues.ST(Shader.PropertyToID(name)), new Vector4(value.x, value.y, st.z, st.w), null); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = ScaleOffset(name); Set(PropertyValues.ST(Shader.PropertyToID(name)), new Vector4(st.x, st.y, value.x, value.y), null); }

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _properties.GetFloat(nameID);
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => _properties.GetInteger(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _properties.Get(nameID, Vector4.zero);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _properties.Get(nameID, Vector4.zero);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _properties.Get<Texture>(nameID, null);
        public float[] GetFloatArray(string name) => GetFloatArray(Shader.PropertyToID(name));
        public float[] GetFloatArray(int nameID) => (float[])_properties.Get<float[]>(nameID, null)?.Clone();
        public Vector2 GetTextureScale(string name) { Vector4 st = ScaleOffset(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ScaleOffset(name); return new Vector2(st.z, st.w); }
        Vector4 ScaleOffset(string name) => _properties.Get(PropertyValues.ST(Shader.PropertyToID(name)), new Vector4(1f, 1f, 0f, 0f));

        /// <summary>The texture properties the shader declares, then any other texture set on the material.</summary>
        public string[] GetTexturePropertyNames()
        {
            List<string> names = shader == null ? new() : shader.Properties.Where(p => p.Type == ShaderPropertyType.Texture).Select(p => p.Name).ToList();
            foreach (KeyValuePair<int, object> value in _properties.Values)
                if (value.Value is Texture && !names.Contains(Shader.IDToName(value.Key))) names.Add(Shader.IDToName(value.Key));
            return names.ToArray();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyValues Properties = new();

        public bool isEmpty => Properties.Values.Count == 0;
        public void Clear() => Properties.Values.Clear();
        /// <summary>For Renderer.SetPropertyBlock/GetPropertyBlock: this block made a copy of another.</summary>
        internal void CopyFrom(MaterialPropertyBlock source) => Properties.Values = source == null ? new() : new(source.Properties.Values);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => Properties.Values.ContainsKey(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => Properties.Has<Vector4>(nameID);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => Properties.Has<Texture>(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.Values[nameID] = value;
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => Properties.Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.Values[nameID] = (Vector4)value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Properties.Values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Properties.Values[nameID] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public int GetInteger(string name) => Properties.GetInteger(Shader.PropertyToID(name));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Properties.Get(nameID, Vector4.zero);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Properties.Get(nameID, Vector4.zero);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Properties.Get<Texture>(nameID, null);
    }

    /// <summary>A loaded asset bundle. The bundles the plug-ins embed are blank placeholders: they load as
    /// a bundle that holds no asset.</summary>
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new();
        AssetBundle() { }
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            // Any non-null bytes, including bytes that are no bundle at all, load as a bundle, and
            // the same bytes can be loaded again and again. Unity returns null for data that is
            // not a bundle and refuses a second load of a bundle that is still loaded.
            if (binary == null) throw new ArgumentNullException(nameof(binary));
            AssetBundle bundle = new();
            lock (s_loaded) s_loaded.Add(bundle);
            return bundle;
        }
        public T[] LoadAllAssets<T>() where T : Object => [];
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] _colors = [new(Color.white, 0f), new(Color.white, 1f)];
        GradientAlphaKey[] _alphas = [new(1f, 0f), new(1f, 1f)];

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colors.Clone(); set => _colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphas.Clone(); set => _alphas = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            Color c = Sample(_colors, k => k.time, k => (Vector4)k.color, time);
            c.a = Sample(_alphas, k => k.time, k => new Vector4(k.alpha, 0f, 0f, 0f), time).x;
            return c;
        }

        Vector4 Sample<T>(T[] keys, Func<T, float> at, Func<T, Vector4> value, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            int next = Array.FindIndex(keys, k => at(k) >= time);
            if (next <= 0) return value(keys[next < 0 ? keys.Length - 1 : 0]);
            if (mode == GradientMode.Fixed) return value(keys[next]);
            float from = at(keys[next - 1]), to = at(keys[next]);
            float t = to > from ? (time - from) / (to - from) : 1f;
            // PerceptualBlend falls through to this straight blend of the values, the same as
            // Blend. For example, halfway between white at time 0 and black at time 1 this gives
            // (0.5, 0.5, 0.5). Unity blends PerceptualBlend keys in a perceptual colour space, so
            // its colours between keys differ.
            return value(keys[next - 1]) + (value(keys[next]) - value(keys[next - 1])) * t;
        }
    }

    /// <summary>A mesh: vertex streams laid out as the engine lays them out (attributes in VertexAttribute order
    /// within a stream, packed), an index buffer and its submeshes. The per-channel members read and write the
    /// same bytes.</summary>
    public sealed class Mesh : Object
    {
        VertexAttributeDescriptor[] _layout = [];
        byte[][] _streams = [];
        int[] _indices = [];
        SubMeshDescriptor[] _subMeshes = [new SubMeshDescriptor()];

        public Bounds bounds { get; set; }
        public int vertexCount { get; private set; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// This is always true here. A Unity mesh imported without read/write access reports false
        /// and refuses script reads of its vertex data.
        /// </summary>
        public bool isReadable => true;
        public int vertexBufferCount => _streams.Length;

        // Vertex layout.
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])_layout.Clone();
        public bool HasVertexAttribute(VertexAttribute attr) => Find(attr) >= 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Find(attr) is int i and >= 0 ? _layout[i].format : VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Find(attr) is int i and >= 0 ? _layout[i].dimension : 0;
        public int GetVertexAttributeStream(VertexAttribute attr) => Find(attr) is int i and >= 0 ? _layout[i].stream : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int i = Find(attr);
            if (i < 0) return -1;
            int offset = 0;
            for (int j = 0; j < i; j++) if (_layout[j].stream == _layout[i].stream) offset += Size(_layout[j]);
            return offset;
        }
        public int GetVertexBufferStride(int stream) => _layout.Where(a => a.stream == stream).Sum(Size);
        int Find(VertexAttribute attr) => Array.FindIndex(_layout, a => a.attribute == attr);
        static int Size(VertexAttributeDescriptor a) => a.dimension * (a.format switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
            _ => 1,
        });

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            foreach (VertexAttributeDescriptor a in attributes)
                if (a.dimension is < 1 or > 4 || a.stream is < 0 or > 3 || attributes.Count(b => b.attribute == a.attribute) > 1)
                    throw new ArgumentException("Invalid vertex attribute layout: " + a);
            Relayout(vertexCount, attributes);
        }

        /// <summary>Moves to a new layout and vertex count, keeping the values of the attributes both layouts have.</summary>
        void Relayout(int count, IEnumerable<VertexAttributeDescriptor> attributes)
        {
            (VertexAttributeDescriptor, Vector4[])[] kept = attributes.Where(a => HasVertexAttribute(a.attribute)).Select(a => (a, Read(a.attribute))).ToArray();
            _layout = attributes.OrderBy(a => a.attribute).ToArray();
            vertexCount = count;
            _streams = new byte[_layout.Length == 0 ? 0 : _layout.Max(a => a.stream) + 1][];
            for (int s = 0; s < _streams.Length; s++) _streams[s] = new byte[count * GetVertexBufferStride(s)];
            foreach ((VertexAttributeDescriptor a, Vector4[] values) in kept) Write(a.attribute, values);
        }

        Vector4[] Read(VertexAttribute attr)
        {
            int i = Find(attr);
            if (i < 0) return [];
            VertexAttributeDescriptor a = _layout[i];
            byte[] data = _streams[a.stream];
            int stride = GetVertexBufferStride(a.stream), offset = GetVertexAttributeOffset(attr), width = Size(a) / a.dimension;
            Vector4[] values = new Vector4[vertexCount];
            for (int v = 0; v < vertexCount; v++)
                for (int c = 0; c < a.dimension; c++) values[v][c] = Formats.ReadComponent(data, v * stride + offset + c * width, a.format);
            return values;
        }

        void Write(VertexAttribute attr, Vector4[] values)
        {
            VertexAttributeDescriptor a = _layout[Find(attr)];
            _streams = (byte[][])_streams.Clone();
            byte[] data = _streams[a.stream] = (byte[])_streams[a.stream].Clone();
            int stride = GetVertexBufferStride(a.stream), offset = GetVertexAttributeOffset(attr), width = Size(a) / a.dimension;
            for (int v = 0; v < Math.Min(vertexCount, values.Length); v++)
                for (int c = 0; c < a.dimension; c++) Formats.WriteComponent(data, v * stride + offset + c * width, a.format, values[v][c]);
        }

        /// <summary>Sets one channel the way the per-channel members do: an empty array removes it; otherwise the
        /// channel is added to stream 0 in the given format if the mesh lacks it.</summary>
        void SetChannel(VertexAttribute attr, VertexAttributeFormat format, int dimension, Vector4[] values)
        {
            if (attr != VertexAttribute.Position && values.Length != 0 && values.Length != vertexCount)
            {
                Debug.LogError($"Mesh.{attr} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            int i = Find(attr);
            if (values.Length == 0) { if (i >= 0) Relayout(vertexCount, _layout.Where(a => a.attribute != attr)); return; }
            VertexAttributeDescriptor wanted = new(attr, format, dimension, 0);
            if (i < 0 || !_layout[i].Equals(wanted) || values.Length != vertexCount)
                Relayout(values.Length, _layout.Where(a => a.attribute != attr).Append(wanted));
            Write(attr, values);
        }

        static Vector4[] Of(Vector3[] v) => Array.ConvertAll(v ?? [], x => (Vector4)x);
        static Vector4[] Of(Vector2[] v) => Array.ConvertAll(v ?? [], x => new Vector4(x.x, x.y, 0f, 0f));

        public Vector3[] vertices { get => Array.ConvertAll(Read(VertexAttribute.Position), v => (Vector3)v); set => SetChannel(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, Of(value)); }
        public Vector3[] normals { get => Array.ConvertAll(Read(VertexAttribute.Normal), v => (Vector3)v); set => SetChannel(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, Of(value)); }
        public Vector4[] tangents { get => Read(VertexAttribute.Tangent); set => SetChannel(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, value ?? []); }
        public Color[] colors { get => Array.ConvertAll(Read(VertexAttribute.Color), v => (Color)v); set => SetChannel(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, Array.ConvertAll(value ?? [], c => (Vector4)c)); }
        public Color32[] colors32 { get => Array.ConvertAll(Read(VertexAttribute.Color), v => (Color32)(Color)v); set => SetChannel(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, Array.ConvertAll(value ?? [], c => (Vector4)(Color)c)); }
        public Vector2[] uv { get => Array.ConvertAll(Read(VertexAttribute.TexCoord0), v => new Vector2(v.x, v.y)); set => SetChannel(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, Of(value)); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => SetChannel(VertexAttribute.TexCoord0 + channel, VertexAttributeFormat.Float32, 4, uvs.ToArray());
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); uvs.AddRange(Read(VertexAttribute.TexCoord0 + channel)); }

        // Indices and submeshes.
        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[value];
                for (int i = 0; i < value; i++) subMeshes[i] = i < _subMeshes.Length ? _subMeshes[i] : new SubMeshDescriptor(_indices.Length, 0);
                _subMeshes = subMeshes;
            }
        }
        public SubMeshDescriptor GetSubMesh(int index) => _subMeshes[index];
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= _subMeshes.Length) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > _indices.Length)
                throw new ArgumentException("SubMesh indices out of range of the index buffer.");
            _subMeshes = (SubMeshDescriptor[])_subMeshes.Clone();
            _subMeshes[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) UpdateSubMesh(index, true);
        }
        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].topology;
        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].indexCount;
        public int[] GetIndices(int submesh, bool applyBaseVertex = true)
        {
            SubMeshDescriptor s = _subMeshes[submesh];
            int[] indices = _indices.AsSpan(s.indexStart, s.indexCount).ToArray();
            if (applyBaseVertex) for (int i = 0; i < indices.Length; i++) indices[i] += s.baseVertex;
            return indices;
        }
        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        public int[] triangles
        {
            get => Enumerable.Range(0, subMeshCount).Where(i => GetTopology(i) == MeshTopology.Triangles).SelectMany(i => GetIndices(i)).ToArray();
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        /// <summary>Replaces a submesh's indices; the submeshes stay packed one after another in the index buffer.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length) throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            if (indices.Any(i => i + baseVertex < 0 || i + baseVertex >= vertexCount)) throw new ArgumentException("Mesh indices are out of range of the vertices.");
            List<int> all = new();
            SubMeshDescriptor[] subMeshes = (SubMeshDescriptor[])_subMeshes.Clone();
            for (int i = 0; i < subMeshes.Length; i++)
            {
                int[] part = i == submesh ? indices : _indices.AsSpan(subMeshes[i].indexStart, subMeshes[i].indexCount).ToArray();
                if (i == submesh) subMeshes[i] = new SubMeshDescriptor(0, 0, topology) { baseVertex = baseVertex };
                subMeshes[i].indexStart = all.Count;
                subMeshes[i].indexCount = part.Length;
                all.AddRange(part);
            }
            (_indices, _subMeshes) = (all.ToArray(), subMeshes);
            UpdateSubMesh(submesh, calculateBounds);
            if (calculateBounds) RecalculateBounds();
        }

        void UpdateSubMesh(int index, bool bounds)
        {
            SubMeshDescriptor s = _subMeshes[index];
            int[] used = GetIndices(index);
            s.firstVertex = used.Length == 0 ? 0 : used.Min();
            s.vertexCount = used.Length == 0 ? 0 : used.Max() - s.firstVertex + 1;
            if (bounds) { Vector3[] positions = vertices; s.bounds = BoundsOf(used.Select(i => positions[i])); }
            _subMeshes = (SubMeshDescriptor[])_subMeshes.Clone();
            _subMeshes[index] = s;
        }
        static Bounds BoundsOf(IEnumerable<Vector3> points)
        {
            Bounds b = default;
            bool first = true;
            foreach (Vector3 p in points) { if (first) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p); first = false; }
            return b;
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            Array.Resize(ref _indices, indexCount);
            _indices = (int[])_indices.Clone();
        }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            byte[] buffer = IndexBytes();
            int size = Unsafe.SizeOf<T>();
            MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)).CopyTo(buffer.AsSpan(meshBufferStart * size));
            int width = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            _indices = new int[buffer.Length / width];
            for (int i = 0; i < _indices.Length; i++) _indices[i] = width == 2 ? BitConverter.ToUInt16(buffer, i * 2) : BitConverter.ToInt32(buffer, i * 4);
        }
        byte[] IndexBytes()
        {
            int width = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            byte[] buffer = new byte[_indices.Length * width];
            for (int i = 0; i < _indices.Length; i++)
                if (width == 2) BitConverter.TryWriteBytes(buffer.AsSpan(i * 2), (ushort)_indices[i]);
                else BitConverter.TryWriteBytes(buffer.AsSpan(i * 4), _indices[i]);
            return buffer;
        }
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (stream < 0 || stream >= _streams.Length) throw new ArgumentOutOfRangeException(nameof(stream));
            int size = Unsafe.SizeOf<T>();
            byte[] target = (byte[])_streams[stream].Clone();
            MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)).CopyTo(target.AsSpan(meshBufferStart * size));
            _streams = (byte[][])_streams.Clone();
            _streams[stream] = target;
        }

        /// <summary>The stream's bytes, as the engine's GPU copy of the vertex buffer.</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= _streams.Length) throw new IndexOutOfRangeException("Specified vertex buffer index is out of range.");
            // The buffer holds a copy of the stream taken at this call. Later changes to the mesh
            // do not show in it, and nothing written to it reaches the mesh. Unity's
            // GetVertexBuffer gives direct access to the mesh's own GPU vertex buffer.
            return vertexCount == 0 ? null : new GraphicsBuffer(GraphicsBuffer.Target.Vertex, vertexCount, GetVertexBufferStride(index)) { Bytes = (byte[])_streams[index].Clone() };
        }
        public GraphicsBuffer GetIndexBuffer() =>
            _indices.Length == 0 ? null : new GraphicsBuffer(GraphicsBuffer.Target.Index, _indices.Length, indexFormat == IndexFormat.UInt16 ? 2 : 4) { Bytes = IndexBytes() };

        public void RecalculateBounds(MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            Vector3[] positions = vertices;
            bounds = BoundsOf(positions);
            for (int i = 0; i < _subMeshes.Length; i++) UpdateSubMesh(i, true);
        }
        public void RecalculateNormals(MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            Vector3[] positions = vertices, sums = new Vector3[positions.Length];
            int[] tris = triangles;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 n = Vector3.Cross(positions[tris[t + 1]] - positions[tris[t]], positions[tris[t + 2]] - positions[tris[t]]);
                for (int k = 0; k < 3; k++) sums[tris[t + k]] += n;
            }
            normals = Array.ConvertAll(sums, n => n.normalized);
        }
        public void Clear(bool keepVertexLayout = true)
        {
            Relayout(0, keepVertexLayout ? _layout : Array.Empty<VertexAttributeDescriptor>());
            _indices = [];
            _subMeshes = [new SubMeshDescriptor()];
            bounds = default;
        }
    }

    /// <summary>Format conversions shared by the textures, the readback and the meshes.</summary>
    internal static class Formats
    {
        static readonly (TextureFormat Texture, GraphicsFormat Srgb, GraphicsFormat Linear)[] s_texture =
        [
            (TextureFormat.RGBA32, GraphicsFormat.R8G8B8A8_SRGB, GraphicsFormat.R8G8B8A8_UNorm), (TextureFormat.ARGB32, GraphicsFormat.R8G8B8A8_SRGB, GraphicsFormat.R8G8B8A8_UNorm),
            (TextureFormat.BGRA32, GraphicsFormat.B8G8R8A8_SRGB, GraphicsFormat.B8G8R8A8_UNorm), (TextureFormat.RGB24, GraphicsFormat.R8G8B8_SRGB, GraphicsFormat.R8G8B8_UNorm),
            (TextureFormat.R8, GraphicsFormat.R8_SRGB, GraphicsFormat.R8_UNorm), (TextureFormat.Alpha8, GraphicsFormat.R8_UNorm, GraphicsFormat.R8_UNorm),
            (TextureFormat.RG16, GraphicsFormat.R8G8_SRGB, GraphicsFormat.R8G8_UNorm), (TextureFormat.R16, GraphicsFormat.R16_UNorm, GraphicsFormat.R16_UNorm),
            (TextureFormat.RHalf, GraphicsFormat.R16_SFloat, GraphicsFormat.R16_SFloat), (TextureFormat.RGHalf, GraphicsFormat.R16G16_SFloat, GraphicsFormat.R16G16_SFloat),
            (TextureFormat.RGBAHalf, GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormat.R16G16B16A16_SFloat), (TextureFormat.RFloat, GraphicsFormat.R32_SFloat, GraphicsFormat.R32_SFloat),
            (TextureFormat.RGFloat, GraphicsFormat.R32G32_SFloat, GraphicsFormat.R32G32_SFloat), (TextureFormat.RGBAFloat, GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormat.R32G32B32A32_SFloat),
            (TextureFormat.DXT1, GraphicsFormat.RGBA_DXT1_SRGB, GraphicsFormat.RGBA_DXT1_UNorm), (TextureFormat.DXT5, GraphicsFormat.RGBA_DXT5_SRGB, GraphicsFormat.RGBA_DXT5_UNorm),
            (TextureFormat.DXT1Crunched, GraphicsFormat.RGBA_DXT1_SRGB, GraphicsFormat.RGBA_DXT1_UNorm), (TextureFormat.DXT5Crunched, GraphicsFormat.RGBA_DXT5_SRGB, GraphicsFormat.RGBA_DXT5_UNorm),
            (TextureFormat.BC4, GraphicsFormat.R_BC4_UNorm, GraphicsFormat.R_BC4_UNorm), (TextureFormat.BC5, GraphicsFormat.RG_BC5_UNorm, GraphicsFormat.RG_BC5_UNorm),
            (TextureFormat.BC6H, GraphicsFormat.RGB_BC6H_UFloat, GraphicsFormat.RGB_BC6H_UFloat), (TextureFormat.BC7, GraphicsFormat.RGBA_BC7_SRGB, GraphicsFormat.RGBA_BC7_UNorm),
            (TextureFormat.ETC_RGB4, GraphicsFormat.RGB_ETC_UNorm, GraphicsFormat.RGB_ETC_UNorm), (TextureFormat.ETC_RGB4Crunched, GraphicsFormat.RGB_ETC_UNorm, GraphicsFormat.RGB_ETC_UNorm),
            (TextureFormat.ETC2_RGB, GraphicsFormat.RGB_ETC2_SRGB, GraphicsFormat.RGB_ETC2_UNorm), (TextureFormat.ETC2_RGBA8, GraphicsFormat.RGBA_ETC2_SRGB, GraphicsFormat.RGBA_ETC2_UNorm),
            (TextureFormat.ETC2_RGBA8Crunched, GraphicsFormat.RGBA_ETC2_SRGB, GraphicsFormat.RGBA_ETC2_UNorm), (TextureFormat.EAC_R, GraphicsFormat.R_EAC_UNorm, GraphicsFormat.R_EAC_UNorm),
        ];
        static readonly (RenderTextureFormat Render, GraphicsFormat Srgb, GraphicsFormat Linear)[] s_render =
        [
            (RenderTextureFormat.ARGB32, GraphicsFormat.R8G8B8A8_SRGB, GraphicsFormat.R8G8B8A8_UNorm), (RenderTextureFormat.BGRA32, GraphicsFormat.B8G8R8A8_SRGB, GraphicsFormat.B8G8R8A8_UNorm),
            (RenderTextureFormat.ARGBHalf, GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormat.R16G16B16A16_SFloat), (RenderTextureFormat.ARGBFloat, GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormat.R32G32B32A32_SFloat),
            (RenderTextureFormat.RFloat, GraphicsFormat.R32_SFloat, GraphicsFormat.R32_SFloat), (RenderTextureFormat.RHalf, GraphicsFormat.R16_SFloat, GraphicsFormat.R16_SFloat),
            (RenderTextureFormat.RGFloat, GraphicsFormat.R32G32_SFloat, GraphicsFormat.R32G32_SFloat), (RenderTextureFormat.RGHalf, GraphicsFormat.R16G16_SFloat, GraphicsFormat.R16G16_SFloat),
            (RenderTextureFormat.R8, GraphicsFormat.R8_UNorm, GraphicsFormat.R8_UNorm), (RenderTextureFormat.R16, GraphicsFormat.R16_UNorm, GraphicsFormat.R16_UNorm),
            (RenderTextureFormat.RG16, GraphicsFormat.R8G8_UNorm, GraphicsFormat.R8G8_UNorm), (RenderTextureFormat.ARGB64, GraphicsFormat.R16G16B16A16_UNorm, GraphicsFormat.R16G16B16A16_UNorm),
            (RenderTextureFormat.RGB111110Float, GraphicsFormat.B10G11R11_UFloatPack32, GraphicsFormat.B10G11R11_UFloatPack32),
            (RenderTextureFormat.ARGB2101010, GraphicsFormat.A2B10G10R10_UNormPack32, GraphicsFormat.A2B10G10R10_UNormPack32),
            (RenderTextureFormat.Depth, GraphicsFormat.None, GraphicsFormat.None), (RenderTextureFormat.Shadowmap, GraphicsFormat.None, GraphicsFormat.None),
        ];

        internal static GraphicsFormat GraphicsOf(TextureFormat format, bool linear) =>
            s_texture.FirstOrDefault(f => f.Texture == format) is var f && f.Texture == format ? (linear ? f.Linear : f.Srgb) : GraphicsFormat.None;
        internal static TextureFormat TextureOf(GraphicsFormat format) =>
            s_texture.FirstOrDefault(f => f.Srgb == format || f.Linear == format) is var f && (f.Srgb == format || f.Linear == format) ? f.Texture
            : format == GraphicsFormat.B10G11R11_UFloatPack32 ? TextureFormat.RGBAHalf : TextureFormat.RGBAFloat;
        /// <summary>Default colour targets are sRGB when the project renders in linear space.</summary>
        internal static GraphicsFormat GraphicsOf(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            format = format switch { RenderTextureFormat.Default => RenderTextureFormat.ARGB32, RenderTextureFormat.DefaultHDR => RenderTextureFormat.ARGBHalf, _ => format };
            bool srgb = readWrite == RenderTextureReadWrite.sRGB || readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear;
            var f = s_render.FirstOrDefault(r => r.Render == format);
            return f.Render == format ? (srgb ? f.Srgb : f.Linear) : GraphicsFormat.R8G8B8A8_UNorm;
        }
        internal static RenderTextureFormat RenderOf(GraphicsFormat format)
        {
            var f = s_render.FirstOrDefault(r => r.Srgb == format || r.Linear == format);
            return f.Srgb == format || f.Linear == format ? f.Render : RenderTextureFormat.ARGB32;
        }

        internal static int FullChain(int w, int h) => 1 + (int)Math.Log2(Math.Max(w, h));
        internal static int BlockBytes(TextureFormat f) => f switch
        {
            TextureFormat.DXT1 or TextureFormat.BC4 or TextureFormat.DXT1Crunched or TextureFormat.ETC_RGB4 or TextureFormat.ETC_RGB4Crunched or TextureFormat.ETC2_RGB or TextureFormat.EAC_R => 8,
            TextureFormat.DXT5 or TextureFormat.BC5 or TextureFormat.BC6H or TextureFormat.BC7 or TextureFormat.DXT5Crunched or TextureFormat.ETC2_RGBA8 or TextureFormat.ETC2_RGBA8Crunched => 16,
            _ => 0,
        };
        internal static int PixelBytes(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RG16 or TextureFormat.RGB565 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444 => 2,
            TextureFormat.RGB24 => 3,
            TextureFormat.RGFloat or TextureFormat.RGBAHalf => 8,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };
        internal static int Bytes(TextureFormat f, int w, int h) => BlockBytes(f) is int block and > 0 ? (w + 3) / 4 * ((h + 3) / 4) * block : w * h * PixelBytes(f);

        internal static Color[] Decode(ReadOnlySpan<byte> data, TextureFormat f, int w, int h)
        {
            Color[] pixels = new Color[w * h];
            if (BlockBytes(f) > 0) { DecodeBlocks(data, f, w, h, pixels); return pixels; }
            int size = PixelBytes(f);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Pixel(data.Slice(i * size, size), f);
            return pixels;
        }
        internal static void Encode(Color[] pixels, Span<byte> data, TextureFormat f, int w, int h)
        {
            if (BlockBytes(f) > 0) { EncodeBlocks(pixels, data, f, w, h); return; }
            int size = PixelBytes(f);
            for (int i = 0; i < pixels.Length && (i + 1) * size <= data.Length; i++) Pixel(data.Slice(i * size, size), f, pixels[i]);
        }
        internal static byte[] Encode(Color[] pixels, TextureFormat f, int w, int h) { byte[] data = new byte[Bytes(f, w, h)]; Encode(pixels, data, f, w, h); return data; }

        static float U8(byte b) => b / 255f;
        static byte B8(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);
        static float F16(ReadOnlySpan<byte> d, int at) => (float)BitConverter.ToHalf(d[at..]);
        static float F32(ReadOnlySpan<byte> d, int at) => BitConverter.ToSingle(d[at..]);
        static Color Pixel(ReadOnlySpan<byte> d, TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 => new Color(1f, 1f, 1f, U8(d[0])),
            TextureFormat.R8 => new Color(U8(d[0]), 0f, 0f, 1f),
            TextureFormat.RG16 => new Color(U8(d[0]), U8(d[1]), 0f, 1f),
            TextureFormat.R16 => new Color(BitConverter.ToUInt16(d) / 65535f, 0f, 0f, 1f),
            TextureFormat.RGB24 => new Color(U8(d[0]), U8(d[1]), U8(d[2]), 1f),
            TextureFormat.ARGB32 => new Color(U8(d[1]), U8(d[2]), U8(d[3]), U8(d[0])),
            TextureFormat.BGRA32 => new Color(U8(d[2]), U8(d[1]), U8(d[0]), U8(d[3])),
            TextureFormat.RHalf => new Color(F16(d, 0), 0f, 0f, 1f),
            TextureFormat.RGHalf => new Color(F16(d, 0), F16(d, 2), 0f, 1f),
            TextureFormat.RGBAHalf => new Color(F16(d, 0), F16(d, 2), F16(d, 4), F16(d, 6)),
            TextureFormat.RFloat => new Color(F32(d, 0), 0f, 0f, 1f),
            TextureFormat.RGFloat => new Color(F32(d, 0), F32(d, 4), 0f, 1f),
            TextureFormat.RGBAFloat => new Color(F32(d, 0), F32(d, 4), F32(d, 8), F32(d, 12)),
            _ => new Color(U8(d[0]), U8(d[1]), U8(d[2]), U8(d[3])),
        };
        static void Pixel(Span<byte> d, TextureFormat f, Color c)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: d[0] = B8(c.a); break;
                case TextureFormat.R8: d[0] = B8(c.r); break;
                case TextureFormat.RG16: d[0] = B8(c.r); d[1] = B8(c.g); break;
                case TextureFormat.R16: BitConverter.TryWriteBytes(d, (ushort)MathF.Round(Math.Clamp(c.r, 0f, 1f) * 65535f)); break;
                case TextureFormat.RGB24: d[0] = B8(c.r); d[1] = B8(c.g); d[2] = B8(c.b); break;
                case TextureFormat.ARGB32: d[0] = B8(c.a); d[1] = B8(c.r); d[2] = B8(c.g); d[3] = B8(c.b); break;
                case TextureFormat.BGRA32: d[0] = B8(c.b); d[1] = B8(c.g); d[2] = B8(c.r); d[3] = B8(c.a); break;
                case TextureFormat.RHalf or TextureFormat.RGHalf or TextureFormat.RGBAHalf:
                    for (int k = 0; k < d.Length / 2; k++) BitConverter.TryWriteBytes(d[(k * 2)..], (Half)((Vector4)c)[k]);
                    break;
                case TextureFormat.RFloat or TextureFormat.RGFloat or TextureFormat.RGBAFloat:
                    for (int k = 0; k < d.Length / 4; k++) BitConverter.TryWriteBytes(d[(k * 4)..], ((Vector4)c)[k]);
                    break;
                default: d[0] = B8(c.r); d[1] = B8(c.g); d[2] = B8(c.b); d[3] = B8(c.a); break;
            }
        }

        // Block formats: DXT1, DXT5 and BC4 are decoded and encoded (endpoints from the block's colour range);
        // the others keep their bytes and read as grey.
        static void DecodeBlocks(ReadOnlySpan<byte> data, TextureFormat f, int w, int h, Color[] pixels)
        {
            int size = BlockBytes(f), across = (w + 3) / 4;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    ReadOnlySpan<byte> block = data.Slice((y / 4 * across + x / 4) * size, size);
                    int i = y % 4 * 4 + x % 4;
                    pixels[y * w + x] = f switch
                    {
                        TextureFormat.DXT1 or TextureFormat.DXT1Crunched => Rgb(block, i, false),
                        TextureFormat.DXT5 or TextureFormat.DXT5Crunched => Rgb(block[8..], i, true) with { a = Alpha(block, i) },
                        TextureFormat.BC4 => new Color(Alpha(block, i), 0f, 0f, 1f),
                        _ => Color.gray,
                    };
                }
        }
        static Color C565(int c) => new(((c >> 11) & 31) / 31f, ((c >> 5) & 63) / 63f, (c & 31) / 31f, 1f);
        static int To565(Color c) => (int)MathF.Round(Math.Clamp(c.r, 0f, 1f) * 31f) << 11 | (int)MathF.Round(Math.Clamp(c.g, 0f, 1f) * 63f) << 5 | (int)MathF.Round(Math.Clamp(c.b, 0f, 1f) * 31f);
        static Color Rgb(ReadOnlySpan<byte> b, int i, bool fourColours)
        {
            int c0 = b[0] | b[1] << 8, c1 = b[2] | b[3] << 8, k = (b[4 + i / 4] >> (i % 4 * 2)) & 3;
            Color e0 = C565(c0), e1 = C565(c1);
            if (fourColours || c0 > c1) return k switch { 0 => e0, 1 => e1, 2 => Color.Lerp(e0, e1, 1f / 3f), _ => Color.Lerp(e0, e1, 2f / 3f) };
            return k switch { 0 => e0, 1 => e1, 2 => Color.Lerp(e0, e1, 0.5f), _ => Color.clear };
        }
        static float Alpha(ReadOnlySpan<byte> b, int i)
        {
            int a0 = b[0], a1 = b[1];
            ulong bits = 0;
            for (int k = 0; k < 6; k++) bits |= (ulong)b[2 + k] << (8 * k);
            int code = (int)(bits >> (3 * i)) & 7;
            float value = code switch
            {
                0 => a0, 1 => a1,
                _ when a0 > a1 => ((8 - code) * a0 + (code - 1) * a1) / 7f,
                6 => 0f, 7 => 255f,
                _ => ((6 - code) * a0 + (code - 1) * a1) / 5f,
            };
            return value / 255f;
        }
        static void EncodeBlocks(Color[] pixels, Span<byte> data, TextureFormat f, int w, int h)
        {
            int size = BlockBytes(f), across = (w + 3) / 4;
            if (f is not (TextureFormat.DXT1 or TextureFormat.DXT5 or TextureFormat.BC4)) return;
            for (int by = 0; by < (h + 3) / 4; by++)
                for (int bx = 0; bx < across; bx++)
                {
                    Color[] texels = new Color[16];
                    for (int i = 0; i < 16; i++) texels[i] = pixels[Math.Min(by * 4 + i / 4, h - 1) * w + Math.Min(bx * 4 + i % 4, w - 1)];
                    Span<byte> block = data.Slice((by * across + bx) * size, size);
                    if (f == TextureFormat.BC4) EncodeAlpha(block, Array.ConvertAll(texels, c => c.r));
                    else if (f == TextureFormat.DXT1) EncodeRgb(block, texels);
                    else { EncodeAlpha(block, Array.ConvertAll(texels, c => c.a)); EncodeRgb(block[8..], texels); }
                }
        }
        static void EncodeRgb(Span<byte> b, Color[] texels)
        {
            Color lo = texels.Aggregate((x, y) => new Color(MathF.Min(x.r, y.r), MathF.Min(x.g, y.g), MathF.Min(x.b, y.b))),
                hi = texels.Aggregate((x, y) => new Color(MathF.Max(x.r, y.r), MathF.Max(x.g, y.g), MathF.Max(x.b, y.b)));
            int c0 = To565(hi), c1 = To565(lo);
            if (c0 < c1) (c0, c1) = (c1, c0);
            b[0] = (byte)c0; b[1] = (byte)(c0 >> 8); b[2] = (byte)c1; b[3] = (byte)(c1 >> 8);
            for (int i = 0; i < 16; i++)
            {
                int best = 0;
                if (c0 != c1)
                {
                    float bestDistance = float.MaxValue;
                    for (int k = 0; k < 4; k++)
                    {
                        Vector4 d = (Vector4)Rgb(b, i, true, k) - (Vector4)texels[i];
                        d.w = 0f;
                        if (d.sqrMagnitude < bestDistance) (bestDistance, best) = (d.sqrMagnitude, k);
                    }
                }
                b[4 + i / 4] = (byte)(b[4 + i / 4] & ~(3 << (i % 4 * 2)) | best << (i % 4 * 2));
            }
        }
        static Color Rgb(Span<byte> b, int i, bool fourColours, int code)
        {
            Span<byte> probe = stackalloc byte[8];
            b[..4].CopyTo(probe);
            probe[4 + i / 4] = (byte)(code << (i % 4 * 2));
            return Rgb(probe, i, fourColours);
        }
        static void EncodeAlpha(Span<byte> b, float[] values)
        {
            byte a0 = B8(values.Max()), a1 = B8(values.Min());
            b[0] = a0; b[1] = a1;
            ulong bits = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = 0;
                if (a0 != a1)
                {
                    float bestDistance = float.MaxValue;
                    for (int code = 0; code < 8; code++)
                    {
                        float level = code switch { 0 => a0, 1 => a1, _ => ((8 - code) * a0 + (code - 1) * a1) / 7f } / 255f;
                        if (MathF.Abs(level - values[i]) < bestDistance) (bestDistance, best) = (MathF.Abs(level - values[i]), code);
                    }
                }
                bits |= (ulong)best << (3 * i);
            }
            for (int k = 0; k < 6; k++) b[2 + k] = (byte)(bits >> (8 * k));
        }

        /// <summary>Bilinear scaling, sampling each destination pixel's centre.</summary>
        internal static Color[] Resample(Color[] source, int sw, int sh, int dw, int dh)
        {
            if (sw == dw && sh == dh) return (Color[])source.Clone();
            Color[] result = new Color[dw * dh];
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    float fx = Math.Clamp((x + 0.5f) * sw / dw - 0.5f, 0f, sw - 1), fy = Math.Clamp((y + 0.5f) * sh / dh - 0.5f, 0f, sh - 1);
                    int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, sw - 1), y1 = Math.Min(y0 + 1, sh - 1);
                    Color top = Color.Lerp(source[y0 * sw + x0], source[y0 * sw + x1], fx - x0), bottom = Color.Lerp(source[y1 * sw + x0], source[y1 * sw + x1], fx - x0);
                    result[y * dw + x] = Color.Lerp(top, bottom, fy - y0);
                }
            return result;
        }

        internal static float ReadComponent(byte[] d, int p, VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(d, p),
            VertexAttributeFormat.Float16 => (float)BitConverter.ToHalf(d, p),
            VertexAttributeFormat.UNorm8 => d[p] / 255f,
            VertexAttributeFormat.SNorm8 => Math.Max((sbyte)d[p] / 127f, -1f),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(d, p) / 65535f,
            VertexAttributeFormat.SNorm16 => Math.Max(BitConverter.ToInt16(d, p) / 32767f, -1f),
            VertexAttributeFormat.UInt8 => d[p],
            VertexAttributeFormat.SInt8 => (sbyte)d[p],
            VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(d, p),
            VertexAttributeFormat.SInt16 => BitConverter.ToInt16(d, p),
            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(d, p),
            _ => BitConverter.ToInt32(d, p),
        };
        internal static void WriteComponent(byte[] d, int p, VertexAttributeFormat f, float v)
        {
            Span<byte> at = d.AsSpan(p);
            switch (f)
            {
                case VertexAttributeFormat.Float32: BitConverter.TryWriteBytes(at, v); break;
                case VertexAttributeFormat.Float16: BitConverter.TryWriteBytes(at, (Half)v); break;
                case VertexAttributeFormat.UNorm8: d[p] = B8(v); break;
                case VertexAttributeFormat.SNorm8: d[p] = (byte)(sbyte)MathF.Round(Math.Clamp(v, -1f, 1f) * 127f); break;
                case VertexAttributeFormat.UNorm16: BitConverter.TryWriteBytes(at, (ushort)MathF.Round(Math.Clamp(v, 0f, 1f) * 65535f)); break;
                case VertexAttributeFormat.SNorm16: BitConverter.TryWriteBytes(at, (short)MathF.Round(Math.Clamp(v, -1f, 1f) * 32767f)); break;
                case VertexAttributeFormat.UInt8: d[p] = (byte)v; break;
                case VertexAttributeFormat.SInt8: d[p] = (byte)(sbyte)v; break;
                case VertexAttributeFormat.UInt16: BitConverter.TryWriteBytes(at, (ushort)v); break;
                case VertexAttributeFormat.SInt16: BitConverter.TryWriteBytes(at, (short)v); break;
                case VertexAttributeFormat.UInt32: BitConverter.TryWriteBytes(at, (uint)v); break;
                default: BitConverter.TryWriteBytes(at, (int)v); break;
            }
        }

        /// <summary>An 8-bit RGBA PNG, rows from the top as the file format wants.</summary>
        internal static byte[] Png(Color32[] pixels, int w, int h)
        {
            MemoryStream raw = new();
            using (ZLibStream z = new(raw, CompressionLevel.Fastest, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { Color32 c = pixels[y * w + x]; z.Write([c.r, c.g, c.b, c.a]); }
                }
            MemoryStream png = new();
            png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            byte[] header = new byte[13];
            BinaryPrimitivesWrite(header, 0, (uint)w); BinaryPrimitivesWrite(header, 4, (uint)h);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", []);
            return png.ToArray();
        }
        static void BinaryPrimitivesWrite(byte[] d, int at, uint v) => System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(at), v);
        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            BinaryPrimitivesWrite(head, 0, (uint)data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head); s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            byte[] tail = new byte[4];
            BinaryPrimitivesWrite(tail, 0, ~crc);
            s.Write(tail);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_SRGB, R8G8_SRGB, R8G8B8_SRGB, R8G8B8A8_SRGB, R8_UNorm, R8G8_UNorm, R8G8B8_UNorm, R8G8B8A8_UNorm,
        R16_UNorm, R16G16B16A16_UNorm, R16_SFloat, R16G16_SFloat, R16G16B16A16_SFloat, R32_SFloat, R32G32_SFloat, R32G32B32A32_SFloat,
        B8G8R8A8_SRGB, B8G8R8A8_UNorm, B10G11R11_UFloatPack32, A2B10G10R10_UNormPack32, D16_UNorm, D24_UNorm, D24_UNorm_S8_UInt, D32_SFloat,
        D32_SFloat_S8_UInt, RGBA_DXT1_SRGB, RGBA_DXT1_UNorm, RGBA_DXT5_SRGB, RGBA_DXT5_UNorm, R_BC4_UNorm, RG_BC5_UNorm, RGB_BC6H_UFloat,
        RGBA_BC7_SRGB, RGBA_BC7_UNorm, RGB_ETC_UNorm, RGB_ETC2_SRGB, RGB_ETC2_UNorm, RGBA_ETC2_SRGB, RGBA_ETC2_UNorm, R_EAC_UNorm,
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().Contains("SRGB");
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor : IEquatable<VertexAttributeDescriptor>
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public bool Equals(VertexAttributeDescriptor o) => attribute == o.attribute && format == o.format && dimension == o.dimension && stream == o.stream;
        public override bool Equals(object o) => o is VertexAttributeDescriptor d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(attribute, format, dimension, stream);
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this = default;
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
        }
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }

    public struct ShaderTagId : IEquatable<ShaderTagId>
    {
        public static readonly ShaderTagId none = default;
        public ShaderTagId(string name) { this.name = name; }
        public string name { get; }
        public bool Equals(ShaderTagId o) => name == o.name;
        public override bool Equals(object o) => o is ShaderTagId t && Equals(t);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public static bool operator ==(ShaderTagId a, ShaderTagId b) => a.Equals(b);
        public static bool operator !=(ShaderTagId a, ShaderTagId b) => !a.Equals(b);
    }

    /// <summary>A GPU buffer, here its bytes in memory.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        internal byte[] Bytes;
        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("Attempting to create a zero length graphics buffer");
            this.target = target; this.count = count; this.stride = stride;
            Bytes = new byte[count * stride];
        }
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public void GetData<T>(T[] data) where T : struct
        {
            Span<byte> into = MemoryMarshal.AsBytes(data.AsSpan());
            Bytes.AsSpan(0, Math.Min(Bytes.Length, into.Length)).CopyTo(into);
        }
        public void Dispose() { }
    }

    /// <summary>A GPU readback, done at once: the data is read when the request is made.</summary>
    public struct AsyncGPUReadbackRequest
    {
        readonly byte[][] _layers;
        readonly bool _error;
        internal AsyncGPUReadbackRequest(byte[][] layers, int width, int height)
        {
            _layers = layers; _error = layers == null;
            this.width = width; this.height = height;
        }
        public bool done => _layers != null || _error;
        public bool hasError => _error;
        public int width { get; }
        public int height { get; }
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!done || _error) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(_layers[layer], 0, _layers[layer].Length / Unsafe.SizeOf<T>());
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null) =>
            Done(src?.Bytes == null ? null : [(byte[])src.Bytes.Clone()], src?.count ?? 0, 1, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) =>
            Request(src, mipIndex, src is RenderTexture ? Formats.TextureOf(src.graphicsFormat) : src?.Format ?? TextureFormat.RGBA32, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, GraphicsFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) =>
            Request(src, mipIndex, Formats.TextureOf(dstFormat), callback);
        /// <summary>The texture's mip (every slice of it), converted to the format asked for.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            if (src == null || mipIndex < 0 || mipIndex >= src.mipmapCount) return Done(null, 0, 0, callback);
            int w = Math.Max(1, src.width >> mipIndex), h = Math.Max(1, src.height >> mipIndex);
            int slices = src.Slices;
            byte[][] layers = new byte[slices][];
            for (int s = 0; s < slices; s++) layers[s] = Formats.Encode(src.ReadColors(s, mipIndex), dstFormat, w, h);
            return Done(layers, w, h, callback);
        }
        static AsyncGPUReadbackRequest Done(byte[][] layers, int w, int h, Action<AsyncGPUReadbackRequest> callback)
        {
            AsyncGPUReadbackRequest request = new(layers, w, h);
            // The callback runs inside Request, before Request returns, with done already true.
            // Unity calls it on a later frame. So state that a caller sets up after calling
            // Request, for the callback to use, is not yet there when the callback runs here.
            callback?.Invoke(request);
            return request;
        }
    }

    /// <summary>Second-order spherical harmonics lighting: 9 coefficients for each of red, green and blue.</summary>
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        float[] _c;
        float[] C => _c ??= new float[27];

        public float this[int rgb, int coefficient]
        {
            // Indices are not checked. With no coefficient set, any index reads 0. Otherwise [0,
            // 9] reads the same slot as [1, 0], and only indices past the 27 slots throw. Unity
            // throws for an rgb outside 0 to 2 or a coefficient outside 0 to 8.
            get => _c == null ? 0f : _c[rgb * 9 + coefficient];
            set { _c = (float[])C.Clone(); _c[rgb * 9 + coefficient] = value; }
        }
        public void Clear() => _c = null;
        public void AddAmbientLight(Color color)
        {
            _c = (float[])C.Clone();
            _c[0] += color.r; _c[9] += color.g; _c[18] += color.b;
        }
        public bool Equals(SphericalHarmonicsL2 o) { for (int i = 0; i < 27; i++) if (this[i / 9, i % 9] != o[i / 9, i % 9]) return false; return true; }
        public override bool Equals(object o) => o is SphericalHarmonicsL2 s && Equals(s);
        public override int GetHashCode() => _c == null ? 0 : _c.Aggregate(17, (h, v) => h * 31 + v.GetHashCode());
    }
}
