using UnityEngine;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    /// <summary>
    /// The numbers of a level's pinned whirlpools (LevelAsset.pins): each opens on a rift and
    /// holds the HP its pin authors, or else a share of a seed drawn from its rift's waves.
    /// </summary>
    public static class Whirlpool
    {
        /// <summary>How many drops' HP an unauthored whirlpool is seeded with.</summary>
        public const float SeedDrops = 300f;

        /// <summary>
        /// A drop of 2 HP, for example, seeds 600.
        /// </summary>
        public static float SeedHp(float dropHp) => dropHp * SeedDrops;

        /// <summary>One drop's HP in an opening, with the sim's floor on the multiplier; the bare
        /// drop HP when there is no such opening.</summary>
        public static float OpeningDropHp(LevelAsset level, int opening, float dropHp)
        {
            // This also covers a level with no waves or an opening index out of range.
            if (level == null || level.waves == null || opening < 0 || opening >= level.waves.Length) return dropHp;
            return dropHp * Mathf.Max(FluidSim.MinRateMultiplier, level.waves[opening].hpMultiplier);
        }

        /// <summary>A pin's HP: its own when authored, else its share of the largest seed over
        /// every wave that pours from its rift.</summary>
        public static float HpFor(LevelAsset level, LevelAsset.PinDef pin, float particleHp, float share)
        {
            // Only a positive authored HP counts; zero or less falls through to the seed.
            if (pin.hp > 0f) return pin.hp;
            float seed = 0f;
            // A pin whose rift no wave pours from keeps a seed of 0, and so gets 0 HP.
            if (level.waves != null)
                for (int o = 0; o < level.waves.Length; o++)
                    if (level.waves[o].entryZones != null && System.Array.IndexOf(level.waves[o].entryZones, pin.zone) >= 0)
                        seed = Mathf.Max(seed, SeedHp(OpeningDropHp(level, o, particleHp)));
            return seed * share;
        }

        /// <summary>The pins on one rift split its seed evenly.</summary>
        public static float Share(LevelAsset level, int pin)
        {
            // The pin counts itself, so same is at least 1: three pins on one rift get a third
            // each.
            int zone = level.pins[pin].zone, same = 0;
            foreach (LevelAsset.PinDef p in level.pins) if (p.zone == zone) same++;
            return 1f / same;
        }

        /// <summary>The ring spans its rift's mouth: half the zone's longer side.</summary>
        public static float RadiusFor(Vector2 zoneSize) => 0.5f * Mathf.Max(zoneSize.x, zoneSize.y);
    }
}
