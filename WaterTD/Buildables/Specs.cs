using System;
using System.Collections.Generic;
using WaterTD.Localization;

namespace WaterTD.Buildables {
    /// <summary>Lookups on specializations: parsing, owning kind, capstones, display name,
    /// art and icon keys, and bit masks.</summary>
    public static class Specs {
        /// <summary>Resolve a spec by its name, including the legacy names Blowtorch,
        /// TeslaStatic and Singularity. Anything else unknown is SpecKind.None and false.</summary>
        public static bool TryParse(string name, out SpecKind spec) {
            // Legacy names are checked first and map to their current specs.
            switch (name) {
                case "Blowtorch": spec = SpecKind.Napalm; return true;
                case "TeslaStatic": spec = SpecKind.TeslaJolt; return true;
                case "Singularity":   spec = SpecKind.Supernova; return true;
            }
            spec = SpecKind.None;
            // IsDefined needs a non-null exact member name. It rejects numeric strings such as "3"
            // and names in a different case, both of which Enum.TryParse alone would accept.
            if (name != null && System.Enum.IsDefined(typeof(SpecKind), name))
                return System.Enum.TryParse(name, out spec);
            return false;
        }

        /// <summary>The turret kind a specialization belongs to.</summary>
        public static BuildableKind KindOf(SpecKind s) {
            switch (s) {
                case SpecKind.Napalm: case SpecKind.FlameWildfire:
                    return BuildableKind.Flame;
                case SpecKind.Cannon: case SpecKind.Shotgun:
                    return BuildableKind.Auto;
                case SpecKind.Slipstream: case SpecKind.Intake:
                    return BuildableKind.Fan;
                case SpecKind.LaserBounce: case SpecKind.LaserOverload:
                    return BuildableKind.Laser;
                case SpecKind.TeslaChain: case SpecKind.TeslaJolt:
                    return BuildableKind.Tesla;
                case SpecKind.MortarCluster: case SpecKind.MortarBarrage:
                    return BuildableKind.Mortar;
                case SpecKind.EventHorizon: case SpecKind.Supernova:
                    return BuildableKind.BlackHole;
            }
            // None and any spec not listed above fall through to Fan, so such a spec would appear
            // in ForKind(Fan).
            return BuildableKind.Fan;
        }

        /// <summary>The seven capstones.</summary>
        public static bool IsCapstone(SpecKind s) {
            switch (s) {
                case SpecKind.Napalm: case SpecKind.Shotgun: case SpecKind.Intake:
                case SpecKind.LaserOverload:
                case SpecKind.TeslaJolt: case SpecKind.MortarCluster:
                case SpecKind.Supernova:
                    return true;
            }
            return false;
        }

        /// <summary>Display name; empty for the base kind.</summary>
        public static string Name(SpecKind s) => s == SpecKind.None ? "" : Loc.T("spec." + s.ToString().ToLowerInvariant());

        /// <summary>The specializations of a kind, in declaration order.</summary>
        public static IReadOnlyList<SpecKind> ForKind(BuildableKind kind) {
            // The table is built on first use and kept. It is indexed by the kind's value and
            // sized to the largest value plus one, so unused values get empty arrays.
            if (byKind == null) {
                var all = (BuildableKind[])Enum.GetValues(typeof(BuildableKind));
                int n = 0;
                foreach (var k in all) n = Math.Max(n, (int)k + 1);
                var arr = new SpecKind[n][];
                for (int i = 0; i < n; i++) arr[i] = Array.Empty<SpecKind>();
                var tmp = new List<SpecKind>();
                foreach (var k in all) {
                    tmp.Clear();
                    // Enum.GetValues returns members sorted by value, so each list follows value
                    // order.
                    foreach (SpecKind s in Enum.GetValues(typeof(SpecKind)))
                        if (s != SpecKind.None && KindOf(s) == k) tmp.Add(s);
                    arr[(int)k] = tmp.ToArray();
                }
                byKind = arr;
            }
            int i2 = (int)kind;
            // A kind outside the table yields an empty list rather than throwing.
            return i2 >= 0 && i2 < byKind.Length ? byKind[i2] : Array.Empty<SpecKind>();
        }

        /// <summary>The n-th specialization of a kind, or None when out of range.</summary>
        public static SpecKind Nth(BuildableKind kind, int n) {
            var list = ForKind(kind);
            return n >= 0 && n < list.Count ? list[n] : SpecKind.None;
        }

        static SpecKind[][] byKind;

        /// <summary>The spec's name without its kind's prefix, in lower snake case.</summary>
        public static string ArtName(SpecKind s) {
            if (s == SpecKind.None) return "";
            string name = s.ToString();
            string kind = KindOf(s).ToString();
            // The kind prefix is stripped only when something remains after it. MortarCluster
            // gives "cluster", while Napalm, owned by Flame, keeps its whole name.
            if (name.Length > kind.Length && name.StartsWith(kind, StringComparison.Ordinal))
                name = name.Substring(kind.Length);
            var sb = new System.Text.StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++) {
                // An underscore goes before every capital except the first, so EventHorizon
                // becomes "event_horizon".
                if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            return sb.ToString();
        }

        /// <summary>A spec's icon sprite id; empty for the base kind.</summary>
        public static string IconKey(SpecKind s)
            => s == SpecKind.None ? "" : "ui.icon.spec_" + ArtName(s) + "_s";

        /// <summary>A spec as a bit.</summary>
        public static ulong Bit(SpecKind s) => 1UL << (int)s;

        /// <summary>Every spec's bit, None excepted.</summary>
        public static ulong All {
            get {
                // This is rebuilt on every read.
                ulong all = 0;
                foreach (SpecKind s in Enum.GetValues(typeof(SpecKind)))
                    if (s != SpecKind.None) all |= Bit(s);
                return all;
            }
        }
    }
}
