/*
 * Draws water particle movement into a single-channel half-float render texture, together with two
 * plain data structs used elsewhere in the terrain code. Init must run first: it frees any earlier
 * resources, loads the WaterTrail shader, and sizes the texture from the world rectangle times
 * pixelsPerUnit. Each LateUpdate pulls GPU buffers and elapsed simulation time from the Source
 * delegate. It then sets the material properties and procedurally draws one line for every
 * stride-th live particle. The texture is only wiped by Init and Clear, never between frames.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterTD.Terrain
{
    [Serializable]
    public struct FoliageSlot
    {
        public int   kind;
        public float weight;
        public bool  grove;
    }

    public struct LandFeature
    {
        public int       slot;
        public Vector2   anchor;
        public Vector2[] track;
    }

    /// <summary>
    /// Draws the water particles' movement into <see cref="TrailTex"/>: one line per
    /// stride-th live particle, deposited every frame the simulation ticked.
    /// </summary>
    public class WaterTrails : MonoBehaviour
    {
        public const float DepositHz = 60f;

        /// <summary>
        /// Returning false skips the frame. ticked is used as _Dt and scales the deposit, so a
        /// value of zero or less also draws nothing.
        /// </summary>
        public delegate bool Source(out GraphicsBuffer positions, out GraphicsBuffer velocities,
                                    out GraphicsBuffer flags, out int alive, out float ticked);

        [SerializeField] float pixelsPerUnit = 16f;
        [SerializeField] int   stride = 8;
        [SerializeField] float deposit = 0.02f;
        [SerializeField] float maxSegment = 0.5f;

        Source        source;
        Material      material;
        CommandBuffer cmd;
        Vector2       worldMin;
        Vector2       worldSize;

        public RenderTexture TrailTex { get; private set; }

        public float PixelsPerUnit => pixelsPerUnit;

        public void Init(Source particleSource, Vector2 min, Vector2 size)
        {
            // Releasing first means a repeated Init does not leak the previous command buffer,
            // texture and material.
            Release();
            source = particleSource;
            worldMin = min;
            worldSize = size;

            var shader = Resources.Load<Shader>("WaterTrail");
            if (shader == null)
            {
                Debug.LogError("WaterTrails: Resources/WaterTrail.shader not found.");
                // Disabling stops LateUpdate, and TrailTex stays null, so the component remains
                // inert.
                enabled = false;
                return;
            }

            material = new Material(shader);
            cmd = new CommandBuffer { name = "WaterTrails" };

            // For example, a 40 by 25 unit world at 16 pixels per unit gives 640 by 400 pixels.
            // The Max keeps a zero or negative size from requesting an empty texture.
            int width  = Mathf.Max(Mathf.CeilToInt(size.x * pixelsPerUnit), 1);
            int height = Mathf.Max(Mathf.CeilToInt(size.y * pixelsPerUnit), 1);
            TrailTex = new RenderTexture(width, height, 0, RenderTextureFormat.RHalf)
            {
                name = "WaterTrails",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            TrailTex.Create();
            Clear();
        }

        public void Clear()
        {
            if (TrailTex == null) return;
            // The previous active target is restored so that later immediate-mode rendering is not
            // left pointing at the trail texture.
            var previous = RenderTexture.active;
            RenderTexture.active = TrailTex;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
        }

        void LateUpdate()
        {
            if (source == null || TrailTex == null) return;
            if (!source(out var positions, out var velocities, out var flags, out int alive, out float ticked)) return;
            if (positions == null || velocities == null || flags == null || alive <= 0) return;
            if (ticked <= 0f) return;

            using (TerrainStage.Trails.Auto())
            {
                material.SetBuffer(Ids.Positions, positions);
                material.SetBuffer(Ids.Velocities, velocities);
                material.SetBuffer(Ids.Flags, flags);
                material.SetVector(Ids.WorldMin, worldMin);
                material.SetVector(Ids.WorldSize, worldSize);
                material.SetFloat(Ids.FlipY, SystemInfo.graphicsUVStartsAtTop ? -1f : 1f);
                // The deposit scales with elapsed time, measured against a 60 Hz tick. With
                // deposit 0.02 and ticked 1/30 s, this gives 0.02 × (1/30) × 60 = 0.04, twice a
                // single tick's amount.
                material.SetFloat(Ids.Deposit, deposit * ticked * DepositHz);
                material.SetFloat(Ids.MaxSeg, maxSegment);
                // This is 1.5 pixels expressed in world units: 1.5 / 16 = 0.09375 at the default
                // density.
                material.SetFloat(Ids.MinSeg, 1.5f / Mathf.Max(pixelsPerUnit, 1f));
                material.SetFloat(Ids.Dt, ticked);
                int step = Mathf.Max(1, stride);
                material.SetFloat(Ids.Stride, step);

                cmd.Clear();
                cmd.SetRenderTarget(TrailTex);
                // Lines topology needs two vertices per line, hence the doubling of the line
                // count.
                cmd.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Lines, DrawnLines(alive, step) * 2);
                Graphics.ExecuteCommandBuffer(cmd);
            }
        }

        /// <summary>
        /// Uses ceiling division so a partial final group still gets a line. For example, 100 alive
        /// with stride 8 gives 107 / 8 = 13. A stride of zero or less counts as 1.
        /// </summary>
        public static int DrawnLines(int alive, int stride)
        {
            if (alive <= 0) return 0;
            int step = Mathf.Max(1, stride);
            return (alive + step - 1) / step;
        }

        void Release()
        {
            cmd?.Release();
            cmd = null;
            if (TrailTex != null)
            {
                TrailTex.Release();
                TrailTex = null;
            }
            if (material != null)
            {
                Destroy(material);
                material = null;
            }
        }

        void OnDestroy()
        {
            // The reference is kept because Release nulls TrailTex, and the texture object is
            // still handed to DestroyTexture afterwards.
            var trails = TrailTex;
            Release();
            TerrainFieldGpu.DestroyTexture(trails);
        }

        /// <summary>
        /// Property IDs are resolved once, so LateUpdate avoids string lookups every frame.
        /// </summary>
        static class Ids
        {
            public static readonly int Deposit    = Shader.PropertyToID("_Deposit");
            public static readonly int Dt         = Shader.PropertyToID("_Dt");
            public static readonly int Flags      = Shader.PropertyToID("_Flags");
            public static readonly int FlipY      = Shader.PropertyToID("_FlipY");
            public static readonly int MaxSeg     = Shader.PropertyToID("_MaxSeg");
            public static readonly int MinSeg     = Shader.PropertyToID("_MinSeg");
            public static readonly int Positions  = Shader.PropertyToID("_Positions");
            public static readonly int Stride     = Shader.PropertyToID("_Stride");
            public static readonly int Velocities = Shader.PropertyToID("_Velocities");
            public static readonly int WorldMin   = Shader.PropertyToID("_WorldMin");
            public static readonly int WorldSize  = Shader.PropertyToID("_WorldSize");
        }
    }
}
