using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Buildables
{
    /// The dashed ring that paints a buildable's footprint under the cursor; red when the placement or cast is
    /// refused. The ring is derived every call from the claim's centre and radius: periods = f(radius), a cell is
    /// on the ring when |dist - radius| < 1, and the dash marches with the visual clock. The widget is one quad
    /// carrying the WaterTD/DashedRing shader, so Show() only sets material properties and does no mesh work.
    public sealed class DashedRing
    {
        // The ring dimensions, in pixels: a dash, then a gap, repeated around the ring.
        public const int Dash = 5, Gap = 4, Width = 2, Period = Dash + Gap;
        public const float Px = 1f / 16f;    // a pixel is a sixteenth of a cell
        public const int SortingOrder = 8;

        public static readonly Color32 Ink = new Color32(0xDE, 0xE4, 0xEE, 0xFF);       // a free claim
        public static readonly Color32 Red = new Color32(0xD6, 0x4C, 0x3C, 0xFF);       // a refusal
        public static readonly Color32 Shadow = new Color32(0x18, 0x12, 0x28, 0xFF);    // the ring's drop shadow

        /// The marching phase for a clock reading: the dashes advance one step every two frames of a 30 fps beat.
        public static int PhaseAt(float seconds) => Mathf.FloorToInt(seconds * 30f + 0.001f) / 2;

        /// How many full dash-periods fit around the ring: the radius in pixels less half a pixel, its
        /// circumference divided by Period, and at least one.
        public static int PeriodsFor(float radius) => Mathf.Max(1, Mathf.RoundToInt(2 * Mathf.PI * Mathf.Max(0f, radius / Px - 0.5f) / Period));

        /// Whether this cell belongs to the marching ring: its centre lies within a pixel of the circle, and the
        /// angle's phase is inside the Dash of its Period. Shared by PixelAt() and tests.
        public static bool Lit(Vector2Int cell, Vector2 centre, float radius, int periods, int phase)
        {
            float x = (cell.x + 0.5f) * Px - centre.x, y = (cell.y + 0.5f) * Px - centre.y;
            float d = Mathf.Sqrt(x * x + y * y) / Px;
            float R = radius / Px;
            // The ring's centre line sits half a pixel inside the radius, matching PeriodsFor's R
            // - 0.5; cells within a pixel of it on either side are on the band.
            if (Mathf.Abs(d - (R - 0.5f)) >= 1f) return false;
            // Atan2 spans -π..π, so this maps the angle to 0..1, then to pixels along the ring,
            // shifted back by the phase.
            float p = (Mathf.Atan2(y, x) / (2f * Mathf.PI) + 0.5f) * periods * Period - phase;
            // A floored modulo stays in 0..Period even when the phase makes p negative, where %
            // would not; 5 of every 9 steps are lit.
            return p - Mathf.Floor(p / Period) * Period < Dash;
        }

        /// What the ring paints at a cell: lit on the ring (red when refused); otherwise the Shadow where the
        /// diagonally-adjacent cell is on the ring; else clear.
        public static Color32? PixelAt(Vector2Int cell, Vector2 centre, float radius, int periods, int phase, bool refused)
        {
            if (Lit(cell, centre, radius, periods, phase)) return refused ? Red : Ink;
            // The shadow falls down-right: a cell is shaded when its up-left neighbour is lit, and
            // the test above lets the ring cover its own shadow.
            if (Lit(cell + new Vector2Int(-1, 1), centre, radius, periods, phase)) return Shadow;
            return null;
        }

        // One unit quad shared by every widget.
        static Mesh quad;

        // The ring parents to nothing and hides rather than destroys between paintings.
        GameObject go;

        // One material per widget, lazily created on first Show(); a missing shader degrades to "no ring".
        Material mat;

        /// Whether the widget is currently painted.
        public bool Visible => go != null && go.activeSelf;

        /// Paint the ring for a claim at `centre` with the given radius: the quad covers the ring plus its outline
        /// band. Every parameter recomputes each call. A non-positive radius hides.
        public void Show(Vector2 centre, float radius, bool refused)
        {
            if (radius <= 0f) { Hide(); return; }
            if (!Ensure()) return;   // no shader in the build: a footprint that can't be seen is not shown
            // Half the quad's side, padded by Width + 1 pixels; radius 1 gives 1.1875, a quad
            // 2.375 cells across.
            float R = radius + Px * (Width + 1);            // the quad: edges to the outline's far side
            go.transform.position = new Vector3(centre.x, centre.y, -0.6f);
            go.transform.localScale = new Vector3(R * 2f, R * 2f, 1f);
            mat.SetVector(CentreId, new Vector4(centre.x, centre.y, 0f, 0f));
            mat.SetFloat(RadiusId, radius);
            mat.SetFloat(PxId, Px);
            mat.SetFloat(PhaseId, PhaseAt(VisualClock.Now));
            // Whole periods keep the dashes continuous where Atan2 wraps. Radius 1: 15.5 px × 2π ≈
            // 97.4, / 9 ≈ 10.8, rounded to 11.
            mat.SetFloat(PeriodsId, PeriodsFor(radius));
            mat.SetColor(ColorId, refused ? Red : Ink);
            mat.SetColor(ShadowId, Shadow);
            if (!go.activeSelf) go.SetActive(true);
        }

        /// Hide the ring, keeping the material and quad for the next painting.
        public void Hide()
        {
            if (go != null && go.activeSelf) go.SetActive(false);
        }

        public void Destroy()
        {
            // Object.Destroy only works in play mode; in edit mode DestroyImmediate is needed.
            if (go != null) { if (Application.isPlaying) Object.Destroy(go); else Object.DestroyImmediate(go); }
            if (mat != null) { if (Application.isPlaying) Object.Destroy(mat); else Object.DestroyImmediate(mat); }
            // The next Show rebuilds through Ensure; the static quad stays for other widgets.
            go = null; mat = null;
        }

        // The widget is one unit quad carrying the ring shader; lazily built, and failing when the shader isn't
        // in the build (the caller then leaves the ring simply absent).
        bool Ensure()
        {
            if (go != null && mat != null) return true;
            Shader sh = Shader.Find("WaterTD/DashedRing");
            // Nothing is created without the shader, so each later Show retries the lookup.
            if (sh == null) return false;
            if (quad == null)
            {
                // One unit quad (corners at ±0.5), shared by every widget - the position is the transform,
                // the pixels are the shader's.
                quad = new Mesh { name = "DashedRingQuad" };
                quad.SetVertices(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
                    new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0) });
                // Wound clockwise as seen from negative z, which Unity renders as the front face.
                quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
                quad.bounds = new Bounds(Vector3.zero, Vector3.one);
            }
            if (go == null)
            {
                go = new GameObject("DashedRing");
                go.AddComponent<MeshFilter>().sharedMesh = quad;
                go.AddComponent<MeshRenderer>().sortingOrder = SortingOrder;
            }
            if (mat == null) mat = new Material(sh) { name = "DashedRing" };
            // Also covers a rebuild where only one of go and mat was recreated.
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return true;
        }

        // The shader's property ids, resolved once.
        static readonly int CentreId = Shader.PropertyToID("_Centre");
        static readonly int RadiusId = Shader.PropertyToID("_Radius");
        static readonly int PxId = Shader.PropertyToID("_Px");
        static readonly int PhaseId = Shader.PropertyToID("_Phase");
        static readonly int PeriodsId = Shader.PropertyToID("_Periods");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int ShadowId = Shader.PropertyToID("_Shadow");
    }
}
