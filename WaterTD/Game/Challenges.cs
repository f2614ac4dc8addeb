/*
 * Turns a possibly null challenge definition into the scales, flags, water mix and text that a run
 * and its menus read, with neutral values when there is no challenge. Scales and the basic
 * multiplier fall back to 1 when they are missing or not positive, flags fall back to false, and
 * the mix falls back to the level's own. Titles and rules go through a lookup that keeps the
 * authored text whenever the locale has no entry for the generated key.
 */
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Fluid;
namespace WaterTD.Game
{
    public static class Challenges
    {
        public static float HpScale(ChallengeDef c)
        {
            // A zero or negative hpScale counts as unset, so hpScale 0 or -2 both give 1.
            return c != null && c.hpScale > 0 ? c.hpScale : 1f;
        }
        public static float WaterScale(ChallengeDef c)
        {
            return c != null ? WaterKinds.Volume(c.waterKind) : 1f;
        }
        public static float BasicMultFor(ChallengeDef c)
        {
            return c != null && c.basicMult > 0 ? c.basicMult : 1f;
        }
        public static bool OneTurretKind(ChallengeDef c)
        {
            return c != null && c.oneTurretKind;
        }
        public static Vector2 MixFor(ChallengeDef c, Vector2 levelMix)
        {
            if (c == null)
                return levelMix;
            // Lava and Heavy force the mix fully onto one component and Split zeroes it. Any other
            // water kind keeps the level's mix.
            switch (c.waterKind)
            {
                case WaterKind.Lava:  return new Vector2(1, 0);
                case WaterKind.Heavy: return new Vector2(0, 1);
                case WaterKind.Split: return Vector2.zero;
                default:              return levelMix;
            }
        }
        public static float HpShown(ChallengeDef c)
        {
            // This multiplies three factors: the hp scale, the water kind's hp factor, and
            // BallMath.Hp(1, 1f) for split water only. For example, hpScale 2 with a non-split
            // kind whose factor is 1 shows 2.
            return HpScale(c) * (c == null ? 1f : WaterKinds.Hp(c.waterKind)) * (Balls(c) ? BallMath.Hp(1, 1f) : 1f);
        }
        public static bool Balls(ChallengeDef c)
        {
            return c != null && c.waterKind == WaterKind.Split;
        }
        public static bool NoWhirlpools(ChallengeDef c)
        {
            return c != null && c.noPins;
        }
        public static bool OfferedOn(ChallengeDef c, int levelNumber)
        {
            // A fromLevel below 1 is treated as 1, so such a challenge is offered from the first
            // level on.
            return c != null && levelNumber >= Mathf.Max(1, c.fromLevel);
        }
        public static bool Open(ChallengeDef c, int turretsOwned)
        {
            return c != null && turretsOwned >= c.minTurrets;
        }
        // Stable telemetry slug for the challenge; "none" when there is none.
        public static string TelemetryKey(ChallengeDef c)
        {
            return c != null && !string.IsNullOrEmpty(c.id) ? c.id : "none";
        }
        public static string Multiplier(ChallengeDef c)
        {
            // The 0.## pattern gives at most two decimals with no trailing zeros, so 1.5 shows as
            // X1.5 and the fallback 1 as X1.
            return "X" + Localization.Loc.Decimal(BasicMultFor(c), "0.##");
        }
        // Localized when a locale carries the key; otherwise the authored text.
        public static string Title(ChallengeDef c)
        {
            return c != null ? Or("challenge." + c.id + ".title", c.title) : "";
        }
        public static string[] Rules(ChallengeDef c)
        {
            if (c?.rules == null)
                return System.Array.Empty<string>();
            // Rule i is looked up under challenge.<id>.rule.<i>, so a translation is tied to the
            // rule's position in the array, and reordering rules changes which translation each
            // one gets.
            var t = new string[c.rules.Length];
            for (var i = 0; i < t.Length; i++)
                t[i] = Or("challenge." + c.id + ".rule." + i, c.rules[i]);
            return t;
        }
        public static bool RuleHelps(ChallengeDef c, int i)
        {
            return c?.ruleHelps != null && i >= 0 && i < c.ruleHelps.Length && c.ruleHelps[i];
        }
        static string Or(string key, string fallback)
        {
            var v = Localization.Loc.T(key);
            // A lookup that returns the key itself is treated as missing. Any translation that
            // equals its key is therefore also replaced by the fallback.
            return v == key ? fallback : v;
        }
        public static string RulesLine(ChallengeDef c)
        {
            return c != null && c.rules != null ? string.Join(" · ", Rules(c)) : "";
        }
        public static string LockReason(ChallengeDef c)
        {
            var n = c != null ? c.minTurrets : 0;
            // minTurrets 2 and 1 have their own messages. Every other count, including 0 for a
            // null challenge, goes to the plural message with n.
            return n == 2
                ? Localization.Loc.T("challenge.lock.second")
                : n == 1
                    ? Localization.Loc.T("challenge.lock.first")
                    : Localization.Loc.Plural("challenge.lock.n", n);
        }
    }
}
