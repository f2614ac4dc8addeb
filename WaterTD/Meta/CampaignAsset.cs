/*
 * Holds a campaign's ordered levels and challenge definitions, and answers lookups over them:
 * unlock state from the save, a level's position and successor, and a shortened copy.
 */
using UnityEngine;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>Кампания — упорядоченный набор уровней и challenge-модификаторов.</summary>
    [CreateAssetMenu(menuName = "WaterTD/Campaign", fileName = "Campaign")]
    public class CampaignAsset : ScriptableObject
    {
        public LevelAsset[] levels;
        /// <summary>Challenge-модификаторы этой кампании.</summary>
        public WaterTD.Game.ChallengeDef[] challenges = System.Array.Empty<WaterTD.Game.ChallengeDef>();
        public WaterTD.Game.ChallengeDef ChallengeById(string id)
        {
            // Returns the first challenge with a matching id; a null list or an empty id gives
            // null.
            if (challenges == null || string.IsNullOrEmpty(id)) return null;
            foreach (var c in challenges) if (c != null && c.id == id) return c;
            return null;
        }

        public bool IsUnlocked(int index, SaveData save)
        {
            if (index < 0 || index >= levels.Length) return false;
            if (DevUnlock.On) return true;
            // Level 0 is always open, and any other opens once the previous level's name is
            // cleared in the save; the developer switch skips that check, but not the range check.
            return index == 0 || save.IsCleared(levels[index - 1].name);
        }

        public int IndexOf(LevelAsset level) =>
            levels != null && level != null ? System.Array.IndexOf(levels, level) : -1;

        /// <summary>Копия кампании с первыми <paramref name="count"/> уровнями;
        /// имя и challenge-модификаторы — как в полной.</summary>
        public CampaignAsset Trimmed(int count)
        {
            // Returns this asset itself, not a copy, when count already covers every level.
            if (levels == null || levels.Length <= count) return this;
            var copy = Instantiate(this);
            // Instantiate names the copy with a clone suffix, so the original name is restored.
            copy.name = name;
            copy.levels = WaterTD.Game.Demo.FirstLevels(levels, count);
            return copy;
        }

        public LevelAsset NextAfter(LevelAsset current)
        {
            int idx = System.Array.IndexOf(levels, current);
            // Null for the last level or for a level not in the list.
            return idx >= 0 && idx + 1 < levels.Length ? levels[idx + 1] : null;
        }
    }
}
