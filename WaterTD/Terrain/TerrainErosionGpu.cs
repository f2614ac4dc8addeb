/*
 * Runs GPU erosion on a signed-distance terrain. Each frame Update runs the recede kernel, melts
 * ice while it is due, polls the carve log, refreshes CPU mirrors of the SDF and materials
 * textures, and advances a jump-flood redistance that is spread over several frames. Brush methods
 * stamp paint, erase, reinforce and ice into the live textures through compute kernels, then
 * invalidate the mirror; paint and erase strokes also cancel or reschedule redistancing. Query
 * methods answer land, ice and base-contact questions from the mirrors when they are ready, and
 * otherwise through synchronous or callback readbacks. Init must run first, because it finds the
 * kernels and allocates every buffer the other methods bind.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace WaterTD.Terrain
{
    // Owns the erosion state (damage buffers + damage texture, soak, melt
    // times, carve log) and the brush dispatches that stamp the terrain's
    // SDF and material textures.
    //
    // Random-access field queries (sample, land fraction, base touch, ice)
    // read CPU mirrors of both textures, refreshed on a 0.5 s cadence with
    // AsyncGPUReadback and re-requested at once whenever a dispatch write
    // marks the mirror dirty. While the mirror is not ready the queries fall
    // back to synchronous readbacks. A late async result must never load
    // stale terrain, so refresh callbacks guard on the request generation
    // counter and bail when the gen moved.
    public class TerrainErosionGpu : MonoBehaviour
    {
        /// <summary>
        /// Terrain whose Sdf and Materials textures every kernel reads or writes, and whose Uploads
        /// counter tells this class when the textures changed outside its own dispatches.
        /// </summary>
        TerrainFieldGpu terrain;
        ComputeShader compute;
        ErosionSettings settings;

        /// <summary>
        /// Kernel indices filled by Init through FindKernel. Until Init runs they all hold 0, so
        /// dispatching before Init would target the wrong kernel.
        /// </summary>
        int kPaint;
        int kErase;
        int kPaintBox;
        int kEraseBox;
        int kReinforce;
        int kClearDamage;
        int kRecede;
        int kJfaSeed;
        int kJfaStep;
        int kJfaResolve;
        int kBankResolve;
        int kRegionClear;
        int kRegionRestore;
        int kMelt;
        int kStampMeltTime;

        /// <summary>
        /// One float per texel, zeroed at Init. StampMeltTime writes into it when ice is painted,
        /// and the Melt kernel reads it on each StepIce.
        /// </summary>
        GraphicsBuffer meltAt;
        /// <summary>
        /// The two jump-flood buffers. jfaPing and jfaPong alias them and trade places after every
        /// step, so the latest result is always in jfaPing.
        /// </summary>
        GraphicsBuffer jfaA;
        GraphicsBuffer jfaB;
        /// <summary>
        /// Separate seed buffer for KeepBankTrue. Because the bank pass seeds here and not into
        /// jfaA, it can run while a spread redistance is partway through without overwriting that
        /// redistance's buffers.
        /// </summary>
        GraphicsBuffer bankSeeds;
        GraphicsBuffer jfaPing;
        GraphicsBuffer jfaPong;
        /// <summary>
        /// Set by brush strokes, by uploads seen while Idle, and by ReleaseResources. It is
        /// consumed when a redistance begins, and while Idle it is the only thing that lets a
        /// redistance start.
        /// </summary>
        bool brushed;
        /// <summary>
        /// True when the current redistance began with no brush stroke since the previous one. Only
        /// then, and only in bank-true mode, does the final resolve run with keep-progress on.
        /// </summary>
        bool keepFlood;
        /// <summary>
        /// Seconds since the last redistance began or was forced. It is compared against
        /// settings.redistanceInterval.
        /// </summary>
        float redistanceTimer;

        /// <summary>
        /// Default ReferenceTexel, so WearScale is exactly 1 on a field with this texel size.
        /// </summary>
        public const float LevelTexel = 0.125f;

        /// <summary>
        /// Double-buffered soak state. Recede reads soakPrev and writes soakNext, and the two swap
        /// after every dispatch; ClearDamage binds and clears both.
        /// </summary>
        GraphicsBuffer soakPrev;
        GraphicsBuffer soakNext;
        /// <summary>
        /// Keeps at most one tile-damage readback outstanding at a time.
        /// </summary>
        bool tileReadbackPending;

        /// <summary>
        /// Row-major CPU copies of the whole SDF and materials textures, Width*Height entries each,
        /// indexed y*Width+x.
        /// </summary>
        float[] sdfMirror;
        byte[] matMirror;
        /// <summary>
        /// Each flag allows one async mirror request per texture in flight; PollMirror skips a
        /// texture whose flag is still set.
        /// </summary>
        bool sdfMirrorPending;
        bool matMirrorPending;
        float mirrorTimer;
        /// <summary>
        /// While true, MirrorReady is false and every query takes its readback path.
        /// </summary>
        bool mirrorDirty;
        /// <summary>
        /// Generation counter, bumped on every invalidation, every synchronous refresh and every
        /// release. Async callbacks compare the value they captured at request time against it and
        /// drop their data on a mismatch.
        /// </summary>
        int mirrorGen;
        /// <summary>
        /// The terrain.Uploads value the mirror already reflects; NoteUploads dirties the mirror
        /// when the live count differs.
        /// </summary>
        int seenUploads;
        /// <summary>
        /// Generation and element count captured when each request is issued. The same cached
        /// callback delegate serves every request, so the callback cannot receive them any other
        /// way.
        /// </summary>
        int sdfMirrorGenAtRequest;
        int sdfMirrorNAtRequest;
        int matMirrorGenAtRequest;
        int matMirrorNAtRequest;
        /// <summary>
        /// Generation each mirror last loaded, with -1 meaning none. A mirror pair counts as
        /// consistent only when both hold the same generation.
        /// </summary>
        int sdfMirrorGenLoaded = -1;
        int matMirrorGenLoaded = -1;

        /// <summary>
        /// GPU ring of carve records that Recede appends to; the layout is described at
        /// CarveCountSlot.
        /// </summary>
        GraphicsBuffer carveLog;
        /// <summary>
        /// Count watermark passed to ParseCarves, so each poll decodes only the records written
        /// since the previous poll.
        /// </summary>
        uint carvesSeen;
        bool carvesPending;
        /// <summary>
        /// The buffer a pending carve read was issued against. OnCarvesRead drops the result if
        /// carveLog has since been replaced or released.
        /// </summary>
        GraphicsBuffer carveBufAtRequest;
        /// <summary>
        /// Delegates created once and reused. Passing a method group to every Request call would
        /// allocate a new delegate each time.
        /// </summary>
        Action<AsyncGPUReadbackRequest> onCarves;
        Action<AsyncGPUReadbackRequest> onTiles;
        Action<AsyncGPUReadbackRequest> onSdfMirror;
        Action<AsyncGPUReadbackRequest> onMatMirror;

        /// <summary>
        /// MeltDue keeps the Melt kernel running for this long past IceUntil.
        /// </summary>
        public const float MeltGraceSeconds = 1f;
        /// <summary>
        /// TakeMelted keeps a melt time until the clock passes it by this margin.
        /// </summary>
        public const float MeltSettle = 0.001f;

        /// <summary>
        /// Read-only copy of the materials texture, bound as MaterialsRead. Kernels that rewrite
        /// materials read neighbours from this copy instead of from texels they may already have
        /// overwritten in the same dispatch.
        /// </summary>
        RenderTexture materialsSnapshot;

        /// <summary>
        /// Last SimClock reading, or -1 when there is none. Update resets it while Idle, so the
        /// first wet step after idling advances by zero.
        /// </summary>
        float lastSimClock = -1f;
        /// <summary>
        /// Uploads count Update saw last frame. A change while Idle marks the field as brushed so
        /// one redistance follows.
        /// </summary>
        int floodUploads = -1;
        /// <summary>
        /// Decoded carve records waiting for DrainCarves. OnCarvesRead caps the list at the newest
        /// 512.
        /// </summary>
        readonly List<Vector3> carves = new List<Vector3>();
        /// <summary>
        /// Reused two-element array for SetInt2, so int2 uniforms are set without allocating.
        /// </summary>
        readonly int[] int2 = new int[2];
        /// <summary>
        /// Absolute Time.time moments at which painted ice expires; TakeMelted removes them as they
        /// pass.
        /// </summary>
        readonly List<float> meltTimes = new List<float>();
        readonly JfaSchedule jfa = new JfaSchedule();

        // CarveLog record layout (GPU): three words per record at ints
        // 1..384 (x and y as float bits, the third as an integer value), the
        // running record count at int 0.
        public const int CarveCountSlot = 0;
        /// <summary>
        /// 128 records of three words is 384 ints, so the buffer Init allocates holds 385 words
        /// including the count slot.
        /// </summary>
        public const int CarveBase = 1;
        public const int CarveCap = 128;

        // Decode the ring into records written since the last read: a burst
        // between readbacks resolves to at most CarveCap newest records.
        // `seen` is the caller's count watermark, fed back next poll.
        public static int ParseCarves(NativeArray<uint> data, ref uint seen,
            List<Vector3> into)
        {
            // A buffer too short for the full ring yields nothing and leaves seen untouched.
            if (data.Length < CarveBase + CarveCap * 3)
                return 0;
            uint count = data[CarveCountSlot];
            // Unsigned subtraction stays correct across counter wrap. Example: seen 4294967290 and
            // count 6 give fresh 12.
            uint fresh = count - seen; // wraps with the counter
            if (fresh == 0)
                return 0;
            // Only the newest CarveCap records still exist in the ring. Example: seen 100 and
            // count 300 give fresh 200, clamped to 128, so records 172 to 299 are decoded.
            if (fresh > CarveCap)
                fresh = CarveCap;

            int n = 0;
            // The loop uses != rather than < because i may wrap past uint.MaxValue on its way to
            // count.
            for (uint i = count - fresh; i != count; i++)
            {
                // Record i lives in ring slot i % 128. Example: i 130 goes to slot 2, whose words
                // start at 1 + 2*3 = 7.
                int o = CarveBase + (int)(i % CarveCap) * 3;
                into.Add(new Vector3(
                    BitConverter.Int32BitsToSingle((int)data[o]),
                    BitConverter.Int32BitsToSingle((int)data[o + 1]),
                    data[o + 2]));
                // The third word is an integer value and is converted to float for the z
                // component, unlike x and y, which are reinterpreted from bits.
                n++;
            }
            // The watermark jumps to count even when older records were dropped, so dropped
            // records are never decoded later.
            seen = count;
            return n;
        }

        /// <summary>
        /// Static, so it is shared by every instance; StepErosion pushes it as the heavy-wet
        /// uniform on each step.
        /// </summary>
        public static float HeavyWetScale = 3f;

        // Integer hash: xorshift-multiply rounds for the slot spread.
        public static uint RegionHash(uint i)
        {
            // Xor-shifts alternate with multiplies by odd constants. Each step is invertible
            // modulo 2^32, so distinct inputs always hash to distinct outputs.
            i ^= i >> 16;
            i *= 0x7FEB352Du;
            i ^= i >> 15;
            i *= 0x846CA68Bu;
            i ^= i >> 16;
            return i;
        }

        // Undo of one brush stamp: a copy of the materials rect the dispatch
        // overwrote.
        public sealed class MaterialPatch
        {
            /// <summary>
            /// Texture exactly the size of box, holding the materials texels that started at box's
            /// lower-left corner.
            /// </summary>
            internal RenderTexture tex;
            internal RectInt box;

            public RectInt Box => box;

            // Drop the pixels.
            public void Release()
            {
                // Destroy is not allowed outside play mode, so the editor path uses
                // DestroyImmediate.
                if (tex != null)
                {
                    tex.Release();
                    if (Application.isPlaying)
                        Destroy(tex);
                    else
                        DestroyImmediate(tex);
                }
                // Clearing tex makes a second Release a no-op and makes PastePatch ignore this
                // patch.
                tex = null;
            }
        }

        // Proportional heal speed (per second, at the reference texel) for
        // reinforced ground.
        public float ReinforcedHealRate { get; set; }

        // Multiplier on the reinforced resistance.
        public float ReinforcedResistanceMult { get; set; } = 1f;

        // Reference texel size for wear scaling.
        public float ReferenceTexel { get; set; } = LevelTexel;

        // Simulation clock for wet wear; null uses the frame delta.
        public Func<float> SimClock { get; set; }

        /// <summary>
        /// When true, Update skips StepErosion and the tile readback, and starts a redistance only
        /// after a brush stroke or an outside upload.
        /// </summary>
        public bool Idle { get; set; }

        /// <summary>
        /// Latest ice expiry in Time.time seconds; -1 means no ice has been painted.
        /// </summary>
        public float IceUntil { get; private set; } = -1f;

        public static float SeepKeep(float texelSize, float seepDepth)
        {
            // Per-texel preserved fraction exp(-texel / depth).
            if (!(seepDepth > 0f) || !(texelSize > 0f)) return 0f;
            // The negated comparisons above also send NaN inputs to 0. Example: texel 0.125 and
            // depth 0.5 give exp(-0.25), about 0.78 kept per texel.
            return Mathf.Exp(-texelSize / seepDepth);
        }

        // Whole-field wear scale vs the reference field: resistances are
        // divided by wearScale², heal and wet-wear rates by wearScale and the
        // carve rate multiplied by it. No-op at the reference size.
        public static float WearScale(float texelSize, float referenceTexel)
        {
            // Example: reference 0.125 and texel 0.25 give 0.5, so resistances are multiplied by
            // 4, heal and wet-wear rates by 2, and the carve rate is halved.
            return referenceTexel > 0f && texelSize > 0f
                ? referenceTexel / texelSize
                : 1f;
        }

        // The authored per-second ceiling; in bank-true mode it is also
        // bounded by the bank recession (in texels) per redistance interval.
        public static float MaxCarvePerSecond(ErosionSettings s, float texelSize)
        {
            if (!s.bankKeptTrue)
                return s.maxCarvePerSecond;
            // The interval is floored at 0.001 to avoid dividing by zero. Example: recession 2
            // texels, texel 0.125 and interval 0.5 give 0.5 per second, and the smaller of that
            // and the authored ceiling is returned.
            float perSecond = Mathf.Max(s.bankRecession, 0f) * texelSize
                / Mathf.Max(s.redistanceInterval, 0.001f);
            return Mathf.Min(s.maxCarvePerSecond, perSecond);
        }

        public static float BankReach(float contactBand, float texelSize)
        {
            // A negative contact band counts as zero; two texels are always added on top.
            return Mathf.Max(contactBand, 0f) + 2f * texelSize;
        }

        public static int BankRadius(float reach, float texelSize)
        {
            // Example: reach 0.45 and texel 0.125 give ceil(3.6) + 1 = 5 texels. The texel size is
            // floored at 1e-6 so a zero texel cannot divide by zero.
            return Mathf.CeilToInt(reach / Mathf.Max(texelSize, 1e-6f)) + 1;
        }

        // Mirror freshness: a per-second cadence. A pending dispatch write
        // marks the mirror dirty and the next poll re-reads at once.
        public const float MirrorRefreshSeconds = 0.5f;

        public ErosionSettings Settings => settings;
        /// <summary>
        /// One 4-byte element per texel, allocated in Init and cleared by ClearDamage.
        /// </summary>
        public GraphicsBuffer DamageBuffer { get; private set; }

        // Coarse tile tier (one tile per world unit), read back every 30
        // frames into TileDamage / TotalDamage.
        public GraphicsBuffer TileDamageBuffer { get; private set; }
        /// <summary>
        /// World size rounded to whole units. Example: 400 texels of 0.125 give 50 tiles on that
        /// axis.
        /// </summary>
        public Vector2Int TileDims { get; private set; }

        /// <summary>
        /// R16 UNorm render target the Recede kernel writes through random access; it is sampled
        /// with bilinear filtering.
        /// </summary>
        public RenderTexture DamageTex { get; private set; }
        /// <summary>
        /// Replaced by each completed tile readback; TotalDamage holds its 64-bit sum.
        /// </summary>
        public uint[] TileDamage { get; private set; }
        public ulong TotalDamage { get; private set; }

        public TerrainField Field => terrain != null ? terrain.Field : null;

        public Rect WorldRect
        {
            get
            {
                TerrainField f = terrain != null ? terrain.Field : null;
                if (f != null)
                    return new Rect(f.OriginWS, new Vector2(f.Width, f.Height) * f.TexelSize);
                // An empty default rect when no terrain or field is bound.
                return default;
            }
        }

        /// <summary>
        /// Compares against Time.time, so it ignores the one-second melt grace MeltDue allows.
        /// </summary>
        public bool HasIce => Time.time < IceUntil;

        public static bool NeverErodes(byte material)
        {
            // GroundCount uses this to split fixed land from land that can erode.
            return material == 2 || material == 4;
        }

        // ----------------- CPU mirrors -----------------

        void InvalidateMirror()
        {
            // Setting the dirty flag makes MirrorReady false at once, so queries fall back to
            // readbacks from the next call on.
            mirrorDirty = true;
            mirrorGen++; // pending readbacks (possibly of the old content)
                         // must not land: the next poll re-reads fresh.
        }

        // Dirty the mirror when the terrain's upload count moved outside our
        // own dispatches.
        void NoteUploads()
        {
            // Unchanged uploads, or no terrain, leave the mirror as it is.
            if (terrain == null || terrain.Uploads == seenUploads)
                return;
            seenUploads = terrain.Uploads;
            InvalidateMirror();
        }

        // Diagnostic: number of completed async mirror refreshes.
        public int MirrorRefreshes { get; private set; }

        // The mirror is exact for the committed textures and has completed at
        // least one async refresh.
        public bool MirrorSettled => MirrorReady && MirrorRefreshes > 0;

        // Editor tooling and tests may copy the exact committed SDF. No
        // allocation: the caller owns and reuses the destination buffer.
        public bool CopyMirrorSdf(float[] into)
        {
            // The destination must match the mirror length exactly; on any mismatch nothing is
            // copied and false is returned.
            if (!MirrorReady || into == null || into.Length != sdfMirror.Length)
                return false;
            Array.Copy(sdfMirror, into, sdfMirror.Length);
            return true;
        }

        // Mirror is valid ⇔ not dirty and sized to the live field.
        bool MirrorReady
        {
            get
            {
                TerrainField f = terrain != null ? terrain.Field : null;
                // A getter with a side effect: it checks Uploads on every query, so an outside
                // upload dirties the mirror even between polls.
                NoteUploads();
                if (mirrorDirty)
                    return false;
                if (f == null || sdfMirror == null || matMirror == null)
                    return false;
                // A field resized since the last refresh fails this size check until a new refresh
                // reallocates the arrays.
                int n = f.Width * f.Height;
                return sdfMirror.Length == n && matMirror.Length == n;
            }
        }

        public void DrainCarves(List<Vector3> into)
        {
            // Records are handed over once; clearing afterwards means the next drain returns only
            // newer ones.
            into.AddRange(carves);
            carves.Clear();
        }

        void SetInt2(string name, int x, int y)
        {
            int2[0] = x;
            int2[1] = y;
            // The shader uniform is an int2, so both components go through SetInts with the reused
            // array.
            compute.SetInts(name, int2);
        }

        void PollCarves()
        {
            // Polls on frames 5, 15, 25 and so on. Tile readbacks start on frames divisible by 30,
            // which are also divisible by 10, so the two never share a frame.
            if (carvesPending || carveLog == null
                || Time.frameCount % 10 != 5)
                return;
            carvesPending = true;

            // Bind the request to the buffer it read.
            carveBufAtRequest = carveLog;
            if (onCarves == null)
                onCarves = OnCarvesRead;
            AsyncGPUReadback.Request(carveBufAtRequest, onCarves);
        }

        void OnCarvesRead(AsyncGPUReadbackRequest request)
        {
            using (TerrainStage.ReadbackDone.Auto())
            {
                // The buffer is read before pending is cleared, so the check below uses the one
                // this request targeted.
                GraphicsBuffer requested = carveBufAtRequest;
                // Clearing pending before the error check keeps a failed read from stopping all
                // later polls.
                carvesPending = false;
                // A mismatch means Init replaced carveLog or ReleaseResources nulled it after the
                // request, so the data belongs to a buffer that no longer exists.
                if (request.hasError || carveLog != requested)
                    return;
                ParseCarves(request.GetData<uint>(0), ref carvesSeen, carves);
                // If nothing drains the list, only the newest 512 records are kept.
                if (carves.Count > 512)
                    carves.RemoveRange(0, carves.Count - 512);
            }
        }

        public void Init(TerrainFieldGpu terrainFieldGpu, ComputeShader erosionCompute, ErosionSettings erosionSettings)
        {
            // Frees any previous buffers and textures so calling Init again does not leak GPU
            // memory.
            ReleaseResources();
            terrain = terrainFieldGpu;
            compute = erosionCompute;
            settings = erosionSettings;

            kPaint = compute.FindKernel("BrushPaint");
            kErase = compute.FindKernel("BrushErase");
            kPaintBox = compute.FindKernel("BrushPaintBox");
            kEraseBox = compute.FindKernel("BrushEraseBox");
            kReinforce = compute.FindKernel("BrushReinforce");
            kClearDamage = compute.FindKernel("ClearDamage");
            kRecede = compute.FindKernel("Recede");
            kJfaSeed = compute.FindKernel("JfaSeed");
            kJfaStep = compute.FindKernel("JfaStep");
            kJfaResolve = compute.FindKernel("JfaResolve");
            kBankResolve = compute.FindKernel("BankResolve");
            kMelt = compute.FindKernel("Melt");
            kStampMeltTime = compute.FindKernel("StampMeltTime");
            kRegionClear = compute.FindKernel("RegionClear");
            kRegionRestore = compute.FindKernel("RegionRestore");

            // All GPU buffers below are sized to this field once. Only a new Init resizes them.
            TerrainField f = terrain.Field;
            jfaA = NewJfaBuffer(f);
            jfaB = NewJfaBuffer(f);
            bankSeeds = NewJfaBuffer(f);

            // 4-byte stride: one uint or float per texel.
            DamageBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, f.Width * f.Height, 4);
            soakPrev = new GraphicsBuffer(GraphicsBuffer.Target.Structured, f.Width * f.Height, 4);
            soakNext = new GraphicsBuffer(GraphicsBuffer.Target.Structured, f.Width * f.Height, 4);

            TileDims = new Vector2Int(
                Mathf.RoundToInt(f.Width * f.TexelSize),
                Mathf.RoundToInt(f.Height * f.TexelSize));
            TileDamageBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, TileDims.x * TileDims.y, 4);

            DamageTex = new RenderTexture(f.Width, f.Height, 0, GraphicsFormat.R16_UNorm, 0)
            {
                enableRandomWrite = true,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            DamageTex.Create();
            // ClearDamage binds DamageBuffer, TileDamageBuffer and both soak buffers and reads
            // TileDims, so it must come after all of them exist.
            ClearDamage();

            int n = f.Width * f.Height;
            meltAt = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 4);
            // The temporary zeroed array fills meltAt so the Melt kernel starts from zero at every
            // texel.
            using (var zeros = new NativeArray<float>(n, Allocator.Temp, NativeArrayOptions.ClearMemory))
                meltAt.SetData(zeros);

            carveLog = new GraphicsBuffer(GraphicsBuffer.Target.Structured, CarveBase + CarveCap * 3, 4);
            // Zeroing the log together with carvesSeen below keeps the GPU count and the CPU
            // watermark in step at 0.
            carveLog.SetData(new uint[CarveBase + CarveCap * 3]);
            carvesSeen = 0;
            carves.Clear();

            MirrorRefreshes = 0;
            // Fills both mirrors synchronously, so queries can use them right after Init.
            RefreshMirrorNow();
        }

        // Synchronous full refresh of both mirrors.
        public void RefreshMirrorNow()
        {
            TerrainField f = terrain != null ? terrain.Field : null;
            // Without a field or both textures there is nothing to copy, and the mirror state is
            // left as it was.
            if (f == null || terrain.Sdf == null || terrain.Materials == null)
                return;

            int n = f.Width * f.Height;
            if (sdfMirror == null || sdfMirror.Length != n)
                sdfMirror = new float[n];
            if (matMirror == null || matMirror.Length != n)
                matMirror = new byte[n];

            // Both requests are issued before either wait, so the two transfers can overlap.
            AsyncGPUReadbackRequest sdfReq = AsyncGPUReadback.Request(terrain.Sdf, 0, null);
            AsyncGPUReadbackRequest matReq = AsyncGPUReadback.Request(terrain.Materials, 0, null);
            sdfReq.WaitForCompletion();
            matReq.WaitForCompletion();
            // On error the mirrors keep their old contents and dirty state, and queries go on
            // judging them through MirrorReady.
            if (sdfReq.hasError || matReq.hasError)
            {
                Debug.LogError("terrain mirror readback failed");
                return;
            }
            sdfReq.GetData<float>(0).CopyTo(sdfMirror);
            matReq.GetData<byte>(0).CopyTo(matMirror);

            mirrorTimer = 0f;
            mirrorDirty = false;
            seenUploads = terrain.Uploads;
            // Bumping the generation discards any async read issued before this refresh, whose
            // data may be older than what was just copied.
            mirrorGen++;
        }

        void PollMirror(float dt)
        {
            TerrainField f = terrain != null ? terrain.Field : null;
            if (f == null || terrain.Sdf == null || terrain.Materials == null)
                return;

            // Checking uploads here catches outside writes even when no query has run this frame.
            NoteUploads();
            mirrorTimer += dt;
            // Nothing is requested while the mirror is clean and less than 0.5 s have passed since
            // the last refresh.
            if (!mirrorDirty && mirrorTimer < MirrorRefreshSeconds)
                return;

            int n = f.Width * f.Height;
            // Every request issued in this poll is tagged with the current generation.
            int gen = mirrorGen;
            // A texture whose earlier request is still in flight is not re-requested. That older
            // request carries an older generation and is dropped when it lands, and the next poll
            // asks again.
            if (!sdfMirrorPending)
            {
                sdfMirrorPending = true;
                sdfMirrorGenAtRequest = gen;
                sdfMirrorNAtRequest = n;
                if (onSdfMirror == null)
                    onSdfMirror = OnSdfMirrorRead;
                AsyncGPUReadback.Request(terrain.Sdf, 0, onSdfMirror);
            }
            if (!matMirrorPending)
            {
                matMirrorPending = true;
                matMirrorGenAtRequest = gen;
                matMirrorNAtRequest = n;
                if (onMatMirror == null)
                    onMatMirror = OnMatMirrorRead;
                AsyncGPUReadback.Request(terrain.Materials, 0, onMatMirror);
            }
            if (sdfMirrorPending && matMirrorPending)
                mirrorTimer = 0f;
        }

        void OnSdfMirrorRead(AsyncGPUReadbackRequest request)
        {
            using (TerrainStage.MirrorDone.Auto())
            {
                // The captured values are read before pending is cleared, so they describe the
                // request this callback answers.
                int gen = sdfMirrorGenAtRequest;
                int n = sdfMirrorNAtRequest;
                sdfMirrorPending = false;
                // A generation change means a write, invalidation or synchronous refresh happened
                // after the request, so this data may be stale.
                if (request.hasError || gen != mirrorGen)
                    return;
                NativeArray<float> data = request.GetData<float>(0);
                // A length differing from the field size at request time means the readback does
                // not match the field the mirror indexes.
                if (data.Length != n)
                    return;
                if (sdfMirror == null || sdfMirror.Length != n)
                    sdfMirror = new float[n];
                data.CopyTo(sdfMirror);
                sdfMirrorGenLoaded = gen;
                // The mirror becomes clean only when both textures hold data from the same
                // generation. Example: the SDF lands for gen 7 while materials are pending, so it
                // stays dirty; the materials land for gen 7 and it turns clean, with one refresh
                // counted.
                if (!matMirrorPending && matMirrorGenLoaded == gen)
                {
                    mirrorDirty = false;
                    MirrorRefreshes++;
                }
            }
        }

        void OnMatMirrorRead(AsyncGPUReadbackRequest request)
        {
            using (TerrainStage.MirrorDone.Auto())
            {
                int gen = matMirrorGenAtRequest;
                int n = matMirrorNAtRequest;
                // Same protocol as the SDF callback, mirrored: pending is cleared first, stale or
                // mis-sized data is dropped, and the pair is declared clean only when the SDF side
                // already loaded the same generation.
                matMirrorPending = false;
                if (request.hasError || gen != mirrorGen)
                    return;
                NativeArray<byte> data = request.GetData<byte>(0);
                if (data.Length != n)
                    return;
                if (matMirror == null || matMirror.Length != n)
                    matMirror = new byte[n];
                data.CopyTo(matMirror);
                matMirrorGenLoaded = gen;
                if (!sdfMirrorPending && sdfMirrorGenLoaded == gen)
                {
                    mirrorDirty = false;
                    MirrorRefreshes++;
                }
            }
        }

        // ----------------- ice -----------------

        public void NoteIce(float lifetime)
        {
            // Extends the expiry and never shortens it; a negative lifetime is treated as zero.
            IceUntil = Mathf.Max(IceUntil, Time.time + Mathf.Max(0f, lifetime));
        }

        public static bool MeltDue(float now, float iceUntil)
        {
            // Example: ice expiring at 10 keeps the melt step running until time 11.
            return now <= iceUntil + MeltGraceSeconds;
        }

        // Removes the melt times that have passed; true when any did.
        public static bool TakeMelted(List<float> times, float now)
        {
            // Compacts in place and keeps order: times not yet settled move to the front, and the
            // tail is cut. Example: [1, 5, 3] at time 4 keeps [5] and reports true.
            int kept = 0;
            for (int i = 0; i < times.Count; i++)
            {
                if (now < times[i] + MeltSettle)
                    times[kept++] = times[i];
            }
            int melted = times.Count - kept;
            if (melted > 0)
                times.RemoveRange(kept, melted);
            return melted > 0;
        }

        public void StepIce(float now)
        {
            if (terrain == null || compute == null || terrain.Field == null || meltAt == null)
                return;

            TerrainField f = terrain.Field;
            // Melt writes the live SDF and materials, reads neighbours from a full snapshot, and
            // updates meltAt and damage.
            SetInt2("_FieldDims", f.Width, f.Height);
            compute.SetVector(Ids.OriginWS, f.OriginWS);
            compute.SetFloat(Ids.TexelSize, f.TexelSize);
            compute.SetFloat(Ids.Now, now);
            Vector2Int groups = FieldGroups();
            compute.SetTexture(kMelt, Ids.SdfRW, terrain.Sdf);
            compute.SetTexture(kMelt, Ids.MaterialsRW, terrain.Materials);
            BindMaterialsSnapshot(kMelt);
            compute.SetBuffer(kMelt, Ids.MeltAt, meltAt);
            compute.SetBuffer(kMelt, Ids.Damage, DamageBuffer);
            compute.Dispatch(kMelt, groups.x, groups.y, 1);

            // Once any painted ice has fully expired, the field is redistanced at once rather than
            // waiting for the interval.
            if (TakeMelted(meltTimes, now))
            {
                RedistanceNow();
                redistanceTimer = 0f;
            }
        }

        public void PaintIceCapsule(Vector2 a, Vector2 b, float radius, float lifetime)
        {
            if (terrain == null || compute == null || terrain.Field == null)
                return;

            float length = Vector2.Distance(a, b);
            // Stamps are spaced half a radius apart. Example: a segment of length 2 with radius
            // 0.5 gives 8 steps and 9 stamps, including both ends.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / (radius * 0.5f)));
            for (int i = 0; i <= steps; i++)
                PaintGpu(Vector2.Lerp(a, b, (float)i / steps), radius, 0.05f, 5, true);

            NoteIce(lifetime);
            // This expiry is what TakeMelted later consumes to force a redistance.
            meltTimes.Add(Time.time + Mathf.Max(0f, lifetime));

            TerrainField f = terrain.Field;
            SetInt2("_FieldDims", f.Width, f.Height);
            compute.SetVector(Ids.OriginWS, f.OriginWS);
            compute.SetFloat(Ids.TexelSize, f.TexelSize);
            compute.SetFloat(Ids.Now, Time.time);
            compute.SetFloat(Ids.IceLifetime, lifetime);
            compute.SetVector(Ids.IceA, a);
            compute.SetVector(Ids.IceB, b);
            // Reach covers the radius, the 0.05 softness used by the stamps above, and half a
            // texel, so every painted texel receives a melt time.
            compute.SetFloat(Ids.IceReach, radius + 0.05f + f.TexelSize * 0.5f);
            // This kernel takes a full snapshot, not a boxed one.
            BindMaterialsSnapshot(kStampMeltTime);
            compute.SetBuffer(kStampMeltTime, Ids.MeltAt, meltAt);
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kStampMeltTime, groups.x, groups.y, 1);
        }

        // ----------------- per frame -----------------

        void Update()
        {
            if (terrain == null || settings == null || compute == null || terrain.Field == null)
                return;

            using (TerrainStage.Erosion.Auto())
            {
                // An idle frame forgets the sim-clock reading, so the first wet step after idling
                // advances by zero.
                if (Idle)
                {
                    lastSimClock = -1f;
                }
                else
                {
                    using (TerrainStage.Recede.Auto())
                        StepErosion(Time.deltaTime);
                }

                // Time.time drives ice, independent of SimClock.
                if (MeltDue(Time.time, IceUntil))
                {
                    using (TerrainStage.Melt.Auto())
                        StepIce(Time.time);
                }

                using (TerrainStage.Carves.Auto())
                    PollCarves();

                using (TerrainStage.Mirror.Auto())
                    PollMirror(Time.deltaTime);

                redistanceTimer += Time.deltaTime;
                // A change in the terrain's upload count while Idle counts as a brush stroke, so
                // exactly one redistance follows it.
                bool uploaded = terrain.Uploads != floodUploads;
                floodUploads = terrain.Uploads;
                if (Idle && uploaded)
                    brushed = true;

                using (TerrainStage.Redistance.Auto())
                {
                    // A new redistance starts only when none is running and the interval has
                    // passed; while Idle it also needs a pending stroke or upload.
                    if (!jfa.Active && redistanceTimer >= settings.redistanceInterval
                        && (!Idle || brushed))
                    {
                        redistanceTimer = 0f;
                        // keepFlood is true only when no stroke happened since the previous
                        // redistance.
                        keepFlood = !brushed;
                        brushed = false;
                        BeginRedistance();
                    }
                    bool stepping = jfa.Active;
                    // A running redistance advances one jump-flood step per frame, spreading the
                    // cost over several frames.
                    if (stepping)
                        StepRedistance(keepFlood && settings.bankKeptTrue);
                    // The bank pass runs every active frame, and on idle frames only while a
                    // redistance is stepping.
                    if (settings.bankKeptTrue && (!Idle || stepping))
                        KeepBankTrue();
                }

                // Tile damage is read back on frames divisible by 30, and never while Idle or with
                // a read already outstanding.
                if (!Idle && !tileReadbackPending && Time.frameCount % 30 == 0 && TileDamageBuffer != null)
                {
                    using (TerrainStage.TileReadback.Auto())
                    {
                        tileReadbackPending = true;
                        if (onTiles == null)
                            onTiles = OnTilesRead;
                        AsyncGPUReadback.Request(TileDamageBuffer, onTiles);
                    }
                }
            }
        }

        void OnTilesRead(AsyncGPUReadbackRequest request)
        {
            using (TerrainStage.ReadbackDone.Auto())
            {
                // Clearing pending first keeps a failed read from blocking later requests.
                tileReadbackPending = false;
                if (request.hasError || TileDamageBuffer == null)
                    return;
                NativeArray<uint> data = request.GetData<uint>(0);
                // The array is reused while the length matches and reallocated otherwise.
                if (TileDamage == null || TileDamage.Length != data.Length)
                    TileDamage = new uint[data.Length];
                data.CopyTo(TileDamage);
                // The sum is kept in 64 bits so many large per-tile counts cannot overflow it.
                ulong total = 0;
                foreach (uint t in TileDamage)
                    total += t;
                TotalDamage = total;
            }
        }

        float WetSeconds(float frameDt)
        {
            // Without SimClock, wet wear advances with the frame delta.
            if (SimClock == null)
                return frameDt;
            float now = SimClock();
            // The first sample after a reset yields 0, and a clock that moves backwards also
            // yields 0 instead of a negative step.
            float dt = lastSimClock < 0f ? 0f : Mathf.Max(0f, now - lastSimClock);
            lastSimClock = now;
            return dt;
        }

        public void StepErosion(float dt)
        {
            if (terrain == null || settings == null || compute == null || terrain.Field == null)
                return;

            TerrainField f = terrain.Field;
            SetInt2("_FieldDims", f.Width, f.Height);
            compute.SetFloat(Ids.TexelSize, f.TexelSize);
            compute.SetFloat(Ids.DtFrame, dt);

            // Resistances scale with wear squared, while heal, wet-wear and carve rates scale
            // linearly; see WearScale.
            float wear = WearScale(f.TexelSize, ReferenceTexel);
            float wear2 = wear * wear;
            compute.SetFloat(Ids.DirtResistance, settings.dirtResistance / wear2);
            compute.SetFloat(Ids.StoneResistance, settings.stoneResistance / wear2);
            compute.SetFloat(Ids.ReinforcedResistance, settings.reinforcedResistance * ReinforcedResistanceMult / wear2);
            compute.SetFloat(Ids.ReinforcedHealRate, ReinforcedHealRate / wear);
            compute.SetFloat(Ids.WetWear, settings.wetWear / wear);
            compute.SetFloat(Ids.HeavyWet, HeavyWetScale);
            // WetSeconds consumes the sim-clock delta, so a second StepErosion in the same frame
            // sees almost no wet time.
            compute.SetFloat(Ids.WetDt, WetSeconds(dt));
            // Radii and durations are floored, and the two floors clamped to 0.05–1, to keep the
            // kernel away from zero divisors.
            compute.SetFloat(Ids.ExposureRadius, Mathf.Max(settings.exposureRadius, 0.01f));
            compute.SetFloat(Ids.ExposureFloor, Mathf.Clamp(settings.exposureFloor, 0.05f, 1f));
            compute.SetFloat(Ids.SoakSeconds, Mathf.Max(settings.soakSeconds, 0.01f));
            compute.SetFloat(Ids.DrySeconds, Mathf.Max(settings.drySeconds, 0.01f));
            compute.SetFloat(Ids.SoakFloor, Mathf.Clamp(settings.soakFloor, 0.05f, 1f));
            compute.SetFloat(Ids.SeepKeep, SeepKeep(f.TexelSize, settings.seepDepth));
            compute.SetFloat(Ids.CarveRate, settings.carveRate * wear);
            compute.SetFloat(Ids.MaxCarvePerSecond, MaxCarvePerSecond(settings, f.TexelSize));
            compute.SetFloat(Ids.NoiseAmplitude, settings.noiseAmplitude);
            compute.SetFloat(Ids.NearBand, settings.nearBand);

            compute.SetTexture(kRecede, Ids.SdfRW, terrain.Sdf);
            compute.SetTexture(kRecede, Ids.MaterialsRead, terrain.Materials);
            compute.SetTexture(kRecede, Ids.DamageTexRW, DamageTex);
            compute.SetBuffer(kRecede, Ids.Damage, DamageBuffer);
            compute.SetVector(Ids.OriginWS, f.OriginWS);
            compute.SetBuffer(kRecede, Ids.CarveLog, carveLog);
            compute.SetBuffer(kRecede, Ids.SoakPrev, soakPrev);
            compute.SetBuffer(kRecede, Ids.SoakNextRW, soakNext);
            Vector2Int groups = FieldGroups();
            // The swap that follows makes the next step read the soak this dispatch wrote.
            compute.Dispatch(kRecede, groups.x, groups.y, 1);

            (soakPrev, soakNext) = (soakNext, soakPrev);
        }

        // ----------------- redistance -----------------

        static GraphicsBuffer NewJfaBuffer(TerrainField f)
        {
            // 8 bytes per texel for each jump-flood entry.
            return new GraphicsBuffer(GraphicsBuffer.Target.Structured, f.Width * f.Height, 8);
        }

        public void RedistanceNow()
        {
            // Reset drops any spread redistance in progress; the loop then runs every step in this
            // frame, with keep-progress off.
            jfa.Reset();
            BeginRedistance();
            while (jfa.Active)
                StepRedistance(false);
        }

        void NoteBrush()
        {
            // keepFlood is cleared because the field no longer matches the last redistance.
            brushed = true;
            keepFlood = false;
            if (!jfa.Active)
                return;
            // A running redistance seeded from the SDF before this stroke is abandoned, and the
            // timer is pushed to the interval so the next Update starts a fresh one.
            jfa.Reset();
            if (settings != null)
                redistanceTimer = Mathf.Max(redistanceTimer, settings.redistanceInterval);
        }

        void BeginRedistance()
        {
            TerrainField f = terrain.Field;
            SetInt2("_FieldDims", f.Width, f.Height);
            compute.SetFloat(Ids.TexelSize, f.TexelSize);
            Vector2Int groups = FieldGroups();
            // Seeds come from the current SDF into jfaA, which becomes the first ping buffer.
            compute.SetTexture(kJfaSeed, Ids.SdfRW, terrain.Sdf);
            compute.SetBuffer(kJfaSeed, Ids.JfaPing, jfaA);
            compute.Dispatch(kJfaSeed, groups.x, groups.y, 1);
            jfaPing = jfaA;
            jfaPong = jfaB;
            // The schedule is sized by the larger field dimension so the step offsets can span the
            // whole field.
            jfa.Begin(Mathf.Max(f.Width, f.Height));
        }

        void StepRedistance(bool keepProgress = false)
        {
            if (!jfa.Active)
                return;

            TerrainField f = terrain.Field;
            SetInt2("_FieldDims", f.Width, f.Height);
            compute.SetFloat(Ids.TexelSize, f.TexelSize);
            Vector2Int groups = FieldGroups();
            // Each call dispatches one step with the schedule's next offset, then swaps ping and
            // pong.
            compute.SetInt(Ids.JfaOffset, jfa.Next());
            compute.SetBuffer(kJfaStep, Ids.JfaPing, jfaPing);
            compute.SetBuffer(kJfaStep, Ids.JfaPong, jfaPong);
            compute.Dispatch(kJfaStep, groups.x, groups.y, 1);
            (jfaPing, jfaPong) = (jfaPong, jfaPing);

            // After the final step, jfaPing holds the last result, and the resolve writes it back
            // into the SDF.
            if (jfa.Active)
                return;

            compute.SetTexture(kJfaResolve, Ids.SdfRW, terrain.Sdf);
            compute.SetBuffer(kJfaResolve, Ids.JfaPing, jfaPing);
            compute.SetInt(Ids.JfaKeepProgress, keepProgress ? 1 : 0);
            compute.Dispatch(kJfaResolve, groups.x, groups.y, 1);
        }

        public void KeepBankTrue()
        {
            if (terrain == null || compute == null || terrain.Field == null || bankSeeds == null
                || terrain.Sdf == null || settings == null)
                return;

            TerrainField f = terrain.Field;
            SetInt2("_FieldDims", f.Width, f.Height);
            compute.SetFloat(Ids.TexelSize, f.TexelSize);
            // Seeding into bankSeeds and resolving in the same call makes the bank pass complete
            // within one frame.
            float reach = BankReach(settings.contactBand, f.TexelSize);
            compute.SetFloat(Ids.BankReach, reach);
            compute.SetInt(Ids.BankRadius, BankRadius(reach, f.TexelSize));
            Vector2Int groups = FieldGroups();
            compute.SetTexture(kJfaSeed, Ids.SdfRW, terrain.Sdf);
            compute.SetBuffer(kJfaSeed, Ids.JfaPing, bankSeeds);
            compute.Dispatch(kJfaSeed, groups.x, groups.y, 1);
            compute.SetTexture(kBankResolve, Ids.SdfRW, terrain.Sdf);
            compute.SetBuffer(kBankResolve, Ids.BankSeeds, bankSeeds);
            compute.Dispatch(kBankResolve, groups.x, groups.y, 1);
        }

        // ----------------- damage & regions -----------------

        public void ClearDamage()
        {
            TerrainField f = terrain.Field;
            // Both counts are passed so the kernel can bound its per-texel and per-tile writes.
            compute.SetInt(Ids.DamageCount, f.Width * f.Height);
            compute.SetInt(Ids.TileCount, TileDims.x * TileDims.y);
            compute.SetBuffer(kClearDamage, Ids.Damage, DamageBuffer);
            compute.SetBuffer(kClearDamage, Ids.TileDamage, TileDamageBuffer);
            compute.SetBuffer(kClearDamage, Ids.SoakRW, soakPrev);
            compute.SetBuffer(kClearDamage, Ids.SoakNextRW, soakNext);
            int count = Mathf.Max(f.Width * f.Height, TileDims.x * TileDims.y);
            // One dispatch at 256 threads per group covers the larger of the two arrays. Example:
            // 160000 texels need 625 groups.
            compute.Dispatch(kClearDamage, (count + 255) / 256, 1, 1);
        }

        public void ClearRegion(GraphicsBuffer ids, int id, int batch, int batches)
        {
            if (terrain == null || compute == null || terrain.Field == null || ids == null)
                return;

            PushFieldUniforms(kRegionClear);
            compute.SetBuffer(kRegionClear, Ids.RegionIds, ids);
            compute.SetBuffer(kRegionClear, Ids.Damage, DamageBuffer);
            compute.SetInt(Ids.RegionId, id);
            compute.SetInt(Ids.RegionBatch, batch);
            // Batch count is floored at 1.
            compute.SetInt(Ids.RegionBatches, Mathf.Max(1, batches));
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kRegionClear, groups.x, groups.y, 1);
            // The region change reshapes the SDF, so it is redistanced fully at once and the
            // mirror marked stale.
            RedistanceNow();
            redistanceTimer = 0f;
            InvalidateMirror();
        }

        public void RestoreRegion(GraphicsBuffer ids, int id, byte material)
        {
            if (terrain == null || compute == null || terrain.Field == null || ids == null)
                return;

            PushFieldUniforms(kRegionRestore);
            compute.SetBuffer(kRegionRestore, Ids.RegionIds, ids);
            compute.SetBuffer(kRegionRestore, Ids.Damage, DamageBuffer);
            compute.SetInt(Ids.RegionId, id);
            // The material byte is scaled by 1/255, the same convention the brushes use.
            compute.SetFloat(Ids.RegionMaterial, material / 255f);
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kRegionRestore, groups.x, groups.y, 1);
            RedistanceNow();
            redistanceTimer = 0f;
            InvalidateMirror();
        }

        // Fills land[i] for each texel index; -1 while the mirror is not ready.
        public int CountLand(int[] texels, bool[] land)
        {
            // The indices are used unchecked, so each must lie in 0..Width*Height-1 and land must
            // be at least as long as texels.
            if (!MirrorReady)
                return -1;
            int count = 0;
            for (int i = 0; i < texels.Length; i++)
            {
                // Negative signed distance counts as land.
                bool isLand = sdfMirror[texels[i]] < 0f;
                land[i] = isLand;
                if (isLand)
                    count++;
            }
            return count;
        }

        // ----------------- lifetime -----------------

        void OnDestroy()
        {
            // Both references are captured before ReleaseResources nulls the fields, so the
            // texture objects can still be destroyed afterwards.
            RenderTexture damageTex = DamageTex;
            RenderTexture snapshot = materialsSnapshot;
            ReleaseResources();
            TerrainFieldGpu.DestroyTexture(damageTex);
            TerrainFieldGpu.DestroyTexture(snapshot);
        }

        void ReleaseResources()
        {
            DamageBuffer?.Release();
            DamageBuffer = null;
            TileDamageBuffer?.Release();
            TileDamageBuffer = null;
            soakPrev?.Release();
            soakPrev = null;
            soakNext?.Release();
            soakNext = null;
            if (DamageTex != null)
            {
                DamageTex.Release();
                DamageTex = null;
            }
            meltAt?.Release();
            meltAt = null;
            carveLog?.Release();
            carveLog = null;
            jfaA?.Release();
            jfaA = null;
            jfaB?.Release();
            jfaB = null;
            bankSeeds?.Release();
            bankSeeds = null;
            if (materialsSnapshot != null)
            {
                materialsSnapshot.Release();
                materialsSnapshot = null;
            }
            TileDamage = null;
            TotalDamage = 0;
            sdfMirror = null;
            matMirror = null;
            mirrorTimer = 0f;
            mirrorDirty = false;
            // Bumping the generation makes callbacks still in flight discard their data.
            mirrorGen++;
            redistanceTimer = 0f;
            // brushed starts true so the first redistance after Init runs even while Idle.
            brushed = true;
            keepFlood = false;
            jfa.Reset();
            jfaPing = jfaPong = null;
        }

        // ----------------- brushes -----------------

        // Copies the materials (or only the given box of them) into the
        // snapshot the kernel reads while it writes the live texture.
        void BindMaterialsSnapshot(int kernel, RectInt? box = null)
        {
            RenderTexture materials = terrain.Materials;
            // The snapshot is recreated whenever the materials texture changes size.
            if (materialsSnapshot == null
                || materialsSnapshot.width != materials.width
                || materialsSnapshot.height != materials.height)
            {
                if (materialsSnapshot != null)
                {
                    materialsSnapshot.Release();
                    TerrainFieldGpu.DestroyTexture(materialsSnapshot);
                }
                materialsSnapshot = new RenderTexture(materials.width, materials.height, 0, materials.graphicsFormat, 0)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                };
                materialsSnapshot.Create();
                // A new snapshot has no content yet, so the whole texture is copied even when a
                // box was asked for.
                box = null;
            }

            // Otherwise only the box is copied, and texels outside it keep earlier snapshot
            // contents. Example: a 20×20 box copies 400 texels.
            if (box.HasValue && box.Value.width > 0 && box.Value.height > 0)
            {
                RectInt r = box.Value;
                Graphics.CopyTexture(materials, 0, 0, r.xMin, r.yMin, r.width, r.height,
                    materialsSnapshot, 0, 0, r.xMin, r.yMin);
            }
            else
            {
                Graphics.CopyTexture(materials, materialsSnapshot);
            }
            compute.SetTexture(kernel, Ids.MaterialsRead, materialsSnapshot);
        }

        void PushFieldUniforms(int kernel)
        {
            TerrainField f = terrain.Field;
            // Shared uniforms and live texture bindings for brush and region kernels.
            SetInt2("_FieldDims", f.Width, f.Height);
            compute.SetVector(Ids.OriginWS, f.OriginWS);
            compute.SetFloat(Ids.TexelSize, f.TexelSize);
            compute.SetTexture(kernel, Ids.SdfRW, terrain.Sdf);
            compute.SetTexture(kernel, Ids.MaterialsRW, terrain.Materials);
        }

        void PushBrushBox(Vector2 c, float radius, float softness)
        {
            RectInt box = BrushTexelBox(c, radius, softness);
            // RectInt's max is exclusive, so one is subtracted to pass inclusive bounds to the
            // kernel.
            compute.SetInts(Ids.BrushBox, box.xMin, box.yMin, box.xMax - 1, box.yMax - 1);
        }

        RectInt BrushTexelBox(Vector2 c, float radius, float softness)
        {
            TerrainField f = terrain.Field;
            // Two texels beyond the radius and softness. Example: center x 5, origin 0, texel
            // 0.125, radius 1, softness 0.1 give reach 1.35, so x runs from floor(29.2) = 29 to
            // ceil(50.8) = 51, then clamps to the field.
            float reach = radius + softness + 2f * f.TexelSize;
            int x0 = Mathf.Max(0, Mathf.FloorToInt((c.x - reach - f.OriginWS.x) / f.TexelSize));
            int x1 = Mathf.Min(f.Width - 1, Mathf.CeilToInt((c.x + reach - f.OriginWS.x) / f.TexelSize));
            int y0 = Mathf.Max(0, Mathf.FloorToInt((c.y - reach - f.OriginWS.y) / f.TexelSize));
            int y1 = Mathf.Min(f.Height - 1, Mathf.CeilToInt((c.y + reach - f.OriginWS.y) / f.TexelSize));
            return new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        }

        Vector2Int FieldGroups()
        {
            TerrainField f = terrain.Field;
            // Rounds up to whole 8×8 groups. Example: 100 texels need 13 groups.
            return new Vector2Int((f.Width + 7) / 8, (f.Height + 7) / 8);
        }

        public void PaintGpu(Vector2 centerWS, float radius, float softness, byte material, bool onlyOpen = false)
        {
            // Softness is floored at 0.01.
            softness = Mathf.Max(0.01f, softness);
            PushFieldUniforms(kPaint);
            PushBrushBox(centerWS, radius, softness);
            // Only the texels this stamp can touch are re-copied into the snapshot.
            BindMaterialsSnapshot(kPaint, BrushTexelBox(centerWS, radius, softness));
            compute.SetInt(Ids.BrushOnlyOpen, onlyOpen ? 1 : 0);
            compute.SetVector(Ids.BrushCenter, centerWS);
            compute.SetFloat(Ids.BrushRadius, radius);
            compute.SetFloat(Ids.BrushSoftness, softness);
            compute.SetFloat(Ids.BrushMaterial, material / 255f);
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kPaint, groups.x, groups.y, 1);
            // Painting changes land shape, so redistancing is rescheduled before the mirror is
            // marked stale.
            NoteBrush();
            InvalidateMirror();
        }

        public void ReinforceGpu(Vector2 centerWS, float radius)
        {
            PushFieldUniforms(kReinforce);
            // Unlike paint and erase, reinforcing does not call NoteBrush, so no redistance is
            // scheduled.
            PushBrushBox(centerWS, radius, 0f);
            BindMaterialsSnapshot(kReinforce, BrushTexelBox(centerWS, radius, 0f));
            compute.SetVector(Ids.BrushCenter, centerWS);
            compute.SetFloat(Ids.BrushRadius, radius);
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kReinforce, groups.x, groups.y, 1);
            InvalidateMirror();
        }

        public MaterialPatch CopyReinforceArea(Vector2 centerWS, float radius)
        {
            // Returns null when texture copies are unsupported or no materials are bound.
            if (terrain == null || terrain.Materials == null
                || SystemInfo.copyTextureSupport == CopyTextureSupport.None)
                return null;

            RectInt box = BrushTexelBox(centerWS, radius, 0f);
            if (box.width <= 0 || box.height <= 0)
                return null;

            var tex = new RenderTexture(box.width, box.height, 0, terrain.Materials.graphicsFormat, 0)
            {
                name = "StampUndo",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.Create();
            // The patch holds the same box the reinforce stamp will cover, copied to the patch's
            // origin.
            Graphics.CopyTexture(terrain.Materials, 0, 0, box.x, box.y, box.width, box.height, tex, 0, 0, 0, 0);
            return new MaterialPatch { tex = tex, box = box };
        }

        public void PastePatch(MaterialPatch patch)
        {
            if (patch == null || patch.tex == null || terrain == null || terrain.Materials == null)
                return;

            RectInt box = patch.box;
            // The patch is copied back to its original box and is not released here.
            Graphics.CopyTexture(patch.tex, 0, 0, 0, 0, box.width, box.height, terrain.Materials, 0, 0, box.x, box.y);
            InvalidateMirror();
        }

        public void EraseGpu(Vector2 centerWS, float radius, float softness)
        {
            softness = Mathf.Max(0.01f, softness);
            PushFieldUniforms(kErase);
            PushBrushBox(centerWS, radius, softness);
            compute.SetVector(Ids.BrushCenter, centerWS);
            compute.SetFloat(Ids.BrushRadius, radius);
            compute.SetFloat(Ids.BrushSoftness, softness);
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kErase, groups.x, groups.y, 1);
            NoteBrush();
            InvalidateMirror();
        }

        public void PaintBoxGpu(Vector2 minWS, Vector2 maxWS, float softness, byte material)
        {
            softness = Mathf.Max(0.01f, softness);
            // The corners may come in any order. Example: min (2,3) and max (0,1) give center
            // (1,2) and, after Abs, half extents (1,1).
            Vector2 center = (minWS + maxWS) * 0.5f;
            Vector2 half = (maxWS - minWS) * 0.5f;
            half = new Vector2(Mathf.Abs(half.x), Mathf.Abs(half.y));
            PushFieldUniforms(kPaintBox);
            PushBrushBoxExtents(center, half, softness);
            compute.SetVector(Ids.BrushCenter, center);
            compute.SetVector(Ids.BrushHalfExtents, half);
            compute.SetFloat(Ids.BrushSoftness, softness);
            compute.SetFloat(Ids.BrushMaterial, material / 255f);
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kPaintBox, groups.x, groups.y, 1);
            NoteBrush();
            InvalidateMirror();
        }

        public void EraseBoxGpu(Vector2 minWS, Vector2 maxWS, float softness)
        {
            softness = Mathf.Max(0.01f, softness);
            Vector2 center = (minWS + maxWS) * 0.5f;
            Vector2 half = (maxWS - minWS) * 0.5f;
            half = new Vector2(Mathf.Abs(half.x), Mathf.Abs(half.y));
            PushFieldUniforms(kEraseBox);
            PushBrushBoxExtents(center, half, softness);
            compute.SetVector(Ids.BrushCenter, center);
            compute.SetVector(Ids.BrushHalfExtents, half);
            compute.SetFloat(Ids.BrushSoftness, softness);
            Vector2Int groups = FieldGroups();
            compute.Dispatch(kEraseBox, groups.x, groups.y, 1);
            NoteBrush();
            InvalidateMirror();
        }

        void PushBrushBoxExtents(Vector2 c, Vector2 half, float softness)
        {
            TerrainField f = terrain.Field;
            // Same padding as BrushTexelBox, but per axis; the bounds passed are already
            // inclusive.
            Vector2 reach = half + Vector2.one * (softness + 2f * f.TexelSize);
            int x0 = Mathf.Max(0, Mathf.FloorToInt((c.x - reach.x - f.OriginWS.x) / f.TexelSize));
            int x1 = Mathf.Min(f.Width - 1, Mathf.CeilToInt((c.x + reach.x - f.OriginWS.x) / f.TexelSize));
            int y0 = Mathf.Max(0, Mathf.FloorToInt((c.y - reach.y - f.OriginWS.y) / f.TexelSize));
            int y1 = Mathf.Min(f.Height - 1, Mathf.CeilToInt((c.y + reach.y - f.OriginWS.y) / f.TexelSize));
            compute.SetInts(Ids.BrushBox, x0, y0, x1, y1);
        }

        // ----------------- queries -----------------

        // Mirror first; otherwise the last resort synchronous single-texel
        // readback.
        public float SampleDistanceGpu(Vector2 worldPos)
        {
            TerrainField f = terrain.Field;
            // Positions outside the field clamp to the nearest edge texel.
            int x = Mathf.Clamp(Mathf.FloorToInt((worldPos.x - f.OriginWS.x) / f.TexelSize), 0, f.Width - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt((worldPos.y - f.OriginWS.y) / f.TexelSize), 0, f.Height - 1);
            if (MirrorReady)
                return sdfMirror[y * f.Width + x];

            // A one-texel synchronous readback, used only when the mirror is not ready.
            AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(terrain.Sdf, 0, x, 1, y, 1, 0, 1, null);
            req.WaitForCompletion();
            if (req.hasError)
            {
                Debug.LogError("SDF sample readback failed");
                return 3f;
            }
            return req.GetData<float>(0)[0];
        }

        public bool? IceAt(Vector2 worldPos)
        {
            if (!MirrorReady)
                return null;
            TerrainField f = terrain.Field;
            int x = Mathf.FloorToInt((worldPos.x - f.OriginWS.x) / f.TexelSize);
            int y = Mathf.FloorToInt((worldPos.y - f.OriginWS.y) / f.TexelSize);
            // Outside the field reports no ice, whereas LandAt reports land there.
            if (x < 0 || y < 0 || x >= f.Width || y >= f.Height)
                return false;
            return matMirror[y * f.Width + x] == 5;
        }

        public bool? LandAt(Vector2 worldPos)
        {
            if (!MirrorReady)
                return null;
            TerrainField f = terrain.Field;
            int x = Mathf.FloorToInt((worldPos.x - f.OriginWS.x) / f.TexelSize);
            int y = Mathf.FloorToInt((worldPos.y - f.OriginWS.y) / f.TexelSize);
            // Outside the field reports land.
            if (x < 0 || y < 0 || x >= f.Width || y >= f.Height)
                return true;
            return sdfMirror[y * f.Width + x] < 0f;
        }

        public float SampleLandFractionGpu(Vector2 centerWS, float radius)
        {
            var (x0, y0, w, h) = FootprintBox(centerWS, radius);
            if (MirrorReady)
                return LandFractionMirror(x0, y0, w, h, centerWS, radius);

            // The synchronous read covers only the footprint box, so LandFraction indexes it with
            // local coordinates.
            AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(terrain.Sdf, 0, x0, w, y0, h, 0, 1, null);
            req.WaitForCompletion();
            if (req.hasError)
            {
                Debug.LogError("SDF footprint readback failed");
                return 0f;
            }
            return LandFraction(req.GetData<float>(0), x0, y0, w, h, centerWS, radius);
        }

        public bool FootprintTouchesBase(Vector2 centerWS, float radius)
        {
            var (x0, y0, w, h) = FootprintBox(centerWS, radius);
            if (MirrorReady)
                return TouchesBaseMirror(x0, y0, w, h, centerWS, radius);

            AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(terrain.Materials, 0, x0, w, y0, h, 0, 1, null);
            req.WaitForCompletion();
            if (req.hasError)
            {
                Debug.LogError("base footprint readback failed");
                return false;
            }
            NativeArray<byte> data = req.GetData<byte>(0);
            TerrainField f = terrain.Field;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each texel is tested at its centre; material bytes of 4 or above count as
                    // base.
                    Vector2 p = f.OriginWS + new Vector2(x0 + x + 0.5f, y0 + y + 0.5f) * f.TexelSize;
                    if (Vector2.Distance(p, centerWS) <= radius && data[y * w + x] >= 4)
                        return true;
                }
            }
            return false;
        }

        public void RequestBaseTouch(Vector2 centerWS, float radius, Action<bool> onDone)
        {
            var (x0, y0, w, h) = FootprintBox(centerWS, radius);
            if (MirrorReady)
            {
                // With a ready mirror, the callback runs synchronously before this method returns.
                onDone(TouchesBaseMirror(x0, y0, w, h, centerWS, radius));
                return;
            }

            AsyncGPUReadback.Request(terrain.Materials, 0, x0, w, y0, h, 0, 1, req =>
            {
                // On a readback error, or if the terrain is gone, onDone is never called.
                if (req.hasError || terrain == null || terrain.Field == null)
                    return;
                NativeArray<byte> data = req.GetData<byte>(0);
                TerrainField f = terrain.Field;
                bool touches = false;
                for (int y = 0; y < h && !touches; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Vector2 p = f.OriginWS + new Vector2(x0 + x + 0.5f, y0 + y + 0.5f) * f.TexelSize;
                        if (Vector2.Distance(p, centerWS) <= radius && data[y * w + x] >= 4)
                        {
                            touches = true;
                            break;
                        }
                    }
                }
                onDone(touches);
            });
        }

        public void RequestLandFraction(Vector2 centerWS, float radius, Action<float> onDone)
        {
            // Answers synchronously from the mirror when it can; otherwise onDone runs later from
            // the readback, and not at all on error.
            if (TryLandFractionNow(centerWS, radius, out float now))
            {
                onDone(now);
                return;
            }

            var (x0, y0, w, h) = FootprintBox(centerWS, radius);
            AsyncGPUReadback.Request(terrain.Sdf, 0, x0, w, y0, h, 0, 1, req =>
            {
                if (req.hasError || terrain == null)
                    return;
                onDone(LandFraction(req.GetData<float>(0), x0, y0, w, h, centerWS, radius));
            });
        }

        // Land fraction and never-eroding land fraction under a footprint.
        public void RequestGround(Vector2 centerWS, float radius, Action<float, float> onDone)
        {
            if (TryGroundNow(centerWS, radius, out float landNow, out float fixedNow))
            {
                onDone(landNow, fixedNow);
                return;
            }

            var (x0, y0, w, h) = FootprintBox(centerWS, radius);
            // Each callback sets its own array. Finish runs after each one and acts only when both
            // are present, so whichever lands second completes the count.
            float[] sdf = null;
            byte[] mat = null;

            // Both readbacks feed one count; whichever lands second finishes it.
            void Finish()
            {
                if (sdf == null || mat == null || terrain == null || terrain.Field == null)
                    return;
                GroundCount(x0, y0, w, h, centerWS, radius,
                    (xx, yy) => sdf[yy * w + xx],
                    (xx, yy) => mat[yy * w + xx],
                    out float landRead, out float fixedRead);
                onDone(landRead, fixedRead);
            }

            AsyncGPUReadback.Request(terrain.Sdf, 0, x0, w, y0, h, 0, 1, req =>
            {
                if (req.hasError)
                    return;
                // Readback data is only valid during the callback, so it is copied into a managed
                // array that outlives it.
                sdf = req.GetData<float>(0).ToArray();
                Finish();
            });
            AsyncGPUReadback.Request(terrain.Materials, 0, x0, w, y0, h, 0, 1, req =>
            {
                if (req.hasError)
                    return;
                mat = req.GetData<byte>(0).ToArray();
                Finish();
            });
        }

        public bool TryLandFractionNow(Vector2 centerWS, float radius, out float land)
        {
            land = 0f;
            if (!MirrorReady)
                return false;
            var (x0, y0, w, h) = FootprintBox(centerWS, radius);
            land = LandFractionMirror(x0, y0, w, h, centerWS, radius);
            return true;
        }

        public bool TryGroundNow(Vector2 centerWS, float radius, out float land, out float fixedLand)
        {
            land = fixedLand = 0f;
            if (!MirrorReady)
                return false;

            var (x0, y0, w, h) = FootprintBox(centerWS, radius);
            TerrainField f = terrain.Field;
            GroundCount(x0, y0, w, h, centerWS, radius,
                (xx, yy) => sdfMirror[(y0 + yy) * f.Width + x0 + xx],
                (xx, yy) => matMirror[(y0 + yy) * f.Width + x0 + xx],
                out land, out fixedLand);
            return true;
        }

        void GroundCount(int x0, int y0, int w, int h, Vector2 c, float radius,
            Func<int, int, float> sdfAt, Func<int, int, byte> matAt,
            out float land, out float fixedLand)
        {
            TerrainField f = terrain.Field;
            int landCount = 0;
            int fixedCount = 0;
            int total = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Vector2 p = f.OriginWS + new Vector2(x0 + x + 0.5f, y0 + y + 0.5f) * f.TexelSize;
                    if (Vector2.Distance(p, c) > radius)
                        continue;
                    total++;
                    // The negated test counts NaN distances as land as well as negative ones.
                    // Fixed land is counted only among land texels.
                    if (!(sdfAt(x, y) >= 0f))
                    {
                        landCount++;
                        if (NeverErodes(matAt(x, y)))
                            fixedCount++;
                    }
                }
            }
            // Example: 20 texels in the disc, 12 of them land and 3 of those never eroding, give
            // 0.6 and 0.15. An empty disc gives 0 for both.
            land = total > 0 ? (float)landCount / total : 0f;
            fixedLand = total > 0 ? (float)fixedCount / total : 0f;
        }

        (int x0, int y0, int w, int h) FootprintBox(Vector2 c, float radius)
        {
            TerrainField f = terrain.Field;
            // Bounds are clamped and inclusive, so a footprint entirely off the field collapses to
            // its edge row or column.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((c.x - radius - f.OriginWS.x) / f.TexelSize), 0, f.Width - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((c.x + radius - f.OriginWS.x) / f.TexelSize), 0, f.Width - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((c.y - radius - f.OriginWS.y) / f.TexelSize), 0, f.Height - 1);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((c.y + radius - f.OriginWS.y) / f.TexelSize), 0, f.Height - 1);
            return (x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        }

        float LandFractionMirror(int x0, int y0, int w, int h, Vector2 c, float radius)
        {
            TerrainField f = terrain.Field;
            int land = 0;
            int total = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Vector2 p = f.OriginWS + new Vector2(x0 + x + 0.5f, y0 + y + 0.5f) * f.TexelSize;
                    if (Vector2.Distance(p, c) > radius)
                        continue;
                    total++;
                    // Indexes the full-field mirror by offsetting local coordinates by x0 and y0.
                    if (sdfMirror[(y0 + y) * f.Width + x0 + x] < 0f)
                        land++;
                }
            }
            return total > 0 ? (float)land / total : 0f;
        }

        bool TouchesBaseMirror(int x0, int y0, int w, int h, Vector2 c, float radius)
        {
            TerrainField f = terrain.Field;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Vector2 p = f.OriginWS + new Vector2(x0 + x + 0.5f, y0 + y + 0.5f) * f.TexelSize;
                    // Same disc and base test as the readback path, but on the full-field mirror.
                    if (Vector2.Distance(p, c) <= radius && matMirror[(y0 + y) * f.Width + x0 + x] >= 4)
                        return true;
                }
            }
            return false;
        }

        float LandFraction(NativeArray<float> data, int x0, int y0, int w, int h, Vector2 c, float radius)
        {
            TerrainField f = terrain.Field;
            int land = 0;
            int total = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Vector2 p = f.OriginWS + new Vector2(x0 + x + 0.5f, y0 + y + 0.5f) * f.TexelSize;
                    if (Vector2.Distance(p, c) > radius)
                        continue;
                    total++;
                    // The data holds only the footprint box, so it is indexed locally as y*w+x.
                    if (data[y * w + x] < 0f)
                        land++;
                }
            }
            return total > 0 ? (float)land / total : 0f;
        }

        // Synchronous copy of both textures into the CPU field (and the
        // mirrors).
        public void ReadbackToField()
        {
            TerrainField f = terrain.Field;
            AsyncGPUReadbackRequest sdfReq = AsyncGPUReadback.Request(terrain.Sdf, 0, null);
            AsyncGPUReadbackRequest matReq = AsyncGPUReadback.Request(terrain.Materials, 0, null);
            sdfReq.WaitForCompletion();
            matReq.WaitForCompletion();
            if (sdfReq.hasError || matReq.hasError)
            {
                Debug.LogError("Terrain readback failed");
                return;
            }
            // f.Distance and f.Material receive the whole textures and must already hold
            // Width*Height entries.
            sdfReq.GetData<float>(0).CopyTo(f.Distance);
            matReq.GetData<byte>(0).CopyTo(f.Material);

            int n = f.Width * f.Height;
            if (sdfMirror == null || sdfMirror.Length != n)
                sdfMirror = new float[n];
            if (matMirror == null || matMirror.Length != n)
                matMirror = new byte[n];
            f.Distance.CopyTo(sdfMirror, 0);
            f.Material.CopyTo(matMirror, 0);

            mirrorTimer = 0f;
            mirrorDirty = false;
            seenUploads = terrain.Uploads;
            // Bumping the generation makes async reads issued earlier drop their results instead
            // of overwriting these fresher copies.
            mirrorGen++;
        }

        static class Ids
        {
            /// <summary>
            /// Property IDs are resolved once, when the class is first used, so per-dispatch calls
            /// avoid string lookups.
            /// </summary>
            public static readonly int BankRadius = Shader.PropertyToID("_BankRadius");
            public static readonly int BankReach = Shader.PropertyToID("_BankReach");
            public static readonly int BankSeeds = Shader.PropertyToID("_BankSeeds");
            public static readonly int BrushBox = Shader.PropertyToID("_BrushBox");
            public static readonly int BrushCenter = Shader.PropertyToID("_BrushCenter");
            public static readonly int BrushHalfExtents = Shader.PropertyToID("_BrushHalfExtents");
            public static readonly int BrushMaterial = Shader.PropertyToID("_BrushMaterial");
            public static readonly int BrushOnlyOpen = Shader.PropertyToID("_BrushOnlyOpen");
            public static readonly int BrushRadius = Shader.PropertyToID("_BrushRadius");
            public static readonly int BrushSoftness = Shader.PropertyToID("_BrushSoftness");
            public static readonly int CarveLog = Shader.PropertyToID("_CarveLog");
            public static readonly int CarveRate = Shader.PropertyToID("_CarveRate");
            public static readonly int Damage = Shader.PropertyToID("_Damage");
            public static readonly int DamageCount = Shader.PropertyToID("_DamageCount");
            public static readonly int DamageTexRW = Shader.PropertyToID("_DamageTexRW");
            public static readonly int DirtResistance = Shader.PropertyToID("_DirtResistance");
            public static readonly int DrySeconds = Shader.PropertyToID("_DrySeconds");
            public static readonly int DtFrame = Shader.PropertyToID("_DtFrame");
            public static readonly int ExposureFloor = Shader.PropertyToID("_ExposureFloor");
            public static readonly int ExposureRadius = Shader.PropertyToID("_ExposureRadius");
            public static readonly int HeavyWet = Shader.PropertyToID("_HeavyWet");
            public static readonly int IceA = Shader.PropertyToID("_IceA");
            public static readonly int IceB = Shader.PropertyToID("_IceB");
            public static readonly int IceLifetime = Shader.PropertyToID("_IceLifetime");
            public static readonly int IceReach = Shader.PropertyToID("_IceReach");
            public static readonly int JfaKeepProgress = Shader.PropertyToID("_JfaKeepProgress");
            public static readonly int JfaOffset = Shader.PropertyToID("_JfaOffset");
            public static readonly int JfaPing = Shader.PropertyToID("_JfaPing");
            public static readonly int JfaPong = Shader.PropertyToID("_JfaPong");
            public static readonly int MaterialsRead = Shader.PropertyToID("_MaterialsRead");
            public static readonly int MaterialsRW = Shader.PropertyToID("_MaterialsRW");
            public static readonly int MaxCarvePerSecond = Shader.PropertyToID("_MaxCarvePerSecond");
            public static readonly int MeltAt = Shader.PropertyToID("_MeltAt");
            public static readonly int NearBand = Shader.PropertyToID("_NearBand");
            public static readonly int NoiseAmplitude = Shader.PropertyToID("_NoiseAmplitude");
            public static readonly int Now = Shader.PropertyToID("_Now");
            public static readonly int OriginWS = Shader.PropertyToID("_OriginWS");
            public static readonly int RegionBatch = Shader.PropertyToID("_RegionBatch");
            public static readonly int RegionBatches = Shader.PropertyToID("_RegionBatches");
            public static readonly int RegionId = Shader.PropertyToID("_RegionId");
            public static readonly int RegionIds = Shader.PropertyToID("_RegionIds");
            public static readonly int RegionMaterial = Shader.PropertyToID("_RegionMaterial");
            public static readonly int ReinforcedHealRate = Shader.PropertyToID("_ReinforcedHealRate");
            public static readonly int ReinforcedResistance = Shader.PropertyToID("_ReinforcedResistance");
            public static readonly int SdfRW = Shader.PropertyToID("_SdfRW");
            public static readonly int SeepKeep = Shader.PropertyToID("_SeepKeep");
            public static readonly int SoakFloor = Shader.PropertyToID("_SoakFloor");
            public static readonly int SoakNextRW = Shader.PropertyToID("_SoakNextRW");
            public static readonly int SoakPrev = Shader.PropertyToID("_SoakPrev");
            public static readonly int SoakRW = Shader.PropertyToID("_SoakRW");
            public static readonly int SoakSeconds = Shader.PropertyToID("_SoakSeconds");
            public static readonly int StoneResistance = Shader.PropertyToID("_StoneResistance");
            public static readonly int TexelSize = Shader.PropertyToID("_TexelSize");
            public static readonly int TileCount = Shader.PropertyToID("_TileCount");
            public static readonly int TileDamage = Shader.PropertyToID("_TileDamage");
            public static readonly int WetDt = Shader.PropertyToID("_WetDt");
            public static readonly int WetWear = Shader.PropertyToID("_WetWear");
        }
    }
}
