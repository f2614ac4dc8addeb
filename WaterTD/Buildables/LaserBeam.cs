/*
 * Draws one buildable's laser as screen-aligned square cells of side Cell, gathered each frame
 * into a dynamic mesh, plus a child mesh whose quads are coloured by the LaserOverload shader
 * through a property block. LateUpdate resets the vertex count, and Draw picks a mode: nothing, a
 * live Overload beam, a dead beam breaking up and venting steam, or a travelling bolt. A bolt is
 * cut from the path by Stretch, turned into banded cells by Rasterise and coloured through
 * boltTones. Dying cells and flying sparks, lifts and puffs are appended after that, and Upload
 * sends the quads. QuadIndex and the Row* buffers are static scratch shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Buildables
{
    /// <summary>
    /// Attach builds every instance. Without it, buildable stays null, Draw is skipped and
    /// LateUpdate uploads nothing.
    /// </summary>
    public class LaserBeam : MonoBehaviour
    {
        /// <summary>
        /// Gives each (i, j) cell one slot in a pass. Inside a bounding box of at most MaxGrid
        /// cells it uses a dense grid, where a cell counts as taken only while its stamp equals
        /// mark. Outside that it uses a dictionary keyed by the packed coordinates.
        /// </summary>
        public sealed class RasterIndex
        {
            /// <summary>
            /// 1048576 is 1024 × 1024 cells. Larger boxes, or boxes with no area, fall back to the
            /// dictionary.
            /// </summary>
            public const int MaxGrid = 1048576;

            /// <summary>
            /// Takes inclusive cell bounds and must run before each pass of TakeOrFind, or before
            /// Rasterise's inlined copy of it.
            /// </summary>
            public void Begin(int ix0, int ix1, int iy0, int iy1)
            {
                // The product is taken in long so that a box that is both wide and tall cannot
                // overflow int.
                long area = (long)(ix1 - ix0 + 1) * (iy1 - iy0 + 1);
                grid = area > 0 && area <= MaxGrid;
                if (!grid)
                {
                    // Clearing the dictionary drops the previous pass's keys, so no cell starts
                    // the pass as already taken.
                    dict.Clear();
                    return;
                }
                x0 = ix0; y0 = iy0; w = ix1 - ix0 + 1;
                // The stamps are reset when they are too short, or when mark is about to wrap.
                // Afterwards every stamp is 0 and mark becomes 1, so no stale stamp can equal the
                // new mark.
                if (stamp.Length < area || mark == int.MaxValue)
                {
                    if (stamp.Length < area)
                    {
                        // Capacity rounds up to a power of two, so an area of 300 gets 512
                        // entries. The (int) cast holds because area is at most MaxGrid here.
                        slot = new int[Mathf.NextPowerOfTwo((int)area)];
                        stamp = new int[slot.Length];
                    }
                    else System.Array.Clear(stamp, 0, stamp.Length);
                    mark = 0;
                }
                // Raising mark makes every earlier stamp stale without clearing the array.
                mark++;
            }

            /// <summary>The slot of a stamped cell, taking the next free slot if it has none this
            /// pass (returns -1).</summary>
            public int TakeOrFind(int i, int j, int next)
            {
                if (!grid)
                {
                    // i fills the upper 32 bits. j is cast to uint so that a negative j does not
                    // sign-extend and flip i's bits: i = 1, j = -1 gives 0x1FFFFFFFF rather than a
                    // key with i inverted.
                    long key = ((long)i << 32) ^ (uint)j;
                    if (dict.TryGetValue(key, out int existing)) return existing;
                    dict[key] = next;
                    return -1;
                }
                // This is a row-major offset from the grid origin. It holds only for i and j
                // inside the bounds passed to Begin.
                int n = (j - y0) * w + (i - x0);
                if (stamp[n] == mark) return slot[n];
                stamp[n] = mark; slot[n] = next;
                return -1;
            }

            /// <summary>
            /// These fields are internal so that Rasterise can copy them into locals and run the
            /// grid lookup inline.
            /// </summary>
            internal int[] slot = Array.Empty<int>();
            internal int[] stamp = Array.Empty<int>();
            private readonly Dictionary<long, int> dict = new Dictionary<long, int>();
            internal int mark;
            internal int x0, y0, w;
            internal bool grid;
        }

        /// <summary>Colours converted once into the shown colour space.</summary>
        public sealed class ShownColours
        {
            /// <summary>
            /// Looks the colour up among at most 16 cached entries by linear search. Once 16 are
            /// stored, new colours are converted on every call without being cached.
            /// </summary>
            public Color Of(Color32 c, bool linearSpace)
            {
                // A change of colour space invalidates every cached value, so the cache is emptied
                // by resetting count.
                if (linearSpace != linear) { count = 0; linear = linearSpace; }
                for (int n = 0; n < count; n++)
                {
                    Color32 k = keys[n];
                    if (k.r == c.r && k.g == c.g && k.b == c.b && k.a == c.a) return values[n];
                }
                // In linear space the 0–255 channels are converted to Color and then through the
                // gamma-to-linear curve. In gamma space the plain implicit conversion is used.
                Color v = linearSpace ? ((Color)c).linear : c;
                if (count < keys.Length) { keys[count] = c; values[count] = v; count++; }
                return v;
            }

            private readonly Color32[] keys = new Color32[16];
            private readonly Color[] values = new Color[16];
            private int count;
            private bool linear;
        }

        /// <summary>One rasterised line of light: the cells.</summary>
        public sealed class BeamCells
        {
            /// <summary>
            /// Count is how many entries are live. Entries of items past Count hold earlier data
            /// and are overwritten, never cleared.
            /// </summary>
            public int Count;
            /// <summary>
            /// The indexer returns a ref so callers can edit a cell in place. It checks only the
            /// array bounds, not Count.
            /// </summary>
            public ref BeamCell this[int i] => ref items[i];
            public void Clear() => Count = 0;

            /// <summary>Room for one more, and the cell handed back for the caller to write in place.</summary>
            public ref BeamCell Add()
            {
                // Capacity doubles when the array is full, starting from 256.
                if (Count == items.Length) Array.Resize(ref items, items.Length * 2);
                return ref items[Count++];
            }

            /// <summary>
            /// Appends a copy of from's live cells. When space runs out, capacity grows to the next
            /// power of two of the combined count.
            /// </summary>
            public void AddRange(BeamCells from)
            {
                int need = Count + from.Count;
                if (need > items.Length) Array.Resize(ref items, Mathf.NextPowerOfTwo(need));
                Array.Copy(from.items, 0, items, Count, from.Count);
                Count = need;
            }

            /// <summary>
            /// This field is public because Rasterise writes cells straight into it and may replace
            /// it through Array.Resize.
            /// </summary>
            public BeamCell[] items = new BeamCell[256];
        }

        /// <summary>One cell of a light line: its colour band and the edge's outward direction.</summary>
        public struct BeamCell
        {
            /// <summary>
            /// pos is the cell centre in world units, always at an odd multiple of Cell / 2 on each
            /// axis.
            /// </summary>
            public Vector2 pos;
            /// <summary>
            /// outward is the unit direction from the segment's nearest point out to the cell, set
            /// only for rim cells (band 2). It is zero for the others.
            /// </summary>
            public Vector2 outward;
            /// <summary>
            /// band is 0 for core, 1 for mid and 2 for rim, judged by distance from the segment.
            /// </summary>
            public int band;
            /// <summary>
            /// hash comes from the cell's integer coordinates, so the same cell gets the same hash
            /// in every pass. It seeds each dying cell's own lifetime.
            /// </summary>
            public int hash;
            /// <summary>
            /// along runs, clamped, from 0 at the stretch's end nearest the bolt head to 1 at its
            /// other end. It is offset by sunk when the head has run past the path.
            /// </summary>
            public float along;
        }

        /// <summary>
        /// One plotted flight — a puff or a spark — drawn along a ramp over its life.
        /// </summary>
        private struct Px
        {
            /// <summary>
            /// A flight runs from `from` to `to`, starting at the time `start` and lasting `life`
            /// seconds. ramp supplies its tones over that life.
            /// </summary>
            public Vector2 from;
            public Vector2 to;
            public float start;
            public float life;
            public Color32[] ramp;
        }

        /// <summary>The five-band ramp, hot at the core.</summary>
        public static readonly Color32 L0 = new Color32(255, 240, 228, 255);
        public static readonly Color32 L1 = new Color32(255, 154, 128, 255);
        public static readonly Color32 L2 = new Color32(255, 64, 51, 255);
        public static readonly Color32 L3 = new Color32(184, 30, 34, 255);
        public static readonly Color32 L4 = new Color32(106, 16, 24, 255);

        /// <summary>
        /// Sparks fly from hits and the tip. Lift flies off rim cells or the beam's edge.
        /// </summary>
        private static readonly Color32[] Sparks = { L0, L2, L3 };
        private static readonly Color32[] Lift = { L2, L3 };
        /// <summary>
        /// The vent puffs' cold ramp.
        /// </summary>
        private static readonly Color32[] Steam =
        {
            new Color32(232, 228, 224, 255), new Color32(168, 164, 166, 255), new Color32(106, 104, 112, 255),
        };

        /// <summary>
        /// Holds six indices per quad (0-1-2 and 0-2-3 of each four corners). Both meshes of every
        /// instance share it, and it only grows.
        /// </summary>
        private static readonly List<int> QuadIndex = new List<int>();
        /// <summary>
        /// Per-row scratch for Rasterise, shared by all instances. It grows to a power of two and
        /// never shrinks.
        /// </summary>
        private static double[] RowCy = new double[0];
        private static double[] RowTy = new double[0];
        private static double[] RowRy = new double[0];
        private static double[] RowRyy = new double[0];

        /// <summary>
        /// World units per cell.
        /// </summary>
        public const float Cell = 0.1f;

        /// <summary>
        /// This share of the along range at each end gets steps in Step. BehindMouth also adds it
        /// to the squared mouth radius.
        /// </summary>
        public const float StepShare = 0.25f;

        /// <summary>
        /// The number of discrete colour steps at each end of a bolt.
        /// </summary>
        public const int Steps = 3;

        /// <summary>
        /// A dying bolt's cells survive at most this long.
        /// </summary>
        public const float BreakupSeconds = 0.1f;

        /// <summary>
        /// Rates are per second, and the matching debt fields turn them into whole particles per
        /// frame. BoltBurst is the number of sparks thrown at once when the head crosses a hit.
        /// </summary>
        public const float SparksPerSecond = 80f;
        public const float LiftsPerSecond = 36f;
        public const int BoltBurst = 6;

        /// <summary>
        /// The Overload beam's shader clock.
        /// </summary>
        public const float AnimHz = 24f;

        /// <summary>
        /// The looped detail's flow speed, world units a second.
        /// </summary>
        public const float FlowSpeed = 5f;

        public const float ImpactReach = 0.4f;

        public const float TipSparksPerSecond = 30f;

        public const float VentPuffsPerSecond = 70f;

        /// <summary>
        /// Padding added to the beam's half-width on every side of each shader quad, both along the
        /// segment and across it.
        /// </summary>
        public const float QuadPad = 0.35f;

        /// <summary>
        /// The shader quads sit at this z. The cell quads sit at -0.56 in Put.
        /// </summary>
        private const float BeamZ = -0.555f;
        /// <summary>
        /// Matches the size of paramSegs. Segments past this count are measured but not drawn.
        /// </summary>
        private const int MaxBeamSegs = 8;

        /// <summary>
        /// Counts calls to Attach. Each tower's number seeds its beam phase and streaks.
        /// </summary>
        private static int serial;

        private Buildable buildable;
        private Mesh mesh;
        private Material material;
        /// <summary>
        /// drawnPath is the path whose corners become hits and whose first segment sets the mouth
        /// for clipping.
        /// </summary>
        private List<Vector4> drawnPath;
        /// <summary>
        /// cachedBeam stays true while beamMesh still matches cachedSegs, cachedWidth and beamRoot.
        /// </summary>
        private bool cachedBeam;
        /// <summary>
        /// deaths goes up each time a bolt or beam ends, so each breakup gets a different hash
        /// pattern.
        /// </summary>
        private int deaths;
        /// <summary>
        /// hadBolt tells DrawBolt that the previous frame had cells, which turn into dying cells
        /// when the bolt ends.
        /// </summary>
        private bool hadBolt;
        /// <summary>
        /// meshEmpty lets LateUpdate skip uploading when nothing was drawn this frame or last
        /// frame.
        /// </summary>
        private bool meshEmpty = true;
        private readonly BeamCells cells = new BeamCells();
        /// <summary>
        /// edge holds indices into cells of the rim cells that lifts fly from.
        /// </summary>
        private readonly List<int> edge = new List<int>();
        private readonly List<Vector4> cachedSegs = new List<Vector4>();
        private readonly List<Vector4> stretch = new List<Vector4>();
        /// <summary>
        /// A starting width of -1 guarantees that the first comparison in Draw fails.
        /// </summary>
        private float cachedWidth = -1f;
        private readonly List<(Vector2 at, Vector2 normal, float dist)> hits = new List<(Vector2, Vector2, float)>();
        private readonly List<(Vector2 at, Vector2 normal, float dist)> lastHit = new List<(Vector2, Vector2, float)>(1);
        private readonly List<Px> flying = new List<Px>();
        private readonly BeamCells dying = new BeamCells();
        private readonly BeamCells fanCells = new BeamCells();
        private readonly List<int> fanEdge = new List<int>();
        private readonly List<Vector4> oneFanBolt = new List<Vector4>(8);
        /// <summary>
        /// diedAt is the Time.time of the latest death, shared by the dying cells and the shader
        /// breakup.
        /// </summary>
        private float diedAt = -1f;

        /// <summary>
        /// Both debts carry fractional particles across frames. At 80 per second and 0.016 s per
        /// frame, 1.28 builds up, one spark is thrown and 0.28 is carried.
        /// </summary>
        private float sparkDebt;
        private float liftDebt;

        /// <summary>
        /// Live quads this frame, four corners apiece.
        /// </summary>
        private Vector3[] verts = new Vector3[1024];
        /// <summary>
        /// colours is kept in step with verts. vertCount counts their live entries, always a
        /// multiple of four.
        /// </summary>
        private Color[] colours = new Color[1024];
        private int vertCount;
        private bool linear;

        private Mesh beamMesh;
        private Material beamMaterial;
        private MaterialPropertyBlock beamProps;
        private MeshRenderer beamRenderer;
        private Vector3[] streaks;
        private int beamCount;
        /// <summary>
        /// beamDrawn covers only the first beamCount segments. beamPath covers the whole cached
        /// path.
        /// </summary>
        private float beamHalf;
        private float beamDrawn;
        /// <summary>
        /// beamShown is set during the frame by DrawBeam or DrawBreakup. LateUpdate compares it
        /// with last frame's value to clear beamMesh.
        /// </summary>
        private bool beamShown;
        private bool warnedSegs;
        private Vector3 beamRoot;
        private float beamPhase;
        private float beamPath;
        private float tipDebt;
        /// <summary>
        /// lastLook keeps the last live beam's parameters so the breakup can replay them.
        /// </summary>
        private OverloadParams lastLook;
        private bool venting;
        private float ventDebt;
        /// <summary>
        /// quadRoot is this frame's transform position. Cell corners are stored relative to it.
        /// </summary>
        private Vector3 quadRoot;

        private readonly List<Vector3> quadVerts = new List<Vector3>();
        /// <summary>
        /// Reused without clearing, so entries past beamCount keep values from an earlier, longer
        /// path.
        /// </summary>
        private readonly Vector4[] paramSegs = new Vector4[MaxBeamSegs];
        private readonly RasterIndex index = new RasterIndex();
        /// <summary>
        /// Holds one shown colour per step from -Steps to Steps and per band: 7 × 3 = 21 entries,
        /// indexed (step + Steps) * 3 + band.
        /// </summary>
        private readonly Color[] boltTones = new Color[(2 * Steps + 1) * 3];
        private readonly ShownColours shownColours = new ShownColours();

        /// <summary>
        /// Read once per LateUpdate into the linear field.
        /// </summary>
        private static bool Linear => QualitySettings.activeColorSpace == ColorSpace.Linear;

        /// <summary>
        /// Puts a LaserBeam object under the buildable. It owns a cell mesh with a Sprites/Default
        /// material, and a child object with the Overload beam mesh. If the shader is not found,
        /// beamMaterial stays null and both DrawBeam and DrawBreakup return early.
        /// </summary>
        public static void Attach(Buildable b)
        {
            var go = new GameObject("LaserBeam");
            go.transform.SetParent(b.transform, false);
            var lb = go.AddComponent<LaserBeam>();
            lb.buildable = b;
            lb.mesh = new Mesh { name = "LaserBeam" };
            lb.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = lb.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            lb.material = new Material(Shader.Find("Sprites/Default"));
            mr.sharedMaterial = lb.material;
            mr.sortingOrder = 11;

            // The Overload beam: a child with its own mesh and shader material.
            var go2 = new GameObject("LaserBeam.Beam");
            go2.transform.SetParent(go.transform, false);
            lb.beamMesh = new Mesh { name = "LaserBeam.Beam" };
            lb.beamMesh.MarkDynamic();
            go2.AddComponent<MeshFilter>().sharedMesh = lb.beamMesh;
            var mr2 = go2.AddComponent<MeshRenderer>();
            var shader = Shader.Find("WaterTD/LaserOverload");
            if (shader != null)
            {
                lb.beamMaterial = new Material(shader);
                mr2.sharedMaterial = lb.beamMaterial;
            }
            else Debug.LogError("LaserBeam: the WaterTD/LaserOverload shader is missing; Overload beams will not draw.");
            mr2.sortingOrder = 11;
            lb.beamRenderer = mr2;
            lb.beamProps = new MaterialPropertyBlock();
            int tower = serial++;
            // Towers 0, 1 and 2 get phases 0, 0.618 and about 0.236.
            lb.beamPhase = Mathf.Repeat(tower * 0.618034f, 1f);   // golden, per the tower's creation order
            lb.streaks = OverloadLook.Streaks(tower);
        }

        /// <summary>
        /// The shader clock's integer tick.
        /// </summary>
        public static int AnimTick(float time, float phase = 0f) => Mathf.FloorToInt(time * AnimHz + phase);

        /// <summary>
        /// over is clamped to 1–2, so the speed runs from 5 at over ≤ 1, through 6.25 at 1.5, to
        /// 7.5 at over ≥ 2.
        /// </summary>
        public static float FlowSpeedAt(float over) => FlowSpeed * (0.5f + 0.5f * Mathf.Clamp(over, 1f, 2f));

        /// <summary>
        /// True for cells behind the mouth along dir and within a radius of sqrt(4·half² +
        /// StepShare). With half 0.2 that is sqrt(0.41), about 0.64. Rasterise makes the same test
        /// inline.
        /// </summary>
        public static bool BehindMouth(Vector2 cell, Vector2 mouth, Vector2 dir, float half)
        {
            Vector2 away = cell - mouth;
            return Vector2.Dot(away, dir) < 0f && away.sqrMagnitude < 4f * half * half + StepShare;
        }

        /// <summary>
        /// The step a cell sits in by its place along the bolt: negative near the tail, positive
        /// near the head, 0 between.
        /// </summary>
        public static int Step(float k)
        {
            // Low k gives negative steps whose size grows from 1 at k = 0 to 3 just under
            // StepShare. For example, k = 0.1 gives ceil(0.4 × 3) = 2, so -2.
            if (k < StepShare) return -Mathf.Max(1, Mathf.CeilToInt(Mathf.Clamp01(k / StepShare) * Steps));
            // The high end mirrors this: k = 0.9 gives ceil(0.4 × 3) = 2, and k = 1 gives max(1,
            // 0) = 1.
            if (k > 1f - StepShare) return Mathf.Max(1, Mathf.CeilToInt(Mathf.Clamp01((1f - k) / StepShare) * Steps));
            return 0;
        }

        /// <summary>
        /// A band's colour at a step.
        /// </summary>
        public static Color32 BandColour(int step, int band)
        {
            // Steps -3 and 3 have no case of their own, so they share the default colours with
            // step 0.
            switch (step)
            {
                case -1: return band >= 2 ? L1 : L0;
                case -2: return band == 1 ? L1 : band == 0 ? L0 : L2;
                case 2: return band == 1 ? L3 : band == 0 ? L1 : L4;
                case 1: return band == 0 ? L3 : L4;
                default: return band == 1 ? L2 : band == 0 ? L0 : L3;
            }
        }

        /// <summary>
        /// The band a cell takes at a distance from the beam's axis.
        /// </summary>
        public static int Band(float d, float half) =>
            d <= half / 3f ? 0 : d > half - Cell ? 2 : 1;

        /// <summary>
        /// A dying cell's colour a moment after the bolt ends — null once its own life has passed.
        /// </summary>
        public static Color32? BreakupColour(float since, float die, int band) =>
            since >= die ? (Color32?)null : (since < die * 0.5f ? (Color32?)(band == 0 ? L3 : L4) : (Color32?)L4);

        /// <summary>
        /// Clears verts, then adds one quad per segment, up to count. Each quad covers the segment
        /// stretched by r = half + QuadPad at both ends and on both sides. Half 0.15 and a segment
        /// of length 2 give a 3 × 1 quad. A zero-length segment falls back to the x axis and still
        /// gets a 2r square.
        /// </summary>
        public static void BuildBeamQuads(List<Vector4> segs, int count, float half, List<Vector3> verts, Vector3 root)
        {
            verts.Clear();
            float r = half + QuadPad;
            for (int i = 0, n = Mathf.Min(count, segs.Count); i < n; i++)
            {
                Vector4 s = segs[i];
                Vector2 a = new Vector2(s.x, s.y), b = new Vector2(s.z, s.w);
                Vector2 d = b - a;
                float len = d.magnitude;
                Vector2 u = len > 1e-6f ? d / len : new Vector2(1f, 0f);
                Vector2 ext = u * r;
                Vector2 perp = new Vector2(-u.y, u.x) * r;
                Corner(verts, a - ext - perp, root);
                Corner(verts, a - ext + perp, root);
                Corner(verts, b + ext + perp, root);
                Corner(verts, b + ext - perp, root);
            }
        }

        /// <summary>
        /// Corners are stored relative to root because the mesh lives under a transform at that
        /// position, with world rotation and scale undone by Draw.
        /// </summary>
        private static void Corner(List<Vector3> verts, Vector2 at, Vector3 root)
        {
            verts.Add(new Vector3(at.x - root.x, at.y - root.y, BeamZ));
        }

        /// <summary>
        /// vertCount must be reset before Draw appends cells.
        /// </summary>
        private void LateUpdate()
        {
            vertCount = 0;
            linear = Linear;
            bool wasShown = beamShown;
            beamShown = false;
            if (buildable != null) Draw();
            // Once the previous frame had quads, a frame with none still uploads, so that the mesh
            // is cleared once.
            if (vertCount > 0 || !meshEmpty) Upload(mesh, verts, colours, vertCount);
            meshEmpty = vertCount == 0;
            // The beam drew last frame but not this one. The beam mesh is cleared and the cache
            // dropped, so the next live frame rebuilds it.
            if (wasShown && !beamShown)
            {
                beamMesh.Clear();
                cachedBeam = false;
                venting = false;
            }
        }

        /// <summary>
        /// The path through this method: pick the mode and fill cells, flights and the beam look,
        /// then append dying cells and flights as quads.
        /// </summary>
        private void Draw()
        {
            // The beam keeps world orientation and scale whatever its parent does.
            transform.rotation = Quaternion.identity;
            var p = transform.parent;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            // Dividing by the parent's lossy scale, clamped at 1e-4 per axis, gives the cells a
            // world scale of 1 on x and y.
            transform.localScale = new Vector3(1f / Mathf.Max(1e-4f, ps.x), 1f / Mathf.Max(1e-4f, ps.y), 1f);
            quadRoot = transform.position;
            bool draws = BuildableSystem.FiringEnabled || TurretSpriteState.ForceFiring;
            List<Vector4> onBeam = buildable.BeamSegments;
            // Drawing goes on only when BeamSegments is non-empty and LaserPath then returns a
            // non-empty path. Otherwise segs is null or empty and the early return below runs.
            List<Vector4> segs = onBeam != null && onBeam.Count > 0 ? buildable.LaserPath() : onBeam;
            if (!draws || segs == null || segs.Count == 0)
            {
                // With nothing to draw, flights and dying cells vanish at once and the debts
                // restart. The later Upload with no quads empties the mesh.
                flying.Clear();
                dying.Clear();
                hadBolt = false;
                tipDebt = 0f;
                venting = false;
                return;
            }

            var bolt = buildable.BoltPath;
            // The bolt path is used only for a bolt in flight (BoltHead ≥ 0) that has segments.
            // Otherwise hits come from segs.
            drawnPath = !buildable.LaserBeamMode && buildable.BoltHead >= 0f && bolt.Count > 0 ? bolt : segs;
            FindHits(drawnPath);

            if (buildable.LaserBeamMode && !buildable.LaserBeamLive)
            {
                // The first frame after a live beam records a death and starts the shader breakup
                // and steam. Later frames find cachedBeam false and only keep drawing.
                if (cachedBeam) { diedAt = Time.time; deaths++; venting = true; }
                cachedBeam = false;
                cells.Clear(); edge.Clear();
                if (venting) DrawBreakup();
                // A null bank zeroes the spark debt. Lifts still use up their debt, but with edge
                // empty none are added.
                Throw(null, 0f);
                Vent(segs);
                hadBolt = false;
                tipDebt = 0f;
            }
            else if (buildable.LaserBeamMode)
            {
                venting = false;
                cells.Clear(); edge.Clear();
                // Without the Overload spec, swell stays at 1, so width is the plain stat.
                float swell = buildable.Has(SpecKind.LaserOverload)
                    ? Buildable.OverloadSwell(buildable.OverloadSeconds, BuildableSystem.Ranks.overloadRamp) : 1f;
                float width = buildable.Stats.width * swell;
                Vector3 root = transform.position;
                // The beam mesh is rebuilt only when the path, the root or the width (by at least
                // 0.001) has changed since the cache was made.
                if (!cachedBeam || Mathf.Abs(width - cachedWidth) >= 0.001f || !Same(segs) || root != beamRoot) { cachedBeam = true; cachedWidth = width; cachedSegs.Clear(); cachedSegs.AddRange(segs); BuildBeam(width * 0.5f, root); }
                DrawBeam(swell);
                // A live beam sparks at every hit and sheds lifts from its edge rather than from
                // cells.
                Throw(hits, SparksPerSecond, true);
                ThrowTip(segs);
                hadBolt = false;
            }
            else
            {
                DrawBolt(drawnPath);
                tipDebt = 0f;
            }

            float now = Time.time;
            // Each dying cell fades on its own clock, die = BreakupSeconds × Hash01. If Hash01
            // gives 0.6, die is 0.06: a core cell is L3 before 0.03 s, L4 until 0.06 s, then gone.
            // All dying cells are cleared once BreakupSeconds has passed.
            if (dying.Count > 0)
            {
                float since = now - diedAt;
                if (since >= BreakupSeconds) dying.Clear();
                for (int i = 0; i < dying.Count; i++)
                {
                    float die = BreakupSeconds * Hash01(dying[i].hash, deaths);
                    Color32? c = BreakupColour(since, die, dying[i].band);
                    if (c.HasValue) Quad(dying[i].pos, c.Value);
                }
            }
            // Iterating backwards lets RemoveAt drop finished flights without skipping the next
            // one.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                Px px = flying[i];
                float t = (now - px.start) / px.life;
                if (t >= 1f)
                {
                    flying.RemoveAt(i);
                    continue;
                }
                t = Mathf.Max(0f, t);
                // Ease-out cubic: halfway through its life a flight has covered 1 − 0.125 = 0.875
                // of its way.
                float eased = 1f - (1f - t) * (1f - t) * (1f - t);
                Quad(Vector2.Lerp(px.from, px.to, eased), px.ramp[MuzzleFlash.ToneAt(t, px.ramp.Length)]);
            }
        }

        /// <summary>
        /// count must be a multiple of four. With count 8 and six indices already stored, the loop
        /// adds quad 1 as 4, 5, 6, 4, 6, 7.
        /// </summary>
        private static void Upload(Mesh m, Vector3[] v, Color[] c, int count)
        {
            // Quad indices only ever extend; the same prefix serves every mesh.
            for (int q = QuadIndex.Count / 6, rQ = count / 4; q < rQ; q++)
            {
                int i = q * 4; QuadIndex.Add(i); QuadIndex.Add(i + 1); QuadIndex.Add(i + 2); QuadIndex.Add(i); QuadIndex.Add(i + 2); QuadIndex.Add(i + 3);
            }
            PixelMesh.UploadQuads(m, v, c, count, QuadIndex);
        }

        /// <summary>
        /// Also records beamHalf, beamRoot and both path lengths, which Throw, ThrowTip and
        /// EdgeLift read later.
        /// </summary>
        private void BuildBeam(float half, Vector3 root)
        {
            int count = Mathf.Min(cachedSegs.Count, MaxBeamSegs);
            // The warning is logged only once per instance, however often longer paths come.
            if (cachedSegs.Count > MaxBeamSegs && !warnedSegs)
            {
                warnedSegs = true;
                Debug.LogWarning(string.Format("LaserBeam: an Overload path of {0} segments; the beam draws the first {1}.", cachedSegs.Count, MaxBeamSegs));
            }
            beamCount = count;
            beamHalf = half;
            beamRoot = root;
            beamPath = 0f;
            beamDrawn = 0f;
            for (int i = 0; i < cachedSegs.Count; i++)
            {
                Vector4 s = cachedSegs[i];
                float len = Vector2.Distance(new Vector2(s.x, s.y), new Vector2(s.z, s.w));
                beamPath += len;
                if (i < count)
                {
                    beamDrawn += len;
                    paramSegs[i] = s;
                }
            }
            BuildBeamQuads(cachedSegs, count, half, quadVerts, root);
            // Extends the shared index list for the beam quads in the same way Upload does.
            for (int q = QuadIndex.Count / 6, rQ = quadVerts.Count / 4; q < rQ; q++)
            {
                int i = q * 4; QuadIndex.Add(i); QuadIndex.Add(i + 1); QuadIndex.Add(i + 2); QuadIndex.Add(i); QuadIndex.Add(i + 2); QuadIndex.Add(i + 3);
            }
            // Null colours: the shader colours these quads from the property block.
            PixelMesh.UploadQuads(beamMesh, quadVerts, (List<Color>)null, QuadIndex);
        }

        /// <summary>
        /// Returning before beamShown is set makes LateUpdate clear the beam mesh when no material
        /// or no segments exist.
        /// </summary>
        private void DrawBeam(float over)
        {
            if (beamMaterial == null || beamCount == 0) return;
            beamShown = true;
            // The tower's phase offsets the tick so that beams built at the same time do not
            // flicker in step.
            int tick = AnimTick(Time.time, beamPhase);
            lastLook = new OverloadParams
            {
                segs = paramSegs,
                segCount = beamCount,
                half = beamHalf,
                flow = FlowSpeedAt(over),
                tick = tick,
                phase = beamPhase,
                warn = WarnFlash(buildable.OverloadWarning, tick),
                streaks = streaks,
                deaths = deaths,
            };
            OverloadBeamProps.Fill(beamProps, in lastLook);
            beamRenderer.SetPropertyBlock(beamProps);
        }

        /// <summary>
        /// Replays the last live look with the breakup flag and the time since the death. Venting
        /// stops once BreakupSeconds has passed or the beam cannot draw.
        /// </summary>
        private void DrawBreakup()
        {
            float since = Time.time - diedAt;
            if (beamMaterial == null || beamCount == 0 || since >= BreakupSeconds)
            {
                venting = false;
                return;
            }
            beamShown = true;
            OverloadParams look = lastLook;
            look.breakup = true;
            look.since = since;
            look.deaths = deaths;
            OverloadBeamProps.Fill(beamProps, in look);
            beamRenderer.SetPropertyBlock(beamProps);
        }

        /// <summary>
        /// The warning flashes on for two ticks and off for two ticks: ticks 0 and 1 are on, 2 and
        /// 3 off. At 24 Hz that switches about every 83 ms.
        /// </summary>
        public static bool WarnFlash(float warning, int tick) => warning > 0f && ((tick >> 1) & 1) == 0;

        /// <summary>
        /// Puffs leave the path's first point within 0.9 radians of the first segment's direction.
        /// They travel 0.6–1.8 units and live 0.45–0.9 s. The debt keeps the rate steady whatever
        /// the frame time.
        /// </summary>
        private void Vent(List<Vector4> segs)
        {
            var at = new Vector2(segs[0].x, segs[0].y);
            var dir = new Vector2(segs[0].z - segs[0].x, segs[0].w - segs[0].y);
            dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector2.right;
            ventDebt += Time.deltaTime * VentPuffsPerSecond;
            float now = Time.time;
            while (ventDebt >= 1f)
            {
                ventDebt -= 1f;
                float angle = Mathf.Atan2(dir.y, dir.x) + UnityEngine.Random.Range(-0.9f, 0.9f);
                float dist = UnityEngine.Random.Range(0.6f, 1.8f);
                flying.Add(new Px
                {
                    from = at,
                    to = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist,
                    start = now,
                    life = UnityEngine.Random.Range(0.45f, 0.9f),
                    ramp = Steam,
                });
            }
        }

        private void ThrowTip(List<Vector4> segs)
        {
            Vector4 last = segs[segs.Count - 1];
            var a = new Vector2(last.x, last.y);
            var b = new Vector2(last.z, last.w);
            // No tip sparks fly when the last hit lies at the path's end (the beam stops on
            // something) or when the last segment has no length.
            if ((hits.Count > 0 && hits[hits.Count - 1].dist >= beamPath - 1e-3f) || (b - a).sqrMagnitude < 1e-8f)
            {
                tipDebt = 0f;
                return;
            }
            var dir = (b - a).normalized;
            tipDebt += Time.deltaTime * TipSparksPerSecond;
            float now = Time.time;
            while (tipDebt >= 1f)
            {
                tipDebt -= 1f;
                Spark(b, dir, now);
            }
        }

        /// <summary>
        /// Clearing cachedBeam forces a rebuild if the tower switches back to beam mode.
        /// </summary>
        private void DrawBolt(List<Vector4> segs)
        {
            cachedBeam = false;
            float extent = buildable.BoltHead;
            if (extent < 0f)
            {
                // The bolt has just ended. Its cells are copied into dying so they break up from
                // this moment.
                if (hadBolt && cells.Count > 0)
                {
                    dying.Clear();
                    dying.AddRange(cells);
                    diedAt = Time.time;
                    deaths++;
                }
                hadBolt = false;
                cells.Clear();
                edge.Clear();
                Throw(null, 0f);
                return;
            }
            hadBolt = true;

            float total = 0f;
            foreach (var s in segs) total += Vector2.Distance(new Vector2(s.x, s.y), new Vector2(s.z, s.w));

            float length = buildable.BoltLength;
            // The window runs from length behind the head to the head, clamped to the path. With
            // total 6 and length 2, a head at 3 gives 1..3, and a head at 7 gives 5..6 with sunk
            // 1.
            Stretch(segs, Mathf.Max(0f, extent - length), Mathf.Min(extent, total));
            if (stretch.Count > 0)
                Rasterise(stretch, buildable.Stats.width, Mathf.Max(0f, extent - total), length);
            else { cells.Clear(); edge.Clear(); }
            // AddFan appends the fan's cells after the main cells, so the edge indices it adds are
            // offset.
            AddFan(extent, total);
            // Capture the tone table once, in the shown space.
            for (int s = -Steps; s <= Steps; s++)
                for (int b = 0; b < 3; b++)
                    boltTones[(s + Steps) * 3 + b] = shownColours.Of(BandColour(s, b), linear);
            // Grows the arrays once for every cell, so no Put inside the loop needs to resize.
            Grow(cells.Count * 4);
            var its = cells.items;
            for (int c = 0; c < cells.Count; c++)
                Put(its[c].pos, boltTones[(Step(its[c].along) + Steps) * 3 + its[c].band]);

            float from = buildable.BoltPrevHead, now = Time.time;
            // Bursts fire only at hits the head crossed since last frame, those with dist in
            // (BoltPrevHead, extent], so each corner bursts once per pass.
            foreach (var h in hits)
                if (h.dist > from && h.dist <= extent)
                    for (int k = 0; k < BoltBurst; k++)
                        Spark(h.at, h.normal, now);

            // A steady stream follows only while the head is past the path's end, the tail has not
            // yet passed it, and the last hit sits at that end.
            if (extent >= total && extent - length < total && hits.Count > 0 && hits[hits.Count - 1].dist >= total - 1e-3f)
            {
                lastHit.Clear();
                lastHit.Add(hits[hits.Count - 1]);
                Throw(lastHit, SparksPerSecond);
            }
            else Throw(null, 0f);
        }

        // ---- geometry and colour ------------------------------------------------

        /// <summary>
        /// Every hit along the path, with its normal and its place along the path.
        /// </summary>
        private void FindHits(List<Vector4> segs)
        {
            // dist adds every segment's length, including ones too short to give a direction, so
            // hits keep their true distance along the path.
            hits.Clear();
            float dist = 0f;
            var fanBolt = buildable.BoltFan;
            for (int i = 0; i < segs.Count; i++)
            {
                var a = new Vector2(segs[i].x, segs[i].y);
                var b = new Vector2(segs[i].z, segs[i].w);
                float len = Vector2.Distance(a, b);
                dist += len;
                if (len < 1e-4f) continue;
                var dir = (b - a) / len;
                if (i + 1 < segs.Count)
                {
                    var next = new Vector2(segs[i + 1].z - segs[i + 1].x, segs[i + 1].w - segs[i + 1].y).normalized;
                    // A corner's normal is the next direction minus this one. Going right and then
                    // up, (0,1) − (1,0) normalises to (-0.707, 0.707). Straight joins fall under
                    // the 1e-4 threshold and make no hit.
                    var normal = next - dir;
                    if (normal.sqrMagnitude > 1e-4f) hits.Add((b, normal.normalized, dist));
                }
                else if (fanBolt.Count > 0 || dist < buildable.LaserFlightReach - 0.2f)
                    hits.Add((b, FanNormal(fanBolt, -dir), dist));
            }
        }

        /// <summary>
        /// The summed direction of the fan's legs, or the fallback where they cancel out.
        /// </summary>
        public static Vector2 FanNormal(List<Vector4> fan, Vector2 fallback)
        {
            // Only the first segment of each chain counts, because ChainEnd jumps straight to the
            // next chain. Two opposite legs cancel, and the fallback is returned.
            var sum = Vector2.zero;
            for (int i = 0; i < fan.Count; i = Buildable.ChainEnd(fan, i))
                sum += new Vector2(fan[i].z - fan[i].x, fan[i].w - fan[i].y).normalized;
            return sum.sqrMagnitude > 1e-4f ? sum.normalized : fallback;
        }

        /// <summary>
        /// The fan legs past the main path's end: their corner sparks and their cells.
        /// </summary>
        private void AddFan(float head, float main)
        {
            var fan = buildable.BoltFan;
            float over = head - main;
            // Nothing is added until the head has passed the main path's end.
            if (fan.Count == 0 || over <= 0f) return;
            float period = Buildable.PrismFanLengthOf(buildable.BoltLength),
                reach = Buildable.PrismFanReachOf(buildable.Stats.reach),
                prev = buildable.BoltPrevHead - main;
            float now = Time.time;
            for (int from = 0; from < fan.Count; from = Buildable.ChainEnd(fan, from))
            {
                oneFanBolt.Clear();
                float pos = 0f;
                int end = Buildable.ChainEnd(fan, from);
                for (int i = from; i < end; i++)
                {
                    var a = new Vector2(fan[i].x, fan[i].y);
                    var b = new Vector2(fan[i].z, fan[i].w);
                    float size = Vector2.Distance(a, b);
                    oneFanBolt.Add(fan[i]);
                    pos += size;
                    // A corner bursts only when its distance along the fan lies in (prev, over],
                    // that is when the head crossed it this frame.
                    if (size < 1e-4f || pos <= prev || pos > over) continue;
                    var dir = (b - a) / size;
                    bool outermost = i == end - 1;
                    // The last segment of a chain that ends near the fan's reach, within 0.2,
                    // makes no burst.
                    if (outermost && pos >= reach - 0.2f) continue;
                    var normal = outermost ? -dir : new Vector2(fan[i + 1].z - fan[i + 1].x, fan[i + 1].w - fan[i + 1].y).normalized - dir;
                    if (normal.sqrMagnitude < 1e-4f) continue;
                    for (int k = 0; k < BoltBurst; k++) Spark(b, normal.normalized, now);
                }
                // Each chain gets its own window of period behind the head. It is rasterised
                // without a mouth clip into scratch lists, then appended to the main cells.
                Stretch(oneFanBolt, Mathf.Max(0f, over - period), Mathf.Min(over, pos));
                if (stretch.Count == 0) continue;
                Rasterise(stretch, buildable.Stats.width, Mathf.Max(0f, over - pos), period, null, fanCells, fanEdge, index);
                int first = cells.Count;
                cells.AddRange(fanCells);
                for (int c = 0; c < fanEdge.Count; c++) edge.Add(first + fanEdge[c]);
            }
        }

        /// <summary>
        /// Keeps the parts of the polyline lying between the distances from and to. Segments of
        /// length 2 and 3 with from 1 and to 4 give 1..2 of the first and 0..2 of the second. Tiny
        /// segments are dropped but still counted in at.
        /// </summary>
        private void Stretch(List<Vector4> segs, float from, float to)
        {
            stretch.Clear();
            float at = 0f;
            foreach (var s in segs)
            {
                var a = new Vector2(s.x, s.y);
                var b = new Vector2(s.z, s.w);
                float len = Vector2.Distance(a, b);
                float s0 = Mathf.Max(from, at), s1 = Mathf.Min(to, at + len);
                if (len > 1e-4f && s1 > s0)
                {
                    var dir = (b - a) / len;
                    var p = a + dir * (s0 - at);
                    var q = a + dir * (s1 - at);
                    stretch.Add(new Vector4(p.x, p.y, q.x, q.y));
                }
                at += len;
            }
        }

        /// <summary>
        /// A spark off a jittered normal, travelling 0.2–0.5 over 0.08–0.14s.
        /// </summary>
        private void Spark(Vector2 at, Vector2 normal, float now)
        {
            // The direction is jittered by up to 1.2 radians either side of the normal.
            float angle = Mathf.Atan2(normal.y, normal.x) + UnityEngine.Random.Range(-1.2f, 1.2f);
            float dist = UnityEngine.Random.Range(0.2f, 0.5f);
            flying.Add(new Px
            {
                from = at,
                to = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist,
                start = now,
                life = UnityEngine.Random.Range(0.08f, 0.14f),
                ramp = Sparks,
            });
        }

        /// <summary>
        /// Sparks at the given hits, and lifts blown off the line's edge.
        /// </summary>
        private void Throw(List<(Vector2 at, Vector2 normal, float dist)> banks, float sparksPerSecond, bool fromPath = false)
        {
            // Each whole unit of spark debt throws one spark at every bank, so three hits give
            // three sparks per unit.
            float dt = Time.deltaTime, now = Time.time;
            if (banks == null) sparkDebt = 0f;
            else
            {
                sparkDebt += dt * sparksPerSecond;
                while (sparkDebt >= 1f)
                {
                    sparkDebt -= 1f;
                    foreach (var h in banks)
                        Spark(h.at, h.normal, now);
                }
            }
            liftDebt += dt * LiftsPerSecond;
            while (liftDebt >= 1f)
            {
                liftDebt -= 1f;
                Vector2 from, outward;
                if (fromPath)
                {
                    // When there is no source to fly from, the unit of lift debt is used up
                    // without adding a lift.
                    if (beamCount == 0 || beamDrawn <= 0f) continue;
                    EdgeLift(paramSegs, beamCount, beamHalf, UnityEngine.Random.Range(0f, beamDrawn), UnityEngine.Random.value < 0.5f ? 1f : -1f, out from, out outward);
                }
                else
                {
                    if (edge.Count == 0) continue;
                    var c = cells[edge[UnityEngine.Random.Range(0, edge.Count)]];
                    from = c.pos;
                    outward = c.outward;
                }
                flying.Add(new Px { from = from, to = from + outward * UnityEngine.Random.Range(0.1f, 0.2f), start = now, life = UnityEngine.Random.Range(0.06f, 0.1f), ramp = Lift });
            }
        }

        /// <summary>
        /// A point on the beam's edge at distance s along it, snapped to a cell centre, and the
        /// edge's outward direction.
        /// </summary>
        public static void EdgeLift(Vector4[] segs, int count, float half, float s, float side, out Vector2 from, out Vector2 outward)
        {
            float at = 0f;
            var a = new Vector2(segs[0].x, segs[0].y);
            var dir = new Vector2(1f, 0f);
            s = Mathf.Max(0f, s);
            for (int i = 0; i < count; i++)
            {
                var p = new Vector2(segs[i].x, segs[i].y);
                var q = new Vector2(segs[i].z, segs[i].w);
                float len = Vector2.Distance(p, q);
                if (len > 1e-6f) dir = (q - p) / len;
                if (s <= at + len || i == count - 1) { a = p + dir * Mathf.Clamp(s - at, 0f, len); break; }
                at += len;
            }
            outward = new Vector2(-dir.y, dir.x) * side;
            // The half-width at s comes from OverloadLook, so lifts follow the beam's own shape
            // rather than a fixed half.
            var edge = a + outward * OverloadLook.HalfAt(s, half);
            from = new Vector2((Mathf.Floor(edge.x / Cell) + 0.5f) * Cell, (Mathf.Floor(edge.y / Cell) + 0.5f) * Cell);
        }

        /// <summary>
        /// Writes into this instance's cells and edge and clips at drawnPath's mouth.
        /// </summary>
        private void Rasterise(List<Vector4> segs, float width, float sunk = 0f, float length = 1f) =>
            Rasterise(segs, width, sunk, length, drawnPath, cells, edge, index);

        /// <summary>
        /// Rasterises the segments into cells of width <paramref name="width"/>: each cell keeps
        /// its innermost band, and cells behind the path's mouth are skipped.
        /// </summary>
        public static void Rasterise(List<Vector4> segs, float width, float sunk, float length,
            List<Vector4> path, BeamCells cells, List<int> edge, RasterIndex index)
        {
            // Cells are stored in first-seen order and edge is built last from the final bands.
            cells.Clear();
            edge.Clear();
            float half = width * 0.5f;
            bool clip = path != null && path.Count > 0;
            var mouth = Vector2.zero;
            var dir = Vector2.up;
            if (clip)
            {
                mouth = new Vector2(path[0].x, path[0].y);
                var d0 = new Vector2(path[0].z - path[0].x, path[0].w - path[0].y);
                if (d0.sqrMagnitude > 1e-8f) dir = d0.normalized;
            }

            float total = 0f;
            // Gathers the cell bounds of every segment, widened by half. Begin uses them to choose
            // grid or dictionary for the whole pass.
            int ix0 = int.MaxValue, ix1 = int.MinValue, iy0 = int.MaxValue, iy1 = int.MinValue;
            foreach (var s in segs)
            {
                total += Vector2.Distance(new Vector2(s.x, s.y), new Vector2(s.z, s.w));
                ix0 = Mathf.Min(ix0, Mathf.FloorToInt((Mathf.Min(s.x, s.z) - half) / Cell));
                ix1 = Mathf.Max(ix1, Mathf.CeilToInt((Mathf.Max(s.x, s.z) + half) / Cell));
                iy0 = Mathf.Min(iy0, Mathf.FloorToInt((Mathf.Min(s.y, s.w) - half) / Cell));
                iy1 = Mathf.Max(iy1, Mathf.CeilToInt((Mathf.Max(s.y, s.w) + half) / Cell));
            }
            index.Begin(ix0, ix1, iy0, iy1);

            float walked = 0f;
            // The small tolerance keeps cells exactly half away from being dropped by the column
            // test.
            float reach = half + 0.001f;
            float mx = mouth.x, my = mouth.y, mdx = dir.x, mdy = dir.y;
            // The same radius and band limits as BehindMouth and Band, kept in double for the
            // per-row sums.
            double mouthRadiusSq = 4d * half * half + 0.25;
            double coreBand = half / 3d;
            double rimBand = half - (double)Cell;
            // A floor of 0.01 keeps the along division finite when length is zero.
            float span = Mathf.Max(0.01f, length);
            // The index's state is copied into locals so the inner loop can run the grid lookup
            // inline. The copy is valid because Begin has already run.
            bool grid = index.grid;
            int[] slot = index.slot, stamp = index.stamp;
            int mark = index.mark, gx0 = index.x0, gy0 = index.y0, gw = index.w;
            var items = cells.items;
            int count = 0;
            for (int si = 0; si < segs.Count; si++)
            {
                var a = new Vector2(segs[si].x, segs[si].y);
                var b = new Vector2(segs[si].z, segs[si].w);
                var ab = b - a;
                float len = ab.magnitude;
                var axis = len > 1e-5f ? ab / len : Vector2.right;
                var normal = new Vector2(-axis.y, axis.x);
                float ax = a.x, ay = a.y, dx = axis.x, dy = axis.y;

                int i0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - half) / Cell);
                int i1 = Mathf.CeilToInt((Mathf.Max(a.x, b.x) + half) / Cell);
                int j0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - half) / Cell);
                int j1 = Mathf.CeilToInt((Mathf.Max(a.y, b.y) + half) / Cell);
                int rowCount = j1 - j0 + 1;
                // Row scratch grows to a power of two of this segment's row count.
                if (RowCy.Length < rowCount)
                {
                    int cap = Mathf.NextPowerOfTwo(rowCount);
                    RowCy = new double[cap];
                    RowTy = new double[cap];
                    RowRy = new double[cap];
                    RowRyy = new double[cap];
                }
                var rowCy = RowCy;
                var rowTy = RowTy;
                var rowRy = RowRy;
                var rowRyy = RowRyy;
                // Per row: the cell centre, its along-segment term and its terms against the mouth.
                for (int j = j0; j <= j1; j++)
                {
                    float cy = (j + 0.5f) * Cell;
                    float py = cy - ay;
                    float my2 = cy - my;
                    rowCy[j - j0] = cy;
                    rowTy[j - j0] = (double)py * dy;
                    rowRy[j - j0] = (double)my2 * mdy;
                    rowRyy[j - j0] = (double)my2 * my2;
                }

                for (int i = i0; i <= i1; i++)
                {
                    float cx = (i + 0.5f) * Cell;
                    float t0 = 0f, t1 = 1f;
                    // Finds the stretch of the segment's parameter, t0..t1, whose x lies within
                    // reach of this column's centre. Columns the segment never nears are skipped.
                    // A vertical segment only checks its x distance.
                    if (Mathf.Abs(ab.x) > 1e-6f)
                    {
                        t0 = (cx - reach - a.x) / ab.x;
                        t1 = (cx + reach - a.x) / ab.x;
                        if (t0 > t1) (t0, t1) = (t1, t0);
                        t0 = Mathf.Max(t0, 0f);
                        t1 = Mathf.Min(t1, 1f);
                        if (t0 > t1) continue;
                    }
                    else if (Mathf.Abs(a.x - cx) > reach) continue;

                    float ya = a.y + ab.y * t0;
                    float yb = a.y + ab.y * t1;
                    // Turns that stretch's y range, widened by reach, into row indices. The −0.5
                    // accounts for centres lying at (j + 0.5) × Cell.
                    int jLo = Mathf.Max(j0, Mathf.FloorToInt((Mathf.Min(ya, yb) - reach) / Cell - 0.5f));
                    int jHi = Mathf.Min(j1, Mathf.CeilToInt((Mathf.Max(ya, yb) + reach) / Cell - 0.5f));
                    float px = cx - ax;
                    float mx2 = cx - mx;
                    double alongX = (double)px * dx;
                    double mouthAlongX = (double)mx2 * mdx;
                    double mouthSqX = (double)mx2 * mx2;
                    double cxd = cx;
                    int col = i - gx0;
                    for (int j = jLo; j <= jHi; j++)
                    {
                        int r = j - j0;
                        // Cells behind the mouth and inside its radius are skipped, so the beam
                        // does not bleed back through the tower.
                        if (clip && (float)(mouthAlongX + rowRy[r]) < 0f && (float)(mouthSqX + rowRyy[r]) < mouthRadiusSq) continue;
                        float t = (float)(alongX + rowTy[r]);
                        // Clamping the projection to the segment measures distance to the segment
                        // itself, which gives rounded ends.
                        if (t < 0f) t = 0f;
                        else if (t > len) t = len;
                        float footX = ax + dx * t;
                        float footY = ay + dy * t;
                        float ox = (float)(cxd - footX);
                        float oy = (float)(rowCy[r] - footY);
                        float d = (float)Math.Sqrt(ox * ox + oy * oy);
                        if (d > half) continue;
                        int band = d <= coreBand ? 0 : d > rimBand ? 2 : 1;
                        int at;
                        // A cell already stamped this pass, from an earlier segment, returns its
                        // slot. It is rewritten only when the new band is more inner, so an equal
                        // band keeps the first write.
                        if (grid)
                        {
                            int n = (j - gy0) * gw + col;
                            if (stamp[n] == mark) at = slot[n];
                            else { stamp[n] = mark; slot[n] = count; at = -1; }
                        }
                        else at = index.TakeOrFind(i, j, count);
                        if (at >= 0)
                        {
                            if (band >= items[at].band) continue;
                        }
                        else
                        {
                            if (count == items.Length)
                            {
                                // The resize replaces cells.items, so the local array must be
                                // refreshed.
                                Array.Resize(ref cells.items, items.Length * 2);
                                items = cells.items;
                            }
                            at = count++;
                        }
                        ref BeamCell cell = ref items[at];
                        cell.pos = new Vector2(cx, (float)rowCy[r]);
                        cell.band = band;
                        // A rim cell lying right on the axis, with d near 0, falls back to the
                        // segment's normal.
                        cell.outward = band == 2 ? (d > 1e-4f ? new Vector2(ox / d, oy / d) : normal) : default;
                        cell.hash = i * 73856093 ^ j * 19349663;
                        // Worked along the whole stretch: with total 1.5, sunk 0.5 and span 2, the
                        // start scores 2/2 = 1 and the end 0.5/2 = 0.25.
                        float along = (total - (walked + t) + sunk) / span;
                        cell.along = along < 0f ? 0f : along > 1f ? 1f : along;
                    }
                }
                walked += len;
            }
            // Count is set once the pass ends because the loop kept its own count.
            cells.Count = count;
            // Edge is gathered after deduplication, so rim cells later upgraded to inner bands are
            // not listed.
            for (int c = 0; c < count; c++)
                if (items[c].band == 2) edge.Add(c);
        }

        private bool Same(List<Vector4> segs)
        {
            // Segments count as the same when each differs by at most 1e-6 in squared length over
            // all four coordinates, about 0.001 units.
            if (segs.Count != cachedSegs.Count) return false;
            for (int i = 0; i < segs.Count; i++)
                if ((segs[i] - cachedSegs[i]).sqrMagnitude > 1e-6f) return false;
            return true;
        }

        private static float Hash01(int cell, int pulse) => OverloadLook.Hash01(cell, pulse);

        private void Quad(Vector2 centre, Color32 c)
        {
            // Goes through the colour cache in this frame's colour space.
            Put(centre, shownColours.Of(c, linear));
        }

        /// <summary>
        /// Grows both arrays to the next power of two: 1020 live vertices needing 8 more become
        /// 2048.
        /// </summary>
        private void Grow(int more)
        {
            int need = vertCount + more;
            if (need <= verts.Length) return;
            int size = Mathf.NextPowerOfTwo(need);
            Array.Resize(ref verts, size);
            Array.Resize(ref colours, size);
        }

        /// <summary>
        /// Adds one Cell-sized square centred on centre, relative to quadRoot. The corners run in
        /// the order that QuadIndex's 0-1-2 and 0-2-3 triangles expect.
        /// </summary>
        private void Put(Vector2 centre, Color shown)
        {
            if (vertCount + 4 > verts.Length) Grow(4);
            Vector3 root = quadRoot;
            float x = centre.x - root.x;
            float y = centre.y - root.y;
            float h = Cell * 0.5f;
            int v = vertCount;
            verts[v] = new Vector3(x - h, y - h, -0.56f);
            verts[v + 1] = new Vector3(x - h, y + h, -0.56f);
            verts[v + 2] = new Vector3(x + h, y + h, -0.56f);
            verts[v + 3] = new Vector3(x + h, y - h, -0.56f);
            colours[v] = shown;
            colours[v + 1] = shown;
            colours[v + 2] = shown;
            colours[v + 3] = shown;
            vertCount = v + 4;
        }

        /// <summary>
        /// Destroys the meshes and materials that Attach created, which belong to this component
        /// alone.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (beamMesh != null) Destroy(beamMesh);
            if (material != null) Destroy(material);
            if (beamMaterial != null) Destroy(beamMaterial);
        }
    }
}
