using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterTD.ArtPipeline
{
    /// One mesh of solid quads in WORLD units, drawn with a single Sprites/Default material.
    /// Parented under the gameplay node it composes with the scene for free — sorting,
    /// time-stop, the camera.
    ///
    /// One mesh rather than one GameObject per pixel because an effect is hundreds of pixels
    /// every frame.
    public class PixelMesh : MonoBehaviour
    {
        public float Cell = 0.1f;
        public float Z = -0.55f;
        static bool Linear => QualitySettings.activeColorSpace == ColorSpace.Linear;
        Mesh mesh;
        Material owned;
        int vertCount;
        /// <summary>
        /// The colour last handed to Quad and its converted form, so a run of equal colours
        /// converts once.
        /// </summary>
        bool hasShown; Color shownFor, shownAs;

        public const float Droplet = 0.1f;
        /// <summary>
        /// 0.0625 world units.
        /// </summary>
        public const float ArtPixel = 0.5f / 8f;

        Vector3[] verts = new Vector3[256];
        Color[] colours = new Color[256];
        readonly List<int> tris = new List<int>();

        public static readonly Bounds Everywhere =
            new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f));

        public static PixelMesh Create(Transform parent, string name, int sortingOrder, float cell,
                                       Material shared = null, float z = -0.55f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var pm = go.AddComponent<PixelMesh>();
            pm.Cell = cell;
            pm.Z = z;
            // 32-bit indices let a mesh pass 65535 vertices, that is, more than 16383 quads.
            pm.mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            pm.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = pm.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Only a material made here is owned and destroyed in OnDestroy. A shared one is left
            // to its owner.
            if (shared == null) pm.owned = shared = new Material(Shader.Find("Sprites/Default"));
            mr.sharedMaterial = shared;
            mr.sortingOrder = sortingOrder;
            return pm;
        }

        public int QuadCount => vertCount / 4;
        private bool meshEmpty = true;      // was the last upload empty?
        /// <summary>
        /// Indices are kept for reuse. hasShown resets so the first quad of a frame converts its
        /// colour afresh.
        /// </summary>
        public void Clear() { vertCount = 0; hasShown = false; }

        /// One cell centre as a full quad: two triangles, four verts, four colours.
        public void Quad(Vector2 centre, Color c, int size = 1)
        {
            float h = Cell * size * 0.5f;
            int v = vertCount;
            // v and both lengths are multiples of 4 (256, then doubled). A full buffer therefore
            // means v equals the length, and one doubling is enough.
            if (v + 4 > verts.Length)
            {
                System.Array.Resize(ref verts, verts.Length * 2);
                System.Array.Resize(ref colours, colours.Length * 2);
            }
            verts[v] = new Vector3(centre.x - h, centre.y - h, Z);
            verts[v + 1] = new Vector3(centre.x - h, centre.y + h, Z);
            verts[v + 2] = new Vector3(centre.x + h, centre.y + h, Z);
            verts[v + 3] = new Vector3(centre.x + h, centre.y - h, Z);
            vertCount = v + 4;
            // Consecutive quads usually share a colour, so the conversion is memoised
            // on the last value the caller handed us.
            if (!hasShown || !shownFor.Equals(c))
            {
                shownAs = Linear ? new Color(c.r, c.g, c.b, 1f).linear : c;   // linear for the shader
                // Alpha is kept as given; only RGB is converted.
                shownAs.a = c.a;
                shownFor = c; hasShown = true;
            }
            colours[v] = colours[v + 1] = colours[v + 2] = colours[v + 3] = shownAs;
            // The index list only grows, so each quad's indices are appended once and
            // reused on later frames.
            if (tris.Count < (v / 4) * 6 + 6)
            { tris.Add(v); tris.Add(v + 1); tris.Add(v + 2); tris.Add(v); tris.Add(v + 2); tris.Add(v + 3); }
        }

        /// World position of a cell's centre.
        public Vector2 Centre(Vector2Int c) => CellCentre(c, Cell);

        /// Submit. The transform is reset so the quads' world coordinates hold whatever the
        /// parent's position and scale; consecutive empty frames skip the upload.
        public void Apply()
        {
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Vector3 ls = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            // A parent scale of 4 gives 0.25 here, so quads keep world size. The floor keeps a
            // zero scale finite.
            transform.localScale = new Vector3(1f / Mathf.Max(1e-4f, ls.x), 1f / Mathf.Max(1e-4f, ls.y), 1f);
            // Skips consecutive empty frames; the first empty frame still uploads to clear the
            // last quads.
            if (vertCount == 0 && meshEmpty) return;
            UploadQuads(mesh, verts, colours, vertCount, tris);
            meshEmpty = vertCount == 0;
        }

        /// The shared upload for list-built quads. Triangles shrink before the vertices and
        /// grow after them, so the indices never point past the vertex range.
        public static void UploadQuads(Mesh m, List<Vector3> v, List<Color> c, List<int> index)
        {
            int wanted = v.Count / 4;
            int current = m.vertexCount / 4;
            // SetTriangles checks indices against the current vertices. Going from 10 quads to 6,
            // the index list is cut to 36 first, so no index reaches past the 24 vertices set
            // next.
            if (wanted < current) m.SetTriangles(index, 0, wanted * 6, 0, false);
            m.SetVertices(v, 0, v.Count, MeshUpdateFlags.DontRecalculateBounds);
            if (c != null) m.SetColors(c, 0, c.Count, MeshUpdateFlags.DontRecalculateBounds);
            // When growing, vertices come first for the same reason. An unchanged quad count
            // leaves the triangles alone.
            if (wanted > current) m.SetTriangles(index, 0, wanted * 6, 0, false);
            // Bounds are never recalculated. A fixed box of 100000 units around the origin keeps
            // the renderer from culling quads anywhere inside it.
            m.bounds = Everywhere;
        }

        /// The arrays variant the per-frame meshes use: it marshals only the live vertices.
        /// SetTriangles runs only when the count changes, and the bounds are fixed so none
        /// is recalculated.
        public static void UploadQuads(Mesh m, Vector3[] v, Color[] c, int count, List<int> index)
        {
            int wanted = count / 4;
            int current = m.vertexCount / 4;
            if (wanted < current) m.SetTriangles(index, 0, wanted * 6, 0, false);
            // Only the first count entries are sent; the arrays' spare capacity stays behind.
            m.SetVertices(v, 0, count, MeshUpdateFlags.DontRecalculateBounds);
            if (c != null) m.SetColors(c, 0, count, MeshUpdateFlags.DontRecalculateBounds);
            if (wanted > current) m.SetTriangles(index, 0, wanted * 6, 0, false);
            m.bounds = Everywhere;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (owned != null) Destroy(owned);
        }

        // ---- grid maths, free of any Unity object ----

        /// Whether a cell survives a `gone` fraction, decided by a stable hash.
        public static bool Stands(Vector2Int c, int salt, float gone) => Hash01(c, salt) >= gone;

        /// <summary>
        /// Floor rather than truncation, so p.x -0.05 with cell 0.1 lands in column -1, not 0.
        /// </summary>
        public static Vector2Int CellOf(Vector2 p, float cell)
            => new Vector2Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell));

        /// <summary>
        /// Cell (-1, 2) with cell 0.1 has its centre at (-0.05, 0.25).
        /// </summary>
        public static Vector2 CellCentre(Vector2Int c, float cell)
            => new Vector2((c.x + 0.5f) * cell, (c.y + 0.5f) * cell);

        /// Cells a *segment* passes through, in order, each once — so a step from one
        /// frame's slot to the next leaves a connected run rather than a dashed one.
        public static void Line(Vector2 a, Vector2 b, float cell, List<Vector2Int> into)
        {
            Vector2Int c = CellOf(a, cell), end = CellOf(b, cell);
            int dx = Mathf.Abs(end.x - c.x), sx = c.x < end.x ? 1 : -1;
            // dy is kept negative, so err starts as dx - |dy|.
            int dy = -Mathf.Abs(end.y - c.y), sy = c.y < end.y ? 1 : -1;
            int err = dx + dy;
            for (; ; )                      // Bresenham: diagonal steps are allowed.
            {
                var cell2 = new Vector2Int(c.x, c.y);
                // A joint shared by consecutive segments is not listed twice. Only the immediately
                // preceding cell is checked.
                if (into.Count == 0 || into[into.Count - 1] != cell2) into.Add(cell2);
                if (c.x == end.x && c.y == end.y) break;
                // Doubling the error avoids halves. When both tests pass the step is diagonal, so
                // (0,0) to (2,2) gives three cells.
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; c.x += sx; }
                if (e2 <= dx) { err += dx; c.y += sy; }
            }
        }

        /// Cells a polyline passes through, segment by segment.
        public static void Polyline(IList<Vector2> pts, int count, float cell, List<Vector2Int> into)
        {
            // Fewer than two points add nothing. count may be smaller than pts.Count.
            for (int i = 0; i + 1 < count; i++) Line(pts[i], pts[i + 1], cell, into);
        }

        /// Cells a *band* of width `2·half` along a polyline covers — a cell is on if its
        /// centre lies within `half` of the path — each once, in order.
        public static void Band(IList<Vector2> pts, int count, float half, float cell,
                                HashSet<Vector2Int> seen, List<Vector2Int> into)
        {
            // The search uses half plus 1% of a cell so float error can't drop a border cell. The
            // final test uses r2, the unpadded half squared.
            float r = half + cell * 0.01f;       // search margin
            float r2 = half * half;
            for (int i = 0; i + 1 < count; i++)
            {
                Vector2 a = pts[i], b = pts[i + 1], d = b - a;
                float l2 = d.sqrMagnitude;
                int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - half) / cell);
                int x1 = Mathf.CeilToInt((Mathf.Max(a.x, b.x) + half) / cell);
                int y0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - half) / cell);
                int y1 = Mathf.CeilToInt((Mathf.Max(a.y, b.y) + half) / cell);
                for (int x = x0; x <= x1; x++)
                {
                    float px = (x + 0.5f) * cell;
                    float t0 = 0f, t1 = 1f;
                    if (Mathf.Abs(d.x) > 1e-6f)      // the segment's t-range where column x is "on"
                    {
                        // The part of the segment whose x lies within r of this column's centre;
                        // only that part's y span is searched.
                        t0 = (px - r - a.x) / d.x; t1 = (px + r - a.x) / d.x;
                        if (t0 > t1) { (t0, t1) = (t1, t0); }
                        t0 = Mathf.Max(t0, 0f);
                        t1 = Mathf.Min(t1, 1f);
                        if (t0 > t1) continue;
                    }
                    else if (Mathf.Abs(a.x - px) > r) continue;      // vertical and off to one side

                    float ya = a.y + d.y * t0, yb = a.y + d.y * t1;
                    // Rows are indexed by centre, which sits at (y + 0.5)·cell, hence the -0.5
                    // before rounding.
                    int yLo = Mathf.Max(y0, Mathf.FloorToInt((Mathf.Min(ya, yb) - r) / cell - 0.5f));
                    int yHi = Mathf.Min(y1, Mathf.CeilToInt((Mathf.Max(ya, yb) + r) / cell - 0.5f));
                    for (int y = yLo; y <= yHi; y++)
                    {
                        float py = (y + 0.5f) * cell;
                        // Parameter of the nearest point on the segment. A zero-length segment
                        // tests the distance to a itself.
                        float t = l2 > 1e-8f ? Mathf.Clamp01(((px - a.x) * d.x + (py - a.y) * d.y) / l2) : 0f;
                        float ex = a.x + d.x * t - px, ey = a.y + d.y * t - py;
                        if (ex * ex + ey * ey > r2) continue;        // a corner cell, just outside
                        var k = new Vector2Int(x, y);
                        // seen is not cleared here, so cells the caller or an earlier segment
                        // already collected are skipped.
                        if (seen.Add(k)) into.Add(k);
                    }
                }
            }
        }

        /// The band, plus which of its cells the narrower *inner* band also covers.
        public static void Band2(IList<Vector2> pts, int count, float half, float innerHalf, float cell,
                                 Dictionary<Vector2Int, int> at, List<Vector2Int> into, List<bool> inner)
        {
            float r = half + cell * 0.01f;
            float r2 = half * half, ri2 = innerHalf * innerHalf;
            for (int i = 0; i + 1 < count; i++)
            {
                Vector2 a = pts[i], b = pts[i + 1], d = b - a;
                float l2 = d.sqrMagnitude;
                int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - half) / cell);
                int x1 = Mathf.CeilToInt((Mathf.Max(a.x, b.x) + half) / cell);
                int y0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - half) / cell);
                int y1 = Mathf.CeilToInt((Mathf.Max(a.y, b.y) + half) / cell);
                for (int x = x0; x <= x1; x++)
                {
                    float px = (x + 0.5f) * cell;
                    float t0 = 0f, t1 = 1f;
                    if (Mathf.Abs(d.x) > 1e-6f)
                    {
                        t0 = (px - r - a.x) / d.x; t1 = (px + r - a.x) / d.x;
                        if (t0 > t1) { (t0, t1) = (t1, t0); }
                        t0 = Mathf.Max(t0, 0f); t1 = Mathf.Min(t1, 1f);
                        if (t0 > t1) continue;
                    }
                    else if (Mathf.Abs(a.x - px) > r) continue;

                    float ya = a.y + d.y * t0, yb = a.y + d.y * t1;
                    int yLo = Mathf.Max(y0, Mathf.FloorToInt((Mathf.Min(ya, yb) - r) / cell - 0.5f));
                    int yHi = Mathf.Min(y1, Mathf.CeilToInt((Mathf.Max(ya, yb) + r) / cell - 0.5f));
                    for (int y = yLo; y <= yHi; y++)
                    {
                        float py = (y + 0.5f) * cell;
                        float t = l2 > 1e-8f ? Mathf.Clamp01(((px - a.x) * d.x + (py - a.y) * d.y) / l2) : 0f;
                        float ex = a.x + d.x * t - px, ey = a.y + d.y * t - py;
                        if (ex * ex + ey * ey > r2) continue;
                        // With innerHalf at or above half, every cell of the band counts as inner.
                        bool inInner = ex * ex + ey * ey <= ri2;
                        var k = new Vector2Int(x, y);
                        // at maps each cell to its index in into and inner, which must stay in
                        // step. A later sighting can only turn inner on, never off.
                        if (at.TryGetValue(k, out int j))
                        { if (inInner) inner[j] = true; }
                        else { at[k] = into.Count; into.Add(k); inner.Add(inInner); }
                    }
                }
            }
        }

        /// Cells whose centres lie in the annulus between `rIn` and `rOut` around `centre`,
        /// clipped to `clip`, row by row.
        public static void Ring(Vector2 centre, float rIn, float rOut, float cell, Rect clip, List<Vector2Int> into)
        {
            // An empty or inverted annulus adds nothing; a negative rIn is treated as 0.
            if (rOut <= 0f || rOut <= rIn) return;
            rIn = Mathf.Max(0f, rIn);
            // Row j's centre is (j + 0.5)·cell. These are the first and last rows whose centres
            // lie within rOut of centre and inside clip.
            int yLo = Mathf.CeilToInt(Mathf.Max(centre.y - rOut, clip.yMin) / cell - .5f);
            int yHi = Mathf.FloorToInt(Mathf.Min(centre.y + rOut, clip.yMax) / cell - .5f);
            int iMin = Mathf.CeilToInt(clip.xMin / cell - .5f);
            int iMax = Mathf.FloorToInt(clip.xMax / cell - .5f);
            for (int j = yLo; j <= yHi; j++)
            {
                float dy = (j + .5f) * cell - centre.y;
                float o2 = rOut * rOut - dy * dy;
                if (o2 < 0f) continue;
                float uO = Mathf.Sqrt(o2);
                float i2 = rIn * rIn - dy * dy;
                // When the row misses the inner disc, one span covers the whole chord. Otherwise
                // the right span is listed before the left.
                float uI = i2 > 0f ? Mathf.Sqrt(i2) : -1f;     // no inner edge on this row
                Span(centre.x, uI < 0f ? -uO : uI, uO, j, cell, iMin, iMax, into);
                if (uI >= 0f) Span(centre.x, -uO, -uI, j, cell, iMin, iMax, into);
            }
        }
        static void Span(float cx, float from, float to, int j, float cell, int iMin, int iMax, List<Vector2Int> into)
        {
            // Columns whose centres lie in [cx + from, cx + to]. An empty range adds nothing.
            int a = Mathf.CeilToInt((cx + from) / cell - .5f);
            int b = Mathf.FloorToInt((cx + to) / cell - .5f);
            int from2 = Mathf.Max(a, iMin);
            b = Mathf.Min(b, iMax);
            for (int i = from2; i <= b; i++) into.Add(new Vector2Int(i, j));
        }

        /// A stable hash of a cell and a salt, in [0, 1).
        public static float Hash01(Vector2Int c, int salt)
        {
            unchecked
            {
                // unchecked so the multiplications wrap instead of throwing under a checked build.
                // The same inputs always give the same value.
                int h = (((c.x * 73856093) ^ (c.y * 19349663)) * -1640531535) ^ (salt * 40503);
                h = (h ^ (int)((uint)h >> 15)) * -2048144777;
                // Only the low 16 bits are kept, so the result runs from 0 to 65535/65536 and
                // never reaches 1. Stands with gone 1 therefore rejects every cell, and gone 0
                // keeps every cell.
                return (uint)((h ^ (int)((uint)h >> 13)) & 0xFFFF) / 65536f;
            }
        }
    }
}
