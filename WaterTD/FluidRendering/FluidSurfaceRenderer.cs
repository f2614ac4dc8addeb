/*
 * Draws the fluid each LateUpdate from the sim's GPU buffers and the effects it collects. Each
 * frame starts by gathering this frame's hole, ring, look and flare data from the sim into
 * fixed-size arrays. If the underlay is on, it then deposits particles into a render texture and
 * draws a bounds-sized quad that reads that texture through a baked palette texture. Next it binds
 * a large set of values and buffers to one shared property block and draws the particles as
 * instanced quads, optionally followed by a ball overlay and the status pass. Every dot value is
 * mirrored into an optional compute pass that precomputes per-slot colours, and a material keyword
 * switches that pass on. GPU objects are created on first use and released in OnDisable.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using WaterTD.Fluid;

namespace WaterTD.FluidRendering
{
    /// <summary>
    /// Two passes, both from the baked particle state, neither of which steps the sim: deposit the
    /// particle discs into a splat buffer at <see cref="FluidRendering.WaterRenderSettings.texelsPerUnit"/>
    /// ×, then draw a quad that samples that buffer through a palette lookup. The particles themselves
    /// are drawn on top as instanced dot quads.
    /// </summary>
    public class FluidSurfaceRenderer : MonoBehaviour
    {
        /// <summary>
        /// The sim whose buffers, counts and collected effects every pass reads; LateUpdate does
        /// nothing while it or its positions buffer is null.
        /// </summary>
        [SerializeField] private FluidSim sim;
        /// <summary>
        /// Render settings are read fresh each frame, so an edit shows on the next frame without
        /// any rebinding; only the LUT waits on a hash check before it rebakes.
        /// </summary>
        [SerializeField] private WaterRenderSettings settings;
        /// <summary>
        /// OnEnable reads this to build the splat material, so it has to be set, in the inspector
        /// or through Configure, before the component is enabled.
        /// </summary>
        [SerializeField] private Shader splatShader;
        [SerializeField] private Shader surfaceShader;
        /// <summary>
        /// Optional: when unassigned, DrawDots looks the dot shader up by name on first use.
        /// </summary>
        [SerializeField] private Shader dotShader;
        private Material splatMaterial;
        private Material surfaceMaterial;
        private Material dotMaterial;
        /// <summary>
        /// One property block filled for the dot draw and also handed to the ball draw and to the
        /// status pass.
        /// </summary>
        private MaterialPropertyBlock dotProps;
        private Mesh surfaceQuad;
        /// <summary>
        /// Index buffer for the instanced dot quads, made on the first dot draw and reused by the
        /// ball overlay.
        /// </summary>
        private GraphicsBuffer dotIndex;

        // The route-ball overlay: drawn over the same dot quads with its own material. The dot material
        // carries the keyword that switches the ball data on.
        private Material ballMaterial;
        /// <summary>
        /// Mirrors the WATERTD_BALLS state last set on the dot material, so the keyword is only
        /// touched when the overlay turns on or off.
        /// </summary>
        private bool ballsDrawn;
        private LocalKeyword ballsKeyword;
        /// <summary>
        /// One hue per ball type, four components copied once from BallMath when the ball material
        /// is made.
        /// </summary>
        private Vector4 ballHues;
        private Texture2D lutTex;
        // baked LUT key: the ramps it was baked from, so a changed theme rebakes it.
        private int bakedLutHash;
        /// <summary>
        /// Null until the first BindValues tries to create it, and it stays null if TryCreate
        /// returns null; statusTried limits that attempt to once per enable.
        /// </summary>
        private WaterStatusPass status;
        private bool statusTried;
        /// <summary>
        /// Number of leading hole entries filled this frame; every per-hole loop stops here.
        /// </summary>
        private int holeCount;
        /// <summary>
        /// Reused for the splat pass; cleared and refilled every frame.
        /// </summary>
        private CommandBuffer cmd;

        // The dot fill's own colour pass, and the keyword that switches it on. `colourCs` is null where
        // there is no compute shader (WebGL), and then the keyword stays off and the colouring runs in
        // the dot shader itself.
        private ComputeShader colourCs;
        private bool colourTried;
        /// <summary>
        /// Per-slot output of the colour kernel; it grows when needed and is never shrunk while the
        /// component is enabled.
        /// </summary>
        private GraphicsBuffer dotColours;
        private LocalKeyword coloursKeyword;
        private bool coloursDrawn;

        /// <summary>Seconds the hurt tint lasts; handed to the dot shader.</summary>
        public const float HurtSeconds = 0.5f;

        /// <summary>
        /// Stays -1 until EnsureColourPass finds the DotColour kernel; it is set in the same step
        /// as colourCs, and only read while colourCs is non-null.
        /// </summary>
        private int kDotColour = -1;
        private readonly Vector4[] pullRamp = new Vector4[8];

        /// <summary>
        /// Ten entries: slots 0 to 4 hold the lava ramp and slots 5 to 9 the dense ramp, filled in
        /// BindValues.
        /// </summary>
        private readonly Vector4[] kindRamp = new Vector4[10];
        private readonly Vector4[] burnRamp = new Vector4[7];
        private readonly Vector4[] fanRamp = new Vector4[3];
        private readonly Vector4[] laserWaterRamp = new Vector4[4];
        private readonly Vector4[] chargeRamp = new Vector4[5];
        /// <summary>
        /// Filled by CollectChargeHits; the count it returns is bound alongside the array.
        /// </summary>
        private readonly Vector4[] chargeHits = new Vector4[24];
        /// <summary>
        /// Eight slots handed to CollectBlackHoles, which returns how many it filled; the same
        /// array feeds the splat pass, the dot fill and the status pass.
        /// </summary>
        private readonly Vector4[] holes = new Vector4[8];
        private readonly Vector4[] holeRings = new Vector4[8];
        /// <summary>
        /// Parallel to holes: entry i says whether hole i is a singularity, and it selects that
        /// hole's ring band and flare tones.
        /// </summary>
        private readonly bool[] singular = new bool[8];
        private readonly Vector4[] holeLooks = new Vector4[8];
        /// <summary>
        /// Sixteen slots, refilled each frame from sim.WhirlpoolRing by index.
        /// </summary>
        private readonly Vector4[] whirlRings = new Vector4[16];
        private readonly Vector4[] horizonRamp = new Vector4[8];
        /// <summary>
        /// One block of FlareBins entries per hole slot; the bins for hole i start at i ×
        /// FlareBins.
        /// </summary>
        private readonly Vector4[] flareTones = new Vector4[8 * BlackHoleRing.FlareBins];
        private readonly Vector4[] flareEmber = new Vector4[8];
        private readonly Vector4[] hurtColors = new Vector4[6];

        /// <summary>Multiplier on the settings' speed maximum.</summary>
        public float SpeedRampScale { get; set; } = 1f;
        /// <summary>
        /// Bounds the splat texture was sized for; a different sim bounds size recreates the
        /// texture.
        /// </summary>
        private Vector2 splatBounds;
        /// <summary>
        /// Bounds the surface quad was built for; a change rebuilds the mesh in DrawSurface.
        /// </summary>
        private Vector2 surfaceQuadBounds;

        /// <summary>
        /// The texture is replaced when the sim bounds change, so a caller should re-read this
        /// property rather than keep the texture.
        /// </summary>
        public RenderTexture SplatRT { get; private set; }

        /// <summary>The radar/status pass, for callers that need to read it.</summary>
        public WaterStatusPass Status => status;

        public WaterRenderSettings Settings => settings;

        // Normalisation rides the scale too, not only the binning — otherwise raising the scale
        // pushes every particle past 1 and saturates the fast ramp colour flat.
        private float SpeedMax => settings.speedMax * SpeedRampScale;

        /// <summary>
        /// Wires the sim, the settings and the two underlay shaders from code; the dot shader keeps
        /// its serialized value or falls back to the name lookup in DrawDots.
        /// </summary>
        public void Configure(FluidSim s, WaterRenderSettings w, Shader splat, Shader surface)
        {
            sim = s; settings = w; splatShader = splat; surfaceShader = surface;
        }

        /// <summary>
        /// Only the splat material and the command buffer are made here; everything else is built
        /// on first use from LateUpdate.
        /// </summary>
        private void OnEnable()
        {
            splatMaterial = new Material(splatShader);
            cmd = new CommandBuffer { name = "FluidSplat" };
        }

        /// <summary>
        /// Sizes the splat target to the sim bounds at texelsPerUnit texels per world unit, rounded
        /// up and at least one texel: bounds (20, 12) at 4 texels per unit give 80 × 48. Half-float
        /// RGBA channels can hold values outside 0..1. The texture is kept while the bounds match,
        /// and released and rebuilt when they change.
        /// </summary>
        private void EnsureSplatRT()
        {
            var b = sim.Settings.boundsSize;
            if (SplatRT != null && splatBounds == b) return;
            if (SplatRT != null) { SplatRT.Release(); SplatRT = null; }
            splatBounds = b;

            var wpx = Mathf.Max(1, Mathf.CeilToInt(b.x * settings.texelsPerUnit));
            var hpx = Mathf.Max(1, Mathf.CeilToInt(b.y * settings.texelsPerUnit));
            SplatRT = new RenderTexture(wpx, hpx, 0, RenderTextureFormat.ARGBHalf);
            // Bilinear sampling lets the surface quad read smooth values between texels; clamp
            // stops edge texels from wrapping to the opposite side.
            SplatRT.filterMode = FilterMode.Bilinear;
            SplatRT.wrapMode = TextureWrapMode.Clamp;
            SplatRT.Create();
        }

        /// <summary>
        /// Releases the GPU objects and resets the lazy-creation flags so the next enable builds
        /// everything afresh. The render texture is destroyed with DestroyImmediate outside play
        /// mode, where Destroy cannot be used.
        /// </summary>
        private void OnDisable()
        {
            cmd?.Release(); cmd = null;
            if (SplatRT != null)
            {
                SplatRT.Release();
                if (Application.isPlaying) Destroy(SplatRT); else DestroyImmediate(SplatRT);
                SplatRT = null;
            }
            if (splatMaterial != null) Destroy(splatMaterial);
            if (surfaceMaterial != null) { Destroy(surfaceMaterial); surfaceMaterial = null; }
            if (dotMaterial != null) { Destroy(dotMaterial); dotMaterial = null; }
            if (ballMaterial != null) { Destroy(ballMaterial); ballMaterial = null; }
            ballsDrawn = false;
            status?.Release();
            status = null;
            // Clearing the flag lets the next enable call TryCreate again.
            statusTried = false;
            if (surfaceQuad != null) { Destroy(surfaceQuad); surfaceQuad = null; }
            if (lutTex != null) { Destroy(lutTex); lutTex = null; }
            dotIndex?.Release();
            dotIndex = null;
            dotColours?.Release();
            dotColours = null;
            colourCs = null;
            kDotColour = -1;
            // The next enable is a new material, so the pass has to be looked up and the draw re-gated
            // from scratch — a kept `true` would leave a keyword that nothing is on to bind.
            colourTried = false;
            coloursDrawn = false;
        }

        /// <summary>
        /// The order matters. The hole arrays and flare tones are filled first because the splat
        /// pass and then the dot fill read them in the same frame. The surface draw follows the
        /// splats because it samples SplatRT and needs the LUT from EnsureLut.
        /// </summary>
        private void LateUpdate()
        {
            if (sim == null || sim.PositionsBuffer == null) return;
            using (SimStage.RenderWater.Auto())
            {
                // Pushed into the sim every frame so a settings edit reaches it; the same value is
                // also bound to the dot shader in BindValues.
                sim.FlameLifeJitter = settings.flameLifeJitter;
                holeCount = sim.CollectBlackHoles(holes);
                // Ring band per hole, from its age and whether it is a singularity.
                sim.CollectSupernovae(singular);
                // Only the first holeCount rings are rebuilt, and singular[i] is paired with
                // holes[i] by index.
                for (var i = 0; i < holeCount; i++) holeRings[i] = BlackHoleRing.Band(holes[i].z, singular[i]);
                // What each hole's body renders as.
                sim.CollectHoleLooks(holeLooks);
                // Uses Time.time, the same clock later bound as the status time and handed to the
                // status pass.
                FillFlareTones(Time.time);
                // With the underlay off, neither the splat texture nor the LUT is touched, so
                // neither is created until the underlay is turned on.
                if (settings.drawUnderlay)
                {
                    using (SimStage.RenderSplats.Auto()) RenderSplats();
                    using (SimStage.RenderSurface.Auto()) { EnsureLut(); DrawSurface(); }
                }

                // The dots draw whether or not the underlay is on.
                using (SimStage.RenderDots.Auto()) DrawDots();
            }
        }

        // A ramp shorter than the bar at `i` holds its last tone; a missing or empty ramp reads white.
        private static Color FlameTone(Color[] ramp, int i) => ramp == null || ramp.Length == 0 ? Color.white : ramp[Mathf.Min(i, ramp.Length - 1)];

        // `clear.a = 0` is what turns the lamp off, so a bar the ramp does not have keeps reading as off
        // rather than standing in with its neighbour's tone.
        private static Color KindTone(Color[] ramp, int i, bool linear)
        {
            // Example: a five-entry ramp asked for index 6 returns clear, while index 2 returns
            // that colour with alpha forced to one and, in a linear project, converted to linear.
            if (ramp == null || i >= ramp.Length) return Color.clear;
            var c = ramp[i];
            c.a = 1f;
            return linear ? c.linear : c;
        }

        /// <summary>
        /// Nothing is drawn, neither balls nor status pass, while no particle is alive. Otherwise
        /// the steps run in a fixed order. The colour pass is looked up before any value is bound,
        /// so on its first frame the P setters already mirror into the compute shader. BindValues,
        /// which also creates the status pass, runs before the colour gate checks for it and before
        /// the dispatch, so the kernel sees this frame's values.
        /// </summary>
        private void DrawDots()
        {
            if (sim.AliveCount == 0) return;
            if (dotMaterial == null)
            {
                // Shader.Find returns null for a shader left out of the build, and Material(null) throws
                // straight into LateUpdate every frame.
                if (dotShader == null) dotShader = Shader.Find("WaterTD/FluidDebugDots");
                // Without a shader the whole dot draw is skipped this frame, and the lookup is
                // tried again on the next.
                if (dotShader == null) return;
                // Transparent, drawn after the default transparent queue.
                dotMaterial = new Material(dotShader) { renderQueue = 3010 };
            }
            dotProps ??= new MaterialPropertyBlock();
            // Needs dotMaterial to exist, because the keyword is built against its shader.
            EnsureColourPass();

            BindBuffers();
            var pullOn = BindValues();

            // The oversized world bounds keep the quads, whose positions live in GPU buffers, from
            // being culled.
            var rp = new RenderParams(dotMaterial)
            {
                worldBounds = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 100f)),
                matProps = dotProps,
            };
            dotIndex ??= DotQuads.MakeIndexBuffer();
            // The balls' sizes buffer, bound while the overlay is on; the keyword goes off with the
            // feature so the resources leave with it again.
            bool ballDraw = sim.BallsOn && sim.BallSizesBuffer != null && BallsReady();
            // The keyword changes only on a transition, so the material's state is not rewritten
            // every frame.
            if (ballDraw != ballsDrawn)
            {
                ballsDrawn = ballDraw;
                dotMaterial.SetKeyword(ref ballsKeyword, ballDraw);
            }
            if (ballDraw)
            {
                dotProps.SetBuffer(Ids.BallSizes, sim.BallSizesBuffer);
            }

            // The precomputed colours ride along as a buffer; `WATERTD_DOT_COLOURS` tells the vertex
            // branch to take it.
            bool colourPassOn = colourCs != null && status != null && settings.shimmerStrength <= 0f;
            // The dispatch comes after BindValues, so the kernel reads the inputs bound this
            // frame.
            if (colourPassOn) using (SimStage.RenderDotColour.Auto()) RunColourPass();
            if (colourPassOn != coloursDrawn)
            {
                coloursDrawn = colourPassOn;
                dotMaterial.SetKeyword(ref coloursKeyword, colourPassOn);
            }

            // The dots draw first; the balls then reuse the same index buffer, instance count and
            // property block.
            DotQuads.Draw(rp, dotIndex, sim.AliveCount);
            if (ballDraw) DrawBalls();

            // pullOn comes from BindValues and already implies that a crowd was built, which needs
            // a status pass, so status is non-null here.
            if (pullOn)
            {
                using (SimStage.RenderStatus.Auto())
                {
                    // The status pass is told whether balls were drawn this frame, then draws with
                    // the same holes, clock and property block.
                    status.SetBalls(ballDraw);
                    status.CollectAndDraw(sim, settings, holes, holeCount, Time.time, dotProps);
                }
            }
        }

        // The pass is tried once, like the status pass, and stays off where it cannot run: without a
        // compute shader `colourCs` stays null and the keyword stays off, which is both the WebGL path and
        // the fallback.
        private void EnsureColourPass()
        {
            if (colourTried) return;
            colourTried = true;
            coloursKeyword = new LocalKeyword(dotMaterial.shader, "WATERTD_DOT_COLOURS");
            // The keyword is built before the support check. If the dot shader does not declare
            // it, it is invalid and the pass is not loaded, since nothing could switch the vertex
            // branch over.
            if (!SystemInfo.supportsComputeShaders || !coloursKeyword.isValid) return;
            var cs = Resources.Load<ComputeShader>("WaterDotColour");
            // A missing resource, or one without a DotColour kernel, leaves colourCs null, so
            // every P setter then writes only to the property block.
            if (cs == null || !cs.HasKernel("DotColour")) return;
            colourCs = cs;
            kDotColour = cs.FindKernel("DotColour");
        }

        /// <summary>
        /// The dot fill mapped to colour once per particle slot on the GPU, and read back in each vertex.
        /// The buffer grows with a quarter of headroom rather than being sized exactly, so it is only
        /// reallocated when the instance count peaks higher than it has.
        /// </summary>
        private void RunColourPass()
        {
            // Slot count is the instance count DotQuads derives from the alive count, times the
            // slots each instance holds.
            int slots = DotQuads.Instances(sim.AliveCount) * DotQuads.PerInstance;
            if (dotColours == null || dotColours.count < slots)
            {
                dotColours?.Release();
                // Quarter headroom with a floor of 4096: 10,000 slots allocate 12,500 and 1,000
                // slots allocate 4,096. The old buffer is released first, and any later count up
                // to the allocated size reuses it.
                int padded = Mathf.Max(slots + slots / 4, 4096);
                // Stride is 12 bytes per element, which must match the element size the kernel and
                // the dot shader declare for this buffer.
                dotColours = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, padded,
                    12);
            }

            colourCs.SetBuffer(kDotColour, Ids.DotColours, dotColours);
            // DotSlots tells the kernel how many entries are live, since the buffer is usually
            // longer than that.
            colourCs.SetInt(Ids.DotSlots, slots);
            // Thread groups are rounded up by 256: 1,000 slots dispatch 4 groups.
            colourCs.Dispatch(kDotColour, (slots + 255) / 256, 1, 1);
            // Bound on the property block so the vertex branch reads the same buffer the kernel
            // just wrote.
            dotProps.SetBuffer(Ids.DotColours, dotColours);
        }

        // Every value goes to the dot property block and, while the colour pass is on, to its compute
        // shader too, so both read the same inputs.
        private void PFloat(int id, float v) { dotProps.SetFloat(id, v); if (colourCs != null) colourCs.SetFloat(id, v); }

        private void PVector(int id, Vector4 v) { dotProps.SetVector(id, v); if (colourCs != null) colourCs.SetVector(id, v); }

        // The compute shader gets colours in the active colour space, as the material converts them itself.
        private void PColor(int id, Color c)
        {
            dotProps.SetColor(id, c);
            if (colourCs != null) colourCs.SetVector(id, QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c);
        }

        /// <summary>
        /// Arrays go in whole, and each array here keeps a fixed length, because a property block
        /// fixes an array's size the first time it is set.
        /// </summary>
        private void PArray(int id, Vector4[] v) { dotProps.SetVectorArray(id, v); if (colourCs != null) colourCs.SetVectorArray(id, v); }

        /// <summary>
        /// Compute buffers bind to the DotColour kernel by index, so kDotColour must be valid
        /// whenever colourCs is set.
        /// </summary>
        private void PBuffer(int id, GraphicsBuffer b)
        {
            dotProps.SetBuffer(id, b);
            if (colourCs != null) colourCs.SetBuffer(kDotColour, id, b);
        }

        /// <summary>
        /// Same routing for sim buffers typed as ComputeBuffer.
        /// </summary>
        private void PBuffer(int id, ComputeBuffer b)
        {
            dotProps.SetBuffer(id, b);
            if (colourCs != null) colourCs.SetBuffer(kDotColour, id, b);
        }

        /// <summary>The ball discs' shader, loaded on first draw like the status pass; false where it is
        /// missing or unsupported.</summary>
        private bool BallsReady()
        {
            // Once the material exists this returns true at once. A missing or unsupported shader
            // returns false, and the load is tried again on later frames while balls are on.
            if (ballMaterial != null) return true;
            var sh = Resources.Load<Shader>("BallDiscs");
            if (sh == null || !sh.isSupported) return false;
            ballMaterial = new Material(sh) { renderQueue = 3010 };
            // Keyed to the dot material, not the ball shader.
            ballsKeyword = new LocalKeyword(dotMaterial.shader, "WATERTD_BALLS");
            // Copies the four ball hues into the x, y, z and w components.
            for (int t = 0; t < 4; t++) ballHues[t] = WaterTD.Fluid.BallMath.Hue[t];
            return true;
        }

        /// <summary>
        /// Sets the ball values on the shared block after the dot draw, then draws the same
        /// instance count with the ball material.
        /// </summary>
        private void DrawBalls()
        {
            // Disc radius follows the sim's particle radius.
            dotProps.SetFloat(Ids.BallRadius, sim.Settings.particleRadius);
            dotProps.SetVector(Ids.BallHues, ballHues);
            dotProps.SetFloat(Ids.BallHueDying, 0.74f);
            dotProps.SetFloat(Ids.BallHpScale, 0.125f);
            var rp = new RenderParams(ballMaterial)
            {
                worldBounds = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 100f)),
                matProps = dotProps,
            };
            DotQuads.Draw(rp, dotIndex, sim.AliveCount);
        }

        /// <summary>
        /// The particle buffers that both the dot shader and the colour kernel read; DotCount is
        /// bound to the sim's alive-counter buffer.
        /// </summary>
        private void BindBuffers()
        {
            PBuffer(Ids.Positions, sim.PositionsBuffer);
            PBuffer(Ids.Velocities, sim.VelocitiesBuffer);
            PBuffer(Ids.Flags, sim.FlagsBuffer);
            PBuffer(Ids.EffectData, sim.EffectDataBuffer);
            PBuffer(Ids.Hp, sim.HpBuffer);
            PBuffer(Ids.HoleHeld, sim.HoleHeldBuffer);
            PBuffer(Ids.DotCount, sim.AliveCounterBuffer);
        }

        /// <summary>Binds every value, array and crowd buffer the dot shader reads; returns whether the
        /// pull band is on.</summary>
        private bool BindValues()
        {
            PFloat(Ids.DotSize, settings.dotSize);
            PFloat(Ids.EffectDotSize, settings.effectDotSize);
            // The shape enum goes over as a float.
            PFloat(Ids.DotShape, (int)settings.dotShape);
            PFloat(Ids.PixelsPerUnit, settings.pixelsPerUnit);
            PFloat(Ids.SpeedMax, SpeedMax);
            // The three-colour ramp needs at least three entries; otherwise the slow and fast
            // colours are used, and the mid tone repeats the slow one.
            var rampOn = settings.dotUseSpeedRamp && settings.speedRamp is { Length: >= 3 };
            PFloat(Ids.UseRamp, rampOn ? 1f : 0f);
            PColor(Ids.ColorSlow, rampOn ? settings.speedRamp[0] : settings.dotColorSlow);
            PColor(Ids.RampMid, rampOn ? settings.speedRamp[1] : settings.dotColorSlow);
            PColor(Ids.ColorFast, rampOn ? settings.speedRamp[2] : settings.dotColorFast);
            // Example: a reach of 0.3 sends a cut of 0.7; with the ramp off the cut is 0.
            PFloat(Ids.SpeedLightCut, rampOn ? 1f - Mathf.Clamp01(settings.speedLightReach) : 0f);
            PFloat(Ids.Shimmer, settings.shimmerStrength);
            PFloat(Ids.ShimmerSpeed, settings.shimmerSpeed);
            // Only the first four flame tones are sent; a shorter ramp repeats its last tone.
            var fr = settings.flameRamp;
            PColor(Ids.FlameRamp0, FlameTone(fr, 0));
            PColor(Ids.FlameRamp1, FlameTone(fr, 1));
            PColor(Ids.FlameRamp2, FlameTone(fr, 2));
            PColor(Ids.FlameRamp3, FlameTone(fr, 3));
            PColor(Ids.ScorchRamp0, new Color32(255, 240, 228, 255));
            PColor(Ids.ScorchRamp1, new Color32(255, 154, 128, 255));
            PColor(Ids.ScorchRamp2, new Color32(255, 64, 51, 255));
            PColor(Ids.ScorchRamp3, new Color32(184, 30, 34, 255));
            PColor(Ids.ScorchRamp4, new Color32(106, 16, 24, 255));
            PFloat(Ids.FlameTongue, settings.flameTongue);
            PFloat(Ids.FlameTongueScale, settings.flameTongueScale);
            PColor(Ids.WindColor, settings.windColor);
            PColor(Ids.RoundColor, settings.roundColor);
            // The sprite shape's size and aspect ride the settings. `_HasRoundTex` tells the shader
            // whether a sprite is assigned.
            PFloat(Ids.RoundDotSize, settings.roundDotSize);
            PFloat(Ids.RoundAspect, settings.roundAspect);
            PFloat(Ids.HasRoundTex, settings.roundSprite != null ? 1f : 0f);
            // The sprite goes to the property block only; the compute pass receives the flag but
            // no texture.
            if (settings.roundSprite != null) dotProps.SetTexture(Ids.RoundTex, settings.roundSprite);
            PFloat(Ids.WaterAlpha, settings.waterAlpha);
            PBuffer(Ids.Pressures, sim.PressuresBuffer);
            PFloat(Ids.SpeedCurve, settings.speedCurve);
            PFloat(Ids.PressureDarken, settings.dotPressureDarken);
            PColor(Ids.PressureDark, settings.pressureDark);
            PFloat(Ids.PressureMin, settings.pressureMin);
            PFloat(Ids.PressureMax, settings.pressureMax);
            // The flame life falls back to 1 until the sim has a positive value for it.
            PFloat(Ids.FlameBudgetFull, settings.flameBudgetFull);
            var emberLife = sim.FlameEmberLifeFull;
            PFloat(Ids.FlameLifeFull, emberLife > 0f ? emberLife : 1f);
            PFloat(Ids.FlameLifeJitter, settings.flameLifeJitter);
            PFloat(Ids.FlameHeatJitter, settings.flameHeatJitter);
            PFloat(Ids.WindFade, settings.windFadeSeconds);
            // The black holes collected this frame in LateUpdate.
            PArray(Ids.BlackHoles, holes);
            PFloat(Ids.BlackHoleCount, holeCount);
            PArray(Ids.BlackHoleRings, holeRings);
            PArray(Ids.HoleLooks, holeLooks);
            // WhirlpoolRing is queried for all sixteen slots every frame, not only for live ones.
            for (var i = 0; i < whirlRings.Length; i++) whirlRings[i] = sim.WhirlpoolRing(i);
            PArray(Ids.WhirlRings, whirlRings);
            PArray(Ids.FlareTones, flareTones);
            FillFlareEmber();
            PArray(Ids.FlareEmber, flareEmber);
            FillRamp(settings.horizonRamp, horizonRamp);
            PArray(Ids.HorizonRamp, horizonRamp);
            FillHurtColors();
            PArray(Ids.HurtColors, hurtColors);
            PFloat(Ids.HurtSeconds, HurtSeconds);
            PFloat(Ids.HurtStrength, settings.hurtStrength);
            PVector(Ids.HurtVary, settings.hurtVary);
            PFloat(Ids.BurnHeatSeconds, settings.burnHeatSeconds);
            PFloat(Ids.NapalmPatchSeconds, sim.NapalmSeconds);
            PFloat(Ids.WearOn, settings.showWear ? 1f : 0f);
            PColor(Ids.FailColor, settings.failColor);
            // The caught colour's alpha is replaced by the caught amount before binding.
            var cc = settings.caughtColor; cc.a = settings.caughtAmount;
            PColor(Ids.CaughtColor, cc);
            PColor(Ids.EyeColor, settings.eyeColor);
            var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Five tones from each of two ramps: lava fills slots 0 to 4 and dense fills 5 to 9,
            // and a ramp shorter than five leaves its tail slots clear.
            for (var i = 0; i < 5; i++)
            {
                kindRamp[i] = KindTone(settings.lavaRamp, i, linear);
                kindRamp[5 + i] = KindTone(settings.denseRamp, i, linear);
            }
            PArray(Ids.KindRamp, kindRamp);
            // Packs lava flicker and hot speed into x and y; z and w are zero.
            PVector(Ids.KindFlicker, new Vector4(
                settings.lavaFlicker, settings.lavaHotSpeed, 0f, 0f));
            PFloat(Ids.WearFadeFrom, settings.wearFadeFrom);
            PFloat(Ids.WearFadeTo, settings.wearFadeTo);
            for (var i = 0; i < burnRamp.Length; i++) burnRamp[i] = KindTone(settings.burnRamp, i, linear);
            for (var i = 0; i < laserWaterRamp.Length; i++) laserWaterRamp[i] = KindTone(settings.beamRamp, i, linear);
            for (var i = 0; i < fanRamp.Length; i++) fanRamp[i] = KindTone(settings.fanRamp, i, linear);
            PArray(Ids.BurnRamp, burnRamp);
            PArray(Ids.LaserWaterRamp, laserWaterRamp);
            for (var i = 0; i < chargeRamp.Length; i++) chargeRamp[i] = KindTone(settings.chargeRamp, i, linear);
            PArray(Ids.ChargeRamp, chargeRamp);
            // Fills chargeHits and returns the live count; both are bound this frame.
            var chargeCount = sim.CollectChargeHits(chargeHits);
            PArray(Ids.ChargeHits, chargeHits);
            PFloat(Ids.ChargeCount, chargeCount);
            PArray(Ids.FanRamp, fanRamp);
            PFloat(Ids.StatusTime, Time.time);

            // TryCreate is attempted once per enable; a null result leaves the crowd, depth, edge
            // and pull features off.
            if (!statusTried)
            {
                statusTried = true;
                status = WaterStatusPass.TryCreate();
            }

            // The crowd is built once per frame and both consumers read it; it is only built when
            // depth or status wants it.
            var wantCrowd = status != null && (settings.showDepth || settings.showStatus);
            GraphicsBuffer crowd = null;
            // Built at most once per frame here, then read by the dot fill and by the status pass.
            if (wantCrowd) using (SimStage.RenderCrowd.Auto()) crowd = status.BuildCrowd(sim);

            // Deep water goes darker, by the depth the crowd reports.
            var crowdDark = crowd != null && settings.showDepth;
            PFloat(Ids.CrowdOn, crowdDark ? 1f : 0f);
            // When no crowd was built, the crowd slot gets the status pass's dummy buffer, so a
            // buffer is bound whenever a status pass exists.
            if (crowd != null || status != null) PBuffer(Ids.Crowd, crowd ?? status.CrowdDummy);
            // Grid origin, cell size and dimensions are bound every frame, even while the crowd is
            // off.
            var ext = sim.GridDims;
            PVector(Ids.CrowdOrigin, sim.GridOrigin);
            PFloat(Ids.CrowdCell, sim.CellSize);
            PVector(Ids.CrowdDims, new Vector2(ext.x, ext.y));
            PFloat(Ids.DepthDarken, settings.depthDarken);
            PFloat(Ids.CrowdShallow, settings.crowdShallow);
            PFloat(Ids.CrowdDeep, settings.crowdDeep);
            PFloat(Ids.ShoreBelow, settings.shoreBelow);
            PFloat(Ids.ShoreBand, settings.shoreBand);
            PFloat(Ids.ShoreWideFrom, settings.shoreWideFrom);
            PFloat(Ids.ShoreWideFull, settings.shoreWideFull);

            // Edge light and shade ride the depth gate, and only while either of them is set.
            var edgeDots = crowdDark && (settings.edgeLight > 0f || settings.edgeShade > 0f);
            PFloat(Ids.EdgeOn, edgeDots ? 1f : 0f);
            // Facing falls back to a dummy buffer when the status pass has none.
            if (status != null) PBuffer(Ids.CrowdFacing, status.Facing ?? status.FacingDummy);
            PFloat(Ids.EdgeLight, settings.edgeLight);
            PFloat(Ids.EdgeShade, settings.edgeShade);
            PFloat(Ids.EdgeFull, settings.edgeFull);
            PFloat(Ids.ShoreStrength, settings.shoreStrength);
            // The pull band needs the crowd and the status toggle.
            var pullOn = crowd != null && settings.showStatus;
            // Refilled every frame, so ramp edits and colour-space changes apply at once.
            FillPullRamp();
            PArray(Ids.PullRamp, pullRamp);
            PFloat(Ids.PullStretchSeconds, settings.pullStretchSeconds);
            PFloat(Ids.PullStretchMax, settings.pullStretchMax);
            PFloat(Ids.PullOn, pullOn ? 1f : 0f);
            PFloat(Ids.StatusUnit, settings.statusUnit);
            PFloat(Ids.ArcRate, settings.arcRate);
            PFloat(Ids.ArcMinLen, settings.arcLength.x);
            PFloat(Ids.ArcMaxLen, settings.arcLength.y);

            // Entries gets the status dummy on the property block only, not on the compute shader.
            if (status != null) dotProps.SetBuffer(Ids.Entries, status.Dummy);

            return pullOn;
        }

        /// <summary>
        /// The pull ramp's tones, in the colour space the fill's own are handed over in.
        /// </summary>
        private void FillPullRamp()
        {
            var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Eight tones: a shorter ramp holds its last tone, and a missing or empty one gives
            // white.
            for (int i = 0; i < pullRamp.Length; i++)
            {
                var c = RampTone(settings.pullRamp, i);
                pullRamp[i] = linear ? c.linear : c;
            }
        }

        // App colour space, same as the rest of the colours above. Only slots 2 and 4 carry colours;
        // the others stay zero.
        private void FillHurtColors()
        {
            var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            hurtColors[2] = linear ? settings.hurtFlash.linear : settings.hurtFlash;
            hurtColors[4] = linear ? settings.hurtImpact.linear : settings.hurtImpact;
        }

        private static Color RampTone(Color[] ramp, int i)
        {
            // Same rule as FlameTone: the index is clamped to the ramp, and a missing or empty
            // ramp gives white.
            return FlameTone(ramp, i);
        }

        /// <summary>
        /// Per hole, 32 flare bins of two tones each, looped on the hole's own time.
        /// </summary>
        private void FillFlareTones(float time)
        {
            // Only live holes are filled. Each gets a loop time from its position and the clock,
            // then two tones per bin, stored in x and y.
            for (int i = 0; i < holeCount; i++)
            {
                float loop = BlackHoleRing.LoopTime(new Vector2(holes[i].x, holes[i].y), time);
                for (int b = 0; b < BlackHoleRing.FlareBins; b++)
                {
                    float angle = BlackHoleRing.BinAngle(b);
                    // Example: with 32 bins, hole 2 bin 5 lands at 2 × 32 + 5 = 69.
                    flareTones[i * BlackHoleRing.FlareBins + b] = new Vector4(
                        BlackHoleRing.FlareTone(angle, loop, 0, singular[i]),
                        BlackHoleRing.FlareTone(angle, loop, 1, singular[i]),
                        0f, 0f);
                }
            }
        }

        // The ember ramp's tones, in the same colour space as the other arrays.
        private void FillFlareEmber()
        {
            var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Eight ember tones are written whatever the ramp's length.
            for (int i = 0; i < 8; i++)
            {
                var c = RampTone(settings.emberRamp, i);
                flareEmber[i] = linear ? c.linear : c;
            }
        }

        /// <summary>
        /// Ramp tones for a shader read, in the colour space the other fill arrays are handed over in —
        /// the pixel shader does no conversion here.
        /// </summary>
        private static void FillRamp(Color[] ramp, Vector4[] dst)
        {
            var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Fills every slot of dst, so the destination's length, not the ramp's, sets how many
            // tones go over.
            for (int i = 0; i < dst.Length; i++)
            {
                var c = RampTone(ramp, i);
                dst[i] = linear ? c.linear : c;
            }
        }

        /// <summary>
        /// Redraws the splat texture from scratch. The target is resized if needed, the material
        /// gets the particle buffers and this frame's holes, and the target is cleared to
        /// transparent. Then six vertices per live particle are drawn procedurally as two triangles
        /// each, so 1,000 particles draw 6,000 vertices.
        /// </summary>
        private void RenderSplats()
        {
            EnsureSplatRT();
            var s = sim.Settings;
            splatMaterial.SetBuffer(Ids.Positions, sim.PositionsBuffer);
            splatMaterial.SetBuffer(Ids.Velocities, sim.VelocitiesBuffer);
            splatMaterial.SetBuffer(Ids.Pressures, sim.PressuresBuffer);
            splatMaterial.SetBuffer(Ids.Flags, sim.FlagsBuffer);
            splatMaterial.SetFloat(Ids.SplatRadius, settings.splatRadius);
            splatMaterial.SetFloat(Ids.SplatPeak, settings.splatPeak);
            // The same constant the dot quads normalise on.
            splatMaterial.SetFloat(Ids.SpeedMax, SpeedMax);
            splatMaterial.SetFloat(Ids.PressureMin, settings.pressureMin);
            splatMaterial.SetFloat(Ids.PressureMax, settings.pressureMax);
            // The sim space is centred on the origin, so the extents are half the bounds, matching
            // the surface quad built around the origin.
            splatMaterial.SetVector(Ids.BoundsCenter, Vector2.zero);
            splatMaterial.SetVector(Ids.BoundsExtents, s.boundsSize * 0.5f);
            // Where texture coordinates start at the top, the shader gets -1 to flip its vertical
            // axis when writing into the render target.
            splatMaterial.SetFloat(Ids.FlipY, SystemInfo.graphicsUVStartsAtTop ? -1f : 1f);
            // The same black holes the dot fill reads.
            splatMaterial.SetVectorArray(Ids.BlackHoles, holes);
            splatMaterial.SetFloat(Ids.BlackHoleCount, holeCount);

            cmd.Clear();
            cmd.SetRenderTarget(SplatRT);
            // Clears colour only, not depth, so every frame starts from zero coverage.
            cmd.ClearRenderTarget(false, true, Color.clear);
            if (sim.AliveCount > 0) cmd.DrawProcedural(Matrix4x4.identity, splatMaterial, 0, MeshTopology.Triangles, sim.AliveCount * 6);
            // Runs immediately, so SplatRT holds this frame's splats before DrawSurface samples
            // it.
            Graphics.ExecuteCommandBuffer(cmd);
        }

        /// <summary>
        /// Hashes exactly the four inputs PaletteLut.Bake reads, starting at 17 and folding each
        /// element in with a factor of 31. It rebakes only when the hash changes or no texture
        /// exists. The texture is made once at the fixed LUT size and then overwritten in place.
        /// </summary>
        private void EnsureLut()
        {
            int h = 17;
            foreach (var c in settings.speedRamp) h = h * 31 + c.GetHashCode();
            foreach (var c in settings.palette) h = h * 31 + c.GetHashCode();
            h = h * 31 + settings.pressureDark.GetHashCode();
            h = h * 31 + settings.maxDarken.GetHashCode();
            if (lutTex != null && h == bakedLutHash) return;
            if (lutTex == null)
            {
                // Point filtering and clamp keep each lookup on a single baked cell instead of
                // blending it with its neighbours.
                lutTex = new Texture2D(WaterRenderSettings.LutWidth, WaterRenderSettings.LutHeight, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
                };
            }

            var px = PaletteLut.Bake(settings.speedRamp, settings.pressureDark, settings.maxDarken, settings.palette,
                WaterRenderSettings.LutWidth, WaterRenderSettings.LutHeight);
            lutTex.SetPixels32(px);
            // Apply uploads the new pixels to the GPU; without it the shader keeps sampling the
            // old LUT.
            lutTex.Apply();
            bakedLutHash = h;
        }

        /// <summary>
        /// Skipped without a surface shader. The quad is rebuilt to match the sim bounds, every
        /// surface value is set on the material each frame, and the quad is drawn at the identity
        /// transform.
        /// </summary>
        private void DrawSurface()
        {
            if (surfaceShader == null) return;
            if (surfaceMaterial == null) surfaceMaterial = new Material(surfaceShader);
            if (surfaceQuad == null || surfaceQuadBounds != sim.Settings.boundsSize)
            {
                if (surfaceQuad != null) Destroy(surfaceQuad);
                surfaceQuadBounds = sim.Settings.boundsSize;
                surfaceQuad = BuildQuad(surfaceQuadBounds);
            }

            surfaceMaterial.SetTexture(Ids.SplatTex, SplatRT);
            surfaceMaterial.SetTexture(Ids.LutTex, lutTex);
            surfaceMaterial.SetFloat(Ids.Threshold, settings.threshold);
            surfaceMaterial.SetFloat(Ids.FoamBand, settings.foamBand);
            surfaceMaterial.SetColor(Ids.FoamColor, settings.foamColor);
            surfaceMaterial.SetFloat(Ids.Dither, settings.ditherStrength);
            surfaceMaterial.SetFloat(Ids.FlatUnderlay, settings.flatUnderlay ? 1f : 0f);
            surfaceMaterial.SetColor(Ids.UnderlayColor, settings.underlayColor);
            surfaceMaterial.SetFloat(Ids.WaterAlpha, settings.waterAlpha);
            surfaceMaterial.SetFloat(Ids.PixelsPerUnit, settings.pixelsPerUnit);
            var bounds = sim.Settings.boundsSize;
            // WorldMin and WorldSize describe the same rectangle as the quad: bounds (20, 12) give
            // a minimum of (-10, -6).
            surfaceMaterial.SetVector(Ids.WorldMin, -bounds * 0.5f);
            surfaceMaterial.SetVector(Ids.WorldSize, bounds);

            Graphics.DrawMesh(surfaceQuad, Matrix4x4.identity, surfaceMaterial, 0);
        }

        /// <summary>
        /// Builds a quad centred on the origin, with corners in the order bottom-left, top-left,
        /// top-right, bottom-right and UVs 0 to 1 to match, split into two triangles that share the
        /// 0–2 diagonal. A size of (20, 12) gives corners from (-10, -6) to (10, 6).
        /// </summary>
        private static Mesh BuildQuad(Vector2 size)
        {
            var h = -size * 0.5f;
            var mesh = new Mesh
            {
                vertices = new[]
                {
                    new Vector3(h.x, h.y, 0),
                    new Vector3(h.x, h.y + size.y, 0),
                    new Vector3(h.x + size.x, h.y + size.y, 0),
                    new Vector3(h.x + size.x, h.y, 0),
                },
                uv = new[]
                {
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0),
                },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            // Bounds are recomputed from the vertices so culling uses the quad's real extent.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Shader property IDs resolved once; each string must match the property name that the
        /// shaders and the compute kernel declare.
        /// </summary>
        private static class Ids
        {
            public static readonly int ArcMaxLen = Shader.PropertyToID("_ArcMaxLen");
            public static readonly int ArcMinLen = Shader.PropertyToID("_ArcMinLen");
            public static readonly int ArcRate = Shader.PropertyToID("_ArcRate");
            public static readonly int BallHues = Shader.PropertyToID("_BallHues");
            public static readonly int BallHueDying = Shader.PropertyToID("_BallHueDying");
            public static readonly int BallHpScale = Shader.PropertyToID("_BallHpScale");
            public static readonly int BallRadius = Shader.PropertyToID("_BallRadius");
            public static readonly int BallSizes = Shader.PropertyToID("_BallSizes");
            public static readonly int BlackHoleCount = Shader.PropertyToID("_BlackHoleCount");
            public static readonly int BlackHoleRings = Shader.PropertyToID("_BlackHoleRings");
            public static readonly int BlackHoles = Shader.PropertyToID("_BlackHoles");
            public static readonly int BoundsCenter = Shader.PropertyToID("_BoundsCenter");
            public static readonly int BoundsExtents = Shader.PropertyToID("_BoundsExtents");
            public static readonly int BurnHeatSeconds = Shader.PropertyToID("_BurnHeatSeconds");
            public static readonly int BurnRamp = Shader.PropertyToID("_BurnRamp");
            public static readonly int CaughtColor = Shader.PropertyToID("_CaughtColor");
            public static readonly int ChargeCount = Shader.PropertyToID("_ChargeCount");
            public static readonly int ChargeHits = Shader.PropertyToID("_ChargeHits");
            public static readonly int ChargeRamp = Shader.PropertyToID("_ChargeRamp");
            public static readonly int ColorFast = Shader.PropertyToID("_ColorFast");
            public static readonly int ColorSlow = Shader.PropertyToID("_ColorSlow");
            public static readonly int Crowd = Shader.PropertyToID("_Crowd");
            public static readonly int CrowdCell = Shader.PropertyToID("_CrowdCell");
            public static readonly int CrowdDeep = Shader.PropertyToID("_CrowdDeep");
            public static readonly int CrowdDims = Shader.PropertyToID("_CrowdDims");
            public static readonly int CrowdFacing = Shader.PropertyToID("_CrowdFacing");
            public static readonly int CrowdOn = Shader.PropertyToID("_CrowdOn");
            public static readonly int CrowdOrigin = Shader.PropertyToID("_CrowdOrigin");
            public static readonly int CrowdShallow = Shader.PropertyToID("_CrowdShallow");
            public static readonly int DepthDarken = Shader.PropertyToID("_DepthDarken");
            public static readonly int Dither = Shader.PropertyToID("_Dither");
            public static readonly int DotCount = Shader.PropertyToID("_DotCount");
            public static readonly int DotColours = Shader.PropertyToID("_DotColours");
            public static readonly int DotSlots = Shader.PropertyToID("_DotSlots");
            public static readonly int DotShape = Shader.PropertyToID("_DotShape");
            public static readonly int DotSize = Shader.PropertyToID("_DotSize");
            public static readonly int EdgeFull = Shader.PropertyToID("_EdgeFull");
            public static readonly int EdgeLight = Shader.PropertyToID("_EdgeLight");
            public static readonly int EdgeOn = Shader.PropertyToID("_EdgeOn");
            public static readonly int EdgeShade = Shader.PropertyToID("_EdgeShade");
            public static readonly int EffectData = Shader.PropertyToID("_EffectData");
            public static readonly int EffectDotSize = Shader.PropertyToID("_EffectDotSize");
            public static readonly int Entries = Shader.PropertyToID("_Entries");
            public static readonly int EyeColor = Shader.PropertyToID("_EyeColor");
            public static readonly int FailColor = Shader.PropertyToID("_FailColor");
            public static readonly int FanRamp = Shader.PropertyToID("_FanRamp");
            public static readonly int Flags = Shader.PropertyToID("_Flags");
            public static readonly int FlameBudgetFull = Shader.PropertyToID("_FlameBudgetFull");
            public static readonly int FlameHeatJitter = Shader.PropertyToID("_FlameHeatJitter");
            public static readonly int FlameLifeFull = Shader.PropertyToID("_FlameLifeFull");
            public static readonly int FlameLifeJitter = Shader.PropertyToID("_FlameLifeJitter");
            public static readonly int FlameRamp0 = Shader.PropertyToID("_FlameRamp0");
            public static readonly int FlameRamp1 = Shader.PropertyToID("_FlameRamp1");
            public static readonly int FlameRamp2 = Shader.PropertyToID("_FlameRamp2");
            public static readonly int FlameRamp3 = Shader.PropertyToID("_FlameRamp3");
            public static readonly int FlameTongue = Shader.PropertyToID("_FlameTongue");
            public static readonly int FlameTongueScale = Shader.PropertyToID("_FlameTongueScale");
            public static readonly int FlareEmber = Shader.PropertyToID("_FlareEmber");
            public static readonly int FlareTones = Shader.PropertyToID("_FlareTones");
            public static readonly int FlatUnderlay = Shader.PropertyToID("_FlatUnderlay");
            public static readonly int FlipY = Shader.PropertyToID("_FlipY");
            public static readonly int FoamBand = Shader.PropertyToID("_FoamBand");
            public static readonly int FoamColor = Shader.PropertyToID("_FoamColor");
            public static readonly int HasRoundTex = Shader.PropertyToID("_HasRoundTex");
            public static readonly int HoleHeld = Shader.PropertyToID("_HoleHeld");
            public static readonly int HoleLooks = Shader.PropertyToID("_HoleLooks");
            public static readonly int HorizonRamp = Shader.PropertyToID("_HorizonRamp");
            public static readonly int Hp = Shader.PropertyToID("_Hp");
            public static readonly int HurtColors = Shader.PropertyToID("_HurtColors");
            public static readonly int HurtSeconds = Shader.PropertyToID("_HurtSeconds");
            public static readonly int HurtStrength = Shader.PropertyToID("_HurtStrength");
            public static readonly int HurtVary = Shader.PropertyToID("_HurtVary");
            public static readonly int KindFlicker = Shader.PropertyToID("_KindFlicker");
            public static readonly int KindRamp = Shader.PropertyToID("_KindRamp");
            public static readonly int LaserWaterRamp = Shader.PropertyToID("_LaserWaterRamp");
            public static readonly int LutTex = Shader.PropertyToID("_LutTex");
            public static readonly int NapalmPatchSeconds = Shader.PropertyToID("_NapalmPatchSeconds");
            public static readonly int PixelsPerUnit = Shader.PropertyToID("_PixelsPerUnit");
            public static readonly int Positions = Shader.PropertyToID("_Positions");
            public static readonly int PressureDark = Shader.PropertyToID("_PressureDark");
            public static readonly int PressureDarken = Shader.PropertyToID("_PressureDarken");
            public static readonly int PressureMax = Shader.PropertyToID("_PressureMax");
            public static readonly int PressureMin = Shader.PropertyToID("_PressureMin");
            public static readonly int Pressures = Shader.PropertyToID("_Pressures");
            public static readonly int PullOn = Shader.PropertyToID("_PullOn");
            public static readonly int PullRamp = Shader.PropertyToID("_PullRamp");
            public static readonly int PullStretchMax = Shader.PropertyToID("_PullStretchMax");
            public static readonly int PullStretchSeconds = Shader.PropertyToID("_PullStretchSeconds");
            public static readonly int RampMid = Shader.PropertyToID("_RampMid");
            public static readonly int RoundAspect = Shader.PropertyToID("_RoundAspect");
            public static readonly int RoundColor = Shader.PropertyToID("_RoundColor");
            public static readonly int RoundDotSize = Shader.PropertyToID("_RoundDotSize");
            public static readonly int RoundTex = Shader.PropertyToID("_RoundTex");
            public static readonly int ScorchRamp0 = Shader.PropertyToID("_ScorchRamp0");
            public static readonly int ScorchRamp1 = Shader.PropertyToID("_ScorchRamp1");
            public static readonly int ScorchRamp2 = Shader.PropertyToID("_ScorchRamp2");
            public static readonly int ScorchRamp3 = Shader.PropertyToID("_ScorchRamp3");
            public static readonly int ScorchRamp4 = Shader.PropertyToID("_ScorchRamp4");
            public static readonly int Shimmer = Shader.PropertyToID("_Shimmer");
            public static readonly int ShimmerSpeed = Shader.PropertyToID("_ShimmerSpeed");
            public static readonly int ShoreBand = Shader.PropertyToID("_ShoreBand");
            public static readonly int ShoreBelow = Shader.PropertyToID("_ShoreBelow");
            public static readonly int ShoreStrength = Shader.PropertyToID("_ShoreStrength");
            public static readonly int ShoreWideFrom = Shader.PropertyToID("_ShoreWideFrom");
            public static readonly int ShoreWideFull = Shader.PropertyToID("_ShoreWideFull");
            public static readonly int SpeedCurve = Shader.PropertyToID("_SpeedCurve");
            public static readonly int SpeedLightCut = Shader.PropertyToID("_SpeedLightCut");
            public static readonly int SpeedMax = Shader.PropertyToID("_SpeedMax");
            public static readonly int SplatPeak = Shader.PropertyToID("_SplatPeak");
            public static readonly int SplatRadius = Shader.PropertyToID("_SplatRadius");
            public static readonly int SplatTex = Shader.PropertyToID("_SplatTex");
            public static readonly int StatusTime = Shader.PropertyToID("_StatusTime");
            public static readonly int StatusUnit = Shader.PropertyToID("_StatusUnit");
            public static readonly int Threshold = Shader.PropertyToID("_Threshold");
            public static readonly int UnderlayColor = Shader.PropertyToID("_UnderlayColor");
            public static readonly int UseRamp = Shader.PropertyToID("_UseRamp");
            public static readonly int Velocities = Shader.PropertyToID("_Velocities");
            public static readonly int WaterAlpha = Shader.PropertyToID("_WaterAlpha");
            public static readonly int WearFadeFrom = Shader.PropertyToID("_WearFadeFrom");
            public static readonly int WearFadeTo = Shader.PropertyToID("_WearFadeTo");
            public static readonly int WearOn = Shader.PropertyToID("_WearOn");
            public static readonly int WhirlRings = Shader.PropertyToID("_WhirlRings");
            public static readonly int WindColor = Shader.PropertyToID("_WindColor");
            public static readonly int WindFade = Shader.PropertyToID("_WindFade");
            public static readonly int WorldMin = Shader.PropertyToID("_WorldMin");
            public static readonly int WorldSize = Shader.PropertyToID("_WorldSize");
        }
    }
}
