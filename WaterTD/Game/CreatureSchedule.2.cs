using UnityEngine;

namespace WaterTD.Game
{
    // The geometry: a pass runs along one side of the level, out in the sea.
    // Sides are 0 top, 1 bottom, 2 right, 3 left, the order of the opening
    // view's sea borders (CameraRig.OpeningSea).
    public sealed partial class CreatureSchedule
    {
        // A giant is GiantMinLength long at scale 1, and grows to span
        // GiantLevelShare of the level's longer side.
        float GiantScale() => Mathf.Max(1f, GiantLevelShare * Mathf.Max(level.width, level.height) / GiantMinLength);

        /// <summary>
        /// Sides 0 and 1 (top, bottom) run along the width; sides 2 and 3 run along the height.
        /// </summary>
        float SideLength(int side) => side < 2 ? level.width : level.height;

        // How far out past the side the path may run: off the coast by
        // CoastClear and the body's reach, and no farther than the view goes
        // (the opening view's sea when exposed, else the farthest ever seen).
        void Range(int side, float reach, bool exposed, out float lo, out float hi)
        {
            lo = CoastClear + reach;
            // sea[side] reads x, y, z, w for sides 0 to 3. A hi below lo means the view leaves no
            // room on that side.
            hi = exposed ? sea[side]
                : side < 2 ? seen.y - level.height * 0.5f : seen.x - level.width * 0.5f;
        }

        // A path at a random distance in range, PassViews of the farthest view
        // long and the body beyond, kept off every rift's mouth.
        bool TrySide(int side, CreatureKind kind, float reach, float scale, bool exposed, out Vector2 a, out Vector2 b)
        {
            a = b = default;
            Range(side, reach, exposed, out var lo, out var hi);
            // No room on this side, so the caller moves on to another try.
            if (hi < lo)
                return false;
            var off = lo + (float)rng.NextDouble() * (hi - lo);
            // Half the path length. For example, seen.x 20 gives 30 either side of the centre,
            // plus the body's half at scale, so the body is past the view at both ends.
            var half = PassViews * (side < 2 ? seen.x : seen.y) + BodyHalf(kind) * scale;
            var c = level.center;
            switch (side)
            {
                case 0: a = new Vector2(c.x - half, level.yMax + off); b = new Vector2(c.x + half, level.yMax + off); break;
                case 1: a = new Vector2(c.x - half, level.yMin - off); b = new Vector2(c.x + half, level.yMin - off); break;
                case 2: a = new Vector2(level.xMax + off, c.y - half); b = new Vector2(level.xMax + off, c.y + half); break;
                default: a = new Vector2(level.xMin - off, c.y - half); b = new Vector2(level.xMin - off, c.y + half); break;
            }
            // The rifts come as (centre, outward axis, half-width along the wall).
            foreach (var (at, _, width) in rifts)
            {
                // t locates the point on the path nearest the rift's centre; clamping keeps it
                // between a and b.
                var t = Mathf.Clamp01(Vector2.Dot(at - a, b - a) / (b - a).sqrMagnitude);
                // A path closer than the rift's half-width plus the body's reach is rejected
                // outright, not moved.
                if ((a + (b - a) * t - at).magnitude < width + reach)
                    return false;
            }
            return true;
        }
    }
}
