using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WaterTD.Meta;

/// <summary>
/// A Graphic that fills everything with one colour except the holes cut into
/// it. The area the holes cover is walked in rows of Row height; each row's
/// hole spans are merged, and consecutive rows with the same spans are drawn
/// as one strip of quads between the holes, reaching out to Reach either side.
/// </summary>
public sealed class SkillTreeWash : MaskableGraphic
{
    // How far the fill reaches in canvas pixels on every side.
    public const float Reach = 20000f;

    // The row height in canvas pixels.
    public const float Row = 1f;

    /// <summary>
    /// Round and Diamond use half.x as radius or apex reach; only Rect reads half.y.
    /// </summary>
    public enum HoleShape { Rect, Round, Diamond }
    public struct Hole
    {
        public HoleShape shape;
        public Vector2 centre;  // canvas px
        public Vector2 half;    // Round: (r, r); Rect: (w/2, h/2); Diamond: apex (L, -)
        // The hole's x-extents on row y; false where the hole does not cover it.
        public bool Span(float y, out float x0, out float x1)
        {
            float dy = Mathf.Abs(y - centre.y);
            float r;
            switch (shape)
            {
                case HoleShape.Round:
                    // Past the radius the square root would be of a negative number, so the row is
                    // left out first.
                    if (dy > half.x) { x0 = x1 = 0f; return false; }
                    r = Mathf.Sqrt(half.x * half.x - dy * dy);
                    break;
                case HoleShape.Diamond:
                    // Past the apex r turns negative and the final test reports no span.
                    r = half.x - dy;
                    break;
                default:
                    r = dy <= half.y ? half.x : -1f;
                    break;
            }
            x0 = centre.x - r;
            x1 = centre.x + r;
            // A span of zero width counts as no hole, so a row through a Round's exact top or
            // bottom is filled.
            return r > 0f;
        }
        /// <summary>
        /// Round and Diamond reach half.x above and below the centre; only Rect uses half.y.
        /// </summary>
        public float Top => centre.y + (shape == HoleShape.Rect ? half.y : half.x);
        public float Bottom => centre.y - (shape == HoleShape.Rect ? half.y : half.x);
    }

    readonly List<Hole> holes = new List<Hole>();

    // Copies the holes and rebuilds the mesh.
    public void SetHoles(IEnumerable<Hole> hs)
    {
        holes.Clear();
        if (hs != null) holes.AddRange(hs);
        SetVerticesDirty();
    }

    public int HoleCount => holes.Count;

    // Whether the fill covers p, by the same row test the mesh is drawn with.
    public bool Covers(Vector2 p)
    {
        for (int k = 0; k < holes.Count; k++)
        {
            var h = holes[k];
            // The test uses the row's centre, not p.y, so it agrees with the mesh. With Row 1, p.y
            // 3.2 is tested at 3.5.
            if (h.Span(RowCentre(p.y), out float x0, out float x1) && p.x >= x0 && p.x <= x1) return false;
        }
        return true;
    }

    /// <summary>
    /// Row 1: y -0.3 gives -0.5 and y 2.9 gives 2.5.
    /// </summary>
    static float RowCentre(float y) => (Mathf.Floor(y / Row) + 0.5f) * Row;

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Color32 c = color;
        int v;
        void Quad(float x0, float y0, float x1, float y1)
        {
            // Empty or inverted rectangles draw nothing, so touching spans leave no sliver.
            if (x1 <= x0 || y1 <= y0) return;
            v = vh.currentVertCount;
            vh.AddVert(new Vector3(x0, y0), c, Vector2.zero);
            vh.AddVert(new Vector3(x0, y1), c, Vector2.zero);
            vh.AddVert(new Vector3(x1, y1), c, Vector2.zero);
            vh.AddVert(new Vector3(x1, y0), c, Vector2.zero);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }
        // Fills the strip between from and to, leaving out each cut's span.
        void Strip(List<Vector2> cut, float from, float to)
        {
            float prev = -Reach;
            // The spans must be sorted and disjoint, as the merge below leaves them.
            foreach (var span in cut) { Quad(prev, from, span.x, to); prev = span.y; }
            Quad(prev, from, Reach, to);
        }

        if (holes.Count == 0) { Quad(-Reach, -Reach, Reach, Reach); return; }

        float top = float.MinValue, bot = float.MaxValue;
        foreach (var h in holes) { top = Mathf.Max(top, h.Top); bot = Mathf.Min(bot, h.Bottom); }
        // Snapping to the row grid makes the outer quads meet the first and last rows with no
        // seam. With bot 3.4 and top 7.2, the rows cover 3 to 8.
        float bot0 = Mathf.Floor(bot / Row) * Row;
        float top0 = Mathf.Ceil(top / Row) * Row;
        Quad(-Reach, -Reach, Reach, bot0);
        Quad(-Reach, top0, Reach, Reach);

        List<Vector2> block = null;
        float blockStart = bot0;
        for (float y = bot0; y < top0; y += Row)
        {
            var cut = new List<Vector2>();
            float rc = y + Row * 0.5f;
            foreach (var h in holes)
                if (h.Span(rc, out float x0, out float x1)) cut.Add(new Vector2(x0, x1));
            // The merge needs spans in ascending start order.
            cut.Sort((p, q) => p.x.CompareTo(q.x));
            // A new list every row, because block keeps the previous row's list.
            var merged = new List<Vector2>();
            foreach (var s in cut)
                if (merged.Count > 0 && s.x <= merged[merged.Count - 1].y)
                    merged[merged.Count - 1] = new Vector2(merged[merged.Count - 1].x,
                                                            Mathf.Max(merged[merged.Count - 1].y, s.y));
                else merged.Add(s);
            // Equal rows extend the current strip; a strip is drawn only when the spans change.
            // The approximate compare keeps float noise from splitting strips.
            if (block != null && !Same(block, merged)) { Strip(block, blockStart, y); blockStart = y; }
            block = merged;
        }
        // The last strip is drawn here, since the loop draws a strip only at a change.
        if (block != null) Strip(block, blockStart, top0);
    }

    static bool Same(List<Vector2> a, List<Vector2> b)
    {
        if (a.Count != b.Count) return false;
        for (int k = 0; k < a.Count; k++)
            if (!Mathf.Approximately(a[k].x, b[k].x) || !Mathf.Approximately(a[k].y, b[k].y)) return false;
        return true;
    }
}
