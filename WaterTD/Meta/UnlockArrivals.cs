/*
 * Tracks which turret and ability unlocks the player has already been shown. It does this by
 * storing string keys in save.kindUnlocksSeen. Owed returns bitmasks of unlocked kinds that are
 * neither granted on a fresh save nor already seen. Baseline runs once while
 * kindUnlocksBaselinePending is set and marks every kind owned at that point as seen, so those
 * kinds are never reported as owed. Each overload that takes a tree first resolves the owned
 * effects, and does nothing when DevUnlock.On is set.
 */
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Game;

namespace WaterTD.Meta
{
    // Seen keys are namespaced by what they name, so a turret and an
    // ability with the same kind number never collide.
    public static class UnlockArrivals
    {
        /// <summary>
        /// An enum converted to a string yields its member name, or the bare number when no member
        /// has that value.
        /// </summary>
        public static string Key(bool turret, int kind) => turret
            ? "turret." + (BuildableKind)kind
            : "ability." + (AbilityKind)kind;

        public static void Owed(SkillTreeAsset tree, SaveData save, out uint turrets, out uint abilities)
        {
            turrets = abilities = 0;
            if (tree == null || save == null || DevUnlock.On) return;
            Owed(SkillTree.Resolve(tree, save), save, out turrets, out abilities);
        }

        public static void Owed(SkillEffects owned, SaveData save, out uint turrets, out uint abilities)
        {
            turrets = abilities = 0;
            // Reports nothing while the save is read-only or the baseline is still pending. This
            // keeps unlocks from being flagged before Baseline has recorded them.
            if (save == null || save.readOnly || save.kindUnlocksBaselinePending) return;
            var fresh = SkillEffects.FreshSave;
            // Drops the kinds that a fresh save already unlocks. For example, owned 1011 with
            // fresh 0001 leaves 1010.
            turrets   = Unseen(owned.turretsUnlocked   & ~fresh.turretsUnlocked,   save, true);
            abilities = Unseen(owned.abilitiesUnlocked & ~fresh.abilitiesUnlocked, save, false);
        }

        /// <summary>
        /// Clears each set bit whose key appears in the seen list, and stops early once the mask is
        /// empty. An empty or null list returns the mask unchanged.
        /// </summary>
        static uint Unseen(uint mask, SaveData save, bool turret)
        {
            var seen = save.kindUnlocksSeen;
            if (mask != 0 && seen != null && seen.Count > 0)
                for (int k = 0; k < 32 && mask != 0; k++)
                    if ((mask & 1 << k) != 0 && seen.Contains(Key(turret, k)))
                        mask &= ~(1u << k);
            return mask;
        }

        public static bool Baseline(SkillTreeAsset tree, SaveData save)
        {
            if (tree == null || save == null || !save.kindUnlocksBaselinePending || DevUnlock.On)
                return false;
            return Baseline(SkillTree.Resolve(tree, save), save);
        }

        public static bool Baseline(SkillEffects owned, SaveData save)
        {
            if (save == null || !save.kindUnlocksBaselinePending) return false;
            // The flag is cleared before any marking happens. The method returns true even when no
            // bits were set, to report that the baseline pass ran.
            save.kindUnlocksBaselinePending = false;

            var fresh = SkillEffects.FreshSave;
            uint turrets   = owned.turretsUnlocked   & ~fresh.turretsUnlocked;
            uint abilities = owned.abilitiesUnlocked & ~fresh.abilitiesUnlocked;
            for (int k = 0; k < 32; k++)
            {
                if ((turrets   & 1 << k) != 0) MarkSeen(save, true,  k);
                if ((abilities & 1 << k) != 0) MarkSeen(save, false, k);
            }
            return true;
        }

        /// <summary>
        /// Creates the list on first use. Returns true only when the key is new. Kinds outside 0 to
        /// 31 are rejected, which matches the 32-bit unlock masks.
        /// </summary>
        public static bool MarkSeen(SaveData save, bool turret, int kind)
        {
            if (save == null || kind < 0 || kind >= 32) return false;
            save.kindUnlocksSeen ??= new System.Collections.Generic.List<string>();
            string key = Key(turret, kind);
            if (save.kindUnlocksSeen.Contains(key)) return false;
            save.kindUnlocksSeen.Add(key);
            return true;
        }
    }
}
