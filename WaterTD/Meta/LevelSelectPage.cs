using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Game;
using WaterTD.Localization;
using static WaterTD.Game.HudSkin;

namespace WaterTD.Meta
{
    /// <summary>
    /// The campaign's level select: one island per level along a path, dotted between
    /// neighbours, the selected level's map on the stage and its score card beside it.
    /// It also plays the unlock moment of a newly opened level and the break of the
    /// challenges button's lock.
    /// </summary>
    public sealed class LevelSelectPage
    {
        /// <summary>
        /// StateLabel builds its key from the lowercased member name, so renaming a member changes
        /// its label key.
        /// </summary>
        public enum LevelState { Locked, Uncleared, Cleared, Perfected }

        /// <summary>Lifts an open island a little while the pointer is over it.</summary>
        private sealed class IslandHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
        {
            private RectTransform rt;
            private Func<Vector2> rest;
            /// <summary>
            /// Starts as true, so hover works before Bind runs.
            /// </summary>
            private Func<bool> settled = () => true;
            public void Bind(Func<Vector2> restOf, Func<bool> isSettled) { rest = restOf; settled = isSettled; }
            private void Awake() { rt = (RectTransform)transform; }
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
            {
                // Hover is ignored while the reveal or a moment owns the island's position.
                if (!settled()) return;
                // Each lift starts from the rest place, not the current position, so quick enter
                // and exit cannot drift the island.
                Vector2 at = rest();
                Tween.Run(0.1f, k => rt.anchoredPosition = at + new Vector2(0f, 2f * k));
            }
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
            {
                if (!settled()) return;
                Vector2 at = rest();
                Tween.Run(0.1f, k => rt.anchoredPosition = at + new Vector2(0f, 2f * (1f - k)));
            }
        }

        /// <summary>
        /// When set, this replaces activeInHierarchy as the test for whether the page is on screen.
        /// </summary>
        public Func<bool> Showing;
        public GameObject Root;

        private CampaignAsset campaign;
        private SaveData save;
        private Action<LevelAsset, ChallengeDef> play;
        private int selected;
        /// <summary>
        /// -1 when no island is waiting for its unlock moment.
        /// </summary>
        private int momentIsland = -1;
        private readonly List<RectTransform> islands = new List<RectTransform>();
        private readonly List<Image> maps = new List<Image>();
        private readonly List<Vector2> islandRest = new List<Vector2>();
        private readonly List<GameObject> rings = new List<GameObject>();
        private readonly List<Text> numbers = new List<Text>();
        private readonly List<Image[]> marks = new List<Image[]>();
        /// <summary>
        /// The slot is the island to the right of the dot's gap, so the dot fades in after that
        /// island lands.
        /// </summary>
        private readonly List<(Image dot, int slot)> dots = new List<(Image, int)>();

        private UnlockMoment moment;
        private LockBreak lockBreak;
        /// <summary>
        /// Hover stays off until unscaled time passes this. float.MaxValue blocks hover until
        /// something lowers it.
        /// </summary>
        private float revealUntil;
        /// <summary>
        /// Each Reveal bumps this, so a wipe callback from an earlier Reveal drops out.
        /// </summary>
        private int revealToken;

        public const float RevealedBeat = 0.55f;
        public const float LockBreakBeat = 0.3f;
        public const float ReturnedBeat = 0.45f;
        public const float MomentScale = 3f;
        public const int RaySize = 128;
        public const float RaySpan = 256f;
        /// <summary>The lock art's seam between shackle and body, in sixteenths of its height.</summary>
        private const int LockBodyTop = 10;

        public static readonly Vector2 MomentCentre = new Vector2(0f, 24f);
        /// <summary>
        /// Ordered-dither thresholds, read at (y &amp; 3) * 4 + (x &amp; 3).
        /// </summary>
        private static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
        /// <summary>
        /// Picked by reach: the first tone below 0.3, the second below 0.62, the third out to the
        /// tip.
        /// </summary>
        private static readonly Color32[] RayTones =
        {
            new Color32(198, 242, 248, 255), new Color32(94, 214, 230, 255), new Color32(46, 150, 188, 255),
        };

        /// <summary>The stage's place, left of the score card.</summary>
        public static readonly Vector2 StagePos = new Vector2(-170f, 30f);
        /// <summary>The score card's place, right of the stage.</summary>
        public static readonly Vector2 CardPos = new Vector2(200f, 30f);
        public static readonly Vector2 StageBox = new Vector2(400f, 240f);

        /// <summary>No marks, for islands that show none.</summary>
        private static readonly List<string> NoMarks = new List<string>();

        /// <summary>The locked islands' dim tint.</summary>
        public static readonly Color LockedTint = new Color(0.42f, 0.46f, 0.52f, 1f);

        private Image stage;
        private RectTransform stageRt;

        // Score card
        private Text cardTitle;
        private Text cardState;
        private Text hpText;
        private Text waterText;
        private Image cardClear;
        private Image cardPerfect;
        private GameObject hpRow;
        private float particleHp;
        /// <summary>Point icon size on the score card.</summary>
        public const float CardPointSize = 40f;

        /// <summary>Point icon size in the header.</summary>
        public const float HeaderPointSize = 20f;
        private Button playBtn;
        private Button challengesBtn;
        private Button challengesLockedBtn;

        public const float DotAlpha = 0.7f;
        /// <summary>Narrower than the stage.</summary>
        public const float CardWidth = 200f;
        public const float PathY = -155f;
        /// <summary>
        /// The path spans at most this far either side of the centre; MaxPitch caps it for short
        /// campaigns.
        /// </summary>
        private const float SpanHalf = 380f;
        private const float MaxPitch = 120f;
        /// <summary>
        /// SlabBoxFor keeps at least this much space between neighbouring islands.
        /// </summary>
        private const float MinSlabGap = 16f;

        /// <summary>An island's nominal footprint, 56 x 32.</summary>
        public const float SlabBoxW = 56f;
        public const float SlabBoxH = 32f;
        /// <summary>The stage frame's border around its map.</summary>
        public const float StagePad = 5f;

        /// <summary>An island frame's border around its map.</summary>
        public const float ThumbPad = 3f;

        /// <summary>The selected island rides up by this much.</summary>
        private const float SelectedLift = 6f;
        /// <summary>The selection ring's inset inside the frame.</summary>
        private const float RingInset = 1f;

        public const float DotPitch = 6f;
        public const float DotInset = 4f;
        public const float DotSize = 2f;
        public const float IslandMarkSize = 14f;
        public const float IslandMarkStep = 5f;
        public const float LockedPlankAlpha = 0.5f;
        public const float UnderHeight = 14f;

        // Points header
        private Text basicPts;
        private Text clearPts;
        private Text perfectPts;

        public bool ModalOpen { get { return modal != null && modal.IsOpen; } }

        private ChallengeModal modal;

        public void CloseModal() { modal?.Close(); }

        /// <summary>The challenge picked for the selected level, if any.</summary>
        private ChallengeDef pick;

        public const float DefaultParticleHp = 1f;

        private WaterTD.Game.TutorialMarker challengesNote;
        private GameObject challengesShield;

        /// <summary>
        /// Without a Root the page never counts as showing.
        /// </summary>
        private bool IsShowing { get { return Root != null && (Showing == null ? Root.activeInHierarchy : Showing()); } }

        /// <summary>The first open level with no saved unlock moment yet that was never attempted, or -1.</summary>
        public static int UnlockMomentFor(CampaignAsset campaign, SaveData save)
        {
            // Only the first such level gets a moment; BeginUnlocks marks the rest as seen without
            // one.
            foreach (int i in UnlocksToAnnounce(campaign, save))
                if (save.Attempts(campaign.levels[i].name) == 0) return i;
            return -1;
        }

        /// <summary>Whether the challenges lock on this level is cleared but not yet seen breaking.</summary>
        public static bool ChallengeLockToBreak(CampaignAsset campaign, SaveData save, int i)
        {
            // While the challenge baseline is pending, no lock breaks; RecordChallengeBaseline
            // first marks the levels already cleared as seen.
            if (!HasChallenges(campaign) || save == null || save.challengeUnlocksBaselinePending) return false;
            if (i < 0 || i >= campaign.levels.Length || campaign.levels[i] == null) return false;
            string level = campaign.levels[i].name;
            return ClearEarned(save, level) && (save.challengeUnlocksSeen == null || !save.challengeUnlocksSeen.Contains(level));
        }

        /// <summary>On a save still waiting for its baseline, marks every cleared level's challenge lock as seen.</summary>
        public static bool RecordChallengeBaseline(CampaignAsset campaign, SaveData save)
        {
            if (campaign == null || campaign.levels == null || save == null || !save.challengeUnlocksBaselinePending) return false;
            // The flag is cleared before the loop. The method returns true even when no level was
            // cleared, so the caller still writes the cleared flag.
            save.challengeUnlocksBaselinePending = false;
            foreach (var level in campaign.levels)
                if (level != null && ClearEarned(save, level.name))
                    RecordChallengeUnlockSeen(save, level.name);
            return true;
        }

        /// <summary>Marks one level's challenge lock as seen; true when the save changed.</summary>
        public static bool RecordChallengeUnlockSeen(SaveData save, string levelName)
        {
            if (save == null || string.IsNullOrEmpty(levelName)) return false;
            if (save.challengeUnlocksSeen == null) save.challengeUnlocksSeen = new List<string>();
            if (save.challengeUnlocksSeen.Contains(levelName)) return false;
            save.challengeUnlocksSeen.Add(levelName);
            return true;
        }

        private void PersistBaselines()
        {
            // Read before recording, because the records clear both flags.
            bool pending = save.unlocksBaselinePending | save.challengeUnlocksBaselinePending;
            if (save.unlocksBaselinePending) RecordUnlocksSeen(campaign, save);
            RecordChallengeBaseline(campaign, save);
            // The disk is neither loaded nor written when neither baseline was pending.
            if (!pending) return;
            // A fresh disk load gets the same records, and only that copy is written. Nothing else
            // from the in-memory save reaches the disk here.
            var disk = SaveStore.Load(SaveStore.DefaultPath);
            // The plain | makes the challenge baseline run on disk even when the unlock half
            // already returned true.
            if ((disk.unlocksBaselinePending && RecordUnlocksSeen(campaign, disk)) | RecordChallengeBaseline(campaign, disk))
                SaveStore.Save(SaveStore.DefaultPath, disk);
        }

        /// <summary>The island about to get its unlock moment is shown locked until then.</summary>
        private void DressUnannounced()
        {
            int i = momentIsland;
            if (i < 0) return;
            maps[i].color = LockedTint;
            numbers[i].color = InkSoft;
            // Hides the whole marks row, the parent of the first pip.
            marks[i][0].transform.parent.gameObject.SetActive(false);
            var btn = islands[i].GetComponent<Button>();
            if (btn != null) btn.interactable = false;
        }

        /// <summary>Shows an island as open again after its moment.</summary>
        private void OpenIsland(int i)
        {
            // Clears the moment first, so MarkSelected stops drawing this island as locked.
            if (momentIsland == i) momentIsland = -1;
            if (i < 0 || i >= islands.Count || islands[i] == null) return;
            maps[i].color = Color.white;
            // The state comes without the pick, like every island number.
            numbers[i].color = IslandNumberColor(StateKind(campaign, save, i));
            var btn = islands[i].GetComponent<Button>();
            if (btn != null) btn.interactable = true;
        }

        /// <summary>Builds the page under the canvas and opens it on the arrival level.</summary>
        public static LevelSelectPage Build(
            Transform canvas, CampaignAsset campaign, SaveData save, float particleHp,
            Action openTree, Action back, Action<LevelAsset, ChallengeDef> play,
            LevelAsset[] fullLevels = null)
        {
            var page = new LevelSelectPage { campaign = campaign, save = save, play = play, particleHp = particleHp };
            var root = new GameObject("Levels", typeof(RectTransform));
            root.transform.SetParent(canvas, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            page.Root = root;

            // The title, centred at the top.
            var title = Title(root.transform, Loc.T("levels.title"));
            Anchor(title.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -40f));
            ((RectTransform)title.transform).sizeDelta = new Vector2(400f, 24f);

            var hdr = RowPanel(root.transform, "Points");
            var hdrFit = hdr.AddComponent<ContentSizeFitter>();
            hdrFit.horizontalFit = hdrFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Anchor(hdr, new Vector2(0f, 1f), new Vector2(6f, -6f));
            hdr.GetComponent<HorizontalLayoutGroup>().spacing = 12f;
            page.basicPts = Balance(hdr.transform, CostKind.Basic);
            page.clearPts = Balance(hdr.transform, CostKind.Clear);
            page.perfectPts = Balance(hdr.transform, CostKind.Perfect);
            page.RefreshPoints(save);

            // The stage: the selected level's map, large.
            page.stage = Framed(root.transform, "Stage", out page.stageRt);
            page.stageRt.anchoredPosition = StagePos;
            page.stageRt.GetComponent<Image>().raycastTarget = false;

            // The score card, one panel: name, state, points, HP, water, buttons.
            var card = Panel(root.transform, "Card");
            var cardRt = (RectTransform)card.transform;
            cardRt.anchorMin = cardRt.anchorMax = new Vector2(0.5f, 0.5f);
            cardRt.pivot = new Vector2(0.5f, 0.5f);
            cardRt.anchoredPosition = CardPos;
            cardRt.sizeDelta = new Vector2(CardWidth, 0f);
            // One fit mode only: the width is fixed.
            card.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var vlg = card.GetComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(12, 12, 10, 12); vlg.spacing = 6f;
            vlg.childControlWidth = true; vlg.childForceExpandWidth = true;

            var cv = card.transform;
            page.cardTitle = Title(cv, "");
            page.cardState = Label(cv, "", 16);
            page.cardState.alignment = TextAnchor.MiddleCenter;
            // The clear and perfect points, earned or hollow.
            var cardPts = PointRow(cv, 12f);
            page.cardClear = PointIcon(cardPts, CardPointSize);
            page.cardPerfect = PointIcon(cardPts, CardPointSize);

            Rule(cv);

            var hpRow = IconRow(cv, SpriteKeys.Ui("icon.water_s"));
            page.hpRow = hpRow.gameObject;
            page.hpText = Label(hpRow, "", 16);
            Rule(cv);
            var wRow = IconRow(cv, SpriteKeys.Ui("icon.drops_s"));
            page.waterText = Label(wRow, "", 16);

            // Play starts the level without a challenge; the challenges button
            // opens the modal to choose one first.
            page.playBtn = MenuButton(cv, Loc.T("levels.play"), () => page.play?.Invoke(campaign.levels[page.selected], null), "button_primary");
            page.challengesBtn = MenuButton(cv, ChallengesLabel, () => page.OpenChallenges(), "button");
            // The open button's locked stand-in, shown until challenges open here.
            page.challengesLockedBtn = LockedPlank(cv, ChallengesLabel);

            // Keeps the modal's choice as the pick, so the card and a return can carry it.
            page.modal = ChallengeModal.Build(root.transform, campaign.challenges, def =>
            {
                page.pick = def;
                page.play?.Invoke(campaign.levels[page.selected], def);
            });

            // One island per level, plus the demo's locked islands past those.
            int count = campaign.levels.Length;
            // Adds the demo's locked islands only in the demo. A null fullLevels adds none.
            int slots = count + (Demo.On ? DemoIslands.Count(fullLevels) : 0);
            // A campaign with a single slot gets no islands or dots at all, and the islands list
            // stays empty.
            if (slots > 1)
            {
                var islandBox = SlabBoxFor(slots);
                for (int i = 0; i < count; i++)
                    page.MakeIsland(root.transform, i, PathPos(i, slots), islandBox);
                // The demo's own islands: the full game's art, a lock over it.
                for (int i = count; i < slots; i++)
                {
                    // Slot i indexes the full campaign, so each demo island shows that full
                    // level's own map. These islands are never unlocked and get no button.
                    page.MakeIsland(root.transform, i, PathPos(i, slots), islandBox, DemoIslands.Sprite(fullLevels, i, islandBox), false);
                    ChainUp(page.islands[i]);
                }
                // Starts at 1 because each gap belongs to the island on its right.
                for (int i = 1; i < slots; i++)
                    page.MakeDots(root.transform, i);
            }

            // Back and the skill tree, low in the two bottom corners.
            Corner(MenuButton(root.transform, Loc.T("levels.menu"), () => back?.Invoke(), "button"), left: true);
            Corner(TreeButton(root.transform, Loc.T("levels.skill_tree"), () => openTree?.Invoke(), false), left: false);
            if (Demo.On)
            {
                var more = MenuButton(root.transform, Loc.T("demo.levels.more"), DemoStore.Open, "button", Gold);
                Anchor(more.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 12f));
                ((RectTransform)more.transform).sizeDelta = new Vector2(MorePlankWidth, 28f);
            }

            // The selection must come before the pick, because ArrivalPick compares against the
            // selected level.
            page.selected = ArrivalSelection(campaign, save, MetaHooks.SelectedLevel);
            page.pick = ArrivalPick(campaign, save, campaign.levels[page.selected], MetaHooks.SelectedLevel, MetaHooks.SelectedChallenge);
            page.momentIsland = UnlockMomentFor(campaign, save);
            // Without islands, for example with one slot, the moment has nothing to fly, so it is
            // dropped.
            if (page.momentIsland >= page.islands.Count) page.momentIsland = -1;
            // ShowSelected runs first; DressUnannounced then overwrites the colours MarkSelected
            // set on the waiting island.
            page.ShowSelected(false);
            page.DressUnannounced();
            return page;
        }

        /// <summary>The first open level not yet cleared, or the last open one.</summary>
        public static int DefaultSelection(CampaignAsset campaign, SaveData save)
        {
            // Stays 0 even when level 0 is locked. An empty campaign also gives 0.
            int open = 0;
            for (int i = 0; i < campaign.levels.Length; i++)
            {
                // Unlocks are read as a prefix: the first locked level ends the search.
                if (!campaign.IsUnlocked(i, save)) break;
                open = i;
                if (!save.IsCleared(campaign.levels[i].name)) return i;
            }
            return open;
        }

        /// <summary>A level's state, without a challenge.</summary>
        public static LevelState StateKind(CampaignAsset campaign, SaveData save, int i)
        {
            return StateKind(campaign, save, i, null);
        }

        /// <summary>
        /// A level's state under a pick. Locked beats the rest; perfected beats cleared,
        /// because the better result is the one worth reading back.
        /// </summary>
        public static LevelState StateKind(CampaignAsset campaign, SaveData save, int i, ChallengeDef pick)
        {
            if (!campaign.IsUnlocked(i, save)) return LevelState.Locked;
            string level = campaign.levels[i].name;
            // Perfected is tested before cleared, so a perfect-only save reads as perfected, not
            // uncleared.
            if (PerfectEarned(save, level, pick)) return LevelState.Perfected;
            if (!ClearEarned(save, level, pick)) return LevelState.Uncleared;
            return LevelState.Cleared;
        }

        public static string StateLabel(LevelState s) { return Loc.T("levels.state." + s.ToString().ToLowerInvariant()); }
        /// <summary>One level's state, as its localized label.</summary>
        public static string StateOf(CampaignAsset campaign, SaveData save, int i) { return StateLabel(StateKind(campaign, save, i)); }

        /// <summary>Challenges open on a cleared level, or everywhere under the dev unlock.</summary>
        public static bool ChallengesOpen(SaveData save, string levelName)
        {
            return DevUnlock.On || ClearEarned(save, levelName);
        }

        /// <summary>The turrets the player holds, for a challenge's offer to read.</summary>
        public static int TurretsOwned(SaveData save)
        {
            // The dev unlock counts every turret in the roster as owned.
            if (DevUnlock.On) return Roster.TurretOrder.Length;
            int n = 0;
            foreach (var b in Roster.TurretOrder)
                if (save.NodeRanks("turret." + Roster.Key(b) + ".unlock") > 0) n++;
            return n;
        }

        /// <summary>The same label whether the button is open or locked.</summary>
        public static string ChallengesLabel { get { return Loc.T("levels.challenges"); } }

        public static bool HasChallenges(CampaignAsset campaign)
        {
            return campaign != null && campaign.challenges != null && campaign.challenges.Length > 0;
        }

        /// <summary>
        /// The level the page opens on: the one last played if it is open, else the default;
        /// one before it when that level's unlock moment is still to be shown.
        /// </summary>
        public static int ArrivalSelection(CampaignAsset campaign, SaveData save, LevelAsset last)
        {
            int i = campaign.IndexOf(last);
            if (i < 0 || !campaign.IsUnlocked(i, save)) i = DefaultSelection(campaign, save);
            // Steps back one level, so the page does not open on the island that is about to fly
            // in. Level 0 never steps back.
            if (i > 0 && i == UnlockMomentFor(campaign, save)) i--;
            return i;
        }

        /// <summary>
        /// The pick a return may carry: the last level's challenge, when the page opens on the
        /// level it was played on and the pick can still be kept there.
        /// </summary>
        public static ChallengeDef ArrivalPick(
            CampaignAsset campaign, SaveData save,
            LevelAsset selected, LevelAsset last, ChallengeDef lastPick)
        {
            // Compares asset references, so the pick is carried only to the same level object.
            if (selected == null || selected != last) return null;
            return KeepPick(campaign, save, selected, campaign.ChallengeById(lastPick?.id));
        }

        /// <summary>
        /// The pick kept on a level, or none when challenges are not open there, the challenge
        /// is not open yet, or it is not offered on that level.
        /// </summary>
        public static ChallengeDef KeepPick(CampaignAsset campaign, SaveData save, LevelAsset level, ChallengeDef pick)
        {
            return pick != null && level != null
                   && ChallengesOpen(save, level.name)
                   && Challenges.Open(pick, TurretsOwned(save))
                   && Challenges.OfferedOn(pick, System.Array.IndexOf(campaign.levels, level) + 1)
                ? pick : null;
        }

        /// <summary>The state's colour, for the map's number and the card's label.</summary>
        public static Color32 StateColor(LevelState state)
        {
            switch (state)
            {
                case LevelState.Perfected: return Gold;
                case LevelState.Cleared: return BlueInk;
                default: return Ink;
            }
        }

        /// <summary>A level counts as cleared on its clear flag or its perfect flag.</summary>
        public static bool ClearEarned(SaveData save, string levelName)
        {
            // A perfect flag alone also counts as cleared.
            return save.IsCleared(levelName) || save.IsPerfect(levelName);
        }

        /// <summary>Perfect, on the saved flag.</summary>
        public static bool PerfectEarned(SaveData save, string levelName)
        {
            return save.IsPerfect(levelName);
        }

        /// <summary>The picked challenge's own flags, or the level's when none is picked.</summary>
        public static bool ClearEarned(SaveData save, string levelName, ChallengeDef pick)
        {
            // A challenge's flags are kept apart from the level's own flags.
            return pick != null
                ? save.IsChallengeCleared(levelName, pick.id) || save.IsChallengePerfect(levelName, pick.id)
                : ClearEarned(save, levelName);
        }

        public static bool PerfectEarned(SaveData save, string levelName, ChallengeDef pick)
        {
            return pick != null ? save.IsChallengePerfect(levelName, pick.id) : PerfectEarned(save, levelName);
        }

        /// <summary>The lowest and highest HP the level's waves spawn (at least 1), or null when it has no waves.</summary>
        public static Vector2Int? HpRange(LevelAsset level, float particleHp)
        {
            if (level == null || level.waves == null || level.waves.Length == 0) return null;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var w in level.waves)
            {
                lo = Mathf.Min(lo, w.hpMultiplier);
                hi = Mathf.Max(hi, w.hpMultiplier);
            }
            // Example: particleHp 10 with multipliers 0.5 and 2.4 gives 5 to 24. A product below
            // 0.5 rounds to 0 and is raised to 1.
            int min = Mathf.Max(1, Mathf.RoundToInt(particleHp * lo));
            int max = Mathf.Max(1, Mathf.RoundToInt(particleHp * hi));
            return new Vector2Int(min, max);
        }

        /// <summary>The range as the card prints it: a single value, or lowest to highest.</summary>
        public static string HpText(Vector2Int r)
        {
            // Equal ends print a single value instead of a range.
            return r.x == r.y ? Loc.F("levels.hp", ("hp", Loc.Number(r.x))) : Loc.F("levels.hp_range", ("lo", Loc.Number(r.x)), ("hi", Loc.Number(r.y)));
        }

        /// <summary>The level's total water, as the card prints it.</summary>
        public static string WaterText(int total)
        {
            return Loc.Number(total);
        }

        private void MakeIsland(Transform parent, int i, Vector2 pos, Vector2 box)
        {
            MakeIsland(parent, i, pos, box, IslandPainter.Sprite(campaign.levels[i], box), campaign.IsUnlocked(i, save));
        }

        private void MakeIsland(Transform parent, int i, Vector2 pos, Vector2 box, Sprite sprite, bool unlocked)
        {
            // The island's frame and map, at its place on the path.
            var map = Framed(parent, "Island_" + (i + 1), out var frame);
            frame.anchoredPosition = pos;
            Fit(frame, map, sprite, box, ThumbPad);
            // Locked islands are dimmed.
            map.color = unlocked ? Color.white : LockedTint;
            // Sits one unit inside the frame on every side.
            var ring = Ring(frame, frame.sizeDelta - 2f * Vector2.one);
            ring.SetActive(false);

            // Under the island: its marks, then its number.
            var under = new GameObject("Under", typeof(RectTransform));
            under.transform.SetParent(frame, false);
            var urt = (RectTransform)under.transform;
            urt.anchorMin = urt.anchorMax = new Vector2(0.5f, 0f);
            urt.pivot = new Vector2(0.5f, 1f);
            // Hangs 4 units below the frame, with its top edge at the pivot.
            urt.anchoredPosition = new Vector2(0f, -4f);
            urt.sizeDelta = new Vector2(70f, UnderHeight);
            var urow = under.AddComponent<HorizontalLayoutGroup>();
            urow.spacing = 2f;
            urow.childAlignment = TextAnchor.MiddleCenter;
            urow.childControlWidth = urow.childControlHeight = true;
            urow.childForceExpandWidth = urow.childForceExpandHeight = false;
            var mrow = new GameObject("Marks", typeof(RectTransform));
            mrow.transform.SetParent(under.transform, false);
            var mle = mrow.AddComponent<LayoutElement>();
            mle.minHeight = mle.preferredHeight = IslandMarkSize;
            // Sized for the most marks an island can show: the level's own, plus one per
            // challenge.
            var pips = new Image[1 + (campaign.challenges?.Length ?? 0)];
            // Built from last to first, so lower marks are later siblings. With a 5-unit step
            // under 14-unit icons, each lower mark draws over the next one.
            for (int p = pips.Length - 1; p >= 0; p--)
            {
                var pip = new GameObject("Mark_" + p, typeof(RectTransform)).AddComponent<Image>();
                pip.transform.SetParent(mrow.transform, false);
                pip.raycastTarget = false;
                var prt = (RectTransform)pip.transform;
                prt.pivot = new Vector2(0f, 0.5f);
                prt.anchorMin = prt.anchorMax = new Vector2(0f, 0.5f);
                prt.sizeDelta = new Vector2(IslandMarkSize, IslandMarkSize);
                prt.anchoredPosition = new Vector2(p * IslandMarkStep, 0f);
                pips[p] = pip;
            }
            // Hidden until SetMarks decides what the island shows.
            mrow.SetActive(false);
            marks.Add(pips);

            var number = Label(under.transform, (i + 1).ToString(), 16);
            number.alignment = TextAnchor.MiddleCenter;
            number.raycastTarget = false;
            number.color = unlocked ? Ink : InkSoft;

            if (unlocked)
            {
                var btn = frame.gameObject.AddComponent<Button>();
                NoTint(btn);
                btn.targetGraphic = frame.GetComponent<Image>();
                int idx = i;
                // A click first ends any running moment or lock break. Changing level drops the
                // pick; clicking the same island keeps it.
                btn.onClick.AddListener(() =>
                {
                    FinishUnlocks();
                    if (selected != idx) pick = null;
                    selected = idx;
                    ShowSelected(true);
                });
                // Hovering lifts it, once the reveal has settled.
                int slot = i;
                // Both delegates are read at pointer time, so they follow the current selection
                // and reveal.
                frame.gameObject.AddComponent<IslandHover>().Bind(() => RestOf(slot), () => Time.unscaledTime >= revealUntil);
            }
            else frame.GetComponent<Image>().raycastTarget = false;
            islands.Add(frame);
            maps.Add(map);
            islandRest.Add(pos);
            rings.Add(ring);
            numbers.Add(number);
        }

        /// <summary>A lock over a demo-only island, when the art has one.</summary>
        private static void ChainUp(RectTransform island)
        {
            Vector2 box = island.sizeDelta;
            // A box narrower than 1.3 times its height uses the square lock art; a 56 x 32 box, at
            // 1.75, takes the wide one.
            string key = SpriteKeys.Ui(box.x < 1.3f * box.y ? "island_lock_sq" : "island_lock");
            // Without real lock art, the demo island shows only its dimmed map.
            if (!HudSkin.HasRealIcon(key)) return;
            Sprite art = SpriteLibrary.Load().Resolve(key);
            var go = new GameObject("Lock", typeof(RectTransform));
            go.transform.SetParent(island, false);
            var img = go.AddComponent<Image>();
            img.sprite = art;
            img.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Drawn at the art's own size, not fitted to the island.
            rt.sizeDelta = art.rect.size;
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// The dot positions across a connector's gap: one every six units, the run
        /// centred, none at all when there is no gap left.
        /// </summary>
        public static List<float> DotXs(float from, float to)
        {
            const float step = DotPitch, edge = DotInset;
            var xs = new List<float>();
            float a = from + edge, b = to - edge;
            if (b < a) return xs;
            // Example: from 0 to 40, the run covers 4 to 36, so n = floor(32 / 6) + 1 = 6, first =
            // round(20 - 15) = 5, and the dots fall at 5, 11, ... 35. A run with a == b gets one
            // dot.
            int n = Mathf.FloorToInt((b - a) / step) + 1;
            // Rounding snaps the run to whole units, so it can sit up to half a unit off centre.
            float first = Mathf.Round((a + b) * 0.5f - (n - 1) * step * 0.5f);
            for (int k = 0; k < n; k++) xs.Add(first + k * step);
            return xs;
        }

        private void MakeDots(Transform parent, int i)
        {
            // The gap runs from the left island's right edge to the right island's left edge.
            float left = islandRest[i - 1].x + Half(i - 1), right = islandRest[i].x - Half(i);
            foreach (float x in DotXs(left, right))
            {
                var go = new GameObject("Dot", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(DotSize, DotSize);
                rt.anchoredPosition = new Vector2(x, PathY);
                var img = go.AddComponent<Image>();
                img.sprite = ProceduralSprites.Pixel();
                // The tone-down is blend alpha.
                img.color = new Color(InkSoft.r / 255f, InkSoft.g / 255f, InkSoft.b / 255f, DotAlpha);
                img.raycastTarget = false;
                // Made the first sibling, so every dot draws behind the islands and the panels.
                go.transform.SetAsFirstSibling();
                dots.Add((img, i));
            }
        }

        /// <summary>An island's own half-width along the line, for its dots.</summary>
        private float Half(int i) { return Mathf.Max(4f, islands[i].sizeDelta.x * 0.5f); }

        /// <summary>A slot's resting place, lifted when it is selected.</summary>
        private Vector2 RestOf(int i) { return islandRest[i] + (i == selected ? new Vector2(0f, SelectedLift) : Vector2.zero); }

        /// <summary>
        /// Shows the selected level on the stage, its card and the islands' marks;
        /// animated, the stage fades in and a pending lock break is scheduled.
        /// </summary>
        private void ShowSelected(bool animate)
        {
            var level = campaign.levels[selected];
            // The stage is painted for StageBox, so it shares the cache entry for that level at
            // that size.
            Fit(stageRt, stage, IslandPainter.Sprite(level, StageBox), StageBox, StagePad);
            FillCard();
            MarkSelected(animate);
            if (animate)
            {
                var img = stage;
                Tween.Run(0.2f, k => img.color = new Color(1f, 1f, 1f, k));
                // Every animated selection asks for a break; ScheduleLockBreak returns early when
                // no lock is pending.
                ScheduleLockBreak(LockBreakBeat);
            }
        }

        /// <summary>Fills the score card for the selected level.</summary>
        private void FillCard()
        {
            var level = campaign.levels[selected];
            cardTitle.text = Loc.F("levels.level", ("n", selected + 1));
            var lib = SpriteLibrary.Load();
            // A pick that can no longer be kept on this level is dropped.
            pick = KeepPick(campaign, save, level, pick);
            var state = StateKind(campaign, save, selected);
            cardState.text = StateLabel(state);
            cardState.color = StateColor(state);
            cardClear.sprite = PointSprite(lib, "clear", ClearEarned(save, level.name));
            cardPerfect.sprite = PointSprite(lib, "perfect", PerfectEarned(save, level.name));
            var hp = HpRange(level, particleHp);
            hpRow.SetActive(hp.HasValue);
            if (hp.HasValue) hpText.text = HpText(hp.Value);
            waterText.text = WaterText(level.TotalWater);
            // A locked level cannot be played.
            playBtn.gameObject.SetActive(state != LevelState.Locked);
            // The open button, or its locked stand-in until challenges open on this level.
            bool earned = state != LevelState.Locked && HasChallenges(campaign);
            bool open = earned && ChallengesOpen(save, level.name) && !ChallengeLockToBreak(campaign, save, selected);
            challengesBtn.gameObject.SetActive(open);
            challengesLockedBtn.gameObject.SetActive(earned && !open);
        }

        /// <summary>
        /// The selected island floats with its ring; every island's number and marks
        /// show its state.
        /// </summary>
        private void MarkSelected(bool animate)
        {
            var lib = SpriteLibrary.Load();
            for (int i = 0; i < islands.Count; i++)
            {
                bool sel = i == selected;
                rings[i].SetActive(sel);
                // Demo islands and the island awaiting its moment read as locked.
                var state = i < campaign.levels.Length && i != momentIsland ? StateKind(campaign, save, i) : LevelState.Locked;
                numbers[i].color = IslandNumberColor(state);
                // A locked island wears no marks.
                var pips = state == LevelState.Locked ? NoMarks : IslandMarks(campaign, save, i);
                SetMarks(i, pips, lib);
                var rt = islands[i];
                var rest = RestOf(i);
                // Without animation the island jumps to its place, which cancels nothing already
                // tweening.
                if (!animate) rt.anchoredPosition = rest;
                else { var from = rt.anchoredPosition; Tween.Run(0.12f, k => rt.anchoredPosition = Vector2.Lerp(from, rest, k)); }
            }
        }

        /// <summary>One pip per result: perfect over clear, none without either.</summary>
        private static string Pip(bool clear, bool perfect)
        {
            if (perfect) return "pip_perfect";
            if (clear) return "pip_clear";
            return null;
        }

        /// <summary>An island's marks: the level's own pip, then one per challenge offered there.</summary>
        public static List<string> IslandMarks(CampaignAsset campaign, SaveData save, int i)
        {
            var pips = new List<string>();
            string level = campaign.levels[i].name;
            string head = Pip(ClearEarned(save, level), PerfectEarned(save, level));
            if (head != null) pips.Add(head);
            if (campaign.challenges == null) return pips;
            foreach (var c in campaign.challenges)
            {
                string pip = c != null && Challenges.OfferedOn(c, i + 1) ? Pip(ClearEarned(save, level, c), PerfectEarned(save, level, c)) : null;
                if (pip != null) pips.Add(pip);
            }
            return pips;
        }

        /// <summary>Shows an island's first pips.Count marks and sizes their row to fit.</summary>
        private void SetMarks(int i, List<string> pips, SpriteLibrary lib)
        {
            var cells = marks[i];
            var row = cells[0].transform.parent.gameObject;
            row.SetActive(pips.Count > 0);
            for (int p = 0; p < cells.Length; p++)
            {
                bool show = p < pips.Count;
                cells[p].gameObject.SetActive(show);
                if (show) cells[p].sprite = lib.Resolve(SpriteKeys.Ui(pips[p]));
            }
            var le = row.GetComponent<LayoutElement>();
            // Example: three pips need 14 + 2 x 5 = 24 units. With none, the row is 14 wide but
            // hidden.
            le.minWidth = le.preferredWidth = IslandMarkSize + Mathf.Max(0, pips.Count - 1) * IslandMarkStep;
        }

        /// <summary>An island's number colour: soft for a locked level, else the state's colour.</summary>
        public static Color32 IslandNumberColor(LevelState s)
        {
            return s == LevelState.Locked ? InkSoft : StateColor(s);
        }

        /// <summary>A square point icon of the given size, for a layout row.</summary>
        internal static Image PointIcon(Transform parent, float size)
        {
            var go = new GameObject("Point", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = le.minHeight = le.preferredHeight = size;
            return img;
        }

        /// <summary>The earned point sprite or the hollow one (point_clear, point_perfect).</summary>
        internal static Sprite PointSprite(SpriteLibrary lib, string kind, bool earned)
        {
            return lib.Resolve(SpriteKeys.Ui(earned ? "point_" + kind : "point_" + kind + "_hollow"));
        }

        /// <summary>A centred horizontal row for point icons, at the caller's spacing.</summary>
        private static Transform PointRow(Transform parent, float spacing)
        {
            var go = new GameObject("Points", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var hlg = go.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = spacing;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = hlg.childControlHeight = true;
            hlg.childForceExpandWidth = hlg.childForceExpandHeight = false;
            return go.transform;
        }

        private void OpenChallenges()
        {
            // The modal takes the level number 1-based.
            modal.Open(campaign.levels[selected], selected + 1, save, pick, TurretsOwned(save));
        }

        /// <summary>
        /// The challenges button's locked stand-in: a lock icon and the label in soft ink,
        /// its background faded, not pressable.
        /// </summary>
        internal static Button LockedPlank(Transform parent, string label)
        {
            var b = IconButton(parent, SpriteKeys.Ui("icon.lock_s"), label, null, "button", InkSoft);
            b.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            SetChrome(b, "button");
            var bg = b.transform.Find("Bg");
            // The fade applies only when the button has a child named Bg.
            if (bg != null) bg.GetComponent<Image>().color = new Color(1f, 1f, 1f, LockedPlankAlpha);
            b.interactable = false;
            return b;
        }

        /// <summary>A thin divider line across the card.</summary>
        internal static void Rule(Transform card)
        {
            var go = new GameObject("Rule", typeof(RectTransform));
            go.transform.SetParent(card, false);
            var img = go.AddComponent<Image>();
            img.sprite = ProceduralSprites.Pixel();
            img.color = new Color(Edge.r / 255f, Edge.g / 255f, Edge.b / 255f, 0.45f);
            img.raycastTarget = false;
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = 1f;
        }

        /// <summary>A panel frame with a map image centred inside it.</summary>
        private static Image Framed(Transform parent, string name, out RectTransform frame)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            frame = (RectTransform)go.transform;
            frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
            var bg = go.AddComponent<Image>();
            bg.sprite = NineSlice(SpriteKeys.Ui("panel"), 6f);
            bg.type = Image.Type.Sliced;
            bg.pixelsPerUnitMultiplier = 1f;
            var m = new GameObject("Map", typeof(RectTransform));
            m.transform.SetParent(go.transform, false);
            var map = m.AddComponent<Image>();
            map.raycastTarget = false;
            var mrt = (RectTransform)m.transform;
            mrt.anchorMin = mrt.anchorMax = new Vector2(0.5f, 0.5f);
            return map;
        }

        /// <summary>Sets the map's sprite and sizes map and frame to it, the frame padded around.</summary>
        private static void Fit(RectTransform frame, Image map, Sprite sprite, Vector2 box, float pad)
        {
            map.sprite = sprite;
            map.enabled = sprite != null;
            // Without a sprite the map is hidden, but the frame is still sized to the box.
            Vector2 size = sprite != null ? sprite.rect.size : box;
            map.rectTransform.sizeDelta = size;
            // Example: a 50 x 30 map with ThumbPad 3 gets a 56 x 36 frame.
            frame.sizeDelta = size + 2f * pad * Vector2.one;
        }

        /// <summary>A header balance: the point icon and its count, in the cost's colour.</summary>
        private static Text Balance(Transform row, CostKind kind)
        {
            var go = new GameObject("Balance_" + kind, typeof(RectTransform));
            go.transform.SetParent(row, false);
            var hlg = go.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 3f;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlWidth = hlg.childControlHeight = true;
            hlg.childForceExpandWidth = hlg.childForceExpandHeight = false;
            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(go.transform, false);
            var icon = iconGo.AddComponent<Image>();
            icon.sprite = SpriteLibrary.Load().Resolve(SpriteKeys.Ui("point_" + kind.ToString().ToLowerInvariant()));
            icon.raycastTarget = false;
            var le = iconGo.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = le.minHeight = le.preferredHeight = HeaderPointSize;
            var text = Label(go.transform, "", 16);
            text.color = SkillTreeLayout.CostColor(kind);
            return text;
        }

        /// <summary>A one-pixel outline of the given size, centred on its parent.</summary>
        internal static GameObject Ring(Transform parent, Vector2 size, Color32? colour = null)
        {
            var go = new GameObject("Ring", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size;
            for (int k = 0; k < 4; k++)
            {
                var b = new GameObject("Bar", typeof(RectTransform));
                b.transform.SetParent(go.transform, false);
                var brt = (RectTransform)b.transform;
                // k 0 is the bottom bar, 1 the top, 2 the left and 3 the right.
                bool horiz = k < 2;          // top and bottom bars span, sides stand between
                float edge = k % 2 == 0 ? 0f : 1f;
                brt.anchorMin = horiz ? new Vector2(0f, edge) : new Vector2(edge, 0f);
                brt.anchorMax = horiz ? new Vector2(1f, edge) : new Vector2(edge, 1f);
                brt.pivot = new Vector2(0.5f, 0.5f);
                // Each bar is one unit thick and centred on its edge line, so half of it lies
                // outside the rect.
                brt.sizeDelta = horiz ? new Vector2(0f, 1f) : new Vector2(1f, 0f);
                brt.anchoredPosition = Vector2.zero;
                var img = b.AddComponent<Image>();
                img.sprite = ProceduralSprites.Pixel();
                img.color = colour ?? BlueInk;
                img.raycastTarget = false;
            }
            return go;
        }

        /// <summary>
        /// Keeps the tween's time even, so the fixed thresholds in Step land on schedule.
        /// </summary>
        private static float Linear(float t) { return t; }

        /// <summary>Points balances in the header; the card is refilled when it exists.</summary>
        public void RefreshPoints(SaveData s)
        {
            // Ignored until the header exists. Until then the page's save is not replaced either.
            if (s == null || basicPts == null) return;
            basicPts.text = Loc.Number(s.basicPoints);
            clearPts.text = Loc.Number(s.clearPoints);
            perfectPts.text = Loc.Number(s.perfectPoints);
            save = s;
            // Skipped during Build, before the card's texts exist.
            if (cardTitle != null) FillCard();
        }

        /// <summary>The distance between neighbouring islands along the path.</summary>
        public static float PitchFor(int count)
        {
            // Example: 8 slots give 760 / 7 ≈ 108.6. With 4 slots, 253.3 is capped to 120.
            return count > 1 ? Mathf.Min(MaxPitch, 2f * SpanHalf / (count - 1)) : 0f;
        }

        /// <summary>An island's box for this many slots, keeping a gap between neighbours.</summary>
        public static Vector2 SlabBoxFor(int count)
        {
            // Example: 20 slots give a pitch of 40, a width of 40 - 16 = 24 and a height of 24 x
            // 32 / 56 ≈ 13.7. The width never drops below 8.
            float w = count <= 1 ? SlabBoxW : Mathf.Min(SlabBoxW, PitchFor(count) - MinSlabGap);
            w = Mathf.Max(8f, w);
            return new Vector2(w, w * SlabBoxH / SlabBoxW);
        }

        /// <summary>A slot's place on the path, the row centred.</summary>
        public static Vector2 PathPos(int i, int count)
        {
            // Example: 3 slots at pitch 120 sit at -120, 0 and 120.
            return new Vector2(PitchFor(count) * (i - (count - 1) * 0.5f), PathY);
        }

        /// <summary>Fades the map in behind the scene wipe, then plays any pending unlocks.</summary>
        public void Reveal()
        {
            // Any running moment or break is settled first, so the fade starts from rest places.
            FinishUnlocks();
            revealUntil = float.MaxValue;   // no hover until the stagger lands
            var sg = stageRt.GetComponent<CanvasGroup>();
            if (sg == null) sg = stageRt.gameObject.AddComponent<CanvasGroup>();
            sg.alpha = 0f;
            var groups = new List<CanvasGroup>();
            foreach (var rt in islands)
            {
                var cg = rt.GetComponent<CanvasGroup>();
                if (cg == null) cg = rt.gameObject.AddComponent<CanvasGroup>();
                FadeTo(cg, 0f);
                groups.Add(cg);
            }
            foreach (var d in dots) SetDotAlpha(d.dot, 0f);
            int token = ++revealToken;   // a newer Reveal supersedes this one
            SceneWipe.WhenClear(() =>
            {
                // Also stops when the stage has been destroyed.
                if (token != revealToken || stage == null) return; // torn down, or superseded by a newer Reveal
                // Each island drifts up into place in turn, the dots after their island.
                revealUntil = Time.unscaledTime + 0.2f + Tween.Stagger(islands.Count, 0.06f, 0.4f);
                var srt = stageRt;
                Tween.Run(0.25f, k =>
                {
                    if (sg == null) return; // the page was torn down mid-sweep
                    sg.alpha = k;
                    srt.anchoredPosition = StagePos + new Vector2(0f, -10f * (1f - k));
                });
                for (int i = 0; i < islands.Count; i++)
                {
                    var rt = islands[i]; var rest = RestOf(i); var cg = groups[i];
                    Tween.Run(0.2f, k =>
                    {
                        if (cg == null) return; // the page was torn down mid-sweep
                        FadeTo(cg, k);
                        rt.anchoredPosition = rest + new Vector2(0f, -10f * (1f - k));
                    }, null, IslandDelay(i), () => FadeTo(cg, 1f), false);
                }
                foreach (var d in dots)
                {
                    var dot = d.dot; int onto = d.slot;
                    // Fades in 0.1 s after the island to the right of its gap starts.
                    Tween.Run(0.15f, k => SetDotAlpha(dot, k), null, IslandDelay(onto) + 0.1f, null, false);
                }
                // A pending baseline had already set momentIsland to -1 at build, so recording it
                // here announces nothing.
                PersistBaselines();
                // The moment starts 0.45 s after its island's stagger slot; with no moment, the
                // lock break waits RevealedBeat.
                BeginUnlocks(momentIsland >= 0 ? IslandDelay(momentIsland) + 0.45f : RevealedBeat);
            });
        }

        /// <summary>The open levels past the first whose unlock the player has not seen yet.</summary>
        public static List<int> UnlocksToAnnounce(CampaignAsset campaign, SaveData save)
        {
            var news = new List<int>();
            // Empty while the baseline is pending, so a first visit records what is open without
            // announcing it.
            if (campaign == null || campaign.levels == null || save == null || save.unlocksBaselinePending) return news;
            // Starts at 1, so level 0 is never announced.
            for (int i = 1; i < campaign.levels.Length; i++)
                if (campaign.levels[i] != null && campaign.IsUnlocked(i, save)
                    && (save.unlocksSeen == null || !save.unlocksSeen.Contains(campaign.levels[i].name)))
                    news.Add(i);
            return news;
        }

        /// <summary>Marks every open level's unlock as seen; true when the save changed.</summary>
        public static bool RecordUnlocksSeen(CampaignAsset campaign, SaveData save)
        {
            if (campaign == null || campaign.levels == null || save == null) return false;
            if (save.unlocksSeen == null) save.unlocksSeen = new List<string>();
            // Clearing a pending baseline counts as a change even when no name is added.
            bool dirty = save.unlocksBaselinePending;
            save.unlocksBaselinePending = false;
            for (int i = 0; i < campaign.levels.Length; i++)
            {
                var level = campaign.levels[i];
                if (level == null || !campaign.IsUnlocked(i, save) || save.unlocksSeen.Contains(level.name)) continue;
                save.unlocksSeen.Add(level.name);
                dirty = true;
            }
            return dirty;
        }

        private void PersistUnlocksSeen()
        {
            RecordUnlocksSeen(campaign, save);
            // The in-memory save and a fresh disk copy both get the names. The disk copy is
            // written only when it changed.
            var disk = SaveStore.Load(SaveStore.DefaultPath);
            if (RecordUnlocksSeen(campaign, disk)) SaveStore.Save(SaveStore.DefaultPath, disk);
        }

        /// <summary>An island's delay in the reveal's stagger.</summary>
        public static float IslandDelay(int i) { return Tween.Stagger(i + 1, 0.06f, 0.4f); }

        /// <summary>Sets a dot's alpha as a share of its resting alpha.</summary>
        private static void SetDotAlpha(Image dot, float k)
        {
            if (dot == null) return;
            var c = dot.color;
            dot.color = new Color(c.r, c.g, c.b, DotAlpha * Mathf.Clamp01(k));
        }

        /// <summary>Low in a bottom corner, the buttons' usual margin.</summary>
        private static void Corner(Button btn, bool left)
        {
            Anchor(btn.gameObject, new Vector2(left ? 0f : 1f, 0f), new Vector2(left ? 12f : -12f, 12f));
            ((RectTransform)btn.transform).sizeDelta = new Vector2(MaxPitch, 28f);
        }

        public LevelSelectPage() { }

        #region Level-reveal beats

        /// <summary>Back on the page after a level: plays any pending unlocks once the wipe clears.</summary>
        public void Returned()
        {
            int token = ++returnToken;
            SceneWipe.WhenClear(() =>
            {
                // Drops out when a newer Returned or a Left has bumped the token, or when the
                // stage is gone.
                if (token != returnToken || stage == null) return;
                BeginUnlocks(UnlockBeat);
            });
        }

        /// <summary>The page was closed under a moment; leave the map settled.</summary>
        public void Left() { returnToken++; FinishUnlocks(); EndChallengesNote(); }

        private int returnToken;

        /// <summary>Plays the pending unlock moment, if any, then the pending lock break.</summary>
        private void BeginUnlocks(float delay)
        {
            // A hidden page plays nothing and records nothing, so its unlocks wait for the next
            // show.
            if (!IsShowing) return;
            FinishUnlocks();
            int i = momentIsland;
            // Checked before PersistUnlocksSeen, which would mark this island as seen.
            bool announce = i >= 0 && UnlocksToAnnounce(campaign, save).Contains(i);
            // Marks every open level as seen, including those that never got a moment.
            PersistUnlocksSeen();
            if (announce)
            {
                var run = moment = new UnlockMoment(this, i);
                revealUntil = float.MaxValue;
                // k runs over 0 to 1; multiplying by Seconds hands Step the elapsed seconds its
                // thresholds expect.
                Tween.Run(UnlockMoment.Seconds, k => run.Step(k * UnlockMoment.Seconds), Linear, delay, run.Finish, false);
                // The lock break waits for the whole moment plus 0.1 s.
                delay += UnlockMoment.Seconds + 0.1f;
            }
            else if (i >= 0) OpenIsland(i);
            ScheduleLockBreak(delay);
        }

        private void ScheduleLockBreak(float delay)
        {
            // A break already running is finished first, so its pieces are cleaned up before a new
            // one starts.
            if (lockBreak != null)
            {
                lockBreak.Finish();
                lockBreak = null;
            }
            if (!IsShowing || !ChallengeLockToBreak(campaign, save, selected)) return;
            if (challengesLockedBtn == null || !challengesLockedBtn.gameObject.activeSelf) return;
            var run = lockBreak = new LockBreak(this, selected);
            Tween.Run(LockBreak.Seconds, k => run.Step(k * LockBreak.Seconds), Linear, delay, run.Finish, false);
        }

        /// <summary>Ends any running moment or lock break at once, leaving the page settled.</summary>
        public void FinishUnlocks()
        {
            var m = moment;
            // The field is cleared before Finish runs, so anything Finish calls back into finds
            // nothing left to end.
            moment = null;
            m?.Finish();
            var b = lockBreak;
            lockBreak = null;
            b?.Finish();
        }

        public bool UnlocksPlaying
        {
            get { return (moment != null && !moment.Over) || (lockBreak != null && !lockBreak.Over); }
        }

        /// <summary>A plain one-pixel-sprite image, centred, of the given size.</summary>
        private static Image Pixel(Transform parent, string name, Color colour, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.sprite = ProceduralSprites.Pixel();
            img.color = colour;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>A clear white sheet over the whole frame, for the flash.</summary>
        private static Image FlashSheet(RectTransform frame)
        {
            var img = Pixel(frame, "UnlockFlash", new Color(1f, 1f, 1f, 0f), Vector2.zero);
            var rt = (RectTransform)img.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return img;
        }

        /// <summary>The flash's alpha by age, in steps.</summary>
        private static void FlashAt(Image flash, float age)
        {
            if (flash == null) return;
            // Full white for 0.07 s, then 0.55 until 0.12, then 0.25 until 0.17, then clear. A
            // negative age is clear.
            float a = age < 0f ? 0f : age < 0.07f ? 1f : age < 0.12f ? 0.55f : age < 0.17f ? 0.25f : 0f;
            flash.color = new Color(1f, 1f, 1f, a);
        }

        /// <summary>Destroys an object, or a component's whole game object.</summary>
        private static void Kill(UnityEngine.Object o)
        {
            if (o == null) return;
            // For a component, the whole game object is destroyed, not only the component.
            UnityEngine.Object.Destroy(o is Component c ? c.gameObject : o);
        }

        /// <summary>
        /// Keeps flying art on whole units, so its pixels stay crisp.
        /// </summary>
        private static Vector2 Whole(Vector2 v) { return new Vector2(Mathf.Round(v.x), Mathf.Round(v.y)); }

        /// <summary>Starts a water ripple from an island after a delay.</summary>
        private void Swell(RectTransform rt, float delay)
        {
            // An inactive page starts no ripple. SeaSwells is added on first use.
            if (Root == null || rt == null || !Root.activeInHierarchy) return;
            var swells = Root.GetComponent<SeaSwells>();
            if (swells == null) swells = Root.AddComponent<SeaSwells>();
            swells.Add(rt, delay);
        }

        /// <summary>Paints twelve dithered rays around the centre, every other one shorter, turned by the given angle.</summary>
        private static void PaintRays(Texture2D tex, Color32[] px, float turn)
        {
            // The texture is 128 pixels with a centre at 64; the rays run from radius 14 to 63, so
            // they stay inside it.
            const float half = RaySize * 0.5f, inner = 14f, outer = 63f;
            for (int y = 0; y < RaySize; y++)
            {
                for (int x = 0; x < RaySize; x++)
                {
                    // The 0.5 samples each pixel at its centre.
                    float dx = x - half + 0.5f, dy = y - half + 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    var c = new Color32(0, 0, 0, 0);
                    if (r >= inner && r <= outer)
                    {
                        // Twelve sectors around the circle, turned by the given angle in radians.
                        float spoke = (Mathf.Atan2(dy, dx) + turn) / (2f * Mathf.PI) * 12f;
                        // Each ray fills the first half of its sector; the other half is the gap
                        // before the next ray.
                        float along = Mathf.Repeat(spoke, 1f);
                        float reach = (r - inner) / (outer - inner);
                        // Odd sectors reach only 0.7 of the span.
                        float length = Mathf.FloorToInt(Mathf.Repeat(spoke, 12f)) % 2 == 1 ? 0.7f : 1f;
                        // The fill falls from 1.15 at the inner edge to 0.15 at the ray's tip, so
                        // the dither thins toward the tip.
                        float fill = 1.15f - reach / length;
                        if (along < 0.5f && reach <= length && (Bayer4[(y & 3) * 4 + (x & 3)] + 0.5f) / 16f < fill)
                            c = RayTones[reach < 0.3f ? 0 : reach < 0.62f ? 1 : 2];
                    }
                    px[y * RaySize + x] = c;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
        }

        /// <summary>Cuts the lock art into shackle and body, each with a white twin; needs readable art.</summary>
        private static void CutLock(Sprite art, List<Sprite> pieces, List<Sprite> whites)
        {
            // Unreadable art yields no pieces, so the broken lock simply vanishes.
            if (art == null || art.texture == null || !art.texture.isReadable) return;
            Rect r = art.textureRect;
            int w = (int)r.width, h = (int)r.height;
            Color[] src = art.texture.GetPixels((int)r.x, (int)r.y, w, h);
            int seam = Mathf.Min(h, Mathf.RoundToInt(LockBodyTop * h / 16f));
            for (int part = 0; part < 2; part++)
            {
                // Each piece keeps the whole art's size, so both pieces stay aligned over the
                // lock's centre.
                var px = new Color32[w * h];
                var white = new Color32[w * h];
                bool any = false;
                for (int y = part == 0 ? seam : 0; y < (part == 0 ? h : seam); y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = src[y * w + x];
                        if (c.a == 0) continue;
                        px[y * w + x] = c;
                        white[y * w + x] = new Color32(255, 255, 255, 255);
                        any = true;
                    }
                }
                // An empty part is skipped. pieces and whites always grow together, by zero, one
                // or two entries.
                if (any)
                {
                    pieces.Add(PieceSprite(px, w, h, art.pixelsPerUnit));
                    whites.Add(PieceSprite(white, w, h, art.pixelsPerUnit));
                }
            }
        }

        private static Sprite PieceSprite(Color32[] px, int w, int h, float ppu)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), ppu);
        }

        private void PersistChallengeUnlockSeen(string levelName)
        {
            var disk = SaveStore.Load(SaveStore.DefaultPath);
            if (RecordChallengeUnlockSeen(disk, levelName)) SaveStore.Save(SaveStore.DefaultPath, disk);
        }

        public bool ChallengesNoteUp { get { return challengesNote != null && challengesNote.Showing; } }

        public void DismissChallengesNote() { EndChallengesNote(); }

        /// <summary>Water ripples spreading from islands that just landed.</summary>
        private sealed class SeaSwells : MonoBehaviour
        {
            public const float Seconds = 1.3f, Travel = 2.6f;
            private readonly List<(RectTransform rt, float born)> swells = new List<(RectTransform, float)>();
            /// <summary>
            /// True only after this component has written ripples, so it clears the shared list
            /// only in that case.
            /// </summary>
            private bool wrote;

            /// <summary>
            /// A delayed swell is born in the future. Its negative age skips it until then.
            /// </summary>
            public void Add(RectTransform rt, float delay) { swells.Add((rt, VisualClock.Now + delay)); }
            private void OnEnable() { StartCoroutine(Run()); }
            private void OnDisable() { swells.Clear(); if (wrote) SeaSky.Ripples.Clear(); wrote = false; }

            /// <summary>Each frame, clears last frame's ripples and writes one per live swell.</summary>
            private System.Collections.IEnumerator Run()
            {
                while (true)
                {
                    // Yields first, so ripples written in one frame stay until the next one.
                    yield return null;
                    if (wrote) { SeaSky.Ripples.Clear(); wrote = false; }
                    if (swells.Count == 0) continue;
                    float now = VisualClock.Now;
                    // Walks backward so RemoveAt does not skip entries.
                    for (int k = swells.Count - 1; k >= 0; k--)
                        if (swells[k].rt == null || now - swells[k].born >= Seconds) swells.RemoveAt(k);
                    foreach (var (rt, born) in swells)
                    {
                        float age = (now - born) / Seconds;
                        // Past MaxRipples, extra swells are skipped for this frame but kept for
                        // the next.
                        if (age < 0f || SeaSky.Ripples.Count >= SeaSky.MaxRipples) continue;
                        SeaSky.Ripples.Add(new SeaSky.Ripple
                        {
                            screen = rt.position,
                            radiusPx = Mathf.Max(rt.rect.width, rt.rect.height) * 0.5f * rt.lossyScale.x,
                            front = Travel * (1f - (1f - age) * (1f - age)),
                            strength = Mathf.Pow(1f - age, Seconds),
                        });
                        wrote = true;
                    }
                }
            }
        }

        /// <summary>The unlocked island flies to the centre, holds under rays and a flash, then flies home and lands with ripples.</summary>
        private sealed class UnlockMoment
        {
            /// <summary>
            /// Leave is 1.45 s and Land is 1.77 s; Seconds at 2.07 leaves 0.3 s for the landing
            /// bump and the rest of the flash.
            /// </summary>
            public const float Fly = 0.4f, Hold = 1.05f, Home = 0.32f, Lit = 0.4f, Leave = Fly + Hold, Land = Leave + Home;
            public const float Seconds = 2.07f;
            private static readonly Color DimTone = new Color(0.020f, 0.035f, 0.07f, 1f);
            private readonly LevelSelectPage page;
            private readonly int i;
            private readonly RectTransform rt;
            private Image dim, flash, rays;
            private Texture2D rayTex;
            private int rayStep = -1;
            private Color32[] rayPx;
            private Transform under;
            private int sibling;
            private bool started, lit, landed;

            public bool Over { get; private set; }

            public UnlockMoment(LevelSelectPage page, int island) { this.page = page; i = island; rt = page.islands[island]; }

            public void Step(float t)
            {
                if (Over) return;
                // An island or page destroyed mid-flight ends the moment without touching it.
                if (rt == null || page.Root == null) { Over = true; return; }
                Vector2 rest = page.islandRest[i], center = MomentCentre;
                var canvas = (RectTransform)page.Root.transform;
                if (!started)
                {
                    started = true;
                    // The page dims and takes no clicks until the moment ends.
                    dim = Pixel(canvas, "UnlockDim", DimTone, Vector2.zero);
                    var dr = (RectTransform)dim.transform;
                    // Overhangs the canvas by 8 units on every side, so no edge shows through.
                    dr.anchorMin = Vector2.zero; dr.anchorMax = Vector2.one; dr.offsetMin = new Vector2(-8f, -8f); dr.offsetMax = new Vector2(8f, 8f);
                    // The dim takes the page's clicks until the moment ends.
                    dim.raycastTarget = true;

                    // The rays, painted into a point-filtered texture.
                    rayTex = new Texture2D(RaySize, RaySize, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    rayPx = new Color32[RaySize * RaySize];
                    rays = Pixel(canvas, "UnlockRays", Color.white, new Vector2(RaySpan, RaySpan));
                    rays.sprite = Sprite.Create(rayTex, new Rect(0, 0, RaySize, RaySize), new Vector2(0.5f, 0.5f), 16f);
                    ((RectTransform)rays.transform).anchoredPosition = center;
                    rays.enabled = false;

                    // Above every other island while it flies.
                    sibling = rt.GetSiblingIndex();
                    rt.SetAsLastSibling();
                    under = rt.Find("Under");
                    if (under != null) under.gameObject.SetActive(false);  // its marks and number stay behind
                }

                if (landed) // the landing bump and the last of the flash
                {
                    // Ages from Land, so the bump and the flash tail time from the landing.
                    float t2 = t - Land;
                    FlashAt(flash, t2);
                    rt.localScale = Vector3.one * (t2 < 0.04f ? 1.25f : t2 < 0.09f ? 1.12f : 1f);
                    return;
                }

                if (t < Fly)
                {
                    float e = Ease.OutCubic(t / Fly);
                    rt.anchoredPosition = Whole(Vector2.Lerp(rest, center, e));
                    // Scales in quarters, so the pixel art keeps whole steps.
                    rt.localScale = Vector3.one * (Mathf.Round(Mathf.Lerp(1f, MomentScale, e) * 4f) / 4f);
                    // The dim deepens in three steps: 0.2, then 0.4, then 0.6.
                    dim.color = new Color(DimTone.r, DimTone.g, DimTone.b, t < 0.06f ? 0.2f : t < 0.12f ? 0.4f : 0.6f);
                    return;
                }

                // Runs once, even when a slow frame jumps straight past Fly.
                if (!lit)
                {
                    lit = true;
                    rt.anchoredPosition = center;
                    rt.localScale = Vector3.one * MomentScale;
                    dim.color = new Color(DimTone.r, DimTone.g, DimTone.b, 0.6f);
                    // The map takes its open tone under the flash.
                    page.maps[i].color = Color.white;
                    flash = FlashSheet(rt);
                    rays.enabled = true;
                    SkillTreeTile.PlayUnlockBurst(canvas, center, 3f, "UnlockBig_" + (i + 1));
                    ScreenShake.KickUi(canvas, 2f, 0.15f);
                }

                if (t < Leave)
                {
                    float t2 = t - Fly;
                    FlashAt(flash, t2);
                    // The rays turn in steps, fifteen a second, and grow in over the first two.
                    int step = Mathf.FloorToInt(t2 * 15f);
                    if (step != rayStep)
                    {
                        rayStep = step;
                        PaintRays(rayTex, rayPx, -step * 0.035f);
                    }
                    float grow = step == 0 ? 0.6f : step == 1 ? 0.85f : 1f;
                    ((RectTransform)rays.transform).sizeDelta = new Vector2(RaySpan * grow, RaySpan * grow);
                    return;
                }

                if (t < Land)
                {
                    // Squared, so the island eases in on its way home.
                    float r = (t - Leave) / Home, e = r * r;
                    rays.enabled = false;
                    // An age of 1 is past every flash step, so the flash stays clear on the way
                    // home.
                    FlashAt(flash, 1f);
                    rt.anchoredPosition = Whole(Vector2.Lerp(center, rest, e));
                    rt.localScale = Vector3.one * (Mathf.Round(Mathf.Lerp(MomentScale, 1f, e) * 4f) / 4f);
                    dim.color = new Color(DimTone.r, DimTone.g, DimTone.b, r < 0.6f ? 0.6f : r < 0.8f ? 0.4f : 0.2f);
                    return;
                }

                // Set before Settle, so a later Finish does not settle twice.
                landed = true;
                Settle();
                rt.localScale = Vector3.one * 1.25f;   // the landing bump
                FlashAt(flash, 0f);
                SkillTreeTile.PlayUnlockBurst(rt.parent, rest, 1f, "Unlock_" + (i + 1));
                page.Swell(rt, 0f);
                page.Swell(rt, 0.22f);
                ScreenShake.KickUi(canvas, 2f, 0.15f);
            }

            /// <summary>The single cleanup: ray art destroyed, the island back in order and open.</summary>
            private void Settle()
            {
                if (rays != null && rays.sprite != null) UnityEngine.Object.Destroy(rays.sprite);
                Kill(dim); Kill(rays); dim = rays = null;
                if (rayTex != null) UnityEngine.Object.Destroy(rayTex);
                rayTex = null;
                if (rt != null)
                {
                    // The sibling index exists only once the moment has started.
                    if (started) rt.SetSiblingIndex(sibling);
                    if (under != null) under.gameObject.SetActive(true);
                    rt.anchoredPosition = page.RestOf(i);
                }
                page.OpenIsland(i);
                // Hover resumes now, with no stagger to wait for.
                page.revealUntil = Time.unscaledTime;   // hover works again
            }

            public void Finish()
            {
                if (Over) return;
                Over = true;
                if (page.Root == null) return;   // the page was torn down; nothing left to settle
                // A moment cut short before landing is settled here. After landing, Settle has
                // already run.
                if (!landed) Settle();
                Kill(flash);
                if (rt != null) rt.localScale = Vector3.one;
                // Clears the page's field only when it still points at this moment.
                if (page.moment == this) page.moment = null;
            }
        }

        /// <summary>
        /// The challenges button's lock shakes, snaps in two and falls away, then a sweep
        /// reveals the open button's face.
        /// </summary>
        private sealed class LockBreak
        {
            /// <summary>
            /// The start velocity per piece, in units per second. Piece i takes Throw[i % 2].
            /// </summary>
            private static readonly Vector2[] Throw = { new Vector2(-26f, 95f), new Vector2(22f, 60f) };
            public const float Snap = 0.36f;
            public const float Sweep = 0.46f, SweepSeconds = 0.3f;
            /// <summary>
            /// Open is 0.76 s; Seconds at 0.96 leaves 0.2 s for the bob, which ends at 0.16.
            /// </summary>
            public const float Open = Sweep + SweepSeconds;
            public const float Seconds = 0.96f;
            private const float ShakeStep = 0.06f, Gravity = 420f; // UI units per second squared
            public bool Over { get; private set; }

            private readonly LevelSelectPage page;
            private readonly int level;
            private readonly List<Sprite> pieces = new List<Sprite>(), whites = new List<Sprite>();
            private readonly List<Image> shards = new List<Image>();
            private bool started, snapped, sweeping, opened;
            private RectTransform plank, iconRt, overlay, reveal;
            private Image icon, plankBg;
            private Image bar, glow;   // the sweep's moving edge
            private Image sparkH, sparkV, sparkBox; // the snap's flash cross
            private Text plankLabel;
            private Vector2 at, size;

            public LockBreak(LevelSelectPage page, int level) { this.page = page; this.level = level; }

            public void Step(float t)
            {
                if (Over) return;
                if (page.Root == null || page.challengesLockedBtn == null) { Over = true; return; }
                if (!started)
                {
                    // Tested at the first step, not when scheduled, because the selection or the
                    // save may change during the delay.
                    if (page.selected != level || !page.challengesLockedBtn.gameObject.activeInHierarchy
                        || !ChallengeLockToBreak(page.campaign, page.save, level)) { Over = true; return; }
                    started = true;
                    // Seen from the moment it starts: a run closed here keeps the broken state.
                    page.PersistChallengeUnlockSeen(page.campaign.levels[level].name);
                    plank = (RectTransform)page.challengesLockedBtn.transform;
                    size = plank.rect.size;
                    var bg = plank.Find("Bg");
                    plankBg = bg != null ? bg.GetComponent<Image>() : null;
                    plankLabel = plank.GetComponentInChildren<Text>();
                    // The path follows the child names IconButton gives the icon.
                    var ic = plank.Find("IconCell/Icon");
                    icon = ic != null ? ic.GetComponent<Image>() : null;
                    iconRt = icon != null ? icon.rectTransform : null;
                }

                // 1) The lock shakes two units either way.
                if (t < Snap)
                {
                    if (iconRt != null)
                        iconRt.anchoredPosition = new Vector2(Mathf.FloorToInt(t / ShakeStep) % 2 == 0 ? 2f : -2f, 0f);
                    return;
                }

                // 2) The lock snaps into its pieces, which flash white and fall.
                float lt = t - Snap;
                var canvas = (RectTransform)page.Root.transform;
                if (!snapped)
                {
                    snapped = true;
                    if (iconRt != null)
                    {
                        iconRt.anchoredPosition = Vector2.zero;
                        // The centre is taken in canvas space, because the shards and sparks hang
                        // from the canvas, not the plank.
                        at = Whole((Vector2)canvas.InverseTransformPoint(iconRt.TransformPoint(iconRt.rect.center)));
                        icon.enabled = false;
                        CutLock(icon.sprite, pieces, whites);
                        for (int k = 0; k < pieces.Count; k++)
                        {
                            var shard = Pixel(canvas, "LockPiece", Color.white, iconRt.rect.size);
                            shard.sprite = whites[k];
                            ((RectTransform)shard.transform).anchoredPosition = at; // over the lock's own cell
                            shards.Add(shard);
                        }
                    }
                    else at = Whole((Vector2)canvas.InverseTransformPoint(plank.TransformPoint(plank.rect.center))); // no icon: centre on the plank

                    // The flash cross, with a square at its centre.
                    sparkH = Pixel(canvas, "LockSpark", Color.white, new Vector2(13f, 1f));
                    sparkV = Pixel(canvas, "LockSpark", Color.white, new Vector2(1f, 13f));
                    sparkBox = Pixel(canvas, "LockSpark", Color.white, new Vector2(5f, 5f));
                    ((RectTransform)sparkH.transform).anchoredPosition = at;
                    ((RectTransform)sparkV.transform).anchoredPosition = at;
                    ((RectTransform)sparkBox.transform).anchoredPosition = at;
                }
                if (sparkH != null)
                {
                    bool lit = lt < 0.14f;
                    float size = lt < 0.05f ? 13f : lt < 0.1f ? 9f : 5f; // shrinks in steps
                    float box = lt < 0.05f ? 5f : lt < 0.1f ? 3f : 1f;
                    sparkH.enabled = sparkV.enabled = sparkBox.enabled = lit;
                    ((RectTransform)sparkH.transform).sizeDelta = new Vector2(size, 1f);
                    ((RectTransform)sparkV.transform).sizeDelta = new Vector2(1f, size);
                    ((RectTransform)sparkBox.transform).sizeDelta = new Vector2(box, box);
                }
                for (int i = 0; i < shards.Count; i++)
                {
                    var s = shards[i];
                    if (s == null) continue;
                    s.sprite = lt < 0.07f ? whites[i] : pieces[i]; // white first, then the lock's own art
                    float fall = Mathf.Max(0f, lt - 0.05f); // a short hold, then the pieces fall together
                    // Example: 0.2 s into the fall, the first piece sits at (-26, 95) x 0.2 + (0,
                    // -420 x 0.04) = (-5.2, 2.2) from the lock.
                    s.GetComponent<RectTransform>().anchoredPosition = Whole(at + Throw[i % Throw.Length] * fall + new Vector2(0f, -Gravity * fall * fall));
                    s.enabled = lt < 0.42f || (lt < 0.54f && PixelMotion.FrameAt(lt) % 2 == 0);     // blinks out before the sweep ends
                }

                // 3) The sweep: the open face is revealed left to right behind a moving edge.
                if (t >= Sweep && !sweeping) { sweeping = true; BuildOverlay(); }
                if (sweeping && !opened)
                {
                    float rt = Mathf.Clamp01((t - Sweep) / SweepSeconds);
                    // Example: a 200-unit plank at the sweep's midpoint shows 100 units.
                    int w = Mathf.RoundToInt(size.x * rt); // whole pixels
                    reveal.sizeDelta = new Vector2(w, 0f);
                    // Clamped so the edge never sits on the plank's outer border.
                    float bx = Mathf.Clamp(w, 1f, size.x - 1f); // the edge kept inside the plank
                    bar.rectTransform.anchoredPosition = new Vector2(bx, 0f);
                    // The glow trails 2 units behind the bar, but never left of 1.
                    glow.rectTransform.anchoredPosition = new Vector2(Mathf.Max(1f, bx - 2f), 0f);
                }

                // 4) Open: the edge goes, the face shows whole and bobs once.
                if (t >= Open)
                {
                    if (!opened)
                    {
                        opened = true;
                        Kill(bar); Kill(glow);
                        reveal.sizeDelta = new Vector2(size.x, 0f);
                        if (plankBg != null) plankBg.enabled = false; // only the open face shows now
                        if (plankLabel != null) plankLabel.enabled = false;
                    }
                    float ot = t - Open;
                    // The bob rises 1 unit, then 2, then 1, then settles back at 0 after 0.16 s.
                    overlay.anchoredPosition = new Vector2(0f, ot < 0.04f ? 1f : ot < 0.12f ? 2f : ot < 0.16f ? 1f : 0f);
                }
            }

            /// <summary>The open face over the plank, masked by a window that the sweep widens, and the sweep's edge.</summary>
            private void BuildOverlay()
            {
                var o = new GameObject("LockBreak", typeof(RectTransform));
                o.transform.SetParent(plank, false);
                // Keeps the plank's layout group from placing the overlay.
                o.AddComponent<LayoutElement>().ignoreLayout = true;
                overlay = (RectTransform)o.transform;
                overlay.anchorMin = Vector2.zero; overlay.anchorMax = Vector2.one;
                overlay.offsetMin = overlay.offsetMax = Vector2.zero;

                var w = new GameObject("Window", typeof(RectTransform));
                w.transform.SetParent(overlay, false);
                reveal = (RectTransform)w.transform;
                reveal.anchorMin = new Vector2(0f, 0f); reveal.anchorMax = new Vector2(0f, 1f);
                reveal.pivot = new Vector2(0f, 0.5f);
                reveal.anchoredPosition = Vector2.zero;
                reveal.sizeDelta = Vector2.zero;          // grows from nothing
                w.AddComponent<RectMask2D>();             // nothing drawn past its edges

                var face = new GameObject("Face", typeof(RectTransform));
                face.transform.SetParent(reveal, false);
                var fr = (RectTransform)face.transform;
                fr.anchorMin = new Vector2(0f, 0f); fr.anchorMax = new Vector2(0f, 1f);
                fr.pivot = new Vector2(0f, 0.5f);
                fr.anchoredPosition = Vector2.zero;
                fr.sizeDelta = new Vector2(size.x, 0f);   // the plank's full width while its parent masks it
                var img = face.AddComponent<Image>();
                img.sprite = NineSlice(SpriteKeys.Ui("button"), 5f);
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = 1f;
                img.raycastTarget = false;
                var open = Label(face.transform, ChallengesLabel, 16);
                open.alignment = TextAnchor.MiddleCenter;
                open.raycastTarget = false;

                // The label spans the face, at its preferred height when it has one.
                var ort = (RectTransform)open.transform;
                var ole = open.GetComponent<LayoutElement>();
                ort.anchorMin = new Vector2(0f, 0.5f); ort.anchorMax = new Vector2(1f, 0.5f);
                ort.pivot = new Vector2(0.5f, 0.5f);
                ort.anchoredPosition = Vector2.zero;
                // -14 leaves 7 units on either side. 9 is the height when the label has no
                // preferred height.
                ort.sizeDelta = new Vector2(-14f, ole != null && ole.preferredHeight > 0f ? ole.preferredHeight : 9f);

                glow = Pixel(overlay, "Glow", BlueInk, new Vector2(2f, size.y));
                // Made after the glow, so the bar draws over it.
                bar = Pixel(overlay, "Bar", Color.white, new Vector2(2f, size.y));
                foreach (var b in new[] { glow, bar })
                {
                    var brt = (RectTransform)b.transform;
                    brt.anchorMin = brt.anchorMax = new Vector2(0f, 0.5f);
                }
            }

            public void Finish()
            {
                if (Over) return;
                Over = true;
                // Clears the page's field only when it still points at this break.
                if (page.lockBreak == this) page.lockBreak = null;
                // A break that never started changed nothing on the plank.
                if (!started || page.Root == null) return;   // nothing was drawn yet, or the page was torn down under it
                if (iconRt != null) iconRt.anchoredPosition = Vector2.zero;
                if (icon != null) icon.enabled = true;
                if (plankBg != null) plankBg.enabled = true;
                if (plankLabel != null) plankLabel.enabled = true;
                Kill(overlay); Kill(sparkH); Kill(sparkV); Kill(sparkBox);
                foreach (var s in shards) Kill(s);
                // The textures and sprites came from PieceSprite, so they are destroyed here along
                // with the pieces.
                foreach (var s in pieces) if (s != null) { UnityEngine.Object.Destroy(s.texture); UnityEngine.Object.Destroy(s); }
                foreach (var s in whites) if (s != null) { UnityEngine.Object.Destroy(s.texture); UnityEngine.Object.Destroy(s); }
                RecordChallengeUnlockSeen(page.save, page.campaign.levels[level].name);
                if (page.cardTitle != null) page.FillCard(); // the open button replaces the stand-in
                // The hint follows only a break that reached its open face. A break cut short
                // queues none.
                if (opened) page.OfferChallengesNote(level);
            }
        }

        /// <summary>Calls Tick every frame.</summary>
        private sealed class NoteTicker : MonoBehaviour
        {
            public Action Tick;
            private void Update() { Tick?.Invoke(); }
        }

        public const float UnlockBeat = 0.45f;

        /// <summary>Queues the challenges hint, once, after the lock first breaks.</summary>
        private void OfferChallengesNote(int level)
        {
            // A read-only save never queues the hint.
            if (Root == null || save == null || save.readOnly) return;
            // A save without a hint list never shows the hint either.
            if (save.hintsSeen == null || save.hintsSeen.Contains("challenges")) return;
            challengesNoteLevel = level;
            var t = Root.GetComponent<NoteTicker>();
            if (t == null) t = Root.AddComponent<NoteTicker>();
            // Replaces any earlier Tick. The ticker keeps running afterwards but returns at once
            // while no level is queued.
            t.Tick = TickChallengesNote;
        }

        private int challengesNoteLevel = -1;

        /// <summary>
        /// Every frame while a hint is queued: shown while its level is selected, no modal is
        /// open and the challenges button is visible; ended as soon as that stops.
        /// </summary>
        private void TickChallengesNote()
        {
            if (challengesNoteLevel < 0) return;
            bool stillThere = IsShowing && selected == challengesNoteLevel
                && !ModalOpen && challengesBtn != null && challengesBtn.gameObject.activeInHierarchy;
            // Leaving the level, opening the modal or hiding the button ends the hint for good,
            // because the queued level is cleared.
            if (!stillThere) { EndChallengesNote(); return; }
            if (challengesNote == null)
            {
                challengesNote = new TutorialMarker();
                challengesNote.Build(Root.transform);
            }
            if (!challengesNote.Showing)
            {
                // Counted as seen when it first shows, not when it is dismissed.
                PersistHintSeen("challenges");
                // A clear shield over the page eats clicks while the hint is up.
                if (challengesShield == null)
                {
                    challengesShield = new GameObject("ChallengesShield", typeof(RectTransform));
                    challengesShield.transform.SetParent(Root.transform, false);
                    var rt = (RectTransform)challengesShield.transform;
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    var img = challengesShield.AddComponent<Image>();
                    img.color = Color.clear;
                    img.raycastTarget = true;
                }
                challengesShield.SetActive(true);
                // Moved last, so it lies over everything already on the page.
                challengesShield.transform.SetAsLastSibling();
                challengesNote.Lift();
                // Dismissing the card ends the hint and lowers the shield.
                challengesNote.Next = EndChallengesNote;
                challengesNote.Card(Hints.Title("challenges"), Hints.Body("challenges"), true, false, false);
            }
            challengesNote.Tick();
        }

        private void EndChallengesNote()
        {
            challengesNoteLevel = -1;
            if (challengesShield != null) challengesShield.SetActive(false);
            if (challengesNote != null && challengesNote.Showing) challengesNote.Hide();
        }

        private void PersistHintSeen(string id)
        {
            // The in-memory save is marked first. The disk copy is written only when it is
            // writable and lacks the id.
            if (!save.hintsSeen.Contains(id)) save.hintsSeen.Add(id);
            var disk = SaveStore.Load(SaveStore.DefaultPath);
            if (disk.readOnly || disk.hintsSeen.Contains(id)) return;
            disk.hintsSeen.Add(id);
            SaveStore.Save(SaveStore.DefaultPath, disk);
        }

        public const float MorePlankWidth = 260f;

        #endregion
    }
}
