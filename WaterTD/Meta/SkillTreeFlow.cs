using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WaterTD.Meta
{
    // The flow surface. A rank-up goes through Ripple; `centre` is in world-lattice units,
    // matching SkillNode.pos. The mesh stays dirty only while a ripple is actually animating.
    public sealed class SkillTreeFlow : MaskableGraphic
    {
        // Four keys of two frames each.
        public const int RippleKeys = 4;
        public const int RippleFramesPerKey = 2;
        public const int RippleGap = 2;
        public const int RippleStep = 2;

        SkillTreeAsset tree;
        int builtKey = int.MinValue;

        public static int RippleKeyAt(int frame)
        {
            // Frames 0 to 7 map to keys 0 to 3, two frames per key, so frame 5 gives key 2. Any
            // other frame, including a negative one, gives -1, meaning the ripple is not showing.
            return frame >= 0 && frame < RippleKeys * RippleFramesPerKey ? frame / RippleFramesPerKey : -1;
        }

        public static float RippleKeep(int key)
        {
            // Key 0 keeps every shell pixel, then 0.75 and 0.5, down to 0.25 at key 3.
            return 1f - 0.25f * key;
        }

        // The pixel set of one ripple key: a thinned shell of the node's shape that grows with
        // each key. `seed` fixes the thinning per purchase so consecutive recomputes agree.
        public static List<Vector2Int> RipplePixels(string shape, Vector2 c, int key, int seed)
        {
            var px = new List<Vector2Int>();
            if (key < 0 || key >= RippleKeys) return px;
            // An unrecognised shape takes the diamond radius. A circle gets 13 + 2 = 15 at key 0
            // and 15 + 2 * 3 = 21 at key 3.
            int radius = Mathf.RoundToInt(shape == "node_circle" ? SkillTreeIslands.NodeRadius : shape == "node_hub" ? SkillTreeIslands.HubRadius : shape == "node_hex" ? SkillTreeIslands.HexRadius : SkillTreeIslands.DiamondRadius) + RippleGap + RippleStep * key;
            // Seeding per key lets each key thin differently, yet the same purchase repeats
            // exactly.
            var rng = new System.Random(seed * 31 + key);
            float keep = RippleKeep(key);
            // The scan box reaches two units past the radius on every side, so no part of the
            // shell falls outside it.
            int minX = Mathf.FloorToInt(c.x) - radius - 2, maxX = Mathf.FloorToInt(c.x) + radius + 2;
            int minY = Mathf.FloorToInt(c.y) - radius - 2, maxY = Mathf.FloorToInt(c.y) + radius + 2;
            for (int py = minY; py <= maxY; py++)
                for (int px0 = minX; px0 <= maxX; px0++)
                {
                    // Distance is measured from the pixel's centre, not its corner.
                    float dx = px0 + 0.5f - c.x, dy = py + 0.5f - c.y;
                    // The circle uses straight-line distance, the hub the larger axis distance (a
                    // square), and the diamond the sum of the axes. The hex scales dy by 16/15.
                    float d = shape == "node_circle" ? Mathf.Sqrt(dx * dx + dy * dy)
                        : shape == "node_hub" ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy))
                        : shape == "node_hex" ? Mathf.Max(Mathf.Abs(dy) * 16f / 15f, Mathf.Abs(dx) + 0.5f * Mathf.Abs(dy))
                        : Mathf.Abs(dx) + Mathf.Abs(dy);
                    // Keeps a band one unit wide about the radius, so each key is a one-pixel
                    // outline.
                    if (Mathf.Abs(d - radius) >= 0.5f) continue;
                    // The generator is drawn only for shell pixels, in this row-major order.
                    // Changing the scan bounds or order changes which pixels survive for a given
                    // seed.
                    if (rng.NextDouble() >= keep) continue;
                    px.Add(new Vector2Int(px0, py));
                }
            return px;
        }

        public static int SeedOf(string id)
        {
            // A null id hashes to 17. Overflow wraps in the default unchecked context, and the
            // result depends only on the id's characters.
            int h = 17;
            if (id != null)
                foreach (var ch in id) h = h * 31 + ch;
            return h;
        }

        public void Bind(SkillTreeAsset t)
        {
            tree = t;
        }

        public Func<float> Clock;

        /// <summary>
        /// A test can set Clock; otherwise the shared visual clock drives the ripples.
        /// </summary>
        float Now { get { return Clock == null ? WaterTD.ArtPipeline.VisualClock.Now : Clock(); } }

        // Each purchase ripples on its own; a second one while the first is still out does not
        // restart it.
        readonly List<RippleJob> ripples = new List<RippleJob>();

        public bool Busy { get { return ripples.Count > 0; } }

        public void Ripple(string nodeId)
        {
            // An unbound tree or an unknown id is ignored, with no ripple and no error.
            if (tree == null) return;
            var node = tree.Find(nodeId);
            if (node == null) return;
            ripples.Add(new RippleJob
            {
                shape = SkillTreeLayout.TileShape(node), centre = node.pos,
                colour = SkillTreeLayout.WaveTint(SkillTreeScreen.CurrencyOf(node)),
                start = Now, seed = SeedOf(nodeId)
            });
            // This only invalidates the cached key. The mesh is marked dirty by the next Tick, not
            // here.
            builtKey = int.MinValue;
        }

        // Drops every ripple in flight.
        public void Land()
        {
            ripples.Clear();
            builtKey = int.MinValue;
            // The mesh is dirtied at once, so the cleared mesh shows even before a Tick runs.
            SetVerticesDirty();
        }

        /// <summary>
        /// The start is taken by reference, so a backwards clock rewrites the stored start of that
        /// job.
        /// </summary>
        int FrameOf(ref float start)
        {
            float now = Now;
            float dt = now - start;
            // A clock that went backwards restarts the ripple rather than giving it a negative age.
            if (dt < 0f) { start = now; dt = 0f; }
            return WaterTD.Game.PixelMotion.FrameAt(dt);
        }

        public void Tick()
        {
            int key = 0;
            // Each ripple's key is shifted by 2, so a finished one (-1) still counts. The keys are
            // folded in base 131, so order matters: keys 0 and 3 fold to 2 * 131 + 5 = 267.
            for (int i = 0; i < ripples.Count; i++) key = key * 131 + RippleKeyAt(FrameOf(ref ripples[i].start)) + 2;
            int w = 0;
            // Compacts the list in place, keeping order, and drops ripples past their last frame.
            for (int r = 0; r < ripples.Count; r++) if (FrameOf(ref ripples[r].start) < RippleKeys * RippleFramesPerKey) ripples[w++] = ripples[r];
            if (w < ripples.Count) ripples.RemoveRange(w, ripples.Count - w);
            // Folding in the surviving count tells a dropped ripple apart from an unchanged set.
            key = key * 7 + ripples.Count;
            // The mesh is rebuilt only when some ripple changes key or the set changes, not on
            // every frame.
            if (key != builtKey) { builtKey = key; SetVerticesDirty(); }
        }

        // Testable without an Update cycle.
        public void Fill(VertexHelper vh) { OnPopulateMesh(vh); }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // The thinned shell of the shape that was purchased, one unit quad per pixel.
            foreach (var rp in ripples)
            {
                // Clamps the age instead of rewriting start, so building the mesh leaves the jobs
                // untouched.
                int key = RippleKeyAt(WaterTD.Game.PixelMotion.FrameAt(Mathf.Max(0f, Now - rp.start)));
                // A ripple past its last frame stays listed until the next Tick drops it.
                if (key < 0) continue;
                foreach (var px in RipplePixels(rp.shape, rp.centre, key, rp.seed))
                    SkillTreeLinks.AddQuad(vh, px.x, px.y, px.x + 1, px.y + 1, rp.colour);
            }
        }

        sealed class RippleJob
        {
            public string shape; public Vector2 centre;
            public Color32 colour; public float start; public int seed;
        }
    }
}
