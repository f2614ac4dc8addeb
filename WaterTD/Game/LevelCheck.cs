using System.Collections.Generic;
using UnityEngine;
using WaterTD.Fluid;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// <summary>
    /// Result of checking a level: 'failures' is empty when the level is acceptable.
    /// </summary>
    public class LevelCheckResult
    {
        /// <summary>Shortest walkable water-to-base-surface distance in world units, 0 if no spawn reached the base.</summary>
        public float shortestPathLength;

        /// <summary>
        /// Solid base-material area in units² (texel count × texel size²).
        /// </summary>
        public float baseArea;

        /// <summary>Summed area of the pockets rejected as dead-end water.</summary>
        public float deadEndArea;
        public readonly List<string> failures = new List<string>();
        public bool Ok => failures.Count == 0;
    }

    /// <summary>
    /// Static checks a level must pass, so broken levels never reach players.
    /// Thresholds live on <see cref="LevelCheckSettings"/>.
    /// </summary>
    public static class LevelCheck
    {
        /// <summary>
        /// Side of the reachability and egress grid cells, in world units.
        /// </summary>
        public const float Cell = 0.5f;

        /// <summary>Quarter-unit sample spacing: the offset of a grid cell's centre and the
        /// spacing of the spawn-rect and pour-strip samples.</summary>
        const float SpawnSample = 0.25f;

        /// <summary>Each zone's spawn rect, world space.</summary>
        public static Rect[] SpawnRects(LevelAsset level)
        {
            // A missing level or zone list gives an empty array rather than null.
            if (level == null || level.spawnZones == null) return new Rect[0];
            var rects = new Rect[level.spawnZones.Length];
            for (int z = 0; z < rects.Length; z++)
            {
                LevelAsset.SpawnZone zone = level.spawnZones[z];
                rects[z] = new Rect(zone.center - zone.Size * 0.5f, zone.Size);
            }
            return rects;
        }

        /// <summary>
        /// The pour STRIPS — one per zone, across the face it pours through (SpawnFace). The map's
        /// half-extent comes from the level's terrain, or the classic 24 x 12 when it has none.
        /// </summary>
        public static Vector2[][] Strips(LevelAsset level)
        {
            if (level == null || level.spawnZones == null) return new Vector2[0][];
            // Half-extents: the fallback 24 × 12 is half of a 48 × 24 map.
            Vector2 half = level.terrain != null
                ? new Vector2(level.terrain.width, level.terrain.height) * level.terrain.texelSize * 0.5f
                : new Vector2(24f, 12f);
            Vector2 baseCentre = level.terrain != null ? BasePlacer.BaseCentroid(level.terrain) : Vector2.zero;
            var strips = new Vector2[level.spawnZones.Length][];
            for (int z = 0; z < strips.Length; z++)
            {
                LevelAsset.SpawnZone zone = level.spawnZones[z];
                strips[z] = InletMath.StripSlots(zone.center, zone.Size,
                    LevelAsset.SpawnFace(zone, half, baseCentre), SpawnSample);
            }
            return strips;
        }

        static bool AnyOpen(TerrainField f, Vector2[] points)
        {
            foreach (Vector2 p in points)
            {
                // Points off the field count as closed; a texel with Distance exactly 0 counts as
                // open.
                int ix = Mathf.FloorToInt((p.x - f.OriginWS.x) / f.TexelSize);
                int iy = Mathf.FloorToInt((p.y - f.OriginWS.y) / f.TexelSize);
                if (ix >= 0 && iy >= 0 && ix < f.Width && iy < f.Height && f.Distance[iy * f.Width + ix] >= 0f) return true;
            }
            return false;
        }

        /// <summary>The level's seeded sea props, each tested against the rifts' clearance with
        /// its own pad. An error list — empty is clean.</summary>
        public static List<string> Sea(LevelAsset a)
        {
            var failures = new List<string>();
            if (a == null || a.terrain == null) return failures;
            TerrainLevelAsset asset = a.terrain;
            Vector2 map = new Vector2(asset.width, asset.height) * asset.texelSize;
            var rifts = RiftClearance.RiftsOf(a, map);
            // Props are placed from the seed derived from the level name, so every run of the
            // check sees the same props.
            foreach (SeaProp p in SeaProps.Place(a, asset.originWS, asset.originWS + map, a.Theme.look, LevelAsset.SeedFor(a.name)))
                if (!RiftClearance.Clear(p.at, rifts, map, SeaProps.PadOf(p.key)))
                    failures.Add(string.Format("sea prop {0} at {1}: inside a rift's clearance ({2:0.0} u)",
                        p.key, p.at, RiftClearance.Radius(map)));
            return failures;
        }

        /// <summary>Every wave must pour through all of the level's rifts: one that uses fewer
        /// is reported. Empty = clean.</summary>
        public static List<string> SharedPour(LevelAsset a)
        {
            var failures = new List<string>();
            if (a == null || a.waves == null) return failures;
            int zones = a.spawnZones != null ? a.spawnZones.Length : 0;
            for (int i = 0; i < a.waves.Length; i++)
            {
                int[] lanes = LevelFlow.Lanes(a.waves[i], zones);
                // A wave whose lanes cover fewer zones than the level has is reported, with
                // 1-based wave numbers in the message.
                if (lanes.Length < zones)
                    failures.Add(string.Format("opening {0} pours through {1} of {2} rifts: every " +
                        "opening shares one pool across all of them", i + 1, lanes.Length, zones));
            }
            return failures;
        }

        /// <summary>Every authored pin sits on a real rift, opens before the pour ends, and no
        /// whirlpool's HP is over the eye's maximum. Empty = clean.</summary>
        public static List<string> Whirlpools(LevelAsset a, float pourSeconds, float dropHp)
        {
            var failures = new List<string>();
            if (a == null || a.pins == null) return failures;
            int zones = a.spawnZones != null ? a.spawnZones.Length : 0;
            for (int i = 0; i < a.pins.Length; i++)
            {
                LevelAsset.PinDef p = a.pins[i];
                // A pin on a missing rift is reported once and skips the timing and HP checks,
                // which both need a real zone.
                if (p.zone < 0 || p.zone >= zones)
                {
                    failures.Add(string.Format("whirlpool {0}: rift {1} of {2}: no such rift", i + 1, p.zone, zones));
                    continue;
                }
                // A pour length of 0 or less turns the timing check off.
                if (pourSeconds > 0f && p.atSecond > pourSeconds)
                    failures.Add(string.Format("whirlpool {0}: out at {1:0.#} s, past its rift's {2:0} s pour",
                        i + 1, p.atSecond, pourSeconds));
                // Without an authored HP, the seed is the largest one over every wave that pours
                // from the pin's zone.
                float seed = p.hp;
                // Only an HP of 0 or less triggers the seed search; an authored positive HP is
                // checked as it stands.
                if (seed <= 0f && a.waves != null)
                    for (int o = 0; o < a.waves.Length; o++)
                        if (a.waves[o].entryZones != null && System.Array.IndexOf(a.waves[o].entryZones, p.zone) >= 0)
                            seed = Mathf.Max(seed, Whirlpool.SeedHp(Whirlpool.OpeningDropHp(a, o, dropHp)));
                if (seed > FluidSim.MaxWhirlpoolHp)
                    failures.Add(string.Format("whirlpool {0}: {1:N0} HP, over the eye's {2:N0}", i + 1, seed, FluidSim.MaxWhirlpoolHp));
            }
            return failures;
        }

        /// <summary>
        /// Checks one level against its terrain field: enough base area, no dead-end water, a
        /// passable path from every spawn zone to the base, and a minimum path length. 'strips' =
        /// the per-zone pour strips (Strips): when given, a zone whose every strip slot is solid
        /// ground cannot pour at all.
        /// </summary>
        public static LevelCheckResult Run(TerrainField f, IReadOnlyList<Rect> spawns, LevelCheckSettings s,
            IReadOnlyList<Vector2[]> strips = null)
        {
            var result = new LevelCheckResult();
            Vector2 field = new Vector2(f.Width, f.Height) * f.TexelSize;

            // 1. Base surface: every base-material (4) texel on the solid side of the field.
            int baseTexels = 0;
            Vector2 centroidAccum = Vector2.zero;
            for (int i = 0; i < f.Material.Length; i++)
            {
                // Base texels are material 4 strictly on the solid side (Distance < 0); base paint
                // on a water texel is not counted.
                if (f.Material[i] != 4 || f.Distance[i] >= 0f) continue;
                baseTexels++;
                int y = i / f.Width, x = i - y * f.Width;
                // Example: texel (2,3), texel size 0.5 and origin (0,0) add the centre (1.25,
                // 1.75).
                centroidAccum += f.OriginWS + new Vector2(x + 0.5f, y + 0.5f) * f.TexelSize; // texel centre
            }
            result.baseArea = baseTexels * f.TexelSize * f.TexelSize;
            // Stops here because later steps divide by baseTexels for the centroid and would have
            // no goal to reach.
            if (baseTexels == 0)
            {
                result.failures.Add("no base: nothing on the map is painted base material");
                return result;
            }
            Vector2 baseCentroid = centroidAccum / baseTexels;

            if (result.baseArea < s.minBaseArea)
                result.failures.Add($"base too small: {result.baseArea:0.0} units² < {s.minBaseArea:0.0}");

            // 2. Walk-water mask + connected pockets.
            int gw = Mathf.CeilToInt(field.x / Cell), gh = Mathf.CeilToInt(field.y / Cell);
            bool[,] water = BuildWaterGrid(f, gw, gh);
            // The goal mask must exist before the egress check, which counts a pocket as draining
            // when any of its cells is a goal cell.
            bool[,] goal = BuildCoastGoalMask(f, gw, gh, water);
            result.deadEndArea = CheckEgress(f, water, goal, gw, gh, s, result.failures);

            // 3. Reachability from each spawn zone, and whether its pour strip is open.
            bool[,] passable = BuildPassableGrid(water, gw, gh, s.damPassableThickness);
            float shortest = float.MaxValue;
            for (int z = 0; z < spawns.Count; z++)
            {
                Rect rect = spawns[z];
                float solid = SolidFraction(f, rect);
                if (solid > s.maxSpawnSolidFraction)
                    result.failures.Add($"spawn zone {z} at {rect.center} has {solid * 100f:0.0}% of its " +
                        $"rectangle in solid ground");
                // Skipped when no strips were given, or when there are fewer strip sets than spawn
                // rects.
                if (strips != null && z < strips.Count && strips[z] != null && !AnyOpen(f, strips[z]))
                    result.failures.Add(
                        $"spawn zone {z} at {rect.center}: its pour strip is all solid ground, so the rift cannot pour");
                float d = Bfs(passable, goal, gw, gh, f.OriginWS, rect);
                if (d < 0f) result.failures.Add($"spawn zone {z} at {rect.center} cannot reach the base");
                else shortest = Mathf.Min(shortest, d);
            }
            // 0 when no spawn zone reached the base.
            result.shortestPathLength = shortest == float.MaxValue ? 0f : shortest;

            // 4. Minimum walkable distance from water to the base.
            float minPath = s.MinPathLength(f, baseCentroid);
            // Only checked when some zone reached the base; an unreachable level has already been
            // reported above.
            if (shortest != float.MaxValue && result.shortestPathLength < minPath)
                result.failures.Add($"path too short: {result.shortestPathLength:0.0} < {minPath:0.0}");

            return result;
        }

        /// <summary>World-space position of the sample point at the CENTRE of 0.5-unit grid cell
        /// (x, y).</summary>
        static Vector2 CellCentre(Vector2 origin, int x, int y)
            => origin + new Vector2(x * Cell + SpawnSample, y * Cell + SpawnSample);

        /// <summary>
        /// Cells whose centre sample distance is positive.
        /// </summary>
        static bool[,] BuildWaterGrid(TerrainField f, int w, int h)
        {
            var water = new bool[w, h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    water[x, y] = f.SampleDistance(CellCentre(f.OriginWS, x, y)) > 0f;
            return water;
        }

        /// <summary>
        /// Flood-fills each water pocket and reports pockets with no cell next to the base
        /// (a goal cell) whose area reaches the threshold. Returns the total deadEndArea.
        /// </summary>
        static float CheckEgress(TerrainField f, bool[,] water, bool[,] goal, int w, int h,
            LevelCheckSettings s, List<string> failures)
        {
            var visited = new bool[w, h];
            var queue = new Queue<Vector2Int>();
            var comp = new List<Vector2Int>();
            var dirs = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
            float total = 0f;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Each water cell is flooded once; visited carries over, so every pocket is
                // handled exactly once.
                if (!water[x, y] || visited[x, y]) continue;
                comp.Clear();
                queue.Clear();
                visited[x, y] = true;
                queue.Enqueue(new Vector2Int(x, y));
                bool hasBaseNeighbor = false;
                Vector2 sum = Vector2.zero;
                while (queue.Count > 0)
                {
                    var c = queue.Dequeue();
                    comp.Add(c);
                    // The sum is in cell coordinates and only places the message; the rounded
                    // centroid of a curved pocket can land on a dry cell.
                    sum += new Vector2(c.x, c.y);
                    if (goal[c.x, c.y]) hasBaseNeighbor = true;
                    foreach (var d in dirs)
                    {
                        var n = c + d;
                        if (n.x < 0 || n.y < 0 || n.x >= w || n.y >= h) continue;
                        if (!water[n.x, n.y] || visited[n.x, n.y]) continue;
                        visited[n.x, n.y] = true;
                        queue.Enqueue(n);
                    }
                }
                if (hasBaseNeighbor) continue;
                // Example: a 40-cell pocket is 40 × 0.25 = 10 units².
                float area = comp.Count * (Cell * Cell);
                if (area < s.minWaterPocketArea) continue;      // under the threshold: cosmetic, not fatal
                total += area;
                Vector2 centroid = sum / comp.Count;
                Vector2 centroidWS = CellCentre(f.OriginWS, Mathf.RoundToInt(centroid.x), Mathf.RoundToInt(centroid.y));
                failures.Add($"dead-end water: {area:0.0} units² around {centroidWS} cannot flow to the base");
            }
            return total;
        }

        /// <summary>
        /// Fraction of the rect's SpawnSample grid points whose sample distance is solid (<= 0).
        /// </summary>
        public static float SolidFraction(TerrainField f, Rect rect)
        {
            // Example: a 3-unit-wide rect takes 12 columns. The clamp still samples a zero-width
            // rect once and caps huge rects at 512 per axis.
            int n = Mathf.Clamp(Mathf.CeilToInt(rect.width / SpawnSample), 1, 512);
            int m = Mathf.Clamp(Mathf.CeilToInt(rect.height / SpawnSample), 1, 512);
            int solid = 0;
            for (int j = 0; j < m; j++)
                for (int i = 0; i < n; i++)
                {
                    var p = new Vector2(
                        rect.xMin + rect.width * (i + 0.5f) / n,
                        rect.yMin + rect.height * (j + 0.5f) / m);
                    if (f.SampleDistance(p) <= 0f) solid++;
                }
            // n and m are at least 1, so the division is always defined.
            return solid / (float)(n * m);
        }

        /// <summary>
        /// Thin solid counts as passable: a solid cell whose run along either grid axis, between
        /// water on both sides, is at most <paramref name="damThickness"/> thick counts as walkable
        /// for the reachability BFS. Water cells are always walkable.
        /// </summary>
        static bool[,] BuildPassableGrid(bool[,] water, int w, int h, float damThickness)
        {
            // Example: a thickness of 1.0 allows 2 cells, and 0.7 rounds up to 2 as well.
            int maxRun = Mathf.CeilToInt(damThickness / Cell);
            var passable = new bool[w, h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    passable[x, y] = water[x, y] || SolidRun(water, w, h, x, y, 1, 0, maxRun) || SolidRun(water, w, h, x, y, 0, 1, maxRun);
            return passable;
        }

        /// <summary>
        /// Walking this line both ways from (x, y) while it stays solid: true when water is
        /// reached on both sides within a total run of at most maxRun cells.
        /// </summary>
        static bool SolidRun(bool[,] water, int w, int h, int x, int y, int dx, int dy, int maxRun)
        {
            int total = 1; // the cell itself, solid
            for (int side = -1; side <= 1; side += 2)
                for (int step = 1; ; step++)
                {
                    int nx = x + dx * step * side, ny = y + dy * step * side;
                    // A run that reaches the grid edge before water never counts as a dam.
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) return false;
                    // Water ends this side; the loop goes on to walk the other side.
                    if (water[nx, ny]) break;
                    total++;
                    // Stops as soon as the run is too thick, without walking the rest.
                    if (total > maxRun) return false;
                }
            // total counts the cell itself plus the solid cells on both sides.
            return total <= maxRun;
        }

        /// <summary>The four ±0.5 neighbours BuildCoastGoalMask probes, allocated once.</summary>
        static readonly Vector2[] CoastDirs =
        {
            new Vector2(Cell, 0), new Vector2(-Cell, 0), new Vector2(0, Cell), new Vector2(0, -Cell),
        };

        /// <summary>
        /// Goal cells: water cells with a solid base-material (4) sample among their four ±0.5
        /// neighbours (CoastDirs).
        /// </summary>
        static bool[,] BuildCoastGoalMask(TerrainField f, int w, int h, bool[,] water)
        {
            var goal = new bool[w, h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (!water[x, y]) continue;
                    Vector2 center = CellCentre(f.OriginWS, x, y);
                    foreach (var d in CoastDirs)
                    {
                        Vector2 p = center + d;
                        // The probe must be strictly solid and base material; only the first hit
                        // is needed.
                        if (f.SampleDistance(p) < 0f && f.MaterialAtWorld(p) == 4) { goal[x, y] = true; break; }
                    }
                }
            return goal;
        }

        /// <summary>
        /// BFS over passable cells from the spawn rectangle toward the coast-adjacent goal.
        /// -1 means unreachable.
        /// </summary>
        static float Bfs(bool[,] passable, bool[,] goal, int w, int h, Vector2 origin, Rect rect)
        {
            Vector2Int Cellify(Vector2 p)
            {
                // Clamped, so a rect lying partly off the map still seeds from the edge cells.
                int x = Mathf.Clamp(Mathf.FloorToInt((p.x - origin.x) / Cell), 0, w - 1);
                int y = Mathf.Clamp(Mathf.FloorToInt((p.y - origin.y) / Cell), 0, h - 1);
                return new Vector2Int(x, y);
            }

            // -1 = unvisited; also serves as the visited marker.
            var dist = new float[w, h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dist[x, y] = -1f;

            var queue = new Queue<Vector2Int>();
            Vector2Int lo = Cellify(rect.min), hi = Cellify(rect.max);
            // Every passable cell under the rect starts at 0, so the result is the distance from
            // the nearest of them.
            for (int y = lo.y; y <= hi.y; y++)
                for (int x = lo.x; x <= hi.x; x++)
                    if (passable[x, y] && dist[x, y] < 0f)
                    {
                        dist[x, y] = 0f;
                        queue.Enqueue(new Vector2Int(x, y));
                    }
            // With no passable cell under the rect, the centre cell is seeded anyway, so the
            // search can still step out to passable neighbours.
            if (queue.Count == 0)
            {
                Vector2Int center = Cellify(rect.center);
                dist[center.x, center.y] = 0f;
                queue.Enqueue(center);
            }

            var dirs = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                // Breadth-first order means the first goal cell dequeued has the shortest
                // distance. Steps are 4-connected at 0.5 units each, so 10 steps is 5 units.
                if (goal[c.x, c.y]) return dist[c.x, c.y];
                foreach (var d in dirs)
                {
                    var n = c + d;
                    if (n.x < 0 || n.y < 0 || n.x >= w || n.y >= h) continue;
                    if (!passable[n.x, n.y] || dist[n.x, n.y] >= 0f) continue;
                    // A distance of 0 or more marks the cell as visited, so it is never queued
                    // twice.
                    dist[n.x, n.y] = dist[c.x, c.y] + Cell;
                    queue.Enqueue(n);
                }
            }
            return -1f;
        }
    }
}
