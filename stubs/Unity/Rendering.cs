// Part of a stand-in for the Unity engine (see README): shaders, materials, textures, sprites, meshes,
// GPU buffers and compute shaders. There is no GPU: each object keeps the values set on it (pixels
// and buffer contents for real, so reads give back what was written) and drawing does nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Unity.Collections;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        RG16 = 62, R8 = 63, RG32 = 72, RGB48 = 73, RGBA64 = 74
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RG32 = 23, RG16 = 25, R16 = 28
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    // How the texels of a format are laid out in bytes, and how they turn into colours.
    internal enum Channel { U8, U16, F16, F32 }
    internal readonly struct PixelLayout
    {
        public readonly int channels, bytesPerChannel; public readonly Channel kind; public readonly string order;
        public PixelLayout(string order, Channel kind)
        {
            this.order = order; this.kind = kind; channels = order.Length;
            bytesPerChannel = kind == Channel.U8 ? 1 : kind == Channel.F32 ? 4 : 2;
        }
        public int bytesPerPixel => channels * bytesPerChannel;

        public static PixelLayout Of(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 => new PixelLayout("a", Channel.U8),
            TextureFormat.RGB24 => new PixelLayout("rgb", Channel.U8),
            TextureFormat.ARGB32 => new PixelLayout("argb", Channel.U8),
            TextureFormat.BGRA32 => new PixelLayout("bgra", Channel.U8),
            TextureFormat.R8 => new PixelLayout("r", Channel.U8),
            TextureFormat.RG16 => new PixelLayout("rg", Channel.U8),
            TextureFormat.R16 => new PixelLayout("r", Channel.U16),
            TextureFormat.RG32 => new PixelLayout("rg", Channel.U16),
            TextureFormat.RGB48 => new PixelLayout("rgb", Channel.U16),
            TextureFormat.RGBA64 => new PixelLayout("rgba", Channel.U16),
            TextureFormat.RHalf => new PixelLayout("r", Channel.F16),
            TextureFormat.RGHalf => new PixelLayout("rg", Channel.F16),
            TextureFormat.RGBAHalf => new PixelLayout("rgba", Channel.F16),
            TextureFormat.RFloat => new PixelLayout("r", Channel.F32),
            TextureFormat.RGFloat => new PixelLayout("rg", Channel.F32),
            TextureFormat.RGBAFloat => new PixelLayout("rgba", Channel.F32),
            _ => new PixelLayout("rgba", Channel.U8),
        };
        public static PixelLayout Of(RenderTextureFormat f) => f switch
        {
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => new PixelLayout("rgba", Channel.F16),
            RenderTextureFormat.ARGBFloat => new PixelLayout("rgba", Channel.F32),
            RenderTextureFormat.ARGB64 => new PixelLayout("rgba", Channel.U16),
            RenderTextureFormat.RGFloat => new PixelLayout("rg", Channel.F32),
            RenderTextureFormat.RGHalf => new PixelLayout("rg", Channel.F16),
            RenderTextureFormat.RFloat or RenderTextureFormat.Depth or RenderTextureFormat.Shadowmap => new PixelLayout("r", Channel.F32),
            RenderTextureFormat.RHalf => new PixelLayout("r", Channel.F16),
            RenderTextureFormat.R8 => new PixelLayout("r", Channel.U8),
            RenderTextureFormat.R16 => new PixelLayout("r", Channel.U16),
            RenderTextureFormat.RG16 => new PixelLayout("rg", Channel.U8),
            RenderTextureFormat.RG32 => new PixelLayout("rg", Channel.U16),
            RenderTextureFormat.BGRA32 => new PixelLayout("bgra", Channel.U8),
            _ => new PixelLayout("rgba", Channel.U8),
        };
        public static PixelLayout Of(GraphicsFormat f) => f switch
        {
            GraphicsFormat.R8_UNorm => new PixelLayout("r", Channel.U8),
            GraphicsFormat.R8G8_UNorm => new PixelLayout("rg", Channel.U8),
            GraphicsFormat.R16_UNorm => new PixelLayout("r", Channel.U16),
            GraphicsFormat.R16_SFloat => new PixelLayout("r", Channel.F16),
            GraphicsFormat.R32_SFloat => new PixelLayout("r", Channel.F32),
            GraphicsFormat.R16G16_SFloat => new PixelLayout("rg", Channel.F16),
            GraphicsFormat.R32G32_SFloat => new PixelLayout("rg", Channel.F32),
            GraphicsFormat.R16G16B16A16_SFloat => new PixelLayout("rgba", Channel.F16),
            GraphicsFormat.R32G32B32A32_SFloat => new PixelLayout("rgba", Channel.F32),
            GraphicsFormat.B8G8R8A8_UNorm or GraphicsFormat.B8G8R8A8_SRGB => new PixelLayout("bgra", Channel.U8),
            _ => new PixelLayout("rgba", Channel.U8),
        };

        public Color Read(byte[] data, int pixel)
        {
            var c = new Color(0f, 0f, 0f, 1f);
            if (order == "a") c = new Color(1f, 1f, 1f, 1f);
            int at = pixel * bytesPerPixel;
            for (int i = 0; i < channels; i++, at += bytesPerChannel)
            {
                float v = kind switch
                {
                    Channel.U8 => data[at] / 255f,
                    Channel.U16 => BitConverter.ToUInt16(data, at) / 65535f,
                    Channel.F16 => (float)BitConverter.ToHalf(data, at),
                    _ => BitConverter.ToSingle(data, at),
                };
                switch (order[i]) { case 'r': c.r = v; break; case 'g': c.g = v; break; case 'b': c.b = v; break; default: c.a = v; break; }
            }
            return c;
        }

        public void Write(byte[] data, int pixel, Color c)
        {
            int at = pixel * bytesPerPixel;
            for (int i = 0; i < channels; i++, at += bytesPerChannel)
            {
                float v = order[i] switch { 'r' => c.r, 'g' => c.g, 'b' => c.b, _ => c.a };
                switch (kind)
                {
                    case Channel.U8: data[at] = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); break;
                    case Channel.U16: BitConverter.TryWriteBytes(new Span<byte>(data, at, 2), (ushort)Mathf.Clamp(Mathf.RoundToInt(v * 65535f), 0, 65535)); break;
                    case Channel.F16: BitConverter.TryWriteBytes(new Span<byte>(data, at, 2), (Half)v); break;
                    default: BitConverter.TryWriteBytes(new Span<byte>(data, at, 4), v); break;
                }
            }
        }
    }

    // Copies between managed arrays of plain structs and byte arrays.
    internal static class Bytes
    {
        public static int SizeOf(Type t) => t == typeof(bool) ? 1 : t == typeof(char) ? 2 : Marshal.SizeOf(t);

        public static void FromArray(Array src, int srcIndex, byte[] dst, int dstOffset, int count)
        {
            if (src == null || count <= 0) return;
            int size = SizeOf(src.GetType().GetElementType());
            var h = GCHandle.Alloc(src, GCHandleType.Pinned);
            try
            {
                int n = Math.Min(count * size, dst.Length - dstOffset);
                if (n > 0) Marshal.Copy(h.AddrOfPinnedObject() + srcIndex * size, dst, dstOffset, n);
            }
            finally { h.Free(); }
        }

        public static void ToArray(byte[] src, int srcOffset, Array dst, int dstIndex, int count)
        {
            if (dst == null || count <= 0) return;
            int size = SizeOf(dst.GetType().GetElementType());
            var h = GCHandle.Alloc(dst, GCHandleType.Pinned);
            try
            {
                int n = Math.Min(count * size, src.Length - srcOffset);
                if (n > 0) Marshal.Copy(src, srcOffset, h.AddrOfPinnedObject() + dstIndex * size, n);
            }
            finally { h.Free(); }
        }
    }

    public sealed class Shader : Object
    {
        Shader() { }
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyTable globals = new PropertyTable();
        internal static readonly HashSet<string> globalKeywords = new HashSet<string>();

        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = names.Count; names.Add(name); ids[name] = id; }
                return id;
            }
        }

        /// <summary>
        /// Any non-empty name gives a shader here. It is made on the first request and reused after
        /// that, and a destroyed cached shader is replaced by a new one. Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }

        /// <summary>
        /// Both values are fixed. Every shader reports itself supported and in the Geometry queue,
        /// where Unity reads support from the device and the queue from the shader.
        /// Material.renderQueue therefore falls back to 2000 unless it is set.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;

        public static void SetGlobalFloat(int id, float value) => globals.Set(id, value);
        public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
    }

    // The values set on a material, property block or compute shader, by property id.
    internal sealed class PropertyTable
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Set(int id, object value) => values[id] = value;
        public T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public float Number(int id) => values.TryGetValue(id, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public bool HasOf<T>(int id) => values.TryGetValue(id, out var v) && v is T;
        public void Clear() => values.Clear();
        public void CopyFrom(PropertyTable other) { values.Clear(); foreach (var kv in other.values) values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value; }
    }

    public class Material : Object
    {
        Shader shaderRef;
        internal PropertyTable props = new PropertyTable();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        public Material(Shader shader) { shaderRef = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shaderRef = source.shaderRef;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => shaderRef; set => shaderRef = value; }
        public int renderQueue { get => queue >= 0 ? queue : shaderRef != null ? shaderRef.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }

        public void CopyPropertiesFromMaterial(Material source)
        {
            props.CopyFrom(source.props);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
        }

        public void SetFloat(int id, float value) => props.Set(id, value);
        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => props.Number(id);
        public void SetInt(int id, int value) => props.Set(id, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int id) => (int)props.Number(id);
        public void SetInteger(int id, int value) => props.Set(id, value);
        public void SetInteger(string name, int value) => props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => props.Set(id, value);
        public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => props.HasOf<Vector4>(id) ? (Color)props.Get(id, Vector4.zero) : props.Get(id, Color.white);
        public void SetVector(int id, Vector4 value) => props.Set(id, value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int id) => props.HasOf<Color>(id) ? (Vector4)props.Get(id, Color.clear) : props.Get(id, Vector4.zero);
        public void SetMatrix(int id, Matrix4x4 value) => props.Set(id, value);
        public void SetMatrix(string name, Matrix4x4 value) => props.Set(Shader.PropertyToID(name), value);
        public Matrix4x4 GetMatrix(int id) => props.Get(id, Matrix4x4.identity);
        public void SetTexture(int id, Texture value) => props.Set(id, value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
        public Texture GetTexture(int id) => props.Get<Texture>(id, null);
        public void SetBuffer(int id, GraphicsBuffer value) => props.Set(id, value);
        public void SetBuffer(string name, GraphicsBuffer value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVectorArray(int id, Vector4[] values) => props.Set(id, values?.Clone());
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int id, List<Vector4> values) => props.Set(id, values?.ToArray());
        public void SetColorArray(int id, Color[] values) => props.Set(id, values?.Clone());

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void EnableKeyword(in LocalKeyword keyword) => keywords.Add(keyword.name);
        public void DisableKeyword(in LocalKeyword keyword) => keywords.Remove(keyword.name);
        public bool IsKeywordEnabled(in LocalKeyword keyword) => keywords.Contains(keyword.name);
        public void SetKeyword(in LocalKeyword keyword, bool value) { if (value) EnableKeyword(in keyword); else DisableKeyword(in keyword); }
        /// <summary>
        /// Does nothing and returns nothing, where Unity's SetPass activates the pass for immediate
        /// drawing and returns whether it could.
        /// </summary>
        public void SetPass(int pass) { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyTable props = new PropertyTable();
        public void Clear() => props.Clear();
        public void SetFloat(int id, float value) => props.Set(id, value);
        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => props.Number(id);
        public void SetInt(int id, int value) => props.Set(id, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int id) => (int)props.Number(id);
        public void SetInteger(int id, int value) => props.Set(id, value);
        public void SetColor(int id, Color value) => props.Set(id, value);
        public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => props.Get(id, Color.clear);
        public void SetVector(int id, Vector4 value) => props.Set(id, value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int id) => props.Get(id, Vector4.zero);
        public void SetMatrix(int id, Matrix4x4 value) => props.Set(id, value);
        public void SetTexture(int id, Texture value) => props.Set(id, value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
        public Texture GetTexture(int id) => props.Get<Texture>(id, null);
        public void SetBuffer(int id, GraphicsBuffer value) => props.Set(id, value);
        public void SetBuffer(string name, GraphicsBuffer value) => props.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, ComputeBuffer value) => props.Set(id, value);
        public void SetVectorArray(int id, Vector4[] values) => props.Set(id, values?.Clone());
        public void SetVectorArray(int id, List<Vector4> values) => props.Set(id, values?.ToArray());
        public void SetColorArray(int id, Color[] values) => props.Set(id, values?.Clone());
    }

    public class Texture : Object
    {
        internal int w, h;
        internal byte[] data = Array.Empty<byte>();
        internal PixelLayout layout = new PixelLayout("rgba", Channel.U8);
        internal bool readable = true;

        internal void Allocate(int width, int height, PixelLayout l)
        {
            w = Math.Max(0, width); h = Math.Max(0, height); layout = l;
            data = new byte[w * h * l.bytesPerPixel];
        }

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public virtual bool isReadable => readable;
        public Vector2 texelSize => new Vector2(w > 0 ? 1f / w : 0f, h > 0 ? 1f / h : 0f);
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
    }

    public sealed class Texture2D : Texture
    {
        TextureFormat fmt;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: only one level of pixels is kept, in an array that
        /// starts zeroed.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            fmt = textureFormat;
            Allocate(width, height, PixelLayout.Of(textureFormat));
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
            : this(width, height, textureFormat, mipChain, linear) { }

        public TextureFormat format => fmt;
        public override GraphicsFormat graphicsFormat => fmt switch
        {
            TextureFormat.R8 or TextureFormat.Alpha8 => GraphicsFormat.R8_UNorm,
            TextureFormat.R16 => GraphicsFormat.R16_UNorm,
            TextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            TextureFormat.RHalf => GraphicsFormat.R16_SFloat,
            TextureFormat.RGBAHalf => GraphicsFormat.R16G16B16A16_SFloat,
            TextureFormat.RGBAFloat => GraphicsFormat.R32G32B32A32_SFloat,
            TextureFormat.BGRA32 => GraphicsFormat.B8G8R8A8_UNorm,
            _ => GraphicsFormat.R8G8B8A8_UNorm,
        };

        static Texture2D black, white;
        static Texture2D Solid(ref Texture2D cache, Color32 c, string name)
        {
            if (cache) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            cache.SetPixels32(px);
            cache.Apply();
            return cache;
        }
        public static Texture2D blackTexture => Solid(ref black, new Color32(0, 0, 0, 255), "BlackTexture");
        public static Texture2D whiteTexture => Solid(ref white, new Color32(255, 255, 255, 255), "WhiteTexture");

        void CheckReadable() { if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        public bool Reinitialize(int width, int height) { Allocate(width, height, layout); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            fmt = format;
            Allocate(width, height, PixelLayout.Of(format));
            return true;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (w == 0 || h == 0) return Color.clear;
            x = Wrap(x, w); y = Wrap(y, h);
            return layout.Read(data, y * w + x);
        }
        int Wrap(int v, int size) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(v, 0, size - 1) : ((v % size) + size) % size;
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            layout.Write(data, y * w + x, color);
        }
        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = layout.Read(data, (y + j) * w + x + i);
            return result;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        /// <summary>
        /// A mip level other than 0 is dropped here, where Unity writes that level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    layout.Write(data, (y + j) * w + x + i, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => GetPixels32(0);
        /// <summary>
        /// miplevel is ignored: the single kept level is always read.
        /// </summary>
        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            var result = new Color32[w * h];
            if (fmt == TextureFormat.RGBA32) { Bytes.ToArray(data, 0, result, 0, result.Length); return result; }
            for (int i = 0; i < result.Length; i++) result[i] = layout.Read(data, i);
            return result;
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            if (colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            if (fmt == TextureFormat.RGBA32) { Bytes.FromArray(colors, 0, data, 0, w * h); return; }
            for (int i = 0; i < w * h; i++) layout.Write(data, i, colors[i]);
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    layout.Write(data, (y + j) * w + x + i, colors[j * blockWidth + i]);
        }

        /// <summary>
        /// A mipLevel other than 0 is dropped, where Unity writes that level.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            if (mipLevel != 0) return;
            int size = Bytes.SizeOf(typeof(T));
            int count = Math.Min(data.Length - sourceDataStartIndex, (this.data.Length + size - 1) / size);
            Bytes.FromArray(data, sourceDataStartIndex, this.data, 0, count);
        }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
            => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);
        /// <summary>
        /// mipLevel is ignored, and the whole kept byte array is viewed as T.
        /// </summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            CheckReadable();
            return new NativeArray<T>(this.data, Bytes.SizeOf(typeof(T)));
        }
        /// <summary>
        /// A short or long array is cut to fit the pixel array, where Unity raises an error when
        /// too little data is given.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { CheckReadable(); Array.Copy(data, this.data, Math.Min(data.Length, this.data.Length)); }
        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct => SetPixelData(data.ToArray(), 0);
        public byte[] GetRawTextureData() { CheckReadable(); return (byte[])data.Clone(); }
        public NativeArray<T> GetRawTextureData<T>() where T : struct => GetPixelData<T>(0);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only the readable flag is acted on. Pixels set above are already the kept data, so there
        /// is no upload step, and no mipmaps are made.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTextureDescriptor desc;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// RenderTextureReadWrite.Default gives sRGB false here. Unity takes sRGB from the project
        /// colour space, which would make it true with the Linear space that QualitySettings
        /// reports.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            desc = new RenderTextureDescriptor(width, height, format, depth);
            desc.sRGB = readWrite == RenderTextureReadWrite.sRGB;
            Allocate(width, height, PixelLayout.Of(format));
        }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(width, height, depth, format, 1) { }
        /// <summary>
        /// mipCount is ignored; one level is kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount)
        {
            desc = new RenderTextureDescriptor(width, height, format, depth);
            Allocate(width, height, PixelLayout.Of(format));
        }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            this.desc = desc;
            Allocate(desc.width, desc.height, desc.graphicsFormat != GraphicsFormat.None ? PixelLayout.Of(desc.graphicsFormat) : PixelLayout.Of(desc.colorFormat));
        }
        public RenderTexture(RenderTexture other) : this(other.desc) { }

        public static RenderTexture active { get; set; }

        public override int width { get => w; set { desc.width = value; Allocate(value, h, layout); } }
        public override int height { get => h; set { desc.height = value; Allocate(w, value, layout); } }
        public RenderTextureDescriptor descriptor => desc;
        public RenderTextureFormat format { get => desc.colorFormat; set { desc.colorFormat = value; Allocate(w, h, PixelLayout.Of(value)); } }
        public override GraphicsFormat graphicsFormat => desc.graphicsFormat;
        public int depth { get => desc.depthBufferBits; set => desc.depthBufferBits = value; }
        public bool enableRandomWrite { get => desc.enableRandomWrite; set => desc.enableRandomWrite = value; }
        public bool useMipMap { get => desc.useMipMap; set => desc.useMipMap = value; }
        public bool sRGB => desc.sRGB;
        public override bool isReadable => false;

        public bool Create() => true;
        /// <summary>
        /// Release only zeroes the kept pixels and the texture stays usable. Create always reports
        /// success and allocates nothing, because the pixels are made in the constructor.
        /// </summary>
        public void Release() => Array.Clear(data, 0, data.Length);
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        RenderTextureFormat color;
        public RenderTextureFormat colorFormat { get => color; set { color = value; graphicsFormat = ToGraphics(value); } }

        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            this.colorFormat = colorFormat;
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits) : this(width, height, RenderTextureFormat.Default, depthBufferBits)
        {
            graphicsFormat = colorFormat;
        }

        static GraphicsFormat ToGraphics(RenderTextureFormat f) => f switch
        {
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => GraphicsFormat.R16G16B16A16_SFloat,
            RenderTextureFormat.ARGBFloat => GraphicsFormat.R32G32B32A32_SFloat,
            RenderTextureFormat.RGFloat => GraphicsFormat.R32G32_SFloat,
            RenderTextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat,
            RenderTextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            RenderTextureFormat.RHalf => GraphicsFormat.R16_SFloat,
            RenderTextureFormat.R8 => GraphicsFormat.R8_UNorm,
            RenderTextureFormat.R16 => GraphicsFormat.R16_UNorm,
            RenderTextureFormat.RG16 => GraphicsFormat.R8G8_UNorm,
            RenderTextureFormat.BGRA32 => GraphicsFormat.B8G8R8A8_UNorm,
            _ => GraphicsFormat.R8G8B8A8_UNorm,
        };
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        Texture2D tex;
        Rect area;
        Vector2 pivotPx;
        float ppu;
        Vector4 borderPx;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        /// <summary>
        /// extrude, meshType and generateFallbackPhysicsShape are not kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            return new Sprite
            {
                tex = texture, area = rect, ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f, borderPx = border,
                pivotPx = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = "",
            };
        }

        public Texture2D texture => tex;
        public Rect rect => area;
        public Rect textureRect => area;
        public Vector2 pivot => pivotPx;
        public float pixelsPerUnit => ppu;
        public Vector4 border => borderPx;
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(area.width / ppu, area.height / ppu, 0.2f);
                var center = new Vector3((area.width * 0.5f - pivotPx.x) / ppu, (area.height * 0.5f - pivotPx.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
        /// <summary>
        /// Always the four corners of the rect, as for a FullRect mesh. Unity gives the UVs of the
        /// sprite's own mesh, which for a Tight sprite can have other vertices.
        /// </summary>
        public Vector2[] uv
        {
            get
            {
                float tw = tex != null && tex.width > 0 ? tex.width : 1f, th = tex != null && tex.height > 0 ? tex.height : 1f;
                float u0 = area.xMin / tw, u1 = area.xMax / tw, v0 = area.yMin / th, v1 = area.yMax / th;
                return new[] { new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u0, v0), new Vector2(u1, v0) };
            }
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        Vector4[][] uvs = new Vector4[8][];
        Color[] cols = Array.Empty<Color>();
        Color32[] cols32 = Array.Empty<Color32>();
        Vector3[] norms = Array.Empty<Vector3>();
        readonly List<int[]> subIndices = new List<int[]> { Array.Empty<int>() };
        readonly List<MeshTopology> subTopology = new List<MeshTopology> { MeshTopology.Triangles };
        Bounds box;

        public Mesh() { name = ""; }
        internal Mesh Copy()
        {
            var m = new Mesh { name = name + " Instance", verts = verts, uvs = (Vector4[][])uvs.Clone(), cols = cols, cols32 = cols32, norms = norms, box = box, indexFormat = indexFormat };
            m.subIndices.Clear(); m.subIndices.AddRange(subIndices);
            m.subTopology.Clear(); m.subTopology.AddRange(subTopology);
            return m;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => verts.Length;
        public Bounds bounds { get => box; set => box = value; }
        public int subMeshCount
        {
            get => subIndices.Count;
            set
            {
                while (subIndices.Count < value) { subIndices.Add(Array.Empty<int>()); subTopology.Add(MeshTopology.Triangles); }
                while (subIndices.Count > Math.Max(1, value)) { subIndices.RemoveAt(subIndices.Count - 1); subTopology.RemoveAt(subTopology.Count - 1); }
            }
        }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        Vector2[] Uv2(int channel) => uvs[channel] == null ? Array.Empty<Vector2>() : Array.ConvertAll(uvs[channel], v => (Vector2)v);
        public Vector2[] uv { get => Uv2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => Uv2(1); set => SetUVs(1, value); }
        public Color[] colors
        {
            get { if (cols.Length == 0 && cols32.Length > 0) return Array.ConvertAll(cols32, c => (Color)c); return (Color[])cols.Clone(); }
            set { cols = (Color[])(value ?? Array.Empty<Color>()).Clone(); cols32 = Array.Empty<Color32>(); }
        }
        public Color32[] colors32
        {
            get { if (cols32.Length == 0 && cols.Length > 0) return Array.ConvertAll(cols, c => (Color32)c); return (Color32[])cols32.Clone(); }
            set { cols32 = (Color32[])(value ?? Array.Empty<Color32>()).Clone(); cols = Array.Empty<Color>(); }
        }
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subIndices.Count; i++) if (subTopology[i] == MeshTopology.Triangles) all.AddRange(subIndices[i]);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = Array.Empty<Vector3>(); uvs = new Vector4[8][];
            cols = Array.Empty<Color>(); cols32 = Array.Empty<Color32>(); norms = Array.Empty<Vector3>();
            for (int i = 0; i < subIndices.Count; i++) subIndices[i] = Array.Empty<int>();
            box = default;
        }
        public void MarkDynamic() { }

        static T[] Slice<T>(List<T> list, int start, int length) { var a = new T[length]; list.CopyTo(start, a, 0, length); return a; }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices, 0, inVertices.Count);
        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            verts = Slice(inVertices, start, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            verts = new Vector3[length];
            Array.Copy(inVertices, start, verts, 0, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color> inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => colors = Slice(inColors, start, length);
        public void SetColors(List<Color32> inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => colors32 = Slice(inColors, start, length);
        public void SetColors(Color[] inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) { var a = new Color[length]; Array.Copy(inColors, start, a, 0, length); colors = a; }
        public void SetColors(Color32[] inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) { var a = new Color32[length]; Array.Copy(inColors, start, a, 0, length); colors32 = a; }
        public void SetUVs(int channel, Vector2[] uvs) => this.uvs[channel] = uvs == null ? null : Array.ConvertAll(uvs, v => (Vector4)v);
        public void SetUVs(int channel, Vector3[] uvs) => this.uvs[channel] = uvs == null ? null : Array.ConvertAll(uvs, v => (Vector4)v);
        public void SetUVs(int channel, Vector4[] uvs) => this.uvs[channel] = (Vector4[])uvs?.Clone();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector2> uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetUVs(channel, Slice(uvs, start, length));
        public void SetUVs(int channel, List<Vector4> uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetUVs(channel, Slice(uvs, start, length));

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var a = new int[trianglesLength]; Array.Copy(triangles, trianglesStart, a, 0, trianglesLength);
            SetTriangles(a, submesh, calculateBounds, baseVertex);
        }
        public void SetTriangles(List<int> triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetTriangles(Slice(triangles, trianglesStart, trianglesLength), submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            // baseVertex is added into the stored indices, where Unity keeps it apart for each
            // submesh.
            if (submesh >= subIndices.Count) subMeshCount = submesh + 1;
            var a = (int[])(indices ?? Array.Empty<int>()).Clone();
            if (baseVertex != 0) for (int i = 0; i < a.Length; i++) a[i] += baseVertex;
            subIndices[submesh] = a;
            subTopology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var a = new int[indicesLength]; Array.Copy(indices, indicesStart, a, 0, indicesLength);
            SetIndices(a, topology, submesh, calculateBounds, baseVertex);
        }
        public void SetIndices(List<int> indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(Slice(indices, indicesStart, indicesLength), topology, submesh, calculateBounds, baseVertex);

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (verts.Length == 0) { box = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            box = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class ComputeShader : Object
    {
        internal ComputeShader() { }
        readonly List<string> kernels = new List<string>();
        internal readonly PropertyTable props = new PropertyTable();
        readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>
        /// Any name gets an index, with new names appended, where Unity throws for a kernel the
        /// shader does not have. HasKernel likewise says yes to every name.
        /// </summary>
        public int FindKernel(string name)
        {
            int i = kernels.IndexOf(name);
            if (i < 0) { kernels.Add(name); i = kernels.Count - 1; }
            return i;
        }
        public bool HasKernel(string name) => true;
        /// <summary>
        /// A fixed 64×1×1, where Unity returns the thread group size that the kernel declares.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = 64; y = 1; z = 1; }

        public void SetInt(int id, int val) => props.Set(id, val);
        public void SetInt(string name, int val) => SetInt(Shader.PropertyToID(name), val);
        public void SetFloat(int id, float val) => props.Set(id, val);
        public void SetFloat(string name, float val) => SetFloat(Shader.PropertyToID(name), val);
        public void SetVector(int id, Vector4 val) => props.Set(id, val);
        public void SetVector(string name, Vector4 val) => SetVector(Shader.PropertyToID(name), val);
        public void SetMatrix(int id, Matrix4x4 val) => props.Set(id, val);
        public void SetInts(int id, params int[] values) => props.Set(id, values?.Clone());
        public void SetInts(string name, params int[] values) => SetInts(Shader.PropertyToID(name), values);
        public void SetFloats(int id, params float[] values) => props.Set(id, values?.Clone());
        public void SetFloats(string name, params float[] values) => SetFloats(Shader.PropertyToID(name), values);
        public void SetVectorArray(int id, Vector4[] values) => props.Set(id, values?.Clone());
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        /// <summary>
        /// kernelIndex is ignored here and in SetTexture. Buffers and textures are kept once for
        /// the whole shader, where Unity binds them to the one kernel.
        /// </summary>
        public void SetBuffer(int kernelIndex, int id, GraphicsBuffer buffer) => props.Set(id, buffer);
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => SetBuffer(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int id, ComputeBuffer buffer) => props.Set(id, buffer);
        public void SetTexture(int kernelIndex, int id, Texture texture) => props.Set(id, texture);
        public void SetTexture(int kernelIndex, string name, Texture texture) => SetTexture(kernelIndex, Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int id, Texture texture, int mipLevel) => props.Set(id, texture);

        // The kernels are GPU code that this repository never held: a dispatch runs nothing.
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
        public void DispatchIndirect(int kernelIndex, GraphicsBuffer argsBuffer, uint argsOffset = 0) { }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void EnableKeyword(in LocalKeyword keyword) => keywords.Add(keyword.name);
        public void DisableKeyword(in LocalKeyword keyword) => keywords.Remove(keyword.name);
        public bool IsKeywordEnabled(in LocalKeyword keyword) => keywords.Contains(keyword.name);
        public void SetKeyword(in LocalKeyword keyword, bool value) { if (value) EnableKeyword(in keyword); else DisableKeyword(in keyword); }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64,
            Counter = 128, IndirectArguments = 256, Constant = 512
        }
        [Flags] public enum UsageFlags { None = 0, LockBufferForWrite = 1 }

        internal byte[] data;
        internal uint counter;
        bool valid;

        public GraphicsBuffer(Target target, int count, int stride) : this(target, UsageFlags.None, count, stride) { }
        public GraphicsBuffer(Target target, UsageFlags usageFlags, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0 || stride % 4 != 0) throw new ArgumentException("Stride must be a multiple of 4", nameof(stride));
            this.target = target; this.usageFlags = usageFlags; this.count = count; this.stride = stride;
            data = new byte[(long)count * stride];
            valid = true;
        }

        public Target target { get; }
        public UsageFlags usageFlags { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        public bool IsValid() => valid;
        public void Release() { valid = false; }
        public void Dispose() => Release();

        public void SetData(Array data) => Bytes.FromArray(data, 0, this.data, 0, data.Length);
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count)
        {
            int size = Bytes.SizeOf(data.GetType().GetElementType());
            Bytes.FromArray(data, managedBufferStartIndex, this.data, graphicsBufferStartIndex * size, count);
        }
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
            => SetData(data.ToArray(), managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetData<T>(NativeArray<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
            => SetData(data.ToArray(), nativeBufferStartIndex, graphicsBufferStartIndex, count);
        public void GetData(Array data) => Bytes.ToArray(this.data, 0, data, 0, data.Length);
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            int size = Bytes.SizeOf(data.GetType().GetElementType());
            Bytes.ToArray(this.data, computeBufferStartIndex * size, data, managedBufferStartIndex, count);
        }

        public void SetCounterValue(uint counterValue) => counter = counterValue;
        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes)
            => BitConverter.TryWriteBytes(new Span<byte>(dst.data, dstOffsetBytes, 4), src.counter);
    }


    // The game only passes one on to shaders; nothing creates or fills one.
    public sealed class ComputeBuffer { }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this()
        {
            material = mat;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero); camera = null; matProps = null;
            shadowCastingMode = ShadowCastingMode.Off; receiveShadows = false;
        }
        public int layer { get; set; }
        public Bounds worldBounds { get; set; }
        public Camera camera { get; set; }
        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    // Drawing needs a GPU: every call here is accepted and draws nothing, except texture copies,
    // which move the kept pixels so that reads (AsyncGPUReadback) see them.
    public static class Graphics
    {
        /// <summary>
        /// Textures of differing sizes copy a prefix of the bytes here, with no check of size or
        /// format, where Unity reports an error and copies nothing.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) return;
            Array.Copy(src.data, dst.data, Math.Min(src.data.Length, dst.data.Length));
        }
        /// <summary>
        /// srcElement and dstElement are ignored, and any mip other than 0 is dropped.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (srcMip == 0 && dstMip == 0) CopyTexture(src, dst);
        }
        /// <summary>
        /// Rows and widths that run outside either texture are clipped rather than reported as an
        /// error. A pair of formats with differing pixel sizes is skipped without a word.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
                                       Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (src == null || dst == null || srcMip != 0 || dstMip != 0) return;
            int bpp = src.layout.bytesPerPixel;
            if (bpp != dst.layout.bytesPerPixel) return;
            for (int y = 0; y < srcHeight; y++)
            {
                int sy = srcY + y, dy = dstY + y;
                if (sy < 0 || sy >= src.h || dy < 0 || dy >= dst.h) continue;
                int n = Math.Min(srcWidth, Math.Min(src.w - srcX, dst.w - dstX));
                if (n > 0) Array.Copy(src.data, (sy * src.w + srcX) * bpp, dst.data, (dy * dst.w + dstX) * bpp, n * bpp);
            }
        }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex = 0, MaterialPropertyBlock properties = null) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1,
                                          Camera camera = null, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On,
                                          bool receiveShadows = true, int layer = 0) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void RenderPrimitivesIndexed(in RenderParams rparams, MeshTopology topology, GraphicsBuffer indexBuffer, int indexCount,
                                                   int startIndex = 0, int instanceCount = 1) { }
        public static void RenderPrimitivesIndexedIndirect(in RenderParams rparams, MeshTopology topology, GraphicsBuffer indexBuffer,
                                                           GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0) { }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            var rt = RenderTexture.active;
            if (rt == null || !clearColor) return;
            for (int i = 0; i < rt.w * rt.h; i++) rt.layout.Write(rt.data, i, backgroundColor);
        }
    }

    /// <summary>
    /// Apart from operatingSystem and processorCount, which come from the host, these are fixed
    /// values where Unity reports the device it runs on. graphicsUVStartsAtTop is false, as on
    /// OpenGL, while Unity gives true on Direct3D, Metal and Vulkan.
    /// </summary>
    public static class SystemInfo
    {
        public static bool supportsComputeShaders => true;
        public static bool supportsAsyncGPUReadback => true;
        public static bool graphicsUVStartsAtTop => false;
        public static string graphicsDeviceName => "Stand-in GPU";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 4096;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "Stand-in CPU";
        public static int systemMemorySize => 16384;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed to Linear, where Unity reports the project's colour space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// A zero-size box at the position, where Unity bounds the drawn geometry. MeshRenderer
        /// does not override it, so its bounds never cover the mesh.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = value == null ? Array.Empty<Material>() : new[] { value }; }
        // Unity hands each renderer its own copy of its material on the first read of .material.
        bool ownsMaterial;
        public Material material
        {
            get
            {
                if (mats.Length == 0) return null;
                if (!ownsMaterial && mats[0] != null) { mats[0] = new Material(mats[0]) { name = mats[0].name + " (Instance)" }; ownsMaterial = true; }
                return mats[0];
            }
            set { sharedMaterial = value; ownsMaterial = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            block.props.CopyFrom(properties.props);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { sharedMaterial = DefaultMaterial; }
        static Material defaultMaterial;
        static Material DefaultMaterial => defaultMaterial ? defaultMaterial : defaultMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        /// <summary>
        /// Scale is applied to the sprite box, but rotation and flipX are not, where Unity's bounds
        /// enclose the sprite as drawn.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var b = sprite.bounds;
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(b.center), new Vector3(b.size.x * Mathf.Abs(s.x), b.size.y * Mathf.Abs(s.y), b.size.z));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        Mesh own, shared;
        public Mesh sharedMesh { get => shared; set { shared = value; own = null; } }
        public Mesh mesh
        {
            get
            {
                if (own == null) { own = shared != null ? shared.Copy() : new Mesh(); shared = own; }
                return own;
            }
            set { own = value; shared = value; }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2] { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        /// <summary>
        /// Replaces the whole array, so positionCount becomes the array length, where Unity keeps
        /// positionCount and sets only that many positions.
        /// </summary>
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4, R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8, R16_UNorm = 21, R16G16_UNorm = 22, R16G16B16A16_UNorm = 24, R16_SFloat = 45, R16G16_SFloat = 46,
        R16G16B16A16_SFloat = 48, R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32A32_SFloat = 52, B8G8R8A8_SRGB = 57,
        B8G8R8A8_UNorm = 59
    }
}
