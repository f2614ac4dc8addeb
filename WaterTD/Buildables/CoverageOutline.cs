using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Fluid;

namespace WaterTD.Buildables
{

    /// <summary>
    ///     Selection overlay: the outline of a <see cref="Buildable"/>'s
    ///     coverage — circle (Tesla range / BlackHole pull), sweep (flame,
    ///     fan or auto cone) or reach ring plus landing rings (Mortar).
    ///     Points come from <see cref="Points"/>.
    /// </summary>
    public class CoverageOutline
    {
        /// <summary>World pixels per unit.</summary>
        public const float PixelsPerUnit = 16f;

        /// <summary>One pixel wide.</summary>
        public const float LineWidth = 1f / PixelsPerUnit;

        /// <summary>Shared opaque white material for pixel lines.</summary>
        private static Material pixelMaterial;
        private static Texture2D pixelTexture;

        /// <summary>Sorting order of the outline and its rings.</summary>
        public const int SortingOrder = 8;

        /// <summary>Width of the soft outline lines.</summary>
        public const float SoftLineWidth = 0.1f;

        /// <summary>Sprites/Default + a soft alpha ramp across the line.</summary>
        private static Material softMaterial;
        private static Texture2D softTexture;

        /// <summary>
        /// Owns the outline renderer and, as children, every ring. It is null until the first Show
        /// and again after Destroy.
        /// </summary>
        private GameObject go;
        private LineRenderer lr;

        /// <summary>
        /// Reveal length in seconds and the scale it starts from; see RevealScale.
        /// </summary>
        public const float RevealSeconds = 0.35f;
        public const float RevealFrom = 0.15f;

        /// <summary>
        /// Handle size in world units. At 16 pixels per unit that is 8 texels, which gives
        /// HandlePixels arms reaching 4 texels out.
        /// </summary>
        public const float HandleSize = 0.5f;
        public const float HandleGrabRadius = 0.45f;

        /// <summary>Half-angle (radians) of a shotgun auto's spread.</summary>
        private const float ShotgunHalfAngle = 0.6632251f;

        /// <summary>Colour of the outline and its rings.</summary>
        public static readonly Color LineColor = new Color(1f, 1f, 1f, 0.5f);

        /// <summary>
        /// Shared landing scratch for MortarRings, sized by SpecRanks.MaxBarrageShells. It is
        /// static, so every outline overwrites the same slots on each call.
        /// </summary>
        private static readonly System.ValueTuple<float, float>[] landingBuf = new System.ValueTuple<float, float>[SpecRanks.MaxBarrageShells];

        /// <summary>The outline's LineRenderer (null until first shown).</summary>
        public LineRenderer Line { get { return lr; } }

        /// <summary>Number of extra rings created so far.</summary>
        public int RingCount { get { return rings.Count; } }

        /// <summary>
        /// Renderer of ring i; i must be below RingCount. Rings past the last mortar ring are kept
        /// but hidden.
        /// </summary>
        public LineRenderer RingLine(int i)
        {
            return rings[i];
        }

        /// <summary>
        ///     Visual time the reveal started, or -1 while none is running.
        /// </summary>
        private float revealStart = -1f;

        /// <summary>The outline's most recent points (world space).</summary>
        private readonly List<Vector3> pts = new List<Vector3>();

        /// <summary>
        ///     The last points pushed to the renderer. Writes compare against
        ///     these and skip identical positionCount/SetPositions calls.
        /// </summary>
        private readonly LineState lineState = new LineState();

        /// <summary>
        /// Parallel lists: rings[i] draws ringPts[i] and caches it in ringStates[i]. ringPts can
        /// hold more lists than rings, and it is only ever grown.
        /// </summary>
        private readonly List<LineRenderer> rings = new List<LineRenderer>();
        private readonly List<List<Vector3>> ringPts = new List<List<Vector3>>();
        private readonly List<LineState> ringStates = new List<LineState>();

        /// <summary>
        ///     Caches the points last written to a renderer. Forgetting forces
        ///     the next write through.
        /// </summary>
        private sealed class LineState
        {
            private Vector3[] shown = new Vector3[0];
            /// <summary>
            /// -1 never equals a real count, so the first Write after construction or Forget always
            /// reaches the renderer.
            /// </summary>
            private int count = -1;

            public void Forget()
            {
                count = -1;
            }

            public void Write(LineRenderer line, List<Vector3> src)
            {
                int n = src.Count;
                if (n == count)
                {
                    bool same = true;
                    for (int i = 0; i < n && same; i++)
                    {
                        // Exact float comparison: any change at all, however small, rewrites the
                        // renderer.
                        same = shown[i].x == src[i].x && shown[i].y == src[i].y && shown[i].z == src[i].z;
                    }

                    if (same)
                    {
                        return;
                    }
                }

                // Reallocate only on a size change. SetPositions takes the whole array, so its
                // length must equal n.
                if (shown.Length != n) shown = new Vector3[n];
                for (int i = 0; i < n; i++) shown[i] = src[i];
                count = n;
                line.positionCount = n;
                line.SetPositions(shown);
            }
        }

        /// <summary>
        ///     Shared Sprites/Default material over a 2x2 opaque white,
        ///     point-filtered, clamped texture. Null if the shader is missing.
        /// </summary>
        public static Material PixelMaterial()
        {
            // A rebuilt texture also drops the material, so the material never points at a texture
            // that has gone.
            if (pixelTexture == null)
            {
                pixelTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                pixelTexture.name = "PixelLine";
                pixelTexture.filterMode = FilterMode.Point;
                pixelTexture.wrapMode = TextureWrapMode.Clamp;
                Color32 lit = new Color32(255, 255, 255, 255);
                pixelTexture.SetPixels32(new Color32[] { lit, lit, lit, lit });
                pixelTexture.Apply();
                pixelMaterial = null;
            }

            if (pixelMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    // Nothing is cached on failure, so the next call tries the lookup again.
                    return null;
                }

                pixelMaterial = new Material(shader);
                pixelMaterial.name = "PixelLine";
                pixelMaterial.mainTexture = pixelTexture;
            }

            return pixelMaterial;
        }

        /// <summary>Hard-edged line: pixel material, no caps or corner rounding.</summary>
        public static void MakePixelPerfect(LineRenderer lr, float width = LineWidth)
        {
            Material material = PixelMaterial();
            // Without the shader the renderer keeps whatever material it already had; the width
            // and shape settings still apply.
            if (material != null)
            {
                lr.sharedMaterial = material;
            }

            lr.widthMultiplier = width;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 0;
            // The ribbon is laid in the transform's XY plane instead of turning to face the
            // camera.
            lr.alignment = LineAlignment.TransformZ;
            lr.textureMode = LineTextureMode.Stretch;
        }

        /// <summary>
        ///     Alpha across the line at <paramref name="v"/> (0..1): full in the
        ///     middle half, smoothly fading to 0 at both edges.
        /// </summary>
        public static float SoftEdge(float v)
        {
            // v 0.5 or 0.25 gives distance 0 or 0.5, so alpha is 1. v 0.125 gives distance 0.75,
            // so alpha is 0.5. v 0 gives alpha 0.
            float distance = Mathf.Abs(v - 0.5f) * 2f;
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, distance));
        }

        /// <summary>
        ///     Shared Sprites/Default material over a 2x16 bilinear ramp built
        ///     from <see cref="SoftEdge"/>. Null if the shader is missing.
        /// </summary>
        public static Material SoftMaterial()
        {
            if (softTexture == null)
            {
                softTexture = new Texture2D(2, 16, TextureFormat.RGBA32, false);
                softTexture.name = "SoftLine";
                softTexture.filterMode = FilterMode.Bilinear;
                softTexture.wrapMode = TextureWrapMode.Clamp;
                Color32[] pixels = new Color32[32];
                for (int row = 0; row < 16; row++)
                {
                    // Samples are taken at row centres, so the edge rows are not fully clear: row
                    // 0 is v 0.03125, which gives alpha 11. Both columns are equal, so only v,
                    // across the line under Stretch, varies.
                    byte alpha = (byte)Mathf.RoundToInt(255f * SoftEdge((row + 0.5f) / 16f));
                    pixels[row * 2] = pixels[row * 2 + 1] = new Color32(255, 255, 255, alpha);
                }

                softTexture.SetPixels32(pixels);
                softTexture.Apply();
                softMaterial = null;
            }

            if (softMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    return null;
                }

                softMaterial = new Material(shader);
                softMaterial.name = "SoftLine";
                softMaterial.mainTexture = softTexture;
            }

            return softMaterial;
        }

        /// <summary>Soft line: soft material, rounded caps and corners.</summary>
        public static void MakeSoft(LineRenderer lr)
        {
            Material material = SoftMaterial();
            if (material != null)
            {
                lr.sharedMaterial = material;
            }

            lr.widthMultiplier = SoftLineWidth;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 4;
            lr.alignment = LineAlignment.TransformZ;
            lr.textureMode = LineTextureMode.Stretch;
        }

        /// <summary>Starts the grow-in animation of the outline.</summary>
        public void Reveal()
        {
            revealStart = VisualClock.Now;
        }

        /// <summary>Outline scale during the reveal: eased from
        /// <see cref="RevealFrom"/> at 0 to 1 at <paramref name="seconds"/>
        /// and after.</summary>
        public static float RevealScale(float elapsed, float seconds = RevealSeconds)
        {
            // The floor on seconds keeps a zero duration from dividing by zero; the reveal then
            // jumps straight to 1.
            float t = Mathf.Clamp01(elapsed / Mathf.Max(1e-4f, seconds));
            float inv = 1f - t;
            // This is a cubic ease-out. Halfway through (t 0.5) it gives 1 - 0.125 = 0.875, so the
            // scale is 0.15 + 0.85 × 0.875 ≈ 0.894.
            return Mathf.Lerp(RevealFrom, 1f, 1f - inv * inv * inv);
        }

        public void Show(Buildable b) { Show(b, 0); }

        private void EnsureLine()
        {
            if (go != null) return;

            go = new GameObject("CoverageOutline");
            // Fresh renderer: every cached point set is now a lie.
            rings.Clear();
            ringStates.Clear();
            lineState.Forget();
            lr = go.AddComponent<LineRenderer>();
            CoverageOutline.MakeSoft(lr);
            // Looping closes the shape: for a cone it draws the edge from the last arc point back
            // to the apex.
            lr.loop = true;
            lr.useWorldSpace = true;
            lr.sortingOrder = CoverageOutline.SortingOrder;
            var flat = CoverageOutline.LineColor;
            lr.startColor = lr.endColor = flat;
        }

        public void ShowCircle(Vector2 centre, float radius)
        {
            // A non-positive radius hides the outline rather than drawing a point.
            if (radius <= 0f) { Hide(); return; }
            EnsureLine();
            CoverageOutline.Circle(centre, radius, pts);
            lineState.Write(lr, pts);
            // With no buildable, ShowRings writes no rings and hides any left over from a mortar.
            ShowRings(null, centre, 1f);
            if (!go.activeSelf) go.SetActive(true);
        }

        /// <summary>
        ///     Coverage radius (world units) a def of this kind / spec would
        ///     have at its spec's stats: the sweep reach for sweepers, Tesla
        ///     range, BlackHole pull radius or Mortar reach; 0 otherwise.
        /// </summary>
        public static float PreviewRadius(BuildableDefinition def, SpecKind spec = SpecKind.None)
        {
            if (def == null) return 0f;
            BuildableDefinition.Stats stats = Buildable.SpecStats(def.stats, spec);
            // Sweepers are checked before the switch and always report their sweep reach.
            if (BuildRules.Sweeps(def.kind))
            {
                float reach, pad;
                ShotReach(def, stats, spec == SpecKind.Shotgun, out reach, out pad);
                return reach;
            }

            switch (def.kind)
            {
                case BuildableKind.Tesla:
                    return stats.radius;
                case BuildableKind.BlackHole:
                    // A live buildable uses b.PullRadius instead; see CircleOf.
                    return stats.radius * Buildable.HoleScaleOf(def.kind, spec);
                case BuildableKind.Mortar:
                    return stats.reach;
                default:
                    return 0f;
            }
        }

        /// <param name="nozzle">Which nozzle's coverage.</param>
        public void Show(Buildable b, int nozzle)
        {
            if (b == null) { Hide(); return; }
            EnsureLine();
            CoverageOutline.Points(b, pts, nozzle);

            // A running reveal scales the outline about its buildable.
            float scale = 1f;
            if (revealStart >= 0f)
            {
                scale = CoverageOutline.RevealScale(VisualClock.Now - revealStart);
                // Once the scale reaches 1 the reveal ends, and later calls draw at full size
                // without scaling.
                if (scale >= 1f) revealStart = -1f;
                Vector3 o = b.transform.position;
                for (int i = 0; i < pts.Count; i++) pts[i] = o + (pts[i] - o) * scale;
            }

            lineState.Write(lr, pts);
            // Rings get the same scale, so they grow in with the outline.
            ShowRings(b, b.transform.position, scale);
            if (!go.activeSelf) go.SetActive(true);
        }

        /// <summary>
        ///     Show <paramref name="b"/>'s coverage centred at <paramref name="at"/>.
        /// </summary>
        public void ShowAt(Buildable b, Vector2 at)
        {
            // No reveal scaling here: these points are always at full size.
            if (b == null || b.Definition == null) { Hide(); return; }
            EnsureLine();
            CoverageOutline.Points(b, pts, 0, at);
            lineState.Write(lr, pts);
            ShowRings(b, at, 1f);
            if (!go.activeSelf) go.SetActive(true);
        }

        public void Hide()
        {
            // Hiding keeps the object and the point caches, so the next Show writes only what
            // changed. Rings are children, so they vanish with it.
            if (go != null && go.activeSelf) go.SetActive(false);
        }

        /// <summary>Tear the outline down — its GameObject and renderer.</summary>
        public void Destroy()
        {
            if (go != null)
            {
                // Object.Destroy is not allowed outside play mode, so edit mode uses
                // DestroyImmediate. The rings go with their parent.
                if (Application.isPlaying) Object.Destroy(go); else Object.DestroyImmediate(go);
            }

            go = null;
            lr = null;
            // The ring renderers died with go. Clearing the lists lets NewRing build fresh ones
            // under the next object.
            rings.Clear();
            ringStates.Clear();
            lineState.Forget();
        }

        /// <summary>
        ///     World-space points along <paramref name="b"/>'s coverage
        ///     boundary, written to <paramref name="dst"/> (cleared first):
        ///     a circle for circular coverage, otherwise the sweep cone.
        /// </summary>
        public static void Points(Buildable b, List<Vector3> dst) { Points(b, dst, 0); }

        /// <param name="nozzle">Which nozzle's coverage.</param>
        public static void Points(Buildable b, List<Vector3> dst, int nozzle)
        {
            Points(b, dst, nozzle, b.transform.position);
        }

        /// <summary>
        ///     Like the other overloads, but centred at <paramref name="pos"/>
        ///     instead of the Buildable's transform position.
        /// </summary>
        public static void Points(Buildable b, List<Vector3> dst, int nozzle, Vector2 pos)
        {
            dst.Clear();
            BuildableDefinition.Stats stats = b.EffectiveStats;
            float radius = CircleOf(b);
            // Any circle radius of 0, including a circular kind whose radius is 0, falls through
            // to the cone.
            if (radius > 0f)
            {
                Circle(pos, radius, dst);
                return;
            }

            float reach, pad;
            ShotReach(b, stats, out reach, out pad);
            ConeOutline(pos, b.GetAim(nozzle), b.GetCone(nozzle), reach, pad, dst);
        }

        /// <summary>Radius of <paramref name="b"/>'s circular coverage boundary
        /// (fence / pull / reach ring), or 0 for a sweeper.</summary>
        public static float CircleOf(Buildable b)
        {
            if (b == null || b.Definition == null) return 0f;
            BuildableDefinition.Stats stats = b.EffectiveStats;
            switch (b.Definition.kind)
            {
                case BuildableKind.Tesla:
                    return stats.radius;
                case BuildableKind.BlackHole:
                    return b.PullRadius;
                case BuildableKind.Mortar:
                    return stats.reach;
                default:
                    return 0f;
            }
        }

        /// <summary>
        ///     A mortar's reach ring plus a blast ring around every landing.
        ///     The first slot is the reach ring around <paramref name="pos"/>;
        ///     the remaining slots are the landing rings, all written into
        ///     <paramref name="dst"/> (grown as needed and never shrunk).
        ///     Returns how many rings were written; callers must read only that
        ///     many entries of <paramref name="dst"/>.
        /// </summary>
        public static int MortarRings(Buildable b, Vector2 pos, List<List<Vector3>> dst)
        {
            BuildableDefinition.Stats stats = b.EffectiveStats;
            // The first ring uses MinReachOf(stats.reach). The full reach circle is the main
            // outline, which comes from CircleOf.
            float minReach = Buildable.MinReachOf(stats.reach);
            Vector2 aim = b.GetAim(0);
            int written = 0;
            Circle(pos, minReach, Loop(dst, written++));
            bool cluster = b.Has(SpecKind.MortarCluster);

            // PullLandings fills landingBuf with (range, miss) pairs and returns how many it
            // wrote.
            int lanes = Buildable.PullLandings(b.GetRange(0), minReach, stats.reach,
                stats.maxScatter, b.Has(SpecKind.MortarBarrage), landingBuf);
            for (int i = 0; i < lanes; i++)
            {
                System.ValueTuple<float, float> strike = landingBuf[i];
                float landingRange = strike.Item1;
                float miss = strike.Item2;
                // Each landing ring is blast plus miss. For example, blast 1.5 with miss 0.5 gives
                // a ring of radius 2.
                float pitReach = cluster ? Buildable.ClusterReach(stats.blastRadius) + miss
                    : stats.blastRadius + miss;
                // The landing centre lies along the aim, landingRange from pos.
                Circle(pos + aim * landingRange, pitReach, Loop(dst, written++));
            }

            return written;
        }

        private static List<Vector3> Loop(List<List<Vector3>> dst, int i)
        {
            while (dst.Count <= i) dst.Add(new List<Vector3>());
            return dst[i];
        }

        private readonly List<Vector3> ringScaled = new List<Vector3>();

        private void ShowRings(Buildable b, Vector2 pos, float scale)
        {
            // Only mortars have rings. n of 0 hides every ring.
            int n = b != null && b.Definition != null && b.Definition.kind == BuildableKind.Mortar
                ? MortarRings(b, pos, ringPts)
                : 0;
            for (int i = 0; i < n; i++)
            {
                // i climbs by one from 0, so a new ring is needed only when i reaches rings.Count.
                if (i == rings.Count)
                {
                    rings.Add(NewRing());
                    ringStates.Add(new LineState());
                }

                LineRenderer r = rings[i];
                List<Vector3> src = ringPts[i];
                ringScaled.Clear();
                for (int j = 0; j < src.Count; j++)
                {
                    Vector3 p = src[j];
                    // Scaling is about pos in x and y only; z is kept as written.
                    ringScaled.Add(new Vector3(pos.x + (p.x - pos.x) * scale,
                        pos.y + (p.y - pos.y) * scale, p.z));
                }

                ringStates[i].Write(r, ringScaled);
                if (!r.gameObject.activeSelf) r.gameObject.SetActive(true);
            }

            // Surplus rings are hidden, not destroyed, and are reused when a later mortar needs
            // them.
            for (int i = n; i < rings.Count; i++) if (rings[i].gameObject.activeSelf) rings[i].gameObject.SetActive(false);
        }

        private LineRenderer NewRing()
        {
            GameObject go = new GameObject("Ring");
            // Positions are in world space, so the parent only ties the ring's visibility and
            // lifetime to the outline. this.go must already exist.
            go.transform.SetParent(this.go.transform, false);
            LineRenderer r = go.AddComponent<LineRenderer>();
            CoverageOutline.MakeSoft(r);
            r.loop = true;
            r.useWorldSpace = true;
            r.sortingOrder = CoverageOutline.SortingOrder;
            var flat = CoverageOutline.LineColor;
            r.startColor = r.endColor = flat;
            return r;
        }

        /// <summary>
        ///     Sweep reach of <paramref name="b"/>: the radius of the farthest
        ///     covered corner and the extra angle (radians) it adds to the cone.
        /// </summary>
        public static void ShotReach(Buildable b, BuildableDefinition.Stats t, out float radius, out float pad)
        {
            ShotReach(b.Definition, t, b.Has(SpecKind.Shotgun), out radius, out pad);
        }

        /// <summary>
        ///     Sweep reach of a definition: flame spreads by
        ///     <see cref="FlameHalfAngle"/>, a fan by half its width sideways,
        ///     a shotgun auto by a fixed spread; measured from the footprint edge.
        /// </summary>
        public static void ShotReach(BuildableDefinition def, BuildableDefinition.Stats t, bool shotgun,
            out float radius, out float pad)
        {
            float halfAngle = 0f;
            float sideOffset = 0f;
            switch (def.kind)
            {
                case BuildableKind.Flame:
                    halfAngle = FlameHalfAngle(t);
                    break;
                case BuildableKind.Fan:
                    sideOffset = t.width * 0.5f;
                    break;
                case BuildableKind.Auto:
                    if (shotgun) halfAngle = ShotgunHalfAngle;
                    break;
            }

            // Fan example: width 2, reach 5, footprint 0.5. Then forward is 5.5 and side is 1, so
            // radius = √31.25 ≈ 5.59 and pad = atan2(1, 5.5) ≈ 0.18 rad.
            float forward = def.footprintRadius + t.reach * Mathf.Cos(halfAngle);
            float side = t.reach * Mathf.Sin(halfAngle) + sideOffset;
            radius = Mathf.Sqrt(forward * forward + side * side);
            pad = Mathf.Atan2(side, forward);
        }

        /// <summary>
        ///     Cone outline: the apex at <paramref name="pos"/> followed by an
        ///     arc of <paramref name="radius"/> around <paramref name="centreDir"/>
        ///     spanning <paramref name="coneDegrees"/> widened by
        ///     <paramref name="pad"/> (radians) on each side, at
        ///     <see cref="SweepSegments"/> chord resolution.
        /// </summary>
        public static void ConeOutline(Vector2 pos, Vector2 centreDir, float coneDegrees,
            float radius, float pad, List<Vector3> dst)
        {
            // A zero aim falls back to +X so that Atan2 and the arc stay defined.
            centreDir = centreDir.sqrMagnitude > 1e-12f ? centreDir.normalized : Vector2.right;
            float aim = Mathf.Atan2(centreDir.y, centreDir.x);
            // Negative cone or pad values count as 0.
            float half = Mathf.Max(0f, coneDegrees) * 0.5f * Mathf.Deg2Rad + Mathf.Max(0f, pad);
            // Nozzle apex.
            dst.Add(new Vector3(pos.x, pos.y, -0.6f));
            // With no angular spread the cone is just a ray: the apex and one point at full
            // radius.
            if (half < 0.0001f)
            {
                dst.Add(new Vector3(pos.x + centreDir.x * radius, pos.y + centreDir.y * radius, -0.6f));
                return;
            }

            // Example: a 90° cone of radius 4 has half π/4 and an arc of about 6.28. That gives 13
            // chords, so 14 arc points plus the apex.
            int segments = SweepSegments(2f * half * radius);
            for (int i = 0; i <= segments; i++)
            {
                float t = aim - half + 2f * half * i / segments;
                dst.Add(new Vector3(pos.x + Mathf.Cos(t) * radius,
                    pos.y + Mathf.Sin(t) * radius, -0.6f));
            }
        }

        /// <summary>
        ///     Flame coverage half-angle (radians): half the width against the
        ///     reach.
        /// </summary>
        public static float FlameHalfAngle(BuildableDefinition.Stats t)
        {
            // The reach floor of 0.1 keeps the angle below 90°. Width 2 with reach 4 gives
            // atan2(1, 4) ≈ 0.245 rad.
            return Mathf.Atan2(t.width * 0.5f, Mathf.Max(0.1f, t.reach));
        }

        /// <summary>
        ///     Chord count for an arc of <paramref name="arcLength"/> world
        ///     units: one chord per half-unit of arc, between 2 and 48.
        /// </summary>
        public static int SweepSegments(float arcLength)
        {
            // Examples: an arc of 0.3 gives 2 chords (the floor), an arc of 3 gives 6, and an arc
            // of 30 is capped at 48.
            return Mathf.Clamp(Mathf.CeilToInt(arcLength / 0.5f), 2, 48);
        }

        /// <summary>
        ///     Lit texels of a handle: a cross of four arms around the origin,
        ///     leaving the centre open.
        /// </summary>
        /// <param name="hot">The hot handle: arms one texel longer and thicker.</param>
        public static void HandlePixels(bool hot, List<Vector2Int> into)
        {
            into.Clear();
            int extra = hot ? 1 : 0;
            // 0.5 × 16 = 8 texels, halved to an arm of 4, or 5 when hot.
            int arm = Mathf.RoundToInt(HandleSize * PixelsPerUnit) / 2 + extra;
            // extra / 2 is 0 in integer maths, so body is 1 either way. Arms start at distance 2,
            // leaving the centre and its neighbours unlit.
            int body = 1 + extra / 2;
            for (int x = 0; x <= extra; x++)
            {
                // j equals x, so a hot handle adds a second row or column of texels at offset 1.
                int j = x - extra / 2;
                for (int d = body + 1; d <= arm; d++)
                {
                    into.Add(new Vector2Int(-d, -j)); // horizontal arm
                    into.Add(new Vector2Int(d, -j));  // horizontal arm: opposite side
                    into.Add(new Vector2Int(j, d));   // vertical arm
                    into.Add(new Vector2Int(j, -d));  // vertical arm: opposite side
                }
            }
        }

        /// <summary>
        ///     Selection bracket: a three-texel L at each corner of a square of
        ///     half-size <paramref name="r"/>, with a shadow texel down-right
        ///     of every lit texel that has no lit texel there.
        /// </summary>
        public static void BracketPixels(int r, List<Vector2Int> lit, List<Vector2Int> shadow)
        {
            lit.Clear();
            shadow.Clear();
            for (int ax = -1; ax <= 1; ax += 2)
            {
                for (int ay = -1; ay <= 1; ay += 2)
                {
                    int cx = ax * r;
                    int cy = ay * r;
                    for (int k = 0; k < 3; k++)
                    {
                        Vector2Int hTexel = new Vector2Int(cx - ax * k, cy);
                        Vector2Int vTexel = new Vector2Int(cx, cy - ay * k);
                        // k of 0 gives the corner twice, and with r below 3 neighbouring Ls
                        // overlap, so Contains drops the duplicates. With r of 3 or more there are
                        // 20 lit texels.
                        if (!lit.Contains(hTexel)) lit.Add(hTexel);
                        if (!lit.Contains(vTexel)) lit.Add(vTexel);
                    }
                }
            }

            foreach (Vector2Int t in lit)
            {
                Vector2Int under = t + new Vector2Int(1, -1); // down-right
                // A shadow is never placed on a lit texel or twice on the same texel.
                if (!lit.Contains(under) && !shadow.Contains(under)) shadow.Add(under);
            }
        }

        public static readonly int[] BracketKeys = { 12, 9, 7, 7, 7, 7, 7 };

        /// <summary>
        ///     Closed circle of 40 chords around <paramref name="centre"/>,
        ///     written to <paramref name="dst"/> (cleared first).
        /// </summary>
        public static void Circle(Vector2 centre, float radius, List<Vector3> dst)
        {
            dst.Clear();

            // This writes 41 points. The last one (t = 2π) lands back on the first, so with
            // looping on the closing chord has zero length.
            int segments = 40;
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i * Mathf.PI * 2f / segments;
                dst.Add(new Vector3(centre.x + Mathf.Cos(t) * radius,
                    centre.y + Mathf.Sin(t) * radius, -0.6f));
            }
        }
    }
}
