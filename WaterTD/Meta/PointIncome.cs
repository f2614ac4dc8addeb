using System;
using System.Collections.Generic;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>The save-side point rules: the lump rewards (first clear, perfect), the challenge
    /// reward, the first-attempt bonus, the one-time challenge-reward backfill, and banking an attempt.</summary>
    public static class PointIncome
    {
        /// <summary>How many weighted kills buy one basic point.</summary>
        public const float KillsPerBasicPoint = 1000f;

        public static int BasicFor(float weightedKills, float basicPointMult, int flatBonus)
            => Points.BasicFor(weightedKills, basicPointMult, flatBonus);

        public static int BasicFor(float weightedKills, float basicPointMult, int flatBonus,
            float killsPerPoint, bool floorOne = true)
            => Points.BasicFor(weightedKills, basicPointMult, flatBonus, killsPerPoint, floorOne);

        /// <summary>What winning `levelName` banks as lump rewards this time: the first-clear point and the
        /// perfect point, each just once. `challenge` routes both to that challenge's own records; a
        /// challenge without an id banks nothing.</summary>
        public static (int clear, int perfect) LumpsFor(SaveData s, string levelName, bool won, bool perfect,
            ChallengeDef challenge)
        {
            if (!won) return (0, 0);
            // A challenge with an empty id banks nothing rather than falling back to the base
            // level's records.
            if (challenge != null && string.IsNullOrEmpty(challenge.id)) return (0, 0);

            if (challenge == null)
            {
                bool clear = !s.IsCleared(levelName);
                // The perfect lump is separate from the clear lump, so a perfect first win pays
                // (1, 1).
                bool lump = perfect && !s.IsPerfect(levelName);
                return (clear ? 1 : 0, lump ? 1 : 0);
            }
            // A challenge clear is tracked per level, so the same challenge pays again on a
            // different level.
            bool chClear = !s.IsChallengeCleared(levelName, challenge.id);
            bool chLump = perfect && !s.IsChallengePerfect(levelName, challenge.id);
            return (chClear ? 1 : 0, chLump ? 1 : 0);
        }

        /// <summary>The challenge reward, paid the first time this level's challenge is won.</summary>
        public static int ChallengeRewardFor(SaveData s, string levelName, bool won,
            ChallengeDef challenge, int reward)
        {
            // A non-positive reward pays nothing even on a first challenge win.
            if (!won || challenge == null || string.IsNullOrEmpty(challenge.id) || reward <= 0) return 0;
            return s.IsChallengeCleared(levelName, challenge.id) ? 0 : reward;
        }

        /// <summary>The level's first-attempt bonus, paid only when no attempt on it is recorded yet.</summary>
        public static int FirstAttemptBonusFor(SaveData s, string levelName, int bonus)
            => bonus > 0 && !string.IsNullOrEmpty(levelName) && s.Attempts(levelName) <= 0 ? bonus : 0;

        /// <summary>Pays, once per save, the challenge rewards of every challenge already cleared.</summary>
        public static int BackfillChallengeRewards(SaveData s, IEnumerable<LevelAsset> levels,
            IEnumerable<ChallengeDef> challenges)
        {
            // The flag makes this run once per save; a null list returns early without setting it.
            if (s == null || s.challengeRewardsBackfilled || levels == null || challenges == null) return 0;
            int paid = 0;
            foreach (LevelAsset level in levels)
            {
                if (level == null || level.challengeReward <= 0) continue;
                foreach (ChallengeDef challenge in challenges)
                {
                    // Each cleared challenge pays the level's full reward, e.g. a level reward of
                    // 5 with two cleared challenges pays 10.
                    if (challenge != null && !string.IsNullOrEmpty(challenge.id)
                        && s.IsChallengeCleared(level.name, challenge.id))
                        paid += level.challengeReward;
                }
            }
            s.basicPoints += paid;
            s.challengeRewardsBackfilled = true;
            return paid;
        }

        /// <returns>True when the caller should write the save (the pass ran).</returns>
        public static bool BackfillChallengeRewards(SaveData s, CampaignAsset campaign)
        {
            if (s == null || campaign == null || s.challengeRewardsBackfilled) return false;
            BackfillChallengeRewards(s, campaign.levels, campaign.challenges);
            // The inner pass sets the flag only once it gets past its null checks, so a campaign
            // with null levels or challenges returns false and can run again later.
            return s.challengeRewardsBackfilled;
        }

        /// <summary>Records the attempt and banks `basicEarned` basic points plus the clear and perfect
        /// lumps `levelName` hasn't earned yet.</summary>
        public static void Bank(SaveData s, string levelName, bool won, bool perfect, int basicEarned, int kills = 0,
            bool abandoned = false, ChallengeDef challenge = null)
        {
            // Lumps are worked out before the attempt is recorded, so they reflect the save as it
            // stood before this run.
            var (clearPts, perfectPts) = LumpsFor(s, levelName, won, perfect, challenge);
            // The base record only counts a win or perfect when no challenge is active; a challenge
            // win goes to its own record instead.
            bool eligible = challenge == null;
            s.RecordAttempt(levelName, won && eligible, perfect && eligible, kills,
                !won && !abandoned);
            if (won && challenge != null) s.RecordChallengeWin(levelName, challenge.id, perfect);
            s.basicPoints += basicEarned;
            s.clearPoints += clearPts;
            s.perfectPoints += perfectPts;
        }
    }

    /// <summary>One level's record in the save: attempts, clear and perfect flags, best kills, losses,
    /// and the challenges cleared and perfected on it.</summary>
    [Serializable]
    public class LevelRecord
    {
        public string levelName;
        public int attempts;
        public bool cleared;
        public bool perfect;
        public int bestKills;
        public int losses;
        public List<string> challengesCleared = new List<string>();
        public List<string> challengesPerfected = new List<string>();
    }

    /// <summary>One purchased rank set of one node.</summary>
    [Serializable]
    public class NodePurchase
    {
        public string nodeId;
        public int ranks;
    }
}
