/*
 * Lists the locked turrets and abilities the demo shows as teasers and maps between their keys.
 * Each Slot ties a name key to a silhouette key and a hub key. ShellSlug goes from a hub key to
 * the last dotted part of the matching name key, and NameKeyFor maps that slug back to the full
 * name key, searching turrets before abilities. Keeps names the kinds that stay playable, and
 * Padlock gives a HUD slot its locked look.
 */
using UnityEngine.UI;
using WaterTD.Abilities;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    // The demo's teasing slots: locked turret and ability buttons shown with a padlock.
    public static class DemoTeasers
    {
        public struct Slot
        {
            public string nameKey;
            public string silhouetteKey;
            public string hubKey;
            public int order;
        }

        public const string ShellPrefix = "locked.";

        internal static void Padlock(Game.HudSkin.Slot slot)
        {
            if (slot == null)
                return;
            // Only the fourth SetState flag is on. The icon color is then set to white, replacing
            // any tint.
            slot.SetState(false, false, false, true);
            slot.IconImage.color = UnityEngine.Color.white;
        }

        // The kinds the demo lets the player have.
        public static bool Keeps(BuildableKind kind) =>
            kind == BuildableKind.Fan || kind == BuildableKind.Flame || kind == BuildableKind.Auto;

        public static bool Keeps(AbilityKind kind) =>
            kind == AbilityKind.Fireball;

        public static bool IsShell(string nodeId) =>
            nodeId != null && nodeId.StartsWith(ShellPrefix, System.StringComparison.Ordinal);

        public static string ShellSlug(string icon)
        {
            if (string.IsNullOrEmpty(icon))
                return null;
            foreach (var s in Turrets)
                if (s.hubKey == icon)
                    return SlugOf(s.nameKey);
            foreach (var s in Abilities)
                if (s.hubKey == icon)
                    return SlugOf(s.nameKey);
            return null;
        }

        /// <summary>
        /// Takes the text after the last dot, so roster.laser gives laser. A key with no dot is
        /// returned whole, since LastIndexOf gives -1.
        /// </summary>
        static string SlugOf(string nameKey) => nameKey[(nameKey.LastIndexOf('.') + 1)..];

        public static string NameKeyFor(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return null;
            foreach (var s in Turrets)
                if (s.nameKey.EndsWith("." + slug, System.StringComparison.Ordinal))
                    return s.nameKey;
            foreach (var s in Abilities)
                if (s.nameKey.EndsWith("." + slug, System.StringComparison.Ordinal))
                    return s.nameKey;
            return null;
        }

        /// <summary>
        /// Hub keys need to stay unique across both arrays, because ShellSlug returns the first
        /// match.
        /// </summary>
        public static readonly Slot[] Turrets =
        {
            new Slot { nameKey = "roster.laser", silhouetteKey = "demo.sil.slot0", hubKey = "demo.sil.01", order = 3 },
            new Slot { nameKey = "roster.tesla", silhouetteKey = "demo.sil.slot1", hubKey = "demo.sil.03", order = 4 },
            new Slot { nameKey = "roster.mortar", silhouetteKey = "demo.sil.slot2", hubKey = "demo.sil.02", order = 5 },
            new Slot { nameKey = "roster.blackhole", silhouetteKey = "demo.sil.slot3", hubKey = "demo.sil.00", order = 6 },
        };

        public static readonly Slot[] Abilities =
        {
            new Slot { nameKey = "ability.tidalwall", silhouetteKey = "demo.sil.slot4", hubKey = "demo.sil.44", order = 1 },
            new Slot { nameKey = "ability.lightning", silhouetteKey = "demo.sil.slot5", hubKey = "demo.sil.06", order = 2 },
            new Slot { nameKey = "ability.reverse", silhouetteKey = "demo.sil.slot6", hubKey = "demo.sil.16", order = 3 },
        };
    }
}
