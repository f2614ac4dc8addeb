using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Abilities;

namespace WaterTD.Game
{
    /// <summary>
    /// The one meeting point of the level and the menu side. The menu side (MetaBridge, SaveSlots,
    /// MenuScreen) fills it; the level reads it. Without the menu side every hook is empty and the
    /// level runs on its own serialized level and the dev effects.
    /// </summary>
    public static class MetaHooks
    {
        /// <summary>What the bank of one attempt paid, as MetaBridge hands it to the end card.</summary>
        public struct BankResult
        {
            public int basic, clear, perfect;
            public int levelBonus, challengeReward, firstAttemptBonus, flatBonus, flatBonusFull;
            public int stopped, bestKills, previousBest;
            public bool firstClearPoint, perfectRun, saved;
        }

        /// <summary>
        /// Null until the menu side resolves a tree. ResolveEffects then falls back to DevDefaults.
        /// </summary>
        public static SkillEffects? Effects;
        public static uint NewTurrets, NewAbilities;
        public static bool TutorialPending, SaveReadOnly, LastAttemptWon;
        public static int LastBankedBasic;

        public static LevelAsset SelectedLevel;
        public static ChallengeDef SelectedChallenge;

        /// <summary>
        /// These delegates stay null without the menu side, so a caller checks each one before
        /// invoking it.
        /// </summary>
        public static Func<int> ActiveSlot;
        public static Func<string> ActiveSavePath;
        public static Action<bool, int> UnlockShown;
        public static Func<bool> HasNextLevel;
        public static Action LoadNextLevel, LoadLevelSelect, LoadSkillTree, BeforeAbandon, QuitGame, TutorialSkipped;
        public static Func<string, SavedLayout> LoadLayout;
        public static Func<SavedLayout, bool> KeepLayout;
        public static Func<string, bool> HintSeen;
        public static Action<string> SeeHint;
        public static Func<Transform, IHowToCard> BuildHowTo;
        public static Func<AbilityKind, List<AbilitySpecOption>> AbilitySpecOptions;
        public static Func<string, SkillEffects> PickAbilitySpec;
        public static Action<BankResult> BankLanded;

        /// <summary>The run's effects: the tree the menu side resolved, else everything open (a level
        /// played on its own).</summary>
        public static SkillEffects ResolveEffects()
        {
            // Effects is a nullable struct, so ?? here is a plain null check.
            return Effects ?? SkillEffects.DevDefaults;
        }

        /// <summary>The level picked on the menu side, else the one the scene holds.</summary>
        public static LevelAsset ResolveLevel(LevelAsset own)
        {
            // This uses != rather than ??, because a destroyed Unity asset compares equal to null
            // through Unity's overloaded == while still being a live reference, and ?? would
            // return it.
            return SelectedLevel != null ? SelectedLevel : own;
        }
    }
}
