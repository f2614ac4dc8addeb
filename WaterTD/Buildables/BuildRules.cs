using UnityEngine;
using WaterTD.Localization;

namespace WaterTD.Buildables
{
    /// The pure rules and policies behind raising and aiming a turret or wall.
    /// Everything the click paths and the tests share. No scene, no engine.
    public static class BuildRules
    {
        /// Slack added around a footprint when picking a placed piece.
        public const float PickPad = 0.6f;

        /// The level's ceiling on placements.
        public static bool CapAllows(int placedCount, int structureCap)
            => placedCount < structureCap;

        /// Is a footprint of `radius` around `centre` inside the grid?
        public static bool FootprintOnMap(Rect map, Vector2 centre, float radius)
        {
            // A zero or negative width or height means there is no grid to test against, so every
            // footprint passes.
            if (map.width <= 0 || map.height <= 0) return true;   // tests carry no grid
            // Edges count as inside. On a map spanning 0 to 10, a centre at 9.5 with radius 0.5
            // reaches exactly 10 and still fits.
            return centre.x - radius >= map.xMin && centre.x + radius <= map.xMax &&
                   centre.y - radius >= map.yMin && centre.y + radius <= map.yMax;
        }

        /// What you may hit: footprint scaled to what you see, plus the pad.
        public static float PickRadius(float footprintRadius, float spriteScale)
            => footprintRadius * Mathf.Max(1f, spriteScale) + PickPad;

        /// Riverbed only. Every standing-on test asks through this one shape.
        public static bool NeedsRiverbed(BuildableKind kind)
            => kind == BuildableKind.BlackHole;

        /// <summary>
        /// This is always the exact complement, so every kind needs either riverbed or ground,
        /// never both.
        /// </summary>
        public static bool NeedsGround(BuildableKind kind) => !NeedsRiverbed(kind);

        /// Turns to a bearing. Other kinds never turn.
        public static bool Aims(BuildableKind kind) => kind switch
        {
            BuildableKind.Flame or BuildableKind.Auto or
            BuildableKind.Laser or BuildableKind.Mortar => true,
            _ => false,
        };

        /// Turns as a sweep: aims, but does not pick a spot.
        public static bool Sweeps(BuildableKind kind) => Aims(kind) && !PicksSpot(kind);

        /// Decides WHERE its shell lands.
        public static bool PicksSpot(BuildableKind kind) => kind switch
        {
            BuildableKind.Mortar => true,
            _ => false,
        };

        /// Split into a hull and a turret, so the turret is what turns. Every
        /// kind that aims.
        public static bool IsSplitSprite(BuildableKind kind) => Aims(kind);

        /// Two clicks: where, then which way. Other kinds need one.
        public static bool NeedsSecondClick(BuildableKind kind) => Aims(kind);

        /// Could the player's standing specialisation raise this turret?
        public static bool SpecAllows(SpecKind wanted, BuildableKind kind, bool unlocked)
            => wanted == SpecKind.None || (Specs.KindOf(wanted) == kind && unlocked);

        /// May a turret of `kind` stand beside one already built? Only one of
        /// the same kind.
        public static bool SpecialistAllows(BuildableKind kind, BuildableKind? standing)
            => standing is null || standing.Value == kind;

        /// <summary>
        /// The message is keyed on the kind already standing, not the one refused, so the text
        /// names what blocks the build.
        /// </summary>
        public static string SpecialistRefusal(BuildableKind standing)
            => Loc.T("build.specialist." + Roster.Key(standing));
    }
}
