using Unity.Collections;
using UnityEngine;

namespace WaterTD.Fluid
{
    // The inlet's pure arithmetic, usable without a GPU or a GameObject.
    public static class InletMath
    {
        // The fill range RestSpacing clamps to.
        public const float FillMin = 0.3f;
        public const float FillMax = 1.1f;
        // Rest particles per cell at full fill.
        public const float RestPerCell = 4.6f;
        // The allowance that means no cap.
        public const int Unlimited = -1;
        // Per-pour state layout: ints per pour, and the offsets of the counter base and the
        // grant within one pour's block.
        public const int PourStateInts = 8;
        public const int PourStateBase = 2;
        public const int PourStateGrant = 3;
        // Ball clearance in radii, and distances in cells.
        public const float MinBallClearance = 1.5f;
        public const float RunwayInset = 2f;
        public const float RimReach = 1f;
        // Spawn allowance this step; a non-positive rate means unlimited. carry keeps the
        // fraction a step cannot bank. dt <= 0 banks nothing rather than going negative.
        public static int Allowance(float maxRate, float dt, ref float carry)
        {
            // A non-positive rate also clears the carry, so a later positive rate starts banking
            // from zero rather than from an old fraction.
            if (maxRate <= 0f) { carry = 0f; return Unlimited; }
            // Rate 10 at dt 0.016 banks 0.16 a step, which gives 0 for six steps. On the seventh
            // the carry is 1.12, which grants 1 and keeps 0.12.
            carry += maxRate * Mathf.Max(0f, dt);
            int whole = Mathf.FloorToInt(carry);
            carry -= whole;
            return whole;
        }

        // What a record with this many free slots could be granted: the slots clamped to the
        // budget left, then to the allowance. Unlimited leaves the slots unclamped.
        public static int CouldGrant(int slots, int budgetLeft, int allowance)
        {
            // Negative slots or budget count as zero, so the grant is never negative. For example,
            // slots 12, budget 5 and allowance 3 grant 3.
            int grant = Mathf.Min(Mathf.Max(0, slots), Mathf.Max(0, budgetLeft));
            return allowance == Unlimited ? grant : Mathf.Min(grant, Mathf.Max(0, allowance));
        }

        // The counter after a pour's grant: that pour's base plus its grant. pours is the
        // 1-based count of pours so far; the state array holds PourStateInts per pour.
        public static int CounterAfterGrant(NativeArray<int> state, int pours)
        {
            // pours must be at least 1. With pours 2 the block starts at 8, the base is read at 10
            // and the grant at 11.
            int b = (pours - 1) * PourStateInts;
            return state[b + PourStateBase] + state[b + PourStateGrant];
        }

        // The counter after the grant plus the particles spawned since, kept between 0 and
        // bound.
        public static int TrueUpBound(int bound, int counterAfterGrant, int spawnedNow, int spawnedAtGrant)
        {
            // Counter 95 with 10 spawned since the grant, under bound 100, gives 100.
            return Mathf.Max(0, Mathf.Min(bound, counterAfterGrant + (spawnedNow - spawnedAtGrant)));
        }

        // Evenly spaced spawn points across a footprint, half a spacing in from the rim
        // opposite the face. The footprint's long edge runs along the face, face being the
        // direction out of the wall.
        public static Vector2[] StripSlots(Vector2 center, Vector2 size, Vector2 face, float spacing)
        {
            // Ties, diagonal or zero, go to the horizontal branch. A zero face also counts as
            // outward along +x.
            bool horizontal = Mathf.Abs(face.x) >= Mathf.Abs(face.y);
            float outward = horizontal ? Mathf.Sign(face.x == 0f ? 1f : face.x) : Mathf.Sign(face.y);
            float len = horizontal ? size.y : size.x;
            // The row sits half the depth in from the centre, less half a spacing. A depth of 4 at
            // spacing 1 puts it 1.5 from the centre, on the side away from the face.
            float rimInset = (horizontal ? size.x : size.y) * 0.5f - spacing * 0.5f;
            // There is always at least one slot, even when the strip is shorter than a spacing.
            // Spacing is floored at 1e-3 so the division stays finite.
            int n = Mathf.Max(1, Mathf.FloorToInt(len / Mathf.Max(spacing, 1e-3f)));
            // step stretches so that n slots fill the length exactly. Length 10 at spacing 3 gives
            // 3 slots 3.33 apart, at -3.33, 0 and 3.33 from the centre.
            float step = len / n;
            float across = -outward * rimInset;
            var slots = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                float along = -len * 0.5f + step * (i + 0.5f);
                slots[i] = center + (horizontal ? new Vector2(across, along) : new Vector2(along, across));
            }
            return slots;
        }

        // The actual slot step StripSlots produced.
        public static float SlotStep(Vector2 size, Vector2 face, float spacing)
        {
            // This must choose the same axis and the same count as StripSlots, or the two
            // disagree.
            float len = Mathf.Abs(face.x) >= Mathf.Abs(face.y) ? size.y : size.x;
            return len / Mathf.Max(1, Mathf.FloorToInt(len / Mathf.Max(spacing, 1e-3f)));
        }
        // How many units of the given size cover drops, rounded up; no drops cost nothing.
        public static int UnitsFor(int drops, int unit)
        {
            // Ceiling division, with a non-positive unit treated as 1. For example, 10 drops in
            // units of 4 take 3 units.
            return drops > 0 ? (drops + Mathf.Max(1, unit) - 1) / Mathf.Max(1, unit) : 0;
        }

        // The clearance a ball needs: the column's share of the drop area over the step and
        // target, never less than MinBallClearance radii.
        public static float BallClearance(float dropSpacing, float step, float target, float weight, float redRadius)
        {
            // The divisor is floored at 1e-4, so a zero step or target yields a large clearance
            // rather than a division by zero. Weight 1, spacing 0.5 and step and target 1 give
            // 1.15, which is raised to 1.5 when redRadius is 1.
            return Mathf.Max(weight * dropSpacing * dropSpacing * RestPerCell / Mathf.Max(step * target, 1e-4f), MinBallClearance * redRadius);
        }

        // Each slot's rank among the earlier slots that fall in the same cell.
        public static int[] RanksInCell(Vector2[] slots, Vector2 gridOrigin, float cell, Vector2Int dims)
        {
            var ranks = new int[slots.Length];
            var seen = new System.Collections.Generic.Dictionary<int, int>();
            for (int i = 0; i < slots.Length; i++)
            {
                int cellIndex = CellIndex(slots[i], gridOrigin, cell, dims);
                // TryGetValue writes 0 for a cell not seen yet, so the first slot in each cell has
                // rank 0.
                seen.TryGetValue(cellIndex, out ranks[i]);
                seen[cellIndex] = ranks[i] + 1;
            }
            return ranks;
        }

        // Where a ball aimed at slot lands, clamped half a cell inside the bounds.
        public static Vector2 LandingPoint(Vector2 slot, Vector2 boundsMin, Vector2 boundsMax, float cell)
        {
            float margin = cell * 0.5f;
            return new Vector2(Mathf.Clamp(slot.x, boundsMin.x + margin, boundsMax.x - margin),
                Mathf.Clamp(slot.y, boundsMin.y + margin, boundsMax.y - margin));
        }

        public static int CellIndex(Vector2 p, Vector2 origin, float cell, Vector2Int dims)
        {
            // Points off the grid clamp to the edge cell, so the index is always in range when
            // dims are positive. Row-major: cell (3,2) in dims (10,5) is 23.
            int x = Mathf.Clamp(Mathf.FloorToInt((p.x - origin.x) / cell), 0, dims.x - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt((p.y - origin.y) / cell), 0, dims.y - 1);
            return y * dims.x + x;
        }

        // The runway box outside the map border that a footprint on that border feeds,
        // length cells deep. length <= 0, or a wall face more than RimReach off the border,
        // has no runway and returns false.
        public static bool TryRunway(Vector2 center, Vector2 size, Vector2 face, Rect map, float length, out Rect runway)
        {
            runway = default;
            if (length <= 0f) return false;
            bool horizontal = Mathf.Abs(face.x) >= Mathf.Abs(face.y);
            float outward = horizontal ? Mathf.Sign(face.x == 0f ? 1f : face.x) : Mathf.Sign(face.y);
            if (horizontal)
            {
                // This is the footprint edge on the side opposite the face. It has to lie within
                // RimReach of the matching map border.
                float faceX = center.x - outward * size.x * 0.5f;
                float border = outward > 0f ? map.xMin : map.xMax;
                if (Mathf.Abs(faceX - border) > RimReach) return false;
                float y0 = center.y - size.y * 0.5f, y1 = center.y + size.y * 0.5f;
                // The runway lies beyond the border, outside the map, and spans the footprint's
                // width along the face.
                runway = outward > 0f
                    ? Rect.MinMaxRect(border - length, y0, border, y1)
                    : Rect.MinMaxRect(border, y0, border + length, y1);
            }
            else
            {
                // Same rule on the vertical axis.
                float faceY = center.y - outward * size.y * 0.5f;
                float border = outward > 0f ? map.yMin : map.yMax;
                if (Mathf.Abs(faceY - border) > RimReach) return false;
                float x0 = center.x - size.x * 0.5f, x1 = center.x + size.x * 0.5f;
                runway = outward > 0f
                    ? Rect.MinMaxRect(x0, border - length, x1, border)
                    : Rect.MinMaxRect(x0, border, x1, border + length);
            }

            return true;
        }

        // The runway's column slots at the wall's spacing, long edge along the face.
        public static Vector2[] RunwaySlots(Rect runway, Vector2 face, float spacing)
        {
            return StripSlots(runway.center, runway.size, face, spacing);
        }

        // The SDF box for a runway: the runway extended two cells past its end in the face
        // direction.
        public static Rect SdfBox(Rect runway, Vector2 face)
        {
            bool horizontal = Mathf.Abs(face.x) >= Mathf.Abs(face.y);
            float outward = horizontal ? Mathf.Sign(face.x == 0f ? 1f : face.x) : Mathf.Sign(face.y);
            if (horizontal)
                return outward > 0f
                    ? Rect.MinMaxRect(runway.xMin, runway.yMin, runway.xMax + 2f, runway.yMax)
                    : Rect.MinMaxRect(runway.xMin - 2f, runway.yMin, runway.xMax, runway.yMax);
            return outward > 0f
                    ? Rect.MinMaxRect(runway.xMin, runway.yMin, runway.xMax, runway.yMax + 2f)
                : Rect.MinMaxRect(runway.xMin, runway.yMin - 2f, runway.xMax, runway.yMax);
        }

        // Signed distance to the box, positive inside.
        public static float RunwaySdf(Vector2 p, Rect box)
        {
            // Box centred at 0 with size (4,2): the point (0,0) gives 1 and the point (3,0) gives
            // -1.
            Vector2 c = box.center, b = box.size * 0.5f;
            var d = new Vector2(Mathf.Abs(p.x - c.x) - b.x, Mathf.Abs(p.y - c.y) - b.y);
            float outside = new Vector2(Mathf.Max(d.x, 0f), Mathf.Max(d.y, 0f)).magnitude;
            float inside = Mathf.Min(Mathf.Max(d.x, d.y), 0f);
            return -(outside + inside);
        }

        // The rest spacing of particles at this cell size and fill.
        public static float RestSpacing(float cell, float fill)
        {
            // Fill is clamped to FillMin..FillMax, and the floor of 0.05 keeps the root away from
            // zero. Cell 1 at fill 1 gives about 0.466.
            return cell / Mathf.Sqrt(Mathf.Max(0.05f, RestPerCell * Mathf.Clamp(fill, FillMin, FillMax)));
        }

        // A square lattice at spacing inside rect: its rows, columns and point count.
        public static int PrefillLattice(Rect rect, float spacing, out int rows, out int cols)
        {
            spacing = Mathf.Max(spacing, 1e-3f);
            // The 1e-4 keeps an exact multiple from losing a column to rounding. Width 3 at
            // spacing 0.5 gives 6.
            cols = Mathf.Max(1, Mathf.FloorToInt(rect.width / spacing + 1e-4f));
            rows = Mathf.Max(1, Mathf.FloorToInt(rect.height / spacing + 1e-4f));
            return rows * cols;
        }

        // The part of the runway's lattice that cap particles fill, packed against the
        // runway's inner end and centred along the face. Returns the particle count, the
        // block's first lattice point and its row count.
        public static int PrefillBlock(Rect runway, Vector2 face, float spacing, int cap, out Vector2 origin, out int rows)
        {
            origin = runway.center;
            int total = PrefillLattice(runway, spacing, out rows, out int cols);
            // An empty block still reports one row, with its origin at the runway centre.
            if (cap <= 0) { rows = 1; return 0; }
            spacing = Mathf.Max(spacing, 1e-3f);
            bool horizontal = Mathf.Abs(face.x) >= Mathf.Abs(face.y);
            float outward = horizontal ? Mathf.Sign(face.x == 0f ? 1f : face.x) : Mathf.Sign(face.y);
            // A layer runs along the face, and layers stack in depth. For a horizontal face the
            // lattice rows lie along y, so one layer is a column of rows points.
            int perLayer = horizontal ? rows : cols;
            int maxLayers = horizontal ? cols : rows;
            // Below one full layer, the single layer is kept. Above that, whole layers only: 25 at
            // 10 per layer gives 2 layers and 20 particles.
            int layers = cap >= total ? maxLayers : Mathf.Clamp(cap / perLayer, 1, maxLayers);
            int count = Mathf.Min(cap, layers * perLayer);
            // A short single layer narrows to its count, so the centring below applies to the
            // points actually placed.
            int span = layers == 1 ? Mathf.Min(count, perLayer) : perLayer;
            rows = horizontal ? span : layers;
            float alongMin = horizontal ? runway.yMin : runway.xMin;
            float alongLen = horizontal ? runway.height : runway.width;
            float along = alongMin + (alongLen - span * spacing) * 0.5f + spacing * 0.5f;
            float depthMin = horizontal ? runway.xMin : runway.yMin;
            float depthMax = horizontal ? runway.xMax : runway.yMax;
            // The block packs against the runway end that touches the map border. Its origin is
            // always its lowest corner point, so for outward > 0 it steps back (layers - 1)
            // spacings from the max end.
            float depth = outward > 0f
                ? depthMax - spacing * 0.5f - (layers - 1) * spacing
                : depthMin + spacing * 0.5f;
            origin = horizontal ? new Vector2(depth, along) : new Vector2(along, depth);
            return count;
        }
    }
}
