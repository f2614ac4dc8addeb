// Part of a stand-in for the Unity engine (see README): the parts of URP and its render graph that
// the game's passes are written against. Passes can be made and enqueued; no frame is ever recorded.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public class ContextItem { public virtual void Reset() { } }

    public class ContextContainer : IDisposable
    {
        readonly Dictionary<Type, ContextItem> items = new Dictionary<Type, ContextItem>();
        public T Get<T>() where T : ContextItem, new() => items.TryGetValue(typeof(T), out var v) ? (T)v : throw new InvalidOperationException($"{typeof(T).Name} was not created");
        public T Create<T>() where T : ContextItem, new() { var t = new T(); items[typeof(T)] = t; return t; }
        public void Dispose() { foreach (var i in items.Values) i.Reset(); items.Clear(); }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct TextureHandle
    {
        internal int id;
        public bool IsValid() => id != 0;
    }

    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }

    public struct TextureDesc
    {
        public int width, height;
        public DepthBits depthBufferBits;
        public GraphicsFormat colorFormat;
        public bool enableRandomWrite, clearBuffer;
        public string name;
        public TextureDesc(int width, int height) : this()
        {
            this.width = width; this.height = height; colorFormat = GraphicsFormat.R8G8B8A8_UNorm; clearBuffer = true;
        }
    }

    public class RenderGraph
    {
        readonly List<TextureDesc> textures = new List<TextureDesc> { default };
        public TextureHandle CreateTexture(in TextureDesc desc) { textures.Add(desc); return new TextureHandle { id = textures.Count - 1 }; }
        public TextureDesc GetTextureDesc(in TextureHandle texture) => texture.id > 0 && texture.id < textures.Count ? textures[texture.id] : default;
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static class RenderGraphUtils
    {
        public struct BlitMaterialParameters
        {
            public TextureHandle source, destination;
            public Material material;
            public int shaderPass;
            public BlitMaterialParameters(TextureHandle source, TextureHandle destination, Material material, int shaderPass) : this()
            {
                this.source = source; this.destination = destination; this.material = material; this.shaderPass = shaderPass;
            }
        }
        /// <summary>
        /// The body is empty, so no pass is added to the graph. URP would record a blit from source
        /// to destination through the material's shader pass.
        /// </summary>
        public static void AddBlitPass(RenderGraph graph, BlitMaterialParameters blitParameters, string passName = "Blit (Material)") { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200, BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220,
        BeforeRenderingDeferredLights = 230, AfterRenderingDeferredLights = 240, BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350, AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600, AfterRendering = 1000
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public bool requiresIntermediateTexture { get; set; }
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    // A renderer takes passes for the frame it is drawing; the stand-in draws no frame, so it drops them.
    public abstract class ScriptableRenderer
    {
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }
    internal sealed class StandInRenderer : ScriptableRenderer { }

    public class UniversalResourceData : ContextItem
    {
        public bool isActiveTargetBackBuffer { get; internal set; }
        public TextureHandle activeColorTexture { get; internal set; }
        public TextureHandle cameraColor { get; set; }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        readonly ScriptableRenderer renderer = new StandInRenderer();
        public ScriptableRenderer scriptableRenderer => renderer;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
