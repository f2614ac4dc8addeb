/*
 * Decides when a deep-sea creature crosses the level and along which path, drawing every random
 * choice from one injected System.Random. The constructor rolls whether a rare giant appears, when
 * it appears and which kind it is, plus the first gap. Tick then runs a clock only while building:
 * it fires the giant once when its time comes, and otherwise fires one of the first three creature
 * kinds each time a gap runs out. Path picks a side, gets the endpoints from TrySide, flips the
 * direction by coin and derives the crossing time from length and speed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Game
{
    // Deep-sea creatures crossing the field, one at a time: this owns the dice and the geometry.
    public sealed partial class CreatureSchedule
    {
        public const float MinGap = 60f, MaxGap = 120f;                 // seconds between
        public const float GiantChance = 0.025f;
        /// <summary>
        /// The giant is due somewhere between 8 and 45 seconds of accumulated build time. Tick
        /// still accepts it up to one frame past 45.
        /// </summary>
        public const float GiantEarliest = 8f, GiantLatest = 45f;
        public const float GiantMinLength = 42f;
        public const float GiantLevelShare = 0.85f;
        public const float PassViews = 1.5f;
        public const int PathTries = 16;
        public const float CoastClear = 3f;
        public const float SmallSpeed = 1.1f, GiantSpeed = 1.6f;        // units/s
        /// <summary>
        /// Path multiplies these by the giant scale before passing the reach to Range and TrySide.
        /// </summary>
        public const float SmallReach = 2f, GiantReach = 4f;

        public static float BodyHalf(CreatureKind k)
        {
            // Only the four listed kinds have a body size; any other kind, DeepShape included,
            // gets 0.
            switch (k)
            {
                case CreatureKind.Shoal: return 2.25f;
                case CreatureKind.Whale: return 4.25f;
                case CreatureKind.Ray: return 2.625f;
                case CreatureKind.Leviathan: return 22.25f;
                default: return 0f;
            }
        }
        readonly System.Random rng;
        readonly Rect level;
        readonly Vector2 seen;
        readonly IReadOnlyList<(Vector2 center, Vector2 axis, float halfWidth)> rifts;
        readonly Vector4 sea;
        readonly bool hasSea;
        float untilNext;
        float buildTime;
        bool giantDone;

        public bool GiantRolled { get; }

        public float GiantAt { get; }

        public CreatureKind GiantKind { get; }

        // A run menu passes menu=true: no giant.
        public CreatureSchedule(
            System.Random rng,
            Rect level,
            Vector2 seen,
            IReadOnlyList<(Vector2 center, Vector2 axis, float halfWidth)> rifts,
            bool menu,
            Vector4? openingSea = null)
        {
            this.rng = rng;
            this.level = level;
            this.seen = seen;
            hasSea = openingSea != null;
            sea = openingSea ?? default;
            // The rifts are copied into a new list, so later changes to the caller's list leave
            // the paths unaffected. Null becomes an empty list.
            this.rifts = rifts != null
                ? new List<(Vector2, Vector2, float)>(rifts)
                : new List<(Vector2, Vector2, float)>();
            // All four draws happen even for a menu, so the random stream after construction is
            // the same either way. The menu flag only masks GiantRolled.
            var rolled = rng.NextDouble() < GiantChance;
            // The giant time is uniform over the window; for example, a draw of 0.5 gives 8 + 0.5
            // × 37 = 26.5 s.
            var at = GiantEarliest + (float)rng.NextDouble() * (GiantLatest - GiantEarliest);
            var leviathan = rng.NextDouble() < 0.5;
            GiantRolled = rolled && !menu;
            GiantAt = at;
            GiantKind = leviathan ? CreatureKind.Leviathan : CreatureKind.DeepShape;
            untilNext = Gap();
        }

        /// <summary>
        /// The gap is uniform in [60, 120) seconds; for example, a draw of 0.25 gives 75.
        /// </summary>
        float Gap() => MinGap + (float)rng.NextDouble() * (MaxGap - MinGap);

        // Advance the build clock; true means "fire this pass now".
        public bool Tick(float dt, bool building, bool oneInView, out CreaturePass pass)
        {
            pass = default;
            // Outside building nothing advances, so neither the giant time nor the gap counts
            // down.
            if (!building)
                return false;
            buildTime += dt;
            // At this point buildTime has advanced but untilNext has not, so the gap resumes where
            // it stopped once nothing is in view.
            if (oneInView)
                return false; // never two at once; the clocks keep running
            if (GiantRolled && !giantDone && buildTime >= GiantAt)
            {
                // giantDone is set before the attempt, so the giant gets one chance. If it comes
                // more than one frame past GiantLatest (for example, held back while another
                // creature was in view) or no path is found, it is dropped and the regular gap
                // check runs this tick.
                giantDone = true;
                if (buildTime <= GiantLatest + dt && GiantPath(out pass))
                {
                    // Restarting the gap puts a full 60–120 s between a giant and the next regular
                    // pass.
                    untilNext = Gap();
                    return true;
                }
            }
            untilNext -= dt;
            if (untilNext > 0)
                return false;
            // The gap is reset before the path search, so a failed search waits a whole new gap
            // instead of retrying on the next frame.
            untilNext = Gap();
            // Next(3) yields 0, 1 or 2, so only the first three CreatureKind values appear here.
            var kind = (CreatureKind)rng.Next(3);
            if (!Path(kind, PathTries, out pass))
                return false;
            return true;
        }

        bool GiantPath(out CreaturePass pass)
        {
            return Path(GiantKind, PathTries, out pass);
        }

        public bool TryPass(CreatureKind kind, out CreaturePass pass)
        {
            return Path(kind, PathTries, out pass);
        }

        bool Path(CreatureKind kind, int tries, out CreaturePass pass)
        {
            pass = default;
            var giant = kind == CreatureKind.Leviathan || kind == CreatureKind.DeepShape;
            var scale = giant ? GiantScale() : 1f;
            var reach = (giant ? GiantReach : SmallReach) * scale;
            // Sides are tried at random; the giants try the longest sides first.
            var order = new[] { 0, 1, 2, 3 };
            if (giant)
                System.Array.Sort(order, (x, y) => SideLength(y).CompareTo(SideLength(x)));
            bool hasExposed = false;
            // hasExposed becomes true when at least one side has a non-empty exposed range (hi >=
            // lo) for this reach. It stays false when there is no opening sea.
            if (hasSea)
                for (var side = 0; side < 4; side++)
                {
                    Range(side, reach, true, out var lo, out var hi);
                    hasExposed |= hi >= lo;
                }
            for (var attempt = 0; attempt < tries; attempt++)
            {
                // Giants work through the sorted sides in blocks of tries/4 attempts. With 16
                // tries, attempts 0–3 use the longest side and 4–7 the next, and Min clamps the
                // index to 3. Other kinds pick a random side on every attempt.
                var side = giant ? order[Mathf.Min(attempt / (tries / 4), 3)] : rng.Next(4);
                if (!TrySide(side, kind, reach, scale, hasExposed, out var a, out var b))
                    continue;
                if (rng.NextDouble() < 0.5)
                    (a, b) = (b, a); // direction a fair coin — inbound or outbound
                pass = new CreaturePass
                {
                    kind = kind,
                    @from = a,
                    to = b,
                    scale = scale,
                    seconds = (b - a).magnitude / (giant ? GiantSpeed : SmallSpeed),
                };
                return true;
            }
            // Every try failed, so pass stays default.
            return false;
        }
    }
}
