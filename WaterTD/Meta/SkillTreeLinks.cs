using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WaterTD.Meta
{
    /// <summary>The skill-tree links, drawn as one mesh.</summary>
    public sealed class SkillTreeLinks : MaskableGraphic
    {
        /// <summary>
        /// One drawn link. from and to are the end ids, a and b their centres. Set compares only a,
        /// b, colour and width.
        /// </summary>
        public struct Segment
        {
            public string from;
            public string to;
            public Vector2 a, b;
            public Color colour;
            public float width;
            public Color halo;
            public float haloWidth;
            public bool dashed;
            // The grid the strokes are walked on. Null means: walk them
            // from a to b.
            public List<Vector2Int> pixels;
        }

        /// <summary>The weight of a link: one pixel.</summary>
        public const float Width = 1f;

        /// <summary>The weight of a maxed edge.</summary>
        public const float MaxedWidth = 2f;

        /// <summary>How far an open edge steps from its arm toward the sea.</summary>
        public const float OpenToSea = 0.45f;

        /// <summary>How far a locked edge steps from the slate toward the sea.</summary>
        public const float LockedToSea = 0.5f;

        private List<Segment> segments = new List<Segment>();

        public int Count => segments.Count;

        /// <summary>The edges: prereqId -> id, and a node without a
        /// prereq to its hub - home for a base node, its island otherwise.</summary>
        public static List<(string from, string to)> Ends(SkillTreeAsset t)
        {
            // A prereq that names the node itself or is not found in the tree is skipped. A prereq
            // listed twice gives two edges.
            var outp = new List<(string, string)>();
            if (t == null || t.nodes == null) return outp;
            foreach (var n in t.nodes)
            {
                // A rift gets no link.
                if (SkillTreeRift.Is(n)) continue;
                int before = outp.Count;
                foreach (var from in new string[] { n.prereqId, n.prereq2Id, n.prereq3Id })
                    if (!string.IsNullOrEmpty(from) && from != n.id && t.Find(from) != null)
                        outp.Add((from, n.id));
                // When no prereq edge was added, the node links to its hub instead: "home" for a
                // hub node, its island id otherwise.
                if (outp.Count == before)
                    outp.Add(((n.role == NodeRole.Hub ? "home" : SkillTreeIslands.IslandOf(t.nodes, n.id)), n.id));
            }
            return outp;
        }

        /// <summary>How a link at this edge is stroked - colour and width -
        /// from the state of its child node.</summary>
        public static (Color colour, float width) Style(NodeState child, Color arm)
        {
            switch (child)
            {
                case NodeState.Maxed:
                    // Earned: the arm's full colour, drawn heavier.
                    return (arm, MaxedWidth);
                case NodeState.Purchasable:
                    // Open: the arm, part way to the sea.
                    return (Color.Lerp(arm, SkillTreeLayout.Sea, OpenToSea), Width);
                case NodeState.Locked:
                    // Locked: between the slate and the sea.
                    return (Color.Lerp(SkillTreeLayout.Slate, SkillTreeLayout.Sea, LockedToSea), Width);
                default:
                    // Any other state is styled like Purchasable.
                    return (Color.Lerp(arm, SkillTreeLayout.Sea, 0.45f), Width);
            }
        }

        /// <summary>The segments, styled from the state, walked between the
        /// silhouettes of their two end tiles.</summary>
        public static List<Segment> Segments(SkillTreeAsset t, SaveData s)
        {
            var outp = new List<Segment>();
            foreach (var edge in Ends(t))
            {
                string parent = edge.from, child = edge.to;
                // The child is always a node of t.nodes, since Ends only emits n.id. The parent
                // may be "home" or an island id rather than a node.
                SkillNode childNode = t.Find(child);
                Color arm = SkillTreeLayout.ArmColour(SkillTreeLayout.ArmOf(t, childNode));
                var st = Style(SkillTreeScreen.State(t, s, child), arm);
                Color colour = st.colour;
                float width = st.width;
                // The tile look may restyle the link and add a halo or a dash.
                Color halo = Color.clear;
                float haloWidth = 0f;
                bool dashed = false;
                // With StateLook at 0 the halo stays clear at width 0 and the link is not dashed.
                if (SkillTreeTile.StateLook != 0)
                    SkillTreeTile.LookLink(
                        SkillTreeScreen.State(t, s, child), arm,
                        ref colour, ref width, out halo, out haloWidth, out dashed);
                Vector2 from = SkillTreeMap.CentreOf(t, parent);
                outp.Add(new Segment
                {
                    from = parent,
                    to = child,
                    a = from,
                    b = childNode.pos,
                    colour = colour,
                    width = width,
                    halo = halo,
                    haloWidth = haloWidth,
                    dashed = dashed,
                    pixels = VisiblePixels(
                        from, ShapeOf(t, parent), childNode.pos,
                        SkillTreeLayout.TileShape(childNode)),
                });
            }
            return outp;
        }

        /// <summary>Which tile a link connects - a named node, or the base
        /// hub.</summary>
        public static string ShapeOf(SkillTreeAsset t, string id)
        {
            if (id == "home") return "node_hub";
            SkillNode n = t != null ? t.Find(id) : null;
            // Ids that are not nodes, such as island ids, take the hub shape.
            return n != null ? SkillTreeLayout.TileShape(n) : "node_hub";
        }

        /// <summary>The grid cells between two points, a to b, in order.</summary>
        public static List<Vector2Int> PixelsOf(Vector2 a, Vector2 b)
        {
            // Bresenham over floored coordinates, both ends included: (0,0) to (3,1) gives (0,0),
            // (1,0), (2,1), (3,1).
            int x = Mathf.FloorToInt(a.x), y = Mathf.FloorToInt(a.y);
            int x1 = Mathf.FloorToInt(b.x), y1 = Mathf.FloorToInt(b.y);
            // The capacity is the longer axis span plus one, which is the exact cell count.
            var p = new List<Vector2Int>(Mathf.Max(Mathf.Abs(x1 - x), Mathf.Abs(y1 - y)) + 1);
            int dx = Mathf.Abs(x1 - x), dy = -Mathf.Abs(y1 - y);
            int sx = x < x1 ? 1 : -1, sy = y < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                p.Add(new Vector2Int(x, y));
                if (x == x1 && y == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
            }
            return p;
        }

        /// <summary>Whether a body of this shape, centred at c, holds the
        /// centre of grid cell p. An unknown shape is the 56 px square.</summary>
        public static bool Covers(string shape, Vector2 c, Vector2Int p)
        {
            // Distances are taken from the cell's centre, half a unit in from its corner.
            float x = Mathf.Abs(p.x + 0.5f - c.x);
            float y = Mathf.Abs(p.y + 0.5f - c.y);
            switch (shape)
            {
                case "node_circle":
                    return x * x + y * y < 144f;            // r = 12
                case "node_diamond":
                    return x + y < 19f;                     // s = 19
                default:
                    // A 56 px square with a 1.5 px inset from each edge and the corners cut where
                    // the two insets sum below 6. node_hex also takes this branch.
                    float dx = 28f - x, dy = 28f - y;       // square / hub
                    return dx >= 1.5f && dy >= 1.5f && dx + dy >= 6f;
            }
        }

        /// <summary>The cells of a link outside its two end tiles: skip the
        /// leading cells inside the parent body and the trailing cells
        /// inside the child body.</summary>
        public static List<Vector2Int> VisiblePixels(Vector2 a, string aShape, Vector2 b, string bShape)
        {
            var path = PixelsOf(a, b);
            int i = 0;
            while (i < path.Count && Covers(aShape, a, path[i])) i++;
            int j = path.Count - 1;
            while (j >= 0 && Covers(bShape, b, path[j])) j--;
            // When the two tiles cover the whole path, the result is empty and OnPopulateMesh
            // draws nothing.
            return i > j ? new List<Vector2Int>() : path.GetRange(i, j - i + 1);
        }

        /// <summary>Whether a run's major axis is x.</summary>
        public static bool AlongX(List<Vector2Int> px)
        {
            // Under two cells, or at exactly 45 degrees, the run counts as along x.
            if (px.Count < 2) return true;
            return Mathf.Abs(px[px.Count - 1].x - px[0].x) >= Mathf.Abs(px[px.Count - 1].y - px[0].y);
        }

        /// <summary>Cells [from, to), joined into the fewest rectangles: one
        /// per stretch of cells on the same row (or column), thickened
        /// across the run by the width.</summary>
        public static int AddRuns(VertexHelper vh, List<Vector2Int> px, int from, int to,
            bool alongX, int width, Color32 c)
        {
            int runs = 0;
            from = Mathf.Max(0, from);
            to = Mathf.Min(px.Count, to);
            // Extra width grows only toward lower y (or x). With width 3 on row 5 along x, the
            // rect spans y 3 to 6.
            int thick = Mathf.Max(1, width) - 1;
            for (int i = from; i < to;)
            {
                int j = i;
                if (alongX)
                    while (j + 1 < to && px[j + 1].y == px[i].y) j++;
                else
                    while (j + 1 < to && px[j + 1].x == px[i].x) j++;
                // The rect covers the whole stretch, extended by the extra
                // weight on the cross axis.
                float x0 = Mathf.Min(px[i].x, px[j].x), x1 = Mathf.Max(px[i].x, px[j].x) + 1;
                float y0 = Mathf.Min(px[i].y, px[j].y), y1 = Mathf.Max(px[i].y, px[j].y) + 1;
                if (alongX) y0 -= thick; else x0 -= thick;
                AddQuad(vh, x0, y0, x1, y1, c);
                runs++;
                i = j + 1;
            }
            return runs;
        }

        /// <summary>A rect from its corners, two triangles.</summary>
        public static void AddQuad(VertexHelper vh, float x0, float y0, float x1, float y1, Color32 c)
        {
            // Indices start at the current vertex count so each quad appends to the mesh.
            int v = vh.currentVertCount;
            vh.AddVert(new Vector3(x0, y0), c, Vector4.zero);
            vh.AddVert(new Vector3(x0, y1), c, Vector4.zero);
            vh.AddVert(new Vector3(x1, y1), c, Vector4.zero);
            vh.AddVert(new Vector3(x1, y0), c, Vector4.zero);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v + 2, v + 3, v);
        }

        public void Set(List<Segment> next)
        {
            // Null clears all links.
            if (next == null) next = new List<Segment>();
            // Only positions, colour and width are compared, so a list differing only in halo,
            // dash or cells keeps the current mesh.
            if (Same(segments, next)) return;
            segments = next;
            SetVerticesDirty();
        }

        private static bool Same(List<Segment> x, List<Segment> y)
        {
            if (x.Count != y.Count) return false;
            for (int i = 0; i < x.Count; i++)
                if (x[i].a != y[i].a || x[i].b != y[i].b || x[i].colour != y[i].colour || x[i].width != y[i].width)
                    return false;
            return true;
        }

        /// <summary>Fills the vertices without a canvas to do it.</summary>
        public void Fill(VertexHelper vh) { OnPopulateMesh(vh); }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            foreach (var seg in segments)
            {
                // Null cells are walked from a to b here.
                var px = seg.pixels ?? PixelsOf(seg.a, seg.b);
                if (px.Count == 0) continue;
                Color colour = seg.colour;
                // The graphic's own alpha scales every segment and halo.
                colour.a *= color.a;
                // The halo goes under the stroke.
                if (seg.haloWidth > 0f)
                {
                    Color halo = seg.halo;
                    halo.a *= color.a;
                    // Drawn first so the stroke lands on top. Halo and stroke both grow toward
                    // lower y (or x), so they share the upper (or right) edge.
                    AddRuns(vh, px, 0, px.Count, AlongX(px), Mathf.RoundToInt(seg.haloWidth), halo);
                }
                if (seg.dashed)
                    // 4 cells on, 3 off, along the cells the link covers.
                    for (int i = 0; i < px.Count; i += 7)
                        AddRuns(vh, px, i, i + 4, AlongX(px), Mathf.RoundToInt(seg.width), colour);
                else
                    AddRuns(vh, px, 0, px.Count, AlongX(px), Mathf.RoundToInt(seg.width), colour);
            }
        }
    }
}
