using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    /// <summary>
    /// Draws a course from a source down the river to the base, with arrow markers that drift along
    /// it toward the base once the course is shown.
    /// </summary>
    public sealed class TutorialRoute
    {
        public const int SortingOrder = 20;
        public const float ChevronGap = 1.75f;   // world units between successive flow markers
        public const float ChevronSpeed = 3.5f;  // world units per second, toward the base
        public const float Reveal = 45f;         // world units per second lit ahead of the reveal front
        public const float Fade = 2.5f;          // world units over which a marker eases out at its end
        public const float ChevronScale = 1.5f;  // readable as a cue, not a graph marker
        // Coarse on purpose: the trace reads as a course, not a measurement of the river's curl.
        // World units per trace step.
        public const float TraceStep = 0.5f;
        /// <summary>
        /// Step cap for a trace. At 0.5 units a step, a course that never reaches the base stops
        /// after 750 world units.
        /// </summary>
        public const int TraceMax = 1500;

        private readonly List<Vector2> path = new List<Vector2>();   // world space, source -> base
        private readonly List<float> along = new List<float>();      // cumulative world-unit length per vertex
        private GameObject root;
        private float length;
        private SpriteRenderer[] chevrons;
        private bool on;
        private float since;
        private static Sprite chevron;

        public bool Built => path.Count > 1;

        // Walks the river's steepest descent out of `from`, stopping near the base, then
        // smooths it. Each step blends in half of the direction already travelled, which
        // reads as momentum and keeps the course from pacing the grid over the flats.
        public static void Trace(RiverPull river, Vector2 from, Vector2 baseCentre, List<Vector2> into)
        {
            into.Clear();
            if (river == null)
                return;
            Vector2 at = from;
            Vector2 toward = (baseCentre - from).normalized;   // momentum seed, so dir==0 still advances
            into.Add(at);
            for (int guard = 0; guard < TraceMax; guard++)
            {
                int cell = river.CellOf(at);
                float d = river.Distance[cell];
                // Stops within one and a half cells of the river's goal. An infinite distance
                // marks an unreachable cell, which never ends the walk.
                if (!float.IsInfinity(d) && d <= river.Cell * 1.5f)
                    break;
                if ((baseCentre - at).sqrMagnitude < 1f)
                    break;
                Vector2 dir = river.Direction[cell];
                if (dir.sqrMagnitude < 0.01f)
                    dir = (baseCentre - at).normalized;                 // centre cell: there is no descent here
                // Half of the previous heading is blended in. On a flat where Direction is the
                // same every cell, the course still curves smoothly.
                dir = (dir + toward * 0.5f).normalized;
                toward = dir;
                at += dir * TraceStep;
                into.Add(at);
            }
            // Three 1-2-1 smoothing passes with both ends pinned. Each pass runs in place, so a
            // point sees its predecessor already smoothed.
            for (int pass = 0; pass < 3; pass++)
                for (int i = 1; i < into.Count - 1; i++)
                    into[i] = (into[i - 1] + into[i] * 2f + into[i + 1]) * 0.25f;
        }

        public void Build(RiverPull river, Vector2 from, Vector2 baseCentre)
        {
            Trace(river, from, baseCentre, path);
            along.Clear();
            length = 0f;
            // along[i] is the length travelled up to vertex i. For (0,0), (3,4), (3,5) that gives
            // 0, 5, 6 and length 6.
            for (int i = 0; i < path.Count; i++)
            {
                if (i > 0)
                    length += (path[i] - path[i - 1]).magnitude;
                along.Add(length);
            }
        }

        public void Show(bool show)
        {
            if (show == on)
                return;
            on = show;
            since = VisualClock.Now;   // restart the reveal from source, whichever way this goes
            if (!show && chevrons != null)
                foreach (var s in chevrons)
                    s.enabled = false;
        }

        // World position on the path at `s`, clamped to its ends.
        private Vector2 At(float s)
        {
            if (s <= 0f)
                return path[0];
            if (s >= length)
                return path[path.Count - 1];
            // Because 0 < s < length here, along[lo] <= s < along[hi] holds on exit. A zero span
            // (repeated vertex) falls back to weight 0.
            int hi = along.Count - 1, lo = 0;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (along[mid] <= s) lo = mid; else hi = mid;
            }
            float span = along[hi] - along[lo];
            return Vector2.Lerp(path[lo], path[hi], span > 0f ? (s - along[lo]) / span : 0f);
        }

        // VisualClock, not Time: the course keeps drawing on the visual clock.
        public void Tick()
        {
            // Needs at least two points and one second's travel of length.
            if (!on || !Built || length < ChevronSpeed)
                return;

            // World space, its own root: a scaled parent would scale the sorting origin.
            int count = Mathf.FloorToInt(length / ChevronGap);
            // Markers are rebuilt only when the count changes, which happens when the length
            // crosses a multiple of ChevronGap.
            if (chevrons == null || chevrons.Length != count)
            {
                if (chevrons != null)
                    foreach (var s in chevrons)
                        Object.Destroy(s.gameObject);
                // One root is kept for the life of the route and reused across rebuilds.
                if (root == null)
                    root = new GameObject("TutorialRoute");
                chevrons = new SpriteRenderer[count];
                for (int i = 0; i < count; i++)
                {
                    var go = new GameObject("Chevron");
                    go.transform.SetParent(root.transform, false);
                    go.transform.localScale = Vector3.one * ChevronScale;
                    var s = chevrons[i] = go.AddComponent<SpriteRenderer>();
                    s.sprite = Chevron();
                    s.sortingOrder = SortingOrder;
                    s.enabled = false;
                }
            }

            float t = VisualClock.Now - since;
            float reveal = t * Reveal;
            float cycle = count * ChevronGap;   // the whole line shifts by an exact number of gaps
            for (int i = 0; i < count; i++)
            {
                // With 4 markers the cycle is 7 units. Marker i sits 1.75·i ahead and wraps at 7,
                // so the spacing stays 1.75 across the wrap.
                float s = Mathf.Repeat(i * ChevronGap + t * ChevronSpeed, cycle);
                var r = chevrons[i];
                // Ramps in over the first Fade units and out over the last. For example, s = 1
                // gives 0.4.
                float alpha = Mathf.Clamp01(s / Fade) * Mathf.Clamp01((length - s) / Fade);
                // Nothing shows past the reveal front, which sweeps out from the source at 45
                // units a second after Show.
                if (s > reveal || s > length || alpha <= 0.02f)
                {
                    r.enabled = false;
                    continue;
                }
                r.enabled = true;
                Vector2 p = At(s);
                // Heading comes from samples 0.75 either side. At clamps at the ends, so the first
                // and last markers still get a direction.
                Vector2 ahead = At(s + 0.75f) - At(s - 0.75f);
                r.transform.position = new Vector3(p.x, p.y, 0f);
                // The arrow art points along +x, so its rotation is the heading's angle.
                r.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(ahead.y, ahead.x) * Mathf.Rad2Deg);
                r.color = new Color(1, 1, 1, alpha);
            }
        }

        // Two-tone arrow, 16ppu.
        static Sprite Chevron()
        {
            // Built once and shared by every route. DontSave keeps it out of saved scenes.
            if (chevron != null)
                return chevron;
            var tex = new Texture2D(12, 12, TextureFormat.RGBA32, false) { name = "TutorialChevron",
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave };
            var pixels = new Color32[12 * 12];
            Color32 bg = HudSkin.Recess;
            Color32 fg = DashedRing.Ink;
            // Rows 0 and 11 stay transparent. Each row has a 2-pixel ink band with one background
            // pixel either side, making a ">" shape.
            for (int y = 1; y < 11; y++)
                for (int x = 0; x < 12; x++)
                {
                    float arm = x - (6.5f - Mathf.Abs(y - 5.5f));
                    if (arm >= 0f && arm < 2f)
                        pixels[y * 12 + x] = fg;
                    else if (arm >= -1f && arm < 3f)
                        pixels[y * 12 + x] = bg;
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            // 12 pixels at 16 ppu is 0.75 world units, or 1.125 after ChevronScale.
            return chevron = Sprite.Create(tex, new Rect(0f, 0f, 12f, 12f), new Vector2(0.5f, 0.5f), 16f);
        }
    }
}
