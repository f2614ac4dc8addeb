/*
 * Draws an outline ring in the shape of a node tile. ShapeFor maps the tile's shape name to one of
 * four outlines, and Set stores the shape, radius and stroke width and asks for a new mesh only
 * when one of them changes. OnPopulateMesh passes those values to the static Populate, which
 * scales a unit polygon to an outer and an inner radius and joins the two with triangles.
 */
using UnityEngine;
using UnityEngine.UI;

namespace WaterTD.Meta;

/// <summary>
/// The ring a node tile sends off: an outline of the tile's shape at a given
/// radius and stroke width, in the graphic's colour.
/// </summary>
public sealed class SkillTreeWave : MaskableGraphic
{
    public enum Shape { Round, Square, Diamond, Hex }

    /// <summary>
    /// Any tile shape other than the three named ones, including an unknown name, gets the diamond.
    /// </summary>
    public static Shape ShapeFor(SkillNode n)
    {
        switch (SkillTreeLayout.TileShape(n))
        {
            case "node_circle": return Shape.Round;
            case "node_hex": return Shape.Hex;
            case "node_hub": return Shape.Square;
            default: return Shape.Diamond;
        }
    }

    Shape shape;
    float radius;
    float thickness = 1f;

    public const float DiamondReach = 1.35f;
    const int RoundSegments = 64;

    static readonly Vector2[] SquareUnit = { new Vector2(1, 1), new Vector2(-1, 1), new Vector2(-1, -1), new Vector2(1, -1) };
    static readonly Vector2[] DiamondUnit = { new Vector2(0, DiamondReach), new Vector2(-DiamondReach, 0),
                                              new Vector2(0, -DiamondReach), new Vector2(DiamondReach, 0) };

    static Vector2[] MakeRound()
    {
        var p = new Vector2[RoundSegments];
        for (int k = 0; k < RoundSegments; k++)
        {
            float a = k * 2f * Mathf.PI / RoundSegments;
            p[k] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }
        return p;
    }

    static readonly Vector2[] RoundUnit = MakeRound();
    // hexagon with its side points at (±1, 0)
    static readonly Vector2[] HexUnit = { new Vector2(1f, 0f), new Vector2(0.53125f, 0.9375f), new Vector2(-0.53125f, 0.9375f),
                                          new Vector2(-1f, 0f), new Vector2(-0.53125f, -0.9375f), new Vector2(0.53125f, -0.9375f) };

    public void Set(Shape s, float r, float width)
    {
        // Returning early keeps an unchanged ring from being re-meshed on every call.
        if (s == shape && Mathf.Approximately(r, radius) && Mathf.Approximately(width, thickness)) return;
        shape = s; radius = r; thickness = width;
        SetVerticesDirty();
    }

    public float Radius => radius;
    public float Thickness => thickness;

    protected override void OnPopulateMesh(VertexHelper vh) => Populate(vh, shape, radius, thickness, color);

    // Builds the ring as a strip between an outer and an inner copy of the
    // unit polygon, the stroke's half-width scaled by the shape's rim factor.
    public static void Populate(VertexHelper vh, Shape shape, float radius, float thickness, Color32 c)
    {
        vh.Clear();
        // A zero or negative radius or width leaves the mesh empty.
        if (radius <= 0f || thickness <= 0f) return;
        Vector2[] pl; float rim;
        switch (shape)
        {
            case Shape.Square: pl = SquareUnit; rim = 1f; break;
            // Dividing by rim sets the stroke width across an edge rather than at a corner. A
            // diamond edge moves DiamondReach/√2 per unit of radius, so half is about 0.52 ×
            // thickness. For the circle, rim is the 64-gon's apothem.
            case Shape.Diamond: pl = DiamondUnit; rim = DiamondReach / Mathf.Sqrt(2f); break;
            case Shape.Hex: pl = HexUnit; rim = 0.9f; break;
            default:
            {
                pl = RoundUnit; rim = Mathf.Cos(Mathf.PI / RoundSegments); break;
            }
        }
        int n = pl.Length;
        float half = thickness * 0.5f / rim;
        // Clamping inner at zero makes a stroke wider than twice the radius fill to the centre
        // instead of folding over.
        float outer = radius + half, inner = Mathf.Max(0f, radius - half);
        for (int i = 0; i < n; i++)
        {
            vh.AddVert(pl[i] * outer, c, Vector2.zero);
            vh.AddVert(pl[i] * inner, c, Vector2.zero);
        }
        for (int i = 0; i < n; i++)
        {
            // Even vertices are outer and odd ones inner. The (i + 1) % n wrap joins the last
            // corner to the first, which closes the ring.
            int a = 2 * i, b = a + 1, en = 2 * ((i + 1) % n), fn = en + 1;
            vh.AddTriangle(a, en, fn);
            vh.AddTriangle(a, fn, b);
        }
    }
}
