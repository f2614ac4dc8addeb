/*
 * Gates upgrade nodes for the demo with a fixed set of allowed node ids. The demo counts as on
 * when IsBuild is set or Preview reads true, and Preview reads only ForTests, giving false when
 * that is null. With the demo off, Allows passes every node and Locks none; with it on, only ids
 * in Nodes pass. FirstLevels trims a level array to its leading entries.
 */
using System.Collections.Generic;

namespace WaterTD.Game
{
using System;
    public static class Demo
    {
        public const bool IsBuild = false;

        public const int LevelCount = 2;

        public const uint FullGameAppId = 0;

        public const string StoreUrl = "https://store.steampowered.com/app/0/";

        // The upgrade nodes the demo provides.
        public static readonly HashSet<string> Nodes = new HashSet<string>
        {
            "base.reinforced_homes",
            "base.armour",
            "abil.quick_recovery",
            "gen.field_notes",
            "gen.fast_forward",
            // The basic turret's whole tree.
            "turret.auto.unlock",
            "auto.count",
            "auto.heavy_rounds",
            "auto.autoloader",
            "auto.long_barrel",
            "auto.pierce",
            "auto.cannon",
            "auto.shotgun",
            "auto.count.t2",
            "auto.heavy_rounds.t2",
            "auto.autoloader.t2",
            "auto.long_barrel.t2",
            "auto.pierce.t2",
            "auto.cannon_size",
            "auto.shotgun_pellets",
            "turret.flame.unlock",
            "flame.count",
            "flame.hotter_burn",
            "flame.ticks",
            "flame.burn_duration",
            "flame.long_reach",
            "flame.wildfire",
            "flame.blowtorch",
            "flame.wildfire_jumps",
            "flame.napalm_time",
            "turret.fan.unlock",
            "fan.count",
            "fan.stronger_draft",
            "fan.long_reach",
            "fan.slipstream",
            "fan.intake",
            "fan.slipstream_time",
            "ability.fireball.unlock",
            "abil.hotter_blast",
            "abil.bigger_blast",
            "abil.twin_charge",
            "abil.meteor",
            "wall.unlock",
        };

        public static bool On => IsBuild || Preview;

        // Set by tests to turn the preview on.
        public static bool? ForTests;

        /// <summary>
        /// Null is never in the demo, so while the demo is on, Allows rejects null and Locks
        /// reports it as locked.
        /// </summary>
        public static bool InDemo(string nodeId) =>
            nodeId != null && Nodes.Contains(nodeId);

        public static bool Allows(string nodeId) => !On || InDemo(nodeId);

        public static bool Locks(string nodeId) => On && !InDemo(nodeId);

        /// <summary>
        /// Null returns null, and an array with count or fewer entries is returned as-is. Otherwise
        /// the result is a new array of the first count items; for example, five levels with count
        /// 2 give a copy of the first two.
        /// </summary>
        public static T[] FirstLevels<T>(T[] levels, int count)
        {
            if (levels == null)
                return null;
            if (levels.Length <= count)
                return levels;
            var t = new T[count];
            Array.Copy(levels, t, count);
            return t;
        }

        public const string PreviewKey = "demopreview";

        public static bool Preview
        {
            get => ForTests ?? false;
            set { }
        }

        public static void Forget()
        {
        }
    }
}
