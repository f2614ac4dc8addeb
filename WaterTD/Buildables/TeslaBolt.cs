using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Fluid;

namespace WaterTD.Buildables
{
    /// <summary>The tesla's chain planner, pure (no Unity objects) so its damage and its bounce
    /// rules are testable directly, indexed straight off the column counts.</summary>
    public static class TeslaBolt
    {
        // Each hop reaches half the coil's range.
        public const float HopReachFraction = 0.5f;
        // The fewest particles a cell needs to be struck.
        public const uint MinCount = 1;
        public const float MouthClearance = 3f;
        /// <summary>
        /// Shared by every Plan call and cleared at its start, so calls must not run at the same
        /// time on different threads.
        /// </summary>
        static readonly HashSet<int> Visited = new HashSet<int>();

        /// <summary>How far a chain can reach: the range, plus half of it for each bounce.</summary>
        public static float Reach(float range, int bounces)
            => range * (1f + HopReachFraction * Mathf.Max(0, bounces));

        /// <summary>The damage left at a given hop, each hop keeping a share of the one before.</summary>
        public static float Damage(float perHit, int hop, float keep)
            => perHit * Mathf.Pow(Mathf.Clamp01(keep), hop);

        /// <summary>The chains one charge strikes, each holding its struck points in order, base
        /// first then each bounce.</summary>
        public static List<Chain> Plan(uint[] counts, Vector2Int dims, float cell,
            Vector2 origin, Vector2 coil, float range, int bounces, int chainCount)
            => Plan(counts, dims, cell, origin, coil, range, bounces, chainCount,
                TeslaTarget.Densest, null);

        public static List<Chain> Plan(uint[] counts, Vector2Int dims, float cell, Vector2 origin,
            Vector2 coil, float range, int bounces, int chainCount,
            TeslaTarget target, Func<Vector2, float> baseDistance)
        {
            var chains = new List<Chain>();
            Plan(counts, dims, cell, origin, coil, range, bounces, chainCount, target, baseDistance,
                chains, null);
            return chains;
        }

        /// <summary>
        /// Row-major index, clamped so a point off the grid maps to the nearest edge cell. For dims
        /// 4x3, the cell at x 2, y 1 gives 1 * 4 + 2 = 6.
        /// </summary>
        static int CellIndex(Vector2 p, Vector2Int dims, float cell, Vector2 origin)
        {
            int x = Mathf.Clamp(Mathf.FloorToInt((p.x - origin.x) / cell), 0, dims.x - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt((p.y - origin.y) / cell), 0, dims.y - 1);
            return y * dims.x + x;
        }

        /// <summary>One coil charge's arcs down the chain of links.</summary>
        public sealed class Chain
        {
            public readonly List<Vector2> hits = new List<Vector2>();
        }

        /// <summary>Reusing the lists and the <see cref="Chain"/>s avoids garbage every charge.</summary>
        public static void Plan(uint[] counts, Vector2Int dims, float cell, Vector2 origin,
            Vector2 coil, float range, int bounces, int chainCount,
            TeslaTarget target, Func<Vector2, float> baseDistance,
            List<Chain> chains, Stack<Chain> spare)
            => Plan(counts, dims, cell, origin, coil, range, bounces, chainCount, target, baseDistance,
                null, chains, spare);

        public static void Plan(uint[] counts, Vector2Int dims, float cell, Vector2 origin,
            Vector2 coil, float range, int bounces, int chainCount,
            TeslaTarget target, Func<Vector2, float> baseDistance, Func<Vector2, bool> avoid,
            List<Chain> chains, Stack<Chain> spare)
        {
            // Old chains are emptied and, when spare is given, pushed back onto it for reuse.
            for (int i = chains.Count - 1; i >= 0; i--)
            {
                chains[i].hits.Clear();
                spare?.Push(chains[i]);
            }
            chains.Clear();
            if (counts == null) return;

            var visited = Visited;
            visited.Clear();
            // Nearest-base targeting needs baseDistance; without it the densest group is used, and
            // avoid applies only on that path.
            bool found = target == TeslaTarget.NearestBase && baseDistance != null
                ? FluidSim.NearestCell(counts, dims, cell, origin, coil, range, visited, baseDistance,
                    MinCount, out Vector2 from, out uint count)
                : FluidSim.BiggestGroupCell(counts, dims, cell, origin, coil, range, visited,
                    avoid, out from, out count);
            // With no strikable cell, chains is left empty.
            if (!found || count < MinCount) return;
            // Marking the first strike keeps every bounce from landing on it again.
            visited.Add(CellIndex(from, dims, cell, origin));

            float hop = range * HopReachFraction;
            bounces = Mathf.Max(0, bounces);
            // Once a target is found at least one chain forms, even for a chainCount of zero or
            // below.
            chainCount = Mathf.Max(1, chainCount);
            for (int i = 0; i < chainCount; i++)
            {
                var c = spare != null && spare.Count > 0 ? spare.Pop() : new Chain();
                // Every chain starts from the same first strike; they part at the first bounce.
                c.hits.Add(from);
                chains.Add(c);
            }
            for (int b = 0; b < bounces; b++)
            {
                bool any = false;
                foreach (var c in chains)
                    if (c.hits.Count == b + 1 && Extend(c, counts, dims, cell, origin, hop, visited))
                        any = true;
                // Once no chain grows, none has the hit count the next bounce needs, so stopping
                // early changes nothing.
                if (!any) break;
            }
        }

        /// <summary>Adds the densest unvisited cell within one hop of the chain's last hit, or returns
        /// false when there isn't one.</summary>
        static bool Extend(Chain c, uint[] counts, Vector2Int dims, float cell, Vector2 origin,
            float hop, HashSet<int> visited)
        {
            var last = c.hits[c.hits.Count - 1];
            if (!FluidSim.DensestCell(counts, dims, cell, origin, last, hop, visited,
                    out Vector2 struck, out uint count)
                || count < MinCount)
                return false;
            visited.Add(CellIndex(struck, dims, cell, origin));
            c.hits.Add(struck);
            return true;
        }

        /// <summary>Stepped once per frame. Returns true when a new arc should fire.</summary>
        public static bool Tick(ref float cooldown, float dt, float rate, bool hasTarget)
        {
            // Cooldown runs down even without a target, so a charged coil fires on the frame a
            // target appears.
            cooldown = Mathf.Max(0f, cooldown - dt);
            if (!hasTarget || cooldown > 0f) return false;
            // A rate of 2 gives a 0.5 s cooldown. A rate of zero or below gives an infinite one,
            // so the coil never fires again.
            cooldown = rate > 0f ? 1f / rate : float.PositiveInfinity;
            return true;
        }

    }
}
