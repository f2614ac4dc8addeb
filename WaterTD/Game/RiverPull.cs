using System.Collections.Generic;
using UnityEngine;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    /// <summary>
    /// The flow field that pulls water down the river to the base, on the BasePull grid: per cell,
    /// the path distance to the base through open water, the direction down it, and the point the
    /// sim pulls a drop at. With sources, a potential flow from the rifts to the base splits the
    /// water over every branch by how wide and short it is.
    /// </summary>
    public sealed class RiverPull
    {
        public BasePull Grid { get; private set; }
        public Settings Used { get; private set; }
        /// <summary>Per cell, whether any of its texels is open water.</summary>
        public bool[] Passable { get; private set; }
        /// <summary>Path distance to the base, world units; infinite where no water path reaches it.</summary>
        public float[] Distance { get; private set; }
        /// <summary>Unit direction down the river; zero where nothing flows (the base, dry land).</summary>
        public Vector2[] Direction { get; private set; }
        /// <summary>The world point the sim pulls a drop in each cell toward.</summary>
        public Vector2[] Target { get; private set; }
        /// <summary>0 at the base, 1 at the rifts; null without sources.</summary>
        public float[] Potential { get; private set; }
        public bool PotentialSettled { get; private set; }

        public int Width => Grid.Width;
        public int Height => Grid.Height;
        public Vector2 Origin => Grid.Origin;
        public float Cell => Grid.Cell;

        /// <summary>The cell holding a world point, clamped to the map.</summary>
        public int CellOf(Vector2 p)
        {
            // Points off the map land in the nearest edge cell.
            int x = Mathf.Clamp(Mathf.FloorToInt((p.x - Origin.x) / Cell), 0, Width - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt((p.y - Origin.y) / Cell), 0, Height - 1);
            return y * Width + x;
        }

        Vector2 Centre(int i) => Origin + new Vector2((i % Width + 0.5f) * Cell, (i / Width + 0.5f) * Cell);

        /// <summary>The river's rules, read from the fluid settings; the sweep cap is effort, not a rule.</summary>
        public struct Settings
        {
            public float straightShare, potentialShare, nearBase, targetReach;
            public int spillCells;
            public int potentialSweeps;
            public Rect[] sources;

            public static Settings From(FluidSettings s, Rect[] sources)
            {
                return new Settings
                {
                    straightShare = s.riverStraightShare,
                    potentialShare = s.riverPotentialShare,
                    nearBase = s.riverNearBase,
                    targetReach = s.riverTargetReach,
                    spillCells = s.riverSpillCells,
                    sources = sources,
                };
            }

            /// <summary>
            /// potentialSweeps is left out of the comparison, in line with the sweep cap being
            /// effort rather than a rule. Null and empty source arrays compare equal.
            /// </summary>
            public bool Same(Settings o)
            {
                if (straightShare != o.straightShare || potentialShare != o.potentialShare || nearBase != o.nearBase
                    || targetReach != o.targetReach || spillCells != o.spillCells) return false;
                int n = sources != null ? sources.Length : 0;
                if (n != (o.sources != null ? o.sources.Length : 0)) return false;
                for (int i = 0; i < n; i++) if (sources[i] != o.sources[i]) return false;
                return true;
            }
        }

        /// <summary>
        /// The four axis steps must come first: Potential reads only Steps[0..3].
        /// </summary>
        static readonly Vector2Int[] Steps =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, 1), new Vector2Int(-1, 1), new Vector2Int(1, -1), new Vector2Int(-1, -1),
        };

        /// <summary>Builds river pulls; keeps its scratch and the last potential, which warm-starts the next.</summary>
        public sealed class Builder
        {
            /// <summary>
            /// A sweep whose largest change is under this ends the iteration.
            /// </summary>
            const float Settle = 1e-5f;
            /// <summary>
            /// The over-relaxation factor; 1 would be plain Gauss-Seidel.
            /// </summary>
            const float Relax = 1.8f;
            const float Dead = 1e-4f;   // a fall this small across two cells is still water
            readonly PriorityQueue<int, float> open = new PriorityQueue<int, float>();
            readonly Queue<int> spill = new Queue<int>();
            int[] spillStep = new int[0];
            bool[] fixedAt = new bool[0];
            /// <summary>
            /// The last potential, used as the starting guess whenever the cell count matches.
            /// </summary>
            float[] warm;

            public bool[] PassableCells(float[] sdf, int w, int h, float texel, BasePull grid)
            {
                var mask = new bool[grid.Width * grid.Height];
                FillPassable(mask, sdf, w, h, texel, grid);
                return mask;
            }

            static void FillPassable(bool[] mask, float[] sdf, int w, int h, float texel, BasePull grid)
            {
                System.Array.Clear(mask, 0, mask.Length);
                // f is the number of texels per cell, at least 1. With cell 4 and texel 1, texel
                // (9, 5) marks cell (2, 1). The grid must be at least w/f by h/f cells.
                int f = Mathf.Max(1, Mathf.RoundToInt(grid.Cell / texel));
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (sdf[y * w + x] >= 0f) mask[y / f * grid.Width + x / f] = true;
            }

            /// <summary>
            /// Order matters. Distances marks the reached water that Potential needs, Directions
            /// reads both, Spill copies the finished directions, and Target reads all of it. The
            /// arrays are reallocated only when the cell count changes.
            /// </summary>
            public RiverPull Build(RiverPull into, float[] sdf, int w, int h, float texel, BasePull grid, Settings s)
            {
                into ??= new RiverPull();
                int n = grid.Width * grid.Height;
                into.Grid = grid;
                into.Used = s;
                if (into.Passable == null || into.Passable.Length != n)
                {
                    into.Passable = new bool[n];
                    into.Distance = new float[n];
                    into.Direction = new Vector2[n];
                    into.Target = new Vector2[n];
                }
                FillPassable(into.Passable, sdf, w, h, texel, grid);
                Distances(into);
                Potential(into, s);
                Directions(into, s.potentialShare);
                Spill(into, s.spillCells);
                for (int i = 0; i < n; i++)
                {
                    Vector2 t = grid.Nearest[i];
                    // The negated test also sends dry spill cells (infinite distance) toward their
                    // river point. Near the base, or with no direction, a cell keeps grid.Nearest.
                    if (into.Direction[i] != Vector2.zero && !(into.Distance[i] < s.nearBase))
                        t = into.Centre(i) + into.Direction[i] * s.targetReach;
                    // straightShare 0 pulls fully along the river; 1 pulls straight to
                    // grid.Nearest.
                    into.Target[i] = Vector2.Lerp(t, grid.Nearest[i], s.straightShare);
                }
                return into;
            }

            /// <summary>
            /// Base cells count as open for corner tests even when they hold no water.
            /// </summary>
            static bool Open(RiverPull r, int i) => r.Passable[i] || r.Grid.IsBase[i];

            /// <summary>The neighbour one step away, or -1 off the map or across a corner of dry cells.</summary>
            static int Step(RiverPull r, int i, Vector2Int d)
            {
                int x = i % r.Width + d.x, y = i / r.Width + d.y;
                if (x < 0 || y < 0 || x >= r.Width || y >= r.Height) return -1;
                // A diagonal step is refused unless both cells beside it are open, so the path
                // never cuts across a dry corner.
                if (d.x != 0 && d.y != 0 && (!Open(r, y * r.Width + x - d.x) || !Open(r, (y - d.y) * r.Width + x))) return -1;
                return y * r.Width + x;
            }

            // Dijkstra from every base cell through open water.
            void Distances(RiverPull r)
            {
                // Every base cell starts at 0. Only passable cells are entered after that, so dry
                // land stays infinite.
                float[] dist = r.Distance;
                open.Clear();
                for (int i = 0; i < dist.Length; i++)
                {
                    dist[i] = r.Grid.IsBase[i] ? 0f : float.PositiveInfinity;
                    if (r.Grid.IsBase[i]) open.Enqueue(i, 0f);
                }
                while (open.TryDequeue(out int c, out float d))
                {
                    // A stale queue entry, already bettered, is skipped rather than removed from
                    // the queue.
                    if (d > dist[c]) continue;
                    foreach (Vector2Int s in Steps)
                    {
                        int j = Step(r, c, s);
                        if (j < 0 || !r.Passable[j]) continue;
                        // A diagonal costs √2 cells; a step along an axis costs one cell.
                        float nd = d + (s.x != 0 && s.y != 0 ? 1.4142135f : 1f) * r.Cell;
                        if (nd >= dist[j]) continue;
                        dist[j] = nd;
                        open.Enqueue(j, nd);
                    }
                }
            }

            // Over-relaxed Gauss-Seidel sweeps of Laplace's equation over the reached water:
            // 0 on the base, 1 on the cells under a source, no flow through the banks.
            void Potential(RiverPull r, Settings s)
            {
                int n = r.Distance.Length;
                // Stays true when no potential is computed at all.
                r.PotentialSettled = true;
                float reach = float.PositiveInfinity;
                if (fixedAt.Length != n) fixedAt = new bool[n];
                // The fixed cells are the base and every reached cell under a source. reach is the
                // shortest distance to any source cell.
                for (int i = 0; i < n; i++)
                {
                    fixedAt[i] = r.Grid.IsBase[i];
                    if (fixedAt[i]) continue;
                    if (!float.IsInfinity(r.Distance[i]) && UnderSource(r, i, s.sources))
                    {
                        fixedAt[i] = true;
                        reach = Mathf.Min(reach, r.Distance[i]);
                    }
                }
                // With no share, or no source reached by water, there is no potential, and
                // Directions keeps the shortest route alone.
                if (s.potentialShare <= 0f || float.IsInfinity(reach)) { r.Potential = null; return; }

                if (r.Potential == null || r.Potential.Length != n) r.Potential = new float[n];
                float[] p = r.Potential;
                bool warmed = warm != null && warm.Length == n;
                // Base 0, sources and unreached cells 1. The rest start warm, or at distance /
                // reach capped at 1: with reach 200, a cell 50 away starts at 0.25.
                for (int i = 0; i < n; i++)
                {
                    if (r.Grid.IsBase[i]) p[i] = 0f;
                    else if (fixedAt[i] || float.IsInfinity(r.Distance[i])) p[i] = 1f;
                    else p[i] = warmed ? warm[i] : Mathf.Min(1f, r.Distance[i] / reach);
                }

                r.PotentialSettled = false;
                for (int sweep = 0; sweep < s.potentialSweeps; sweep++)
                {
                    float moved = 0f;
                    for (int i = 0; i < n; i++)
                    {
                        // Only axis neighbours that water reaches are averaged. Skipping bank
                        // cells is what stops flow through a bank.
                        if (fixedAt[i] || float.IsInfinity(r.Distance[i])) continue;
                        float sum = 0f;
                        int k = 0;
                        for (int a = 0; a < 4; a++)
                        {
                            int j = Step(r, i, Steps[a]);
                            if (j < 0 || float.IsInfinity(r.Distance[j])) continue;
                            sum += p[j];
                            k++;
                        }
                        if (k == 0) continue;
                        // For example, p = 0.2 with a neighbour mean of 0.3 moves to 0.2 + 1.8 ×
                        // 0.1 = 0.38.
                        float next = p[i] + Relax * (sum / k - p[i]);
                        moved = Mathf.Max(moved, Mathf.Abs(next - p[i]));
                        p[i] = next;
                    }
                    if (moved < Settle) { r.PotentialSettled = true; break; }
                }
                if (warm == null || warm.Length != n) warm = new float[n];
                // The potential is kept as the next warm start even when the sweep cap ended it
                // unsettled.
                System.Array.Copy(p, warm, n);
            }

            static bool UnderSource(RiverPull r, int i, Rect[] sources)
            {
                if (sources == null) return false;
                Vector2 c = r.Centre(i);
                var cell = new Rect(c - Vector2.one * (r.Cell * 0.5f), Vector2.one * r.Cell);
                foreach (Rect src in sources) if (src.Overlaps(cell)) return true;
                return false;
            }

            // Down the shortest route, bent toward the potential's fall by its share; dead water
            // (no fall) keeps the shortest route.
            static void Directions(RiverPull r, float potentialShare)
            {
                // The base route is the steepest fall in distance per unit step. Ties keep the
                // first step in Steps order.
                float[] dist = r.Distance, p = r.Potential;
                for (int i = 0; i < dist.Length; i++)
                {
                    r.Direction[i] = Vector2.zero;
                    if (!r.Passable[i] || r.Grid.IsBase[i] || float.IsInfinity(dist[i])) continue;
                    Vector2 best = Vector2.zero;
                    float steepest = 0f;
                    foreach (Vector2Int s in Steps)
                    {
                        int j = Step(r, i, s);
                        if (j < 0 || !(dist[j] < dist[i])) continue;
                        var d = new Vector2(s.x, s.y);
                        float slope = (dist[i] - dist[j]) / d.magnitude;
                        if (slope > steepest) { steepest = slope; best = d.normalized; }
                    }
                    Vector2 dir = best;
                    if (p != null)
                    {
                        // Central differences, with a bank cell standing in as the cell's own
                        // value. A cell whose right neighbour is lower gets a positive x, so fall
                        // points downhill toward the base.
                        Vector2 fall = new Vector2(Side(r, i, -1, 0) - Side(r, i, 1, 0), Side(r, i, 0, -1) - Side(r, i, 0, 1));
                        if (fall.magnitude > Dead)
                        {
                            Vector2 blend = Vector2.Lerp(best, fall.normalized, potentialShare);
                            // When the two directions nearly cancel, the shortest route stands.
                            if (blend.sqrMagnitude > 1e-6f) dir = blend.normalized;
                        }
                    }
                    r.Direction[i] = dir;
                }
            }

            // The potential one cell to a side, or the cell's own across a bank (no flow through it).
            static float Side(RiverPull r, int i, int dx, int dy)
            {
                int j = Step(r, i, new Vector2Int(dx, dy));
                return j >= 0 && !float.IsInfinity(r.Distance[j]) ? r.Potential[j] : r.Potential[i];
            }

            // The bank spill: dry cells within `cells` steps of the river take its direction.
            void Spill(RiverPull r, int cells)
            {
                // A breadth-first walk from every cell that has a direction. A dry, non-base cell
                // takes the direction of whichever cell reaches it first. Water without a
                // direction never takes one, and cells ≤ 0 spills nothing.
                int n = r.Distance.Length;
                if (spillStep.Length != n) spillStep = new int[n];
                spill.Clear();
                for (int i = 0; i < n; i++)
                {
                    spillStep[i] = r.Direction[i] != Vector2.zero ? 0 : -1;
                    if (spillStep[i] == 0) spill.Enqueue(i);
                }
                while (spill.Count > 0)
                {
                    int c = spill.Dequeue();
                    // A cell at the limit is not expanded further.
                    if (spillStep[c] >= cells) continue;
                    foreach (Vector2Int s in Steps)
                    {
                        int x = c % r.Width + s.x, y = c / r.Width + s.y;
                        if (x < 0 || y < 0 || x >= r.Width || y >= r.Height) continue;
                        int j = y * r.Width + x;
                        if (spillStep[j] >= 0 || r.Passable[j] || r.Grid.IsBase[j]) continue;
                        spillStep[j] = spillStep[c] + 1;
                        r.Direction[j] = r.Direction[c];
                        spill.Enqueue(j);
                    }
                }
            }
        }
    }
}
