/*
 * Links a level scene to the persistent save. Awake loads and reconciles the save, resolves skill
 * effects, and publishes delegates on MetaHooks that the level calls for navigation, hints,
 * layouts, ability specs and skipping the tutorial. Update watches the level's phase and, once the
 * recorder says an end should be recorded, retries Bank each frame until the write lands or it
 * gives up. Leaving mid-run banks through BankAbandon, and quitting through BankOnQuit. The static
 * owner field lets only the bridge that last ran Awake clear MetaHooks in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Game;
using WaterTD.Steam;

namespace WaterTD.Meta
{
    /// <summary>The level scene's link to progression: once per attempt, resolve the skill tree for this
    /// run, decide the attempt's point payout, bank it, and hand the level its buttons.</summary>
    [DefaultExecutionOrder(50)]
    public class MetaBridge : MonoBehaviour
    {
        /// <summary>Consecutive frames of trying to write before this attempt gives up on the save.</summary>
        public const int MaxSaveRetries = 30;

        /// <summary>At most this many writes for ONE abandon.</summary>
        public const int MaxAbandonTries = 4;

        /// <summary>Pause between an abandon's write attempts.</summary>
        public const int AbandonRetryMs = 50;
        /// <summary>
        /// In demo mode Awake replaces this with campaign.Trimmed(2). It is read lazily by the
        /// next-level hook, the achievement level list and the challenge-reward backfill.
        /// </summary>
        [SerializeField] CampaignAsset campaign;
        /// <summary>
        /// When null, Awake publishes null effects, Bank uses SkillEffects.DevDefaults, and the
        /// ability-spec hooks are never set.
        /// </summary>
        [SerializeField] SkillTreeAsset tree;

        LevelController game;
        /// <summary>
        /// Set by each Awake, so with two bridges alive the later one owns MetaHooks, and the
        /// earlier one's OnDisable and OnDestroy leave them alone.
        /// </summary>
        static MetaBridge owner;
        /// <summary>
        /// Counts the frames on which Update's Bank failed to write; reaching MaxSaveRetries drops
        /// the pending bank.
        /// </summary>
        int saveRetries;
        /// <summary>
        /// While set, Update keeps retrying with the outcome in pendingWon and pendingAbandoned
        /// rather than rereading the phase, so every retry banks the same result.
        /// </summary>
        bool bankPending;
        bool pendingWon;
        bool pendingAbandoned;
        /// <summary>
        /// One save loaded per frame for AbilitySpecOptions; specSaveFrame is the frame it belongs
        /// to, and -1 forces the first load.
        /// </summary>
        SaveData specSave;
        int specSaveFrame = -1;
        /// <summary>
        /// Copied from save.locked on each Bank. A read-only save that is also locked keeps
        /// retrying, while read-only without a lock stops at once.
        /// </summary>
        bool lastLoadLocked;
        /// <summary>
        /// Gate that Update, BankOnQuit and BankAbandon all consult before banking an attempt's
        /// end.
        /// </summary>
        readonly EndRecorder recorder = new EndRecorder();

        public SkillTreeAsset Tree => tree;

        /// <summary>
        /// Runs before the first scene loads, so AttemptLog can find the save folder from the very
        /// first level. A null or empty DefaultPath yields a null folder.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void WireAttemptLogToSave()
        {
            AttemptLog.SaveDirProvider = () =>
            {
                string path = SaveStore.DefaultPath;
                return string.IsNullOrEmpty(path) ? null : System.IO.Path.GetDirectoryName(path);
            };
        }

        void Awake()
        {
            owner = this;
            game = null;
            // Searches every root, inactive children included, and keeps the first LevelController
            // found. game stays null if none exists, and most later methods then do nothing.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                if ((game = root.GetComponentInChildren<LevelController>(true)) != null) break;
            }
            if (Demo.On && campaign != null) campaign = campaign.Trimmed(2);

            // LoadReconciled may itself write the save and grant achievements before the effects
            // below are resolved.
            SaveData save = LoadReconciled();
            MetaHooks.Effects = tree != null ? SkillTree.Resolve(tree, save) : (SkillEffects?)null;
            UnlockArrivals.Owed(tree, save, out MetaHooks.NewTurrets, out MetaHooks.NewAbilities);
            // Reloads the save on each call instead of reusing Awake's copy, so writes made since
            // then are kept. Once the bridge is disabled, the call does nothing.
            MetaHooks.UnlockShown = (turret, kind) =>
            {
                if (!isActiveAndEnabled) return;
                SaveData s = SaveStore.Load(SaveStore.DefaultPath);
                if (!s.readOnly && UnlockArrivals.MarkSeen(s, turret, kind))
                    SaveStore.Save(SaveStore.DefaultPath, s);
            };
            MetaHooks.TutorialPending = save.ShowTutorial;
            MetaHooks.SaveReadOnly = save.readOnly;
            MetaHooks.LastBankedBasic = 0;
            MetaHooks.LastAttemptWon = false;
            // Evaluated when called, so a null campaign or a last level simply reports no next
            // level.
            MetaHooks.HasNextLevel = () =>
                campaign != null && game != null && campaign.NextAfter(game.Level) != null;
            // Reloads the current build index with SelectedLevel set and the challenge cleared. It
            // banks nothing, unlike the two menu hooks below.
            MetaHooks.LoadNextLevel = () =>
            {
                MetaHooks.SelectedLevel = campaign.NextAfter(game.Level);
                MetaHooks.SelectedChallenge = null;
                Freeze();
                SceneWipe.LoadScene(SceneManager.GetActiveScene().buildIndex);
            };
            // The attempt is banked as an abandon before freezing and leaving, so the exit cannot
            // skip the payout.
            MetaHooks.LoadLevelSelect = () =>
            {
                BankAbandon();
                Freeze();
                MenuScreen.OpenLevelsOnLoad = true;
                SceneWipe.LoadScene("Menu");
            };
            MetaHooks.LoadSkillTree = () =>
            {
                BankAbandon();
                Freeze();
                MenuScreen.TutorialTreeHint = MetaHooks.TutorialPending;
                MenuScreen.OpenTreeOnLoad = true;
                SceneWipe.LoadScene("Menu");
            };
            MetaHooks.BeforeAbandon = BankAbandon;
            // Banks and freezes right away, and quits only once the wipe has covered the screen.
            // In the Editor, where Application.Quit has no effect, it opens the menu on level
            // select instead.
            MetaHooks.QuitGame = () =>
            {
                BankOnQuit();
                Freeze();
                SceneWipe.CoverThen(() =>
                {
                    if (!Application.isEditor)
                    {
                        SceneWipe.HoldForQuit();
                        Application.Quit();
                        return;
                    }
                    Debug.Log("[meta] QUIT GAME: banked; Application.Quit does nothing in the Editor, so it opens on level select.");
                    MenuScreen.OpenLevelsOnLoad = true;
                    SceneManager.LoadScene("Menu");
                });
            };
            MetaHooks.LoadLayout = levelName =>
                isActiveAndEnabled ? SaveStore.Load(SaveStore.DefaultPath).LayoutFor(levelName) : null;
            // Reports a hint as seen when the bridge is inactive or the save is read-only, so a
            // hint that cannot be recorded is not shown over and over.
            MetaHooks.HintSeen = id =>
            {
                if (!isActiveAndEnabled) return true;
                SaveData s = SaveStore.Load(SaveStore.DefaultPath);
                return s.readOnly || s.hintsSeen.Contains(id);
            };
            // Skips both read-only saves and ids already present, so the same id is never added to
            // hintsSeen twice.
            MetaHooks.SeeHint = id =>
            {
                if (!isActiveAndEnabled) return;
                SaveData s = SaveStore.Load(SaveStore.DefaultPath);
                if (s.readOnly || s.hintsSeen.Contains(id)) return;
                s.hintsSeen.Add(id);
                SaveStore.Save(SaveStore.DefaultPath, s);
            };
            MetaHooks.BuildHowTo = parent => SpecHowToCard.Build(parent, false);
            // Returns true only when the layout actually reached disk, and false for null input,
            // an inactive bridge or a read-only save.
            MetaHooks.KeepLayout = layout =>
            {
                if (!isActiveAndEnabled || layout == null) return false;
                SaveData s = SaveStore.Load(SaveStore.DefaultPath);
                if (s.readOnly) return false;
                s.SetLayout(layout);
                return SaveStore.Save(SaveStore.DefaultPath, s);
            };
            if (tree != null)
            {
                // The tree as Awake saw it, captured by both spec hooks below.
                SkillTreeAsset t = tree;
                // A UI that asks for several ability kinds in one frame causes one disk load; the
                // next frame reloads.
                MetaHooks.AbilitySpecOptions = (AbilityKind kind) =>
                {
                    if (specSave == null || specSaveFrame != Time.frameCount)
                    {
                        specSave = SaveStore.Load(SaveStore.DefaultPath);
                        specSaveFrame = Time.frameCount;
                    }
                    return AbilitySpecs.OptionsFor(t, specSave, kind);
                };
                // The save is cached only if the write succeeded; otherwise the cache is cleared
                // so the next options query reloads from disk. Effects are still resolved from the
                // in-memory pick, so the current run follows the choice either way.
                MetaHooks.PickAbilitySpec = nodeId =>
                {
                    SaveData s = SaveStore.Load(SaveStore.DefaultPath);
                    AbilitySpecs.Pick(s, t, nodeId);
                    bool saved = isActiveAndEnabled && !s.readOnly && SaveStore.Save(SaveStore.DefaultPath, s);
                    specSave = saved ? s : null;
                    specSaveFrame = Time.frameCount;
                    SkillEffects effects = SkillTree.Resolve(t, s);
                    MetaHooks.Effects = effects;
                    return effects;
                };
            }
            // Goes through LoadReconciled, so reconciliation changes are written along with
            // tutorialDone.
            MetaHooks.TutorialSkipped = () =>
            {
                MetaHooks.TutorialPending = false;
                SaveData s = LoadReconciled();
                s.tutorialDone = true;
                SaveStore.Save(SaveStore.DefaultPath, s);
            };
        }

        /// <summary>
        /// Prefers the level's own exit freeze and stops time globally only when no level was
        /// found.
        /// </summary>
        void Freeze()
        {
            if (game != null)
            {
                game.FreezeForExit();
                return;
            }
            Time.timeScale = 0f;
        }

        void Update()
        {
            if (game == null || game.Flow == null) return;
            if (!bankPending)
            {
                if (!recorder.ShouldRecord(game.Flow.Phase)) return;
                pendingWon = game.Flow.Phase == LevelPhase.Won;
                pendingAbandoned = false;
                bankPending = true;
            }
            if (Bank(pendingWon, pendingAbandoned))
            {
                bankPending = false;
                return;
            }
            // && binds tighter than ||, so it gives up after 30 failed frames, or at once when the
            // save is read-only and was not locked.
            if (++saveRetries >= MaxSaveRetries || MetaHooks.SaveReadOnly && !lastLoadLocked)
            {
                bankPending = false;
                Debug.LogWarning("[meta] the save would not write; this attempt banked nothing.");
                // Tells listeners that nothing was banked, so an end screen is not left waiting
                // for a result.
                MetaHooks.BankLanded?.Invoke(new MetaHooks.BankResult { saved = false });
            }
        }

        void OnEnable()
        {
            Application.wantsToQuit += OnWantsToQuit;
            SteamService.OverlayActivated += OnSteamOverlay;
        }

        void OnDisable()
        {
            // Clears the unlock counts only for the owning bridge, matching the guard in
            // OnDestroy.
            if (owner == this) MetaHooks.NewTurrets = MetaHooks.NewAbilities = 0u;
            Application.wantsToQuit -= OnWantsToQuit;
            SteamService.OverlayActivated -= OnSteamOverlay;
        }

        void OnSteamOverlay(bool active)
        {
            if (active && game != null) game.PauseIfLive();
        }

        bool OnWantsToQuit()
        {
            return LeaveOnQuit(Application.isEditor,
                () => { if (game != null) game.KeepLayoutNow(false); },
                BankOnQuit,
                () => { if (game != null) game.FreezeForExit(); });
        }

        /// <summary>Quitting is always allowed; outside the Editor the layout is kept, the attempt banked
        /// and the level frozen first.</summary>
        public static bool LeaveOnQuit(bool isEditor, Action keepLayout, Action bank, Action freeze)
        {
            // The Editor quits with no side effects. Elsewhere, the layout is kept and the attempt
            // banked before the level is frozen.
            if (isEditor) return true;
            keepLayout?.Invoke();
            bank?.Invoke();
            freeze?.Invoke();
            return true;
        }

        void BankOnQuit()
        {
            if (game == null || game.Flow == null) return;
            // A bank still retrying gets one last try; its result is ignored because the game is
            // leaving anyway.
            if (bankPending)
            {
                bankPending = false;
                Bank(pendingWon, pendingAbandoned);
                return;
            }
            LevelPhase phase = game.Flow.Phase;
            // An ended level with nothing pending is banked only if the recorder has not already
            // recorded it.
            if (phase == LevelPhase.Won || phase == LevelPhase.Lost)
            {
                if (recorder.ShouldRecord(phase)) Bank(phase == LevelPhase.Won, false);
                return;
            }
            // Any other live phase counts as leaving mid-run.
            BankAbandon();
        }

        void BankAbandon()
        {
            if (game == null || game.Flow == null) return;
            // Leaving during Build banks nothing.
            if (game.Flow.Phase == LevelPhase.Build) return;
            if (!recorder.TryClaim()) return;
            bool paysLikeALoss = Points.AbandonPaysLikeALoss(game.Flow.Phase, game.Flow.SpawnsDone);
            // Blocks the calling thread. Failures after tries 1, 2 and 3 sleep 50 ms each, and the
            // fourth failure returns, so the wait is at most 150 ms.
            for (int tries = 1; ; tries++)
            {
                if (Bank(false, true, paysLikeALoss)) return;
                if (tries >= MaxAbandonTries || MetaHooks.SaveReadOnly && !lastLoadLocked)
                {
                    Debug.LogWarning("[meta] the save would not write; this abandon banked nothing.");
                    return;
                }
                Thread.Sleep(AbandonRetryMs);
            }
        }

        bool Bank(bool won, bool abandoned, bool paysLikeALoss = false)
        {
            // Brings kill counters up to date before they are read below.
            game.Sim?.RefreshCountersNow();
            // Reloaded on every call, so each retry starts from what is on disk.
            SaveData save = LoadReconciled();
            MetaHooks.SaveReadOnly = save.readOnly;
            lastLoadLocked = save.locked;
            SkillEffects effects = tree != null ? SkillTree.Resolve(tree, save) : SkillEffects.DevDefaults;

            var bySource = game.KillsBySource;
            // Kills from all three sources; evaporated water is added only for the weighted total.
            int killed = bySource.flame + bySource.ability + bySource.drain;
            float weightedKills = (killed + game.EvaporatedWater) * game.KillWorth;
            ChallengeDef challenge = game.Challenge;
            LevelAsset level = game.Level;
            float basicMult = effects.basicPointMult * Challenges.BasicMultFor(challenge);
            // An abandon that does not pay like a loss forfeits both the level bonus and the flat
            // bonus.
            bool cashedOut = abandoned && !paysLikeALoss;
            float stoppedShare = level != null ? Points.StoppedShare(weightedKills, level.TotalWater) : 0f;
            int levelBonus = cashedOut || level == null ? 0 : Points.LevelBonusFor(level.levelBonus, basicMult, stoppedShare);
            int flatBonus = cashedOut ? 0 : Points.DeliveryFor(effects.basicPointFlat, stoppedShare);
            int basic = Points.AttemptBasicPaid(weightedKills, basicMult, game.KillsPerPoint, levelBonus, flatBonus, cashedOut);
            bool perfect = won && !game.TookBaseDamage;
            string levelName = level != null ? level.name : "";

            // Lumps, rewards, previous best and the first-clear flags are all read before
            // PointIncome.Bank records this attempt. FirstAttemptBonusFor, for example, pays only
            // while Attempts is 0, and would see 1 afterwards.
            var (clearPts, perfectPts) = PointIncome.LumpsFor(save, levelName, won, perfect, challenge);
            int challengeReward = PointIncome.ChallengeRewardFor(save, levelName, won, challenge,
                level != null ? level.challengeReward : 0);
            basic += challengeReward;
            int firstAttemptBonus = PointIncome.FirstAttemptBonusFor(save, levelName,
                level != null ? level.firstAttemptBonus : 0);
            basic += firstAttemptBonus;
            int previousBest = save.BestKills(levelName);
            bool firstClear = won && !abandoned && !save.IsCleared(levelName);
            bool firstClearPoint = clearPts > 0 && !save.AnyLevelCleared();

            // PointIncome.Bank works out the same lumps again from the still-unrecorded save, so
            // clearPts and perfectPts match what is added.
            PointIncome.Bank(save, levelName, won, perfect, basic, killed, abandoned, challenge);
            save.tutorialDone = true;
            if (won && BuildableSystem.EverRegistered <= 1) save.everWonWithOneTurret = true;
            bool closeCall = won && game.BaseHp != null && Achievements.IsCloseCall(game.BaseHp.Hp);
            bool noAbilityCast = won && game.AbilityCasts == 0;
            int undermined = BuildableSystem.UnderminedThisAttempt;
            if (closeCall) save.everWonCloseCall = true;
            if (noAbilityCast) save.everWonWithoutAbility = true;
            if (undermined > 0) save.everLostTurretToWater = true;
            // A failed write returns before logging, achievements and BankLanded, so a retry does
            // not repeat them.
            if (!SaveStore.Save(SaveStore.DefaultPath, save)) return false;

            // In the demo, the first clear of the campaign's last level opens the thanks screen on
            // the next menu load.
            if (Demo.On && firstClear && campaign != null && level != null
                && campaign.IndexOf(level) == campaign.levels.Length - 1)
                MenuScreen.OpenThanksOnLoad = true;

            int ranks = 0;
            foreach (NodePurchase node in save.nodes) ranks += node.ranks;
            string arms = SkillTree.ArmsField(tree, save);
            if (abandoned) AttemptLog.Abandon(game, basic, ranks, arms);
            else AttemptLog.Attempt(game, won, basic, ranks, arms);

            var levelNames = new List<string>();
            if (campaign != null && campaign.levels != null)
            {
                foreach (LevelAsset l in campaign.levels)
                    if (l != null) levelNames.Add(l.name);
            }
            Achievements.Grant(Achievements.ForAttempt(save, new AttemptFacts
            {
                won = won,
                perfect = perfect,
                turretsPlaced = BuildableSystem.EverRegistered,
                totalLevels = levelNames.Count,
                challengeId = challenge?.id,
                closeCall = closeCall,
                noAbilityCast = noAbilityCast,
                turretsUndermined = undermined
            }, levelNames));

            MetaHooks.LastBankedBasic = basic;
            MetaHooks.LastAttemptWon = won && !abandoned;
            MetaHooks.BankLanded?.Invoke(new MetaHooks.BankResult
            {
                basic = basic,
                clear = clearPts,
                perfect = perfectPts,
                firstClearPoint = firstClearPoint,
                levelBonus = levelBonus,
                challengeReward = challengeReward,
                firstAttemptBonus = firstAttemptBonus,
                flatBonus = flatBonus,
                flatBonusFull = Points.DeliveryFor(effects.basicPointFlat, 1f),
                stopped = killed + game.EvaporatedWater,
                perfectRun = !game.TookBaseDamage,
                saved = true,
                bestKills = save.BestKills(levelName),
                previousBest = previousBest
            });
            return true;
        }

        SaveData LoadReconciled()
        {
            SaveData save = SaveStore.Load(SaveStore.DefaultPath);
            // The non-short-circuit | below means all three passes always run, and any combination
            // of changes costs one write.
            bool versioned = SkillTree.ReconcileVersion(tree, save);
            bool backfilled = PointIncome.BackfillChallengeRewards(save, campaign);
            bool baselined = UnlockArrivals.Baseline(tree, save);
            if (versioned | backfilled | baselined) SaveStore.Save(SaveStore.DefaultPath, save);
            // Runs on every load, whether or not anything was written.
            ReconcileAchievements(save, campaign, tree);
            return save;
        }

        public static void ReconcileAchievements(SaveData save, CampaignAsset campaign, SkillTreeAsset tree)
        {
            if (save == null) return;
            var levelNames = new List<string>();
            if (campaign != null && campaign.levels != null)
            {
                foreach (LevelAsset level in campaign.levels)
                    if (level != null) levelNames.Add(level.name);
            }
            // Stays null when there is no tree. Nodes that are null or have empty ids are skipped,
            // and a repeated id keeps the last node's MaxRanks.
            Dictionary<string, int> maxRanks = null;
            if (tree != null && tree.nodes != null)
            {
                maxRanks = new Dictionary<string, int>(tree.nodes.Length);
                foreach (SkillNode node in tree.nodes)
                    if (node != null && !string.IsNullOrEmpty(node.id)) maxRanks[node.id] = node.MaxRanks;
            }
            Achievements.Grant(Achievements.ForSave(save, levelNames, maxRanks));
        }

        void OnDestroy()
        {
            // Only the owner resets the hooks, so an older bridge destroyed after a newer Awake
            // does not wipe the newer bridge's delegates.
            if (owner != this) return;
            owner = null;
            MetaHooks.Effects = null;
            MetaHooks.AbilitySpecOptions = null;
            MetaHooks.PickAbilitySpec = null;
            MetaHooks.LastBankedBasic = 0;
            MetaHooks.HasNextLevel = null;
            MetaHooks.LoadNextLevel = null;
            MetaHooks.LoadLevelSelect = null;
            MetaHooks.LoadSkillTree = null;
            MetaHooks.BuildHowTo = null;
            MetaHooks.BeforeAbandon = null;
            MetaHooks.QuitGame = null;
            MetaHooks.BankLanded = null;
            MetaHooks.TutorialPending = false;
            MetaHooks.SaveReadOnly = false;
            MetaHooks.TutorialSkipped = null;
            MetaHooks.LoadLayout = null;
            MetaHooks.KeepLayout = null;
            MetaHooks.NewTurrets = MetaHooks.NewAbilities = 0u;
            MetaHooks.UnlockShown = null;
        }
    }
}
