using System;
using WaterTD.Localization;

namespace WaterTD.Buildables {
    /// <summary>The order of the build and ability buttons and the words they show.</summary>
    public static class Roster {
        /// <summary>
        /// An entry's index is its button's position. IndexOf returns -1 for a kind not listed
        /// here.
        /// </summary>
        public static readonly BuildableKind[] TurretOrder = {
            BuildableKind.Auto, BuildableKind.Laser, BuildableKind.Fan, BuildableKind.Mortar,
            BuildableKind.Flame, BuildableKind.Tesla, BuildableKind.BlackHole };
        public static readonly WaterTD.Abilities.AbilityKind[] AbilityOrder = {
            WaterTD.Abilities.AbilityKind.Fireball, WaterTD.Abilities.AbilityKind.TidalWall,
            WaterTD.Abilities.AbilityKind.Lightning, WaterTD.Abilities.AbilityKind.Reverse };

        /// <summary>The catalogue key a kind's display name lives under <c>roster.{key}</c>.</summary>
        public static string Key(BuildableKind kind) => kind.ToString().ToLowerInvariant();
        /// <summary>The catalogue key an ability's display name lives under <c>ability.{key}</c>.</summary>
        public static string Key(WaterTD.Abilities.AbilityKind kind) => kind.ToString().ToLowerInvariant();
        /// <summary>
        /// Keys come from the lower-cased enum name, so BlackHole reads "roster.blackhole".
        /// Renaming an enum member changes its catalogue key.
        /// </summary>
        public static string Title(BuildableKind kind) => Loc.T("roster." + Key(kind));
        public static string Title(WaterTD.Abilities.AbilityKind kind) => Loc.T("ability." + Key(kind));
        public static int IndexOf(BuildableKind kind) => Array.IndexOf(TurretOrder, kind);
        public static int IndexOf(WaterTD.Abilities.AbilityKind kind) => Array.IndexOf(AbilityOrder, kind);

        public const string CapRefusal = "one at a time";
        public const string SpecRefusal = "takes one of its specializations";
    }
}
