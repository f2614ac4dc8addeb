using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>Currency: the points an attempt pays.</summary>
    public static class Points
    {
        /// <summary>
        /// The default soak, used whenever a level passes none or a non-positive value.
        /// </summary>
        public const float KillsPerBasicPoint = 1000f;
        // A fraction of the flow is an idle valve: stopping that much of it pays the full bonus.
        public const double FullPayStopped = 0.6;

        /// <summary>
        /// Kills-derived Basic, floored at 1. KillsPerBasicPoint is the reference level's soak;
        /// a level may carry its own.
        /// </summary>
        public static int BasicFor(float weightedKills, float basicPointMult, int flatBonus,
            float killsPerPoint, bool floorOne = true)
        {
            // This also keeps the division below from ever being by zero.
            if (killsPerPoint <= 0f) killsPerPoint = KillsPerBasicPoint;
            int fromKills = 0;
            if (weightedKills > 0f)
            {
                // The epsilon rides out FP landing just under an exact point count.
                fromKills = Mathf.FloorToInt(weightedKills / killsPerPoint * basicPointMult + 1e-4f);
                // Any positive kills pay at least 1: 200 kills at 1000 per point floors to 0 and
                // is raised to 1. Zero or negative kills pay 0 from kills.
                if (floorOne) fromKills = Mathf.Max(1, fromKills);
            }
            // flatBonus is added even when there are no kills.
            return fromKills + flatBonus;
        }
        public static int BasicFor(float weightedKills, float basicPointMult, int flatBonus)
            => BasicFor(weightedKills, basicPointMult, flatBonus, KillsPerBasicPoint);

        /// <summary>Share of the whole water field the valves took: 0.6 of it full pay, zero at rest.</summary>
        public static float StoppedShare(float stopped, int totalWater)
            => totalWater > 0 && stopped > 0f ? (float)Math.Min(1.0, stopped / (FullPayStopped * totalWater)) : 0f;

        /// <summary>
        /// The share is clamped to 0..1 before use. For example, bonus 50, mult 1.2 and share 0.5
        /// pay floor(30 + 1e-4) = 30. A non-positive bonus pays 0.
        /// </summary>
        public static int LevelBonusFor(int levelBonus, float mult, float share)
            => levelBonus > 0 ? Mathf.FloorToInt(levelBonus * mult * Mathf.Clamp01(share) + 1e-4f) : 0;

        /// <summary>
        /// Delivery rounds where the level bonus floors, and it is never negative. Delivery 7 at
        /// share 0.5 pays round(3.5), which is 4 under Unity's round-half-to-even.
        /// </summary>
        public static int DeliveryFor(float delivery, float share)
            => Mathf.Max(0, Mathf.RoundToInt(delivery * Mathf.Clamp01(share)));

        /// <summary>Basic for one attempt. Abandoning forfeits the clear bonus and the delivery pay.</summary>
        public static int AttemptBasic(float weightedKills, float mult, float killsPerPoint,
            int levelBonus, float flatBonus, float share, bool abandoned)
            => AttemptBasicPaid(weightedKills, mult, killsPerPoint,
                LevelBonusFor(levelBonus, mult, share), DeliveryFor(flatBonus, share), abandoned);

        /// <summary>
        /// An abandon during the Wave phase, once spawning is done, pays like a loss.
        /// </summary>
        public static bool AbandonPaysLikeALoss(LevelPhase phase, bool spawnsDone)
            => phase == LevelPhase.Wave && spawnsDone;

        /// <summary>The headline number: AttemptBasic with the pays already computed.</summary>
        public static int AttemptBasicPaid(float weightedKills, float mult, float killsPerPoint,
            int levelBonusPaid, int flatBonusPaid, bool abandoned)
        {
            // An abandon drops the floor of one, so a few kills can pay 0.
            int fromKills = BasicFor(weightedKills, mult, 0, killsPerPoint, floorOne: !abandoned);
            if (abandoned) return fromKills;
            // Negative pays count as zero rather than subtracting.
            return fromKills + Mathf.Max(0, levelBonusPaid) + Mathf.Max(0, flatBonusPaid);
        }
    }

    /// <summary>
    /// Where no build may stand: within the clearance radius of each entry rift, or in the lane
    /// running from it along its axis.
    /// </summary>
    public static class RiftClearance
    {
        /// <summary>
        /// 5% of the longer side, never under 10. A 400×300 level gives 20; a 100×100 level gives
        /// 10.
        /// </summary>
        public static float Radius(UnityEngine.Vector2 levelSize)
            => UnityEngine.Mathf.Max(10f, 0.05f * UnityEngine.Mathf.Max(levelSize.x, levelSize.y));

        /// <summary>True when p keeps clear of every rift (centre, axis, half-width).</summary>
        public static bool Clear(UnityEngine.Vector2 p,
            IReadOnlyList<(UnityEngine.Vector2 centre, UnityEngine.Vector2 axis, float halfWidth)> rifts,
            UnityEngine.Vector2 levelSize, float pad = 0f)
        {
            float keep = Radius(levelSize) + pad;
            foreach (var (c, d, halfWidth) in rifts)
            {
                // n is the axis turned a quarter-turn. along and across are p's coordinates from
                // the centre on axis and n. The axis is taken as unit length; a longer one scales
                // along.
                UnityEngine.Vector2 n = new UnityEngine.Vector2(-d.y, d.x), k = p - c;
                float across = UnityEngine.Vector2.Dot(k, n);
                float along = UnityEngine.Vector2.Dot(k, d);
                // beyond is how far p sits past the rift's edge across the axis, and 0 within its
                // width. This test forbids everything within keep of the rift segment.
                float beyond = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(across) - halfWidth, 0f);
                if (beyond * beyond + along * along < keep * keep) return false;
                // The lane forbids every point ahead of the rift along the axis, within halfWidth
                // + keep across it, with no end.
                if (along > 0f && UnityEngine.Mathf.Abs(across) < halfWidth + keep) return false;
            }
            return true;
        }

        /// <summary>
        /// The rifts of a level: centre, outward axis, half-width along the wall.
        /// </summary>
        public static List<(UnityEngine.Vector2 centre, UnityEngine.Vector2 axis, float halfWidth)> RiftsOf(
            LevelAsset a, UnityEngine.Vector2 levelSize)
        {
            var list = new List<(UnityEngine.Vector2 centre, UnityEngine.Vector2 axis, float halfWidth)>();
            // A missing asset or zone list gives no rifts, and then Clear holds everywhere.
            if (a == null || a.spawnZones == null) return list;
            var t = a.terrain;
            // The base centroid is used only when the terrain's material array has exactly width ×
            // height entries. Otherwise the origin is used.
            var basePt = t != null && t.material != null && t.material.Length == t.width * t.height
                ? BasePlacer.BaseCentroid(t) : UnityEngine.Vector2.zero;
            foreach (var z in a.spawnZones)
            {
                EntryRift.Anchor(z.center, z.Size, levelSize * 0.5f, basePt, out var inward, out var outward);
                // An outward axis with an x part means the rift's wall runs along y, so its width
                // is the zone's height.
                float halfWidth = (outward.x != 0f ? z.Size.y : z.Size.x) * 0.5f;
                list.Add((z.center, outward, halfWidth));
            }
            return list;
        }
    }
}
