/*
 * Pins the meta-progression rules using small trees and saves built in each test: buying skill
 * ranks from the basic or clear pool, prerequisite gates, player respecs, version reconciliation
 * and their refunds, save-file recovery and read-only loads, boot slot choice, point banking,
 * unlock arrivals and attempt achievements. Each test builds its SkillTreeAsset or SaveData in
 * memory, calls the static rule, then checks the save's points and ranks, so every expected number
 * traces back to prices written in the test. The save-file tests write real files under a fresh
 * temp directory and read, through TakeNotice, the notice SaveStore leaves after each load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Game;
using WaterTD.Meta;
using Xunit;

namespace WaterTD.Tests
{
    // Reconciling a newer tree raises SaveStore's notice: one at a time with the save tests.
    [Collection("engine")]
    public class SkillTreeRulesTests
    {
        /// <summary>
        /// Each helper makes the price of one rank; a listed node holds one entry per rank, so two
        /// entries make a node that is maxed after two buys.
        /// </summary>
        static RankCost Basic(int n) => new RankCost { kind = CostKind.Basic, amount = n };
        static RankCost Clear(int n) => new RankCost { kind = CostKind.Clear, amount = n };

        // A root node's empty prereq is "", as the asset writes it.
        static SkillNode Node(string id, string prereq = "", params RankCost[] costs)
            => new SkillNode { id = id, prereqId = prereq, role = NodeRole.Stat, rankCosts = costs };

        /// <summary>
        /// Builds the tree in memory; its version is what ReconcileVersion compares with a save's
        /// lastTreeVersion, and 47 serves as the current tree throughout.
        /// </summary>
        static SkillTreeAsset Tree(int version, params SkillNode[] nodes)
        {
            var t = ScriptableObject.CreateInstance<SkillTreeAsset>();
            t.treeVersion = version;
            t.nodes = nodes;
            return t;
        }

        [Fact]
        public void TryBuyPaysFromTheRightPoolAndRefusesWhenShortOrMaxed()
        {
            // Node a sells two ranks, at 3 then 5 basic points, and c sells one rank at 1 clear
            // point; the save starts with 7 basic points and no clear points.
            var t = Tree(47, Node("a", "", Basic(3), Basic(5)), Node("c", "", Clear(1)));
            var s = new SaveData { basicPoints = 7 };

            // 7 - 3 leaves 4, and each refused buy below must leave both the points and the rank
            // untouched.
            Assert.True(SkillTree.TryBuy(t, s, "a"));
            Assert.Equal(4, s.basicPoints);
            Assert.Equal(1, s.NodeRanks("a"));
            Assert.False(SkillTree.TryBuy(t, s, "a"));          // the second rank costs 5
            Assert.Equal(4, s.basicPoints);
            Assert.Equal(1, s.NodeRanks("a"));
            Assert.False(SkillTree.TryBuy(t, s, "c"));          // basic points don't buy a clear price

            // With 10 basic points the second rank of a costs 5, leaving the 5 checked below, and
            // the single clear point pays for c.
            s.basicPoints = 10;
            s.clearPoints = 1;
            Assert.True(SkillTree.TryBuy(t, s, "a"));
            Assert.True(SkillTree.TryBuy(t, s, "c"));
            Assert.Equal(0, s.clearPoints);
            Assert.False(SkillTree.TryBuy(t, s, "a"));          // maxed
            Assert.Equal(5, s.basicPoints);
            // An id missing from the tree is refused like any other failed buy.
            Assert.False(SkillTree.TryBuy(t, s, "nope"));
        }

        [Fact]
        public void TryBuyWaitsForEveryPrereqAndForAMaxedGateToBeFull()
        {
            // gated needs a at full rank, second needs both a and b through prereq2Id, and b needs
            // a; since a has two ranks it can be owned without being maxed.
            var gated = Node("gated", "a", Basic(1));
            gated.prereqMaxed = true;
            var second = Node("second", "a", Basic(1));
            second.prereq2Id = "b";
            var t = Tree(47, Node("a", "", Basic(1), Basic(1)), Node("b", "a", Basic(1)), gated, second);
            var s = new SaveData { basicPoints = 100 };

            // Nothing is owned yet, so b fails both through TryBuy and through PrereqsMet
            // directly.
            Assert.False(SkillTree.TryBuy(t, s, "b"));
            Assert.False(SkillTree.PrereqsMet(t, s, t.Find("b")));
            Assert.True(SkillTree.TryBuy(t, s, "a"));
            Assert.False(SkillTree.TryBuy(t, s, "gated"));      // a is owned, not maxed
            Assert.False(SkillTree.TryBuy(t, s, "second"));     // b is still missing
            Assert.True(SkillTree.TryBuy(t, s, "b"));
            Assert.True(SkillTree.TryBuy(t, s, "second"));
            // This second rank maxes a, which opens gated; five buys at 1 point each cost 5 of the
            // 100.
            Assert.True(SkillTree.TryBuy(t, s, "a"));
            Assert.True(SkillTree.TryBuy(t, s, "gated"));
            Assert.Equal(100 - 5, s.basicPoints);
        }

        [Fact]
        public void PlayerRespecHandsBackWhatWasPaidLessTheLossAndKeepsTheKit()
        {
            // A curve node prices its ranks from a base and a growth rather than a list: 10, then
            // 12.5 and 15.625, which the paid total counts as 13 and 16.
            var curve = new SkillNode { id = "curve", prereqId = "", role = NodeRole.Stat, curveKind = CostKind.Basic,
                                        curveBase = 10f, curveGrowth = 1.25f, curveRanks = 5 };
            // turret.auto.unlock, priced at 0, is the starting kit that EnsureStartingKit grants
            // and a respec keeps.
            var t = Tree(47, Node("turret.auto.unlock", "", Basic(0)), Node("a", "", Basic(10), Basic(20)),
                         Node("c", "", Clear(1)), curve);
            var s = new SaveData { basicPoints = 1000, clearPoints = 1 };
            SkillTree.EnsureStartingKit(t, s);
            foreach (string id in new[] { "a", "a", "c", "curve", "curve", "curve" })
                Assert.True(SkillTree.TryBuy(t, s, id));
            int paid = 1000 - s.basicPoints;                    // 30 for a, 10 + 13 + 16 on the curve

            // Buying left 931 basic and 0 clear; the refund returns all 69 basic and the 1 clear,
            // then takes RespecLoss from the basic side, so 931 + 69 - 7 gives 993.
            SkillTree.RespecRefund r = SkillTree.PlayerRespec(t, s);

            Assert.Equal(69, paid);
            Assert.Equal(paid, r.basic);
            Assert.Equal(1, r.clear);
            Assert.Equal(SkillTree.RespecLoss(paid), r.lost);
            Assert.Equal(7, r.lost);
            Assert.Equal(1000 - r.lost, s.basicPoints);
            Assert.Equal(1, s.clearPoints);
            // Only the kit's node is left in the save, still at rank 1.
            Assert.Single(s.nodes);
            Assert.Equal(1, s.NodeRanks("turret.auto.unlock"));
            Assert.False(SkillTree.PlayerRespec(t, s).Any);      // the kit alone refunds nothing
        }

        [Fact]
        public void ReconcileRefusesANewerTreeAndRespecsAnOlderOneAtThePricesPaid()
        {
            // laser.count sells three ranks at 1 point each in this tree.
            var t = Tree(47, Node("turret.auto.unlock", "", Basic(0)), Node("laser.count", "", Basic(1), Basic(1), Basic(1)));

            // lastTreeVersion 48 is newer than this tree's 47.
            var newer = new SaveData { lastTreeVersion = 48 };
            newer.AddNodeRank("laser.count");
            // A newer tree is refused: the save turns read-only and keeps its ranks as they were.
            Assert.False(SkillTree.ReconcileVersion(t, newer));
            Assert.True(newer.readOnly);
            Assert.Equal(1, newer.NodeRanks("laser.count"));

            // Tree 46 sold laser.count at 100 then 125; today's price does not matter.
            var older = new SaveData { lastTreeVersion = 46 };
            older.AddNodeRank("laser.count");
            older.AddNodeRank("laser.count");
            // At this tree's price the two ranks would refund only 2, but the refund is 100 + 125;
            // reconcile then clears the ranks, grants the kit node and stamps the save with
            // version 47.
            Assert.True(SkillTree.ReconcileVersion(t, older));
            Assert.Equal(225, older.basicPoints);
            Assert.Equal(0, older.NodeRanks("laser.count"));
            Assert.Equal(1, older.NodeRanks("turret.auto.unlock"));
            Assert.Equal(47, older.lastTreeVersion);
            Assert.False(SkillTree.ReconcileVersion(t, older));   // settled: nothing more to do
        }

        [Fact]
        public void RanksPastTheCapAreRefundedAtTheDefaultTreesPrice()
        {
            // auto.pierce is a curve family in the default tree (first 1, growth 1.25);
            // flame.count is listed, so its extra ranks refund at the node's last row.
            var t = Tree(47, Node("auto.pierce", "", Basic(1), Basic(2)), Node("flame.count", "", Basic(10), Basic(13)));
            // The save's version matches the tree, so only the rank cap is at work: 4 ranks of
            // auto.pierce and 3 of flame.count, against a cap of 2 each.
            var s = new SaveData { lastTreeVersion = 47 };
            s.nodes.Add(new NodePurchase { nodeId = "auto.pierce", ranks = 4 });
            s.nodes.Add(new NodePurchase { nodeId = "flame.count", ranks = 3 });

            Assert.True(SkillTree.RefundRanksAboveMax(t, s));

            // Ranks three and four of auto.pierce refund at CurveCost indices 2 and 3, the curve
            // counted from rank zero, and the basic total is that curve sum plus 13 for the one
            // extra flame.count rank.
            int curve = SkillNode.CurveCost(1f, 1.25f, 2) + SkillNode.CurveCost(1f, 1.25f, 3);
            Assert.Equal(curve + 13, s.basicPoints);
            Assert.Equal(2, s.NodeRanks("auto.pierce"));
            Assert.Equal(2, s.NodeRanks("flame.count"));
            // A null each list marks a curve family in the default price table; GeoSum(1.2, 3)
            // adds 1, 1.2 and 1.44 to 3.64, checked to four places.
            Assert.Null(DefaultSkillTree.Prices["auto.pierce"].each);
            Assert.Equal(4, DefaultSkillTree.Prices["auto.pierce.t2"].At(0));   // a later tier starts four times higher
            Assert.Equal(20, DefaultSkillTree.Prices["flame.count"].At(3));
            Assert.Equal(1f + 1.2f + 1.44f, DefaultSkillTree.GeoSum(1.2f, 3), 4);
        }
    }

    [Collection("engine")]
    public class SaveFileTests
    {
        /// <summary>
        /// Each call gives a new empty directory, so the corrupt-file counts below see only this
        /// test's files.
        /// </summary>
        static string Fresh() => Path.Combine(TempDir.Make(), "save-test.json");

        [Fact]
        public void ADamagedSaveFallsBackToItsBackupAndIsKeptAside()
        {
            // Each save test gives the engine a fresh directory of its own.
            Engine.SetPaths(TempDir.Make());
            string path = Fresh();
            // The result is dropped: the call only empties any leftover notice, so the later
            // TakeNotice reports this load.
            SaveStore.TakeNotice();
            File.WriteAllText(path, "{ not json");
            // The main file cannot be parsed, and the backup holds a valid save with 12 basic
            // points.
            File.WriteAllText(SaveStore.BackupPath(path), JsonUtility.ToJson(new SaveData { basicPoints = 12 }));

            SaveData s = SaveStore.Load(path);

            Assert.Equal(12, s.basicPoints);
            Assert.False(s.readOnly);
            Assert.Equal(SaveStore.Notice.RestoredBackup, SaveStore.TakeNotice());
            // The damaged main file is moved aside under a save-test.json.corrupt-* name rather
            // than deleted.
            Assert.False(File.Exists(path));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "save-test.json.corrupt-*"));

            // Both damaged: a fresh game, and both files still kept.
            File.WriteAllText(path, "");
            File.WriteAllText(SaveStore.BackupPath(path), "[]x");
            // Both files fail to parse, so Load returns a new save with no progress.
            SaveData fresh = SaveStore.Load(path);
            Assert.False(fresh.HasProgress);
            Assert.Equal(SaveStore.Notice.StartedFresh, SaveStore.TakeNotice());
            // Three files are kept aside: the main file from the first load, and both the main
            // file and the backup from this one.
            Assert.Equal(3, Directory.GetFiles(Path.GetDirectoryName(path), "*.corrupt-*").Length);
        }

        [Fact]
        public void ASaveFromANewerBuildLoadsReadOnlyAndIsNeverWrittenOver()
        {
            Engine.SetPaths(TempDir.Make());
            string path = Fresh();
            SaveStore.TakeNotice();
            // Version 99 is above what this build reads.
            string text = JsonUtility.ToJson(new SaveData { version = 99, basicPoints = 5 });
            File.WriteAllText(path, text);

            SaveData s = SaveStore.Load(path);

            Assert.True(s.readOnly);
            Assert.Equal(SaveStore.Notice.NewerVersion, SaveStore.TakeNotice());
            // A copy of the newer save is kept beside it, with its version as the suffix.
            Assert.True(File.Exists(path + ".v99"));
            s.basicPoints = 500;
            // Save refuses a read-only save and leaves the file's text exactly as it was written.
            Assert.False(SaveStore.Save(path, s));
            Assert.Equal(text, File.ReadAllText(path));

            // A tree newer than this build's is refused the same way.
            File.WriteAllText(path, JsonUtility.ToJson(new SaveData { lastTreeVersion = 48 }));
            Assert.True(SaveStore.Load(path).readOnly);
        }

        /// <summary>
        /// A slot summary stamped minutesAgo minutes before now, so that filled slots can be
        /// ordered by age.
        /// </summary>
        static SaveSlots.Summary Slot(int slot, SaveSlots.State state, int minutesAgo)
            => new SaveSlots.Summary { slot = slot, state = state, written = DateTime.Now.AddMinutes(-minutesAgo) };

        [Fact]
        public void BootSlotKeepsAnActiveSlotInUseElseTakesTheLatestFilledOne()
        {
            // Slot 1 is empty, slot 2 was written 30 minutes ago and slot 3 five minutes ago.
            var all = new[] { Slot(1, SaveSlots.State.Empty, 0), Slot(2, SaveSlots.State.Filled, 30), Slot(3, SaveSlots.State.Filled, 5) };
            // Active slot 1 is empty, so boot falls to the latest filled slot, 3; active slot 2 is
            // filled and is kept.
            Assert.Equal(3, SaveSlots.BootSlot(1, all));
            Assert.Equal(2, SaveSlots.BootSlot(2, all));
            all[0].state = SaveSlots.State.Damaged;
            Assert.Equal(1, SaveSlots.BootSlot(1, all));              // a damaged file is still this slot's
            var empty = new[] { Slot(1, SaveSlots.State.Empty, 0), Slot(2, SaveSlots.State.Empty, 0), Slot(3, SaveSlots.State.Empty, 0) };
            // With every slot empty, an active slot that is in range is still kept.
            Assert.Equal(2, SaveSlots.BootSlot(2, empty));
            Assert.Equal(1, SaveSlots.BootSlot(7, empty));            // out of range clamps to the first
        }
    }

    public class ProgressRulesTests
    {
        [Fact]
        public void BankPaysEachLumpOnceAndRoutesAChallengeToItsOwnRecord()
        {
            var s = new SaveData();
            var lava = new ChallengeDef { id = "lava" };
            // Before any attempt the first-attempt bonus is owed in full; after the first banked
            // attempt it drops to 0.
            Assert.Equal(5, PointIncome.FirstAttemptBonusFor(s, "L1", 5));

            // With the first flag false this banks a loss: 3 basic points and one loss on L1's
            // record.
            PointIncome.Bank(s, "L1", false, false, 3);
            Assert.Equal(0, PointIncome.FirstAttemptBonusFor(s, "L1", 5));
            Assert.Equal(1, s.Find("L1").losses);
            PointIncome.Bank(s, "L1", false, false, 0, abandoned: true);
            Assert.Equal(1, s.Find("L1").losses);                      // an abandon is no loss

            // Three wins at 4 basic points each bring basic to 3 + 12, while the clear lump comes
            // once with the first win and the perfect lump once with the first perfect win.
            PointIncome.Bank(s, "L1", true, false, 4);
            PointIncome.Bank(s, "L1", true, true, 4);
            PointIncome.Bank(s, "L1", true, true, 4);
            Assert.Equal((3 + 12, 1, 1), (s.basicPoints, s.clearPoints, s.perfectPoints));

            Assert.Equal(7, PointIncome.ChallengeRewardFor(s, "L2", true, lava, 7));
            // The challenge win lands on L2's challenge record, not on its plain clear, yet it
            // still adds one clear and one perfect point, bringing each to 2.
            PointIncome.Bank(s, "L2", true, true, 0, challenge: lava);
            Assert.False(s.IsCleared("L2"));
            Assert.True(s.IsChallengePerfect("L2", "lava"));
            Assert.Equal((2, 2), (s.clearPoints, s.perfectPoints));
            Assert.Equal(0, PointIncome.ChallengeRewardFor(s, "L2", true, lava, 7));
            Assert.Equal((0, 0), PointIncome.LumpsFor(s, "L2", true, true, new ChallengeDef { id = "" }));
        }

        [Fact]
        public void ChallengeRewardsAreBackfilledOncePerSave()
        {
            // The asset's name serves as the level id: L1, paying 6 points per challenge.
            var level = ScriptableObject.CreateInstance<LevelAsset>();
            level.name = "L1";
            level.challengeReward = 6;
            var s = new SaveData();
            // Two of the three challenges are won on L1; tall is not.
            s.RecordChallengeWin("L1", "lava", false);
            s.RecordChallengeWin("L1", "split", false);
            var challenges = new[] { new ChallengeDef { id = "lava" }, new ChallengeDef { id = "split" }, new ChallengeDef { id = "tall" } };

            // Two wins at 6 points each give 12; a second backfill on the same save pays nothing,
            // leaving 12 basic points.
            Assert.Equal(12, PointIncome.BackfillChallengeRewards(s, new[] { level }, challenges));
            Assert.Equal(0, PointIncome.BackfillChallengeRewards(s, new[] { level }, challenges));
            Assert.Equal(12, s.basicPoints);
        }

        [Fact]
        public void UnlockArrivalsOweOnlyNewKindsNotSeenAndBaselineMarksTheOldOnes()
        {
            // owned starts from a fresh save's kit and adds Laser and Lightning.
            SkillEffects owned = SkillEffects.FreshSave;
            owned.UnlockTurret(BuildableKind.Laser);
            owned.UnlockAbility(AbilityKind.Lightning);
            var s = new SaveData();

            // Owed sets one bit per kind, at 1 << kind, for each owned kind not yet seen.
            UnlockArrivals.Owed(owned, s, out uint turrets, out uint abilities);
            Assert.Equal(1u << (int)BuildableKind.Laser, turrets);     // the fresh kit is never owed
            Assert.Equal(1u << (int)AbilityKind.Lightning, abilities);

            // MarkSeen returns true when it newly marks a kind and false when the kind was already
            // seen.
            Assert.True(UnlockArrivals.MarkSeen(s, true, (int)BuildableKind.Laser));
            Assert.False(UnlockArrivals.MarkSeen(s, true, (int)BuildableKind.Laser));
            UnlockArrivals.Owed(owned, s, out turrets, out abilities);
            Assert.Equal(0u, turrets);
            Assert.Equal(1u << (int)AbilityKind.Lightning, abilities);

            // An old save: what it already owned is taken as seen, and nothing is owed before that.
            var old = new SaveData { kindUnlocksBaselinePending = true };
            // While the baseline is pending Owed reports nothing; Baseline marks the owned kinds
            // as seen and returns true only on its first call.
            UnlockArrivals.Owed(owned, old, out turrets, out abilities);
            Assert.Equal((0u, 0u), (turrets, abilities));
            Assert.True(UnlockArrivals.Baseline(owned, old));
            Assert.False(UnlockArrivals.Baseline(owned, old));
            UnlockArrivals.Owed(owned, old, out turrets, out abilities);
            Assert.Equal((0u, 0u), (turrets, abilities));
        }

        [Fact]
        public void AttemptAchievementsFollowTheAttemptAndTheSave()
        {
            var names = new[] { "L1", "L2" };
            var s = new SaveData();
            // L1 is won perfectly before the attempt is judged, so the save already holds one
            // perfect level.
            s.RecordAttempt("L1", true, true);
            var win = new AttemptFacts { won = true, perfect = true, turretsPlaced = 1 };

            // ForAttempt judges the attempt's facts together with the save's records over the
            // listed level names.
            var ids = Achievements.ForAttempt(s, win, names);
            Assert.Contains(AchievementIds.FIRST_PERFECT, ids);
            Assert.Contains(AchievementIds.ONE_TURRET_WIN, ids);
            Assert.DoesNotContain(AchievementIds.ALL_PERFECT, ids);   // L2 is not perfect yet
            s.RecordAttempt("L2", true, true);
            Assert.Contains(AchievementIds.ALL_PERFECT, Achievements.ForAttempt(s, win, names));

            s.RecordChallengeWin("L1", "lava", false);
            // A challenge win with three turrets earns no one-turret achievement.
            var challenge = new AttemptFacts { won = true, turretsPlaced = 3, challengeId = "lava" };
            ids = Achievements.ForAttempt(s, challenge, names);
            Assert.Contains(AchievementIds.FIRST_CHALLENGE, ids);
            Assert.DoesNotContain(AchievementIds.ALL_LAVA, ids);
            Assert.DoesNotContain(AchievementIds.ONE_TURRET_WIN, ids);
            s.RecordChallengeWin("L2", "lava", false);
            // ALL_LAVA needs a lava win on both listed levels.
            Assert.Contains(AchievementIds.ALL_LAVA, Achievements.ForAttempt(s, challenge, names));

            // A loss earns no win's achievement, but an undermined turret and the tenth loss count.
            var loss = new AttemptFacts { perfect = true, turretsPlaced = 1, turretsUndermined = 1, closeCall = true };
            // Nine losses on L1, since the earlier win is not a loss; the tenth follows below.
            for (int i = 0; i < 9; i++) s.RecordAttempt("L1", false);
            // On a loss the perfect flag, the single turret and the close call earn nothing, so
            // TURRET_UNDERMINED is the only id.
            Assert.Equal(new List<string> { AchievementIds.TURRET_UNDERMINED }, Achievements.ForAttempt(s, loss, names));
            s.RecordAttempt("L1", false);
            Assert.Contains(AchievementIds.TEN_LOSSES, Achievements.ForAttempt(s, loss, names));
        }
    }
}
