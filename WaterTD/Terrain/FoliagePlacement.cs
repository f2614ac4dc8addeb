using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// Where a greenery prop stands, shared by the render and the tests so the two cannot drift apart. The
    /// ground is divided into a fixed grid of cells, and each cell is asked once whether it holds a prop, which
    /// slot, and where, from hashes of the cell's coordinates.
    /// </summary>
    public static class FoliagePlacement
    {
        /// <summary>
        /// RectsOf stops once it has this many rects.
        /// </summary>
        public const int MaxProps = 24;
        public const int MaxUnder = 12;       // the understory grower's cap
        public const float UnderInner = 1.6f; // the grove factor the understory needs before it grows
        public const float UnderCell = 1f;
        // The understory grower's density, and the salt that de-phases it from the props.
        public const float UnderDensity = 0.13f;
        // The grove factor's range and the grove noise edges it ramps between.
        public const float GroveLow = 0.08f, GroveHigh = 3f;
        public const float GroveEdge0 = 0.48f, GroveEdge1 = 0.7f;
        public static readonly Vector2 UnderSalt = new Vector2(57.3f, 11.9f);
        // The share of cells in a dense grove that take a grove slot instead.
        public const float GroveKindShare = 0.75f;
        public const float BankCell = 0.75f;
        public const float BankGroupUnits = 4f;
        public const float BankGroupCut = 0.4f;
        public const float BankDensityNear = 1f;
        public const int BankFacePx = 8;

        public struct Prop
        {
            public int index;
            public Vector2Int anchor;
            public Vector2Int size;
        }

        // Value noise over the grid, with the lattice corner of the highest hash returned as the peak.
        public static float GroveNoise(Vector2 g, out Vector2 peak)
        {
            Vector2 i0 = new Vector2(Mathf.Floor(g.x), Mathf.Floor(g.y));
            Vector2 fr = g - i0;
            // These are smoothstep weights, 3t² - 2t³, so the noise eases into each lattice
            // corner.
            Vector2 u = new Vector2(fr.x * fr.x * (3f - 2f * fr.x), fr.y * fr.y * (3f - 2f * fr.y));
            Vector2 shift = new Vector2(41.3f, 7.9f);
            float n00 = Hash21(i0 + shift);
            float n10 = Hash21(i0 + new Vector2(1f, 0f) + shift);
            float n01 = Hash21(i0 + new Vector2(0f, 1f) + shift);
            float n11 = Hash21(i0 + new Vector2(1f, 1f) + shift);
            peak = i0;
            // The comparisons are strict, so on a tie the earlier corner, n00 first, stays the
            // peak.
            float best = n00;
            if (n10 > best) { best = n10; peak = i0 + new Vector2(1f, 0f); }
            if (n01 > best) { best = n01; peak = i0 + new Vector2(0f, 1f); }
            if (n11 > best) { peak = i0 + new Vector2(1f, 1f); }
            float nx0 = n00 + (n10 - n00) * u.x, nx1 = n01 + (n11 - n01) * u.x;
            return nx0 + (nx1 - nx0) * u.y;
        }
        /// <summary>
        /// Below 0.48 the factor is 0.08, and above 0.7 it is 3. n = 0.59 gives 0.08 + 2.92 * 0.5 =
        /// 1.54, still under UnderInner.
        /// </summary>
        public static float GroveFactor(float n) => GroveLow + (GroveHigh - GroveLow) * Smooth(GroveEdge0, GroveEdge1, n);
        static float Smooth(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// The result depends only on the coordinates, so the same cell hashes alike in the render
        /// and in the tests.
        /// </summary>
        public static float Hash21(Vector2 p)
        {
            float x = frac(p.x * 0.1031f), y = frac(p.y * 0.1031f), z = frac(p.x * 0.1031f);
            float d = x * (y + 33.33f) + y * (z + 33.33f) + z * (x + 33.33f);
            x += d;
            y += d;
            z += d;
            return frac((x + y) * z);
        }

        static float frac(float v)
        {
            return v - Mathf.Floor(v);
        }
        public static int CellPx(float cellUnits, float ppu)
        {
            // The result is never below 1, so CellOf cannot divide by zero. Example: 0.75 units at
            // 32 px per unit is 24 px.
            return Mathf.Max(1, Mathf.RoundToInt(cellUnits * ppu));
        }

        public static Vector2Int CellOf(Vector2Int pixel, int cellPx)
        {
            // This uses a float floor, not integer division, so pixel -1 with 24 px cells lands in
            // cell -1, not 0.
            return new Vector2Int(Mathf.FloorToInt((float)pixel.x / cellPx), Mathf.FloorToInt((float)pixel.y / cellPx));
        }

        // The weighted slot table: per slot its kind, its cumulative share among all kinds (y) and among grove
        // kinds (z), -1 where the slot is not the first of its kind or carries no weight. Without a matching
        // slot list every rect is its own kind, weighted 1 and grove.
        public static Vector4[] SlotTable(IReadOnlyList<FoliageSlot> slots, int count)
        {
            Vector4[] table = new Vector4[count];
            // A slot list whose length differs from count is ignored entirely.
            bool own = slots == null || slots.Count != count;
            FoliageSlot At(int s) => own ? new FoliageSlot { kind = s, weight = 1f, grove = true } : slots[s];
            bool First(int s)
            {
                int kind = At(s).kind;
                for (int t = 0; t < s; t++)
                    if (At(t).kind == kind) return false;
                return true;
            }
            float total = 0f, groveTotal = 0f;
            for (int s = 0; s < count; s++)
            {
                // Only a kind's first slot carries its weight, so two slots of one kind share a
                // single share.
                if (!First(s)) continue;
                float w = Mathf.Max(0f, At(s).weight);
                total += w;
                if (At(s).grove) groveTotal += w;
            }
            float run = 0f, groveRun = 0f;
            for (int s = 0; s < count; s++)
            {
                FoliageSlot slot = At(s);
                bool first = First(s);
                float w = first ? Mathf.Max(0f, slot.weight) : 0f;
                run += w;
                if (slot.grove) groveRun += w;
                // Example: kinds 0 and 1 weighted 2 and 1 give y = 0.667 and 1. Dividing only
                // where w > 0 means a zero total is never divided by.
                table[s] = new Vector4(slot.kind,
                    first && w > 0f ? run / total : -1f,
                    first && w > 0f && slot.grove ? groveRun / groveTotal : -1f,
                    0f);
            }
            return table;
        }

        // Picks a kind by u against the table's cumulative shares (the last listed kind if u passes them all),
        // then one of that kind's slots by v.
        public static int PickSlot(float u, float v, Vector4[] table, bool groveOnly)
        {
            int kind = -1, last = -1;
            for (int s = 0; s < table.Length; s++)
            {
                // Entries of -1 are skipped, so a kind with no weight is never chosen.
                float edge = groveOnly ? table[s].z : table[s].y;
                if (edge < 0f) continue;
                last = (int)table[s].x;
                if (kind < 0 && u < edge) kind = last;
            }
            // A u at or past every edge takes the last weighted kind.
            if (kind < 0) kind = last;
            if (kind < 0) return -1;
            int items = 0;
            for (int s = 0; s < table.Length; s++)
                if ((int)table[s].x == kind) items++;
            // v = 1 would index one past the end, and the Min keeps it on the last slot.
            int pick = Mathf.Min((int)(v * items), items - 1);
            for (int s = 0; s < table.Length; s++)
                if ((int)table[s].x == kind && pick-- == 0) return s;
            return -1;
        }

        /// <summary>
        /// v = 0 always picks the kind's first slot.
        /// </summary>
        public static int PickSlot(float r, IReadOnlyList<FoliageSlot> slots) => PickSlot(r, 0f, SlotTable(slots, slots.Count), false);

        public static bool PropAt(Vector2Int cell, int cellPx, float density, IReadOnlyList<RectInt> rects, out Prop p) => Grow(cell, cellPx, density, rects, null, 0f, Vector2.zero, 0f, out p);
        public static bool PropAt(Vector2Int cell, int cellPx, float density, float groveCells, IReadOnlyList<RectInt> rects, out Prop p) => Grow(cell, cellPx, density, rects, null, groveCells, Vector2.zero, 0f, out p);
        public static bool PropAt(Vector2Int cell, int cellPx, float density, IReadOnlyList<RectInt> rects, IReadOnlyList<FoliageSlot> slots, float groveCells, out Prop p) => Grow(cell, cellPx, density, rects, slots, groveCells, Vector2.zero, 0f, out p);

        // The understory: the same question on its own salted hash, growing only where the grove factor is high enough.
        public static bool UnderstoryAt(Vector2Int cell, int cellPx, IReadOnlyList<RectInt> rects, IReadOnlyList<FoliageSlot> slots, float groveCells, out Prop p) => Grow(cell, cellPx, UnderDensity, rects, slots, groveCells, UnderSalt, UnderInner, out p);

        // The one grower behind props and understory: the salt de-phases the hashes, and inner > 0 asks for at
        // least that grove factor.
        static bool Grow(Vector2Int cell, int cellPx, float density, IReadOnlyList<RectInt> rects, IReadOnlyList<FoliageSlot> slots, float groveCells, Vector2 salt, float inner, out Prop p)
        {
            p = default;
            if (rects == null || rects.Count == 0) return false;
            // Without a matching slot list each rect is its own kind.
            Vector4[] table = SlotTable(slots, rects.Count);
            Vector2 b = (Vector2)cell + salt;
            float d = density;
            float gfac = 1f;
            Vector2 i0 = Vector2.zero;
            if (groveCells > 0f)
            {
                gfac = GroveFactor(GroveNoise(((Vector2)cell + new Vector2(0.5f, 0.5f)) / groveCells, out i0));
                // The grove factor scales density from 0.08 to 3 times: the understory's 0.13
                // becomes 0.39 where the factor is 3.
                d *= gfac;
            }
            // Each hash has its own offset, so the tests do not move together.
            if (Hash21(b + new Vector2(3.7f, 17.1f)) >= d) return false;
            // The understory also needs a grove factor above UnderInner, 1.6.
            if (inner > 0f && gfac <= inner) return false;
            // hKind chooses within the kind both here and for the grove pick below.
            float hKind = Hash21(b + new Vector2(4.4f, 21.7f));
            int idx = PickSlot(Hash21(b + new Vector2(8.3f, 1.9f)), hKind, table, false);
            if (idx < 0) return false;
            // In a dense grove a share of the cells take the grove's own slot, picked at the grove's peak.
            if (gfac > 1f && Hash21(b + new Vector2(6.1f, 3.3f)) < GroveKindShare)
            {
                // gfac exceeds 1 only when groveCells > 0. The pick is hashed on the peak corner,
                // so every cell sharing that peak takes the same grove kind.
                int g = PickSlot(Hash21(i0 + new Vector2(13.1f, 27.7f)), hKind, table, true);
                if (g >= 0) idx = g;
            }
            RectInt r = rects[idx];
            // A prop larger than the cell is cut to the cell's size. Example: 24 px cells and a 10
            // px prop leave anchor offsets 0..14.
            int pw = Mathf.Min(r.width, cellPx), ph = Mathf.Min(r.height, cellPx);
            // The anchor lands on a texel inside the cell, so the prop never leaves it.
            int cx = (int)(Hash21(b + new Vector2(5.9f, 12.4f)) * (cellPx - pw + 1));
            int cy = (int)(Hash21(b + new Vector2(14.2f, 6.8f)) * (cellPx - ph + 1));
            p = new Prop { index = idx, anchor = cell * cellPx + new Vector2Int(cx, cy), size = new Vector2Int(pw, ph) };
            return true;
        }

        // Value noise that groups bank plants into patches.
        public static float BankGroupNoise(Vector2 g)
        {
            Vector2 i0 = new Vector2(Mathf.Floor(g.x), Mathf.Floor(g.y));
            Vector2 fr = g - i0;
            Vector2 u = new Vector2(fr.x * fr.x * (3f - 2f * fr.x), fr.y * fr.y * (3f - 2f * fr.y));
            // Its own shift keeps the bank patches off the grove noise's lattice values.
            Vector2 shift = new Vector2(23.9f, 61.7f);
            float n00 = Hash21(i0 + shift), n10 = Hash21(i0 + new Vector2(1f, 0f) + shift);
            float n01 = Hash21(i0 + new Vector2(0f, 1f) + shift), n11 = Hash21(i0 + new Vector2(1f, 1f) + shift);
            float nx0 = n00 + (n10 - n00) * u.x, nx1 = n01 + (n11 - n01) * u.x;
            return nx0 + (nx1 - nx0) * u.y;
        }
        public static Vector2Int BankFoot(Vector2Int cell, int cellPx)
        {
            Vector2 b = cell;
            // The Min keeps the foot inside the cell.
            return cell * cellPx + new Vector2Int(Mathf.Min((int)(Hash21(b + new Vector2(9.1f, 2.3f)) * cellPx), cellPx - 1),
                Mathf.Min((int)(Hash21(b + new Vector2(3.3f, 8.8f)) * cellPx), cellPx - 1));
        }
        // A bank plant stands where the patch noise passes its cut, the band at its foot is positive and the
        // hash passes the band's squared strength, on live ground; the slot is one of count.
        public static bool BankPlantAt(Vector2Int cell, int cellPx, int count, float ppu, System.Func<Vector2, float> band, System.Func<Vector2, bool> liveGround, out Prop p)
        {
            p = default;
            if (count <= 0) return false;
            Vector2 b = cell;
            // The cell centre is taken to world units (cellPx / ppu), then to patches 4 units
            // wide. Only noise above 0.4 can grow.
            if (BankGroupNoise((b + new Vector2(0.5f, 0.5f)) * (cellPx / ppu) / BankGroupUnits) <= BankGroupCut) return false;
            Vector2Int foot = BankFoot(cell, cellPx);
            Vector2 footWS = ((Vector2)foot + new Vector2(0.5f, 0.5f)) / ppu;
            float strength = band(footWS);
            if (strength <= 0f) return false;
            // The strength is squared: at strength 0.5, one cell in four passes.
            if (Hash21(b + new Vector2(7.3f, 5.1f)) >= BankDensityNear * strength * strength) return false;
            if (!liveGround(footWS)) return false;
            p = new Prop { index = Mathf.Min((int)(Hash21(b + new Vector2(4.4f, 7.7f)) * count), count - 1), anchor = foot };
            return true;
        }
        // A clump stands where its four corners, its middle and two points below its foot are all ground.
        public static bool BankClumpStands(Vector2Int lo, Vector2Int size, float ppu, System.Func<Vector2, bool> ground)
        {
            Vector2 P(float x, float y) => new Vector2(x, y) / ppu;
            // The samples are inset 1.5 px from each side and the top and 0.5 px from the bottom.
            // The two low samples sit 8 px under the bottom corners.
            float cx0 = lo.x + 1.5f, cx1 = lo.x + size.x - 1.5f, cy0 = lo.y + 0.5f, cy1 = lo.y + size.y - 1.5f;
            return ground(P(cx0, cy0)) && ground(P(cx1, cy0)) && ground(P(cx0, cy1)) && ground(P(cx1, cy1))
                && ground(P((cx0 + cx1) * 0.5f, (cy0 + cy1) * 0.5f))
                && ground(P(cx0, cy0 - 8f))
                && ground(P(cx1, cy0 - 8f));
        }

        public static void Bounds(Prop p, float ppu, out Vector2 lo, out Vector2 hi)
        {
            lo = (Vector2)p.anchor / ppu;
            // hi is exclusive: anchor + size.
            hi = (Vector2)(p.anchor + p.size) / ppu;
        }

        public static bool OnMap(Prop p, float ppu, Vector2 worldMin, Vector2 worldSize)
        {
            Bounds(p, ppu, out var lo, out var hi);
            Vector2 max = worldMin + worldSize;
            // The whole prop must lie on the map, edges included.
            return lo.x >= worldMin.x && lo.y >= worldMin.y && hi.x <= max.x && hi.y <= max.y;
        }

        // Every corner and the middle.
        public static Vector2[] Samples(Prop p, float ppu)
        {
            Bounds(p, ppu, out var lo, out var hi);
            return new[] { lo, new Vector2(hi.x, lo.y), new Vector2(lo.x, hi.y), hi, (lo + hi) * 0.5f };
        }

        // Every sample must lie at least `inland` inside the land, on material no harder than 1.
        public static bool GroundAllows(Prop p, float ppu, float inland, System.Func<Vector2, float> sdf, System.Func<Vector2, int> material)
        {
            foreach (Vector2 v in Samples(p, ppu))
                if (sdf(v) > -inland || material(v) > 1) return false;
            return true;
        }

        public static bool Cleared(Prop p, float ppu, IReadOnlyList<Vector4> circles, int count)
        {
            Bounds(p, ppu, out var lo, out var hi);
            // The loop is bounded by both count and the list's length.
            for (int s = 0; s < count && s < circles.Count; s++)
            {
                Vector4 c = circles[s];
                Vector2 pt = new Vector2(c.x, c.y);
                // This takes the point of the prop's box nearest the circle centre. Strictly
                // inside the radius counts as a hit, while exactly touching does not.
                if ((new Vector2(Mathf.Clamp(pt.x, lo.x, hi.x), Mathf.Clamp(pt.y, lo.y, hi.y)) - pt).sqrMagnitude < c.z * c.z) return true;
            }
            return false;
        }

        // The opaque bounds of each slot on the prop sheet, one slot per slotPx columns.
        public static RectInt[] RectsOf(Color32[] pixels, int width, int height, int slotPx)
        {
            var rects = new List<RectInt>();
            if (pixels == null || slotPx <= 0) return rects.ToArray();
            // Slot s covers columns s * slotPx up to (s + 1) * slotPx.
            for (int s = 0; s * slotPx < width && rects.Count < MaxProps; s++)
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                for (int y = 0; y < height; y++)
                    for (int x = s * slotPx; x < Mathf.Min(width, (s + 1) * slotPx); x++)
                        if (pixels[y * width + x].a != 0)
                        {
                            if (x < minX) minX = x;
                            if (y < minY) minY = y;
                            if (x > maxX) maxX = x;
                            if (y > maxY) maxY = y;
                        }
                // A fully clear slot adds no rect, so every later rect's index sits one below its
                // column slot.
                if (maxX >= 0) rects.Add(new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1));
            }
            return rects.ToArray();
        }
    }
}
