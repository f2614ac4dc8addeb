/*
 * Decides which specialization of an unlocked ability is in effect, from the skill tree and the
 * save. A spec is a tree node with an ability-spec effect whose prereqId is the ability's unlock
 * node. Pick stores the choice in SaveData.abilitySpecPicks, keeping one entry per unlock. Active
 * reads that choice back and treats the unlock id itself as a choice of the plain ability.
 * OptionsFor builds the toggle list from the same helpers.
 */
using System.Collections.Generic;
using WaterTD.Game;

namespace WaterTD.Meta
{
    public static class AbilitySpecs
    {
        public static bool IsAbilitySpec(SkillEffectKind k) =>
            k == SkillEffectKind.FireballTwinCharge
         || k == SkillEffectKind.FireballMeteor
         || k == SkillEffectKind.FrostWallGlacier
         || k == SkillEffectKind.LightningStorm
         || k == SkillEffectKind.LightningBall
         || k == SkillEffectKind.ReverseUndertow;

        /// <summary>
        /// Returns spec children of unlockId that have at least one rank, in tree order; a null
        /// tree, node list or save gives an empty list.
        /// </summary>
        public static List<SkillNode> OwnedSpecsOf(SkillTreeAsset t, SaveData s, string unlockId)
        {
            var result = new List<SkillNode>();
            if (t == null || t.nodes == null || s == null) return result;
            foreach (var n in t.nodes)
                if (n != null && n.prereqId == unlockId && IsAbilitySpec(n.effect)
                    && s.NodeRanks(n.id) > 0)
                    result.Add(n);
            return result;
        }

        public static string Active(SkillTreeAsset t, SaveData s, string unlockId) =>
            Active(t, s, unlockId, null);

        public static string Active(SkillTreeAsset t, SaveData s, string unlockId, string preview)
        {
            if (preview != null)
            {
                var pn = t?.Find(preview);
                // A preview id wins even if the spec is not owned, as long as it really is a spec
                // of this unlock.
                if (pn != null && pn.prereqId == unlockId && IsAbilitySpec(pn.effect)) return preview;
            }
            var owned = OwnedSpecsOf(t, s, unlockId);
            if (owned.Count == 0) return null;
            // Null means the plain ability: it is chosen only when the unlock id itself is stored
            // as a pick and the tree offers two or more specs.
            if (s.abilitySpecPicks.Contains(unlockId) && HasToggle(t, unlockId)) return null;
            foreach (var n in owned)
                if (s.abilitySpecPicks.Contains(n.id)) return n.id;
            // Without a stored pick, the first owned spec in tree order is active.
            return owned[0].id;
        }

        public static void Pick(SaveData s, SkillTreeAsset t, string specNodeId)
        {
            string unlock = IsAbilityUnlock(t, specNodeId) ? specNodeId : UnlockOf(t, specNodeId);
            if (unlock == null) return;
            // Dropping the unlock and every spec of the same unlock leaves one pick per ability;
            // e.g. picks [S1] then Pick(S2) leaves [S2], and a later Pick(U) leaves [U].
            s.abilitySpecPicks.RemoveAll(id => id == specNodeId || id == unlock
                                                || UnlockOf(t, id) == unlock);
            s.abilitySpecPicks.Add(specNodeId);
        }

        public static bool HasToggle(SkillTreeAsset t, string unlockId)
        {
            if (t == null || t.nodes == null) return false;
            int n = 0;
            foreach (var node in t.nodes)
                if (node != null && node.prereqId == unlockId && IsAbilitySpec(node.effect)
                    && ++n >= 2) return true;
            return false;
        }

        public static List<AbilitySpecOption> OptionsFor(SkillTreeAsset t, SaveData s,
                                                         WaterTD.Abilities.AbilityKind kind)
        {
            string unlock = UnlockId(kind);
            var result = new List<AbilitySpecOption>();
            var owned = OwnedSpecsOf(t, s, unlock);
            // No list is built unless something is owned and the tree has at least two specs.
            if (owned.Count == 0 || !HasToggle(t, unlock)) return result;
            string active = Active(t, s, unlock);
            result.Add(new AbilitySpecOption
            {
                nodeId = unlock,
                icon16 = "ui.icon." + WaterTD.Buildables.Roster.Key(kind) + "_s",
                active = active == null,
                plain = true,
            });
            foreach (var n in owned)
                result.Add(new AbilitySpecOption
                {
                    nodeId = n.id, icon16 = n.icon, active = n.id == active,
                });
            return result;
        }

        public static bool IsAbilityUnlock(SkillTreeAsset t, string id) =>
            t?.Find(id)?.effect == SkillEffectKind.UnlockAbility;

        public static string UnlockId(WaterTD.Abilities.AbilityKind kind) =>
            "ability." + WaterTD.Buildables.Roster.Key(kind) + ".unlock";

        public static string UnlockOf(SkillTreeAsset t, string specNodeId)
        {
            var n = t?.Find(specNodeId);
            return n == null || !IsAbilitySpec(n.effect) ? null : n.prereqId;
        }
    }
}
