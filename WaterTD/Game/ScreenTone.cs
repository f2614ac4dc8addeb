/*
 * Draws a screen tint over the main orthographic camera while game code keeps asking for it. Set
 * copies the dimming amount, the light list and the palette ramp into static arrays and stamps the
 * current frame. On the first call it builds the material and the pass and subscribes OnCamera to
 * URP's beginCameraRendering. On each camera render, OnCamera unhooks once a frame has gone by
 * without a Set. Otherwise it uploads the stored values to the material and enqueues Pass, which
 * blits the camera colour through the material into a fresh texture and makes that texture the
 * camera colour.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace WaterTD.Game
{
    /// <summary>A fullscreen tone pass over the main orthographic camera: up to
    /// MaxLights screen-space lights, a dimming amount and an optional palette
    /// ramp, applied before post-processing. Set must be called on every frame
    /// the tone is wanted. There is nothing to revert: the pass drops itself
    /// as the requests stop.</summary>
    public static class ScreenTone
    {
        public const int MaxLights = 4;
        static readonly int ViewId = Shader.PropertyToID("_ToneView");
        static readonly int LightsId = Shader.PropertyToID("_ToneLights");
        static readonly int DimId = Shader.PropertyToID("_ToneDim");
        static readonly int PaletteId = Shader.PropertyToID("_TonePalette");
        static readonly int RampId = Shader.PropertyToID("_ToneRamp");

        static Material material;
        static Pass pass;
        static bool hooked;
        static int askedFrame = -1;   // the frame of the last Set
        static float dim;
        static bool palette;
        static readonly Vector4[] lights = new Vector4[MaxLights];
        static readonly Vector4[] ramp = new Vector4[MaxLights];

        public static bool Listening => hooked;

        public static void Set(float steps, Vector4[] lightList, int lightCount, Color32[] tones)
        {
            // When neither dimming nor a palette is asked for, the call returns before askedFrame
            // is refreshed, so the hook lapses on its own.
            if (steps <= 0f && tones == null) return;
            if (!Application.isPlaying) return;
            // For example, steps of 3.5 become 2, and negative steps become 0.
            dim = Mathf.Clamp(steps, 0f, 2f);
            // Slots past lightCount or past the array's end are zeroed, so lights from an earlier
            // call never linger. With lightCount 2, slots 2 and 3 are zero.
            for (int i = 0; i < MaxLights; i++) lights[i] = lightList != null && i < lightCount && i < lightList.Length ? lightList[i] : Vector4.zero;
            palette = tones != null;
            if (palette)
            {
                // The tones are stored as sRGB bytes; they are converted when
                // the project renders in linear space.
                bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
                // A short tone list repeats its last entry. With two tones the ramp is t0, t1, t1,
                // t1.
                for (int i = 0; i < MaxLights; i++) { Color c = tones[Mathf.Min(i, tones.Length - 1)]; ramp[i] = linear ? c.linear : c; }
            }
            askedFrame = Time.frameCount;
            // Once subscribed, a call only refreshes the stored values.
            if (hooked) return;
            if (material == null)
            {
                Shader shader = Shader.Find("Hidden/WaterTD/ScreenTone");
                // Returns with hooked still false, so every later Set looks for the shader again.
                if (shader == null) { Debug.LogError("ScreenTone: the Hidden/WaterTD/ScreenTone shader is missing; the Meteor's fire frame will not show."); return; }
                material = new Material(shader) { name = "ScreenTone", hideFlags = HideFlags.DontSave };
            }
            // The pass runs before post-processing and asks URP for an intermediate colour
            // texture, because Pass skips frames whose active target is the back buffer.
            if (pass == null) pass = new Pass { renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing, requiresIntermediateTexture = true };
            RenderPipelineManager.beginCameraRendering += OnCamera;
            hooked = true;
        }

        static void Unhook()
        {
            if (!hooked) return;
            // Unsubscribing is the only teardown; the material and the pass are kept for reuse by
            // the next Set.
            RenderPipelineManager.beginCameraRendering -= OnCamera;
            hooked = false;
        }

        // Domain-reload-off play starts must not inherit a hooked pass.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnPlay()
        {
            Unhook();
            // Clears the stamp so that a value left over from an earlier play session cannot pass
            // the frame checks in OnCamera.
            askedFrame = -1;
        }

        static void OnCamera(ScriptableRenderContext context, Camera cam)
        {
            // After Set on frame 10, the subscription holds through frame 11 and is dropped on
            // frame 12.
            if (!Application.isPlaying || Time.frameCount > askedFrame + 1) { Unhook(); return; }
            // The tone is drawn only on a frame when Set was called; the one-frame grace above
            // only keeps the subscription alive.
            if (askedFrame != Time.frameCount || material == null || cam != Camera.main || !cam.orthographic) return;
            Vector3 p = cam.transform.position;
            // Packs the camera's centre with its half-width and half-height. Orthographic size 5
            // at aspect 16:9 gives a half-width of about 8.89 and a half-height of 5.
            material.SetVector(ViewId, new Vector4(p.x, p.y, cam.orthographicSize * cam.aspect, cam.orthographicSize));
            material.SetVectorArray(LightsId, lights);
            material.SetFloat(DimId, dim);
            material.SetFloat(PaletteId, palette ? 1f : 0f);
            // The ramp is uploaded only while the palette is on.
            if (palette) material.SetVectorArray(RampId, ramp);
            pass.material = material;
            // The pass is enqueued again for each frame the tone is drawn.
            cam.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(pass);
        }

        sealed class Pass : ScriptableRenderPass
        {
            public Material material;
            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                // The back buffer cannot be used as a blit source here, so that case is skipped.
                if (resources.isActiveTargetBackBuffer || material == null) return;
                TextureHandle source = resources.activeColorTexture;
                TextureDesc desc = renderGraph.GetTextureDesc(source);
                desc.name = "ScreenTone";
                // The new texture copies the source's size and format, but it has no depth buffer
                // and is not cleared, because the blit writes every pixel.
                desc.clearBuffer = false;
                desc.depthBufferBits = 0;
                TextureHandle target = renderGraph.CreateTexture(desc);
                RenderGraphUtils.AddBlitPass(renderGraph,
                    new RenderGraphUtils.BlitMaterialParameters(source, target, material, 0), nameof(ScreenTone));
                // Later passes, post-processing included, now read the toned texture as the camera
                // colour.
                resources.cameraColor = target;
            }
        }
    }
}
