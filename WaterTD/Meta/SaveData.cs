using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Meta {
    // The on-disk progress record. [Serializable] + JsonUtility lets
    // SaveStore move it to and from save.json without a third-party parser.
    [Serializable]
    public class SaveData {
        public const int CurrentVersion = 3;

        // The layout tree version this file was written with. A higher one than
        // this build knows makes the loaded save read-only.
        public int lastTreeVersion;

        public int version = CurrentVersion;
        public int basicPoints;
        public int clearPoints;
        public int perfectPoints;
        /// <summary>
        /// A new save starts with empty lists, never null. Find, NodeRanks and AnyLevelCleared use
        /// them without a null check.
        /// </summary>
        public List<LevelRecord> levels = new List<LevelRecord>();
        public List<NodePurchase> nodes = new List<NodePurchase>();
        // Ids of tutorial hints already shown.
        public List<string> hintsSeen = new List<string>();
        public List<string> abilitySpecPicks = new List<string>();
        public bool tutorialDone;
        public bool everWonWithOneTurret;
        public bool everWonCloseCall;
        public bool everWonWithoutAbility;
        public bool everLostTurretToWater;
        // Set on load when the file had no key for the matching list yet.
        public bool unlocksBaselinePending;
        public bool challengeUnlocksBaselinePending;
        public bool kindUnlocksBaselinePending;
        public List<string> unlocksSeen = new List<string>();
        public List<string> challengeUnlocksSeen = new List<string>();
        public List<string> kindUnlocksSeen = new List<string>();
        public bool challengeRewardsBackfilled;
        // Saved layouts, one per level.
        public List<Game.SavedLayout> layouts = new List<Game.SavedLayout>();

        // The saved layout for a level, or null.
        public Game.SavedLayout LayoutFor(string levelName) {
            if (layouts == null || string.IsNullOrEmpty(levelName)) return null;
            return layouts.Find(l => l != null && l.levelName == levelName);
        }

        // One layout per level: the last one saved is the one to use.
        public void SetLayout(Game.SavedLayout layout) {
            if (layout == null || string.IsNullOrEmpty(layout.levelName)) return;
            if (layouts == null) layouts = new List<Game.SavedLayout>();
            // Drops null entries and any earlier layout for the same level, so at most one per
            // level remains.
            layouts.RemoveAll(l => l == null || l.levelName == layout.levelName);
            layouts.Add(layout);
        }

        // Set when the file on disk is from a newer build or could not be opened:
        // SaveStore then writes nothing over it. Never written out.
        [NonSerialized] public bool readOnly;
        // The file could not be opened this session; it is still there, so nothing
        // writes over it. Never written out.
        [NonSerialized] public bool locked;

        // Any level record or any points.
        public bool HasProgress =>
            (levels != null && levels.Count > 0) ||
            basicPoints > 0 || clearPoints > 0 || perfectPoints > 0;
        public bool ShowTutorial => !tutorialDone;

        /// <summary>
        /// The shorter overloads default perfect to false, kills to 0 and lost to !won.
        /// </summary>
        public void RecordAttempt(string levelName, bool won)
            => RecordAttempt(levelName, won, false);

        public void RecordAttempt(string levelName, bool won, bool perfect)
            => RecordAttempt(levelName, won, perfect, 0);

        public void RecordAttempt(string levelName, bool won, bool perfect, int kills)
            => RecordAttempt(levelName, won, perfect, kills, !won);

        /// <summary>
        /// cleared and perfect only ever turn on, and perfect needs a win. bestKills keeps the
        /// highest, so a best of 30 stays 30 after a run of 25. lost is separate from won, so an
        /// abandon can record neither.
        /// </summary>
        public void RecordAttempt(string levelName, bool won, bool perfect, int kills, bool lost) {
            LevelRecord record = Find(levelName) ?? Add(levelName);
            record.attempts++;
            record.cleared |= won;
            record.perfect |= won && perfect;
            record.bestKills = Math.Max(record.bestKills, kills);
            if (lost) record.losses++;
        }

        // Keeps a hand-edited save from going negative and staying negative.
        public void ClampPools() {
            if (basicPoints < 0) basicPoints = 0;
            if (clearPoints < 0) clearPoints = 0;
            if (perfectPoints < 0) perfectPoints = 0;
            // Negative ranks and level counters are set to 0 as well.
            if (nodes != null) foreach (NodePurchase p in nodes) if (p != null && p.ranks < 0) p.ranks = 0;
            if (levels != null) foreach (LevelRecord l in levels) if (l != null) {
                if (l.attempts < 0) l.attempts = 0;
                if (l.bestKills < 0) l.bestKills = 0;
                if (l.losses < 0) l.losses = 0;
            }
        }

        public bool IsCleared(string levelName) => Find(levelName)?.cleared ?? false;
        // Any level ever won, perfect included.
        public bool AnyLevelCleared() {
            foreach (LevelRecord r in levels) if (r != null && (r.cleared || r.perfect)) return true;
            return false;
        }
        public bool IsPerfect(string levelName) => Find(levelName)?.perfect ?? false;
        public bool IsChallengeCleared(string levelName, string id) => Find(levelName)?.challengesCleared?.Contains(id) ?? false;
        public bool IsChallengePerfect(string levelName, string id) => Find(levelName)?.challengesPerfected?.Contains(id) ?? false;
        public bool AnyChallengePerfect(string levelName) {
            List<string> list = Find(levelName)?.challengesPerfected;
            return list != null && list.Count > 0;
        }
        public void RecordChallengeWin(string levelName, string id, bool perfect) {
            if (string.IsNullOrEmpty(id)) return;
            LevelRecord record = Find(levelName) ?? Add(levelName);
            // Created on demand for records that lack the lists. A perfect win is also added as a
            // clear, and no id is added twice.
            record.challengesCleared ??= new List<string>();
            record.challengesPerfected ??= new List<string>();
            if (!record.challengesCleared.Contains(id)) record.challengesCleared.Add(id);
            if (perfect && !record.challengesPerfected.Contains(id)) record.challengesPerfected.Add(id);
        }
        public int Attempts(string levelName) => Find(levelName)?.attempts ?? 0;
        public int BestKills(string levelName) => Find(levelName)?.bestKills ?? 0;

        /// <summary>
        /// 0 for a node never bought.
        /// </summary>
        public int NodeRanks(string nodeId) =>
            nodes.Find(n => n.nodeId == nodeId)?.ranks ?? 0;

        public void AddNodeRank(string nodeId) {
            NodePurchase p = nodes.Find(n => n.nodeId == nodeId);
            // A first purchase creates the entry at 0, and the increment makes it 1.
            if (p == null) { p = new NodePurchase { nodeId = nodeId }; nodes.Add(p); }
            p.ranks++;
        }

        /// <summary>
        /// Null for an unknown level; the first match wins.
        /// </summary>
        public LevelRecord Find(string levelName) =>
            levels.Find(r => r.levelName == levelName);

        /// <summary>
        /// Appends without a duplicate check; callers look up with Find first.
        /// </summary>
        LevelRecord Add(string levelName) {
            LevelRecord r = new LevelRecord { levelName = levelName };
            levels.Add(r);
            return r;
        }
    }
}
