/*
 * Builds a grid of quarter-unit cells over the base, shuts cells near houses and taken rects, and
 * labels the connected pieces so queries can tell whether a target is reachable. Most villager
 * queries (nearest dry, random dry, flee, door, spot) pick an open cell and compare the baked
 * inland depth against the front plus DryMargin. Route runs A* through Path and Search, then pulls
 * the cell chain straight with Clear. Pave writes road cells that make later searches cheaper
 * along them. Scratch lists, stamp-marked arrays and spot claims are shared across calls, and
 * VillageSpots.Build turns placed props into the spots handed to the Spots property.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    // The village's walk grid: quarter-unit cells over the base, shut under the
    // houses and whatever else is taken. Routes are A* over it (eight ways, no
    // corner cut, roads cheaper), then pulled straight where the way is clear.
    // Water does not shut a cell: a villager may wade, he only looks for dry.
    public sealed class VillageMap : IVillageMap
    {
        /// <summary>
        /// VillageRoads sizes its mask with the same Cols and Rows, so a cell index here indexes
        /// the road mask directly.
        /// </summary>
        public const float Cell = 0.25f;
        public const float Pad = 0.1f;            // a villager's half-width against what blocks
        /// <summary>
        /// Entering a road cell multiplies the step cost by this, so a straight step onto road
        /// costs 0.6 and a diagonal one 0.8485. Guess scales by the same factor.
        /// </summary>
        public const float RoadCost = 0.6f;
        public const float DryMargin = 0.75f;     // dry is this far above the front
        /// <summary>
        /// Compared squared in TrySpot, so a spot counts only within 6 units in a straight line of
        /// the villager.
        /// </summary>
        public const float SpotReach = 6f;
        public const float FleeMin = 2f, FleeMax = 5f;
        /// <summary>
        /// NearestDry stops collecting once it holds this many dry cells.
        /// </summary>
        public const int NearPicks = 6;
        /// <summary>
        /// Samples drawn by RandomDry and FleeFrom before each falls back.
        /// </summary>
        public const int Tries = 12;

        private readonly VillageGround ground;
        private readonly List<PlacedBuilding> buildings;
        private readonly VillageRoads roads;
        private readonly Vector2 origin;
        private readonly int w, h;
        private readonly bool[] open;
        /// <summary>
        /// Shut cells keep -1. mainPart also stays -1 when no cell is open, and RandomStand then
        /// finds nothing.
        /// </summary>
        private readonly int[] part;              // the connected piece of an open cell
        private readonly int mainPart = -1;
        private readonly float[] cost;
        /// <summary>
        /// A cell counts as seen or done only when its entry equals the current stamp, so bumping
        /// stamp clears every mark without rewriting the arrays.
        /// </summary>
        private readonly int[] parent, seen, done;
        private int stamp;
        private readonly PriorityQueue<int, float> queue = new PriorityQueue<int, float>();
        /// <summary>
        /// Reused by the constructor, NearestDry, Route, RandomStand, TryDoor and TrySpot, so their
        /// contents change with the next query.
        /// </summary>
        private readonly List<int> cells = new List<int>();
        private readonly List<int> picks = new List<int>();
        /// <summary>
        /// Maps a villager id to the index of the spot he holds. holder maps each spot index back
        /// to its id or -1, and TrySpot and LeaveSpot keep the two in step.
        /// </summary>
        private readonly Dictionary<int, int> spotOf = new Dictionary<int, int>();
        private List<VillageSpots.Spot> spots = new List<VillageSpots.Spot>();
        private int[] holder = new int[0];

        /// <summary>
        /// At least one column and row, so a zero-size base still gives a one-cell grid.
        /// </summary>
        public static int Cols(VillageGround g) => Mathf.Max(1, Mathf.CeilToInt(g.Bounds.width / Cell));
        public static int Rows(VillageGround g) => Mathf.Max(1, Mathf.CeilToInt(g.Bounds.height / Cell));

        public VillageMap(VillageGround ground, List<PlacedBuilding> buildings, List<Rect> taken, VillageRoads roads)
        {
            this.ground = ground;
            this.buildings = buildings;
            this.roads = roads;
            origin = ground.Bounds.min;
            w = Cols(ground); h = Rows(ground);
            int n = w * h;
            open = new bool[n]; part = new int[n]; cost = new float[n];
            parent = new int[n]; seen = new int[n]; done = new int[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 c = CentreOf(i);
                // A cell is open when its centre is on the base and lies more than Pad from every
                // house footprint and taken rect.
                open[i] = ground.OnBase(c);
                foreach (PlacedBuilding b in buildings) if (Near(b.Footprint, c)) open[i] = false;
                foreach (Rect r in taken) if (Near(r, c)) open[i] = false;
                part[i] = -1;
            }
            // Flood fill the pieces; the largest is where the village lives.
            for (int i = 0, id = 0, most = 0; i < n; i++)
            {
                if (!open[i] || part[i] >= 0) continue;
                cells.Clear();
                cells.Add(i);
                part[i] = id;
                // Four-way fill: a diagonal gap between two shut cells does not join two pieces.
                for (int k = 0; k < cells.Count; k++)
                    for (int d = 0; d < 4; d++)
                    {
                        int m = Step(cells[k], Dx[d], Dy[d]);
                        if (m >= 0 && open[m] && part[m] < 0) { part[m] = id; cells.Add(m); }
                    }
                // The strict comparison keeps the earlier piece when two are the same size.
                if (cells.Count > most) { most = cells.Count; mainPart = id; }
                id++;
            }
        }

        public List<VillageSpots.Spot> Spots
        {
            get => spots;
            set
            {
                // Replacing the list drops every claim, since the old indices would name different
                // spots.
                spots = value ?? new List<VillageSpots.Spot>();
                holder = new int[spots.Count];
                for (int i = 0; i < holder.Length; i++) holder[i] = -1;
                spotOf.Clear();
            }
        }

        public float Depth(Vector2 p) => ground.Depth(p);

        public bool Walkable(Vector2 p)
        {
            int c = CellOf(p);
            return c >= 0 && open[c];
        }

        public bool OnRoad(Vector2 p)
        {
            int c = CellOf(p);
            return c >= 0 && roads != null && roads.On(c);
        }

        // Somewhere open in the village's own piece of ground.
        public Vector2 RandomStand(System.Random rng)
        {
            picks.Clear();
            // Only cells of the largest piece qualify. The jitter below moves each axis by at most
            // Cell/4 = 0.0625, which keeps the point inside its cell.
            for (int i = 0; i < open.Length; i++) if (open[i] && part[i] == mainPart) picks.Add(i);
            if (picks.Count == 0) return ground.Bounds.center;
            return CentreOf(picks[rng.Next(picks.Count)])
                + new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * (Cell * 0.5f);
        }

        // Breadth first over open ground: the first dry cells met are the
        // nearest; one of those, so a crowd does not run to one point.
        public Vector2 NearestDry(System.Random rng, Vector2 from, float front)
        {
            int start = Nearest(from);
            // No open cell within 12 cells of from, so from is returned as is.
            if (start < 0) return from;
            stamp++;
            cells.Clear(); picks.Clear();
            cells.Add(start);
            seen[start] = stamp;
            // The pick count is checked before each cell, so at most NearPicks dry cells are
            // taken. The four-way walk takes them in step order and visits only cells joined to
            // start.
            for (int k = 0; k < cells.Count && picks.Count < NearPicks; k++)
            {
                int c = cells[k];
                if (ground.Depth(CentreOf(c)) > front + DryMargin) picks.Add(c);
                for (int d = 0; d < 4; d++)
                {
                    int m = Step(c, Dx[d], Dy[d]);
                    if (m >= 0 && open[m] && seen[m] != stamp) { seen[m] = stamp; cells.Add(m); }
                }
            }
            // When start's piece has no dry cell at all, the villager stays where he is.
            return picks.Count > 0 ? CentreOf(picks[rng.Next(picks.Count)]) : from;
        }

        public Vector2 RandomDry(System.Random rng, Vector2 around, float radius, float front)
        {
            int home = Nearest(around);
            if (home < 0) return around;
            for (int t = 0; t < Tries; t++)
            {
                // The square root spreads samples evenly over the disc's area instead of bunching
                // them at its centre.
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, r = Mathf.Sqrt((float)rng.NextDouble()) * radius;
                Vector2 p = around + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                if (DryAndReached(p, home, front)) return p;
            }
            // The fallback is around itself, which may be wet or shut.
            return around;
        }

        // Away from the threat, give or take a third of a turn; failing that,
        // the nearest dry.
        public Vector2 FleeFrom(System.Random rng, Vector2 from, Vector2 away, float front)
        {
            int home = Nearest(from);
            if (home < 0) return from;
            Vector2 dir = from - away;
            // dir points from the threat to the villager. When the two lie within 0.001 of each
            // other, a random heading replaces it.
            float baseAngle = dir.sqrMagnitude > 1e-6f ? Mathf.Atan2(dir.y, dir.x) : (float)rng.NextDouble() * Mathf.PI * 2f;
            for (int t = 0; t < Tries; t++)
            {
                // The offset keeps each heading within 67.5 degrees either side of straight away,
                // at a distance between FleeMin and FleeMax.
                float a = baseAngle + ((float)rng.NextDouble() - 0.5f) * Mathf.PI * 0.75f;
                float r = FleeMin + (float)rng.NextDouble() * (FleeMax - FleeMin);
                Vector2 p = from + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                if (DryAndReached(p, home, front)) return p;
            }
            return NearestDry(rng, from, front);
        }

        // A house still standing dry, its door step reachable.
        public bool TryDoor(System.Random rng, float front, out Vector2 door, out int building)
        {
            picks.Clear();
            for (int i = 0; i < buildings.Count; i++)
            {
                PlacedBuilding b = buildings[i];
                // Stage is compared in enum order. The door must be walkable and dry, but it is
                // not checked against any villager's piece.
                if (b.Stage < FloodStage.Flooded && Walkable(b.Door) && ground.Depth(b.Door) > front + DryMargin) picks.Add(i);
            }
            if (picks.Count == 0)
            {
                door = default;
                building = -1;
                return false;
            }
            // An index into the list given at construction. The map holds that same list, so Stage
            // changes made elsewhere show here.
            building = picks[rng.Next(picks.Count)];
            door = buildings[building].Door;
            return true;
        }

        // A free dry spot within reach; it is his until he leaves it.
        public bool TrySpot(System.Random rng, int id, Vector2 from, float front, out VillageSpots.Spot spot)
        {
            spot = default;
            int home = Nearest(from);
            if (home < 0) return false;
            picks.Clear();
            for (int i = 0; i < spots.Count; i++)
            {
                Vector2 at = spots[i].At;
                // Free or already his, within SpotReach, dry, and in his own piece.
                if ((holder[i] < 0 || holder[i] == id) && (at - from).sqrMagnitude <= SpotReach * SpotReach
                    && DryAndReached(at, home, front)) picks.Add(i);
            }
            if (picks.Count == 0) return false;
            // Freeing the old claim first keeps one spot per id. If the pick is his current spot,
            // it is freed and taken straight back.
            LeaveSpot(id);
            int k = picks[rng.Next(picks.Count)];
            holder[k] = id;
            spotOf[id] = k;
            spot = spots[k];
            return true;
        }

        public void LeaveSpot(int id)
        {
            if (!spotOf.TryGetValue(id, out int k)) return;
            holder[k] = -1;
            spotOf.Remove(id);
        }

        public bool Route(Vector2 from, Vector2 to, List<Vector2> route)
        {
            route.Clear();
            // Path fills the shared cells list, which is empty only when no open cell lies near
            // from or near to.
            bool reached = Path(from, to, cells);
            if (cells.Count == 0) return false;
            int last = cells.Count - 1;
            // When the goal was not reached or to is shut, the route ends at the centre of the
            // nearest reachable cell.
            Vector2 end = reached && Walkable(to) ? to : CentreOf(cells[last]);
            Vector2 at = from;
            // A shut start first steps to the centre of the nearest open cell.
            if (!Walkable(from))
            {
                at = CentreOf(cells[0]);
                route.Add(at);
            }
            // From each corner on to the farthest cell still in sight.
            int i = 0;
            // Each pass moves at to the farthest path cell in clear sight. Once at is the last
            // cell's centre, end lies in that same cell and is clear, so the loop ends.
            while (!Clear(at, end))
            {
                i = Mathf.Min(i + 1, last);
                while (i < last && Clear(at, CentreOf(cells[i + 1]))) i++;
                at = CentreOf(cells[i]);
                route.Add(at);
            }
            route.Add(end);
            // True even for a partial route. It returns false only when Path produced no cells.
            return true;
        }

        // The cells from the open cell nearest `from` to the one nearest `to`
        // (or, if that can't be reached, to the nearest reachable one); true
        // when it got there.
        public bool Path(Vector2 from, Vector2 to, List<int> path)
        {
            path.Clear();
            int start = Nearest(from), goal = Nearest(to);
            if (start < 0 || goal < 0) return false;
            // Search returns goal, or else the expanded cell closest to it by Guess. The parent
            // chain runs back to start, whose parent is -1.
            int end = Search(start, goal);
            for (int c = end; c >= 0; c = parent[c]) path.Add(c);
            path.Reverse();
            return end == goal;
        }

        // Lays road along a path, a cell either side.
        public void Pave(List<int> path)
        {
            // Each path cell and its open four neighbours are painted, so a straight road is three
            // cells (0.75 units) wide. Search reads the roads, so later paths are drawn along
            // earlier ones.
            if (roads == null) return;
            foreach (int c in path)
            {
                roads.Paint(c);
                for (int d = 0; d < 4; d++)
                {
                    int m = Step(c, Dx[d], Dy[d]);
                    if (m >= 0 && open[m]) roads.Paint(m);
                }
            }
        }

        /// <summary>
        /// The first four entries are the orthogonal steps used by the four-way walks. Search
        /// treats indices from 4 on as diagonals.
        /// </summary>
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dy = { 0, 0, 1, -1, 1, -1, 1, -1 };

        private int Search(int start, int goal)
        {
            stamp++;
            queue.Clear();
            cost[start] = 0f;
            parent[start] = -1;
            seen[start] = stamp;
            queue.Enqueue(start, Guess(start, goal));
            int best = start;
            float bestGuess = float.MaxValue;
            // A cell may be queued more than once; the done mark skips its stale entries.
            while (queue.TryDequeue(out int c, out _))
            {
                if (done[c] == stamp) continue;
                done[c] = stamp;
                if (c == goal) return c;
                float guess = Guess(c, goal);
                // Tracking the closest expanded cell still gives a partial path when the goal lies
                // in another piece.
                if (guess < bestGuess) { bestGuess = guess; best = c; }
                int cx = c % w, cy = c / w;
                for (int d = 0; d < 8; d++)
                {
                    int m = Step(c, Dx[d], Dy[d]);
                    if (m < 0 || !open[m] || done[m] == stamp) continue;
                    bool diagonal = d >= 4;
                    // A diagonal needs both cells it passes between to be open. Both lie on the
                    // grid because m does.
                    if (diagonal && (!open[cy * w + cx + Dx[d]] || !open[(cy + Dy[d]) * w + cx])) continue;
                    float g = cost[c] + (diagonal ? 1.4142f : 1f) * (roads != null && roads.On(m) ? RoadCost : 1f);
                    // Keeps an earlier, cheaper cost for a cell already queued this search.
                    if (seen[m] == stamp && g >= cost[m]) continue;
                    seen[m] = stamp;
                    cost[m] = g;
                    parent[m] = c;
                    queue.Enqueue(m, g + Guess(m, goal));
                }
            }
            return best;
        }

        // Octile distance, at road cost so it never overestimates.
        private float Guess(int a, int b)
        {
            int dx = Mathf.Abs(a % w - b % w), dy = Mathf.Abs(a / w - b / w);
            // For example, dx = 3 and dy = 1 give (3 + 0.4142) × 0.6 = 2.0485.
            return (Mathf.Max(dx, dy) + 0.4142f * Mathf.Min(dx, dy)) * RoadCost;
        }

        private bool Clear(Vector2 a, Vector2 b)
        {
            // Samples every Cell/4 = 0.0625 units, so a 1-unit segment is tested at 16 points,
            // with b included and a excluded.
            int steps = Mathf.CeilToInt((b - a).magnitude / (Cell * 0.25f));
            for (int s = 1; s <= steps; s++)
                if (!Walkable(Vector2.Lerp(a, b, s / (float)steps))) return false;
            return true;
        }

        private bool DryAndReached(Vector2 p, int home, float front)
        {
            int c = CellOf(p);
            // Diagonal steps need both of their orthogonal cells open, so anything Search can
            // reach is four-connected. A matching part therefore means a route exists.
            return c >= 0 && open[c] && part[c] == part[home] && ground.Depth(p) > front + DryMargin;
        }

        // The open cell at p, else the nearest open one within a few cells.
        private int Nearest(Vector2 p)
        {
            // Clamping lets a point off the grid still search from the nearest edge cell.
            int x = Mathf.Clamp(Mathf.FloorToInt((p.x - origin.x) / Cell), 0, w - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt((p.y - origin.y) / Cell), 0, h - 1);
            int best = -1;
            float bestD = float.MaxValue;
            // Rings of growing Chebyshev radius, up to 12 cells (3 units). The first ring holding
            // an open cell ends the search, and the closest centre in that ring wins; -1 if none
            // is found.
            for (int r = 0; r <= 12 && best < 0; r++)
                for (int j = y - r; j <= y + r; j++)
                    for (int i = x - r; i <= x + r; i++)
                    {
                        if (i < 0 || j < 0 || i >= w || j >= h || Mathf.Max(Mathf.Abs(i - x), Mathf.Abs(j - y)) != r) continue;
                        int c = j * w + i;
                        float d = (CentreOf(c) - p).sqrMagnitude;
                        if (open[c] && d < bestD) { bestD = d; best = c; }
                    }
            return best;
        }

        private int CellOf(Vector2 p)
        {
            int x = Mathf.FloorToInt((p.x - origin.x) / Cell), y = Mathf.FloorToInt((p.y - origin.y) / Cell);
            // Unlike Nearest, a point off the grid gives -1.
            return x >= 0 && y >= 0 && x < w && y < h ? y * w + x : -1;
        }

        /// <summary>
        /// With w = 10, c = 12 is column 2 and row 1, so its centre is origin + (0.625, 0.375).
        /// </summary>
        private Vector2 CentreOf(int c) => origin + new Vector2(c % w + 0.5f, c / w + 0.5f) * Cell;

        private int Step(int c, int dx, int dy)
        {
            int x = c % w + dx, y = c / w + dy;
            // The bounds test stops a step from wrapping off one row end onto the next row.
            return x >= 0 && y >= 0 && x < w && y < h ? y * w + x : -1;
        }

        /// <summary>
        /// The rect is grown by Pad on every side, and a centre on that grown edge stays open.
        /// </summary>
        private static bool Near(Rect r, Vector2 p) =>
            p.x > r.xMin - Pad && p.x < r.xMax + Pad && p.y > r.yMin - Pad && p.y < r.yMax + Pad;
    }

    // Places worth standing at a while: before the well, under a tree, by the
    // woodpile. Each looks at its thing (Face in VillageArt.Facings order) and
    // keeps off the door steps.
    public static class VillageSpots
    {
        public struct Spot
        {
            public Vector2 At;
            public int Face;
            public float DwellMin, DwellMax;
        }

        /// <summary>
        /// Stand is measured from the prop's body rect, not from its whole art.
        /// </summary>
        public const float Stand = 0.35f;         // how far from a thing one stands
        public const float DoorClear = 0.6f;

        public static List<Spot> Build(VillageMap map, List<PlacedBuilding> buildings, List<PlacedProp> props)
        {
            var spots = new List<Spot>();
            foreach (PlacedProp p in props)
            {
                if (p.Role == VillageArt.Role.Shrub) continue;
                // Dwell is 4 at square things, 3 at trees and 2 elsewhere. Add sets DwellMax to
                // twice that, so a tree gives 3 to 6.
                float dwell = p.Role == VillageArt.Role.Square ? 4f : p.Role == VillageArt.Role.Tree ? 3f : 2f;
                // A prop gives at most one spot: the first of its three positions that Add
                // accepts.
                Rect b = p.Body;
                // Before it looking up; else beside it, looking across.
                if (!Add(spots, map, buildings, new Vector2(b.center.x, b.yMin - Stand), 1, dwell)
                    && !Add(spots, map, buildings, new Vector2(b.xMin - Stand, b.center.y), 2, dwell))
                    Add(spots, map, buildings, new Vector2(b.xMax + Stand, b.center.y), 3, dwell);
            }
            return spots;
        }

        private static bool Add(List<Spot> spots, VillageMap map, List<PlacedBuilding> buildings, Vector2 at, int face, float dwell)
        {
            if (!map.Walkable(at)) return false;
            foreach (PlacedBuilding b in buildings)
                if ((b.Door - at).sqrMagnitude < DoorClear * DoorClear) return false;
            spots.Add(new Spot { At = at, Face = face, DwellMin = dwell, DwellMax = dwell * 2f });
            return true;
        }
    }
}
