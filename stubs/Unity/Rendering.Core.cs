// Part of a stand-in for the Unity engine (see README): UnityEngine.Rendering — keywords, command
// buffers (recorded as no-ops), AsyncGPUReadback (done at once, with the data the buffer or texture
// holds), the render pipeline hooks and the rendering enums.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public readonly struct LocalKeyword : IEquatable<LocalKeyword>
    {
        readonly string keywordName;
        readonly bool valid;
        public LocalKeyword(Shader shader, string name) { keywordName = name; valid = shader != null && !string.IsNullOrEmpty(name); }
        public LocalKeyword(ComputeShader shader, string name) { keywordName = name; valid = shader != null && !string.IsNullOrEmpty(name); }
        public string name => keywordName;
        public bool isValid => valid;
        public bool Equals(LocalKeyword other) => keywordName == other.keywordName;
        public override bool Equals(object o) => o is LocalKeyword k && Equals(k);
        public override int GetHashCode() => keywordName?.GetHashCode() ?? 0;
        public override string ToString() => keywordName;
    }

    public readonly struct GlobalKeyword
    {
        public readonly string name;
        public GlobalKeyword(string name) { this.name = name; }
        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }

    public struct RenderTargetIdentifier
    {
        internal readonly Texture texture;
        public RenderTargetIdentifier(Texture tex) { texture = tex; }
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
    }

    // Commands are accepted and dropped: there is no GPU to run them on.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public void SetViewport(Rect pixelRect) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount,
                                   int instanceCount = 1, MaterialPropertyBlock properties = null) { }
    }

    public static class CommandBufferPool
    {
        static readonly Stack<CommandBuffer> pool = new Stack<CommandBuffer>();
        public static CommandBuffer Get() => pool.Count > 0 ? pool.Pop() : new CommandBuffer();
        public static CommandBuffer Get(string name) { var c = Get(); c.name = name; return c; }
        public static void Release(CommandBuffer buffer) { buffer.Clear(); pool.Push(buffer); }
    }

    // A finished readback: it holds a copy of the bytes taken when it was requested.
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] bytes;
        internal bool failed;
        public bool done => true;
        public bool hasError => failed || bytes == null;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public void WaitForCompletion() { }
        /// <summary>
        /// The layer argument is ignored: every call views the whole byte array as T, where Unity
        /// reads the given layer of a texture array or 3D texture.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(bytes, Bytes.SizeOf(typeof(T)));
        }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<(AsyncGPUReadbackRequest req, Action<AsyncGPUReadbackRequest> callback)> pending = new List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();
        static bool hooked;

        // Unity calls the callbacks later in the frame; the stand-in calls them when the frame ends.
        static AsyncGPUReadbackRequest Done(byte[] bytes, int width, int height, Action<AsyncGPUReadbackRequest> callback)
        {
            var req = new AsyncGPUReadbackRequest { bytes = bytes, width = width, height = height, failed = bytes == null };
            if (callback != null)
            {
                pending.Add((req, callback));
                if (!hooked) { hooked = true; Engine.FrameEnded += Flush; }
            }
            return req;
        }

        static void Flush()
        {
            if (pending.Count == 0) return;
            var now = pending.ToArray();
            pending.Clear();
            foreach (var (req, callback) in now)
            {
                try { callback(req); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static byte[] Slice(byte[] src, int offset, int size)
        {
            if (src == null || offset < 0 || size < 0 || offset + size > src.Length) return null;
            var b = new byte[size];
            Array.Copy(src, offset, b, 0, size);
            return b;
        }

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(src != null && src.IsValid() ? (byte[])src.data.Clone() : null, src?.count * src?.stride ?? 0, 1, callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(src != null && src.IsValid() ? Slice(src.data, offset, size) : null, size, 1, callback);
        /// <summary>
        /// Any mip other than 0 gives a failed request here, where Unity reads back the requested
        /// mip level.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
            => Done(src != null && mipIndex == 0 ? (byte[])src.data.Clone() : null, src?.w ?? 0, src?.h ?? 0, callback);
        /// <summary>
        /// z and depth are ignored and only mip 0 is read, where Unity reads the given depth slices
        /// of the given mip. A region that runs outside the texture gives a failed request.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
                                                      Action<AsyncGPUReadbackRequest> callback = null)
        {
            byte[] bytes = null;
            if (src != null && mipIndex == 0 && x >= 0 && y >= 0 && width >= 0 && height >= 0 && x + width <= src.w && y + height <= src.h)
            {
                int bpp = src.layout.bytesPerPixel;
                bytes = new byte[width * height * bpp];
                for (int row = 0; row < height; row++)
                    Array.Copy(src.data, ((y + row) * src.w + x) * bpp, bytes, row * width * bpp, width * bpp);
            }
            return Done(bytes, width, height, callback);
        }
    }

    public struct ScriptableRenderContext { }

    // The hooks a render pipeline calls as it draws a camera; the stand-in calls them once a frame
    // for each enabled camera, as the frame ends, and draws nothing.
    public static class RenderPipelineManager
    {
        static Action<ScriptableRenderContext, Camera> begin;
        static bool hooked;
        static void Hook() { if (!hooked) { hooked = true; Engine.FrameEnded += RenderCameras; } }

        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering { add { begin += value; Hook(); } remove => begin -= value; }

        static void RenderCameras()
        {
            if (begin == null) return;
            var ctx = new ScriptableRenderContext();
            foreach (var cam in Camera.all.ToArray())
            {
                if (!cam || !cam.isActiveAndEnabled) continue;
                begin?.Invoke(ctx, cam);
            }
        }
    }
}
