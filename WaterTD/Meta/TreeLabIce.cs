/*
 * Draws a skill tree as pixel-art ice pieces floating on an animated sea, painted on the CPU into
 * a texture that a RawImage shows. Make lays out a Field once per tree version: lobed node
 * outlines, link gutters, Voronoi-cracked floes, water and gap rings, and a half-resolution sea
 * tone map. That Field is kept in a static cache shared by every instance. Build must run first
 * and binds tiles to node indices. Apply turns save states into per-piece and per-link states,
 * Bought queues hits, pulses, swells and chips, and Tick moves the buffer around the visible area
 * and calls Paint at most once per 15fps key unless something is dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>"Ice Sea": the skill tree drawn as ice islands on an animated sea.</summary>
    public sealed class TreeLabIce : TreeLab.Direction
    {
        /// <summary>seconds between frames (15fps).</summary>
        public const float Key = 1f / 15f;
        /// <summary>
        /// Length in seconds of one bob cycle; Paint divides the clock by it, so a piece with spd 2
        /// sways sideways twice per loop while its vertical bob runs once.
        /// </summary>
        public static float LoopSeconds = 20f;
        /// <summary>
        /// Bob amplitudes in pixels by piece kind: node pieces, loose pieces, and everything else
        /// (floes and link pairs both fall to BobFloe). Hub-shaped nodes are never bobbed.
        /// </summary>
        public static float BobNode = 1.2f;
        public static float BobFloe = 1.5f;
        public static float BobLoose = 2.4f;
        /// <summary>
        /// Largest radial drift of a loose piece away from its owner node's centre, in pixels; the
        /// drift swings between 0 and this value.
        /// </summary>
        public static float DriftLoose = 3f;
        /// <summary>
        /// Per-key vertical offset added to a bought node: Thump on a plain purchase, Heave on an
        /// unlock; the index is keys since the hit, and the final 0 returns the node to rest.
        /// </summary>
        public static int[] Thump = { -2, -2, -1, 1, 0 };            // hit in and settle, in pixels of height
        public static int[] Heave = { -3, -3, -2, 2, 2, 1, 0 };
        /// <summary>
        /// Jolt magnitudes along the unit direction away from the bought node, indexed by keys
        /// since the hit reached the piece; each axis is rounded to whole pixels.
        /// </summary>
        public static int[] Jolt = { 2, 2, 1, 1, 0 };                // jolt of a piece reached by a hit
        /// <summary>Units of distance per key before a hit reaches a piece.</summary>
        public static float HitSpeed = 16f;
        /// <summary>How far a hit reaches on a plain rank purchase.</summary>
        public static float ReachRank = 80f;
        /// <summary>
        /// Reach used when a purchase that is not an unlock opens at least one node; it lies
        /// between ReachRank and ReachUnlock.
        /// </summary>
        public static float ReachOpen = 140f;
        /// <summary>How far a hit reaches on an unlock.</summary>
        public static float ReachUnlock = 300f;
        /// <summary>units per second at which opened pieces rise on an unlock.</summary>
        public static float RiseSpeed = 13f;
        /// <summary>
        /// Number of chips sprayed by an unlock; each gets an angular slot of 2π/Chips, jittered
        /// within 80% of the slot.
        /// </summary>
        public static int Chips = 18;
        /// <summary>
        /// Period of a purchasable node's foam beat; with Key at 1/15 s, a 1.6 s lap is 24 keys, of
        /// which the first two are full foam and the next two a checker.
        /// </summary>
        public static float LapSeconds = 1.6f;
        /// <summary>
        /// FoamShare is the fraction of water-ring pixel pairs that can blink foam; FoamOn is the
        /// fraction of each FoamRate cycle that a chosen pair stays lit.
        /// </summary>
        public static float FoamShare = 0.3f;
        public static float FoamOn = 0.1f;
        public static float FoamRate = 0.45f;      // cycles a second
        /// <summary>
        /// Swell bands repeat every SwellGap units along a mostly vertical axis and scroll by
        /// SwellSpeed units per second, moving in whole-unit steps.
        /// </summary>
        public static float SwellGap = 120f;
        public static float SwellSpeed = 3f;
        /// <summary>
        /// Shadow offset in pixels; texture rows count from the bottom, so -3 puts the shadow below
        /// the piece.
        /// </summary>
        public static int ShadowX = 2;             // shadow offset
        public static int ShadowY = -3;
        /// <summary>
        /// Switches off the whole sea stage, piece shadows included; ice, rings, links and effects
        /// still draw.
        /// </summary>
        public static bool SeaOn = true;

        /// <summary>
        /// Pixel class byte: the low four bits index a column of a tone row (fill, speck, lit,
        /// side, second side). Bit 16 marks an outline pixel; bit 32 marks a pixel whose neighbour
        /// two steps away or on a diagonal lies outside the piece.
        /// </summary>
        const int CFill = 0, CSpeck = 1, CLit = 2, CSide = 3, CSide2 = 4, COutline = 16, CNear = 32;
        /// <summary>
        /// Piece kinds and display states; the states are ordered so that tests such as s &gt;=
        /// SOwned cover both owned and maxed.
        /// </summary>
        const byte KNode = 0, KHub = 1, KPair = 2, KFloe = 3, KLoose = 4, SSunk = 0, SDull = 1, SBuy = 2, SOwned = 3, SMaxed = 4;
        /// <summary>
        /// Margin is the smallest buffer side. Cell is the gutter tone stored for seam pixels of a
        /// short link, about halfway along it on the 0..255 scale.
        /// </summary>
        const int Margin = 64, Cell = 128;
        /// <summary>
        /// Layout distances in field pixels. Moat widens the claimed region, HalfLane is a link
        /// lane's half width, GapNode is the band treated as a node's edge, GapJoin is the
        /// seed-distance difference that still forms a gutter, and GapCrack is the difference below
        /// which two floes leave a crack.
        /// </summary>
        const float Moat = 16f, HalfLane = 19f, GapNode = 1.7f, GapJoin = 3.3f, GapCrack = 1.25f, GapPolys = 3f;
        static readonly Color32 Shallow = new Color32(42, 112, 138, 255), Shallow2 = new Color32(52, 128, 152, 255), DeepSea = new Color32(14, 46, 72, 255), SwellInk = new Color32(84, 138, 166, 255), ShadowInk = new Color32(12, 40, 64, 255);
        /// <summary>
        /// Ordered dither thresholds indexed by (row &amp; 3) * 4 + (column &amp; 3); Paint
        /// compares them against the 4-bit tone values of the sea map.
        /// </summary>
        static readonly byte[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
        static readonly Color32 Clear = new Color32(0, 0, 0, 0), SunkLine = new Color32(14, 42, 66, 255), SunkFill = new Color32(22, 58, 86, 255), GhostLine = new Color32(120, 180, 214, 255);
        /// <summary>
        /// A sunk piece shows its fill only on pixels whose stored dither value is below this, so
        /// raising it fills more of the piece.
        /// </summary>
        public static int SunkDither = 8;
        /// <summary>
        /// Five tone rows of five colours, one column per pixel class. Rows 0 to 2 are node pieces
        /// that are reachable, purchasable, and owned or maxed. Rows 3 and 4 are other pieces whose
        /// owner is not owned or is owned.
        /// </summary>
        static readonly Color32[][] Pal = new[]
        {
            new Color32[] { new Color32(118, 158, 186, 255), new Color32(108, 148, 178, 255), new Color32(168, 202, 222, 255), new Color32(46, 84, 116, 255), new Color32(74, 116, 148, 255) },
            new Color32[] { new Color32(158, 198, 220, 255), new Color32(146, 188, 212, 255), new Color32(246, 252, 255, 255), new Color32(50, 94, 128, 255), new Color32(90, 138, 170, 255) },
            new Color32[] { new Color32(236, 245, 250, 255), new Color32(212, 229, 240, 255), new Color32(255, 255, 255, 255), new Color32(106, 152, 188, 255), new Color32(164, 200, 224, 255) },
            new Color32[] { new Color32(102, 144, 174, 255), new Color32( 94, 136, 166, 255), new Color32(148, 186, 208, 255), new Color32(42, 80, 110, 255), new Color32(66, 108, 140, 255) },
            new Color32[] { new Color32(214, 231, 241, 255), new Color32(196, 218, 232, 255), new Color32(248, 252, 255, 255), new Color32(98, 144, 180, 255), new Color32(150, 190, 216, 255) },
        };
        static readonly Color32 White = new Color32(255, 255, 255, 255), Foam = new Color32(214, 236, 244, 255);
        static readonly Color32 Gold = new Color32(255, 212, 96, 255), GoldDark = new Color32(204, 146, 44, 255);
        static readonly Color32 ChipLit = new Color32(250, 253, 255, 255), ChipSide = new Color32(120, 166, 198, 255);
        /// <summary>
        /// Built once at type initialisation; static initialisers run in textual order, so Pal is
        /// already set when MakeTones reads it.
        /// </summary>
        static readonly Color32[][] Tones = MakeTones();
        /// <summary>
        /// Produces fifteen rows: palette row i with warmth j lands at i * 3 + j. Red scales by dim
        /// squared, green by dim and blue by halfway between 1 and dim, so darker variants lose red
        /// fastest. Example: dim 0.87 on (236, 245, 250) gives (178, 213, 233), since the byte
        /// casts truncate.
        /// </summary>
        static Color32[][] MakeTones()
        {
            // three warmths per palette row; the side colours (3 and 4) stay exact.
            float[] dim = { 1f, 0.94f, 0.87f };
            // The index i * 3 + j below relies on dim holding three entries.
            var t = new Color32[Pal.Length * dim.Length][];
            for (int i = 0; i < Pal.Length; i++)
                for (int j = 0; j < dim.Length; j++)
                {
                    var c = new Color32[5];
                    for (int q = 0; q < 5; q++)
                    {
                        Color32 b = Pal[i][q];
                        c[q] = q >= CSide ? b : new Color32((byte)(b.r * dim[j] * dim[j]), (byte)(b.g * dim[j]),
                            (byte)Mathf.Min(255f, b.b * (0.5f + 0.5f * dim[j])), 255);
                    }
                    t[i * 3 + j] = c;
                }
            return t;
        }

        /// <summary>
        /// Built by Make and shared through the static cache; Paint and Bought only read it.
        /// </summary>
        sealed class Field                         // the laid-out island, one piece per thing that can move
        {
            public SkillTreeAsset tree;
            /// <summary>
            /// W and H are the field size in pixels; origin is the floored corner of the tree
            /// bounds, subtracted from tree positions so that field coordinates start at zero.
            /// </summary>
            public int W, H; public Vector2 origin;
            /// <summary>
            /// Per node, with the home hub last: centre, lobe angles sorted ascending with their
            /// radii, reach (largest possible lobe radius plus band), band width, and has, which is
            /// false for rift nodes that get no outline.
            /// </summary>
            public int N; public Vector2[] nc; public float[][] pa, pr; public float[] reach, band; public bool[] has;
            public Color32[] arm; public int[] hubOf;  // each node's own colour, and the island it hangs off

            public int P;                          // piece 0..N-1 is node i; N..P-1 is a loose piece
            /// <summary>
            /// A piece's pixels occupy pStart..pStart+pCount-1 of px, py, cls and bay; its water
            /// ring occupies sStart..sStart+sCount-1 of sx and sy. pOwner is the node whose state
            /// the piece follows.
            /// </summary>
            public int[] pStart, pCount, sStart, sCount, pOwner;
            public byte[] pKind;
            public Vector2[] pc;
            /// <summary>
            /// Inclusive pixel bounds of each piece at rest, used to cull it against the buffer.
            /// </summary>
            public short[] bx0, by0, bx1, by1;
            /// <summary>
            /// Random phases in [0, 1) and a sideways bob speed of 1 or 2 for each piece.
            /// </summary>
            public float[] ph, ph2; public byte[] spd;
            public ushort[] px, py; public byte[] cls, bay;
            public ushort[] sx, sy;

            /// <summary>
            /// hw and hh size the half-resolution grid that tone and warp use.
            /// </summary>
            public int L, hw, hh;                  // links, and the half-resolution sea size
            public int[] lParent, lChild;

            /// <summary>
            /// Gutter pixels of each link occupy jStart..jStart+jCount-1 of jx, jy, jt (position
            /// along the link, 0 to 255) and jl (1 where the pixel above is not gutter); lx0..ly1
            /// are the gutter bounds.
            /// </summary>
            public int[] jStart, jCount; public short[] lx0, ly0, lx1, ly1;
            public ushort[] jx, jy; public byte[] jt, jl;

            public int[] gStart, gCount; public ushort[] gx, gy;   // gap ring around each node

            /// <summary>
            /// One byte per half-resolution cell: tone holds the near-ice shade in its low four
            /// bits and the deep-water shade in its high four; warp holds a noise value that bends
            /// the swell bands.
            /// </summary>
            public byte[] tone, warp;
        }
        Field f;
        IReadOnlyList<SkillTreeTile> tiles;
        /// <summary>
        /// Tile per node index; the home hub's slot stays null, as does any node without a tile.
        /// </summary>
        SkillTreeTile[] tileOf;

        RawImage image;
        Texture2D tex;
        Color32[] buf;
        /// <summary>
        /// Per buffer pixel, true when it lies in some piece's water ring and no ice covers it this
        /// frame; only wet pixels take foam.
        /// </summary>
        bool[] wet;
        /// <summary>
        /// Buffer origin in field pixels and its size; the texture and buf always match bw by bh.
        /// </summary>
        int bx, by, bw, bh;

        /// <summary>
        /// Key index last painted; starting at int.MinValue forces the first paint.
        /// </summary>
        int lastKey = int.MinValue;
        bool dirty = true;
        int hovered = -1;
        /// <summary>
        /// Display state per piece, and per link (0 unbought, 1 owned, 2 maxed), filled by Apply.
        /// </summary>
        byte[] pState, jState;
        /// <summary>
        /// Clock time at which a piece opened by a purchase starts its rise, or -1 while it is not
        /// rising.
        /// </summary>
        float[] riseAt;
        /// <summary>
        /// Per-piece pixel offset and highlight for the current Paint, rebuilt from zero on each
        /// call. hot is 0 for none, 1 for outline highlight, 2 for white flash, and 3 for a ghost
        /// outline on a sunk or rising piece.
        /// </summary>
        int[] offX, offY;
        byte[] hot;
        /// <summary>
        /// Panel from the last Tick, used as the shake target of an unlock; no shake happens before
        /// the first Tick.
        /// </summary>
        RectTransform panelRt;

        /// <summary>
        /// One purchase's impact: the bought node, start time and lifetime in keys. For each piece
        /// it reaches, it stores the piece index, the key delay before the jolt arrives and the
        /// unit direction away from the bought node.
        /// </summary>
        sealed class Hit { public int node; public float start; public bool unlock; public int keys;
            public int[] plate, ks; public float[] ux, uy; }
        readonly List<Hit> hits = new List<Hit>();
        /// <summary>
        /// Link pulses as (link, start, down); a down pulse flashes the whole gutter, while the
        /// other kind travels toward the child.
        /// </summary>
        readonly List<(int, float, bool)> pulses = new List<(int, float, bool)>();
        /// <summary>
        /// Chips as origin, direction, travel distance, start time and square size in pixels.
        /// </summary>
        readonly List<(Vector2 o, Vector2 d, float max, float start, int n)> chips = new List<(Vector2, Vector2, float, float, int)>();
        /// <summary>
        /// Swells as tile, radius in field units, start, duration, front and strength; Tick turns
        /// each into one SeaSky ripple per frame.
        /// </summary>
        readonly List<(SkillTreeTile tile, float r, float start, float dur, float front, float str)> swells
            = new List<(SkillTreeTile, float, float, float, float, float)>();

        public override void Build(RectTransform root, RectTransform content, SkillTreeAsset tree, IReadOnlyList<SkillTreeTile> tiles)
        {
            this.tiles = tiles;
            // The static layout is rebuilt only when it is missing, its tree reference is null,
            // the treeVersion differs, or the node count changed; N counts the extra home hub,
            // hence the + 1.
            if (cached == null || cached.tree == null || cached.tree.treeVersion != tree.treeVersion || cached.N != tree.nodes.Length + 1)
                cached = Make(tree);
            f = cached;

            tileOf = new SkillTreeTile[f.N];
            var byId = new Dictionary<string, int>();
            // Maps node ids to indices, with a repeated id keeping its last index; tiles with no
            // node or an unknown id are left out of tileOf.
            for (int i = 0; i < tree.nodes.Length; i++) byId[tree.nodes[i].id] = i;
            foreach (var t in tiles)
                if (t != null && t.Node != null && byId.TryGetValue(t.Node.id, out int i)) tileOf[i] = t;

            // Sized from the field and zeroed, so until Apply runs every piece and link reads as
            // sunk.
            pState = new byte[f.P]; jState = new byte[f.L];
            riseAt = new float[f.P]; for (int i = 0; i < f.P; i++) riseAt[i] = -1;
            offX = new int[f.P]; offY = new int[f.P]; hot = new byte[f.P];

            // The image is not a raycast target; its centred anchor and pivot let Tick place its
            // centre with anchoredPosition, and its size is set there too.
            var go = new GameObject("Ice", typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(root, false);
            image = go.AddComponent<RawImage>(); image.raycastTarget = false;
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            image.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// Only the texture is released here.
        /// </summary>
        public override void Destroy() { if (tex != null) Object.Destroy(tex); tex = null; }

        public override void Quiet()
        {
            // Drops every queued effect and every pending rise, so the next paint shows each piece
            // in its plain state.
            hits.Clear(); pulses.Clear(); chips.Clear(); swells.Clear();
            if (riseAt != null) for (int i = 0; i < riseAt.Length; i++) riseAt[i] = -1;
            dirty = true;
        }

        public override void Apply(SaveData save)
        {
            // Does nothing before Build.
            if (f == null) return;
            // The home hub is the last node and always shows as maxed.
            int hub = f.N - 1;
            var st = new byte[f.N];
            for (int i = 0; i < f.N; i++)
            {
                if (i == hub) { st[i] = SMaxed; continue; }
                var t = tileOf[i];
                // A node is sunk when it has no tile, is a rift or its tile is dark. Otherwise
                // Maxed, Owned, Purchasable and Reachable map to SMaxed, SOwned, SBuy and SDull,
                // and any other state maps to SSunk.
                st[i] = t == null || !f.has[i] || t.Dark ? SSunk : t.State == NodeState.Maxed ? SMaxed
                    : t.State == NodeState.Owned ? SOwned : t.State == NodeState.Purchasable ? SBuy : t.State == NodeState.Reachable ? SDull : SSunk;
            }
            for (int p = 0; p < f.P; p++)
            {
                byte s = st[f.pOwner[p]];
                // Node pieces take their node's state. Other pieces collapse it: an owned or maxed
                // owner gives SOwned, a purchasable or reachable owner gives SDull, and sunk stays
                // sunk, so these pieces never take the purchasable or gold look.
                pState[p] = p < f.N ? s : s >= SOwned ? SOwned : (byte)(s >= SDull ? SDull : SSunk);
            }
            for (int l = 0; l < f.L; l++)
            {
                byte s = st[f.lChild[l]];
                // A link follows its child: 2 when maxed, 1 when owned, else 0, which Paint treats
                // as unbought.
                jState[l] = (byte)(s == SMaxed ? 2 : s == SOwned ? 1 : 0);
            }
            dirty = true;
        }

        public override void Style(SkillTreeTile tile, SaveData save)
        {
            // Dark tiles are left as they are. Reachable ones have icon and both art images tinted
            // to 62% grey, and every non-dark tile has its wave hidden.
            if (tile.Dark) return;
            if (tile.State == NodeState.Reachable)
            {
                var dull = new Color(0.62f, 0.62f, 0.62f, 1);
                if (tile.LabIcon != null) tile.LabIcon.color = dull;
                if (tile.LabArt != null) tile.LabArt.color = dull;
                if (tile.LabBaseArt != null) tile.LabBaseArt.color = dull;
            }
            if (tile.LabWave != null) tile.LabWave.gameObject.SetActive(false);
        }

        public override void Bought(SkillTreeTile tile, List<SkillTreeTile> opened, bool unlock)
        {
            if (f == null) return;
            // Node index of the bought tile; a tile not in tileOf is ignored.
            int node = System.Array.IndexOf(tileOf, tile);
            if (node < 0) return;
            float now = VisualClock.Now;
            bool openedAny = opened != null && opened.Count > 0;
            // With the defaults: 300 for an unlock, 140 for a purchase that opened nodes, else 80.
            float reach = unlock ? ReachUnlock : openedAny ? ReachOpen : ReachRank;
            var c = f.nc[node];

            var openedNodes = new HashSet<int>();
            if (openedAny) foreach (var q in opened) { int j = System.Array.IndexOf(tileOf, q); if (j >= 0) openedNodes.Add(j); }

            var plate = new List<int>(); var ks = new List<int>(); var ux = new List<float>(); var uy = new List<float>();
            // reach minus band is the largest lobe radius the node could have, so the distances
            // below are measured from just past its outline.
            float open = f.reach[node] - f.band[node];   // the inner radius of the bought node
            int last = 0;
            for (int p = 0; p < f.P; p++)
            {
                // Every non-empty piece except the bought node's own piece is considered,
                // including loose pieces that the bought node owns.
                if (p == node || f.pCount[p] == 0) continue;
                var d = f.pc[p] - c; float dist = d.magnitude;
                if (openedNodes.Contains(f.pOwner[p]))
                {
                    // pieces of an opened node rise on their own clock
                    float delay = unlock ? 2f + Mathf.Max(0f, dist - open) / RiseSpeed : 3f + (p < f.N ? 0 : 1);
                    riseAt[p] = now + delay * Key;
                    last = Mathf.Max(last, Mathf.CeilToInt(delay) + 5);
                    continue;
                }
                // an unlock also reaches the sunk pieces of its own island
                bool step = unlock && pState[p] == SSunk && f.hubOf[f.pOwner[p]] == node;
                if (dist > reach && !step) continue;
                if (pState[p] == SSunk && !step) continue;
                // Arrival delay: with open 33 and HitSpeed 16, a piece 100 units away starts its
                // jolt at key floor(67/16) = 4; pieces within the outline radius start at key 0.
                int k = Mathf.Max(0, Mathf.FloorToInt((dist - open) / HitSpeed));
                plate.Add(p); ks.Add(k);
                // A piece centred on the bought node gets a zero direction, so it only takes the
                // outline highlight.
                var u = dist > 0.001f ? d / dist : Vector2.zero;
                ux.Add(u.x); uy.Add(u.y);
                last = Mathf.Max(last, k + Jolt.Length);
            }
            // The hit lasts until its farthest jolt or rise ends, and for at least one key past
            // the node's own curve: 6 keys for Thump, 8 for Heave.
            hits.Add(new Hit { node = node, start = now, unlock = unlock, keys = Mathf.Max(last, (unlock ? Heave : Thump).Length + 1),
                               plate = plate.ToArray(), ks = ks.ToArray(), ux = ux.ToArray(), uy = uy.ToArray() });

            // Pulses along the link into the bought node, and out toward each node it opened.
            for (int l = 0; l < f.L; l++)
                if (f.lChild[l] == node && jState[l] != SSunk) pulses.Add((l, now, true));
                else if (f.lParent[l] == node && openedNodes.Contains(f.lChild[l])) pulses.Add((l, now, false));

            // Ripple radius just past the node's largest possible outline.
            float r = f.reach[node] + 6f;
            if (unlock)
            {
                // An unlock gets two staggered swells; the second starts 0.45 s later and is
                // weaker.
                swells.Add((tile, r, now, 1.8f, 3.2f, 1f));
                swells.Add((tile, r, now + 0.45f, 1.6f, 2.4f, 0.8f));
                // A spray of chips bursting off the unlocked node.
                var rng = new System.Random(node * 7 + 3);
                for (int i = 0; i < Chips; i++)
                {
                    float ang = (i + (float)rng.NextDouble() * 0.8f) / Chips * 2f * Mathf.PI;
                    var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    // Chips start 6 units inside the outline radius, travel 36 to 106 units, begin
                    // one key later, and are 2 or 3 pixels square.
                    chips.Add((c + dir * (open - 6), dir, 36f + (float)rng.NextDouble() * 70f, now + Key, 2 + rng.Next(2)));
                }
                // The shake needs the panel stored by an earlier Tick.
                if (panelRt != null) ScreenShake.KickUi(panelRt, 4f, 0.35f);
            }
            else
            {
                // A plain purchase swells three keys late, wider and stronger when it opened
                // nodes.
                swells.Add((tile, r, now + 3 * Key, 1.2f, openedAny ? 2.2f : 1.4f, openedAny ? 1f : 0.75f));
                // A purchase that opens another node: a smaller spray of chips.
                if (openedAny)
                {
                    var rng = new System.Random(node * 5 + 1);
                    for (int i = 0; i < 6; i++)
                    {
                        float ang = (i + (float)rng.NextDouble() * 0.8f) / 6f * 2f * Mathf.PI;
                        var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                        // Six chips start 4 units inside the outline radius, travel 14 to 32 units
                        // and are 2 pixels square.
                        chips.Add((c + dir * (open - 4), dir, 14f + (float)rng.NextDouble() * 18f, now + Key, 2));
                    }
                }
            }
            // Forces a paint on the next Tick even within the same key.
            dirty = true;
        }

        // ------------------------------------------------------------------
        public override void Tick(in TreeLab.Frame frame)
        {
            // Does nothing until Build has run.
            if (f == null || image == null) return;

            panelRt = frame.panel;
            // The hovered tile's node index, or -1; a change forces a repaint so the lift and
            // highlight follow the pointer.
            int h = frame.hovered != null ? System.Array.IndexOf(tileOf, frame.hovered) : -1;
            if (h != hovered) { hovered = h; dirty = true; }

            var v = frame.visible;
            // The visible rectangle in field pixels: origin is removed and the edges are widened
            // outward to whole pixels.
            int x0 = Mathf.FloorToInt(v.xMin - f.origin.x), y0 = Mathf.FloorToInt(v.yMin - f.origin.y);
            int x1 = Mathf.CeilToInt(v.xMax - f.origin.x), y1 = Mathf.CeilToInt(v.yMax - f.origin.y);
            // The buffer covers the visible area plus padding, rounded up to 16px steps.
            int bwN = Mathf.Clamp((x1 - x0 + 128 + 15) / 16 * 16, Margin, 4096);
            int bhN = Mathf.Clamp((y1 - y0 + 128 + 15) / 16 * 16, Margin, 4096);

            // Recentres the buffer once the view comes within 8 pixels of any buffer edge; a new
            // texture forces a recentre anyway.
            bool regrow = x0 < bx + 8 || y0 < by + 8 || x1 > bx + bw - 8 || y1 > by + bh - 8;
            // The texture is recreated only when the rounded size changes, so small pans and zoom
            // steps within one 16-pixel step reuse it.
            if (tex == null || bwN != bw || bhN != bh)
            {
                if (tex != null) Object.Destroy(tex);
                bw = bwN; bh = bhN;
                tex = new Texture2D(bw, bh, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "TreeLabIce" };
                buf = new Color32[bw * bh];
                image.texture = tex;
                regrow = true;
            }

            // Animations advance in whole keys of 1/15 s, so Paint runs at most once per key
            // unless the state is dirty or the buffer was recentred.
            int key = Mathf.FloorToInt(frame.now / Key);
            if (regrow || dirty || key != lastKey)
            {
                if (regrow)
                {
                    // Centres the visible span inside the buffer; anchoredPosition puts the image
                    // centre at the buffer's middle, in the same coordinates as the tree
                    // positions.
                    bx = x0 - (bw - (x1 - x0)) / 2; by = y0 - (bh - (y1 - y0)) / 2;
                    var rt = image.rectTransform;
                    rt.sizeDelta = new Vector2(bw, bh);
                    rt.anchoredPosition = f.origin + new Vector2(bx + bw * 0.5f, by + bh * 0.5f);
                }
                // The key is recorded before painting, so later Ticks in the same key skip Paint.
                lastKey = key; dirty = false;
                Paint(frame.now);
            }

            // A button rides on the ice it is sitting on.
            for (int i = 0; i < f.N; i++)
            {
                // Each node tile moves with its piece's current offset, and a sunk piece pins it
                // at zero; LabPlace runs when the offset changes and on every frame while it is
                // non-zero.
                var t = tileOf[i]; if (t == null) continue;
                Vector2 o = pState[i] == SSunk ? Vector2.zero : new Vector2(offX[i], offY[i]);
                if (t.LabOffset != o || o != Vector2.zero) { t.LabOffset = o; t.LabPlace(); }
            }

            for (int i = swells.Count - 1; i >= 0; i--)
            {
                var s = swells[i];
                float age = frame.now - s.start;
                // A swell is dropped once its tile is gone, its duration has passed, or its start
                // lies more than 5 s ahead; one not yet started, or met while SeaSky is full,
                // waits.
                if (s.tile == null || age >= s.dur || age < -5f) { swells.RemoveAt(i); continue; }
                if (age < 0 || SeaSky.Ripples.Count >= SeaSky.MaxRipples) continue;
                float e = age / s.dur;
                // front eases out as 1 - (1 - e)². Strength stays full until the last 45% of the
                // swell and then fades linearly; for example, at e = 0.8 it is 0.2 / 0.45 ≈ 0.44
                // of str.
                var ripple = new SeaSky.Ripple {
                    screen = s.tile.Rt.position, radiusPx = s.r * frame.unitPx,
                    front = s.front * (1 - (1 - e) * (1 - e)), strength = s.str * Mathf.Clamp01((1 - e) / 0.45f)
                };
                SeaSky.Ripples.Add(ripple);
            }
        }

        /// <summary>
        /// Whole keys since start, negative before it; the 0.001 nudge lets a time that float error
        /// puts just short of a key boundary count as that key.
        /// </summary>
        static int KeyOf(float start, float now) => Mathf.FloorToInt((now - start) / Key + 0.001f);

        /// <summary>
        /// Mixes n into an integer and divides its low 24 bits by 2^24, giving a value in [0, 1);
        /// equal inputs give equal outputs, which keeps every hashed pattern fixed from frame to
        /// frame.
        /// </summary>
        static float Hash(int n)
        {
            int h = n * -1640531535;
            h = (h ^ (int)((uint)h >> 15)) * -2048144777;
            return ((h ^ (int)((uint)h >> 13)) & 0xFFFFFF) / 16777216f;
        }

        // ------------------------------------------------------------------
        void Paint(float now)
        {
            // Anything not drawn below stays transparent, including pixels outside the field and
            // open water with no tone.
            System.Array.Clear(buf, 0, buf.Length);
            System.Array.Clear(offX, 0, offX.Length);
            System.Array.Clear(offY, 0, offY.Length);
            System.Array.Clear(hot, 0, hot.Length);
            float t = now / LoopSeconds;

            // stage 1: how much each piece is lifted this frame.
            for (int i = 0; i < f.P; i++)
            {
                // Sunk and rising pieces stay put; hub-kind pieces skip the bob below but can
                // still be moved by hits.
                if (pState[i] == SSunk || riseAt[i] >= 0) continue;
                byte ik = f.pKind[i];
                if (ik != KHub)
                {
                    float amp = ik == KLoose ? BobLoose : ik == KNode ? BobNode : BobFloe;
                    // The sideways bob runs spd cycles per loop with phase ph; the vertical bob
                    // runs once per loop at 80% of the amplitude with its own phase ph2.
                    float ix = amp * Mathf.Sin(2 * Mathf.PI * (t * f.spd[i] + f.ph[i]));
                    float iy = amp * 0.8f * Mathf.Sin(2 * Mathf.PI * (t + f.ph2[i]));
                    if (ik == KLoose)
                    {   // drifting radially away from the node it belongs to
                        var c = f.nc[f.pOwner[i]];
                        var d = f.pc[i] - c; float dm = d.magnitude;
                        if (dm > 0.001f)
                        {
                            // Radial drift cycles twice per loop between 0 and DriftLoose, pushing
                            // the piece away from its owner node's centre.
                            float drift = DriftLoose * (0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * (t * 2 + f.ph2[i])));
                            ix += d.x / dm * drift; iy += d.y / dm * drift;
                        }
                    }
                    // Offsets are rounded to whole pixels so the art stays on the pixel grid.
                    offX[i] = Mathf.RoundToInt(ix);
                    offY[i] = Mathf.RoundToInt(iy);
                }
            }
            // The hovered node, if shown and not rising, drops one row and gets the outline
            // highlight.
            if (hovered >= 0 && hovered < f.N && pState[hovered] != SSunk && riseAt[hovered] < 0)
            { offY[hovered] -= 1; hot[hovered] = 1; }

            // the hits on top of anything else
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                var hit = hits[i];
                int k = KeyOf(hit.start, now);
                if (k < 0 || k > hit.keys) { hits.RemoveAt(i); continue; }
                int[] curve = hit.unlock ? Heave : Thump;
                if (k < curve.Length) offY[hit.node] += curve[k];
                // The bought node flashes white for its first 2 keys, or 3 on an unlock.
                if (k < (hit.unlock ? 3 : 2)) hot[hit.node] = 2;
                var plate = hit.plate; var kss = hit.ks; var ux = hit.ux; var uy = hit.uy;
                for (int j = 0; j < plate.Length; j++)
                {
                    // kk is the key within this piece's jolt; outside 0..Jolt.Length-1 the piece
                    // is untouched.
                    int kk = k - kss[j];
                    if (kk < 0 || kk >= Jolt.Length) continue;
                    int p = plate[j];
                    // Sunk or rising pieces do not move; for two keys they show a ghost outline
                    // instead, unless something else already marked them.
                    if (pState[p] == SSunk || riseAt[p] >= 0)
                    { if (kk < 2 && hot[p] == 0) hot[p] = 3; continue; }
                    offX[p] += Mathf.RoundToInt(ux[j] * Jolt[kk]);
                    offY[p] += Mathf.RoundToInt(uy[j] * Jolt[kk]);
                    // A moving piece gets the outline highlight for the first two keys of its jolt
                    // when nothing else marked it.
                    if (kk < 2 && hot[p] == 0) hot[p] = 1;
                }
            }

            // stage 2a: the sea - shallow and deep tones dithered from the tone field, with swell bands.
            if (SeaOn)
            {
                // The scroll advances one whole unit every 1/SwellSpeed seconds.
                float scroll = Mathf.Floor(now * SwellSpeed);
                for (int y = 0; y < bh; y++)
                {
                    // Rows and columns outside the field stay transparent.
                    int wy = by + y; if (wy < 0 || wy >= f.H) continue;
                    // row indexes the half-resolution grid; dy picks the dither row from the low
                    // two bits of the field row, so the pattern stays fixed to the field while the
                    // buffer moves.
                    int row = (wy >> 1) * f.hw, orow = y * bw, dy = (wy & 3) * 4;
                    for (int x = 0; x < bw; x++)
                    {
                        int wx = bx + x; if (wx < 0 || wx >= f.W) continue;
                        int ax = row + (wx >> 1);
                        byte tn = f.tone[ax];
                        int dither = Bayer4[dy + (wx & 3)];
                        // The near-ice shade is drawn where its 4-bit value beats the pixel's
                        // threshold, so higher values cover more pixels; values of 14 and above
                        // add a checker of the lighter shallow colour.
                        int near = tn & 15, far = tn >> 4;
                        if (near > dither) buf[orow + x] = near >= 14 && ((wx + wy) & 1) == 0 ? Shallow2 : Shallow;
                        else
                        {
                            // band runs mostly down the rows, is tilted slightly by x, bent by
                            // warp and shifted by the scroll. A pixel is on a swell when it falls
                            // in the first 1.3 units of its SwellGap period, has no near tone, and
                            // its 44-unit segment across the band, hashed with the band index,
                            // lands in the 70% kept; this breaks each swell into dashes.
                            float band = wx * 0.16f + wy * 0.98f + f.warp[ax] * 0.45f - scroll;
                            float k = Mathf.Floor(band / SwellGap);
                            if (band - k * SwellGap < 1.3f && near == 0 && Hash(Mathf.FloorToInt((wx * 0.98f - wy * 0.16f) / 44f) * 31 + (int)k * 7) < 0.7f)
                                buf[orow + x] = SwellInk;
                            else if (far > dither) buf[orow + x] = DeepSea;
                        }
                    }
                }

                // stage 2b: each resting piece's shadow, from its edge and side pixels.
                for (int p = 0; p < f.P; p++)
                {
                    int sc = f.pCount[p]; if (sc == 0) continue;
                    if (pState[p] == SSunk || riseAt[p] >= 0) continue;
                    // The 8-pixel margin leaves room for the bob, jolt and shadow offsets.
                    if (f.bx1[p] + 8 < bx || f.bx0[p] - 8 >= bx + bw || f.by1[p] + 8 < by || f.by0[p] - 8 >= by + bh) continue;
                    int sox = offX[p] - bx + ShadowX, soy = offY[p] - by + ShadowY;
                    int i0 = f.pStart[p], i1 = i0 + sc;
                    for (int i = i0; i < i1; i++)
                    {
                        int cl = f.cls[i]; if ((cl & (COutline | CNear)) == 0 && (cl & 15) < CSide) continue;
                        int x2 = f.px[i] + sox, y2 = f.py[i] + soy;
                        if (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh) continue;
                        buf[y2 * bw + x2] = ShadowInk;
                    }
                }
            }

            // stage 3: the ice itself, one shade per piece.
            for (int p = 0; p < f.P; p++)
            {
                int n = f.pCount[p]; if (n == 0) continue;
                byte s = pState[p];
                if (f.bx1[p] + 8 < bx || f.bx0[p] - 8 >= bx + bw || f.by1[p] + 8 < by || f.by0[p] - 8 >= by + bh) continue;
                // rt is the key since the rise began, or 9 for a piece not rising. A rise shows
                // the sunk look before its start and at key 0 (key 0 with a foam outline), then
                // sunk with pixels of bay below 8 in white at key 1, all white one row higher at
                // key 2, and normal colours at key 3. From key 4, riseAt is cleared here, so later
                // stages and frames treat the piece as settled.
                int rt = riseAt[p] >= 0 ? KeyOf(riseAt[p], now) : 9;   // follows its own clock while it comes up
                if (rt >= 4) riseAt[p] = -1;
                if (rt < 0) rt = -2;
                int rox = offX[p] - bx, roy = offY[p] - by;
                if (rt == 2) roy += 1;
                // When the whole moved piece lies inside the buffer, the per-pixel bounds check is
                // skipped.
                bool fits = f.bx0[p] + rox >= 0 && f.bx1[p] + rox < bw && f.by0[p] + roy >= 0 && f.by1[p] + roy < bh;
                int i0 = f.pStart[p], i1 = i0 + n;
                if (s == SSunk || rt == -2 || rt == 0 || rt == 1)
                {
                    // sunk: one outline and a dithered fill, the same for every sunk piece
                    Color32 ln = rt == 0 ? Foam : hot[p] == 3 ? GhostLine : SunkLine;
                    for (int i = i0; i < i1; i++)
                    {
                        Color32 cc;
                        int cl = f.cls[i];
                        if (rt == 1 && f.bay[i] < 8) cc = White;
                        else if ((cl & COutline) != 0) cc = ln;
                        else if (f.bay[i] < SunkDither) cc = SunkFill;
                        else continue;
                        int x2 = f.px[i] + rox, y2 = f.py[i] + roy;
                        if (!fits && (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh)) continue;
                        buf[y2 * bw + x2] = cc;
                    }
                    continue;
                }

                // Tone row by piece kind and owner state, times three, plus a warmth chosen by p %
                // 3 for non-node pieces. An owned node uses row 6; an owned non-node piece 17 uses
                // 4 * 3 + 2 = 14.
                Color32[] colours = Tones[(p < f.N ? (s >= SOwned ? 2 : s == SBuy ? 1 : 0) : (s >= SOwned ? 4 : 3)) * 3 + (p < f.N ? 0 : p % 3)];
                bool mark = s == SMaxed && p < f.N;    // a maxed node's gold outline
                byte heat = hot[p];
                // Outline colour for a marked piece: white on a flash, and on a highlight the
                // owner's arm colour for owned or maxed pieces, else white.
                Color32 lift = heat == 2 ? White : heat == 1 ? (s >= SOwned ? f.arm[f.pOwner[p]] : White) : Clear;
                for (int i = i0; i < i1; i++)
                {
                    int cl = f.cls[i];
                    // Overrides in priority order: the rising white flash, the highlighted
                    // outline, the near-edge on a flash, the gold outline of a maxed node (darker
                    // on side shades), and the lit near-edge fill of a purchasable node.
                    Color32 cc = colours[cl & 15];
                    if (rt == 2) cc = White;   // a piece coming up flashes white as a whole
                    else if (heat != 0 && (cl & COutline) != 0) cc = lift;
                    else if (heat == 2 && (cl & CNear) != 0) cc = White;
                    else if (mark && (cl & COutline) != 0) cc = (cl & 15) >= CSide ? GoldDark : Gold;
                    else if (s == SBuy && p < f.N && (cl & CNear) != 0 && (cl & 15) == 0 && (cl & COutline) == 0) cc = colours[CLit];
                    int x2 = f.px[i] + rox, y2 = f.py[i] + roy;
                    if (!fits && (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh)) continue;
                    buf[y2 * bw + x2] = cc;
                }
            }

            // stage 4: the water ring around each piece, minus whatever ice covers it.
            if (wet == null || wet.Length != buf.Length) wet = new bool[buf.Length];
            System.Array.Clear(wet, 0, wet.Length);
            // First marks every shown piece's water ring at that piece's current offset.
            for (int p = 0; p < f.P; p++)
            {
                int n = f.sCount[p]; if (n == 0 || pState[p] == SSunk) continue;
                if (f.bx1[p] + 8 < bx || f.bx0[p] - 8 >= bx + bw || f.by1[p] + 8 < by || f.by0[p] - 8 >= by + bh) continue;
                int ox = offX[p] - bx, oy = offY[p] - by;
                int i0 = f.sStart[p], i1 = i0 + n;
                for (int i = i0; i < i1; i++)
                {
                    int x2 = f.sx[i] + ox, y2 = f.sy[i] + oy;
                    if (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh) continue;
                    wet[y2 * bw + x2] = true;
                }
            }
            // Then clears every pixel covered by ice at its current offset, so foam never lands on
            // a floe that has drifted over another's ring.
            for (int p = 0; p < f.P; p++)
            {
                int n = f.pCount[p]; if (n == 0 || pState[p] == SSunk) continue;
                if (riseAt[p] >= 0 && KeyOf(riseAt[p], now) < 1) continue;  // still sitting in its old place
                if (f.bx1[p] + 8 < bx || f.bx0[p] - 8 >= bx + bw || f.by1[p] + 8 < by || f.by0[p] - 8 >= by + bh) continue;
                int ox = offX[p] - bx, oy = offY[p] - by;
                int i0 = f.pStart[p], i1 = i0 + n;
                for (int i = i0; i < i1; i++)
                {
                    int x2 = f.px[i] + ox, y2 = f.py[i] + oy;
                    if (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh) continue;
                    wet[y2 * bw + x2] = false;
                }
            }
            // stage 5: the gap ring of an owned node, in a darker shade of its colour.
            for (int p = 0; p < f.N; p++)
            {
                // Only owned or maxed nodes that are not rising show a gap ring; the cull margin
                // is 12 pixels.
                if (pState[p] < SOwned || f.gCount[p] == 0 || riseAt[p] >= 0) continue;
                if (f.bx1[p] + 12 < bx || f.bx0[p] - 12 >= bx + bw || f.by1[p] + 12 < by || f.by0[p] - 12 >= by + bh) continue;
                Color32 col = f.arm[p];
                // The ring darkens the arm colour to 82%, or turns white during a flash; for
                // example, (200, 100, 0) gives (164, 82, 0).
                Color32 gc = hot[p] == 2 ? White : new Color32((byte)(col.r * 0.82f), (byte)(col.g * 0.82f), (byte)(col.b * 0.82f), 255);
                int rox = offX[p] - bx, roy = offY[p] - by;
                int g0 = f.gStart[p], g1 = g0 + f.gCount[p];
                for (int i = g0; i < g1; i++)
                {
                    int x2 = f.gx[i] + rox, y2 = f.gy[i] + roy;
                    if (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh) continue;
                    buf[y2 * bw + x2] = gc;
                }
            }

            // stage 5b: a bought link, in its child's colour.
            for (int l = 0; l < f.L; l++)
            {
                // Gutters are drawn at their laid-out position without piece offsets, and only for
                // bought links.
                if (jState[l] == SSunk || f.jCount[l] == 0 || f.lx1[l] < bx || f.lx0[l] >= bx + bw || f.ly1[l] < by || f.ly0[l] >= by + bh) continue;
                Color32 body = f.arm[f.lChild[l]];
                // Top-row gutter pixels lighten 55% toward white: an arm colour of (200, 100, 0)
                // becomes (230, 185, 140).
                Color32 close = new Color32((byte)(body.r + (255 - body.r) * 0.55f), (byte)(body.g + (255 - body.g) * 0.55f), (byte)(body.b + (255 - body.b) * 0.55f), 255);
                int i0 = f.jStart[l], i1 = i0 + f.jCount[l];
                for (int i = i0; i < i1; i++)
                {
                    int x2 = f.jx[i] - bx, y2 = f.jy[i] - by;
                    if (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh) continue;
                    buf[y2 * bw + x2] = f.jl[i] != 0 ? close : body;
                }
            }

            // stage 6: the pulses along links
            for (int i = pulses.Count - 1; i >= 0; i--)
            {
                // Down pulses whiten the whole gutter for 2 keys.
                var (l, start, down) = pulses[i];
                int k = KeyOf(start, now);
                if (k < 0 || k >= (down ? 2 : 7)) { pulses.RemoveAt(i); continue; }
                Color32 col = f.arm[f.lChild[l]];
                // Outward pulses light tt in (e - 0.6, e] with e = (k + 1) / 4, white on the
                // leading 0.25. At k = 1 that covers up to 0.5, white above 0.25; from k = 6 the
                // window lies past the end and nothing shows.
                float e = (k + 1) / 4f;
                float e0 = e - 0.6f;
                int i0 = f.jStart[l], i1 = i0 + f.jCount[l];
                for (int q = i0; q < i1; q++)
                {
                    float tt = f.jt[q] / 255f;
                    Color32 cc;
                    if (down) cc = White;
                    else { if (tt > e || tt <= e0) continue; cc = tt > e - 0.25f ? White : col; }
                    int x2 = f.jx[q] - bx, y2 = f.jy[q] - by;
                    if (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh) continue;
                    buf[y2 * bw + x2] = cc;
                }
            }

            // stage 7: foam on the wet ring - all of it on a flash, a checker while settling,
            // otherwise a sparse hashed share blinking on a slow cycle.
            float phase = now * FoamRate;
            for (int p = 0; p < f.P; p++)
            {
                int n = f.sCount[p];
                if (n == 0 || pState[p] == SSunk || f.bx1[p] + 8 < bx || f.bx0[p] - 8 >= bx + bw || f.by1[p] + 8 < by || f.by0[p] - 8 >= by + bh) continue;
                // Rising pieces get no foam before key 1, full foam at keys 1 and 2, and a checker
                // at key 3; a flashing node gets full foam.
                int rt = riseAt[p] >= 0 ? KeyOf(riseAt[p], now) : 9;
                if (rt < 1) continue;
                bool melt = rt <= 2 || hot[p] == 2 && p < f.N;
                bool hold = rt == 3;
                if (p < f.N && pState[p] == SBuy && rt == 9)            // a purchasable node's periodic beat
                {
                    // Each purchasable node offsets its lap by ph, converts the position in the
                    // lap into keys, and shows full foam for 2 keys and a checker for the next 2.
                    float global = now / LapSeconds + f.ph[p];
                    int k = Mathf.FloorToInt((global - Mathf.Floor(global)) * LapSeconds / Key);
                    if (k < 2) melt = true;
                    else if (k < 4) hold = true;
                }
                int ox = offX[p] - bx, oy = offY[p] - by;
                int i0 = f.sStart[p], i1 = i0 + n;
                for (int i = i0; i < i1; i++)
                {
                    if (melt) { }
                    else if (hold) { if ((f.sx[i] + f.sy[i] & 1) != 0) continue; }      // checker
                    else
                    {
                        // Consecutive ring pixels pair up. A pair is eligible when its hash is
                        // below FoamShare, and it lights while its own hashed phase sits in the
                        // first FoamOn of each cycle; at 0.45 cycles a second that is about 0.22 s
                        // on in every 2.2 s.
                        int idx = i >> 1;   // pairs stay together
                        if (Hash(idx * 2 + 1) >= FoamShare) continue;
                        float on = phase + Hash(idx * 2);
                        if (on - Mathf.Floor(on) >= FoamOn) continue;
                    }
                    int x2 = f.sx[i] + ox, y2 = f.sy[i] + oy;
                    if (x2 < 0 || y2 < 0 || x2 >= bw || y2 >= bh) continue;
                    // Foam lands only on wet pixels, so ice drawn over a ring is never covered.
                    int at = y2 * bw + x2; if (!wet[at]) continue;
                    buf[at] = Foam;
                }
            }

            // the chips bursting off a purchase
            for (int i = chips.Count - 1; i >= 0; i--)
            {
                var (o, d, max, start, n) = chips[i];
                int k = KeyOf(start, now);
                // A chip lives 10 keys and waits while k is negative.
                if (k >= 10) { chips.RemoveAt(i); continue; }
                if (k < 0) continue;
                // e reaches 1 at key 8 and travel eases out as 1 - (1 - e)²; a chip travelling 60
                // units is about 60 × (1 - 4/9) ≈ 33 units out at key 2.
                float e = Mathf.Min(1f, (k + 1) / 9f);
                var at = o + d * (max * (1f - (1f - e) * (1f - e)));
                int px = Mathf.RoundToInt(at.x) - bx, py = Mathf.RoundToInt(at.y) - by;
                // At key 9 a small foam cross marks where the chip came to rest.
                if (k == 9) { Dot(px, py, Foam); Dot(px - 1, py, Foam); Dot(px + 1, py, Foam); Dot(px, py - 1, Foam); Dot(px, py + 1, Foam); continue; }
                // Draws an n by n square extending right and down from the rounded position, its
                // bottom row and right column in the side colour.
                for (int yy = 0; yy < n; yy++)
                    for (int xx = 0; xx < n; xx++)
                        Dot(px + xx, py - yy, yy == n - 1 || xx == n - 1 ? ChipSide : ChipLit);
            }

            // Uploads the whole buffer and applies it without mipmaps.
            tex.SetPixelData(buf, 0);
            tex.Apply(false);
        }

        void Dot(int x, int y, Color32 c)
        {
            // Writes outside the buffer are ignored.
            if (x < 0 || y < 0 || x >= bw || y >= bh) return;
            buf[y * bw + x] = c;
        }

        static float Noise(float x, float y)
        {
            // Value noise on a 22-unit lattice: corner hashes are blended with smoothstep weights,
            // giving a result in [-4, 4) that is the same for the same input.
            x /= 22f; y /= 22f;
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float tx = x - ix, ty = y - iy;
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
            float h00 = Hash(ix * 7919 + iy * 104729), h10 = Hash((ix + 1) * 7919 + iy * 104729);
            float h01 = Hash(ix * 7919 + (iy + 1) * 104729), h11 = Hash((ix + 1) * 7919 + (iy + 1) * 104729);
            return (Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty) * 2f - 1f) * 4f;
        }

        /// The radius of a node's outline at an angle, on the straight edge between its two nearest lobes.
        static float RadAt(float[] an, float[] r, float ang)
        {
            // lo becomes the last lobe at or before ang, wrapping to the last lobe when ang
            // precedes the first; an must be sorted ascending.
            int n = an.Length, lo = n - 1;
            for (int i = 0; i < n; i++) if (an[i] > ang) { lo = i - 1; break; }
            if (lo < 0) lo = n - 1;
            int hi = (lo + 1) % n;
            float a0 = an[lo], a1 = an[hi];
            // Across the wrap one angle is shifted by 2π, so a0 ≤ ang ≤ a1.
            if (lo == n - 1) { if (ang >= a0) a1 += 2 * Mathf.PI; else a0 -= 2 * Mathf.PI; }
            // Polar form of the chord through the two lobe points: it returns r[lo] at a0 and
            // r[hi] at a1, and the Max keeps the denominator above zero.
            return r[lo] * r[hi] * Mathf.Sin(a1 - a0) / Mathf.Max(0.0001f, r[lo] * Mathf.Sin(ang - a0) + r[hi] * Mathf.Sin(a1 - ang));
        }

        // ------------------------------------------------------------------
        /// <summary>The laid-out field, cached per tree version.</summary>
        static Field cached;
        /// <summary>
        /// Next value in [0, 1) from the builder's seeded generator; every call advances it, so the
        /// order of calls in Make fixes the layout.
        /// </summary>
        static float Rand(ref Builder a) => (float)a.rng.NextDouble();

        /// The nearest two node outlines and the nearest link to a point, and how far the
        /// point lies outside the region they claim.
        static void Probe(float x, float y, ref Builder a)
        {
            // Results start at "nothing near" (1e9 and -1), so a point outside the grid, or with
            // no candidates, reads as far from everything.
            a.kBest = a.k2 = a.lBest = -1; a.eBest = a.e2 = a.dLane = a.reg = 1e9f; a.tLane = 0;
            // Only the point's own 128-pixel cell is searched; Make lists in each cell every node
            // and link that could reach it.
            int cx = (int)(x / 128f), cy = (int)(y / 128f);
            if (cx < 0 || cy < 0 || cx >= a.gw || cy >= a.gh) return;

            var ns = a.nodesIn[cy * a.gw + cx];
            if (ns != null) foreach (int k in ns)
            {
                float vx = x - a.f.nc[k].x, vy = y - a.f.nc[k].y;
                float m = a.f.reach[k] + Moat + 6f;
                float d2 = vx * vx + vy * vy; if (d2 > m * m) continue;
                // d is the signed distance to the outline, negative inside; the nearest node goes
                // to kBest and eBest, the second nearest to k2 and e2.
                float d = Mathf.Sqrt(d2) - RadAt(a.f.pa[k], a.f.pr[k], Mathf.Repeat(Mathf.Atan2(vy, vx), 2 * Mathf.PI));
                if (d < a.eBest) { a.e2 = a.eBest; a.k2 = a.kBest; a.eBest = d; a.kBest = k; }
                else if (d < a.e2) { a.e2 = d; a.k2 = k; }
                // reg is how far the point lies beyond the nearest node band or link lane, and is
                // at or below zero inside one; a point 10 pixels outside an outline with band 11
                // gives -1.
                a.reg = Mathf.Min(a.reg, d - a.f.band[k]);
            }
            var ls = a.linksIn[cy * a.gw + cx];
            if (ls != null) foreach (int j in ls)
            {
                // Projects the point onto the link's line, clamped to the stretch between the
                // outlines; tLane is the 0..1 fraction along that stretch.
                float t = Mathf.Clamp((x - a.la[j].x) * a.lu[j].x + (y - a.la[j].y) * a.lu[j].y, a.lt0[j], a.lt1[j]);
                float dx = a.la[j].x + a.lu[j].x * t - x, dy = a.la[j].y + a.lu[j].y * t - y;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                if (d < a.dLane) { a.dLane = d; a.lBest = j; a.tLane = (t - a.lt0[j]) / Mathf.Max(0.001f, a.lt1[j] - a.lt0[j]); }
            }
            a.reg = Mathf.Min(a.reg, a.dLane - HalfLane);
        }

        /// <summary>
        /// Label 0 is open water, 65534 a gap-ring pixel and 65535 a gutter pixel; any other label
        /// is a piece index plus one.
        /// </summary>
        static int PieceAt(int at, ref Builder a) { int v = a.id[at]; return v > 0 && v < 65534 ? v - 1 : -1; }

        /// The piece beside a pixel, if any - the owner of a water-ring pixel.
        static int NeighbourPiece(int at, ref Builder a)
        { int v; if ((v = PieceAt(at + a.W, ref a)) >= 0) return v; if ((v = PieceAt(at - a.W, ref a)) >= 0) return v;
          // Checks the pixel above, below, left and right in that order; the first piece found
          // owns the pixel, so where pieces meet a ring pixel goes to only one of them.
          if ((v = PieceAt(at - 1, ref a)) >= 0) return v; return PieceAt(at + 1, ref a); }

        static Field Make(SkillTreeAsset tree)
        {
            // The builder carries the generator, grids, label array and probe outputs; it is
            // passed by ref so Probe's results reach Make.
            var a = new Builder { f = new Field { tree = tree } };
            var b = SkillTreeIslands.BoundsOf(tree);
            a.f.origin = new Vector2(Mathf.Floor(b.xMin), Mathf.Floor(b.yMin));
            a.f.W = a.W = Mathf.CeilToInt(b.xMax - a.f.origin.x); a.f.H = Mathf.CeilToInt(b.yMax - a.f.origin.y);
            // The fixed seed makes the same tree give the same layout, as long as Rand calls keep
            // their order.
            int H = a.f.H; a.rng = new System.Random(96);

            // Index N0 is an extra node for the home hub, and "home" names it in byId for link
            // parents and island lookups.
            int N0 = tree.nodes.Length; a.f.N = N0 + 1;
            int N = a.f.N;
            a.f.nc = new Vector2[N]; a.f.pa = new float[N][]; a.f.pr = new float[N][];
            a.f.reach = new float[N]; a.f.band = new float[N]; a.f.has = new bool[N];
            a.f.arm = new Color32[N]; a.f.hubOf = new int[N];
            int home = N0;
            var byId = new Dictionary<string, int>();
            for (int i = 0; i < N0; i++) byId[tree.nodes[i].id] = i;
            byId["home"] = home;
            var kind = new byte[N];

            for (int i = 0; i < N; i++)
            {
                var nd = i < N0 ? tree.nodes[i] : null;
                // Rift nodes get no outline; the home hub always has one.
                a.f.has[i] = nd == null || !SkillTreeRift.Is(nd);
                a.f.nc[i] = (nd != null ? nd.pos : SkillTreeIslands.HomeOf(tree)) - a.f.origin;
                var shape = nd != null ? SkillTreeLayout.TileShape(nd) : "node_hub";
                a.f.arm[i] = nd != null ? SkillTreeLayout.ArmColour(SkillTreeLayout.ArmOf(tree, nd)) : SkillTreeLayout.ArmColour("base");
                string isl = nd != null ? SkillTreeIslands.IslandOf(tree.nodes, nd.id) : "home";
                // Index of the node's island hub, falling back to home when the island id is not a
                // node.
                a.f.hubOf[i] = byId.TryGetValue(isl, out int hubIndex) ? hubIndex : home;
                int lobes; float ilo, ihi;
                // Hubs get 10 lobes with radii 46..57 and a 15-pixel band; circles get 7 lobes of
                // 20..26 and other shapes 8 lobes of 27..33, both with band 11. A hub's reach is
                // therefore 57 + 15 = 72.
                if (shape == "node_hub") { lobes = 10; ilo = 46f; ihi = 57f; a.f.band[i] = 15f; kind[i] = KHub; }
                else if (shape == "node_circle") { lobes = 7; ilo = 20f; ihi = 26f; a.f.band[i] = 11f; kind[i] = KNode; }
                else { lobes = 8; ilo = 27f; ihi = 33f; a.f.band[i] = 11f; kind[i] = KNode; }

                // the node's outline: lobes at jittered angles with random radii
                float[] an = new float[lobes], rr = new float[lobes];
                float ph = Rand(ref a) * 2 * Mathf.PI;
                for (int l = 0; l < lobes; l++)
                {
                    // Lobe l sits in its even slot of 2π/lobes, jittered by up to ±0.275 of a
                    // slot, with all lobes rotated by a random phase and wrapped into 0..2π.
                    an[l] = Mathf.Repeat(ph + (l + (Rand(ref a) - 0.5f) * 0.55f) * 2 * Mathf.PI / lobes, 2 * Mathf.PI);
                    rr[l] = Mathf.Lerp(ilo, ihi, Rand(ref a));
                }
                // Sorting the angles carries the radii along, giving RadAt its ascending angles.
                System.Array.Sort(an, rr);
                a.f.pa[i] = an; a.f.pr[i] = rr;
                a.f.reach[i] = ihi + a.f.band[i];
            }

            var ln = SkillTreeLinks.Ends(tree);
            int L = a.f.L = ln.Count;
            a.f.lParent = new int[L]; a.f.lChild = new int[L];
            a.la = new Vector2[L]; a.lu = new Vector2[L]; a.lt0 = new float[L]; a.lt1 = new float[L];
            var len = new float[L];
            var pair = new Dictionary<long, int>();
            for (int i = 0; i < L; i++)
            {
                // An unknown parent falls back to home; the child id has to exist, or the lookup
                // throws.
                int pi = byId.TryGetValue(ln[i].Item1, out int v) ? v : home, ci = byId[ln[i].Item2];
                a.f.lParent[i] = pi; a.f.lChild[i] = ci;
                var d = a.f.nc[ci] - a.f.nc[pi]; float m = Mathf.Max(0.001f, d.magnitude);
                a.la[i] = a.f.nc[pi]; a.lu[i] = d / m; len[i] = m;
                float ang = Mathf.Repeat(Mathf.Atan2(d.y, d.x), 2 * Mathf.PI);
                // lt0 and lt1 bound the part of the link between the two outlines, 2 pixels clear
                // of each; when the outlines nearly touch, lt1 - lt0 falls under 4 and the link
                // becomes a seam between the nodes.
                a.lt0[i] = RadAt(a.f.pa[pi], a.f.pr[pi], ang) + 2f;
                a.lt1[i] = m - RadAt(a.f.pa[ci], a.f.pr[ci], Mathf.Repeat(ang + Mathf.PI, 2 * Mathf.PI)) - 2f;
                // Key for the unordered node pair, distinct while node indices stay below 100000.
                pair[(long)Mathf.Min(pi, ci) * 100000 + Mathf.Max(pi, ci)] = i;
            }

            // Coarse 128-pixel grid of candidate lists for Probe.
            a.gw = a.W / 128 + 1; a.gh = H / 128 + 1;
            a.nodesIn = new List<int>[a.gw * a.gh]; a.linksIn = new List<int>[a.gw * a.gh];
            for (int i = 0; i < N; i++)
            {
                if (!a.f.has[i]) continue;
                // Each node is listed in every cell its reach-plus-moat square touches; rift nodes
                // are never listed, so Probe never sees them.
                float r1 = a.f.reach[i] + Moat + 6f;
                for (int gy = Mathf.Max(0, (int)((a.f.nc[i].y - r1) / 128f)); gy <= Mathf.Min(a.gh - 1, (int)((a.f.nc[i].y + r1) / 128f)); gy++)
                    for (int gx = Mathf.Max(0, (int)((a.f.nc[i].x - r1) / 128f)); gx <= Mathf.Min(a.gw - 1, (int)((a.f.nc[i].x + r1) / 128f)); gx++)
                        (a.nodesIn[gy * a.gw + gx] ??= new List<int>()).Add(i);
            }
            for (int j = 0; j < L; j++)
            {
                if (a.lt1[j] - a.lt0[j] < 4f) continue;
                // Padding of HalfLane plus 22 pixels around each link.
                const float pad = 19f + 22f;
                var p0 = a.la[j] + a.lu[j] * a.lt0[j]; var p1 = a.la[j] + a.lu[j] * a.lt1[j];
                int gx0 = Mathf.Max(0, (int)((Mathf.Min(p0.x, p1.x) - pad) / 128f)), gx1 = Mathf.Min(a.gw - 1, (int)((Mathf.Max(p0.x, p1.x) + pad) / 128f));
                int gy0 = Mathf.Max(0, (int)((Mathf.Min(p0.y, p1.y) - pad) / 128f)), gy1 = Mathf.Min(a.gh - 1, (int)((Mathf.Max(p0.y, p1.y) + pad) / 128f));
                for (int gy = gy0; gy <= gy1; gy++)
                    for (int gx = gx0; gx <= gx1; gx++)
                    {
                        var g = new Vector2((gx + 0.5f) * 128f, (gy + 0.5f) * 128f);
                        float t = Mathf.Clamp(Vector2.Dot(g - a.la[j], a.lu[j]), a.lt0[j], a.lt1[j]);
                        // A cell is kept when its centre is within pad + 96 of the lane; 96
                        // exceeds half the cell diagonal (about 90.5), so no cell that the padded
                        // lane touches is dropped.
                        if ((a.la[j] + a.lu[j] * t - g).magnitude > pad + 96f) continue;
                        (a.linksIn[gy * a.gw + gx] ??= new List<int>()).Add(j);
                    }
            }

            a.kBest = a.k2 = a.lBest = -1; a.eBest = a.e2 = a.dLane = a.reg = 0f; a.tLane = 0f;

            // seed points: pairs on either side of each link, then a jittered grid over the field
            var pl = new List<Vector2>(); var owner = new List<int>(); var side = new List<int>();
            var far = new List<int>(); var head = new List<bool>(); var kd = new List<byte>();
            for (int j = 0; j < L; j++)
            {
                // Seeds on each link are mirrored pairs, 9 to 12 pixels either side of a jittered
                // point; where both are nearly equidistant the labelling makes gutter. Example: a
                // 70-pixel visible span gives round(3.5) = 4 stations.
                float m2 = a.lt1[j] - a.lt0[j];
                if (m2 < 4f) continue;
                int st = Mathf.Max(1, Mathf.RoundToInt(m2 / 20f));
                var pe = new Vector2(-a.lu[j].y, a.lu[j].x);
                for (int i = 0; i < st; i++)
                {
                    float t = a.lt0[j] + (i + 0.5f) * m2 / st + (Rand(ref a) - 0.5f) * 6f;
                    float o = (Rand(ref a) - 0.5f) * 8f;
                    float dd = 9f + Rand(ref a) * 3f;
                    var q = a.la[j] + a.lu[j] * t + pe * o;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        pl.Add(q + pe * (dd * s));
                        owner.Add(j); side.Add(s); far.Add(a.f.lChild[j]); head.Add(true); kd.Add(KPair);
                    }
                }
            }
            // Grid seeds every 17 pixels, each jittered within its 17-pixel square.
            for (float y = 4f; y < H - 4f; y += 17f)
                for (float x = 4f; x < a.W - 4f; x += 17f)
                {
                    float qx = x + Rand(ref a) * 17f, qy = y + Rand(ref a) * 17f;
                    if (qx >= a.W - 4f || qy >= H - 4f) continue;
                    Probe(qx, qy, ref a);
                    float noiseAt = Noise(qx, qy);
                    // Skips points outside the noise-warped moat, within 4.5 pixels of an outline,
                    // or within 20 pixels of a lane.
                    if (a.reg > noiseAt + Moat) continue;
                    if (a.kBest >= 0 && a.eBest < 4.5f) continue;
                    if (a.lBest >= 0 && a.dLane < 20f) continue;
                    // Kept seeds become pieces: 92% of points well inside the warped region and
                    // 72% of those on its outer 6-pixel rim, with half of the kept rim seeds made
                    // loose. Seeds that are not kept still split space, but their cells stay
                    // water.
                    bool hub = a.reg <= noiseAt, deep = a.reg > noiseAt - 6f;
                    bool keep = hub && Rand(ref a) >= (deep ? 0.28f : 0.08f);
                    // owned by the node it lies in, else the link it lies along
                    bool insideIsland = a.kBest >= 0 && a.eBest - a.f.band[a.kBest] <= a.dLane - HalfLane;
                    pl.Add(new Vector2(qx, qy)); owner.Add(-1); side.Add(0);
                    far.Add(insideIsland || a.lBest < 0 ? Mathf.Max(a.kBest, 0) : a.f.lChild[a.lBest]);
                    head.Add(keep); kd.Add(keep && deep && Rand(ref a) < 0.5f ? KLoose : KFloe);
                }

            int P0 = pl.Count;
            // 16-pixel bins for the nearest-seed search.
            int gw = a.W / 16 + 1, gh = H / 16 + 1;
            var mnIn = new List<int>[gw * gh];
            for (int i = 0; i < P0; i++)
            {
                int mx = Mathf.Clamp((int)(pl[i].x / 16f), 0, gw - 1), my = Mathf.Clamp((int)(pl[i].y / 16f), 0, gh - 1);
                (mnIn[my * gw + mx] ??= new List<int>()).Add(i);
            }
            var newi = new int[P0]; int P = N;
            // Kept seeds get piece indices from N upward in seed order, after the N node pieces.
            for (int i = 0; i < P0; i++) newi[i] = head[i] ? P++ : -1;

            // One label per field pixel, decoded by PieceAt.
            a.id = new ushort[a.W * H];

            var edge = new List<int>[L]; for (int i = 0; i < L; i++) edge[i] = new List<int>();
            var edgeTone = new List<byte>[L];
            // Gap-ring pixels collected per node.
            var detached = new List<int>[N]; for (int i = 0; i < N; i++) detached[i] = new List<int>();

            // label every pixel: node, gap ring (65534), link gutter (65535) or loose piece
            for (int y = 2; y < H - 2; y++)
            {
                // The 2-pixel border is never labelled, so reads up to two pixels around any
                // labelled pixel stay inside the array.
                int rc = y / 128;
                for (int x = 2; x < a.W - 2; x++)
                {
                    int zx = x / 128;
                    // A 128-pixel cell with no nodes or links is skipped whole by jumping x to its
                    // last column.
                    if (a.nodesIn[rc * a.gw + zx] == null && a.linksIn[rc * a.gw + zx] == null) { x = (zx + 1) * 128 - 1; continue; }
                    float x4 = x + 0.5f, y4 = y + 0.5f;
                    Probe(x4, y4, ref a);

                    int o = y * a.W + x;
                    // Points more than 20 pixels beyond every band and lane stay water.
                    if (a.reg > 20f) { continue; }
                    // The pixel is inside the nearest outline or within GapNode of it.
                    if (a.kBest >= 0 && a.eBest < GapNode)
                    {
                        if (a.eBest >= 0)    // just outside the outline: the gap ring
                        { (detached[a.kBest] ??= new List<int>()).Add(o); a.id[o] = 65534; }
                        else if (a.k2 >= 0 && (a.e2 < 0 ? a.e2 - a.eBest < 3f : a.e2 < GapNode))  // between two nodes
                        {
                            // Two nodes joined by a link with a visible span under 4 share a
                            // gutter seam at mid tone; any other meeting becomes gap ring of the
                            // nearer node.
                            if (pair.TryGetValue((long)Mathf.Min(a.kBest, a.k2) * 100000 + Mathf.Max(a.kBest, a.k2), out int jj) && a.lt1[jj] - a.lt0[jj] < 4f)
                            {
                                // a short link: the seam between the two nodes is its gutter
                                (edge[jj] ??= new List<int>()).Add(o);
                                (edgeTone[jj] ??= new List<byte>()).Add(Cell); a.id[o] = 65535;
                            }
                            else { (detached[a.kBest] ??= new List<int>()).Add(o); a.id[o] = 65534; }
                        }
                        else a.id[o] = (ushort)(a.kBest + 1);
                        continue;
                    }
                    // Points beyond the noise-warped moat stay water.
                    if (a.reg > Noise(x4, y4) + Moat) continue;

                    float b0 = float.MaxValue, b1 = float.MaxValue; int i0 = -1, i1 = -1;
                    int cx = x / 16, cy = y / 16;
                    // Finds the nearest two seeds in the 5 by 5 bins around the pixel; if the
                    // nearest is more than 30 pixels away, the pixel stays water.
                    for (int dy = Mathf.Max(0, cy - 2); dy <= Mathf.Min(gh - 1, cy + 2); dy++)
                        for (int dx = Mathf.Max(0, cx - 2); dx <= Mathf.Min(gw - 1, cx + 2); dx++)
                        {
                            var bin = mnIn[dy * gw + dx]; if (bin == null) continue;
                            foreach (int i in bin)
                            {
                                float ex = pl[i].x - x4, ey = pl[i].y - y4;
                                float d2 = ex * ex + ey * ey;
                                if (d2 < b0) { b1 = b0; i1 = i0; b0 = d2; i0 = i; }
                                else if (d2 < b1) { b1 = d2; i1 = i; }
                            }
                        }
                    if (i0 < 0 || b0 > 900f) continue;

                    // A gutter pixel has the mirrored pair of one link as its two nearest seeds,
                    // nearly equidistant; seeds at 10 and 12 pixels differ by 2, within GapJoin.
                    // tt is the pixel's 0..1 position along the visible span, stored as 0..255.
                    bool sameGap = i1 >= 0 && owner[i0] >= 0 && owner[i0] == owner[i1] && side[i0] != side[i1];
                    float gap = i1 >= 0 ? Mathf.Sqrt(b1) - Mathf.Sqrt(b0) : 99f;
                    if (sameGap && gap <= GapJoin)
                    {
                        int jj = owner[i0];
                        float tt = Mathf.Clamp01(((x4 - a.la[jj].x) * a.lu[jj].x + (y4 - a.la[jj].y) * a.lu[jj].y - a.lt0[jj]) / Mathf.Max(0.001f, a.lt1[jj] - a.lt0[jj]));
                        (edge[jj] ??= new List<int>()).Add(o);
                        (edgeTone[jj] ??= new List<byte>()).Add((byte)(tt * 255));
                        a.id[o] = 65535;
                    }
                    else if (gap > GapCrack && newi[i0] >= 0) a.id[o] = (ushort)(newi[i0] + 1);
                }
            }

            a.f.P = P;
            a.f.pStart = new int[P]; a.f.pCount = new int[P]; a.f.sStart = new int[P]; a.f.sCount = new int[P];
            a.f.pOwner = new int[P]; a.f.pKind = new byte[P];
            a.f.pc = new Vector2[P];
            a.f.bx0 = new short[P]; a.f.by0 = new short[P]; a.f.bx1 = new short[P]; a.f.by1 = new short[P];
            a.f.ph = new float[P]; a.f.ph2 = new float[P]; a.f.spd = new byte[P];

            // Node pieces own themselves; seed pieces take the owner chosen while seeding.
            for (int i = 0; i < N; i++) { a.f.pOwner[i] = i; a.f.pKind[i] = kind[i]; }
            for (int i = 0; i < P0; i++)
                if (newi[i] >= 0) { a.f.pOwner[newi[i]] = far[i]; a.f.pKind[newi[i]] = kd[i]; }
            for (int i = 0; i < P; i++)
            {
                // ph and ph2 lie in [0, 1) and spd is 1 or 2; the bounds start inverted so the
                // first pixel sets them.
                a.f.ph[i] = Rand(ref a); a.f.ph2[i] = Rand(ref a);
                a.f.spd[i] = (byte)(1 + a.rng.Next(2));
                a.f.bx0[i] = a.f.by0[i] = short.MaxValue; a.f.bx1[i] = a.f.by1[i] = short.MinValue;
            }

            // Two passes over the labels: the first counts each piece's ice and ring pixels to lay
            // out packed ranges, the second fills them in row order.
            var ns = new int[P];
            int npx = 0, nsh = 0;
            for (int y = 2; y < H - 2; y++) for (int x = 2; x < a.W - 2; x++)
            {
                int p = y * a.W + x, fp = PieceAt(p, ref a);
                if (fp >= 0) { a.f.pCount[fp]++; npx++; }
                else if (a.id[p] == 0 && (fp = NeighbourPiece(p, ref a)) >= 0) { ns[fp]++; nsh++; }
            }
            int c0 = 0, c1 = 0;
            // Running totals give each piece its range start, right after the previous piece's
            // range.
            for (int i = 0; i < P; i++) { a.f.pStart[i] = c0; c0 += a.f.pCount[i]; a.f.sStart[i] = c1; c1 += ns[i]; }
            a.f.px = new ushort[npx]; a.f.py = new ushort[npx]; a.f.cls = new byte[npx]; a.f.bay = new byte[npx];
            a.f.sx = new ushort[nsh]; a.f.sy = new ushort[nsh];
            var fill = new int[P]; var sn = new int[P];
            var sum = new Vector2[P]; var dxt = new byte[] { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

            for (int y = 2; y < H - 2; y++) for (int x = 2; x < a.W - 2; x++)
            {
                int p = y * a.W + x, fp = PieceAt(p, ref a);
                if (fp >= 0)
                {
                    int k = a.f.pStart[fp] + fill[fp]++;
                    // shade from which neighbours belong to the same piece, then outline or near-edge flags
                    int me = a.id[p];
                    // In texture terms minusY is the row below and plusY the row above.
                    bool plusY = a.id[p + a.W] == me, minusY = a.id[p - a.W] == me, minusX = a.id[p - 1] == me, plusX = a.id[p + 1] == me;
                    bool minusY2 = minusY && a.id[p - 2 * a.W] == me;
                    // Bottom or right edge pixels take CSide, the second row up takes CSide2, and
                    // top or left edge pixels take CLit; about 7% of inner pixels, chosen by hash,
                    // take CSpeck. Since rows count upward, this puts the side faces on the lower
                    // right.
                    int cl = !minusY || !plusX ? CSide : !minusY2 ? CSide2 : !plusY || !minusX ? CLit : Hash(p) < 0.07f ? CSpeck : CFill;
                    // Any differing 4-neighbour sets the outline flag; otherwise a differing pixel
                    // two steps away or on a diagonal sets the near flag.
                    if (!plusY || !minusY || !minusX || !plusX) cl |= COutline;
                    else if (a.id[p + 2 * a.W] != me || a.id[p - 2 * a.W] != me || a.id[p - 2] != me || a.id[p + 2] != me
                          || a.id[p + a.W + 1] != me || a.id[p + a.W - 1] != me || a.id[p - a.W + 1] != me || a.id[p - a.W - 1] != me) cl |= CNear;
                    a.f.px[k] = (ushort)x; a.f.py[k] = (ushort)y; a.f.cls[k] = (byte)cl; a.f.bay[k] = dxt[(y & 3) * 4 + (x & 3)];
                    // Summed for the centroid below.
                    sum[fp] += new Vector2(x, y);
                    if (x < a.f.bx0[fp]) a.f.bx0[fp] = (short)x; if (x > a.f.bx1[fp]) a.f.bx1[fp] = (short)x;
                    if (y < a.f.by0[fp]) a.f.by0[fp] = (short)y; if (y > a.f.by1[fp]) a.f.by1[fp] = (short)y;
                }
                else if (a.id[p] == 0 && (fp = NeighbourPiece(p, ref a)) >= 0)
                {
                    int k = a.f.sStart[fp] + sn[fp]++;
                    a.f.sx[k] = (ushort)x; a.f.sy[k] = (ushort)y;
                }
            }
            for (int i = 0; i < P; i++)
            {
                a.f.sCount[i] = ns[i];
                // Centroid of a piece's pixel centres; an empty node piece falls back to its node
                // centre and an empty seed piece to zero.
                a.f.pc[i] = a.f.pCount[i] > 0 ? sum[i] / a.f.pCount[i] + new Vector2(0.5f, 0.5f) : i < N ? a.f.nc[i] : Vector2.zero;
            }

            a.f.jStart = new int[L]; a.f.jCount = new int[L];
            a.f.lx0 = new short[L]; a.f.ly0 = new short[L]; a.f.lx1 = new short[L]; a.f.ly1 = new short[L];
            int ce = 0;
            for (int i = 0; i < L; i++) { a.f.jStart[i] = ce; a.f.jCount[i] = edge[i]?.Count ?? 0; ce += a.f.jCount[i]; }
            a.f.jx = new ushort[ce]; a.f.jy = new ushort[ce]; a.f.jt = new byte[ce]; a.f.jl = new byte[ce];
            for (int i = 0; i < L; i++)
            {
                int bx0 = short.MaxValue, by0 = short.MaxValue, bx1 = short.MinValue, by1 = short.MinValue;
                for (int n = 0; n < a.f.jCount[i]; n++)
                {
                    int z = edge[i][n], k = a.f.jStart[i] + n;
                    int zx = z % a.W, zy = z / a.W;
                    a.f.jx[k] = (ushort)zx; a.f.jy[k] = (ushort)zy;
                    a.f.jt[k] = edgeTone[i][n];
                    // 1 on the top row of a gutter, which Paint draws in the lighter shade.
                    a.f.jl[k] = (byte)(a.id[z + a.W] != 65535 ? 1 : 0);
                    bx0 = Mathf.Min(bx0, zx); bx1 = Mathf.Max(bx1, zx); by0 = Mathf.Min(by0, zy); by1 = Mathf.Max(by1, zy);
                }
                // A link with no gutter keeps inverted bounds, but its zero count already skips it
                // in Paint.
                a.f.lx0[i] = (short)bx0; a.f.ly0[i] = (short)by0; a.f.lx1[i] = (short)bx1; a.f.ly1[i] = (short)by1;
            }

            a.f.gStart = new int[N]; a.f.gCount = new int[N];
            int cg = 0;
            for (int i = 0; i < N; i++) { a.f.gStart[i] = cg; a.f.gCount[i] = detached[i]?.Count ?? 0; cg += a.f.gCount[i]; }
            a.f.gx = new ushort[cg]; a.f.gy = new ushort[cg];
            for (int i = 0; i < N; i++) for (int n = 0; n < a.f.gCount[i]; n++)
            {
                int z = detached[i][n], k = a.f.gStart[i] + n;
                a.f.gx[k] = (ushort)(z % a.W); a.f.gy[k] = (ushort)(z / a.W);
            }

            // The sea, at half resolution, shaded by the distance to the ice.
            int hw = a.f.hw = (a.W + 1) / 2, hh = a.f.hh = (H + 1) / 2;
            var d0 = new int[hw * hh];
            for (int yy = 0; yy < hh; yy++) for (int xx = 0; xx < hw; xx++)
            {
                bool has = false;
                for (int dy = 0; dy < 2 && !has; dy++) for (int dx = 0; dx < 2; dx++)
                {
                    int x = xx * 2 + dx, y = yy * 2 + dy;
                    if (x >= a.W || y >= H) continue;
                    if (PieceAt(y * a.W + x, ref a) >= 0) { has = true; break; }
                }
                // A cell starts at 0 when any of its 2x2 pixels is ice, else at 255, which also
                // caps the distance.
                d0[yy * hw + xx] = has ? 0 : 255;
            }
            // Two-pass chamfer distance: this pass takes neighbours earlier in scan order and the
            // next pass takes later ones, so each cell ends with its 8-connected step count to the
            // nearest ice cell, capped at 255.
            for (int yy = 0; yy < hh; yy++) for (int xx = 0; xx < hw; xx++)
            {
                int bb = yy * hw + xx, d = d0[bb];
                if (xx > 0) d = Mathf.Min(d, d0[bb - 1] + 1);
                if (yy > 0)
                {
                    d = Mathf.Min(d, d0[bb - hw] + 1);
                    if (xx > 0) d = Mathf.Min(d, d0[bb - hw - 1] + 1);
                    if (xx < hw - 1) d = Mathf.Min(d, d0[bb - hw + 1] + 1);
                }
                d0[bb] = d;
            }
            for (int yy = hh - 1; yy >= 0; yy--) for (int xx = hw - 1; xx >= 0; xx--)
            {
                int bb = yy * hw + xx, d = d0[bb];
                if (xx < hw - 1) d = Mathf.Min(d, d0[bb + 1] + 1);
                if (yy < hh - 1)
                {
                    d = Mathf.Min(d, d0[bb + hw] + 1);
                    if (xx > 0) d = Mathf.Min(d, d0[bb + hw - 1] + 1);
                    if (xx < hw - 1) d = Mathf.Min(d, d0[bb + hw + 1] + 1);
                }
                d0[bb] = d;
            }

            a.f.tone = new byte[hw * hh]; a.f.warp = new byte[hw * hh];
            for (int yy = 0; yy < hh; yy++) for (int xx = 0; xx < hw; xx++)
            {
                int bb = yy * hw + xx;
                // Cell steps double into field pixels.
                float dist = d0[bb] * 2f, wx = xx * 2f, wy = yy * 2f;
                float wn = Noise(wx * 0.6f + 300f, wy * 0.6f) * 1.5f;
                // The near tone falls from 1 at 3 pixels out to 0 at 23, shifted by noise; 13
                // pixels with no noise gives 0.5, stored as 8.
                float near = Mathf.Clamp01(1f - (dist - 3 + wn) / 20f);
                float rough = (Noise(wx / 13f, wy / 13f + 77) / 8f + 0.5f) * 0.65f + (Noise(wx / 5f + 50, wy / 5f) / 8f + 0.5f) * 0.35f;
                // The deep tone starts past 44 pixels and is full at 124, and only where the
                // two-scale roughness exceeds 0.4, at full strength above 0.65.
                float farTone = Mathf.Clamp01((dist - 44f) / 80f) * Mathf.Clamp01((rough - 0.4f) * 4f);
                // near goes in the low nibble as 0..15 and far in the high nibble as 0..13,
                // matching Paint's tn & 15 and tn >> 4.
                a.f.tone[bb] = (byte)(Mathf.RoundToInt(near * 15) | Mathf.RoundToInt(farTone * 13) << 4);
                // Maps noise from [-4, 4) onto the byte range.
                a.f.warp[bb] = (byte)Mathf.Clamp((Noise(wx / 9f, wy / 9f + 31) / 8f + 0.5f) * 255f, 0, 255);
            }

            return a.f;
        }
        /// <summary>
        /// Scratch state for Make: the seeded generator, label array, coarse grids, link geometry
        /// (start, unit direction, visible span lt0..lt1) and the results of the latest Probe call.
        /// </summary>
        struct Builder { public System.Random rng; public int W; public int kBest, k2, lBest; public float eBest, e2, dLane, reg, tLane; public ushort[] id; public int gw, gh; public List<int>[] nodesIn, linksIn; public Field f; public Vector2[] la, lu; public float[] lt0, lt1; }
    }
}
