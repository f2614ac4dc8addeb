using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WaterTD.Meta
{
    /// <summary>
    /// The skill tree's geography. Pure and headless: every hub is an island, the nodes behind it are
    /// spokes fanned round it, and where the islands go is the same arithmetic every time it is asked.
    /// </summary>
    public static class SkillTreeIslands
    {
        public const string Home = "home";

        public const float NodeRadius = 13f;
        public const float DiamondRadius = 20f;
        public const float HubRadius = 28f;
        public const float HomeRadius = 28f;

        /// <summary>Step along a chain.</summary>
        public const float Step = 48f;

        /// <summary>Gap between a hub and the first node of a spoke.</summary>
        public const float HubGap = 18f;

        public const float SpokeGap = 8f;

        /// <summary>
        /// Angular clearance, in degrees, that every link leaving an island keeps free of that island's spokes.
        /// </summary>
        public const float LinkWedgeDeg = 13f;

        // The nearest two islands may come to each other.
        public const float ArmGap = 60f;

        // What a spoke's islet keeps clear of a link, beyond its own radius.
        public const float LinkClear = 8f;
        /// <summary>
        /// Islet centres sit this far below node positions. IsletCentre, NodeAt and Finish must all
        /// apply the offset the same way.
        /// </summary>
        public const float IsletDy = 0f;

        // Added around the chart's widest islet on every side.
        public const float ChartMargin = 90f;

        /// <summary>
        /// This is the clearance between unrelated footprints; the placement checks add one more
        /// unit on top of it.
        /// </summary>
        public const float FootprintGap = 6f;
        public const float HubPriceY = 38f;
        public const float SignDrop = 4f;
        public const float SignHeight = 18f;
        public const float SignPad = 5f;
        public const float MarksDrop = 4f;
        public const float MarksHeight = 3f;
        public const float MarkPitch = 4f;

        // How much of the even share of free angles a spoke asks of its neighbours.
        public const float SpokeSpread = 0.7f;

        // The ring's retry: grow four units at a time.
        public const float RingGrow = 4f;

        /// <summary>The most a ring's radius may grow before it gives up.</summary>
        public const float RingGrowMax = 800f;

        /// <summary>
        /// This many rounds of spread and settle run before Layout gives up and throws.
        /// </summary>
        public const int PackRounds = 2000;

        // The scale applied to the seeded hub positions.
        public const float SeedScale = 0.28f;

        /// <summary>
        /// Settle keeps hub seats at least this far apart, whatever their spokes.
        /// </summary>
        public const float HubSpacing = 300f;
        /// <summary>
        /// An unseeded island's x is its link depth times this, scaled by SeedScale, which gives
        /// 280 units per depth.
        /// </summary>
        public const float FallbackColumn = 1000f;
        public const float FallbackRow = 700f;

        // How many prices an endless node reserves.
        public const int EndlessPriceRanks = 12;

        // What an empty island's sign reads.
        public const string HomeSign = "BASE";

        public const float ChainGap = 0f;

        public const float HexRadius = 16f;

        // How far past the widest of an island's footprint its frame is drawn.
        public const float FrameMargin = 12f;

        /// <summary>The excess left of rank <paramref name="k"/>'s centred pips.</summary>
        public static float RankPipLeft(int k)
        {
            // For k = 3 pips at pitch 4: floor((12 - 1) * 0.5) = 5, so the row spans -5 to 6,
            // eleven units centred on the tile.
            return -Mathf.Floor((k * MarkPitch - 1f) * 0.5f);
        }

        // --- Membership ---------------------------------------------------------------------------------

        private static SkillNode Find(IList<SkillNode> nodes, string id)
        {
            // A null or empty id never matches, even if some node carries an empty id.
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < nodes.Count; i++) if (nodes[i].id == id) return nodes[i];
            return null;
        }

        /// <summary>
        /// The island a node is on: it climbs its <c>prereqId</c> to the first hub above it, and lands on
        /// home when there is none.
        /// </summary>
        public static string IslandOf(IList<SkillNode> nodes, string nodeId)
        {
            var n = Find(nodes, nodeId);
            // A hub is its own island, since the loop never runs for it. The climb stops at the
            // first hub, a missing prerequisite, or a node with none.
            for (int climbed = 0; n != null && n.role != NodeRole.Hub && !string.IsNullOrEmpty(n.prereqId); climbed++)
            {
                // No honest chain can be longer than the node count, so reaching it proves a loop.
                if (climbed == nodes.Count) // a climb longer than the tree has nodes has come round again
                    throw new InvalidOperationException($"SkillTreeIslands: {nodeId} climbs a loop of prerequisites through {n.id}");
                n = Find(nodes, n.prereqId);
            }
            // An unknown id, or a chain that never reaches a hub, belongs to home.
            if (n == null || n.role != NodeRole.Hub) return Home;
            return n.id;
        }

        /// <summary>A tier node: it waits on a maxed prerequisite and is above the first tier.</summary>
        public static bool IsTier(SkillNode n)
        {
            return n.prereqMaxed && SkillTree.TierOf(n.id) > 1;
        }

        public static bool IsSpec(SkillNode n) { return n.role == NodeRole.Verb || n.role == NodeRole.Capstone; }

        /// <summary>
        /// Characters in the widest of a node's price strings, at least three. Endless nodes are reserved
        /// across their own ladder.
        /// </summary>
        public static int PriceChars(SkillNode n)
        {
            int c = 3;
            // An endless node has no last rank, so a fixed twelve prices are measured to keep its
            // strip wide enough.
            int ranks = n.Endless ? EndlessPriceRanks : n.MaxRanks;
            for (int i = 0; i < ranks; i++)
                c = Math.Max(c, SkillTreeLayout.CostText(n.CostAt(i)).Length);
            return c;
        }

        /// <summary>
        /// The nodes that tile the world, without the rift's special nodes.
        /// </summary>
        private static IList<SkillNode> Laid(IList<SkillNode> nodes)
        {
            bool any = false;
            // When there are no rift nodes, the caller's own list comes back; otherwise a new
            // filtered list does. The node objects are shared either way.
            for (int i = 0; i < nodes.Count && !any; i++) if (SkillTreeRift.Is(nodes[i])) any = true;
            if (!any) return nodes;
            var laid = new List<SkillNode>(nodes.Count);
            for (int i = 0; i < nodes.Count; i++) if (!SkillTreeRift.Is(nodes[i])) laid.Add(nodes[i]);
            return laid;
        }

        // --- The spoke's footprint ----------------------------------------------------------------------

        /// <summary>
        /// One node mark's parts about its centre: its tile, its price strip, and either the sign (for a hub),
        /// the endless mark, or the rank pips.
        /// </summary>
        public static Rect[] FootprintParts(SkillNode n)
        {
            // Four characters give w = 24. The strip then runs from -(12 + 2 + 14) = -28 to 12,
            // reaching 16 units further left than right.
            float w = 6f * PriceChars(n); // six units a character

            float stripX0 = -(w * 0.5f + 2f + 14f);
            float stripX1 = w * 0.5f;
            // The price strip is 14 units tall about its centre line.
            float priceHalf = 7f;
            if (n.role == NodeRole.Hub)
                return new Rect[]
                {
                    Rect.MinMaxRect(-HubRadius, -HubRadius, HubRadius, HubRadius),
                    Rect.MinMaxRect(stripX0, HubPriceY - priceHalf, stripX1, HubPriceY + priceHalf),
                    SignPlate(SkillTreeMap.SignLetters(n), HubRadius)
                };

            string shape = SkillTreeLayout.TileShape(n);
            float half = SkillTreeLayout.TileSizeFor(n) * 0.5f;
            float priceY = SkillTreeTile.PriceY(shape);

            var parts = new Rect[]
            {
                Rect.MinMaxRect(-half, -half, half, half),
                Rect.MinMaxRect(stripX0, priceY - priceHalf, stripX1, priceY + priceHalf)
            };
            // A single-rank node gets no rank row, only its tile and price.
            if (n.MaxRanks <= 1) return parts;

            if (n.Endless)
            {
                // The endless mark is a fixed 30 by 12 plate below the tile.
                return new[]
                {
                    parts[0],
                    parts[1],
                    Rect.MinMaxRect(-15f, -30f, 15f, -18f)
                };
            }

            // the rank pips sit below the tile
            float topY = half - 1f;
            // The pip row is 3 units tall and starts 4 units below the tile's bottom edge, using
            // the same centring as RankPipLeft.
            float x0 = RankPipLeft(n.MaxRanks), x1 = x0 + n.MaxRanks * MarkPitch - 1f;
            return new[]
            {
                parts[0], parts[1],
                Rect.MinMaxRect(x0, -(topY + MarksDrop + MarksHeight), x1, -(topY + MarksDrop))
            };
        }

        /// <summary>The sign plate below a hub of half-size <paramref name="hubHalf"/>.</summary>
        private static Rect SignPlate(int letters, float hubHalf)
        {
            // Six units per letter. Four letters give half = 12 + 5 = 17, and under a hub the
            // plate runs from y -50 to -32.
            float half = 6f * letters * 0.5f + SignPad;
            return Rect.MinMaxRect(-half, -(hubHalf + SignDrop + SignHeight), half, -(hubHalf + SignDrop));
        }

        /// <summary>
        /// The base's parts: its sigil and its sign.
        /// </summary>
        public static Rect[] HomeFootprintParts()
        {
            return new[]
            {
                Rect.MinMaxRect(-HomeRadius, -HomeRadius, HomeRadius, HomeRadius),
                SignPlate(SkillTreeMap.SignLetters(null), HomeRadius)
            };
        }

        /// <summary>The same parts as an outer footprint: their smallest Rect containing every part.</summary>
        public static Rect Footprint(SkillNode n) { return Bounds(FootprintParts(n)); }

        private static Rect Bounds(Rect[] parts)
        {
            // Empty input would give an inverted, infinite rect. Every caller passes at least two
            // parts.
            float x0 = float.PositiveInfinity, y0 = float.PositiveInfinity;
            float x1 = float.NegativeInfinity, y1 = float.NegativeInfinity;
            foreach (var p in parts)
            {
                x0 = Mathf.Min(x0, p.xMin); y0 = Mathf.Min(y0, p.yMin);
                x1 = Mathf.Max(x1, p.xMax); y1 = Mathf.Max(y1, p.yMax);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        /// <summary>Do two nodes share a spoke (one is the other's prerequisite)?</summary>
        public static bool OnOneSpoke(SkillNode a, SkillNode b)
        {
            // Hubs never share a spoke, so they always keep the full gap.
            return a.role != NodeRole.Hub && b.role != NodeRole.Hub
                && (a.prereqId == b.id || b.prereqId == a.id);
        }

        // --- Placement ----------------------------------------------------------------------------------

        /// <summary>Is rectangle a (offset pa) less than <see cref="FootprintGap"/> from b (offset pb), on both axes?</summary>
        public static bool Clash(Rect a, Vector2 pa, Rect b, Vector2 pb)
        {
            return ClashBy(a, pa, b, pb, FootprintGap);
        }

        /// <summary>
        /// Tells whether two nodes' marks collide; nodes on one spoke may touch.
        /// </summary>
        public static bool Clash(SkillNode a, Vector2 pa, SkillNode b, Vector2 pb)
        {
            var fa = new Foot(a);
            var fb = new Foot(b);
            // Spoke neighbours get gap 0: they may touch edges but not overlap.
            return fa.Touches(pa, fb, pb, OnOneSpoke(a, b) ? 0f : FootprintGap);
        }

        private static bool ClashBy(Rect a, Vector2 pa, Rect b, Vector2 pb, float gap)
        {
            // The test is strict on both axes, so parts exactly gap apart on either axis do not
            // clash.
            return a.xMin + pa.x < b.xMax + pb.x + gap && b.xMin + pb.x < a.xMax + pa.x + gap
                && a.yMin + pa.y < b.yMax + pb.y + gap && b.yMin + pb.y < a.yMax + pa.y + gap;
        }

        // --- Links --------------------------------------------------------------------------------------

        /// <summary>
        /// Every link between islands as (towards-the-root end, other end): each hub to its prerequisite hub
        /// (or home), and to its second prerequisite hub if it has one.
        /// </summary>
        public static List<(string, string)> Links(IList<SkillNode> nodes)
        {
            var links = new List<(string, string)>();
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                if (n.role != NodeRole.Hub) continue;
                var p = Find(nodes, n.prereqId);
                // A hub whose prerequisite is missing or not a hub is linked from home.
                links.Add((p != null && p.role == NodeRole.Hub ? p.id : Home, n.id));
                var q = Find(nodes, n.prereq2Id);
                // A second prerequisite counts only if it is a hub; there is no fallback to home
                // for it.
                if (q != null && q.role == NodeRole.Hub) links.Add((q.id, n.id));
            }
            return links;
        }

        /// <summary>
        /// A node's radius: a hub's, or by its tile's shape.
        /// </summary>
        public static float RadiusOf(SkillNode n)
        {
            if (n.role == NodeRole.Hub) return HubRadius;
            string form = SkillTreeLayout.TileShape(n);
            // Any other shape takes the diamond radius.
            return form == "node_circle" ? NodeRadius : (form == "node_hex" ? HexRadius : DiamondRadius);
        }

        /// <summary>
        /// Where a node's own card is drawn: a non-hub node is offset by <see cref="IsletDy"/>.
        /// </summary>
        public static Vector2 IsletCentre(SkillNode n)
        {
            return n.role != NodeRole.Hub ? n.pos + new Vector2(0f, IsletDy) : n.pos;
        }

        // --- Home ---------------------------------------------------------------------------------------

        /// <summary>Home's position: the asset's base hub, else the origin.</summary>
        public static Vector2 HomeOf(SkillTreeAsset t)
        {
            // A null asset or one without a base hub puts home at the origin.
            var home = t == null ? null : t.FindHub("base");
            return home != null ? home.pos : Vector2.zero;
        }

        // --- Families -----------------------------------------------------------------------------------

        /// <summary>An island's spokes in order: each one a chain from a seat to its last node.</summary>
        /// <remarks>
        /// <para>A node with two nodes behind it, a loop, or a node on no spoke is refused.</para>
        /// </remarks>
        public static List<List<SkillNode>> Families(IList<SkillNode> nodes, string island)
        {
            var all = new List<SkillNode>();
            // IslandOf throws on a prerequisite loop, so a bad row fails here before any layout.
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i].role != NodeRole.Hub && !SkillTreeRift.Is(nodes[i])
                    && IslandOf(nodes, nodes[i].id) == island) all.Add(nodes[i]);

            var families = new List<List<SkillNode>>();
            var placed = new HashSet<string>();
            for (int s = 0; s < all.Count; s++)
            {
                var head = all[s];
                // A seat has no prerequisite, or has the island itself as one. A node whose
                // prerequisite is missing lands on home without being a seat there, and then fails
                // the check below.
                if (!string.IsNullOrEmpty(head.prereqId) && head.prereqId != island) continue; // not a seat
                var spoke = new List<SkillNode>();
                for (var node = head; node != null; )
                {
                    // A revisit means the chain has come round again. The set is shared by all
                    // spokes, so a node can never sit on two.
                    if (!placed.Add(node.id))
                        throw new InvalidOperationException($"SkillTreeIslands: {node.id} on {island} is its own prerequisite");
                    spoke.Add(node);
                    SkillNode next = null;
                    // Only the same island's nodes are searched. Any node behind this one is on
                    // the same island, because IslandOf climbs through it.
                    for (int i = 0; i < all.Count; i++) if (all[i].prereqId == node.id)
                        { if (next != null) throw new InvalidOperationException($"SkillTreeIslands: {node.id} on {island} has two nodes behind it ({next.id} and {all[i].id}); a spoke seats one"); next = all[i]; }
                    node = next;
                }
                families.Add(spoke);
            }
            // Anything left over is not reachable from a seat, such as a cycle that never touches
            // one.
            for (int i = 0; i < all.Count; i++) if (!placed.Contains(all[i].id))
                throw new InvalidOperationException($"SkillTreeIslands: {all[i].id} on {island} is on no spoke (prerequisite {all[i].prereqId})");
            return families;
        }

        // --- The layout ---------------------------------------------------------------------------------

        /// <summary>A placed layout: its islets, each island's centre, and its size.</summary>
        public sealed class Chart
        {
            public readonly List<Islet> islets = new List<Islet>();
            public readonly Dictionary<string, Vector2> centres = new Dictionary<string, Vector2>();
            public Vector2 size;

            public Vector2 CentreOf(string island)
            {
                // Asking for an island that was not placed throws rather than returning the
                // origin.
                Vector2 c; if (!centres.TryGetValue(island, out c)) throw new KeyNotFoundException("no island " + island);
                return c;
            }

            /// <summary>The whole chart, centred on (0,0).</summary>
            public Rect Bounds { get { return new Rect(-size * 0.5f, size); } }
        }

        /// <summary>
        /// One disc of the chart: home, a hub, or a node on a spoke.
        /// </summary>
        public sealed class Islet
        {
            public string id;
            public string island;         // the island the disc belongs to
            public string prev;           // a node's disc: the islet before it on the spoke, else the hub
            public IsletKind kind;
            public float radius;
            public Vector2 centre;
        }

        public enum IsletKind { Home, Hub, Node }

        private sealed class Arm
        {
            public string id;
            public double cx, cy;
            public double hubR;
            public Foot hubFoot;                                  // the hub's footprint, about its centre
            public readonly List<Spot> islets = new List<Spot>(); // ordered: the spoke's drawn line
        }

        private sealed class Spot
        {
            public SkillNode node;
            public double x, y;
            public double r;
            public string prev;                                 // the islet before this one, else the hub
        }

        /// <summary>
        /// A node's parts about its centre, with their bounding box.
        /// </summary>
        private sealed class Foot
        {
            public readonly Rect box;
            public readonly Rect[] parts;

            public Foot(SkillNode n) : this(FootprintParts(n)) { }

            public Foot(Rect[] parts) { this.parts = parts; this.box = Bounds(parts); }

            /// <summary>Whether any part of this footprint comes within <paramref name="gap"/> of any part of the other.</summary>
            public bool Touches(Vector2 at, Foot o, Vector2 oAt, float gap)
            {
                // The cheap bounding-box test rules out most pairs before any part is compared
                // with any other part.
                if (!ClashBy(box, at, o.box, oAt, gap)) return false;
                foreach (var p in parts) foreach (var q in o.parts)
                    if (ClashBy(p, at, q, oAt, gap)) return true;
                return false;
            }
        }

        /// <summary>
        /// The islets as the nodes currently stand: home, every hub, and every node of a spoke.
        /// </summary>
        public static List<Islet> IsletsOf(IList<SkillNode> nodes, Vector2 home)
        {
            var islets = new List<Islet>
            {
                new Islet { id = Home, island = Home, kind = IsletKind.Home, radius = HomeRadius, centre = home }
            };
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                if (SkillTreeRift.Is(n)) continue;
                if (n.role == NodeRole.Hub)
                {
                    islets.Add(new Islet { id = n.id, island = n.id, kind = IsletKind.Hub, radius = HubRadius, centre = n.pos });
                }
                else
                {
                    string island = IslandOf(nodes, n.id);
                    islets.Add(new Islet
                    {
                        id = n.id, island = island, kind = IsletKind.Node, radius = RadiusOf(n), centre = IsletCentre(n),
                        prev = !string.IsNullOrEmpty(n.prereqId) && n.prereqId != island ? n.prereqId : island
                    });
                }
            }
            return islets;
        }

        /// <summary>The size of a chart centred on (0,0) that holds every islet, with its margin.</summary>
        public static Vector2 ChartSize(IEnumerable<Islet> islets)
        {
            float w = 0f, h = 0f;
            foreach (var i in islets)
            {
                // The chart is symmetric about the origin, so only the farthest extent on either
                // side matters. A farthest x of 500 gives a width of 2 * ceil(590) = 1180. With no
                // islets the size is 180 by 180.
                w = Mathf.Max(w, Mathf.Abs(i.centre.x) + i.radius);
                h = Mathf.Max(h, Mathf.Abs(i.centre.y) + i.radius);
            }
            return new Vector2(2f * Mathf.Ceil(w + ChartMargin), 2f * Mathf.Ceil(h + ChartMargin));
        }

        /// <summary>The chart size for the nodes as they stand, with home at <paramref name="home"/>.</summary>
        public static Vector2 SizeFor(IList<SkillNode> nodes, Vector2 home)
        {
            return ChartSize(IsletsOf(nodes, home));
        }

        /// <summary>The bounding box for the currently placed islands.</summary>
        public static Rect BoundsOf(SkillTreeAsset t)
        {
            var size = SizeFor(t.nodes, HomeOf(t));
            return new Rect(-size * 0.5f, size);
        }

        /// <summary>
        /// The frame of an island: its hub's disc and footprint, and each spoke's first node's disc and
        /// footprint, outset by <see cref="FrameMargin"/>.
        /// </summary>
        public static Rect FrameOf(IList<SkillNode> nodes, string island, Vector2 home)
        {
            // The home island uses the given home position and HomeRadius in place of a hub.
            var host = island == Home ? null : Find(nodes, island);
            var hc = host != null ? host.pos : home;
            float farLeft = host != null ? host.pos.x - HubRadius : hc.x - HomeRadius;
            float farRight = host != null ? host.pos.x + HubRadius : hc.x + HomeRadius;
            float farDown = host != null ? host.pos.y - HubRadius : hc.y - HomeRadius;
            float farUp = host != null ? host.pos.y + HubRadius : hc.y + HomeRadius;
            var hub = host != null ? Footprint(host) : Bounds(HomeFootprintParts());
            farLeft = Mathf.Min(farLeft, hc.x + hub.xMin);
            farRight = Mathf.Max(farRight, hc.x + hub.xMax);
            farDown = Mathf.Min(farDown, hc.y + hub.yMin);
            farUp = Mathf.Max(farUp, hc.y + hub.yMax);
            foreach (var spoke in Families(nodes, island))
            {
                var first = spoke[0];
                var fc = IsletCentre(first);
                float r = RadiusOf(first);
                var f = Footprint(first);
                // Only each spoke's first node widens the frame; later nodes along the spoke can
                // reach past it.
                farLeft = Mathf.Min(farLeft, Mathf.Min(fc.x - r, first.pos.x + f.xMin));
                farRight = Mathf.Max(farRight, Mathf.Max(fc.x + r, first.pos.x + f.xMax));
                farDown = Mathf.Min(farDown, Mathf.Min(fc.y - r, first.pos.y + f.yMin));
                farUp = Mathf.Max(farUp, Mathf.Max(fc.y + r, first.pos.y + f.yMax));
            }
            return Rect.MinMaxRect(farLeft - FrameMargin, farDown - FrameMargin,
                                   farRight + FrameMargin, farUp + FrameMargin);
        }

        /// <summary>
        /// Places every node and returns the chart, memoised on the row's shape, then seats the rift's nodes.
        /// </summary>
        public static Chart Place(IList<SkillNode> all)
        {
            var chart = PlaceLaid(Laid(all));
            // The rift nodes are seated only after the laid nodes have their positions.
            SkillTreeRift.Seat(all);
            return chart;
        }

        private static Chart PlaceLaid(IList<SkillNode> nodes)
        {
            // Memoised on the row's shape: placement is deterministic in the row alone.
            string key = ShapeKey(nodes);
            (Vector2[] pos, Chart chart) state;
            // On a miss, Layout writes every node's pos, and those positions are snapshotted by
            // row index. On a hit, the same Chart instance is returned again.
            if (!Placed.TryGetValue(key, out state))
            {
                var chart = Layout(nodes);
                var pos = new Vector2[nodes.Count];
                for (int i = 0; i < nodes.Count; i++) pos[i] = nodes[i].pos;
                Placed[key] = state = (pos, chart);
            }
            // This runs on a miss as well, where it changes nothing. The key holds the ids in row
            // order, so index i always names the same node.
            for (int i = 0; i < nodes.Count; i++) nodes[i].pos = state.pos[i];
            return state.chart;
        }

        /// <summary>
        /// Everything the placement reads off a node: its place in the row, its prerequisites, role, maxed
        /// flag, price width, rank count, and its hub sign or tile shape.
        /// </summary>
        private static string ShapeKey(IList<SkillNode> nodes)
        {
            // Anything new the placement reads off a node must be added here, or a cached layout
            // will be reused for a different row.
            var s = new StringBuilder("islets|");
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                // The separator characters keep neighbouring fields from running into each other.
                s.Append(n.id).Append('<').Append(n.prereqId).Append('&').Append(n.prereq2Id)
                    .Append(n.prereqMaxed ? '!' : '.').Append((int)n.role).Append('#').Append(PriceChars(n)).Append('r').Append(n.MaxRanks).Append('@')
                    .Append(n.role == NodeRole.Hub
                        ? "hub" + SkillTreeMap.SignLetters(n).ToString()
                        : SkillTreeLayout.TileShape(n))
                    .Append('|');
            }
            return s.ToString();
        }

        /// <summary>The fixed seats of the stock hubs, before <see cref="SeedScale"/>.</summary>
        public static readonly (string island, Vector2 pos)[] Seeds =
        {
            ("home", new Vector2(0f, 0f)),
            ("turret.auto.unlock", new Vector2(1000f, 0f)),
            ("ability.fireball.unlock", new Vector2(980f, -1000f)),
            ("wall.unlock", new Vector2(1000f, 820f)),
            ("turret.flame.unlock", new Vector2(2000f, -520f)),
            ("turret.fan.unlock", new Vector2(2000f, 560f)),
            ("ability.tidalwall.unlock", new Vector2(2950f, -1300f)),
            ("turret.tesla.unlock", new Vector2(3050f, -340f)),
            ("turret.mortar.unlock", new Vector2(3000f, 860f)),
            ("ability.lightning.unlock", new Vector2(4050f, -1150f)),
            ("turret.laser.unlock", new Vector2(4050f, 280f)),
            ("ability.reverse.unlock", new Vector2(4000f, 1300f)),
            ("turret.blackhole.unlock", new Vector2(5050f, -380f))
        };

        // The computed seats, per ShapeKey: one entry per distinct row structure this process has placed.
        private static readonly Dictionary<string, (Vector2[] pos, Chart chart)> Placed =
            new Dictionary<string, (Vector2[] pos, Chart chart)>();

        /// <summary>The layout itself.</summary>
        public static Chart Layout(IList<SkillNode> all)
        {
            var nodes = Laid(all);
            // home first, then the hubs in row order.
            var islands = new List<string> { Home };
            // Island order drives the order of the seeds, the spreads and Settle's pair loop, so
            // it must stay deterministic for the cache to hold.
            for (int i = 0; i < nodes.Count; i++) if (nodes[i].role == NodeRole.Hub) islands.Add(nodes[i].id);

            var links = Links(nodes);
            var fams = new Dictionary<string, List<List<SkillNode>>>();
            for (int i = 0; i < islands.Count; i++) fams[islands[i]] = Families(nodes, islands[i]);
            var foot = new Dictionary<string, Foot>();
            // A repeated id keeps only the last node's footprint.
            for (int i = 0; i < nodes.Count; i++) foot[nodes[i].id] = new Foot(nodes[i]);

            // The first island linked from home stays where it is seeded.
            string pinned = null;
            // This is the first home link in link order, which is the row order of the hubs. With
            // no home link, nothing is pinned.
            foreach (var l in links) { if (l.Item1 == Home) { pinned = l.Item2; break; } }

            var seeds = Seed(islands, links);
            var arms = new Dictionary<string, Arm>();

            // Spread and settle until the packing stops moving.
            for (int rounds = 1; ; rounds++)
            {
                for (int i = 0; i < islands.Count; i++)
                    arms[islands[i]] = Spread(islands[i], seeds, fams[islands[i]], links, nodes, foot);
                // Settle moves the seats in seeds in place, so the next round spreads every island
                // from its new seat and link directions.
                var bad = Settle(islands, arms, seeds, links, pinned, foot);
                if (bad == null) break;
                if (rounds >= PackRounds)
                    throw new InvalidOperationException($"SkillTreeIslands: the islands do not pack in {PackRounds} rounds (last: {bad})");
            }
            var chart = Finish(nodes, islands, arms);
            SkillTreeRift.Seat(all);
            return chart;
        }

        /// <summary>
        /// Every island's starting seat: a fixed one from <see cref="Seeds"/>, else a column by its depth in
        /// the links, sorted by the mean height of its linked seats and spread apart within the column.
        /// </summary>
        private static Dictionary<string, (double, double)> Seed(List<string> islands, List<(string, string)> links)
        {
            var depth = new Dictionary<string, int>();
            for (int i = 0; i < islands.Count; i++) depth[islands[i]] = 0;
            // Each pass lengthens known paths by one, and islands.Count passes cover any chain
            // without loops. A link to an unknown island is skipped.
            for (int r = 0; r < islands.Count; r++)
                for (int i = 0; i < links.Count; i++)
                {
                    var (a, b) = links[i];
                    if (depth.ContainsKey(a) && depth.ContainsKey(b)) depth[b] = Math.Max(depth[b], depth[a] + 1);
                }
            var levels = new SortedDictionary<int, List<string>>();
            var seeds = new Dictionary<string, (double, double)>();
            for (int i = 0; i < islands.Count; i++)
            {
                var island = islands[i];
                bool fixedHub = false;
                for (int k = 0; k < Seeds.Length; k++)
                    if (Seeds[k].island == island)
                    {
                        // Fixed seats are scaled, so (1000, 0) becomes (280, 0).
                        seeds[island] = (Seeds[k].pos.x * SeedScale, Seeds[k].pos.y * SeedScale);
                        fixedHub = true;
                        break;
                    }
                if (!fixedHub)
                {
                    List<string> level;
                    if (!levels.TryGetValue(depth[island], out level)) levels[depth[island]] = level = new List<string>();
                    level.Add(island);
                }
            }

            var spacing = 196.0;
            // The levels run in ascending depth, so an island's root-side neighbours at lower
            // depths are already seeded when it is sorted.
            foreach (var pair in levels)
            {
                var level = pair.Value;
                var keys = new (double key, int order, string island)[level.Count];
                for (int t = 0; t < level.Count; t++)
                {
                    double sum = 0; int got = 0;
                    for (int i = 0; i < links.Count; i++)
                    {
                        var (a, b) = links[i];
                        (double, double) q;
                        if (b == level[t] && seeds.TryGetValue(a, out q)) { sum += q.Item2; got++; }
                    }
                    // With no seeded root-side island, the wanted height is 0.
                    keys[t] = (got > 0 ? sum / got : 0, t, level[t]);
                }
                // Ties keep row order, so the sort is deterministic.
                Array.Sort(keys, (a, b) => a.key != b.key ? a.key.CompareTo(b.key) : a.order.CompareTo(b.order));

                // Push the level apart, then recentre it on its wanted heights.
                var y = new double[keys.Length];
                double mean = 0.0, seedMean = 0.0;
                for (int i = 0; i < y.Length; i++)
                {
                    // Each island goes no higher than wanted and at least 196 below the one before
                    // it.
                    y[i] = i == 0 ? keys[i].key : Math.Max(keys[i].key, y[i - 1] + spacing);
                    mean += keys[i].key;
                    seedMean += y[i];
                }
                // Shifts the pushed level so its mean matches the mean of the wanted heights. Two
                // wanted heights of 0 become 0 and 196, then -98 and 98.
                var center = mean / y.Length - seedMean / y.Length;
                for (int i = 0; i < y.Length; i++) seeds[keys[i].island] = (FallbackColumn * pair.Key * SeedScale, y[i] + center);
            }
            return seeds;
        }

        /// <summary>
        /// The result is always in [0, m), even for negative a.
        /// </summary>
        private static double Mod(double a, double m) { var r = a % m; return r < 0 ? r + m : r; }

        /// <summary>The shortest way round between two angles, in degrees.</summary>
        private static double AngleDistDeg(double a, double b) { return Math.Abs(Mod(a - b + 180, 360) - 180); }

        private static double Dist(double ax, double ay, double bx, double by) { return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by)); }

        /// <summary>The distance from segment a-b to the point.</summary>
        private static double SegDist(double ax, double ay, double bx, double by, double px, double py)
        {
            double nx, ny; return SegDist(ax, ay, bx, by, px, py, out nx, out ny);
        }

        /// <summary>And the unit direction from the segment's nearest point to (px,py), or the segment's normal
        /// when the point lies on it.</summary>
        private static double SegDist(double ax, double ay, double bx, double by, double px, double py,
                                      out double nx, out double ny)
        {
            double dx = bx - ax, dy = by - ay;
            // The floor keeps a zero-length segment from dividing by zero; it then acts as a
            // point.
            double len = Math.Max(dx * dx + dy * dy, 1e-9);
            double t = ((px - ax) * dx + (py - ay) * dy) / len;
            // Clamps to the segment's ends, so points past an end measure to that end.
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            double ux = px - (ax + t * dx), uy = py - (ay + t * dy);
            double d = Math.Sqrt(ux * ux + uy * uy);
            // A point on the segment gets the perpendicular (-dy, dx), normalised, as its
            // direction.
            if (d > 1e-9) { nx = ux / d; ny = uy / d; }
            else { var ll = Math.Sqrt(len); nx = -dy / ll; ny = dx / ll; }
            return d;
        }

        /// <summary>An island's points: its hub as a disc, and each islet of its spokes as a disc.</summary>
        private static IEnumerable<(double, double, double)> Points(Arm a)
        {
            yield return (a.cx, a.cy, a.hubR);
            foreach (var s in a.islets) yield return (s.x, s.y, s.r);
        }

        // --- A hub's ring of spokes ---------------------------------------------------------------------

        /// <summary>
        /// One island's spokes, laid out round its hub: each spoke takes a free angle clear of the island's
        /// links, and the ring grows outwards until the spokes clear the hub, the links and each other.
        /// </summary>
        private static Arm Spread(string isle, Dictionary<string, (double, double)> pos,
                                  List<List<SkillNode>> fams, List<(string, string)> links,
                                  IList<SkillNode> nodes, Dictionary<string, Foot> foot)
        {
            Foot hubFoot, found;
            hubFoot = isle == Home
                ? new Foot(HomeFootprintParts())
                : (foot.TryGetValue(isle, out found) ? found : null);
            // Home's footprint is built here. A hub missing from foot gets null, and the hub
            // clearance check is then skipped.
            var arm = new Arm { id = isle, cx = pos[isle].Item1, cy = pos[isle].Item2, hubR = isle == Home ? HomeRadius : HubRadius, hubFoot = hubFoot };
            int n = fams.Count;
            // An island with no spokes is just its hub.
            if (n == 0) return arm;

            // The directions of the island's links.
            var dirs = new List<double>();
            var lines = new List<(double, double, double, double)>();
            for (int i = 0; i < links.Count; i++)
            {
                var (a, b) = links[i];
                if (a != isle && b != isle) continue;
                var (ox, oy) = pos[a == isle ? b : a];
                // Angles are in degrees in (-180, 180]; AngleDistDeg handles the wrap against the
                // 0 to 360 candidates.
                dirs.Add(Math.Atan2(oy - arm.cy, ox - arm.cx) * 180.0 / Math.PI);
                lines.Add((arm.cx, arm.cy, ox, oy));
            }
            var free = new List<double>();
            // There are 720 half-degree candidates, and those within 13 degrees of a link,
            // inclusive, are dropped. A single link at 0 degrees removes 53 of them, leaving 667.
            for (int k = 0; k < 720; k++)
            {
                double ang = k * 0.5;
                bool ok = true;
                foreach (var dir in dirs) if (AngleDistDeg(ang, dir) <= LinkWedgeDeg) { ok = false; break; }
                if (ok) free.Add(ang);
            }
            if (free.Count < n)
                throw new InvalidOperationException($"SkillTreeIslands: {isle} has {n} families and room for {free.Count} spokes between its links");

            var angs = new double[n];
            // want is a share of the free list, not of degrees. Slot i starts at the middle of the
            // i-th equal share, so the gaps at the links are skipped over.
            double want = free.Count / (double)n;
            fams = ShortestTowardTheLinks(fams, free, want, dirs);
            // Half the free count is the free arc in degrees. With 667 free and 3 spokes, sep =
            // 333.5 / 3 * 0.7, about 77.8 degrees.
            double sep = free.Count * 0.5 / n * SpokeSpread;
            for (int i = 0; i < n; i++)
                angs[i] = free[Fitting(free, (int)((i + 0.5) * want), fams[i], foot, angs, i, sep)];

            // For a hub the first term is 28 + 13 + 18 = 59. The second term keeps 34 units of arc
            // per spoke's share: with 667 free and 3 spokes it is about 17.5, so 59 wins.
            double floor = Math.Max(arm.hubR + NodeRadius + HubGap, 34 / (free.Count * 0.5 / n * Math.PI / 180));
            // The radius grows 4 units at a time for at most 201 tries.
            for (double r0 = 0; r0 <= RingGrowMax; r0 += RingGrow)
            {
                Fill(arm, fams, angs, floor + r0);
                if (Clear(arm, lines, hubFoot, foot)) return arm;
            }
            throw new InvalidOperationException($"SkillTreeIslands: {isle}'s spokes do not clear within {RingGrowMax} of their ring");
        }

        /// <summary>
        /// Assigns the families to the ring's slots: the smallest families to the slots nearest a link.
        /// </summary>
        private static List<List<SkillNode>> ShortestTowardTheLinks(List<List<SkillNode>> fams,
                                                                    List<double> cand, double step,
                                                                    List<double> dirs)
        {
            int n = fams.Count;
            var near = new double[n];
            for (int k = 0; k < n; k++)
            {
                near[k] = 180;
                // This must use the same slot index as Spread uses when picking angles, or the
                // nearness values describe the wrong slots.
                var at = cand[(int)((k + 0.5) * step)];
                foreach (var dir in dirs) near[k] = Math.Min(near[k], AngleDistDeg(at, dir));
            }
            var slots = new List<int>();
            var bySize = new List<int>();
            for (int i = 0; i < n; i++) { slots.Add(i); bySize.Add(i); }
            // Slots are ranked by nearness to a link and families by size, with ties broken by
            // index, so the smallest family gets the nearest slot.
            slots.Sort((x, y) => near[x] != near[y] ? near[x].CompareTo(near[y]) : x.CompareTo(y));
            bySize.Sort((x, y) => {
                if (fams[x].Count == fams[y].Count) return x.CompareTo(y);
                return fams[x].Count.CompareTo(fams[y].Count);
            });
            var nearest = new List<SkillNode>[n];
            for (int i = 0; i < n; i++) nearest[slots[i]] = fams[bySize[i]];
            return new List<List<SkillNode>>(nearest);
        }

        /// <summary>
        /// The candidate nearest <paramref name="at"/> where the family fits, preferring one at least
        /// <paramref name="sep"/> from the angles already taken, else the one furthest from them.
        /// </summary>
        private static int Fitting(List<double> cand, int at, List<SkillNode> fam,
                                   Dictionary<string, Foot> foot, double[] taken, int count, double sep)
        {
            // If no candidate fits, the first slot is returned anyway.
            int best = at;
            double bestClear = -1;
            for (int step = 0; step < cand.Count; step++)
                foreach (var i in step == 0 ? new[] { at } : new[] { at + step, at - step })
                {
                    if (i < 0 || i >= cand.Count || !SpokeFits(fam, cand[i], foot)) continue;
                    // With nothing taken, the clearance is 360 and the first fitting candidate
                    // wins.
                    double clear = 360;
                    for (int j = 0; j < count; j++) clear = Math.Min(clear, AngleDistDeg(cand[i], taken[j]));
                    if (clear >= sep) return i;
                    if (clear > bestClear) { best = i; bestClear = clear; }
                }
            return best;
        }

        /// <summary>
        /// Whether a whole family laid along this angle keeps every pair of its nodes clear.
        /// </summary>
        private static bool SpokeFits(List<SkillNode> fam, double angle, Dictionary<string, Foot> foot)
        {
            double ux = Math.Cos(angle * Math.PI / 180), uy = Math.Sin(angle * Math.PI / 180);
            for (int i = 0; i < fam.Count; i++)
                for (int j = i + 1; j < fam.Count; j++)
                {
                    // Matches Fill's spacing of Step per link along the chain.
                    double d = (j - i) * Step;
                    // Chain neighbours may touch and others keep FootprintGap, plus one unit in
                    // both cases.
                    float gap = (j == i + 1 ? 0f : FootprintGap) + 1;
                    // The y offset is negated because footprints live in the flipped drawn axis,
                    // as NodeAt does.
                    if (foot[fam[i].id].Touches(Vector2.zero, foot[fam[j].id], new Vector2((float)(ux * d), (float)-(uy * d)), gap))
                        return false;
                }
            return true;
        }

        /// <summary>Fills the rings to <paramref name="r0"/>, republishing the islets <see cref="Clear"/> reads.</summary>
        private static void Fill(Arm arm, List<List<SkillNode>> fams, double[] angs, double r0)
        {
            arm.islets.Clear();
            for (int i = 0; i < fams.Count; i++)
            {
                var fam = fams[i];
                double ux = Math.Cos(angs[i] * Math.PI / 180), uy = Math.Sin(angs[i] * Math.PI / 180);
                string prev = arm.id;
                for (int k = 0; k < fam.Count; k++)
                {
                    var node = fam[k];
                    double d = r0 + k * Step;
                    // A spoke's first node gets the island's id as prev; each later node gets the
                    // node before it.
                    arm.islets.Add(new Spot { node = node, x = arm.cx + ux * d, y = arm.cy + uy * d, r = RadiusOf(node), prev = prev });
                    prev = node.id;
                }
            }
        }

        /// <summary>
        /// Flips y to the drawn orientation used by Finish and moves from the islet centre to the
        /// node position.
        /// </summary>
        private static Vector2 NodeAt(Spot s) { return new Vector2((float)s.x, (float)(-s.y - IsletDy)); }

        /// <summary>
        /// Whether the filled rings clear the hub, the island's own links, and each other.
        /// </summary>
        private static bool Clear(Arm arm, List<(double, double, double, double)> own, Foot hubFoot, Dictionary<string, Foot> foot)
        {
            var sp = arm.islets;
            var hubAt = new Vector2((float)arm.cx, (float)(-arm.cy));
            for (int i = 0; i < sp.Count; i++)
            {
                var a = sp[i];
                // A circle node at the floor radius clears by exactly 59 - 13 - 28 = 18, which the
                // tolerance lets pass. A diamond there clears only 11, so the ring grows.
                if (Dist(a.x, a.y, arm.cx, arm.cy) - a.r - arm.hubR < 17.999999) return false;
                foreach (var (lx0, ly0, lx1, ly1) in own)
                    if (SegDist(lx0, ly0, lx1, ly1, a.x, a.y) < a.r + LinkClear) return false;
                var at = NodeAt(a);
                var fa = foot[a.node.id];
                if (hubFoot != null && fa.Touches(at, hubFoot, hubAt, FootprintGap + 1f)) return false;
                for (int j = i + 1; j < sp.Count; j++)
                {
                    var b = sp[j];
                    bool neighbours = b.prev == a.node.id || a.prev == b.node.id;
                    // Chain neighbours need 8 units between their discs and other pairs 9. The
                    // tolerance lets an exact 8 pass.
                    if (Dist(a.x, a.y, b.x, b.y) - a.r - b.r < (neighbours ? 7.999999 : 9.0)) return false;
                    if (fa.Touches(at, foot[b.node.id], NodeAt(b), (neighbours ? 0f : FootprintGap) + 1f)) return false;
                }
            }
            return true;
        }

        /// <summary>An island's drawn parts: its hub first, then its spokes' nodes.</summary>
        private static IEnumerable<(Foot, Vector2)> Feet(Arm a, Dictionary<string, Foot> foot)
        {
            // A missing hub footprint contributes nothing.
            if (a.hubFoot != null) yield return (a.hubFoot, new Vector2((float)a.cx, (float)(-a.cy)));
            foreach (var s in a.islets) yield return (foot[s.node.id], NodeAt(s));
        }

        private static bool FeetClash(Arm a, Arm b, Dictionary<string, Foot> foot)
        {
            foreach (var (fa, pa) in Feet(a, foot))
                foreach (var (fb, pb) in Feet(b, foot))
                    if (fa.Touches(pa, fb, pb, FootprintGap + 1f)) return true;
            return false;
        }

        /// <summary>
        /// Pushes the islands apart in pairs while any two are within <see cref="ArmGap"/> of each other, their
        /// hubs within <see cref="HubSpacing"/>, or their parts touch; then pushes every island off any link it
        /// is not an end of. The <paramref name="pinned"/> island never moves. Returns what clashed, or null
        /// once nothing does.
        /// </summary>
        private static string Settle(List<string> islands, Dictionary<string, Arm> arms, Dictionary<string, (double, double)> pos,
                                     List<(string, string)> links, string pinned, Dictionary<string, Foot> foot)
        {
            string bad = null;
            for (int i = 0; i < islands.Count; i++)
                for (int j = i + 1; j < islands.Count; j++)
                {
                    var a = islands[i]; var b = islands[j];
                    double clear = double.PositiveInfinity;
                    // This is the least gap between any disc of one island and any disc of the
                    // other.
                    foreach (var (ax, ay, ar) in Points(arms[a]))
                        foreach (var (bx, by, br) in Points(arms[b]))
                            clear = Math.Min(clear, Dist(ax, ay, bx, by) - ar - br);
                    var dx = pos[b].Item1 - pos[a].Item1;
                    var dy = pos[b].Item2 - pos[a].Item2;
                    var far = Math.Sqrt(dx * dx + dy * dy);
                    // A pair is left alone only when its discs are 60 apart, its hubs 300 apart,
                    // and no footprints touch.
                    if (clear >= ArmGap && far >= HubSpacing && !FeetClash(arms[a], arms[b], foot)) continue;
                    // Coincident seats are pushed apart along x.
                    if (far < 1e-6) { dx = 1; dy = 0; } else { dx /= far; dy /= far; }
                    var push = Math.Max(ArmGap - clear, HubSpacing - far);
                    // Each side moves half the shortfall plus 2, so a clash of footprints alone
                    // still moves 2. A clearance of 40 at 350 apart moves each by 12. A pinned
                    // side stays put, and the other moves only its half.
                    var half = push > 0 ? push * 0.5 + 2 : 2;
                    if (a != pinned) pos[a] = (pos[a].Item1 - dx * half, pos[a].Item2 - dy * half);
                    if (b != pinned) pos[b] = (pos[b].Item1 + dx * half, pos[b].Item2 + dy * half);
                    bad = a + " and " + b;
                }
            // no link may pass within LinkClear of any point of an island it is not an end of.
            foreach (var l in links)
                foreach (var island in islands)
                {
                    if (island == l.Item1 || island == l.Item2) continue;
                    var (ax, ay) = pos[l.Item1];
                    var (bx, by) = pos[l.Item2];
                    double nx, ny;
                    // This direction points from the link towards the island's hub, and is the way
                    // the island is pushed.
                    SegDist(ax, ay, bx, by, arms[island].cx, arms[island].cy, out nx, out ny);
                    var push = 0.0;
                    foreach (var (px, py, pr) in Points(arms[island]))
                    {
                        double qx, qy;
                        var dp = SegDist(ax, ay, bx, by, px, py, out qx, out qy);
                        var need = pr + LinkClear;
                        if (dp >= need) continue;
                        // A point on the far side of the link from the hub has to cross it.
                        push = Math.Max(push, qx * nx + qy * ny >= 0 ? need - dp : need + dp);
                    }
                    if (push <= 0) continue;
                    bad = "the " + l.Item1 + " - " + l.Item2 + " link and " + island;
                    // The clash is still reported, so the round does not count as settled.
                    if (island == pinned) continue;
                    // Adds 2 beyond the need, like the pair push, so an exact fit does not stall.
                    pos[island] = (pos[island].Item1 + nx * (push + 2), pos[island].Item2 + ny * (push + 2));
                }
            return bad;
        }

        /// <summary>Finishes the layout: centres it on the origin, flips the y axis, writes every node's
        /// position and returns the chart.</summary>
        private static Chart Finish(IList<SkillNode> nodes, List<string> islands, Dictionary<string, Arm> arms)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            for (int i = 0; i < islands.Count; i++)
                foreach (var (x, y, r) in Points(arms[islands[i]]))
                {
                    minX = Math.Min(minX, x - r); maxX = Math.Max(maxX, x + r);
                    minY = Math.Min(minY, y - r); maxY = Math.Max(maxY, y + r);
                }
            // The centre is rounded so every final position lands on whole units.
            double ox = Math.Round((minX + maxX) * 0.5), oy = Math.Round((minY + maxY) * 0.5);
            // Flips y, so the drawn chart has y upward where the packing had it downward.
            Vector2 T(double px, double py) { return new Vector2((float)Math.Round(px - ox), (float)Math.Round(oy - py)); }

            var placedChart = new Chart();
            foreach (var island in islands)
            {
                var a = arms[island];
                var centre = T(a.cx, a.cy);
                placedChart.centres[island] = centre;
                placedChart.islets.Add(new Islet { id = island, island = island, kind = island == Home ? IsletKind.Home : IsletKind.Hub, radius = (float)a.hubR, centre = centre });
                foreach (var s in a.islets)
                    placedChart.islets.Add(new Islet { id = s.node.id, island = island, prev = s.prev, kind = IsletKind.Node, radius = (float)s.r, centre = T(s.x, s.y) });
            }

            var now = new Dictionary<string, Vector2>();
            foreach (var p in placedChart.islets)
                if (p.kind == IsletKind.Hub) now[p.id] = p.centre;
                else if (p.kind == IsletKind.Node) now[p.id] = p.centre - new Vector2(0, IsletDy);
            foreach (var node in nodes)
            {
                Vector2 s;
                // Every laid node is on a hub or a spoke of its island, so one missing here means
                // the row changed during layout.
                if (!now.TryGetValue(node.id, out s)) throw new InvalidOperationException("SkillTreeIslands: " + node.id + " was not placed");
                node.pos = s;
            }
            // The size comes from the islet discs only, not from the footprints around them.
            placedChart.size = ChartSize(placedChart.islets);
            return placedChart;
        }
    }
}
