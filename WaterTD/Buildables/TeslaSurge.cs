using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Buildables
{
    /// <summary>Walk distance from every cell to the nearest base cell, on a grid coarsened to
      /// about <see cref="TargetCell"/>.</summary>

    public sealed class BaseDistanceGrid
    {
        public const float TargetCell = 0.5f;

        readonly float[] dist;

        public float Cell { get; }
        public Vector2 Origin { get; }
        public int Width { get; }
        public int Height { get; }
        public bool HasBase { get; }

        public BaseDistanceGrid(byte[] material, int width, int height, Vector2 originWS,
                                float texelSize, byte baseMaterial)
        {
            // The cell is snapped to a whole number of texels. With texels of 0.15, the stride is
            // round(3.33) = 3 and Cell is 0.45. Texels larger than TargetCell give a stride of 1.
            Cell = Mathf.Max(TargetCell, texelSize);
            int stride = Mathf.Max(1, Mathf.RoundToInt(Cell / texelSize));
            Cell = stride * texelSize;
            Origin = originWS;
            // Ceiling division keeps partial tiles at the edge: width 10 with stride 3 gives 4
            // cells.
            Width = Mathf.Max(1, (width + stride - 1) / stride);
            Height = Mathf.Max(1, (height + stride - 1) / stride);
            dist = new float[Width * Height];
            // 1e9 stands for "not reached yet".
            for (int i = 0; i < dist.Length; i++) dist[i] = 1e9f;

            bool any = false;
            for (int y = 0; y < height; y++)
            {
                int sRow = y * width;
                int dRow = (y / stride) * Width;
                for (int x = 0; x < width; x++)
                {
                    if (material[sRow + x] != baseMaterial) continue;
                    // A coarse cell counts as base if any texel inside it is base.
                    dist[dRow + x / stride] = 0f;
                    any = true;
                }
            }
            HasBase = any;
            // Without a base every cell keeps 1e9, and At returns 1e9 * Cell.
            if (!any) return;

            // Two sweeps, raster order then reverse, each relaxing every cell against its already
            // visited neighbours - a chamfer distance in which a diagonal step costs sqrt(2).
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int i = y * Width + x;
                    float best = dist[i];
                    // The forward sweep reads only the left and upper neighbours, which this pass
                    // has already relaxed.
                    if (x > 0) best = Mathf.Min(best, dist[i - 1] + 1f);
                    if (y > 0)
                    {
                        best = Mathf.Min(best, dist[i - Width] + 1f);
                        if (x > 0) best = Mathf.Min(best, dist[i - Width - 1] + 1.4142135f);
                        if (x < Width - 1) best = Mathf.Min(best, dist[i - Width + 1] + 1.4142135f);
                    }
                    dist[i] = best;
                }
            // The reverse sweep carries distances from the right and from below, which the first
            // sweep could not reach.
            for (int y = Height - 1; y >= 0; y--)
                for (int x = Width - 1; x >= 0; x--)
                {
                    int i = y * Width + x;
                    float best = dist[i];
                    if (x < Width - 1) best = Mathf.Min(best, dist[i + 1] + 1f);
                    if (y < Height - 1)
                    {
                        best = Mathf.Min(best, dist[i + Width] + 1f);
                        if (x < Width - 1) best = Mathf.Min(best, dist[i + Width + 1] + 1.4142135f);
                        if (x > 0) best = Mathf.Min(best, dist[i + Width - 1] + 1.4142135f);
                    }
                    dist[i] = best;
                }
        }

        /// <summary>Walk distance in world units from the cell holding <paramref name="world"/> to
        /// the nearest base cell.</summary>
        public float At(Vector2 world)
        {
            // Points outside the grid read the nearest edge cell.
            int x = Mathf.Clamp(Mathf.FloorToInt((world.x - Origin.x) / Cell), 0, Width - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt((world.y - Origin.y) / Cell), 0, Height - 1);
            // dist is counted in cells; multiplying by Cell turns it into world units.
            return dist[y * Width + x] * Cell;
        }
    }

    /// <summary>One coil's blast: a flood fanning out from where the arc landed, Dijkstra over the
      /// column's wet cells, so around a corner is farther than through a gap.</summary>
    public static class TeslaSurge
    {
        public sealed class Front
        {
            public Buildable owner;
            public Vector2 hit;
            public float damage;
            public float reach;
            // The far share of the hit a cell settles with, at the surge's reach.
            public float far;
            public float walked;
            internal float clock;
            internal readonly List<float> freshAt = new List<float>();
            public uint credit;

            // The cells settled within the last FreshSeconds, with their particle counts when settled.
            public readonly List<int> Fresh = new List<int>();
            public readonly List<uint> FreshCount = new List<uint>();

            internal readonly HashSet<int> settled = new HashSet<int>();

            // The open frontier, as parallel cell/distance lists, with the best distance found to
            // each cell so far.
            internal readonly List<int> openCell = new List<int>();
            internal readonly List<float> openDist = new List<float>();
            internal readonly Dictionary<int, float> best = new Dictionary<int, float>();

            // The nearest open distance, refreshed each step.
            internal float nextDist = float.PositiveInfinity;
            /// <summary>
            /// Done means no open cell lies within reach. A front started with no counts or an
            /// empty grid is Done at once.
            /// </summary>
            public bool Done => nextDist > reach;

            internal float doneFor;

            // The grid the cells index, captured when the surge starts; a surge whose grid has
            // since changed stops.
            internal Vector2 gridOrigin;
            internal Vector2Int gridDims;
            internal float cellSize = 1f;
            internal int gridWidth = 1;

            /// <summary>
            /// The cell's lower-left corner in world space.
            /// </summary>
            public Vector2 CellMin(int i)
                => gridOrigin + new Vector2(i % gridWidth, i / gridWidth) * cellSize;

            public float CellSize => cellSize;
        }

        const float Diagonal = 1.41421356f;

        // World units a surge walks per second.
        public const float Speed = 2.6666667f;
        public const float ReachBase = 1f;
        public const float ReachPerBounce = 1f;
        /// <summary>
        /// For example, ReachFor(3) = 4, and Share(2, 4, 0.3) = lerp(1, 0.3, 0.5) = 0.65. A
        /// negative bounce count counts as 0.
        /// </summary>
        public const float FarShare = 0.3f;
        public const float FarSharePerRank = 0.1f;
        // How long a finished surge lingers before it is dropped.
        public const float LingerSeconds = 0.1f;
        // How long a settled cell stays on a surge's fresh lists.
        public const float FreshSeconds = 0.1f;

        // The reach of a surge from a coil with this many bounces.
        public static float ReachFor(int bounces) => ReachBase + ReachPerBounce * Mathf.Max(0, bounces);

        /// <summary>The share a cell settles with at a given walk distance: the full hit at the
          /// source, falling toward far across the reach.</summary>
        public static float Share(float distance, float reach, float far)
            => Mathf.Lerp(1f, far, reach > 0f ? Mathf.Clamp01(distance / reach) : 1f);

        public static void Start(Front f, Vector2 hit, float hitRadius, float reach, float damage,
                                 float far, uint credit, uint[] counts, Vector2Int dims, float cell, Vector2 origin)
        {
            f.hit = hit;
            f.damage = damage;
            f.reach = reach;
            f.far = far;
            f.credit = credit;
            f.cellSize = Mathf.Max(0.001f, cell);
            f.gridOrigin = origin;
            f.gridWidth = Mathf.Max(1, dims.x);
            f.gridDims = dims;
            f.settled.Clear();
            f.openCell.Clear();
            f.openDist.Clear();
            f.best.Clear();
            f.Fresh.Clear();
            f.FreshCount.Clear();
            f.freshAt.Clear();
            f.clock = 0f;
            // The walk budget starts at the hit radius, since the disc counts as covered already.
            f.walked = Mathf.Max(0f, hitRadius);
            f.nextDist = float.PositiveInfinity;
            if (counts == null || dims.x <= 0 || dims.y <= 0) return;

            // The cells inside the hit disc count as settled already, so the flood only starts
            // beyond the rim.
            int hx = Mathf.FloorToInt((hit.x - origin.x) / cell);
            int hy = Mathf.FloorToInt((hit.y - origin.y) / cell);
            // One extra ring past ceil(radius / cell) makes sure every cell whose centre is inside
            // the disc gets checked.
            int ring = Mathf.CeilToInt(hitRadius / cell) + 1;
            float r2 = hitRadius * hitRadius;
            for (int y = hy - ring; y <= hy + ring; y++)
                for (int x = hx - ring; x <= hx + ring; x++)
                {
                    if (x < 0 || y < 0 || x >= dims.x || y >= dims.y) continue;
                    var wp = origin + new Vector2((x + 0.5f) * cell, (y + 0.5f) * cell);
                    // The hit's own cell is always settled, even with a zero radius.
                    if (x != hx || y != hy)
                    {
                        Vector2 d = wp - hit;
                        if (d.sqrMagnitude > r2) continue;
                    }
                    // Disc cells go only into settled. Step never reports them, so they take no
                    // share from the flood.
                    f.settled.Add(y * dims.x + x);
                }
            // Every settled cell opens its neighbours at its own distance from the hit.
            foreach (int c in f.settled)
            {
                var wp = origin + new Vector2((c % dims.x + 0.5f) * cell, (c / dims.x + 0.5f) * cell);
                // Each disc cell opens at its centre's distance from the hit, not at zero.
                Open(f, c, (wp - hit).magnitude, counts, dims);
            }
            f.nextDist = Nearest(f, out _);
        }

        /// <summary>Queues a cell's unsettled wet neighbours for walking, unless a walk at least as
          /// short is already known.</summary>
        static void Open(Front f, int i, float d, uint[] counts, Vector2Int dims)
        {
            int x = i % dims.x;
            int y = i / dims.x;
            for (int oy = -1; oy <= 1; oy++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    if (ox == 0 && oy == 0) continue;
                    int nx = x + ox, ny = y + oy;
                    if (nx < 0 || ny < 0 || nx >= dims.x || ny >= dims.y) continue;
                    int j = ny * dims.x + nx;
                    // Dry cells (count 0) and indices past counts never open, so the flood routes
                    // around them.
                    if (j >= counts.Length || counts[j] < 1 || f.settled.Contains(j)) continue;
                    float nd = d + f.cellSize * (ox != 0 && oy != 0 ? Diagonal : 1f);
                    // Only a shorter walk is queued. Older, longer entries stay in the open list
                    // and are skipped later as stale.
                    if (f.best.TryGetValue(j, out float known) && known <= nd) continue;
                    f.best[j] = nd;
                    f.openCell.Add(j);
                    f.openDist.Add(nd);
                }
        }

        /// <summary>
        /// A linear scan over the open list; at is -1 when the list is empty.
        /// </summary>
        static float Nearest(Front f, out int at)
        {
            at = -1;
            float best = float.PositiveInfinity;
            for (int i = 0; i < f.openDist.Count; i++)
                if (f.openDist[i] < best) { best = f.openDist[i]; at = i; }
            return best;
        }

        /// <summary>Advances the flood by its walk speed, adding each cell it settles, with its
          /// share, to <paramref name="cells"/> and <paramref name="shares"/>.</summary>
        public static void Step(Front f, float dt, uint[] counts, Vector2Int dims, float cell, Vector2 origin,
                                List<int> cells, List<float> shares)
        {
            if (counts == null) return;
            dt = Mathf.Max(0f, dt);
            f.clock += dt;
            // Cells settled longer than FreshSeconds ago drop off the fresh lists.
            int keep = 0;
            for (int i = 0; i < f.Fresh.Count; i++)
            {
                // In-place compaction keeps the order and keeps the three parallel lists aligned.
                if (f.clock - f.freshAt[i] < FreshSeconds)
                {
                    f.Fresh[keep] = f.Fresh[i];
                    f.FreshCount[keep] = f.FreshCount[i];
                    f.freshAt[keep] = f.freshAt[i];
                    keep++;
                }
            }
            f.Fresh.RemoveRange(keep, f.Fresh.Count - keep);
            f.FreshCount.RemoveRange(keep, f.FreshCount.Count - keep);
            f.freshAt.RemoveRange(keep, f.freshAt.Count - keep);
            // A finished front still ages its fresh entries out.
            if (f.Done) return;

            // The grid this surge claimed changed underneath it: the stored cells mean nothing on
            // the new grid, so it lets go.
            if (dims != f.gridDims || origin != f.gridOrigin || !Mathf.Approximately(cell, f.cellSize))
            {
                f.openCell.Clear();
                f.openDist.Clear();
                f.nextDist = float.PositiveInfinity;
                return;
            }

            // At 0.1 s per step the flood walks about 0.267 world units.
            f.walked += Speed * dt;
            while (true)
            {
                float near = Nearest(f, out int at);
                // A cell settles only once the walk has reached its distance and it lies within
                // reach.
                if (at < 0 || near > f.walked || near > f.reach) break;
                int c = f.openCell[at];
                int last = f.openCell.Count - 1;
                // Swap-with-last removal is O(1). Order does not matter, because Nearest scans the
                // whole list.
                f.openCell[at] = f.openCell[last];
                f.openDist[at] = f.openDist[last];
                f.openCell.RemoveAt(last);
                f.openDist.RemoveAt(last);
                // A stale entry: the cell has since been reached by a shorter walk.
                if (f.best.TryGetValue(c, out float known) && known < near) continue;
                // A cell already settled by an equal-length walk is not reported twice.
                if (!f.settled.Add(c)) continue;
                cells.Add(c);
                shares.Add(Share(near, f.reach, f.far));
                f.Fresh.Add(c);
                f.FreshCount.Add(counts[c]);
                f.freshAt.Add(f.clock);
                Open(f, c, near, counts, dims);
            }
            f.nextDist = Nearest(f, out _);
        }

        /// <summary>The floods in flight, pooled so a warmed-up fight starts new ones without
          /// allocating.</summary>
        public sealed class Fronts
        {
            readonly List<Front> live = new List<Front>();
            readonly List<Front> pool = new List<Front>();
            readonly List<int> cells = new List<int>();
            readonly List<float> shares = new List<float>();

            public int Count => live.Count;

            /// <summary>Starts a flood, taking one from the pool when there is one.</summary>
            /// <returns>The started flood.</returns>
            public Front Start(Buildable owner, Vector2 hit, float hitRadius, float reach, float damage,
                               float far, uint credit, uint[] counts, Vector2Int dims, float cell, Vector2 origin)
            {
                Front f;
                if (pool.Count > 0)
                {
                    f = pool[pool.Count - 1];
                    pool.RemoveAt(pool.Count - 1);
                }
                else
                {
                    f = new Front();
                }
                TeslaSurge.Start(f, hit, hitRadius, reach, damage, far, credit, counts, dims, cell, origin);
                f.owner = owner;
                // Pooled fronts keep their old linger time, so it is reset here.
                f.doneFor = 0f;
                live.Add(f);
                // The owner's Surges list mirrors its live fronts; Drop removes them again.
                if (owner != null) owner.Surges.Add(f);
                return f;
            }

            public void Step(float dt, uint[] counts, Vector2Int dims, float cell, Vector2 origin,
                             System.Action<int, float, uint> hit)
            {
                // Walks backwards so Drop can remove entries inside the loop.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    Front f = live[i];
                    cells.Clear();
                    shares.Clear();
                    TeslaSurge.Step(f, dt, counts, dims, cell, origin, cells, shares);
                    for (int k = 0; k < cells.Count; k++)
                        hit(cells[k], f.damage * shares[k], f.credit);
                    // Linger time builds up only once the front is Done; it is dropped after
                    // LingerSeconds.
                    if (f.Done && (f.doneFor += dt) >= LingerSeconds)
                        Drop(i);
                }
            }

            public void Clear()
            {
                for (int i = live.Count - 1; i >= 0; i--) Drop(i);
            }

            void Drop(int i)
            {
                Front f = live[i];
                live.RemoveAt(i);
                if (f.owner != null) f.owner.Surges.Remove(f);
                // A pooled front keeps no link to its old owner.
                f.owner = null;
                pool.Add(f);
            }
        }
    }
}
