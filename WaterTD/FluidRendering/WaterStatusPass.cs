/*
 * Feeds the fluid sim's GPU buffers through compute kernels and then draws the result with two
 * indirect quad draws, so the CPU never needs to know how many entries exist. BuildCrowd must run
 * before CollectAndDraw in a frame, because CollectAndDraw returns early while no crowd buffer
 * exists and binds the crowd built for the current grid. The counts, flare bin and argument
 * buffers live across frames. The flare bins are cleared from the CPU only when the hole positions
 * move. ReadCounts pulls counts back to the CPU synchronously, and Release frees every buffer and
 * destroys both materials.
 */
using UnityEngine;
using UnityEngine.Rendering;
using WaterTD.Fluid;

namespace WaterTD.FluidRendering
{
    /// <summary>
    /// The ball-status pipeline: a crowd-field pass (CrowdField) builds a per-cell crowd value from the
    /// sim's cell counts; a per-ball pass (Collect) appends into a capped entry buffer plus flare bins;
    /// Finish turns the counts into indirect draw arguments. Two pixels.shader draws follow, one under
    /// and one over, over the entry buffer.
    /// </summary>
    public sealed class WaterStatusPass
    {
        /// <summary>
        /// CountSlots sizes the counts buffer, and FlareBins times eight uints sizes the flare bin
        /// buffer.
        /// </summary>
        public const int SlotsPerEntry = 4;
        public const int CountSlots = 5;
        public const int FlareBins = 32;

        readonly ComputeShader cs;
        readonly Material under, over;
        /// <summary>
        /// Kernel indices are looked up once in the constructor and reused for every dispatch.
        /// </summary>
        readonly int kCrowd, kBegin, kCollect, kFinish;
        readonly LocalKeyword ballsKeyword;
        /// <summary>
        /// Caches the keyword state so SetBalls touches the materials only when the value really
        /// changes.
        /// </summary>
        bool balls;

        /// <summary>
        /// The crowd and facing buffers hold one value per grid cell and only ever grow. The
        /// entries buffer is sized to cap. The one-element dummies are exposed through properties
        /// for binding in place of a missing buffer.
        /// </summary>
        GraphicsBuffer crowd, counts, entries, args, dummy, crowdDummy, flareBins, quadIndex;
        GraphicsBuffer facing, facingDummy;
        GraphicsBuffer builtFrom;                       // the CellCounts buffer the crowd was built from
        Vector2Int builtDims;
        /// <summary>
        /// Starts at int.MinValue so the first cache check cannot match a real tick.
        /// </summary>
        int builtTick = int.MinValue;
        /// <summary>
        /// Holds 256 zero uints; uploading it clears every flare bin.
        /// </summary>
        readonly uint[] zeroBins = new uint[FlareBins * 8];
        /// <summary>
        /// A reused scratch array for SetInts, so each frame allocates nothing for the grid
        /// dimensions.
        /// </summary>
        readonly int[] int2 = new int[2];
        /// <summary>
        /// Holds the last seen centres of at most eight holes; the starting count of -1 makes the
        /// first HolesChanged call report a change.
        /// </summary>
        readonly Vector2[] lastHoles = new Vector2[8];
        int lastHoleCount = -1;
        /// <summary>
        /// crowdCells is the capacity of crowd and facing, which can exceed the current grid's cell
        /// count after the grid shrinks.
        /// </summary>
        int crowdCells, cap;

        /// <summary>
        /// Shader property IDs are hashed once instead of on every Set call.
        /// </summary>
        static class Ids
        {
            public static readonly int AliveCount = Shader.PropertyToID("_AliveCount");
            public static readonly int ArcMaxLen = Shader.PropertyToID("_ArcMaxLen");
            public static readonly int ArcMinCrowd = Shader.PropertyToID("_ArcMinCrowd");
            public static readonly int ArcMinLen = Shader.PropertyToID("_ArcMinLen");
            public static readonly int ArcOn = Shader.PropertyToID("_ArcOn");
            public static readonly int ArcRate = Shader.PropertyToID("_ArcRate");
            public static readonly int ArcTries = Shader.PropertyToID("_ArcTries");
            public static readonly int Args = Shader.PropertyToID("_Args");
            public static readonly int Cap = Shader.PropertyToID("_Cap");
            public static readonly int CellCounts = Shader.PropertyToID("_CellCounts");
            public static readonly int Counts = Shader.PropertyToID("_Counts");
            public static readonly int Crowd = Shader.PropertyToID("_Crowd");
            public static readonly int CrowdCell = Shader.PropertyToID("_CrowdCell");
            public static readonly int CrowdOrigin = Shader.PropertyToID("_CrowdOrigin");
            public static readonly int CrowdOut = Shader.PropertyToID("_CrowdOut");
            public static readonly int DotSize = Shader.PropertyToID("_DotSize");
            public static readonly int EffectData = Shader.PropertyToID("_EffectData");
            public static readonly int Entries = Shader.PropertyToID("_Entries");
            public static readonly int FacingOut = Shader.PropertyToID("_FacingOut");
            public static readonly int Flags = Shader.PropertyToID("_Flags");
            public static readonly int FlareBins = Shader.PropertyToID("_FlareBins");
            public static readonly int FrameDt = Shader.PropertyToID("_FrameDt");
            public static readonly int GridDims = Shader.PropertyToID("_GridDims");
            public static readonly int HoleCount = Shader.PropertyToID("_HoleCount");
            public static readonly int Holes = Shader.PropertyToID("_Holes");
            public static readonly int Hp = Shader.PropertyToID("_Hp");
            public static readonly int Positions = Shader.PropertyToID("_Positions");
            public static readonly int StatusCounts = Shader.PropertyToID("_StatusCounts");
            public static readonly int StatusLayer = Shader.PropertyToID("_StatusLayer");
            public static readonly int StatusTime = Shader.PropertyToID("_StatusTime");
            public static readonly int Velocities = Shader.PropertyToID("_Velocities");
        }

        /// <summary>
        /// Private constructor; TryCreate performs the capability and resource checks first. Queues
        /// 3009 and 3011 put the under draw before the over draw, and StatusLayer 0 or 1 lets the
        /// shared shader tell them apart.
        /// </summary>
        WaterStatusPass(ComputeShader cs, Shader pixels)
        {
            this.cs = cs;
            kCrowd = cs.FindKernel("CrowdField");
            kBegin = cs.FindKernel("Begin");
            kCollect = cs.FindKernel("Collect");
            kFinish = cs.FindKernel("Finish");
            under = new Material(pixels) { renderQueue = 3009 };
            under.SetFloat(Ids.StatusLayer, 0f);
            over = new Material(pixels) { renderQueue = 3011 };
            over.SetFloat(Ids.StatusLayer, 1f);
            ballsKeyword = new LocalKeyword(pixels, "WATERTD_BALLS");
            counts = new GraphicsBuffer(GraphicsBuffer.Target.Structured, CountSlots, 4);
            counts.SetData(new uint[CountSlots]);
            flareBins = new GraphicsBuffer(GraphicsBuffer.Target.Structured, FlareBins * 8, 4);
            flareBins.SetData(zeroBins);
            // Ten uints hold two five-uint indexed indirect argument records: record 1 feeds the
            // under draw and record 0 feeds the over draw.
            args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 2 * 5, 4);
            args.SetData(new uint[10]);
            quadIndex = DotQuads.MakeIndexBuffer();
            dummy = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 8);      // 8 bytes: two ints
            dummy.SetData(new uint[2]);
            crowdDummy = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 4);
            crowdDummy.SetData(new uint[1]);
            facingDummy = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 4);
            facingDummy.SetData(new float[1]);
        }

        public void SetBalls(bool on)
        {
            if (on == balls) return;
            balls = on;
            under.SetKeyword(in ballsKeyword, on);
            over.SetKeyword(in ballsKeyword, on);
        }

        /// <summary>
        /// Returns null when compute shaders are unsupported, either resource fails to load, or the
        /// pixel shader is unsupported, so callers must null-check.
        /// </summary>
        public static WaterStatusPass TryCreate()
        {
            if (!SystemInfo.supportsComputeShaders) return null;
            var cs = Resources.Load<ComputeShader>("WaterStatus");
            var pixels = Resources.Load<Shader>("WaterStatusPixels");
            if (cs == null || pixels == null || !pixels.isSupported) return null;
            return new WaterStatusPass(cs, pixels);
        }

        public GraphicsBuffer Dummy => dummy;
        public GraphicsBuffer CrowdDummy => crowdDummy;
        public GraphicsBuffer Facing => facing;
        public GraphicsBuffer FacingDummy => facingDummy;

        /// <summary>
        /// Builds the crowd field from the sim's own CellCounts; it is rebuilt only when the buffer,
        /// the grid dimensions or the sim tick change.
        /// </summary>
        public GraphicsBuffer BuildCrowd(FluidSim sim)
        {
            var cellCounts = sim.CellCountsBuffer;
            Vector2Int dims = sim.GridDims;
            int n = dims.x * dims.y;
            // A missing CellCounts buffer or an empty grid yields null and builds nothing.
            if (cellCounts == null || n <= 0) return null;
            // The buffers grow only. For example, a 64x32 grid allocates 2048 cells, and a later
            // 32x32 grid (1024 cells) keeps that allocation. Clearing builtFrom forces a rebuild,
            // because fresh buffers hold no crowd data.
            if (crowd == null || crowdCells < n)
            {
                crowd?.Release();
                crowdCells = n;
                crowd = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 4);
                facing?.Release();
                facing = new GraphicsBuffer(GraphicsBuffer.Target.Structured, n, 4);
                builtFrom = null;
            }
            // The field is rebuilt only when the source buffer, the dimensions or the sim tick
            // differ from the last build; otherwise the cached crowd is returned.
            if (cellCounts == builtFrom && dims == builtDims && sim.TickIndex == builtTick) return crowd;
            builtFrom = cellCounts;
            builtDims = dims;
            builtTick = sim.TickIndex;
            cs.SetBuffer(kCrowd, Ids.CellCounts, cellCounts);
            cs.SetBuffer(kCrowd, Ids.CrowdOut, crowd);
            cs.SetBuffer(kCrowd, Ids.FacingOut, facing);
            int2[0] = dims.x; int2[1] = dims.y;
            cs.SetInts(Ids.GridDims, int2);
            // One thread per cell; 2048 cells give 8 groups of 256.
            cs.Dispatch(kCrowd, Groups(n), 1, 1);
            return crowd;
        }

        /// <summary>Begin, Collect and Finish, then the two indirect draws.</summary>
        public void CollectAndDraw(FluidSim sim, WaterRenderSettings s, Vector4[] holes, int holeCount,
                                   float time, MaterialPropertyBlock props)
        {
            // Also skips everything until BuildCrowd has produced a crowd buffer.
            if (sim.AliveCount <= 0 || crowd == null) return;
            // Caps the entry count to between 1 and 1,048,576. A changed statusCap reallocates
            // entries with 8-byte stride and discards their old contents.
            int newCap = Mathf.Clamp(s.statusCap, 1, 1 << 20);
            if (entries == null || cap != newCap)
            {
                entries?.Release();
                cap = newCap;
                entries = new GraphicsBuffer(GraphicsBuffer.Target.Structured, cap, 8);
            }
            cs.SetBuffer(kBegin, Ids.Counts, counts);
            // Begin runs as a single group over counts before Collect appends to it.
            cs.Dispatch(kBegin, 1, 1, 1);
            // The bins must be zeroed before Collect is dispatched, because Collect binds them
            // next.
            if (HolesChanged(holes, holeCount)) flareBins.SetData(zeroBins);
            cs.SetBuffer(kCollect, Ids.Velocities, sim.VelocitiesBuffer);
            cs.SetBuffer(kCollect, Ids.FlareBins, flareBins);
            cs.SetFloat(Ids.FrameDt, sim.SimDeltaThisFrame);
            cs.SetBuffer(kCollect, Ids.Positions, sim.PositionsBuffer);
            cs.SetBuffer(kCollect, Ids.Flags, sim.FlagsBuffer);
            cs.SetBuffer(kCollect, Ids.EffectData, sim.EffectDataBuffer);
            cs.SetBuffer(kCollect, Ids.Hp, sim.HpBuffer);
            cs.SetBuffer(kCollect, Ids.Crowd, crowd);
            cs.SetBuffer(kCollect, Ids.Counts, counts);
            cs.SetBuffer(kCollect, Ids.Entries, entries);
            Vector2Int dims = sim.GridDims;
            int2[0] = dims.x; int2[1] = dims.y;
            cs.SetInts(Ids.GridDims, int2);
            cs.SetVector(Ids.CrowdOrigin, sim.GridOrigin);
            cs.SetFloat(Ids.CrowdCell, sim.CellSize);
            cs.SetInt(Ids.AliveCount, sim.AliveCount);
            cs.SetInt(Ids.Cap, cap);
            // The whole array is uploaded; HoleCount tells the kernel how many of its elements
            // apply.
            cs.SetVectorArray(Ids.Holes, holes);
            cs.SetInt(Ids.HoleCount, holeCount);
            cs.SetFloat(Ids.StatusTime, time);
            cs.SetFloat(Ids.ArcRate, s.arcRate);
            cs.SetFloat(Ids.ArcOn, s.arcChance);
            cs.SetFloat(Ids.ArcMinLen, s.arcLength.x);
            cs.SetFloat(Ids.ArcMaxLen, s.arcLength.y);
            cs.SetFloat(Ids.ArcMinCrowd, s.arcMinCrowd);
            // At least one arc try is sent even when the setting is zero or negative.
            cs.SetInt(Ids.ArcTries, Mathf.Max(1, s.arcTries));
            cs.SetFloat(Ids.DotSize, s.dotSize);
            // One thread per alive ball, rounded up to whole groups of 256.
            cs.Dispatch(kCollect, Groups(sim.AliveCount), 1, 1);
            cs.SetBuffer(kFinish, Ids.Counts, counts);
            cs.SetBuffer(kFinish, Ids.Entries, entries);
            cs.SetBuffer(kFinish, Ids.Args, args);
            cs.SetBuffer(kFinish, Ids.FlareBins, flareBins);
            cs.SetInt(Ids.Cap, cap);
            // Finish is dispatched after Collect, so the argument records it fills reflect this
            // frame's appends without a CPU readback.
            cs.Dispatch(kFinish, 1, 1, 1);
            props.SetBuffer(Ids.Entries, entries);
            props.SetBuffer(Ids.StatusCounts, counts);
            // The huge bounds keep culling from dropping the indirect draws, whose real extent the
            // CPU does not know.
            var bounds = new Bounds(Vector3.zero, new Vector3(10000f, 10000f, 100f));
            var underParams = new RenderParams(under) { worldBounds = bounds, matProps = props };
            // Draws one command starting at record 1 for the layer under the water.
            Graphics.RenderPrimitivesIndexedIndirect(in underParams, MeshTopology.Triangles, quadIndex,
                args, 1, 1);
            var overParams = new RenderParams(over) { worldBounds = bounds, matProps = props };
            // Draws one command starting at record 0 for the layer over the water.
            Graphics.RenderPrimitivesIndexedIndirect(in overParams, MeshTopology.Triangles, quadIndex,
                args, 1, 0);
        }

        /// <summary>
        /// GetData blocks until the GPU has finished writing counts. Three slots are read, but only
        /// the first two are returned as x and y.
        /// </summary>
        public Vector2Int ReadCounts()
        {
            var data = new uint[3];
            counts.GetData(data);
            return new Vector2Int((int)data[0], (int)data[1]);
        }

        /// <summary>
        /// Reports a change when the count differs or any of the first eight centres moved more
        /// than 0.001 units. The threshold is 1e-6 squared, so a move of 0.002 (4e-6) counts as a
        /// change. Stored centres are updated while comparing, and holes past the eighth are
        /// ignored.
        /// </summary>
        bool HolesChanged(Vector4[] holes, int count)
        {
            bool changed = count != lastHoleCount;
            for (int i = 0; i < count && i < lastHoles.Length; i++)
            {
                var h = new Vector2(holes[i].x, holes[i].y);
                if ((h - lastHoles[i]).sqrMagnitude > 1e-6f) changed = true;
                lastHoles[i] = h;
            }
            lastHoleCount = count;
            return changed;
        }

        /// <summary>
        /// Every buffer field is nulled after release. Both materials are destroyed, so the pass
        /// cannot be used again after this call.
        /// </summary>
        public void Release()
        {
            crowd?.Release(); crowd = null;
            counts?.Release(); counts = null;
            entries?.Release(); entries = null;
            args?.Release(); args = null;
            quadIndex?.Release(); quadIndex = null;
            dummy?.Release(); dummy = null;
            crowdDummy?.Release(); crowdDummy = null;
            facing?.Release(); facing = null;
            facingDummy?.Release(); facingDummy = null;
            builtFrom = null;
            flareBins?.Release(); flareBins = null;
            if (under != null) Object.Destroy(under);
            if (over != null) Object.Destroy(over);
        }

        /// <summary>
        /// Ceiling division into groups of 256 with a floor of one: 0 gives 1, 256 gives 1, and 257
        /// gives 2.
        /// </summary>
        static int Groups(int n) { return Mathf.Max(1, (n + 255) / 256); }
    }
}
