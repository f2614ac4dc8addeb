/*
 * Works out which Steam achievements a finished attempt, a save or a single purchase has earned,
 * and sends them through SteamService. ForAttempt reads one attempt's facts right after banking,
 * and ForSave re-derives what it can from the save alone. ForPurchase checks one skill purchase.
 * All three only collect ids, and Grant does the sending, which is skipped in demo mode. The
 * counting helpers for losses, purchased ranks, turret unlocks and challenge clears are shared, so
 * changing one rule changes every path that uses it.
 */
using System;
using System.Collections.Generic;
using WaterTD.Game;
using WaterTD.Steam;

namespace WaterTD.Meta
{
    /// <summary>Единый набор id ачивок Steam.</summary>
    public static class AchievementIds
    {
        /// <summary>
        /// Each value goes unchanged to SteamService.Unlock through Grant.
        /// </summary>
        public const string FIRST_PERFECT = "FIRST_PERFECT";
        public const string ALL_PERFECT = "ALL_PERFECT";
        public const string FIRST_SKILL = "FIRST_SKILL";
        public const string MAX_NODE = "MAX_NODE";
        public const string TEN_LOSSES = "TEN_LOSSES";
        public const string ONE_TURRET_WIN = "ONE_TURRET_WIN";
        public const string FIRST_CHALLENGE = "FIRST_CHALLENGE";
        public const string ALL_LAVA = "ALL_LAVA";
        public const string ALL_SWARM = "ALL_SWARM";
        public const string ALL_TURRETS = "ALL_TURRETS";
        public const string CLOSE_CALL = "CLOSE_CALL";
        public const string NO_ABILITY_WIN = "NO_ABILITY_WIN";
        public const string TURRET_UNDERMINED = "TURRET_UNDERMINED";
        /// <summary>Полный список id ачивок.</summary>
        public static List<string> All() => new List<string>
        {
            FIRST_PERFECT, ALL_PERFECT, FIRST_SKILL, MAX_NODE, TEN_LOSSES, ONE_TURRET_WIN,
            FIRST_CHALLENGE, ALL_LAVA, ALL_SWARM, ALL_TURRETS,
            CLOSE_CALL, NO_ABILITY_WIN, TURRET_UNDERMINED,
        };
    }

    /// <summary>Два слоя идемпотентной выдачи: <see cref="ForAttempt"/> после каждого бана
    /// (моментальные события попытки), <see cref="ForSave"/> по состоянию сейва —
    /// догоняет синглтоны сейва, которые победа обновила ПОСЛЕ выдачи по попытке.</summary>
    public static class Achievements
    {
        /// <summary>
        /// Threshold on the summed losses of all level records, not on the losses of one level.
        /// </summary>
        public const int LossesForTenLosses = 10;
        /// <summary>
        /// Challenge ids looked up in each level's cleared challenges for ALL_LAVA and ALL_SWARM.
        /// </summary>
        public const string LavaChallenge = "lava";
        public const string SwarmChallenge = "split";
        /// <summary>Ниже этого HP крепости попытка считается «на волоске» (CLOSE_CALL).</summary>
        public const float CloseCallHp = 10f;
        /// <summary>
        /// Strictly below: 10 HP is not a close call, 9.5 is.
        /// </summary>
        public static bool IsCloseCall(float hp) => hp < CloseCallHp;

        public static List<string> ForAttempt(SaveData saveAfterBank, AttemptFacts f,
                                              IReadOnlyList<string> campaignLevelNames = null)
        {
            var ids = new List<string>();
            // A null save yields no ids, even for facts that would not need it.
            if (saveAfterBank == null) return ids;

            if (f.won)
            {
                if (f.perfect) ids.Add(AchievementIds.FIRST_PERFECT);
                // Zero placed turrets also counts, since the check is at most one.
                if (f.turretsPlaced <= 1) ids.Add(AchievementIds.ONE_TURRET_WIN);
                if (AllPerfect(saveAfterBank, f, campaignLevelNames)) ids.Add(AchievementIds.ALL_PERFECT);
                // Any challenge win earns FIRST_CHALLENGE; the all-level challenge checks run only
                // on such a win and read the already banked save.
                if (!string.IsNullOrEmpty(f.challengeId))
                {
                    ids.Add(AchievementIds.FIRST_CHALLENGE);
                    if (ChallengeOnEveryLevel(saveAfterBank, campaignLevelNames, LavaChallenge))
                        ids.Add(AchievementIds.ALL_LAVA);
                    if (ChallengeOnEveryLevel(saveAfterBank, campaignLevelNames, SwarmChallenge))
                        ids.Add(AchievementIds.ALL_SWARM);
                }
                if (f.closeCall) ids.Add(AchievementIds.CLOSE_CALL);
                if (f.noAbilityCast) ids.Add(AchievementIds.NO_ABILITY_WIN);
            }

            // Undermined turrets and the loss total count whether or not the attempt was won.
            if (f.turretsUndermined > 0) ids.Add(AchievementIds.TURRET_UNDERMINED);

            if (Losses(saveAfterBank) >= LossesForTenLosses) ids.Add(AchievementIds.TEN_LOSSES);

            return ids;
        }

        public static List<string> ForSave(SaveData save, IReadOnlyList<string> campaignLevelNames,
                                            IReadOnlyDictionary<string, int> nodeCaps = null)
        {
            var ids = new List<string>();
            if (save == null) return ids;

            if (campaignLevelNames != null)
            {
                // all starts false for an empty list, so no levels never earns ALL_PERFECT; a null
                // or empty name also blocks it.
                bool any = false, all = campaignLevelNames.Count > 0;
                for (int i = 0; i < campaignLevelNames.Count; i++)
                {
                    string name = campaignLevelNames[i];
                    if (string.IsNullOrEmpty(name)) { all = false; continue; }
                    if (save.IsPerfect(name)) any = true; else all = false;
                    // A perfect challenge run counts toward FIRST_PERFECT but not toward
                    // ALL_PERFECT, which needs the plain perfect flag on every level.
                    if (save.AnyChallengePerfect(name)) any = true;
                }
                if (any) ids.Add(AchievementIds.FIRST_PERFECT);
                if (all) ids.Add(AchievementIds.ALL_PERFECT);
            }

            if (PurchasedRanks(save) >= 1) ids.Add(AchievementIds.FIRST_SKILL);

            if (Losses(save) >= LossesForTenLosses) ids.Add(AchievementIds.TEN_LOSSES);

            // These ever-flags on the save stand in for the attempt facts, so an achievement
            // missed by ForAttempt is still granted here.
            if (save.everWonWithOneTurret) ids.Add(AchievementIds.ONE_TURRET_WIN);
            if (save.everWonCloseCall) ids.Add(AchievementIds.CLOSE_CALL);
            if (save.everWonWithoutAbility) ids.Add(AchievementIds.NO_ABILITY_WIN);
            if (save.everLostTurretToWater) ids.Add(AchievementIds.TURRET_UNDERMINED);

            if (AnyChallengeCleared(save)) ids.Add(AchievementIds.FIRST_CHALLENGE);
            if (ChallengeOnEveryLevel(save, campaignLevelNames, LavaChallenge))
                ids.Add(AchievementIds.ALL_LAVA);
            if (ChallengeOnEveryLevel(save, campaignLevelNames, SwarmChallenge))
                ids.Add(AchievementIds.ALL_SWARM);

            // The cap dictionary's keys double as the list of tree node ids.
            if (nodeCaps != null && OwnsEveryTurret(save, nodeCaps.Keys)) ids.Add(AchievementIds.ALL_TURRETS);

            // MAX_NODE is added at most once: the loop stops at the first saved node that is in
            // the cap table and maxes its skill.
            if (nodeCaps != null && save.nodes != null)
                foreach (var p in save.nodes)
                    if (p != null && !string.IsNullOrEmpty(p.nodeId)
                        && nodeCaps.TryGetValue(p.nodeId, out int cap)
                        && MaxesASkill(p.nodeId, p.ranks, cap, nodeCaps.ContainsKey))
                    { ids.Add(AchievementIds.MAX_NODE); break; }

            return ids;
        }

        /// <summary>Точечная проверка одной покупки без полного <see cref="ForSave"/>.
        /// FIRST_SKILL — на первом ранге, кроме стартового набора; MAX_NODE — глубокий,
        /// максимальный по дефу ранг и без внутрисемейного преемника.</summary>
        public static List<string> ForPurchase(SaveData saveAfterBuy, string nodeId, int newRank,
                                               int cap, Func<string, bool> inTree = null,
                                               IEnumerable<string> treeIds = null)
        {
            var ids = new List<string>();
            if (saveAfterBuy == null || string.IsNullOrEmpty(nodeId)) return ids;
            // Exactly one purchased rank means this buy is the first, so later purchases do not
            // add it again; a second rank on a starting-kit node also counts as a first purchase.
            if (PurchasedRanks(saveAfterBuy) == 1) ids.Add(AchievementIds.FIRST_SKILL);
            if (inTree != null && MaxesASkill(nodeId, newRank, cap, inTree)) ids.Add(AchievementIds.MAX_NODE);
            // ALL_TURRETS is rechecked only when the bought node is a turret unlock.
            if (treeIds != null && IsTurretUnlock(nodeId) && OwnsEveryTurret(saveAfterBuy, treeIds))
                ids.Add(AchievementIds.ALL_TURRETS);
            return ids;
        }

        /// <summary>Идемпотентная отправка набора ачивок в Steam; в демо ничего не отправляется.</summary>
        public static void Grant(IEnumerable<string> ids)
        {
            if (ids == null || Demo.On) return;
            foreach (var id in ids)
                if (!string.IsNullOrEmpty(id)) SteamService.Unlock(id);
        }

        public static int Losses(SaveData save)
        {
            if (save == null || save.levels == null) return 0;
            int total = 0;
            foreach (var rec in save.levels)
                if (rec != null) total += rec.losses;
            // A negative sum is clamped to 0.
            return total < 0 ? 0 : total;
        }

        /// <summary>Все ранги сейва без стартового набора.</summary>
        public static int PurchasedRanks(SaveData save)
        {
            if (save == null || save.nodes == null) return 0;
            int n = 0;
            foreach (var p in save.nodes)
                if (p != null && p.ranks > 0) n += IsKit(p.nodeId) ? p.ranks - 1 : p.ranks;
            return n;
        }

        /// <summary>Узел выучен до дефа: критерий ачивки MAX_NODE.</summary>
        public static bool MaxesANode(int ranks, int cap) => cap > 1 && ranks >= cap;

        /// <summary>Выучено до дефа И у семейства нет следующего тира в дереве.</summary>
        public static bool MaxesASkill(string nodeId, int ranks, int cap, Func<string, bool> inTree)
        {
            // Single-rank nodes (cap 1) never count; e.g. ranks 3 with cap 3 passes, while ranks 2
            // with cap 3 does not.
            if (!MaxesANode(ranks, cap) || string.IsNullOrEmpty(nodeId)) return false;
            // Builds the id of the same family's next tier; if the tree contains it, maxing this
            // tier does not finish the family, so there is no MAX_NODE.
            string nextTier = SkillTree.TierId(SkillTree.FamilyOf(nodeId), SkillTree.TierOf(nodeId) + 1);
            return !inTree(nextTier);
        }

        /// <summary>
        /// Ordinal prefix and suffix match, so any id shaped like turret.X.unlock counts.
        /// </summary>
        public static bool IsTurretUnlock(string nodeId) =>
            !string.IsNullOrEmpty(nodeId) && nodeId.StartsWith("turret.", StringComparison.Ordinal)
            && nodeId.EndsWith(".unlock", StringComparison.Ordinal);

        public static bool OwnsEveryTurret(SaveData save, IEnumerable<string> treeIds)
        {
            if (save == null || save.nodes == null || treeIds == null) return false;
            int turrets = 0;
            foreach (var id in treeIds)
                if (IsTurretUnlock(id))
                {
                    turrets++;
                    if (save.NodeRanks(id) < 1) return false;
                }
            // A tree with no turret unlock ids returns false rather than a vacuous true.
            return turrets > 0;
        }

        public static bool AnyChallengeCleared(SaveData save)
        {
            if (save == null || save.levels == null) return false;
            foreach (var rec in save.levels)
                if (rec != null && rec.challengesCleared != null && rec.challengesCleared.Count > 0)
                    return true;
            return false;
        }

        /// <summary>Каждый уровень кампании с <paramref name="challengeId"/> в
        /// challengesCleared; пустой или с пустыми именами список никогда не даёт true.</summary>
        public static bool ChallengeOnEveryLevel(SaveData save, IReadOnlyList<string> names,
                                                  string challengeId)
        {
            if (save == null || names == null || names.Count == 0 || string.IsNullOrEmpty(challengeId))
                return false;
            for (int i = 0; i < names.Count; i++)
                if (string.IsNullOrEmpty(names[i]) || !save.IsChallengeCleared(names[i], challengeId))
                    return false;
            return true;
        }

        static bool IsKit(string nodeId)
        {
            // Linear scan of SkillTree.StartingKit with exact string comparison.
            foreach (var kit in SkillTree.StartingKit)
                if (kit == nodeId) return true;
            return false;
        }

        /// <summary>Сумма всех рангов сейва (включает стартовый набор).</summary>
        public static int TotalRanks(SaveData save)
        {
            if (save == null || save.nodes == null) return 0;
            int n = 0;
            foreach (var p in save.nodes)
                if (p != null) n += p.ranks;
            return n;
        }

        static bool AllPerfect(SaveData save, AttemptFacts f, IReadOnlyList<string> names)
        {
            // With level names given, every named level must have the perfect flag.
            if (names != null && names.Count > 0)
            {
                foreach (var name in names)
                    if (!save.IsPerfect(name)) return false;
                return true;
            }
            // Without names, the count of perfect level records is compared with f.totalLevels;
            // e.g. 5 levels and 5 perfect records pass, and a total of 0 never does.
            if (f.totalLevels <= 0) return false;
            int perfect = 0;
            if (save.levels != null)
                foreach (var rec in save.levels)
                    if (rec != null && rec.perfect) perfect++;
            return perfect >= f.totalLevels;
        }
    }
}
