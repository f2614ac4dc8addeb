// Draws the skill tree as jetties on the water: a pier per node, boards on piles per link,
// drifting wood and kelp, folk walking the finished boards, gulls, flags and lanterns,
// all painted into one texture, one frame per key.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WaterTD.Meta
{
    /// <summary>
    /// Paints the whole skill tree into one point-filtered texture on a RawImage, repainting only
    /// when the view nears the buffer edge, state changes (dirty) or the key index advances. Apply
    /// sets node and link states, Bought schedules timed effects as start times, and Tick decides
    /// when Paint runs. Paint reads those start times through NodeNow and LinkReach, and clears
    /// them once they have run out.
    /// </summary>
    public sealed class TreeLabJetties : TreeLab.Direction
    {
        /// <summary>
        /// One key is 1/15 of a second. Tick takes floor(now / Key) as the key index, and every
        /// animation below counts whole keys rather than seconds, so frames change at most 15 times
        /// a second.
        /// </summary>
        public const float Key = 0.06666667f;
        /// <summary>
        /// The alpha (out of 255) at which ShadowInk is laid over whatever is already painted,
        /// through Over.
        /// </summary>
        const int ShadowA = 165;

        // ---- the palettes ----

        static Color32 C(int r, int g, int b, int a = 255) { return new Color32((byte)r, (byte)g, (byte)b, (byte)a); }

        /// <summary>
        /// Index 0 of every stamp palette, so class XNone would paint transparent; the stamp loops
        /// skip class 0 before they read a palette.
        /// </summary>
        static readonly Color32 Clear = C(0, 0, 0, 0);
        static readonly Color32 W0 = C(176, 138, 88), W1 = C(142, 108, 66), W2 = C(108, 80, 48), W3 = C(74, 54, 34);
        static readonly Color32 WLit = C(216, 184, 132), WSeam = C(152, 116, 72);
        static readonly Color32 Cream = C(255, 240, 204);
        static readonly Color32 ShadowInk = C(34, 28, 64);
        static readonly Color32 Foam = C(214, 236, 244), White = C(255, 255, 255);
        static readonly Color32 Gold = C(255, 212, 96), GoldDark = C(204, 146, 44);
        static readonly Color32 Lamp = C(255, 224, 112), LampDim = C(240, 168, 64);
        static readonly Color32 Iron = C(58, 56, 48);

        // The water: the lit shelf near the structures, the band past it, and the deep further out.
        static readonly Color32 ShelfA = C(70, 136, 146), ShelfA2 = C(58, 122, 136), ShelfB = C(40, 104, 136);
        /// <summary>
        /// These two carry partial alpha, so the deep water tints the panel behind the texture
        /// instead of covering it.
        /// </summary>
        static readonly Color32 Deep1 = C(12, 38, 66, 105), Deep2 = C(8, 28, 54, 150);
        static readonly Color32 Kelp = C(60, 112, 82), Kelp2 = C(42, 84, 68);

        // One colour per stamp class: fresh wood, dulled wood, and stone for home.
        static readonly Color32[] Fresh = { Clear, W0, WSeam, WLit, W2, W0, W0, W0, W3, W2, W3 };
        /// <summary>
        /// Each stamp palette has 11 entries, one per class constant XNone..XPileD (0..10), and is
        /// indexed by the class byte directly, so the order must match those constants. The rim
        /// classes (5..7) hold deck colour because the ring colour replaces them only once a node
        /// is owned.
        /// </summary>
        static readonly Color32[] Dull  = { Clear, C(134, 122, 106), C(118, 106, 92), C(162, 152, 136), C(88, 78, 68), C(134, 122, 106), C(134, 122, 106), C(134, 122, 106), C(62, 54, 48), C(88, 78, 68), C(62, 54, 48) };
        static readonly Color32[] Stone = { Clear, C(138, 135, 120), C(122, 119, 105), C(170, 166, 150), C(106, 103, 91), C(138, 135, 120), C(138, 135, 120), C(138, 135, 120), C(58, 56, 47), C(106, 103, 91), C(58, 56, 47) };

        /// <summary>
        /// Walkers pick a shirt by link index modulo 6 and a hair colour by (link index / 3) modulo
        /// 4, so a given link always shows the same figure.
        /// </summary>
        static readonly Color32[] Shirts = { C(200, 74, 64), C(74, 122, 184), C(224, 192, 96), C(106, 154, 74), C(232, 224, 208), C(154, 90, 168) };
        static readonly Color32[] Hairs = { C(74, 50, 34), C(42, 36, 34), C(200, 154, 74), C(138, 74, 42) };

        /// <summary>
        /// All three tables are indexed by kind (circle, diamond, hub, quay). RSmall sizes jetties
        /// that are not yet owned, RBig sizes owned ones, and Trim is how far from a node's centre
        /// its boards begin.
        /// </summary>
        static readonly int[] RSmall = { 19, 27, 40, 46 };
        static readonly int[] RBig   = { 21, 29, 44, 46 };
        static readonly int[] Trim   = { 17, 20, 36, 43 };

        // ---- the stamps ----
        //
        // Every kind is one of four shapes: circle, diamond, hub and quay. A stamp is made once per
        // kind and size and holds each pixel's class, its depth from the edge and its heading.

        const byte XNone = 0, XFill = 1, XSeam = 2, XLit = 3, XDark = 4, XRim = 5, XRimL = 6, XRimD = 7, XFront = 8, XPileL = 9, XPileD = 10;
        /// <summary>
        /// States are ordered so that range tests work: st &gt;= SOwned means owned or maxed, and
        /// st &lt; SOwned means anything short of owned.
        /// </summary>
        const byte KCircle = 0, KDiamond = 1, KHub = 2, KQuay = 3, SDark = 0, SDull = 1, SBuy = 2, SOwned = 3, SMaxed = 4;
        /// <summary>
        /// A prebuilt raster for one kind and radius. It holds the top face, then the front face
        /// and the piles below it (at lower y, the bottom of a Unity texture).
        /// </summary>
        sealed class Stamp
        {
            /// <summary>
            /// w and h are the raster size; ox and oy are where the node centre falls inside it; r
            /// is the radius it was built for.
            /// </summary>
            public int w, h, ox, oy, r;
            /// <summary>
            /// The per-pixel class X*, row-major with stride w; 0 means empty.
            /// </summary>
            public byte[] cls;
            /// <summary>
            /// The per-pixel distance from the top face's edge, 1..7, as found by the probes in
            /// MakeStamp.
            /// </summary>
            public byte[] dep;
            public byte[] ang;          // heading from the middle, in 255ths of a turn
            /// <summary>
            /// Foam points at the bottom of each pile column, in raster coordinates.
            /// </summary>
            public int[] footX, footY;
            public int[] topX, topY;    // pile head positions, offsets from the node
        }
        /// <summary>
        /// Shared by every instance and never emptied; keyed by kind * 1000 + radius.
        /// </summary>
        static readonly Dictionary<int, Stamp> stamps = new Dictionary<int, Stamp>();

        /// <summary>
        /// Builds each stamp on first use. The key stays unique while r &lt; 1000, and radii here
        /// are at most 46.
        /// </summary>
        static Stamp StampOf(int kind, int r)
        {
            int id = kind * 1000 + r;
            if (!stamps.TryGetValue(id, out Stamp sp)) stamps[id] = sp = MakeStamp(kind, r);
            return sp;
        }

        /// <summary>
        /// The circle test adds r to r*r to round its rim outward. The diamond has its four tips
        /// clipped at r - 4. Hub and quay are squares with corners cut where ax + ay &gt; 2r - 5;
        /// for r = 46 that is any pixel with ax + ay &gt; 87.
        /// </summary>
        static bool Inside(int kind, int r, int dx, int dy)
        {
            int ax = Math.Abs(dx), ay = Math.Abs(dy);
            if (kind == KCircle) return dx * dx + dy * dy <= r * r + r;
            if (kind == KDiamond) return ax + ay <= r && ax <= r - 4 && ay <= r - 4;
            return ax <= r && ay <= r && ax + ay <= 2 * r - 5;
        }

        /// <summary>
        /// Rasterises one shape. Each pixel inside gets a depth, a heading and a class for shading,
        /// rim or plank seams. Pixels just below the shape become the front face and pile columns.
        /// Foam points and the ring of pile heads are recorded last.
        /// </summary>
        static Stamp MakeStamp(int kind, int r)
        {
            // the height of the front face, the piles under it, and the spacing of the piles
            int off = kind == KQuay ? 4 : (kind == KHub ? 3 : 2);
            // Quays get a depth of 0, so they have no piles.
            int depth = kind == KQuay ? 0 : (kind == KHub ? 4 : 3);
            // Hubs space their pile columns 11 apart, other kinds 7.
            int step = kind == KHub ? 11 : 7;
            var sp = new Stamp { r = r };
            // A 2-pixel side margin. oy leaves room below the centre for the front face, the piles
            // and 3 spare rows; for a circle with r = 19 that gives ox 21, oy 27, w 43 and h 49.
            sp.ox = r + 2; sp.oy = r + off + depth + 3;
            sp.w = 2 * r + 5; sp.h = sp.oy + r + 3;
            sp.cls = new byte[sp.w * sp.h];
            sp.dep = new byte[sp.w * sp.h];
            sp.ang = new byte[sp.w * sp.h];
            var fx = new List<int>(); var fy = new List<int>();
            for (int y = 0; y < sp.h; y++) for (int x = 0; x < sp.w; x++)
            {
                int dx = x - sp.ox, dy = y - sp.oy;
                int i = y * sp.w + x;
                if (Inside(kind, r, dx, dy))
                {
                    // how far this pixel is from the edge, up to 7
                    int dep = 7;
                    // Probes four straight directions at distance t and four diagonals at
                    // round(0.7t), which is roughly the same distance. The first t at which any
                    // probe leaves the shape is the depth, and pixels more than 6 deep get 7.
                    for (int t = 1; t <= 6; t++)
                    {
                        int d = Mathf.RoundToInt(t * 0.7f);
                        if (!Inside(kind, r, dx - t, dy) || !Inside(kind, r, dx + t, dy)
                            || !Inside(kind, r, dx, dy - t) || !Inside(kind, r, dx, dy + t)
                            || (d > 0 && (!Inside(kind, r, dx - d, dy - d) || !Inside(kind, r, dx + d, dy - d)
                                       || !Inside(kind, r, dx - d, dy + d) || !Inside(kind, r, dx + d, dy + d))))
                        { dep = t; break; }
                    }
                    sp.dep[i] = (byte)dep;
                    // Atan2(dx, dy) is 0 straight up and grows clockwise toward +x. It is wrapped
                    // into 0..1 and scaled to a byte, and the rim sweep in Paint fills in that
                    // order.
                    float ang = Mathf.Atan2(dx, dy);
                    sp.ang[i] = (byte)(Mathf.Repeat(ang / (2f * Mathf.PI), 1f) * 255f);
                    // Pixels whose right or lower neighbour falls outside become the dark edge.
                    // Those on the left or upper side become the lit edge, and dark wins where
                    // both apply, so the light comes from the upper left.
                    bool shadeR = !Inside(kind, r, dx + 1, dy) || !Inside(kind, r, dx, dy - 1);
                    bool shadeD = !Inside(kind, r, dx - 1, dy) || !Inside(kind, r, dx, dy + 1);
                    byte cls;
                    if (shadeR) cls = XDark;
                    else if (shadeD) cls = XLit;
                    else if (dep == 3 || dep == 4)
                    {
                        // lean projects the pixel's direction onto the upper-left diagonal (-1,
                        // 1)/√2. For dx = -10, dy = 0 it gives 0.707 > 0.45, so that pixel takes
                        // the lit rim colour.
                        float len = Mathf.Sqrt(dx * dx + dy * dy);
                        float lean = len > 0f ? (-dx + dy) / len * 0.7071f : 0f;
                        cls = lean > 0.45f ? XRimL : lean < -0.45f ? XRimD : XRim;
                    }
                    else if (kind == KQuay)
                    {
                        // Quay stones are 5 rows tall with a joint every 10 columns, shifted by 5
                        // on alternate rows. The +400 keeps the dividend positive, because C# %
                        // keeps the dividend's sign.
                        int run = (dy + 400) / 5;
                        cls = (dy + 400) % 5 == 0 || (dx + 400 + (run & 1) * 5) % 10 == 0 ? XSeam : XFill;
                    }
                    else
                    {
                        // Other decks use 4-row planks. Each plank's butt joint sits at a column
                        // offset drawn from Hash(run), repeating every 29 columns, and it is left
                        // out of the third row of the plank.
                        int run = (dy + 400) / 4;
                        cls = (dy + 400) % 4 == 0 || ((dx + 400 + (int)(Hash(run * 7 + kind) * 29f)) % 29 == 0 && (dy + 400) % 4 != 2) ? XSeam : XFill;
                    }
                    sp.cls[i] = cls;
                }
                else
                {
                    // An outside pixel is front face when the shape lies at most off rows above
                    // it.
                    bool front = false;
                    for (int t = 1; t <= off; t++) if (Inside(kind, r, dx, dy + t)) { front = true; break; }
                    if (front) { sp.cls[i] = XFront; continue; }
                    if (depth == 0) continue;
                    // Pile columns are 2 pixels wide every step columns, left pixel lit and right
                    // pixel dark. They are kept 3 columns in from the rim and hang through the
                    // depth rows under the front face; the +700 again keeps % positive.
                    int px = (dx + 700) % step;
                    if (px > 1 || Math.Abs(dx) > r - 3) continue;
                    for (int t = off + 1; t <= off + depth; t++)
                        if (Inside(kind, r, dx, dy + t)) { sp.cls[i] = px == 0 ? XPileL : XPileD; break; }
                }
            }

            // where foam gathers: the top of each pile column
            for (int x = 1; x < sp.w - 2; x++)
            {
                int dx = x - sp.ox;
                if (kind == KQuay ? (dx + 700) % 6 != 0 : (dx + 700) % step != 0) continue;
                if (kind == KQuay ? Math.Abs(dx) >= r - 2 : Math.Abs(dx) > r - 3) continue;
                for (int y = 0; y < sp.h; y++) if (sp.cls[y * sp.w + x] != 0) { fx.Add(x); fy.Add(y - 1); break; }
            }
            sp.footX = fx.ToArray(); sp.footY = fy.ToArray();

            var tx = new List<int>(); var ty = new List<int>();
            // The pile-head ring, in the order pile heads appear during a drop. A circle has 6 at
            // 30°, 90° and so on, at radius r - 2. A diamond has 8 on a ring of r - 5 with
            // midpoints between them. A hub or quay has 16 along its four sides, 15 apart.
            if (kind == KCircle)
                for (int s = 0; s < 6; s++) { float a = (30f + s * 60f) * Mathf.Deg2Rad; tx.Add(Mathf.RoundToInt(Mathf.Cos(a) * (r - 2))); ty.Add(Mathf.RoundToInt(Mathf.Sin(a) * (r - 2))); }
            else if (kind == KDiamond)
            {
                int q = r - 5, m = q / 2;
                int[] dx = { -q, -m, 0, m, q, m, 0, -m };
                int[] dy = { 0, m, q, m, 0, -m, -q, -m };
                for (int i = 0; i < 8; i++) { tx.Add(dx[i]); ty.Add(dy[i]); }
            }
            else
            {
                int hh = r - 2;
                for (int s = -2; s <= 2; s++) { tx.Add(s * 15); ty.Add(hh); }                    // north end
                for (int s = 1; s >= -1; s--) { tx.Add(hh); ty.Add(s * 15); }                    // east end
                for (int s = 2; s >= -2; s--) { tx.Add(s * 15); ty.Add(-hh); }                   // south end
                for (int s = -1; s <= 1; s++) { tx.Add(-hh); ty.Add(s * 15); }                   // west end
            }
            sp.topX = tx.ToArray(); sp.topY = ty.ToArray();
            return sp;
        }

        /// <summary>
        /// Used for hubs not yet owned, which show only a frame. It keeps the front face and piles,
        /// a 3-pixel border, everything left of -r/3, and a lattice of 3-wide beams every 22
        /// pixels.
        /// </summary>
        static bool Beam(Stamp sp, int x, int y, int i)
        {
            return sp.cls[i] >= XFront || sp.dep[i] <= 3 || x - sp.ox <= -sp.r / 3
                || (x - sp.ox + 220) % 22 < 3 || (y - sp.oy + 220) % 22 < 3;
        }

        /// <summary>
        /// Value noise: lattice hashes blended with a smoothstep fade and bilinear lerp, giving
        /// values in [0, 1) that vary smoothly over one unit.
        /// </summary>
        static float Noise(float x, float y)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix * 7919 + iy * 104729), b = Hash((ix + 1) * 7919 + iy * 104729);
            float c = Hash(ix * 7919 + (iy + 1) * 104729), d = Hash((ix + 1) * 7919 + (iy + 1) * 104729);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        // ---- the field ----

        sealed class Field
        {
            /// <summary>
            /// The tree this field was built from; Build compares its version to decide whether to
            /// rebuild.
            /// </summary>
            public SkillTreeAsset tree;
            public int W, H;            // the span of the world, in tiles
            public Vector2 origin;      // where tile (0, 0) of the world falls
            public int N;               // every node, then home
            /// <summary>
            /// Node centres in whole tiles, relative to origin.
            /// </summary>
            public int[] cx, cy;
            public byte[] kind;
            public bool[] has;          // a rift has no jetty
            /// <summary>
            /// Each node's arm colour, used for its ring and flag and for the masts on links into
            /// it.
            /// </summary>
            public Color32[] arm;
            public int L;               // one per link
            /// <summary>
            /// Link ends as node indices; home is index N - 1.
            /// </summary>
            public int[] lParent, lChild;
            public int[] pStart, pCount;  // the board pixels of each link
            public int[] qStart, qCount;  // the pile heads and masts of each link
            /// <summary>
            /// Centre-to-centre length, never below 0.001.
            /// </summary>
            public float[] lLen;
            /// <summary>
            /// Each link's bounding box in tiles, padded by 6 and clipped to the world, used to
            /// skip links outside the buffer.
            /// </summary>
            public short[] lx0, ly0, lx1, ly1;
            /// <summary>
            /// Bits 1 and 2 of pc mark the two edge beams. Bit 4 marks frame pixels, which a link
            /// in state 1 still shows. Bit 8 marks pixels within 2.5 of the centreline.
            /// </summary>
            public ushort[] px, py, pt; public byte[] pc;   // x, y, distance from the parent, beam bits
            public ushort[] qx, qy, qt; public byte[] qk;   // x, y, distance from the parent, 0 pile head, 1 mast
            public int hw, hh;          // the water grid, half a tile a cell
            public byte[] shelf;        // distance to the nearest structure, 255 when far
            public byte[] deep;         // low bits the depth class, high bits the tide phase
        }

        /// <summary>
        /// One field shared by every instance; Build rebuilds it when the tree's version or node
        /// count changes.
        /// </summary>
        static Field cached;

        /// <summary>
        /// A multiplicative hash with xorshift mixing. It returns the low 24 bits as a fraction in
        /// [0, 1), and unchecked lets the multiplications wrap.
        /// </summary>
        static float Hash(int n)
        {
            unchecked
            {
                uint x = (uint)n * 2654435761u;
                x = (x ^ (x >> 15)) * 2246822519u;
                x = (x ^ (x >> 13));
                return (x & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>
        /// Builds the static geometry of a tree. It places nodes and home, rasterises each link's
        /// boards with their pile heads and masts, and then builds the coarse water grid from a
        /// chamfer distance transform plus noise.
        /// </summary>
        static Field Make(SkillTreeAsset tree)
        {
            var f = new Field { tree = tree };
            Rect bounds = SkillTreeIslands.BoundsOf(tree);
            // The origin is floored so tile coordinates are whole numbers, and W and H are rounded
            // up so the world covers the whole bounds.
            f.origin = new Vector2(Mathf.Floor(bounds.xMin), Mathf.Floor(bounds.yMin));
            int W = f.W = Mathf.CeilToInt(bounds.xMax - f.origin.x), H = f.H = Mathf.CeilToInt(bounds.yMax - f.origin.y);
            int n = tree.nodes.Length, N = f.N = n + 1;
            // Home takes the last index, after every real node.
            int home = n;
            f.cx = new int[N]; f.cy = new int[N]; f.kind = new byte[N]; f.has = new bool[N]; f.arm = new Color32[N];
            // Node ids map to indices, and "home" is added so links that start at home resolve.
            var idx = new Dictionary<string, int>();
            for (int i = 0; i < n; i++) idx[tree.nodes[i].id] = i;
            idx["home"] = home;
            for (int i = 0; i < N; i++)
            {
                SkillNode nd = i < n ? tree.nodes[i] : null;
                // Home always has a jetty; a node that SkillTreeRift.Is reports as a rift has
                // none.
                f.has[i] = nd == null || !SkillTreeRift.Is(nd);
                Vector2 p = (nd != null ? nd.pos : SkillTreeIslands.HomeOf(tree)) - f.origin;
                f.cx[i] = Mathf.RoundToInt(p.x); f.cy[i] = Mathf.RoundToInt(p.y);
                string shape = nd != null ? SkillTreeLayout.TileShape(nd) : "node_hub";
                // Home is a quay, node_hub a hub, node_circle a circle, and any other tile shape a
                // diamond.
                f.kind[i] = nd == null ? KQuay : (shape == "node_hub" ? KHub : (shape == "node_circle" ? KCircle : KDiamond));
                f.arm[i] = nd != null ? SkillTreeLayout.ArmColour(SkillTreeLayout.ArmOf(tree, nd)) : SkillTreeLayout.ArmColour("base");
            }

            var ends = SkillTreeLinks.Ends(tree);
            int L = f.L = ends.Count;
            f.lParent = new int[L]; f.lChild = new int[L]; f.lLen = new float[L];
            f.pStart = new int[L]; f.pCount = new int[L];
            f.qStart = new int[L]; f.qCount = new int[L];
            f.lx0 = new short[L]; f.ly0 = new short[L]; f.lx1 = new short[L]; f.ly1 = new short[L];
            var tx = new List<ushort>(); var ty = new List<ushort>(); var tt = new List<ushort>(); var tc = new List<byte>();
            var qx = new List<ushort>(); var qy = new List<ushort>(); var qt = new List<ushort>(); var qk = new List<byte>();
            for (int l = 0; l < L; l++)
            {
                // An unknown parent id falls back to home. A child id must exist in the tree,
                // since idx[...] throws on a missing key.
                int a = idx.TryGetValue(ends[l].Item1, out var ia) ? ia : home, b = idx[ends[l].Item2];
                f.lParent[l] = a; f.lChild[l] = b;
                // Starts are recorded even when a link gets no pixels, in which case pCount and
                // qCount stay 0.
                f.pStart[l] = tx.Count; f.qStart[l] = qx.Count;
                Vector2 p0 = new Vector2(f.cx[a], f.cy[a]), p1 = new Vector2(f.cx[b], f.cy[b]);
                Vector2 dif = p1 - p0;
                float len = f.lLen[l] = Mathf.Max(0.001f, dif.magnitude);
                // Boards are laid only when both ends have jetties; a link touching a rift stays
                // empty.
                if (f.has[a] && f.has[b])
                {
                    Vector2 dir = dif / len, perp = new Vector2(-dir.y, dir.x);
                    // rt is the perpendicular that points toward the upper left. That fixes which
                    // edge counts as beam 1 or 2, whichever way the link runs.
                    Vector2 rt = -perp.x + perp.y >= 0 ? perp : -perp;
                    // the board runs between the two trimmed ends
                    float ta = Trim[f.kind[a]], tb = len - Trim[f.kind[b]];
                    // At least 3 tiles of open board are needed between the trims. Circle to
                    // circle (Trim 17 each) needs len ≥ 37, and shorter links draw no boards.
                    if (tb - ta >= 3f)
                    {
                    int minx = Mathf.FloorToInt(Mathf.Min(p0.x, p1.x)) - 6, maxx = Mathf.CeilToInt(Mathf.Max(p0.x, p1.x)) + 6;
                    int miny = Mathf.FloorToInt(Mathf.Min(p0.y, p1.y)) - 6, maxy = Mathf.CeilToInt(Mathf.Max(p0.y, p1.y)) + 6;
                    minx = Mathf.Max(minx, 0); miny = Mathf.Max(miny, 0);
                    maxx = Mathf.Min(maxx, W - 1); maxy = Mathf.Min(maxy, H - 1);
                    f.lx0[l] = (short)minx; f.ly0[l] = (short)miny; f.lx1[l] = (short)maxx; f.ly1[l] = (short)maxy;

                    // the board pixels, each once
                    var done = new HashSet<int>();
                    // Sweeps in half-tile steps, 5 to each side, deduplicating through done. Each
                    // pixel is then re-measured from its centre, so only pixels whose centre lies
                    // inside the trimmed span and within 4.6 of the line are kept.
                    for (float along = ta; along <= tb; along += 0.5f)
                        for (float side = -5f; side <= 5f; side += 0.5f)
                        {
                            int x = Mathf.FloorToInt(p0.x + dir.x * along + perp.x * side);
                            int y = Mathf.FloorToInt(p0.y + dir.y * along + perp.y * side);
                            if (x < 0 || y < 0 || x >= W || y >= H || !done.Add(y * W + x)) continue;
                            float sx = x + 0.5f - p0.x, sy = y + 0.5f - p0.y;
                            float t = sx * dir.x + sy * dir.y, u = sx * rt.x + sy * rt.y;
                            if (t < ta || t > tb || Mathf.Abs(u) > 4.6f) continue;
                            byte beam = (byte)(u > 3.5f ? 1 : (u < -3.5f ? 2 : 0));
                            // Frame pixels are the edges (|u| > 2.5) and a 6-long cross band every
                            // 16 along, starting 5 past the trim; with ta = 17 the bands cover t
                            // in [22, 28) and [38, 44).
                            bool outer = Mathf.Abs(u) > 2.5f || Mathf.Repeat(t - ta - 5f, 16f) < 6f;
                            tx.Add((ushort)x); ty.Add((ushort)y); tt.Add((ushort)Mathf.Clamp(t, 0, 65535));
                            tc.Add((byte)(beam | (outer ? 4 : 0) | (Mathf.Abs(u) <= 2.5f ? 8 : 0)));
                        }

                    // a pile head every 16 tiles along one side, and on every other one a mast beside the board
                    int odd = 0;
                    // With ta = 17 and tb = 100, pile heads fall at 25, 41, 57, 73 and 89. Masts
                    // go on odd = 1 and 3, at 49 and 81, on alternating sides: +rt for odd 1 and
                    // -rt for odd 3.
                    for (float ah = ta + 8f; ah <= tb - 4f; ah += 16f, odd++)
                    {
                        const float span = 8f, beamSide = 5.4f;
                        Vector2 fix = p0 + dir * ah - rt * beamSide;
                        int hx = Mathf.FloorToInt(fix.x), hy = Mathf.FloorToInt(fix.y);
                        // The bounds keep the pile's post and its foam rows inside the world.
                        if (hx >= 4 && hy >= 8 && hx < W - 4 && hy < H - 4)
                        { qx.Add((ushort)hx); qy.Add((ushort)hy); qt.Add((ushort)ah); qk.Add(0); }
                        if ((odd & 1) != 0)
                        {
                            Vector2 fixB = p0 + dir * (ah + 8f) + rt * (((odd >> 1) & 1) == 0 ? 3.2f : -3.2f);
                            hx = Mathf.FloorToInt(fixB.x) - 1; hy = Mathf.FloorToInt(fixB.y);
                            if (hx >= 4 && hy >= 8 && hx < W - 6 && hy < H - 8 && ah + 8f < tb - 3f)
                            { qx.Add((ushort)hx); qy.Add((ushort)hy); qt.Add((ushort)(ah + span)); qk.Add(1); }
                        }
                    }
                    f.pCount[l] = tx.Count - f.pStart[l];
                    f.qCount[l] = qx.Count - f.qStart[l];
                    }
                }
            }
            f.px = tx.ToArray(); f.py = ty.ToArray(); f.pt = tt.ToArray(); f.pc = tc.ToArray();
            f.qx = qx.ToArray(); f.qy = qy.ToArray(); f.qt = qt.ToArray(); f.qk = qk.ToArray();

            // The water, on a half-tile grid: the distance from every node and board.
            int hw = f.hw = (W + 1) / 2, hh = f.hh = (H + 1) / 2;
            // Each cell covers a 2×2 block of tiles, and an orthogonal step costs 2 (1 per tile),
            // so values read roughly in tiles. 4000 stands for "no structure yet".
            var d0 = new int[hw * hh];
            for (int i = 0; i < d0.Length; i++) d0[i] = 4000;
            for (int i = 0; i < N; i++)
            {
                if (!f.has[i]) continue;
                // Circles and diamonds zero a disc of radius rd cells; hubs and quays zero the
                // whole square. The rows reach 2 cells further below, toward the front face and
                // piles.
                int rd = RBig[f.kind[i]] / 2 + 1;
                int cx = f.cx[i] / 2, cy = f.cy[i] / 2;
                for (int gy = Mathf.Max(0, cy - rd - 2); gy <= Mathf.Min(hh - 1, cy + rd); gy++)
                    for (int gx = Mathf.Max(0, cx - rd); gx <= Mathf.Min(hw - 1, cx + rd); gx++)
                        if (f.kind[i] >= KHub || (gx - cx) * (gx - cx) + (gy - cy) * (gy - cy) <= rd * rd)
                            d0[gy * hw + gx] = 0;
            }
            for (int i = 0; i < f.px.Length; i++) d0[(f.py[i] / 2) * hw + (f.px[i] / 2)] = 0;
            // A forward and a backward chamfer pass (2 straight, 3 diagonal) spread the zeros
            // outward to every cell.
            for (int y = 0; y < hh; y++)
                for (int x = 0; x < hw; x++)
                {
                    int i = y * hw + x, v = d0[i];
                    if (x > 0) v = Mathf.Min(v, d0[i - 1] + 2);
                    if (y > 0)
                    {
                        v = Mathf.Min(v, d0[i - hw] + 2);
                        if (x > 0) v = Mathf.Min(v, d0[i - hw - 1] + 3);
                        if (x < hw - 1) v = Mathf.Min(v, d0[i - hw + 1] + 3);
                    }
                    d0[i] = v;
                }
            for (int y = hh - 1; y >= 0; y--)
                for (int x = hw - 1; x >= 0; x--)
                {
                    int i = y * hw + x, v = d0[i];
                    if (x < hw - 1) v = Mathf.Min(v, d0[i + 1] + 2);
                    if (y < hh - 1)
                    {
                        v = Mathf.Min(v, d0[i + hw] + 2);
                        if (x > 0) v = Mathf.Min(v, d0[i + hw - 1] + 3);
                        if (x < hw - 1) v = Mathf.Min(v, d0[i + hw + 1] + 3);
                    }
                    d0[i] = v;
                }

            f.shelf = new byte[hw * hh]; f.deep = new byte[hw * hh];
            for (int y = 0; y < hh; y++)
                for (int x = 0; x < hw; x++)
                {
                    int i = y * hw + x;
                    float d = d0[i];
                    // two noises push the shoreline in and out
                    float rx = x * 2f, ry = y * 2f;
                    // Two noise layers move the shoreline by up to about ±11 and ±4 tiles.
                    float pull = (Noise(rx / 46f + 9f, ry / 46f) - 0.5f) * 22f
                               + (Noise(rx / 13f, ry / 13f + 40f) - 0.5f) * 8f;
                    float s = d + pull;
                    // A value past 60 is stored as 255, meaning "no shelf"; Paint then falls
                    // through to the deep classes.
                    f.shelf[i] = s > 60f ? (byte)255 : (byte)Mathf.Clamp(Mathf.RoundToInt(s), 0, 254);
                    float q = Noise(rx / 170f, ry / 170f + 77f) * 0.7f + Noise(rx / 60f + 50f, ry / 60f) * 0.3f;
                    // Deep class 2 needs distance > 64 and q > 0.6, class 1 needs > 50 and q >
                    // 0.5, and class 0 stays transparent.
                    int cls = d > 64f && q > 0.6f ? 2 : (d > 50f && q > 0.5f ? 1 : 0);
                    // The tide phase 0..3 goes into bits 4–5 so nearby cells breathe out of step.
                    int tide = (int)(Noise(rx / 90f + 5f, ry / 90f + 5f) * 4f) & 3;
                    f.deep[i] = (byte)(cls | (tide << 4));
                }
            return f;
        }

        // ---- Build and Apply ----

        int lastKey = int.MinValue;
        /// <summary>
        /// Forces a repaint on the next Tick even within the same key.
        /// </summary>
        bool dirty = true;
        int hovered = -1;
        /// <summary>
        /// Tiles a board advances per key when laid to a node just bought; FrameSpeed is the same
        /// for frames run out to newly opened nodes.
        /// </summary>
        public static float LaySpeed = 14f;
        public static float FrameSpeed = 16f;

        /// <summary>
        /// The offset of node shadows, in tiles; the board shadows use their own fixed +3, -4.
        /// </summary>
        public static int ShX = 3, ShY = -4;

        public static bool SeaOn = true;
        public static bool Drift = true;
        public static bool Folk = true;

        /// <summary>
        /// The face alpha given to dark tiles in Style.
        /// </summary>
        public static float DarkFace = 0.5f;

        public static int Flotsam = 44;
        public static int Gulls = 7;

        /// <summary>
        /// Shelf distances below ShelfIn paint the lit shelf, and those below ShelfOut (plus up to
        /// 4 with the tide) paint the outer band.
        /// </summary>
        public static float ShelfIn = 9f;
        public static float ShelfOut = 25f;
        /// <summary>
        /// FoamShare is the fraction of foam spots shown at a time, FolkShare the fraction of links
        /// that carry a walker, and FolkSpeed the walkers' speed in tiles per second.
        /// </summary>
        public static float FoamShare = 0.45f;
        public static float FolkShare = 0.7f;
        public static float FolkSpeed = 7f;

        public override void Build(RectTransform root, RectTransform content, SkillTreeAsset tree,
                          IReadOnlyList<SkillTreeTile> tiles)
        {
            // The field is rebuilt only when the tree object is gone, its version changed, or its
            // node count no longer matches.
            if (cached == null || cached.tree == null || cached.tree.treeVersion != tree.treeVersion
                || cached.N != tree.nodes.Length + 1)
            { cached = Make(tree); }
            f = cached;

            // Maps node index to its tile. Index N - 1 (home) never gets one, because only real
            // node ids are looked up.
            tileOf = new SkillTreeTile[f.N];
            var at = new Dictionary<string, int>();
            for (int i = 0; i < tree.nodes.Length; i++) at[tree.nodes[i].id] = i;
            foreach (SkillTreeTile t in tiles)
                if (t != null && t.Node != null && at.TryGetValue(t.Node.id, out int i)) tileOf[i] = t;

            nState = new byte[f.N]; nPrev = new byte[f.N]; lState = new byte[f.L];
            // Every effect timestamp starts at -1, which NodeNow and LinkReach read as idle.
            popAt = Filled(f.N); hitAt = Filled(f.N); rimAt = Filled(f.N); dropAt = Filled(f.N);
            fxStart = Filled(f.L);
            fxFromChild = new bool[f.L]; fxPrev = new byte[f.L]; fxSpeed = new float[f.L];
            offY = new int[f.N];

            var go = new GameObject("Jetties", typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(root, false);
            image = go.AddComponent<RawImage>();
            // With raycasts off, clicks pass through the painted water to the tiles.
            image.raycastTarget = false;
            var rt = image.rectTransform;
            // Anchored at the parent's centre, which Tick's anchoredPosition is measured from.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
        }

        static float[] Filled(int n) { var x = new float[n]; for (int i = 0; i < n; i++) x[i] = -1f; return x; }

        public override void Destroy() { if (tex != null) UnityEngine.Object.Destroy(tex); tex = null; }

        // Clears the running effects.
        public override void Quiet()
        {
            // Every timestamp is reset to -1 so nodes and links show their current state at once.
            // The null check skips this when Build has not run.
            chips.Clear(); splashes.Clear(); kicks.Clear(); swells.Clear();
            if (popAt != null) for (int k = 0; k < f.N; k++) popAt[k] = hitAt[k] = rimAt[k] = dropAt[k] = -1f;
            if (fxStart != null) for (int l = 0; l < f.L; l++) fxStart[l] = -1f;
            dirty = true;
        }

        /// <summary>
        /// Turns tile states into node and link states. nState is first copied to nPrev, so Bought
        /// can tell what a node looked like before this call.
        /// </summary>
        public override void Apply(SaveData save)
        {
            if (f == null) return;
            int home = f.N - 1;
            Array.Copy(nState, nPrev, f.N);
            for (int i = 0; i < f.N; i++)
            {
                // Home is always drawn maxed.
                if (i == home) { nState[i] = SMaxed; continue; }
                SkillTreeTile t = tileOf[i];
                // A missing tile, a rift or a dark tile draws as dark; Reachable draws dull;
                // Purchasable draws as buyable.
                nState[i] = t == null || !f.has[i] || t.Dark ? SDark
                    : (t.State == NodeState.Maxed ? SMaxed : t.State == NodeState.Owned ? SOwned
                    : t.State == NodeState.Purchasable ? SBuy : t.State == NodeState.Reachable ? SDull : SDark);
            }
            for (int l = 0; l < f.L; l++)
            {
                byte s = nState[f.lChild[l]];
                // A link takes its child's state: 3 maxed, 2 owned, 1 any visible state short of
                // owned (only the frame is drawn), and 0 dark.
                lState[l] = s == SMaxed ? (byte)3 : s == SOwned ? (byte)2 : s != SDark ? (byte)1 : (byte)0;
            }
            dirty = true;
        }

        public override void Style(SkillTreeTile tile, SaveData save)
        {
            // Tiles whose face is dark keep the face at DarkFace alpha and hide the rim. Reachable
            // tiles grey their icon and art to 0.6.
            if (tile.LabWave != null) tile.LabWave.gameObject.SetActive(false);   // the water is painted here instead
            if (tile.Dark)
            {
                if (tile.LabFace != null) { Color c = tile.LabFace.color; c.a = DarkFace; tile.LabFace.color = c; }
                if (tile.LabRim != null) { Color c = tile.LabRim.color; c.a = 0f; tile.LabRim.color = c; }
                return;
            }
            if (tile.State == NodeState.Reachable)
            {
                Color c = new Color(0.6f, 0.6f, 0.6f);
                if (tile.LabIcon != null) tile.LabIcon.color = c;
                if (tile.LabArt != null) tile.LabArt.color = c;
                if (tile.LabBaseArt != null) tile.LabBaseArt.color = c;
            }
        }

        /// <summary>
        /// Starts the purchase effects as timestamps. An unlock drops a whole jetty with chips,
        /// ripples and a shake; a normal purchase makes a bounce and optional rim sweep. Links into
        /// the node are laid from its end, and links to newly opened nodes run out from the parent.
        /// </summary>
        public override void Bought(SkillTreeTile tile, List<SkillTreeTile> opened, bool unlock)
        {
            if (f == null) return;
            int node = Array.IndexOf(tileOf, tile);
            if (node < 0) return;

            float now = WaterTD.ArtPipeline.VisualClock.Now;
            // nPrev holds the state before the latest Apply, so this is true when the node was not
            // yet owned before it.
            bool buildAny = nPrev[node] < SOwned;
            var openedNodes = new HashSet<int>();
            if (opened != null)
                foreach (SkillTreeTile t in opened) { int j = Array.IndexOf(tileOf, t); if (j >= 0) openedNodes.Add(j); }
            Vector2 o = new Vector2(f.cx[node], f.cy[node]);
            int big = RBig[f.kind[node]];
            float landsAt = now;

            // Seeded by node index, so each node throws the same chip pattern every time.
            var dust = new System.Random(node * 7 + 3);
            if (unlock)
            {
                dropAt[node] = now;
                // the jetty lands after eight keys
                float built = now + 8 * Key;
                // Boards to opened nodes wait until one key after the landing.
                landsAt = built + Key;
                kicks.Add(built);
                // Two ripples, the second 0.45 s later, sized 22 tiles past the jetty radius.
                swells.Add((tile, big + 22f, built, 1.8f, 3.2f, 1f));
                swells.Add((tile, big + 22f, built + 0.45f, 1.6f, 2.4f, 0.8f));
                // 22 foam chips (rim = true, 3×3) ring the landing at the jetty edge, and 10 wood
                // chips (2×2) fly from further in; each angle is jittered within its slice.
                for (int s = 0; s < 22; s++)
                {
                    float a = (s + (float)dust.NextDouble() * 0.8f) / 22 * 2f * Mathf.PI;
                    Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    chips.Add((o + dir * (big - 2), dir, 16f + (float)dust.NextDouble() * 26f, built, 3, true));
                }
                for (int s = 0; s < 10; s++)
                {
                    float a = (s + (float)dust.NextDouble() * 0.8f) / 10 * 2f * Mathf.PI;
                    Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    chips.Add((o + dir * (big - 8), dir, 20f + (float)dust.NextDouble() * 30f, built, 2, false));
                }
            }
            else
            {
                hitAt[node] = now;
                if (buildAny) rimAt[node] = now;
                // A purchase that builds the node or opens others throws 9 chips, otherwise 6.
                bool heavy = buildAny || openedNodes.Count > 0;
                int n = heavy ? 9 : 6;
                for (int s = 0; s < n; s++)
                {
                    float a = (s + (float)dust.NextDouble() * 0.8f) / n * 2f * Mathf.PI;
                    Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    chips.Add((o + dir * (big - 4), dir, 8f + (float)dust.NextDouble() * 12f, now, 2, false));
                }
            }
            for (int l = 0; l < f.L; l++)
            {
                // The board into the bought node is laid from the child's end at LaySpeed. fxPrev
                // = 1 shows the frame ahead of the head.
                if (f.lChild[l] == node && buildAny) { fxStart[l] = now; fxFromChild[l] = true; fxPrev[l] = 1; fxSpeed[l] = LaySpeed; }
                else if (openedNodes.Contains(f.lChild[l]))
                {
                    // A frame runs from the parent at FrameSpeed. fxPrev = 0 keeps the ground
                    // ahead of the head empty.
                    fxStart[l] = landsAt; fxFromChild[l] = false; fxPrev[l] = 0; fxSpeed[l] = FrameSpeed;
                    // the opened node pops when the board reaches it
                    int end = f.lChild[l];
                    // With 60 tiles between trims and FrameSpeed 16, ceil(3.75) = 4 keys after
                    // landsAt. When several links open the same node, the earliest time is kept.
                    float len = Mathf.Max(0f, f.lLen[l] - Trim[f.kind[f.lParent[l]]] - Trim[f.kind[end]]);
                    float atPost = landsAt + Mathf.Ceil(len / FrameSpeed) * Key;
                    if (popAt[end] < 0f || atPost < popAt[end]) popAt[end] = atPost;
                }
            }
            dirty = true;
        }

        /// <summary>
        /// Keeps the texture sized and placed around the visible area and decides whether Paint
        /// runs. Afterwards it moves each tile by its jetty's vertical offset and feeds pending
        /// swells into the sea ripples.
        /// </summary>
        public override void Tick(in TreeLab.Frame frame)
        {
            if (f == null || image == null) return;
            panelRt = frame.panel;
            int h = frame.hovered != null ? Array.IndexOf(tileOf, frame.hovered) : -1;
            if (h != hovered) { hovered = h; dirty = true; }

            Rect v = frame.visible;
            // The visible rect is converted into world tiles relative to the field origin.
            int minx = Mathf.FloorToInt(v.xMin - f.origin.x), miny = Mathf.FloorToInt(v.yMin - f.origin.y);
            int maxx = Mathf.CeilToInt(v.xMax - f.origin.x), maxy = Mathf.CeilToInt(v.yMax - f.origin.y);
            const int margin = 64;
            // Covers the view plus 64 tiles each side, rounded up to a multiple of 16 and clamped
            // to 64..4096.
            int w = (maxx - minx + 2 * margin + 15) / 16 * 16, hgt = (maxy - miny + 2 * margin + 15) / 16 * 16;
            w = Mathf.Clamp(w, margin, 4096); hgt = Mathf.Clamp(hgt, margin, 4096);

            // The buffer is re-centred when the view comes within 8 tiles of its edge.
            bool resize = minx < bx + 8 || miny < by + 8 || maxx > bx + bw - 8 || maxy > by + bh - 8;
            if (tex == null || w != bw || hgt != bh)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                bw = w; bh = hgt;
                tex = new Texture2D(bw, bh, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "TreeLabJetties" };
                buf = new Color32[bw * bh];
                shade = new bool[bw * bh];
                image.texture = tex;
                resize = true;
            }
            // Shakes fire once their time arrives, but only if less than 0.2 s late; older ones
            // are dropped without shaking.
            for (int i = kicks.Count - 1; i >= 0; i--)
                if (frame.now >= kicks[i])
                { if (panelRt != null && frame.now - kicks[i] < 0.2f) WaterTD.Game.ScreenShake.KickUi(panelRt, 4f, 0.35f); kicks.RemoveAt(i); }

            int key = Mathf.FloorToInt(frame.now / Key);
            if (resize || dirty || key != lastKey)
            {
                if (resize)
                {
                    // Centres the view inside the buffer. The image is then placed so that pixel
                    // (x, y) sits at world tile origin + (bx + x, by + y).
                    bx = minx - (bw - (maxx - minx)) / 2; by = miny - (bh - (maxy - miny)) / 2;
                    var rt = image.rectTransform;
                    rt.sizeDelta = new Vector2(bw, bh);
                    rt.anchoredPosition = f.origin + new Vector2(bx + bw * 0.5f, by + bh * 0.5f);
                }
                lastKey = key; dirty = false;
                Paint(frame.now, key);
            }
            // the tiles follow their jetty up and down
            for (int k = 0; k < f.N; k++)
            {
                // offY was filled by Paint. LabPlace is called when the offset changes or is
                // non-zero, and that is how a tile settles back to zero.
                SkillTreeTile t = tileOf[k];
                if (t == null) continue;
                Vector2 o = new Vector2(0, offY[k]);
                if (t.LabOffset != o || o != Vector2.zero) { t.LabOffset = o; t.LabPlace(); }
            }
            for (int i = swells.Count - 1; i >= 0; i--)
            {
                var (t, size, started, life, spread, amp) = swells[i];
                float age = frame.now - started;
                // Entries are dropped when the tile is gone, the swell has run its life, or it
                // starts more than 5 s ahead. Future ones wait, and none are added while the sea
                // already holds MaxRipples.
                if (t == null || age >= life || age < -5f) { swells.RemoveAt(i); continue; }
                if (age < 0f || WaterTD.Game.SeaSky.Ripples.Count >= WaterTD.Game.SeaSky.MaxRipples) continue;
                float k = age / life;
                // The front eases out as spread·(1 - (1 - k)²). Strength stays full until k = 0.55
                // and then fades; at k = 0.775 it is half.
                WaterTD.Game.SeaSky.Ripples.Add(new WaterTD.Game.SeaSky.Ripple { screen = t.Rt.position, radiusPx = size * frame.unitPx, front = spread * (1f - (1f - k) * (1f - k)), strength = amp * Mathf.Clamp01((1f - k) / 0.45f) });
            }
        }

        // ---- timing: one frame per key ----

        static int KeyOf(float start, float now) { return Mathf.FloorToInt((now - start) / Key + 0.001f); }

        // ---- painting ----

        Color32[] buf;
        /// <summary>
        /// The shadow mask, set by Shade and blended into buf once, so overlapping shadows darken
        /// only once.
        /// </summary>
        bool[] shade;
        RawImage image;
        Texture2D tex;
        /// <summary>
        /// The field in use, taken from the static cache in Build.
        /// </summary>
        Field f;
        SkillTreeTile[] tileOf;
        /// <summary>
        /// bx and by are the world tile of buffer pixel (0, 0); bw and bh are the buffer size.
        /// </summary>
        int bx, by, bw, bh;
        byte[] nState, nPrev, lState;
        /// <summary>
        /// Start times in seconds for the pop, hit, rim-sweep and drop effects of each node; -1
        /// means idle.
        /// </summary>
        float[] popAt, hitAt, rimAt, dropAt;
        /// <summary>
        /// Per link: the lay start time, whether it runs from the child, the state shown ahead of
        /// the head, and the speed in tiles per key.
        /// </summary>
        float[] fxStart;
        bool[] fxFromChild;
        byte[] fxPrev;
        float[] fxSpeed;
        /// <summary>
        /// Each node's vertical offset this key, in tiles, written by Paint and applied to tiles in
        /// Tick.
        /// </summary>
        int[] offY;
        RectTransform panelRt;
        readonly List<(Vector2 o, Vector2 dir, float range, float start, int grain, bool rim)> chips = new List<(Vector2, Vector2, float, float, int, bool)>();
        readonly List<(int x, int y, float start)> splashes = new List<(int, int, float)>();
        readonly List<float> kicks = new List<float>();
        readonly List<(SkillTreeTile t, float size, float start, float life, float front, float amp)> swells = new List<(SkillTreeTile, float, float, float, float, float)>();

        /// <summary>
        /// Takes world tile coordinates and drops anything outside the buffer.
        /// </summary>
        void Put(int wx, int wy, Color32 c) { int x = wx - bx, y = wy - by; if (x < 0 || y < 0 || x >= bw || y >= bh) return; buf[y * bw + x] = c; }

        void Shade(int wx, int wy) { int x = wx - bx, y = wy - by; if (x < 0 || y < 0 || x >= bw || y >= bh) return; shade[y * bw + x] = true; }

        /// <summary>
        /// Alpha-composites c at alpha a over under. Over a transparent pixel it returns c with
        /// alpha a. Over opaque W2 (108, 80, 48), ShadowInk at 165 gives (60, 46, 58).
        /// </summary>
        static Color32 Over(Color32 under, Color32 c, int a)
        {
            if (under.a == 0) return new Color32(c.r, c.g, c.b, (byte)a);
            float t = a / 255f, ua = under.a / 255f * (1f - t), ta = t + ua;
            return new Color32((byte)((c.r * t + under.r * ua) / ta), (byte)((c.g * t + under.g * ua) / ta),
                (byte)((c.b * t + under.b * ua) / ta), (byte)Mathf.Min(255, ta * 255));
        }

        /// <summary>
        /// For k ≥ 1 it moves k - 1 of the way toward white (1.35 is 35% lighter); otherwise it
        /// scales each channel. Gold at 0.72 becomes (183, 152, 69). Alpha is always 255.
        /// </summary>
        static Color32 Tone(Color32 c, float k)
        {
            if (k >= 1f)                                              // colour toward white, same hue
                return new Color32((byte)(c.r + (255 - c.r) * (k - 1)), (byte)(c.g + (255 - c.g) * (k - 1)), (byte)(c.b + (255 - c.b) * (k - 1)), 255);
            return new Color32((byte)(c.r * k), (byte)(c.g * k), (byte)(c.b * k), 255);
        }

        /// <summary>
        /// A 2-wide post rising from y - 2 to y + 1, with top colour on the top row and foam at y -
        /// 3, the waterline.
        /// </summary>
        void Pile(int x, int y, int key, int seed, Color32 top, bool splash = false)
        {
            FoamAt(x, y - 3, key, seed, splash);
            Put(x, y - 2, W3); Put(x + 1, y - 2, W3);
            Put(x, y - 1, W2); Put(x + 1, y - 1, W3);
            Put(x, y, W1); Put(x + 1, y, W2);
            Put(x, y + 1, top); Put(x + 1, y + 1, top);
        }

        void FoamAt(int x, int y, int key, int seed, bool big = false)
        {
            // The foam shape cycles every 6 keys with a phase from the seed.
            int shape = (int)(Hash(seed * 3 + 1) * 3f + (key + (int)(Hash(seed) * 6f)) / 6) % 3;
            if (big)
            {
                for (int i = -2; i <= 3; i++) Put(x + i, y, i == 0 || i == 1 ? White : Foam);
                Put(x - 1, y + 1, Foam); Put(x + 2, y + 1, Foam);
                Put(x, y - 1, Foam); Put(x + 1, y - 1, Foam);
                return;
            }
            // Whether a spot shows is re-rolled every 9 keys, and about FoamShare of spots pass.
            // Big splashes return earlier and always show.
            if (Hash(seed * 5 + 2 + (key + (int)(Hash(seed) * 9f)) / 9) > FoamShare) return;
            if (shape == 0)
            {
                Put(x - 1, y, Foam); Put(x, y, White); Put(x + 1, y, White); Put(x + 2, y, Foam);
                Put(x, y - 1, Foam); Put(x + 1, y - 1, Foam); Put(x + 2, y - 1, Foam);
            }
            else if (shape == 1)
            {
                Put(x, y, White); Put(x + 1, y, Foam); Put(x + 2, y, Foam);
                Put(x - 1, y - 1, Foam); Put(x, y - 1, Foam); Put(x + 1, y - 1, White);
            }
            else
            {
                Put(x - 1, y, Foam); Put(x, y, Foam); Put(x + 1, y, White); Put(x + 2, y, White); Put(x + 3, y, Foam);
                Put(x + 1, y - 1, Foam); Put(x + 2, y - 1, Foam);
            }
        }

        /// <summary>
        /// Draws a pole of height pole upward from y and hangs a w×h cloth from its top. The bottom
        /// cloth row is the darker hem. Unless straight, every third pair of columns dips one row,
        /// and the wave moves every 2 keys.
        /// </summary>
        void FlagAt(int x, int y, int pole, int w, int h, Color32 c, int key, int seed, bool straight)
        {
            for (int i = 0; i < pole; i++) Put(x, y + i, i == pole - 1 ? W1 : W3);
            int wave = (key / 2 + seed) % 3;
            Color32 hem = Tone(c, 0.72f);
            // A straight flag (a hovered node passes true) gains one column, as if pulled taut.
            int cols = straight ? w + 1 : w;
            for (int i = 0; i < cols; i++)
            {
                int dip = !straight && i >= 2 && (i / 2 + wave) % 3 == 0 ? -1 : 0;
                for (int j = 0; j < h; j++) Put(x + 1 + i, y + pole - 1 - j + dip, j == h - 1 ? hem : c);
            }
        }

        void LanternAt(int x, int y, int key, int seed)
        {
            for (int i = 0; i < 5; i++) Put(x, y + i, W3);
            // The flicker is re-rolled every 3 keys, and about 22% of rolls come out dim.
            bool dim = Hash(seed * 31 + key / 3) < 0.22f;
            Color32 glow = dim ? LampDim : Lamp;
            for (int i = -1; i <= 1; i++)
            {
                Put(x + i, y + 7, Iron);
                Put(x + i, y + 6, glow);
                Put(x + i, y + 5, i == 0 ? (dim ? Lamp : Cream) : glow);
            }
            Put(x, y + 8, Iron);
        }

        /// <summary>
        /// Three rows of planks, each 2 pixels tall; the top row is shorter and shifted in by one.
        /// </summary>
        void StackAt(int x, int y)
        {
            for (int row = 0; row < 3; row++)
            {
                int sx = x + (row == 2 ? 1 : 0), len = row == 2 ? 5 : 7;
                for (int i = 0; i < len; i++)
                {
                    bool end = i == len - 1;
                    Put(sx + i, y + row * 2 + 1, end ? WLit : W0);
                    Put(sx + i, y + row * 2, end ? W0 : W2);
                }
            }
        }

        /// <summary>
        /// Paints one frame from scratch in layer order: water, drift, shadows (collected in the
        /// mask and blended once), boards, walkers, jetties, gulls and chips. Later layers
        /// overwrite earlier ones. It ends by uploading the buffer.
        /// </summary>
        void Paint(float now, int key)
        {
            Array.Clear(buf, 0, buf.Length);
            Array.Clear(shade, 0, shade.Length);
            Array.Clear(offY, 0, offY.Length);
            int ex = bx + bw, ey = by + bh;

            // the water
            if (SeaOn)
            {
                // The tide steps every 0.8 s; each cell adds its own phase from the deep byte.
                int tide = Mathf.FloorToInt(now / 0.8f);
                for (int y = 0; y < bh; y++)
                {
                    int wy = by + y;
                    // Rows and columns outside the world stay transparent.
                    if (wy < 0 || wy >= f.H) continue;
                    int row = (wy >> 1) * f.hw, at = y * bw;
                    for (int x = 0; x < bw; x++)
                    {
                        int wx = bx + x;
                        if (wx < 0 || wx >= f.W) continue;
                        int c = row + (wx >> 1);
                        int s = f.shelf[c], dp = f.deep[c];
                        if (s < 255)
                        {
                            int ph = (tide + (dp >> 4)) & 3;
                            // Phase 3 is folded to 1, so the outer band widens and narrows through
                            // 0, 1, 2, 1.
                            if (ph == 3) ph = 1;
                            if (s < ShelfIn)
                            {
                                // Sparse flecks: a small share of 5×3 blocks, in about half of the
                                // 15×12 areas.
                                bool fleck = Hash(wx / 5 * 7919 + wy / 3 * 104729) < 0.07f && Hash(wx / 15 * 31 + wy / 12 * 17) < 0.5f;
                                buf[at + x] = fleck ? ShelfA2 : ShelfA;
                                continue;
                            }
                            // The outer band reaches ShelfOut + 0, 2 or 4 depending on the tide.
                            if (s < ShelfOut + ph * 2) { buf[at + x] = ShelfB; continue; }
                        }
                        // Only the low bits hold the depth class; class 0 leaves the pixel
                        // transparent.
                        dp &= 15;
                        if (dp == 1) buf[at + x] = Deep1;
                        else if (dp == 2) buf[at + x] = Deep2;
                    }
                }
            }

            // drifting wood and kelp
            if (Drift)
                for (int q = 0; q < Flotsam; q++)
                {
                    // Each piece has a fixed start and speed from its index, drifts right and
                    // down, and wraps around the world.
                    float sp = 1.2f + Hash(q * 13 + 5) * 1.6f;
                    int x = (int)Mathf.Repeat(Hash(q * 13 + 1) * f.W + now * sp, f.W);
                    int y = (int)Mathf.Repeat(Hash(q * 13 + 2) * f.H - now * sp * 0.35f, f.H);
                    if (x < bx - 8 || x >= ex + 8 || y < by - 8 || y >= ey + 8) continue;
                    // The bob flips every 8 keys, moving the foam wake from one end of a log to
                    // the other.
                    int bob = ((key + q * 5) / 8) & 1;
                    // One piece in three is kelp; the rest are logs 8..11 long.
                    if (q % 3 != 0)
                    {
                        int len = 8 + q % 4;
                        for (int i = 0; i < len; i++)
                        {
                            Put(x + i, y + 2, i < 2 ? WLit : W0);
                            Put(x + i, y + 1, i == len - 1 ? W2 : W0);
                            Put(x + i, y, W2);
                        }
                        if (bob == 0) { Put(x - 1, y, Foam); Put(x - 2, y, Foam); Put(x - 1, y + 1, White); }
                        else { Put(x + len, y, Foam); Put(x + len + 1, y, Foam); Put(x + len, y - 1, Foam); }
                    }
                    else
                    {
                        for (int i = 1; i < 5; i++) Put(x + i, y + 3, Kelp);
                        for (int i = 0; i < 7; i++) { Put(x + i, y + 2, i > 4 ? Kelp2 : Kelp); Put(x + i + bob, y + 1, i > 3 ? Kelp2 : Kelp); }
                        for (int i = 2; i < 6 + bob; i++) Put(x + i, y, Kelp2);
                    }
                }

            // shadows of the boards
            for (int l = 0; l < f.L; l++)
            {
                // Dark links cast shadows only while a lay animation runs across them. Links in
                // state 1 shadow only their frame pixels.
                if (f.pCount[l] == 0 || (lState[l] == 0 && fxStart[l] < 0f)) continue;
                if (f.lx1[l] + 6 < bx || f.lx0[l] - 6 >= ex || f.ly1[l] + 6 < by || f.ly0[l] - 6 >= ey) continue;
                float reach = LinkReach(l, now);
                for (int p = f.pStart[l], pe = p + f.pCount[l]; p < pe; p++)
                {
                    int st = LinkStateAt(l, f.pt[p], reach);
                    if (st != 0 && (st != 1 || (f.pc[p] & 4) != 0)) Shade(f.px[p] + 3, f.py[p] - 4);
                }
            }

            // shadows of the jetties
            for (int k = 0; k < f.N; k++)
            {
                if (!f.has[k]) continue;
                int reachR = RBig[f.kind[k]] + 16;
                if (f.cx[k] + reachR < bx || f.cx[k] - reachR >= ex || f.cy[k] + reachR < by || f.cy[k] - reachR - 8 >= ey) continue;
                // NodeNow gives the state and lift this key; a higher lift throws the shadow
                // further right and down.
                NodeNow(k, now, out byte st, out int off, out _, out _, out bool aloft, out _);
                if (st == SDark) continue;
                bool beams = f.kind[k] == KHub && st < SOwned;
                Stamp sp = StampOf(f.kind[k], st >= SOwned ? RBig[f.kind[k]] : RSmall[f.kind[k]]);
                int sx = ShX + (f.kind[k] >= KHub ? 2 : 1) + off / 2, sy = ShY - (f.kind[k] >= KHub ? 2 : 1) - off / 2;
                for (int y = 0; y < sp.h; y++)
                    for (int x = 0; x < sp.w; x++)
                    {
                        int i = y * sp.w + x;
                        byte cls = sp.cls[i];
                        // Piles never cast shadows, and neither does the front face while the
                        // jetty is aloft.
                        if (cls == 0 || cls > XFront || (aloft && cls == XFront)) continue;
                        if (beams && !Beam(sp, x, y, i)) continue;
                        // About a quarter of 2×2 edge blocks are skipped so the shadow's edge
                        // looks rough.
                        if (cls != XFront && sp.dep[i] == 1 && Hash((f.cx[k] + x) / 2 * 131 + (f.cy[k] + y) / 2 * 71) < 0.25f) continue;
                        Shade(f.cx[k] - sp.ox + x + sx, f.cy[k] - sp.oy + y + sy);
                    }
            }
            // Each shaded pixel is darkened once, however many shapes covered it.
            for (int i = 0; i < shade.Length; i++) if (shade[i]) buf[i] = Over(buf[i], ShadowInk, ShadowA);

            // the boards, their piles and masts
            for (int l = 0; l < f.L; l++)
            {
                if (f.pCount[l] == 0 || f.lx1[l] + 8 < bx || f.lx0[l] - 8 >= ex || f.ly1[l] + 8 < by || f.ly0[l] - 8 >= ey) continue;
                float reach = LinkReach(l, now);
                Color32 arm = f.arm[f.lChild[l]];
                // Dark links with no lay running show every other pile head; others show all of
                // them.
                for (int q = f.qStart[l], qe = q + f.qCount[l]; q < qe; q++)
                    if (f.qk[q] == 0 && (lState[l] != 0 || reach >= 0f || ((q - f.qStart[l]) & 1) == 0))
                        Pile(f.qx[q], f.qy[q], key, q, W0);
                for (int p = f.pStart[l], pe = p + f.pCount[l]; p < pe; p++)
                {
                    int t = f.pt[p], bits = f.pc[p];
                    int st = LinkStateAt(l, t, reach);
                    if (st == 0) continue;
                    // Pixels within 5 tiles of the moving head are painted cream.
                    bool head = reach >= 0f && Mathf.Abs(HeadDist(l, t, reach)) < 5f;
                    int beam = bits & 3;
                    Color32 c;
                    if (st == 1)
                    {
                        if ((bits & 4) == 0) continue;
                        // Frame-only pixels show dark on one beam, light on the other, and darker
                        // between them.
                        c = head ? Cream : beam == 2 ? W3 : beam == 1 ? W0 : (bits & 8) != 0 ? W1 : W2;
                    }
                    else
                    {
                        int run = t / 4;
                        // Full boards alternate 4-long planks, some of the darker ones taking a
                        // seam tone by hash. The beam edges are lit on side 1 and dark on side 2.
                        c = head ? Cream : beam == 2 ? W2 : beam == 1 ? WLit : (run & 1) == 0 ? (Hash(run * 17 + l) < 0.3f ? W1 : WSeam) : W0;
                    }
                    Put(f.px[p], f.py[p], c);
                }
                for (int q = f.qStart[l], qe = q + f.qCount[l]; q < qe; q++)
                {
                    // A mast appears once the board under it has reached state 2 or more.
                    if (f.qk[q] == 0 || LinkStateAt(l, f.qt[q], reach) < 2) continue;
                    int x = f.qx[q], y = f.qy[q];
                    Color32 lit = Tone(arm, 1.35f), dark = Tone(arm, 0.65f);
                    Put(x, y - 1, W3); Put(x + 1, y - 1, W3); Put(x + 2, y - 1, W3);
                    Put(x, y, arm); Put(x + 1, y, arm); Put(x + 2, y, dark);
                    Put(x, y + 1, arm); Put(x + 1, y + 1, arm); Put(x + 2, y + 1, dark);
                    Put(x, y + 2, lit); Put(x + 1, y + 2, lit); Put(x + 2, y + 2, arm);
                    // Maxed links hang a lantern on every other mast, flickering like LanternAt.
                    if (lState[l] == 3 && ((q - f.qStart[l]) & 1) == 0)
                    {
                        bool dim = Hash(q * 31 + key / 3) < 0.22f;
                        Put(x, y + 5, Iron); Put(x + 1, y + 5, Iron); Put(x + 2, y + 5, Iron);
                        for (int r = 3; r <= 4; r++)
                        {
                            Put(x, y + r, dim ? LampDim : Lamp);
                            Put(x + 1, y + r, dim ? Lamp : Cream);
                            Put(x + 2, y + r, dim ? LampDim : Lamp);
                        }
                    }
                }
                // The lay ends once the head is 8 tiles past the far end. That returns the link to
                // its plain state and lets walkers onto it.
                if (reach >= 0f && reach > f.lLen[l] + 8f) fxStart[l] = -1f;
            }

            // folk walking the finished boards
            if (Folk)
                for (int l = 0; l < f.L; l++)
                {
                    // Walkers use only owned or maxed links with no lay running, about FolkShare
                    // of them by hash, and need at least 24 tiles of walkable board.
                    if (lState[l] < 2 || fxStart[l] >= 0f || Hash(l * 91 + 7) > FolkShare) continue;
                    int pa = f.lParent[l], ch = f.lChild[l];
                    float near = Trim[f.kind[pa]] + 4f, far = f.lLen[l] - Trim[f.kind[ch]] - 4f;
                    if (far - near < 24f) continue;
                    float span = far - near;
                    // A ping-pong walk with period 2·span, started at a phase hashed from the
                    // link.
                    float walk = Mathf.Repeat(now * FolkSpeed + Hash(l * 91 + 8) * span * 2f, span * 2f);
                    float along = near + (walk < span ? walk : 2f * span - walk);
                    int x = Mathf.RoundToInt(f.cx[pa] + (f.cx[ch] - f.cx[pa]) * along / f.lLen[l]) - 2;
                    // The figure bobs one row every 3 keys, out of step between links.
                    int y = Mathf.RoundToInt(f.cy[pa] + (f.cy[ch] - f.cy[pa]) * along / f.lLen[l]) - 1 + ((key / 3 + l) & 1);
                    if (x < bx - 8 || x >= ex + 8 || y < by - 8 || y >= ey + 8) continue;
                    Color32 shirt = Shirts[l % Shirts.Length], hair = Hairs[l / 3 % Hairs.Length];
                    // The walker's shadow row is a fixed blend over W2, not over whatever is
                    // beneath it.
                    for (int i = 1; i <= 5; i++) Put(x + i, y - 1, Over(W2, ShadowInk, ShadowA));
                    for (int i = 0; i < 5; i++)
                    {
                        Put(x + i, y, i == 4 ? Tone(shirt, 0.7f) : shirt);
                        Put(x + i, y + 1, i == 4 ? Tone(shirt, 0.7f) : i == 0 ? Tone(shirt, 1.25f) : shirt);
                    }
                    for (int i = 1; i < 4; i++)
                    {
                        Put(x + i, y + 2, i == 3 ? Tone(hair, 0.75f) : hair);
                        Put(x + i, y + 3, i == 1 ? Tone(hair, 1.3f) : hair);
                        Put(x + i, y + 4, hair);
                    }
                }

            // the jetties
            for (int k = 0; k < f.N; k++)
            {
                // Rifts have no jetty at all.
                if (!f.has[k]) continue;
                int kind = f.kind[k];
                int reachR = RBig[kind] + 16;
                if (f.cx[k] + reachR < bx || f.cx[k] - reachR >= ex || f.cy[k] + reachR < by || f.cy[k] - reachR - 8 >= ey)
                {
                    // Off-screen nodes still run NodeNow, so their timers expire and their tiles
                    // still move.
                    NodeNow(k, now, out _, out int offOut, out _, out _, out _, out _);
                    offY[k] = offOut;
                    continue;
                }
                NodeNow(k, now, out byte st, out int off, out bool flash, out int piles, out bool aloft, out float rim);
                offY[k] = off;
                int x0 = f.cx[k], y0 = f.cy[k];
                bool hot = k == hovered;
                Stamp big = StampOf(kind, RBig[kind]);
                // Dark, aloft or dropping nodes show pile heads; a drop reveals 4 more per key.
                // While the drop is under way the last three shown splash.
                if (st == SDark || aloft || piles >= 0)
                {
                    int all = big.topX.Length;
                    int n = piles >= 0 ? Mathf.Min(all, piles) : all;
                    for (int i = 0; i < n; i++)
                        Pile(x0 + big.topX[i], y0 + big.topY[i], key, k * 37 + i, W0, piles >= 0 && i >= n - 3 && piles <= all + 2);
                    if (st == SDark) continue;
                }
                bool beams = kind == KHub && st < SOwned;
                Stamp sp = st >= SOwned ? big : StampOf(kind, RSmall[kind]);
                // Home uses stone, reachable nodes the dulled wood, and the rest fresh wood.
                Color32[] pal = kind == KQuay ? Stone : st == SDull ? Dull : Fresh;
                // Maxed circles and diamonds get a gold ring; hubs, quays and other states use the
                // arm colour. Hovering brightens all three ring tones.
                Color32 ring = st == SMaxed && kind != KQuay && kind != KHub ? Gold : f.arm[k];
                Color32 ringMid = ring, ringLit = Tone(ring, hot ? 1.6f : 1.35f), ringDark = Tone(ring, hot ? 0.9f : 0.68f);
                if (hot) ringMid = Tone(ring, 1.25f);
                bool owned = st >= SOwned;
                int ox = x0 - sp.ox, oy = y0 - sp.oy + off;
                for (int y = 0; y < sp.h; y++)
                    for (int x = 0; x < sp.w; x++)
                    {
                        int i = y * sp.w + x;
                        byte cls = sp.cls[i];
                        // While aloft only the top face is drawn, floating over its piles.
                        if (cls == 0 || (aloft && cls >= XFront)) continue;
                        Color32 c;
                        // A hub that is not owned shows its frame. Right of -r/3 the beams use
                        // plain wood tones, and left of it the laid deck uses the palette.
                        if (beams)
                        {
                            if (cls < XFront)
                            {
                                if (!Beam(sp, x, y, i)) continue;
                                if (x - sp.ox > -sp.r / 3)
                                    c = cls == XDark ? W3 : cls == XLit ? W0 : sp.dep[i] <= 3 ? W1 : W2;
                                else c = pal[cls < XRim ? cls : XFill];
                            }
                            else c = pal[cls];
                        }
                        else if (cls >= XRim && cls <= XRimD)
                        {
                            // Rims stay deck-coloured until owned. During a sweep, pixels whose
                            // heading is beyond the swept fraction also stay deck-coloured.
                            if (!owned || (rim >= 0f && sp.ang[i] > rim * 255f)) c = pal[XFill];
                            else if (flash) c = Cream;
                            else c = cls == XRimL ? ringLit : cls == XRim ? ringMid : ringDark;
                        }
                        else if (flash && cls < XFront)
                            c = cls == XDark ? pal[XFill] : cls == XLit ? White : cls == XSeam ? pal[XLit] : Cream;
                        else if (hot && cls == XLit) c = Cream;
                        else c = pal[cls];
                        Put(ox + x, oy + y, c);
                    }
                if (aloft) continue;
                // Foam at the pile feet stays at the resting position and splashes while the node
                // flashes.
                for (int i = 0; i < sp.footX.Length; i++)
                    FoamAt(x0 - sp.ox + sp.footX[i], y0 - sp.oy + sp.footY[i], key, k * 53 + i, flash);
                int r = sp.r;
                if (kind == KHub)
                {
                    // Owned hubs fly their arm flag; buyable hubs show plank stacks and a cream
                    // flag.
                    if (st >= SOwned) FlagAt(x0 + r - 5, y0 + r - 9 + off, 13, 8, 5, f.arm[k], key, k, hot);
                    else if (st == SBuy)
                    {
                        StackAt(x0 - r + 3, y0 - r + 3);
                        StackAt(x0 + r - 11, y0 - r + 3);
                        StackAt(x0 - r + 3, y0 + r - 9);
                        FlagAt(x0 + r - 4, y0 + r - 8, 11, 7, 4, Cream, key, k, hot);
                    }
                }
                else if (kind != KQuay)
                {
                    // Flags on circles sit 2 in from the rim, on diamonds 6 in, because of the
                    // clipped tips.
                    int fx = kind == KCircle ? r - 2 : r - 6;
                    if (st == SBuy)
                    {
                        StackAt(x0 - (kind == KCircle ? r + 1 : r - 4), y0 - 3 + off);
                        FlagAt(x0 + fx, y0 + 3 + off, 10, 7, 5, Cream, key, k, hot);
                    }
                    else if (st == SMaxed)
                    {
                        FlagAt(x0 + fx, y0 + 3 + off, 10, 7, 5, Gold, key, k, hot);
                        LanternAt(x0 - fx - 1, y0 + 2 + off, key, k);
                    }
                }
                else
                {
                    // Home always flies its arm flag, never straightened on hover, and hangs a
                    // lantern.
                    FlagAt(x0 + r - 5, y0 + r - 9, 13, 8, 5, f.arm[k], key, k, false);
                    LanternAt(x0 - r + 4, y0 + r - 10, key, k);
                }
            }

            // gulls
            if (Drift)
                for (int g = 0; g < Gulls; g++)
                {
                    // Gulls fly right and up at 11..18 tiles per second and wrap around the world.
                    float sp = 11f + Hash(g * 29 + 3) * 7f;
                    int x = (int)Mathf.Repeat(Hash(g * 29 + 1) * f.W + now * sp, f.W);
                    int y = (int)Mathf.Repeat(Hash(g * 29 + 2) * f.H + now * sp * 0.4f, f.H);
                    if (x < bx - 12 || x >= ex + 12 || y < by - 12 || y >= ey + 12) continue;
                    // Wings flap every 4 keys.
                    int flap = (key + g * 3) / 4 % 2 == 0 ? 1 : 0;
                    for (int i = -2; i <= 3; i++)
                    {
                        int sx = x + i + 6 - bx, sy = y - 9 - by;
                        // The gull's shadow is blended directly, 6 right and 9 below, on top of
                        // everything drawn so far.
                        if (sx >= 0 && sy >= 0 && sx < bw && sy < bh) buf[sy * bw + sx] = Over(buf[sy * bw + sx], ShadowInk, ShadowA);
                    }
                    Color32 grey = C(200, 210, 220), tip = C(90, 96, 108);
                    Put(x, y, White); Put(x + 1, y, White);
                    Put(x, y - 1, grey); Put(x + 1, y - 1, grey);
                    Put(x - 1, y + flap, White); Put(x - 2, y + flap * 2, grey); Put(x - 3, y + flap * 2, tip);
                    Put(x + 2, y + flap, White); Put(x + 3, y + flap * 2, grey); Put(x + 4, y + flap * 2, tip);
                }

            // chips flying off a purchase
            for (int i = chips.Count - 1; i >= 0; i--)
            {
                var (o, dir, range, start, grain, rim) = chips[i];
                // k counts keys since the chip started. Foam chips live 8 keys, wood chips 6, and
                // each ends with a foam dot on its last key.
                int k = KeyOf(start, now), life = rim ? 8 : 6;
                if (k >= life + 1) { chips.RemoveAt(i); continue; }
                if (k < 0) continue;
                float t = Mathf.Min(1f, (k + 1) / (float)life);
                // Travel eases out. A wood chip at k = 2 of 6 has t = 0.5, has covered 0.75 of its
                // range, and hops round(4·sin(π/2)) = 4 tiles.
                Vector2 p = o + dir * (range * (1f - (1f - t) * (1f - t)));
                int hop = rim ? 0 : Mathf.RoundToInt(4f * Mathf.Sin(t * Mathf.PI));
                int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y) + hop;
                if (k == life) { Put(x, y, Foam); Put(x + 1, y, Foam); continue; }
                // Foam chips shrink by one pixel from key 5.
                int size = rim && k >= 5 ? grain - 1 : grain;
                for (int a = 0; a < size; a++)
                    for (int b = 0; b < size; b++)
                    {
                        bool edge = a == 0 || b == size - 1;
                        Put(x + b, y + a, rim ? (edge ? Foam : White) : (edge ? W1 : WLit));
                    }
            }

            // Splashes last 3 keys, shown big for the first two.
            for (int i = splashes.Count - 1; i >= 0; i--)
            {
                var (x, y, start) = splashes[i];
                int k = KeyOf(start, now);
                if (k >= 3) splashes.RemoveAt(i);
                else if (k >= 0) FoamAt(x, y, key, i, k < 2);
            }

            // The buffer matches the texture's RGBA32 size exactly; Apply(false) uploads without
            // building mipmaps.
            tex.SetPixelData(buf, 0, 0);
            tex.Apply(false);
        }

        // How far a board being laid has got, or -1 when none is running.
        float LinkReach(int l, float now)
        {
            // Before its start time a lay reports 0, which is behind every board pixel, so the
            // whole link still shows fxPrev. After k keys the head is (k + 1)·speed past the
            // starting trim.
            if (fxStart[l] < 0f) return -1f;
            int key = KeyOf(fxStart[l], now);
            if (key < 0) return 0f;
            return (key + 1) * fxSpeed[l] + Trim[f.kind[fxFromChild[l] ? f.lChild[l] : f.lParent[l]]];
        }
        /// <summary>
        /// How far a board pixel lies past the head, measured from the end the lay started at; zero
        /// or less means already laid.
        /// </summary>
        float HeadDist(int l, int t, float reach) => (fxFromChild[l] ? f.lLen[l] - t : t) - reach;
        /// <summary>
        /// Laid pixels take the link's current state, and pixels ahead of the head keep fxPrev.
        /// </summary>
        int LinkStateAt(int l, int t, float reach)
        {
            if (reach < 0f) return lState[l];
            if (HeadDist(l, t, reach) <= 0f) return lState[l];
            return fxPrev[l];
        }

        // A node's state and motion this key: its bounce, flash, piles rising, drop and rim sweep.
        void NodeNow(int k, float now, out byte st, out int off, out bool flash, out int piles, out bool aloft, out float rim)
        {
            // Starts from the plain state and layers pop, hit, rim and drop on it, clearing each
            // timestamp once its run ends. Positive off lifts the jetty.
            st = nState[k]; off = 0; flash = false; piles = -1; aloft = false; rim = -1f;
            if (popAt[k] >= 0f)
            {
                int a = KeyOf(popAt[k], now);
                // An opened node stays hidden until its board arrives, then rises 3, 1, dips 1 and
                // settles.
                if (a < 0) st = SDark;
                else if (a == 0) { off = 3; flash = true; }
                else if (a == 1) { off = 1; flash = true; }
                else if (a == 2) off = -1;
                else popAt[k] = -1f;
            }
            if (hitAt[k] >= 0f)
            {
                int b = KeyOf(hitAt[k], now);
                if (b >= 0)
                {
                    // A hit sinks one tile for two keys (flashing on the first), rises one, holds,
                    // and clears after key 6. Its offset adds to any pop.
                    if (b < 2) { off -= 1; flash = b == 0; }
                    else if (b == 2) off += 1;
                    else if (b > 6) hitAt[k] = -1f;
                }
            }
            if (rimAt[k] >= 0f)
            {
                int c = KeyOf(rimAt[k], now);
                if (c > 5) rimAt[k] = -1f;
                else rim = Mathf.Clamp01((c + 1) / 5f);
            }
            if (dropAt[k] >= 0f)
            {
                int d = KeyOf(dropAt[k], now);
                if (d > 12) { dropAt[k] = -1f; return; }
                d = Mathf.Max(d, 0);
                // Pile heads grow 4, 8, ... 40 over keys 0..9 and then all show.
                piles = d <= 9 ? (d + 1) * 4 : -1;
                if (d < 3)
                {
                    // For the first three keys the node keeps its earlier look; an owned look
                    // shows as buyable and a dark one becomes buyable.
                    st = nPrev[k] >= SOwned ? SBuy : nPrev[k];
                    if (st == SDark) st = SBuy;
                    off = 0;
                }
                else if (d < 6) { off = 8; aloft = true; flash = d == 3; }
                else if (d == 6) { off = 5; aloft = true; }
                else if (d == 7) { off = 2; aloft = true; }
                else if (d == 8) { off = 0; flash = true; }
                else if (d == 9) off = -1;
            }
        }
    }
}
