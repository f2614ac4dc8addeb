using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using WaterTD.Abilities;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Fluid;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>The level screen: a UGUI overlay carrying base health, the counters, the build and
    /// ability bars, the selected tower's card, the pause menu and the win/lose card.</summary>
    public class LevelHud : MonoBehaviour
    {
        /// <summary>
        /// The level this overlay reads every frame; if left unassigned, Start takes the
        /// LevelController on the same object, and Update does nothing until it and its Flow exist.
        /// </summary>
        [SerializeField] LevelController game;
        Text hpText;
        /// <summary>
        /// Starts at -1 so the first real spawn fraction always passes the change test in Refresh
        /// and paints the spawn bar.
        /// </summary>
        float shownSpawned = -1f;
        public enum GroundState { Safe, Low, Shaking, Stone }
        /// <summary>
        /// Cast from -1, a value no real state holds, so the first ground reading always differs
        /// and paints the percentage, fill and notch colours.
        /// </summary>
        GroundState shownGroundState = (GroundState)(-1);
        /// <summary>
        /// -1 forces the first ground percentage to be written; after that the label changes only
        /// when the whole percent does.
        /// </summary>
        int shownGroundWhole = -1;
        /// <summary>
        /// int.MinValue on both forces the first Refresh to write the HP text; later frames rewrite
        /// it only when the shown whole or the maximum changes.
        /// </summary>
        int shownHp = int.MinValue, shownMaxHp = int.MinValue;
        Text hintText;
        GameObject hintRow;
        /// <summary>
        /// Parent of the per-key mouse hints beside the hint text; SetHint destroys and rebuilds
        /// its children whenever a different parts array arrives.
        /// </summary>
        Transform mouseParts;
        (string, string)[] shownParts;
        HudSkin.Readout waterOut, killsOut, pointsOut;
        RectTransform countersRt;
        /// <summary>
        /// The Stopped detail string last written to the ledger, so the end card's line is
        /// reassigned only when the computed text changes.
        /// </summary>
        string shownStopped;
        HudSkin.Meter hpMeter, spawnMeter;
        Text selectedText;
        GameObject counterRow;
        GameObject groundRow;
        GameObject groundNotch;
        Text killsText, damageText, groundPct;
        Image groundFill, groundFillTop;
        RectTransform groundFillRt;
        /// <summary>The numbers last painted on the selected card's counters.</summary>
        double shownKills, shownDamage;
        /// <summary>The tongue the card's displayed strings agree with.</summary>
        Language shownCountLanguage;
        /// <summary>Whether the counters row has been painted for the current selection - the
        /// first frame a card stands must paint, whatever the numbers hold.</summary>
        bool countsShown;
        /// <summary>
        /// End-card line naming the standing or new best, filled from the bank result and shown
        /// only when BestLine returns text.
        /// </summary>
        Text endBest;
        EndLedger ledger;
        EndPayout.Line payBasic, payClear, payPerfect;
        Text endPoints, endChallenge;
        /// <summary>
        /// Set by Escape, by Space before the card is readable, or by a left click during the end;
        /// the arrival tweens read it on every step and jump straight to their final values.
        /// </summary>
        bool endSkip;
        /// <summary>
        /// How long, in unscaled seconds, the "Sure?" ask stays armed after the first Sell-all
        /// press.
        /// </summary>
        public const float SellAllAskSeconds = 4f;
        GameObject failPanel;
        Button startWaveBtn, pauseBtn, aimBtn, sellBtn, sellAllBtn, targetBtn;
        GameObject moveSellRow;
        Text targetLabel, aimLabel, sellAllLabel;
        /// <summary>
        /// Unscaled time until which a second Sell-all press sells; -1 means unarmed. Unscaled time
        /// keeps game speed from stretching or shrinking the window.
        /// </summary>
        float sellAllArmedUntil = -1f;
        /// <summary>
        /// The language the spec button labels were last written in; a change clears specWritten so
        /// every label is rewritten.
        /// </summary>
        Language specWrittenIn;
        GameObject buildKeys;
        Button keysBtn;
        Text keysLabel;
        /// <summary>
        /// Width handed to HudSkin.KeyPlate for the key column of the build key plate, both at
        /// build time and when a rebind rebuilds it.
        /// </summary>
        public const float KeyColumn = 20f;
        public static string SellAllLabel { get { return Loc.T("hud.sell_all"); } }
        public static string SellAllAsk { get { return Loc.T("hud.sell_all_ask"); } }
        public static string KeysShowLabel { get { return Loc.T("hud.keys"); } }
        public static string KeysHideLabel { get { return Loc.T("hud.hide_keys"); } }
        BuildBarView buildBar;
        AbilitySpecRowView specRow;
        bool specEditing;
        const float HpBarWidth = 420f, HpBarHeight = 22f;
        const float PopupWidth = 176f;
        public const float SpawnBarHeight = 6f;
        public const float TopStackGap = 2f;
        Button slowBtn, fastBtn;
        Text slowLabel, fastLabel;
        ButtonFeel slowFeel, fastFeel;
        Button levelSelectBtn, skillTreeBtn, retryBtn;
        GameObject pauseOverlay, topRightGo;
        GameObject pausePanel, pauseSettings, quitConfirm, restartConfirm, quitGameConfirm, levelSelectConfirm;
        Button pauseQuitBtn, pauseLevelSelectBtn, pauseQuitGameBtn;
        Transform pauseLeaveRow;
        public const float PauseWidth = 304f;
        Button pauseHowToBtn;
        GameObject pauseHowTo, howToPlanks;
        IHowToCard howToCard;
        /// <summary>
        /// Whether the pause overlay was wanted last frame; the rising edge resets the pause pages
        /// once per opening rather than every paused frame.
        /// </summary>
        bool wasPaused;
        /// <summary>
        /// Written in LateUpdate and read by OnEscape on the next Update: true while a build tool
        /// other than Select, a reaim, a selection or an armed cast is live, so Escape neither
        /// pauses nor leaves review.
        /// </summary>
        bool hadCancelable;
        GameObject endPlankRow;
        Button endTopPlank;
        /// <summary>
        /// False until ArrangeEndPlanks has placed the planks once; together with endTopPlank it
        /// keeps the planks from being reparented every frame.
        /// </summary>
        bool endPlanksArranged;
        EndPayout payout;
        /// <summary>
        /// The last bank result from MetaHooks.BankLanded; its fields are only meaningful once
        /// bankKnown is true.
        /// </summary>
        MetaHooks.BankResult bank;
        bool bankKnown;
        /// <summary>
        /// Latches when the bank result has been painted into the ledger and paid out, so that work
        /// runs once per end.
        /// </summary>
        bool bankShown;
        RectTransform endWashRt;
        /// <summary>
        /// Set on the first ended frame to start the end animation once; cleared whenever the run
        /// is not over.
        /// </summary>
        bool endShown;
        Tutorial tutorial;
        TutorialMarker clearNote;
        TutorialMarker slowNote;
        /// <summary>
        /// True once the slow-run note has passed its checks and marked its hint as seen, so later
        /// frames only keep it showing.
        /// </summary>
        bool slowNoteUp;
        /// <summary>
        /// Once set, the slow-run note is never considered again, whether it was dismissed or never
        /// qualified.
        /// </summary>
        bool slowNoteDone;
        /// <summary>
        /// Set once the camera rig is found, so the scene search runs only until it succeeds.
        /// </summary>
        bool rigGuardSet;
        /// <summary>
        /// The ability controller whose Refused event is subscribed, kept so OnDestroy can
        /// unsubscribe the same instance.
        /// </summary>
        AbilityController refusalSource;
        Image pauseIcon;
        Image popupIcon;
        Text sellLabel;
        Text endTitle;
        GameObject selectedPanel;
        GameObject endOverlay;
        GameObject endPanel;
        RectTransform canvasRt;
        RectTransform popupRt;
        SpecNames specNames;
        /// <summary>
        /// Whether the selected card stood last frame; its rising edge marks the card as newly
        /// emerged so it settles in.
        /// </summary>
        bool popupWasOpen;
        AbilityBarView abilityBar;
        /// <summary>
        /// Incremented by every swap begin and every abort; callbacks capture the value and do
        /// nothing once it has moved on.
        /// </summary>
        int barSwapToken;
        public const float SlotStagger = 0.04f;
        public const float SlotArriveSeconds = 0.25f;
        public const float SlotRise = 16f;
        /// <summary>
        /// Set at the top of Build so the overlay is built once, on the first Update with a level
        /// flow.
        /// </summary>
        bool built;
        Image endTint;
        public const float HitCooldown = 0.25f;
        Text retryLabel, skillTreeLabel;
        GameObject reviewCorner;
        Button reviewBtn;
        Text reviewLabel;
        bool reviewing;
        /// <summary>The end tint's own state from before review hid it, so "Results" puts it
        /// back where it was.</summary>
        bool tintBeforeReview;
        /// <summary>Which card button has claimed the Space bar.</summary>
        public enum EndKey { None, SkillTree, Retry }
        public const float EndPanelWidth = 300f;
        /// <summary>The end card's go-on planks.</summary>
        public const float BigPlankHeight = 30f;
        public const float BigPlankMinWidth = 132f;
        public const float MidPlankHeight = 24f;
        /// <summary>
        /// The Keybinds.Version the key plate and start label were built against; FollowKeybinds
        /// rebuilds both when it differs.
        /// </summary>
        int keybindsVersion;
        GameObject nameTag;
        Text nameTagText;
        (bool, BuildTool, int, int, bool, int, SpecKind, bool, int, int, bool, Language) armedKey;
        (string caption, (string, string)[] mouse) armedLine;
        public const float MousePartGap = 10f;
        public const float MouseIconGap = 3f;
        /// <summary>The transient hint's uppercased line, cached off its own source.</summary>
        string placeHintSource, placeHintUpper;
        const float ClusterFadeSeconds = 0.35f;
        /// <summary>
        /// Canvas-pixel gap between the bracket's half-size and the card's near edge in
        /// PopupCorner.
        /// </summary>
        public const int PopupReach = 51;
        public const int BracketPad = 2;
        public const int BracketMinHalf = 6;
        public const int PointerClear = 2;
        /// <summary>
        /// Margin the card keeps from the canvas's left and right edges before it flips sides.
        /// </summary>
        public const int PopupEdge = 4;
        RectTransform selMarks;
        RectTransform pointerLine;
        RectTransform pointerNotch;
        Buildable popupTurret;
        Buildable markTurret;
        bool popupPreferLeft;
        bool popupOnLeft;
        /// <summary>
        /// The card's bottom-left corner in canvas pixels counted from the canvas's bottom-left,
        /// kept for FollowSelection to aim the pointer line at the card's edge.
        /// </summary>
        Vector2Int popupCorner;
        /// <summary>
        /// When the brackets started on the current turret; elapsed time from here picks the
        /// bracket frame.
        /// </summary>
        float markSince;
        public const int SelectCornerSize = 4;

        /// <summary>
        /// Two spec slots on the card; specOfBtn holds the spec each button applies when pressed,
        /// specWritten the spec its label and icon last showed.
        /// </summary>
        readonly Button[] specBtns = new Button[2];
        readonly SpecKind[] specOfBtn = new SpecKind[2];
        readonly Text[] specLabels = new Text[2];
        readonly Image[] specIcons = new Image[2];
        readonly SpecKind[] specWritten = new SpecKind[2];
        /// <summary>
        /// Ticked only on focused, unpaused wave frames, so SlowNote judges frame rate from real
        /// play rather than menus or pauses.
        /// </summary>
        readonly FpsMeter waveFps = new FpsMeter();
        /// <summary>
        /// VisualClock time until which the card is settling in and PositionPopup does not move it.
        /// </summary>
        float popupSettleUntil = -1f;
        readonly TotalsPanelView totals = new TotalsPanelView();
        readonly BarSwap barSwap = new BarSwap();
        /// <summary>
        /// -1 means no reading yet, so the first frame never counts as a hit.
        /// </summary>
        float lastHp = -1f;
        /// <summary>
        /// Starts far in the past so the very first drop in health passes the cooldown check.
        /// </summary>
        float lastHitTime = -10f;
        readonly List<Text> abandonLines = new List<Text>();
        float tagSettleUntil = -1f;
        /// <summary>
        /// Objects with a running fade-out, so FadeOutCluster does not start a second fade on the
        /// same cluster.
        /// </summary>
        readonly HashSet<GameObject> fadingOut = new HashSet<GameObject>();
        Vector2 popupAt = Unplaced;
        Vector2 pointerLineAt = Unplaced;
        Vector2 pointerNotchAt = Unplaced;
        readonly Vector2[] selCornerAt = { Unplaced, Unplaced, Unplaced, Unplaced };
        /// <summary>
        /// Pointer length last written to the line's width; -1 forces the first write.
        /// </summary>
        int pointerReachAt = -1;
        readonly RectTransform[] selCorners = new RectTransform[4];
        /// <summary>
        /// When the pointer started sliding out; negative infinity means the card has not arrived
        /// and the pointer has not begun.
        /// </summary>
        float pointerSince = float.NegativeInfinity;

        /// <summary>
        /// Points readout colours, passed to IconReadout as its cold and warm inks.
        /// </summary>
        public static readonly Color32 PointsCold = HudSkin.Ink;
        public static readonly Color32 PointsWarm = HudSkin.Gold;
        static readonly Color32 PayoutGoldTrail = new Color32(0xD0, 0x9A, 0x3C, 0xFF);
        static readonly Color32 PayoutBlueTrail = new Color32(0x2E, 0x8E, 0xD6, 0xFF);
        /// <summary>
        /// Profiler markers wrapping Update and LateUpdate so the HUD's cost shows as its own
        /// sample.
        /// </summary>
        static readonly ProfilerMarker PerfUpdate = new ProfilerMarker("WaterTD.Hud.Update");
        static readonly ProfilerMarker PerfLate = new ProfilerMarker("WaterTD.Hud.LateUpdate");
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners, reused by the hover tag every frame.
        /// </summary>
        static readonly Vector3[] tagCorners = new Vector3[4];
        static readonly string PlayIconKey = SpriteKeys.Ui("icon.play_s");
        static readonly string PauseIconKey = SpriteKeys.Ui("icon.pause_s");
        /// <summary>
        /// NaN in both axes: any comparison with NaN is false, so a cached position starting here
        /// never equals a real one, and Place always moves the rect the first time.
        /// </summary>
        static readonly Vector2 Unplaced = new Vector2(float.NaN, float.NaN);

        /// <summary>The build bar's key plate rows.</summary>
        public static (string, string, string)[] BuildKeyRows() {
            // Each row is a key name, its localized action and an empty third cell. FollowKeybinds
            // calls this again after a rebind, so the key names and text are read fresh.
            return new[] {
                ("LMB", Loc.T("keys.select"), (string)null),
                ("RMB", Loc.T("keys.cancel"), (string)null),
                ("MMB", Loc.T("keys.pan"), (string)null),
                (KeyNames.M, Loc.T("keys.move"), (string)null),
                (KeyNames.Z, Loc.T("keys.undo_wall"), (string)null),
            };
        }
        /// <summary>One ability slot's fade at <paramref name="t"/> seconds into the swap, each
        /// slot starting a stagger after the one before it.</summary>
        public static float SlotFade(float t, int i) {
            // Slot i's clock starts i × 0.04 s into the swap and runs for 0.25 s before easing. At
            // t = 0.1 s, slot 1 is at (0.1 − 0.04) / 0.25 = 0.24 of its way, and slot 3 is still
            // at 0 because 0.1 − 0.12 clamps to 0.
            return Ease.OutCubic(Mathf.Clamp01((t - i * SlotStagger) / SlotArriveSeconds));
        }
        public static string StartLabel { get { return Loc.F("hud.start_key", ("space", KeyNames.Space)); } }
        /// <summary>The banked number once the bank has landed and saved, the live one before.</summary>
        public static int CounterValue(int live, bool bankKnown, bool saved, int banked) {
            // For example, live 40, bank known and saved, banked 55 gives 55. If the save failed
            // or the bank has not landed, the counter keeps showing the live 40.
            return bankKnown && saved ? banked : live;
        }
        public static string RetryLabel { get { return Loc.T("end.retry"); } }
        /// <summary>The shown retry label while it holds the Space key.</summary>
        public static string RetryKeyLabel { get { return Loc.F("end.retry_key", ("space", KeyNames.Space)); } }
        public static string SkillTreeLabel { get { return Loc.T("levels.skill_tree"); } }
        /// <summary>The shown skill-tree label while it holds the Space key.</summary>
        public static string SkillTreeKeyLabel { get { return Loc.F("end.skill_tree_key", ("space", KeyNames.Space)); } }
        /// <summary>"View map" / "Results".</summary>
        public static string ViewMapLabel { get { return Loc.T("end.view_map"); } }
        public static string ResultsLabel { get { return Loc.T("end.results"); } }
        /// <summary>Which card plank Space reaches: the skill tree when it is offered, else
        /// the retry when one may be taken.</summary>
        public static EndKey EndCardKeyFor(bool hasTree, bool canRetry) {
            // The skill tree takes priority whenever it is offered; Retry only gets Space when the
            // tree plank is absent.
            return hasTree ? EndKey.SkillTree : canRetry ? EndKey.Retry : EndKey.None;
        }
        public static string BugHintLine { get { return Loc.T("hud.bug_hint"); } }
        static bool BugHintShown { get { return false; } }
        static void BugHint(Transform canvas) {
            GameObject cell = HudSkin.RowPanel(canvas, "BugHint");
            ContentSizeFitter fit = cell.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            HudSkin.Anchor(cell, new Vector2(0f, 1f), new Vector2(4f, -6f));
            HudSkin.Label(cell.transform, BugHintLine.Replace("{key}", "<color=#"
                + ColorUtility.ToHtmlStringRGB((Color)HudSkin.Gold) + ">F8</color>")).color = HudSkin.InkSoft;
            foreach (Graphic g in cell.GetComponentsInChildren<Graphic>(true)) {
                g.raycastTarget = false;
            }
        }
        static void BigPlank(Button b) {
            // Big planks are 30 high with a 132 floor on width; mid planks are 24 high with no
            // width floor. Both centre their content.
            Plank(b, BigPlankHeight, BigPlankMinWidth, new RectOffset(14, 14, 9, 9));
        }
        static void MidPlank(Button b) {
            Plank(b, MidPlankHeight, 0f, new RectOffset(10, 10, 6, 6));
        }
        /// <summary>
        /// Expects the button to already carry a LayoutElement and a HorizontalLayoutGroup; it only
        /// adjusts their sizes and padding.
        /// </summary>
        static void Plank(Button b, float height, float minWidth, RectOffset padding) {
            LayoutElement layout = b.GetComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = height;
            layout.minWidth = minWidth;
            HorizontalLayoutGroup g = b.GetComponent<HorizontalLayoutGroup>();
            g.padding = padding;
            g.childAlignment = TextAnchor.MiddleCenter;
        }
        /// <summary>A cluster root anchored in one screen spot, stacking its children vertically.</summary>
        static Transform Cluster(Transform canvas, string name, Vector2 anchor, Vector2 offset) {
            // The cluster sizes itself to its children through the ContentSizeFitter, so its
            // anchor and offset fix one corner and the contents grow away from it.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            HudSkin.Anchor(go, anchor, offset);
            VerticalLayoutGroup v = go.AddComponent<VerticalLayoutGroup>();
            v.spacing = 5f;
            v.childForceExpandHeight = v.childForceExpandWidth = false;
            v.childControlHeight = v.childControlWidth = true;
            // The alignment follows the anchor's side: x above 0.9 aligns right, below 0.1 aligns
            // left, and anything between centres. This lets the bottom-right cluster stack against
            // the right edge.
            v.childAlignment = anchor.x > 0.9f ? TextAnchor.UpperRight
                : anchor.x < 0.1f ? TextAnchor.UpperLeft : TextAnchor.UpperCenter;
            ContentSizeFitter f = go.AddComponent<ContentSizeFitter>();
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            f.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            return go.transform;
        }
        void Start()
        {
            // Falls back to a LevelController on the same GameObject when none was assigned in the
            // inspector.
            if (game == null) game = GetComponent<LevelController>();
        }
        /// <summary>
        /// The subscription lives only while enabled, so a bank result raised while this component
        /// is disabled is not recorded.
        /// </summary>
        void OnEnable() { MetaHooks.BankLanded += OnBankLanded; }
        void OnDisable() { MetaHooks.BankLanded -= OnBankLanded; }
        /// <summary>
        /// Detaches the tutorial and unsubscribes from the ability controller it hooked, so neither
        /// keeps calling into a destroyed HUD.
        /// </summary>
        void OnDestroy() {
            tutorial?.Detach();
            if (refusalSource != null) refusalSource.Refused -= OnAbilityRefused;
        }
        void OnAbilityRefused(int index) {
            SoundKit.Denied();
        }

        /// <summary>The challenge's rules line with its reward multiplier, or "" when no
        /// challenge is running.</summary>
        public static string ChallengeTag(ChallengeDef c) {
            // Returns an empty string for no challenge, so hover callers can pass the result
            // straight through.
            return c == null ? "" : Loc.F("hud.challenge_tag", ("rules", Challenges.RulesLine(c)), ("mult", Challenges.Multiplier(c)));
        }
        /// <summary>
        /// Only stores the result; Refresh paints it into the counters and end card on later
        /// frames.
        /// </summary>
        void OnBankLanded(MetaHooks.BankResult result) { bank = result; bankKnown = true; }
        void Update()
        {
            // Nothing runs until a level and its flow exist, and Build happens inside the same
            // check, so it never sees a missing flow.
            if (game == null || game.Flow == null) return;
            using (PerfUpdate.Auto()) {
            if (!built) Build();
            // Frames only count toward the wave's frame rate when the window has focus and time is
            // running.
            if (game.Flow.Phase == LevelPhase.Wave && Application.isFocused && Time.timeScale > 0f) {
                waveFps.Tick(Time.unscaledDeltaTime);
            }
            // The screen guards are installed once each, and only when the controllers have none
            // of their own, so world clicks over HUD widgets are ignored.
            if (game.Controller != null && game.Controller.ScreenGuard == null) {
                game.Controller.ScreenGuard = HudSkin.PointerOverUi;
            }
            if (game.Abilities != null && game.Abilities.ScreenGuard == null) {
                game.Abilities.ScreenGuard = HudSkin.PointerOverUi;
            }
            // The camera rig lives in the level scene; it is found once the overlay exists.
            if (!rigGuardSet && pauseOverlay != null) {
                // The rig's guard also receives the pause overlay, so a click on the pause wash
                // stays off the camera; arrow keys go to the UI by ArrowsToUi.
                CameraRig rig = FindAnyObjectByType<CameraRig>();
                if (rig != null) {
                    rigGuardSet = true;
                    if (rig.ScreenGuard == null) rig.ScreenGuard = screen =>
                        HudSkin.PointerOverUi(screen, pauseOverlay);
                    if (rig.KeysToUi == null) rig.KeysToUi = ArrowsToUi;
                }
            }
            // An armed cast takes the world press itself, so selection stands down.
            if (game.Controller != null && game.Controller.InspectBlocked == null) {
                // The selection block is read lazily, so it follows the ability controller's live
                // armed state without being reinstalled.
                game.Controller.InspectBlocked = () => game.Abilities != null
                    && (game.Abilities.Armed || game.Abilities.CastClickThisFrame);
            }
            // Runs every frame so the spec names keep listening to the current build controller.
            if (specNames != null) specNames.Listen(game.Controller);
            // Hooks the ability controller's refusals once to play the denied sound; the instance
            // is kept for unsubscribing in OnDestroy.
            if (game.Abilities != null && refusalSource == null) {
                refusalSource = game.Abilities;
                refusalSource.Refused += OnAbilityRefused;
            }
            // An unsupported simulation shows the failure card and stops here on every later
            // frame, so Refresh and input handling never run again; ShowFail itself builds the
            // card only once.
            if (game.Sim != null && game.Sim.Unsupported)
            {
                ShowFail();
                return;
            }
            // While text input is being typed, the keyboard is treated as absent, so Escape and
            // Start do not fire from text entry.
            Keyboard k = InputGate.Typing ? null : Keyboard.current;
            bool endOpen = game.Flow.Phase == LevelPhase.Won || game.Flow.Phase == LevelPhase.Lost;
            if (k != null && k.escapeKey.wasPressedThisFrame) OnEscape(endOpen);
            // The Start key is ignored while paused, during a scene wipe or while exiting.
            // Otherwise the end card takes it first, then a tutorial that withholds starting
            // (advancing it when it wants to), and only in the build phase does it start the wave.
            if (k != null && Keybinds.Pressed(k, KeyAction.Start) && !game.Paused && !SceneWipe.Active && !game.Exiting) {
                bool mid = tutorial != null && !tutorial.AllowsStart;
                if (endOpen) {
                    PressEndCardKey();
                } else if (mid) {
                    if (tutorial.WantsNext) tutorial.OnNext();
                } else if (game.Flow.Phase == LevelPhase.Build) {
                    PressStart();
                }
            }
            Refresh();
            }
        }
        /// <summary>Escape's job, most specific first: close what is open, cancel what is
        /// live, open what pauses.</summary>
        void OnEscape(bool over) {
            // Escape does nothing while the level is exiting or a scene wipe runs.
            if (game.Exiting || SceneWipe.Active) {
                return;
            }
            // In review, Escape brings the results back unless a tool or cast is live, and it
            // never falls through to the skip below.
            if (over && reviewing) {
                if (!hadCancelable) {
                    ToggleReview();
                }
                return;
            }
            // With the end card up and no review, Escape only skips the card's arrival animation.
            if (over) {
                endSkip = true;
                return;
            }
            // While paused, the keybind capture closes first, then an open guide card, then any
            // sub-page back to the pause panel; only the bare pause panel resumes the game.
            if (game.Paused) {
                if (SettingsPage.CloseKeybinds()) {
                    return;
                }
                if (howToCard != null && howToCard.IsOpen) {
                    howToCard.Close();
                } else if (OpenPauseSubPage() is { } sub) {
                    BackToPausePanel(sub);
                } else {
                    game.Paused = false;
                }
                return;
            }
            // Outside the pause, a tutorial asking to confirm is skipped, then an open spec card
            // closes, and only with nothing cancelable live does Escape pause.
            if (tutorial != null && tutorial.Confirming) {
                tutorial.OnSkip();
                return;
            }
            if (specRow != null && specRow.CardOpen) {
                specRow.Close();
                return;
            }
            if (!hadCancelable) {
                game.Paused = true;
            }
        }
        GameObject OpenPauseSubPage() {
            // Pages that are already leaving are passed over, so a page fading out is not treated
            // as the one open.
            foreach (GameObject page in new[] { pauseSettings, pauseHowTo, quitConfirm, levelSelectConfirm, restartConfirm, quitGameConfirm }) {
                if (page != null && page.activeSelf && !HudSkin.Leaving(page)) {
                    return page;
                }
            }
            return null;
        }
        void BackToPausePanel(GameObject from) {
            HudSkin.Swap(from, pausePanel);
        }
        static Transform PauseRow(Transform panel, string name) {
            GameObject row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(panel, false);
            HorizontalLayoutGroup h = row.AddComponent<HorizontalLayoutGroup>();
            VerticalLayoutGroup panelLayout = panel.GetComponent<VerticalLayoutGroup>();
            // The row's gaps match the panel's vertical spacing, or 6 when the panel has no
            // vertical layout.
            h.spacing = panelLayout != null ? panelLayout.spacing : 6f;
            h.childControlWidth = h.childControlHeight = true;
            h.childForceExpandWidth = true;
            h.childForceExpandHeight = false;
            return row.transform;
        }
        static void SharePauseRow(Transform row) {
            // Zero minimum width, a preferred width of 1 and equal flex make every plank in the
            // row take the same width whatever its label's length.
            foreach (Transform t in row) {
                LayoutElement le = t.GetComponent<LayoutElement>();
                if (le != null) {
                    le.minWidth = 0f;
                    le.preferredWidth = 1f;
                    le.flexibleWidth = 1f;
                }
            }
        }
        GameObject[] PausePages {
            get { return new[] { pausePanel, pauseSettings, pauseHowTo, quitConfirm, levelSelectConfirm, restartConfirm, quitGameConfirm }; }
        }
        void OpenHowToList() {
            // The list is rebuilt from scratch on each opening: old planks are destroyed from the
            // end, then one plank is made per guide seen so far.
            for (int i = howToPlanks.transform.childCount - 1; i >= 0; i--) {
                Destroy(howToPlanks.transform.GetChild(i).gameObject);
            }
            foreach (string id in SeenHowTos()) {
                string card = id;
                HudSkin.MenuButton(howToPlanks.transform, Hints.Title(card), () => OpenHowTo(card));
            }
            HudSkin.Swap(pausePanel, pauseHowTo);
        }
        static List<string> SeenHowTos() {
            // Without a BuildHowTo hook the list is empty, which also keeps the Guides plank
            // hidden when the pause opens.
            return MetaHooks.BuildHowTo != null ? Hints.SeenReplays(MetaHooks.HintSeen) : new List<string>();
        }
        void OpenHowTo(string id) {
            // The guide card is built on the pause overlay the first time one is opened; if the
            // hook builds nothing, the press is ignored.
            if (howToCard == null) howToCard = MetaHooks.BuildHowTo?.Invoke(pauseOverlay.transform);
            if (howToCard == null) return;
            // Closing the card returns to the guide list, which steps aside while the card is
            // open.
            howToCard.Closed = BackToHowToList;
            HudSkin.Leave(pauseHowTo, null);
            howToCard.Open(id);
        }
        void BackToHowToList() {
            // Any leave still running on the list is cancelled before it is shown, or a late leave
            // could hide it again.
            HudSkin.CancelLeave(pauseHowTo);
            pauseHowTo.SetActive(true);
            HudSkin.Settle(pauseHowTo);
        }
        void DropHowTo() {
            // Closed is cleared before Close so shutting the card on a fresh pause does not reopen
            // the guide list.
            if (howToCard != null && howToCard.IsOpen) {
                howToCard.Closed = null;
                howToCard.Close();
            }
        }
        /// <summary>The start plank's gate: the build phase, no layout being restored, and the
        /// tutorial's own hold.</summary>
        bool StartAllowed {
            get {
                // RestoringLayout holds the start while a saved layout is put back; a tutorial
                // with its own hold also blocks it.
                return game != null && game.Flow != null && game.Flow.Phase == LevelPhase.Build
                    && !game.RestoringLayout && (tutorial == null || tutorial.AllowsStart);
            }
        }
        void PressStart() {
            // The start plank and the Start key both come through here, so the gate is checked
            // again at press time.
            if (StartAllowed) game.Flow.StartWave(0f);
        }
        void OnPickSpec(string nodeId) {
            if (MetaHooks.PickAbilitySpec != null) {
                // The chosen spec's effects go straight into the level; without the hook the pick
                // does nothing.
                game.ApplyEffects(MetaHooks.PickAbilitySpec(nodeId));
            }
        }
        /// <summary>Every control the bar swap moves out: the start plank, Sell all, the hint
        /// row and the whole build bar.</summary>
        GameObject[] SwapLeavers() {
            return new[] { startWaveBtn.gameObject, sellAllBtn.gameObject, hintRow, buildBar.Root };
        }
        void BeginBarSwap() {
            // This swap's token is captured; an abort or a newer swap bumps barSwapToken and turns
            // the pending callbacks into no-ops.
            int token = ++barSwapToken;
            HudSkin.Leave(startWaveBtn.gameObject, null, 0.12f);
            HudSkin.Leave(sellAllBtn.gameObject, null, 0.12f);
            HudSkin.Leave(hintRow, null, 0.12f);
            // Once the build bar has left, the ability bar rises in and each slot fades up on
            // its own stagger.
            HudSkin.Leave(buildBar.Root, () => {
                if (token != barSwapToken || abilityBar == null || abilityBar.Root == null) return;
                GameObject bar = abilityBar.Root;
                bar.SetActive(true);
                abilityBar.Refresh(game.Abilities);
                HudSkin.SlideIn(bar, new Vector2(0f, -SlotRise), 0f, SlotArriveSeconds);
                List<GameObject> slots = abilityBar.SlotRoots();
                // Every slot's fade group is zeroed before the bar slides in, so no slot shows
                // before its stagger comes round.
                CanvasGroup[] groups = new CanvasGroup[slots.Count];
                for (int i = 0; i < slots.Count; i++) {
                    groups[i] = HudSkin.FadeGroup(slots[i]);
                    HudSkin.FadeTo(groups[i], 0f);
                }
                // The run lasts until the last slot arrives: with five slots that is 0.25 + 4 ×
                // 0.04 = 0.41 s.
                float total = SlotArriveSeconds + Mathf.Max(0, slots.Count - 1) * SlotStagger;
                // k × total turns progress into elapsed seconds for SlotFade. If a newer swap has
                // begun, each slot is set fully visible instead.
                Tween.Run(total, k => {
                    bool live = token == barSwapToken;
                    for (int i = 0; i < groups.Length; i++) {
                        if (groups[i] != null) HudSkin.FadeTo(groups[i], live ? SlotFade(k * total, i) : 1f);
                    }
                }, k => k, 0f, () => {
                    foreach (CanvasGroup g in groups) {
                        if (g != null) HudSkin.FadeTo(g, 1f);
                    }
                    if (token == barSwapToken) barSwap.Finish();
                });
            }, 0.12f);
        }
        /// <summary>Returns every part the swap moved out to its resting state.</summary>
        void AbortBarSwap() {
            // Bumping the token disarms the ability bar's arrival callbacks, and each control that
            // was still leaving is restored to full alpha and made live again.
            barSwapToken++;
            foreach (GameObject g in SwapLeavers()) {
                if (g != null && HudSkin.CancelLeave(g)) {
                    CanvasGroup cg = HudSkin.FadeGroup(g);
                    cg.alpha = 1f;
                    HudSkin.MakeLive(cg);
                }
            }
        }
        /// <summary>The Sell-all press: the first arms the "Sure?" ask, a second within the ask
        /// window sells.</summary>
        void PressSellAll() {
            BuildController controller = game != null ? game.Controller : null;
            if (controller == null) {
                return;
            }
            // A press inside the ask window sells and disarms; any press after it has run out arms
            // it again for another four seconds.
            if (Time.unscaledTime < sellAllArmedUntil) {
                sellAllArmedUntil = -1f;
                controller.SellAll();
            } else {
                sellAllArmedUntil = Time.unscaledTime + SellAllAskSeconds;
            }
        }

        /// <summary>The key plate's toggle, shown only while building.</summary>
        void RefreshKeys(bool building) {
            FollowKeybinds();
            // The toggle and plate stay hidden while a tutorial is still before its Playing step;
            // the plate needs both the building phase and the ShowKeys setting.
            bool shown = building && (tutorial == null || tutorial.Current >= Tutorial.Step.Playing);
            bool on = GameSettings.ShowKeys;
            if (keysBtn.gameObject.activeSelf != shown) keysBtn.gameObject.SetActive(shown);
            if (buildKeys.activeSelf != (shown && on)) buildKeys.SetActive(shown && on);
            string label = on ? KeysHideLabel : KeysShowLabel;
            if (keysLabel.text != label) keysLabel.text = label;
        }
        /// <summary>Rebuilds the key plate and the start label when a rebinding lands.</summary>
        void FollowKeybinds() {
            // Cheap when nothing changed: one version compare per frame.
            int version = Keybinds.Version;
            if (version == keybindsVersion) return;
            keybindsVersion = version;
            // The new plate takes the old one's sibling slot and active state, so a rebind does
            // not move or reveal it.
            int slot = buildKeys.transform.GetSiblingIndex();
            bool shown = buildKeys.activeSelf;
            Transform parent = buildKeys.transform.parent;
            // Destroy takes effect at the end of the frame, so the old plate is hidden first to
            // keep it out of this frame's layout beside its replacement.
            buildKeys.SetActive(false);
            Destroy(buildKeys);
            buildKeys = HudSkin.KeyPlate(parent, "BuildKeys", BuildKeyRows(), KeyColumn);
            buildKeys.transform.SetSiblingIndex(slot);
            buildKeys.SetActive(shown);
            // The start plank's label holds the Start key's name, so it is rewritten with the
            // rebinding too.
            Text startText = startWaveBtn.GetComponentInChildren<Text>();
            if (startText != null) startText.text = StartLabel;
        }

        /// <summary>The Sell-all plank: showing only while something stands or a stamp can be
        /// undone, and flipping to its "Sure?" ask while armed.</summary>
        void RefreshSellAll(bool building) {
            BuildController controller = game.Controller;
            // Shown only while building with an enabled controller, something placed or a stamp to
            // undo, and any tutorial past its Playing step; hiding disarms the ask.
            bool show = building && controller != null && controller.enabled
                && (BuildableSystem.Active.Count > 0 || controller.CanUndoStamp)
                && (tutorial == null || tutorial.Current >= Tutorial.Step.Playing);
            if (!show) {
                sellAllArmedUntil = -1f;
            }
            if (sellAllBtn.gameObject.activeSelf != show) {
                sellAllBtn.gameObject.SetActive(show);
            }
            if (!show) {
                return;
            }
            // The label follows the ask window each frame, so it falls back to Sell all by itself
            // when four seconds pass without a second press.
            string want = Time.unscaledTime < sellAllArmedUntil ? SellAllAsk : SellAllLabel;
            if (sellAllLabel.text != want) {
                sellAllLabel.text = want;
            }
        }

        /// <summary>The end-card plank Space presses, or null when none stands.</summary>
        Button EndCardKeyPlank(bool won) {
            Button b;
            // The key is chosen from which planks are active, then the plank must also be active
            // in the hierarchy, so a plank under a hidden parent yields null.
            switch (EndCardKeyFor(skillTreeBtn != null && skillTreeBtn.gameObject.activeSelf,
                    retryBtn != null && retryBtn.gameObject.activeSelf)) {
                case EndKey.SkillTree: b = skillTreeBtn; break;
                case EndKey.Retry: b = retryBtn; break;
                default: return null;
            }
            return b != null && b.gameObject.activeInHierarchy ? b : null;
        }
        Button[] EndPlanks() {
            return new[] { skillTreeBtn, retryBtn, levelSelectBtn };
        }
        /// <summary>The plank Space claims stands alone above the row; the rest share one row.
        /// Moved only on change.</summary>
        void ArrangeEndPlanks(EndKey key) {
            // The top plank is the one Space presses; with no key, all three planks share the row.
            Button top = key == EndKey.SkillTree ? skillTreeBtn : key == EndKey.Retry ? retryBtn : null;
            // Reparenting runs only on the first call or when the keyed plank changes, not every
            // ended frame.
            if (!endPlanksArranged || top != endTopPlank) {
                endPlanksArranged = true;
                endTopPlank = top;
                foreach (Button element in EndPlanks()) {
                    if (element == top) {
                        element.transform.SetParent(endPanel.transform, false);
                        // Puts the keyed plank directly above the row. For example, with planks at
                        // 5, 6 and 7 and the row at 8, the skill tree at 5 moves to 7 and the row
                        // slides to 8. A plank coming back out of the row is re-added last, so it
                        // takes the row's own index and pushes the row down.
                        int slot = endPlankRow.transform.GetSiblingIndex();
                        element.transform.SetSiblingIndex(
                            element.transform.GetSiblingIndex() < slot ? slot - 1 : slot);
                    } else {
                        element.transform.SetParent(endPlankRow.transform, false);
                        element.transform.SetAsLastSibling();
                    }
                    // The top plank gets the primary chrome, the tree plank keeps its tree
                    // variant, and the rest take the plain button chrome.
                    HudSkin.SetChrome(element, element == skillTreeBtn
                        ? (element == top ? "button_tree_primary" : "button_tree")
                        : (element == top ? "button_primary" : "button"));
                }
            }
            // The row hides when none of its children is active, so an empty row adds no gap to
            // the card.
            bool any = false;
            foreach (Transform child in endPlankRow.transform) {
                any = any || child.gameObject.activeSelf;
            }
            if (endPlankRow.activeSelf != any) {
                endPlankRow.SetActive(any);
            }
        }
        /// <summary>Whether the end card has faded in far enough to take Space.</summary>
        bool EndCardReadable() {
            // Space and the review corner wait for this: the panel must be shown, active, and, if
            // it fades, at least 85% opaque and interactable.
            if (!endShown || endPanel == null || !endPanel.activeInHierarchy) return false;
            CanvasGroup group = endPanel.GetComponent<CanvasGroup>();
            return group == null || (group.alpha >= 0.85f && group.interactable);
        }
        /// <summary>Space on the end card: leaves review, skips an arriving card, or presses
        /// the card's keyed plank.</summary>
        void PressEndCardKey() {
            // Space during review returns to the results; before the card is readable it only
            // skips the arrival.
            if (reviewing) {
                ToggleReview();
                return;
            }
            if (!EndCardReadable()) {
                endSkip = true;
                return;
            }
            // The plank's own click handler runs, so Space does exactly what a click would, but
            // only while the plank is interactable.
            Button b = EndCardKeyPlank(game.Flow.Phase == LevelPhase.Won);
            if (b != null && b.interactable) {
                b.onClick.Invoke();
            }
        }
        /// <summary>The end card's corner toggle: the bare battlefield to look at, a press back.</summary>
        void ToggleReview() {
            if (!endShown) return;
            // The level is told about review too, and the selection logic in Refresh keeps
            // selection working while reviewing.
            reviewing = !reviewing;
            game.Reviewing = reviewing;
            if (reviewing) {
                // The loss tint's current state is saved before hiding it, so returning restores a
                // tint only if there was one.
                tintBeforeReview = endTint.enabled;
                endTint.enabled = false;
                tutorial?.LookAway();
                clearNote?.Hide();
                slowNote?.Hide();
            } else {
                // Coming back re-activates the end overlay that Refresh hid during review and
                // settles the panel in again.
                endTint.enabled = tintBeforeReview;
                endOverlay.SetActive(true);
                HudSkin.Settle(endPanel);
            }
            reviewLabel.text = reviewing ? ResultsLabel : ViewMapLabel;
        }
        /// <summary>Shown once when the simulation reports the GPU unsupported: every other part
        /// of the HUD leaves and the card stands alone.</summary>
        void ShowFail() {
            // The failure card is built once; repeated calls from Update return here.
            if (failPanel != null) return;
            tutorial?.Finish();
            // Every visible HUD child is sent out through HudSkin.Leave before the card is added,
            // so only the failure card remains.
            foreach (Transform child in canvasRt) {
                if (child.gameObject.activeSelf) {
                    HudSkin.Leave(child.gameObject, null);
                } else {
                    child.gameObject.SetActive(false);
                }
            }
            failPanel = HudSkin.Dialog(canvasRt, "GpuFail", 320f);
            HudSkin.Title(failPanel.transform, Loc.T("hud.gpu_fail.title"), 16);
            Text body = HudSkin.Label(failPanel.transform, Loc.T("hud.gpu_fail.body"));
            body.color = HudSkin.InkSoft;
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            LayoutElement le = body.GetComponent<LayoutElement>();
            if (le != null) {
                // The body owns its height, or the panel clips it once it wraps.
                int lines = Mathf.Max(1, Mathf.CeilToInt(body.preferredWidth / 277.4f));
                // The wrapped line count is estimated from the body's unwrapped preferred width.
                // The height is one glyph band for the first line plus one font size for each
                // further line.
                le.minHeight = le.preferredHeight = HudSkin.GlyphBand(body.fontSize) + (lines - 1) * body.fontSize;
            }
            // The quit plank appears only when a level-select loader is hooked.
            if (MetaHooks.LoadLevelSelect != null) {
                HudSkin.MenuButton(failPanel.transform, Loc.T("hud.gpu_fail.quit"), () => MetaHooks.LoadLevelSelect?.Invoke(), "button_primary");
            }
            HudSkin.Settle(failPanel);
        }
        /// <summary>Whether arrow keys belong to the UI rather than the camera.</summary>
        bool ArrowsToUi() {
            // The camera gets the arrow keys except while paused or on the end card, where
            // FocusBrackets and the rig hand them to the UI.
            return game != null && (game.Paused || game.Flow.Phase == LevelPhase.Won || game.Flow.Phase == LevelPhase.Lost);
        }

        void LateUpdate()
        {
            using (PerfLate.Auto()) {
            BuildController c = game != null ? game.Controller : null;
            AbilityController ab = game != null ? game.Abilities : null;
            // Any non-Select tool, a reaim or a selection counts only while the build controller
            // is enabled; an armed cast counts on its own.
            hadCancelable = (c != null && c.enabled && (c.Tool != BuildTool.Select || c.Reaiming || c.Selected != null))
                || (ab != null && ab.Armed);
            // The card and brackets follow the turret here, after the frame's camera and world
            // movement.
            if (built) FollowSelection();
            }
        }

        void Build()
        {
            // Set first so a failure partway through never rebuilds the overlay twice on top of
            // itself.
            built = true;
            Canvas cv = HudSkin.Canvas(transform);
            canvasRt = (RectTransform)cv.transform;
            // Spec names and the focus brackets attach to the new canvas; the brackets take arrow
            // keys only when ArrowsToUi says so.
            specNames = SpecNames.Attach(canvasRt);
            FocusBrackets.Ensure(cv, ArrowsToUi);
            // One event system serves the whole screen.
            if (FindAnyObjectByType<EventSystem>() == null) {
                GameObject es = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
                es.transform.SetParent(transform, false);
            }

            // Five clusters anchored to the screen's edges and corners, each inset 6 px, hold most
            // of the controls.
            Transform topCentre = Cluster(cv.transform, "TopCentre", new Vector2(0.5f, 1f), new Vector2(0f, -6f));
            Transform topRight = Cluster(cv.transform, "TopRight", new Vector2(1f, 1f), new Vector2(-6f, -6f));
            topRightGo = topRight.gameObject;
            Transform bottomCentre = Cluster(cv.transform, "ActionBar", new Vector2(0.5f, 0f), new Vector2(0f, 6f));
            Transform bottomRight = Cluster(cv.transform, "BottomRight", new Vector2(1f, 0f), new Vector2(-6f, 6f));
            Transform bottomLeft = Cluster(cv.transform, "BottomLeft", new Vector2(0f, 0f), new Vector2(6f, 6f));
            if (BugHintShown) {
                BugHint(cv.transform);
            }
            GameObject topCentreGo = topCentre.gameObject;
            GameObject topRightClusterGo = topRight.gameObject;
            GameObject bottomRightGo = bottomRight.gameObject;
            GameObject bottomCentreGo = bottomCentre.gameObject;
            GameObject bottomLeftGo = bottomLeft.gameObject;
            // Hidden until the scene wipe clears, then each cluster slides in from its edge.
            foreach (GameObject go in new[] { topCentreGo, topRightClusterGo, bottomRightGo, bottomCentreGo, bottomLeftGo }) {
                HudSkin.Hide(go);
            }
            // Each cluster slides 48 px in from its own edge once the wipe clears, the top centre
            // first and the bottom centre last.
            SceneWipe.WhenClear(() => {
                HudSkin.SlideIn(topCentreGo, new Vector2(0f, 48f), 0f, 0.25f);
                HudSkin.SlideIn(topRightClusterGo, new Vector2(48f, 0f), 0.05f, 0.25f);
                HudSkin.SlideIn(bottomRightGo, new Vector2(48f, 0f), 0.1f, 0.25f);
                HudSkin.SlideIn(bottomCentreGo, new Vector2(0f, -48f), 0.15f, 0.25f);
                HudSkin.SlideIn(bottomLeftGo, new Vector2(-48f, 0f), 0.1f, 0.25f);
            });

            // The health block stacks the HP meter, the thin spawn meter and the counters row, at
            // least 420 wide.
            GameObject hp = new GameObject("BaseHealth", typeof(RectTransform));
            hp.transform.SetParent(topCentre, false);
            VerticalLayoutGroup hpLayout = hp.AddComponent<VerticalLayoutGroup>();
            hpLayout.spacing = 2f;
            hpLayout.childControlWidth = hpLayout.childControlHeight = true;
            hpLayout.childForceExpandWidth = true;
            hpLayout.childForceExpandHeight = false;
            LayoutElement hpSize = hp.AddComponent<LayoutElement>();
            hpSize.minWidth = HpBarWidth;
            hpMeter = HudSkin.MakeMeter(hp.transform, HudSkin.HpRed, HpBarHeight);
            // The HP text stretches across the meter, inset 6 px on each side and centred over the
            // fill.
            hpText = HudSkin.Label(hpMeter.Root, "");
            RectTransform hpTextRt = hpText.rectTransform;
            hpTextRt.anchorMin = new Vector2(0f, 0f);
            hpTextRt.anchorMax = new Vector2(1f, 1f);
            hpTextRt.offsetMin = new Vector2(6f, 0f);
            hpTextRt.offsetMax = new Vector2(-6f, 0f);
            hpText.alignment = TextAnchor.MiddleCenter;
            hpText.raycastTarget = false;
            PixelOutline.On(hpText, HudSkin.Recess);
            spawnMeter = HudSkin.MakeMeter(hp.transform, HudSkin.WaterBlue, SpawnBarHeight);
            spawnMeter.Set(0f);
            Image spawnBack = spawnMeter.Root.GetComponent<Image>();
            // The spawn meter's background is made raycast-solid so its hover name can be caught.
            if (spawnBack != null) {
                spawnBack.raycastTarget = true;
            }
            HoverName.Add(spawnMeter.Root.gameObject, () => SpawnName(game.Flow));

            // The counters row sits under the meters inside the same health block and lays out
            // water, stopped and points side by side, 20 apart.
            GameObject counters = new GameObject("Counters", typeof(RectTransform));
            counters.transform.SetParent(hp.transform, false);
            HorizontalLayoutGroup cLayout = counters.AddComponent<HorizontalLayoutGroup>();
            cLayout.spacing = 20f;
            cLayout.childForceExpandWidth = cLayout.childForceExpandHeight = false;
            cLayout.childControlWidth = cLayout.childControlHeight = true;
            cLayout.childAlignment = TextAnchor.MiddleCenter;
            Transform cRow = counters.transform;
            countersRt = (RectTransform)cRow;
            // Each readout is given two inks; points use PointsCold and PointsWarm.
            waterOut = HudSkin.IconReadout(cRow, SpriteKeys.Ui("icon.water_s"), HudSkin.Ink, HudSkin.BlueInk);
            killsOut = HudSkin.IconReadout(cRow, SpriteKeys.Ui("icon.kills_s"), HudSkin.Ink, Color.white);
            pointsOut = HudSkin.IconReadout(cRow, SpriteKeys.Ui("icon.stat_points_s"), PointsCold, PointsWarm);
            HudSkin.OutlineReadout(waterOut);
            HudSkin.OutlineReadout(killsOut);
            HudSkin.OutlineReadout(pointsOut);
            NameCounter(waterOut, Loc.T("hud.counter.water"));
            NameCounter(killsOut, Loc.T("hud.counter.stopped"));
            NameCounter(pointsOut, Loc.T("hud.counter.points"));
            // A running challenge adds its icon and gold title to the counters row, with its rules
            // and multiplier as the hover name.
            if (game.Challenge != null) {
                Transform row = HudSkin.IconRow(cRow, SpriteKeys.Ui(game.Challenge.icon));
                Text caption = HudSkin.Label(row, Challenges.Title(game.Challenge));
                caption.color = HudSkin.Gold;
                PixelOutline.On(caption, HudSkin.Recess);
                ChallengeDef challenge = game.Challenge;
                HoverName.Add(row.gameObject, () => ChallengeTag(challenge));
            }

            // The pause square toggles the pause; its icon is swapped between play and pause in
            // Refresh.
            pauseBtn = HudSkin.IconSquareButton(topRight, SpriteKeys.Ui("icon.pause_s"),
                () => { game.Paused = !game.Paused; }, out pauseIcon);
            // Each speed button toggles between its own speed and 1, and the choice is stored
            // through GameSettings.NoteSpeed.
            slowBtn = HudSkin.IconButton(topRight, null, Loc.Decimal(0.5, "0.#") + "X", () => ChooseSpeed(game.GameSpeed == 0.5f ? 1f : 0.5f));
            slowLabel = slowBtn.GetComponentInChildren<Text>();
            HoverName.Add(slowBtn.gameObject, () => SpeedName(Loc.T("hud.speed.half"), 0.5f));
            slowFeel = slowBtn.GetComponent<ButtonFeel>();
            // The 2× button is built only when the resolved effects include fast forward, so
            // fastBtn and its label may stay null.
            if (MetaHooks.ResolveEffects().fastForward) {
                fastBtn = HudSkin.IconButton(topRight, null, "2X", () => ChooseSpeed(game.GameSpeed == 2f ? 1f : 2f));
                fastLabel = fastBtn.GetComponentInChildren<Text>();
                HoverName.Add(fastBtn.gameObject, () => SpeedName(Loc.T("hud.speed.double"), 2f));
                fastFeel = fastBtn.GetComponent<ButtonFeel>();
            }

            // The key plate starts hidden, and the current keybinds version is recorded, so
            // FollowKeybinds does not rebuild it on the first frame.
            buildKeys = HudSkin.KeyPlate(bottomLeft, "BuildKeys", BuildKeyRows(), KeyColumn);
            buildKeys.SetActive(false);
            keybindsVersion = Keybinds.Version;
            keysBtn = HudSkin.IconButton(bottomLeft, null, KeysShowLabel,
                () => { GameSettings.NoteShowKeys(!GameSettings.ShowKeys); });
            keysLabel = keysBtn.GetComponentInChildren<Text>();
            // Sell all starts hidden; RefreshSellAll shows it only when there is something to sell
            // or a stamp to undo.
            sellAllBtn = HudSkin.IconButton(bottomRight, null, SellAllLabel, PressSellAll, "button_red", HudSkin.RedInk);
            sellAllLabel = sellAllBtn.GetComponentInChildren<Text>();
            sellAllBtn.gameObject.SetActive(false);
            startWaveBtn = HudSkin.IconButton(bottomRight, null, StartLabel, PressStart, "button_primary");
            MidPlank(sellAllBtn);
            BigPlank(startWaveBtn);

            // The hint row holds the hint text and, beside it, the mouse parts container, both
            // laid out 10 apart and centred.
            hintRow = new GameObject("Hint", typeof(RectTransform));
            hintRow.transform.SetParent(bottomCentre, false);
            HorizontalLayoutGroup hintLayout = hintRow.AddComponent<HorizontalLayoutGroup>();
            hintLayout.spacing = MousePartGap;
            hintLayout.childControlHeight = hintLayout.childControlWidth = true;
            hintLayout.childForceExpandHeight = hintLayout.childForceExpandWidth = false;
            hintLayout.childAlignment = TextAnchor.MiddleCenter;
            hintText = HudSkin.Label(hintRow.transform, "");
            hintText.color = HudSkin.Accent;
            hintText.alignment = TextAnchor.MiddleCenter;
            PixelOutline.On(hintText, HudSkin.Recess);
            GameObject mouse = new GameObject("Mouse", typeof(RectTransform));
            mouse.transform.SetParent(hintRow.transform, false);
            HorizontalLayoutGroup mouseLayout = mouse.AddComponent<HorizontalLayoutGroup>();
            mouseLayout.spacing = MousePartGap;
            mouseLayout.childControlHeight = mouseLayout.childControlWidth = true;
            mouseLayout.childForceExpandHeight = mouseLayout.childForceExpandWidth = false;
            mouseLayout.childAlignment = TextAnchor.MiddleCenter;
            mouseParts = mouse.transform;
            mouse.SetActive(false);

            // The spec row is built inside the build bar's root, so it hides and shows with the
            // bar.
            buildBar = new BuildBarView();
            buildBar.Build(bottomCentre, game.Controller);
            specRow = new AbilitySpecRowView();
            specRow.Build(buildBar.Root.transform, game.Abilities,
                kind => MetaHooks.AbilitySpecOptions?.Invoke(kind), OnPickSpec);
            abilityBar = new AbilityBarView();
            // The ability bar asks the spec row for hint text, tying its slot hints to the current
            // spec options.
            abilityBar.Build(bottomCentre, game.Abilities, specRow.HintFor);
            // A tutorial exists only when one is pending, and it is handed the controls it needs
            // to point at.
            if (MetaHooks.TutorialPending) {
                tutorial = new Tutorial();
                tutorial.Build(cv.transform, game, buildBar, startWaveBtn.transform as RectTransform,
                    hpMeter.Root, countersRt, abilityBar, topRightGo.transform as RectTransform);
            }

            totals.Build(cv.transform);

            // The selection marks are built before the card; BuildSelectionMarks moves them to the
            // first sibling so they draw under the HUD.
            BuildSelectionMarks(cv.transform);
            selectedPanel = HudSkin.Panel(cv.transform, "Selected");
            selectedPanel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            popupRt = (RectTransform)selectedPanel.transform;
            // Pivot on the turret-facing edge so resizing keeps that edge anchored.
            popupRt.anchorMax = popupRt.anchorMin = new Vector2(0.5f, 0.5f);
            // A left-middle pivot makes the anchored position name the card's left edge and
            // vertical centre, which PositionPopup relies on.
            popupRt.pivot = new Vector2(0f, 0.5f);
            popupRt.sizeDelta = new Vector2(PopupWidth, 0f);
            GameObject titleRow = new GameObject("Title", typeof(RectTransform));
            titleRow.transform.SetParent(selectedPanel.transform, false);
            HorizontalLayoutGroup titleH = titleRow.AddComponent<HorizontalLayoutGroup>();
            titleH.spacing = 3f;
            // Right padding the size of the close cross keeps the title clear of the corner close
            // button.
            titleH.padding = new RectOffset(0, Mathf.RoundToInt(HudSkin.CloseSize), 0, 0);
            titleH.childForceExpandWidth = false;
            titleH.childForceExpandHeight = false;
            titleH.childControlWidth = titleH.childControlHeight = true;
            titleH.childAlignment = TextAnchor.MiddleLeft;
            // A fixed 16×16 icon at the start of the title row shows the kind's art.
            popupIcon = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
            popupIcon.transform.SetParent(titleRow.transform, false);
            popupIcon.raycastTarget = false;
            LayoutElement iconSize = popupIcon.gameObject.AddComponent<LayoutElement>();
            iconSize.minWidth = iconSize.preferredWidth = 16f;
            iconSize.minHeight = iconSize.preferredHeight = 16f;
            selectedText = HudSkin.Label(titleRow.transform, "");
            BuildCardBody(selectedPanel.transform);
            // The Aim and tesla target buttons call straight into the build controller; Refresh
            // decides when each is visible.
            aimBtn = HudSkin.IconButton(selectedPanel.transform, "ui.icon.select_s",
                Loc.T("hud.aim"), () => game.Controller.BeginReaim(),
                null, HudSkin.BlueInk);
            targetBtn = HudSkin.IconButton(selectedPanel.transform, "ui.icon.select_s",
                TargetLabel(TeslaTarget.Densest), () => game.Controller.ToggleTeslaTarget(),
                null, HudSkin.BlueInk);
            targetLabel = targetBtn.GetComponentInChildren<Text>();
            for (int i = 0; i < specBtns.Length; i++) {
                // The slot index is copied for the closure, and the spec applied is read from
                // specOfBtn at press time, so a button always applies its current spec.
                int slot = i;
                specBtns[i] = HudSkin.IconButton(selectedPanel.transform, "ui.icon.select_s", "",
                    () => game.Controller.Specialise(specOfBtn[slot]), null, HudSkin.BlueInk);
                specLabels[i] = specBtns[i].GetComponentInChildren<Text>();
                Transform plate = specBtns[i].transform.Find("IconCell/Icon");
                specIcons[i] = plate != null ? plate.GetComponent<Image>() : null;
            }
            // Move and Sell share one row, each half the width.
            moveSellRow = PopupRow(selectedPanel.transform, "MoveSell");
            HalfRow(HudSkin.IconButton(moveSellRow.transform, "ui.icon.select_s",
                Loc.T("hud.move"), () => game.Controller.BeginMove(), null, HudSkin.BlueInk));
            sellBtn = HudSkin.IconButton(moveSellRow.transform, "ui.icon.sell_s", Loc.T("hud.sell"),
                () => game.Controller.Sell(), "button_red", HudSkin.RedInk);
            HalfRow(sellBtn);
            sellLabel = sellBtn.GetComponentInChildren<Text>();
            // The corner cross only deselects; the card then leaves on the next Refresh.
            HudSkin.CornerClose(selectedPanel.transform, () => game.Controller.Deselect());

            // Behind every card at screen scale: dims the whole world for a loss.
            GameObject tint = new GameObject("EndTint", typeof(RectTransform));
            tint.transform.SetParent(cv.transform, false);
            // Moved to the first sibling, so the loss tint draws behind every other HUD element
            // while covering the whole screen.
            tint.transform.SetAsFirstSibling();
            RectTransform tintRt = (RectTransform)tint.transform;
            tintRt.anchorMin = Vector2.zero;
            tintRt.anchorMax = Vector2.one;
            tintRt.offsetMax = tintRt.offsetMin = Vector2.zero;
            endTint = tint.AddComponent<Image>();
            endTint.raycastTarget = false;
            endTint.enabled = false;

            // The end overlay stretches over the whole canvas and carries a wash image behind the
            // end panel.
            endOverlay = new GameObject("EndOverlay", typeof(RectTransform));
            endOverlay.transform.SetParent(cv.transform, false);
            RectTransform overlayRt = (RectTransform)endOverlay.transform;
            overlayRt.anchorMin = Vector2.zero;
            overlayRt.anchorMax = Vector2.one;
            overlayRt.sizeDelta = Vector2.zero;
            GameObject wash = new GameObject("Wash", typeof(RectTransform));
            wash.transform.SetParent(endOverlay.transform, false);
            endWashRt = (RectTransform)wash.transform;
            endWashRt.anchorMin = Vector2.zero;
            endWashRt.anchorMax = Vector2.one;
            endWashRt.offsetMax = endWashRt.offsetMin = Vector2.zero;
            Image washImg = wash.AddComponent<Image>();
            washImg.color = HudSkin.Wash;
            washImg.raycastTarget = false;
            // The end panel's contents are, in order, the title, challenge line, best line,
            // ledger, points note, and then the planks.
            endPanel = HudSkin.Dialog(endOverlay.transform, "EndPanel", EndPanelWidth);
            endTitle = HudSkin.Title(endPanel.transform, "", 32);
            endChallenge = HudSkin.Label(endPanel.transform, "");
            endChallenge.color = HudSkin.Gold;
            endChallenge.alignment = TextAnchor.MiddleCenter;
            endChallenge.gameObject.SetActive(false);
            endBest = HudSkin.Label(endPanel.transform, "");
            endBest.color = HudSkin.InkSoft;
            endBest.alignment = TextAnchor.MiddleCenter;
            endBest.gameObject.SetActive(false);
            // The ledger's rows serve as sources for the payout's flying points, and its Total is
            // where they land.
            ledger = EndLedger.Build(endPanel.transform);
            endPoints = HudSkin.Label(endPanel.transform, "");
            endPoints.color = HudSkin.RedInk;
            endPoints.alignment = TextAnchor.MiddleCenter;
            endPoints.gameObject.SetActive(false);
            payout = EndPayout.Attach((RectTransform)endOverlay.transform);
            // The points fan out only once the card has fully faded in.
            payout.Ready = () => {
                CanvasGroup cg = endPanel != null ? endPanel.GetComponent<CanvasGroup>() : null;
                return endPanel != null && endPanel.activeInHierarchy && (cg == null || cg.alpha >= 0.99f);
            };
            // Three payout lines: basic, clear and perfect. Each has its own ink, trail colour and
            // sound key, and only the basic one gets true as the last argument.
            payBasic = payout.AddLine(ledger.Total, Loc.T("points.basic"), HudSkin.Ink, HudSkin.InkSoft,
                "point_basic", true);
            payClear = payout.AddLine(ledger.Total, Loc.T("points.clear"), HudSkin.BlueInk,
                PayoutBlueTrail, "point_clear", false);
            payPerfect = payout.AddLine(ledger.Total, Loc.T("points.perfect"), HudSkin.Gold,
                PayoutGoldTrail, "point_perfect", false);
            // The end planks go straight to their hooks or to Retry; ArrangeEndPlanks later
            // decides which one stands alone.
            skillTreeBtn = HudSkin.TreeButton(endPanel.transform, SkillTreeLabel, () => MetaHooks.LoadSkillTree?.Invoke());
            retryBtn = HudSkin.MenuButton(endPanel.transform, RetryLabel, () => game.Retry(), "button");
            retryLabel = retryBtn.GetComponentInChildren<Text>();
            skillTreeLabel = skillTreeBtn.GetComponentInChildren<Text>();
            levelSelectBtn = HudSkin.MenuButton(endPanel.transform, Loc.T("hud.level_select"), () => MetaHooks.LoadLevelSelect?.Invoke(), "button");
            // The shared plank row is added after the planks; ArrangeEndPlanks moves planks into
            // it.
            endPlankRow = new GameObject("EndPlanks", typeof(RectTransform));
            endPlankRow.transform.SetParent(endPanel.transform, false);
            HorizontalLayoutGroup endH = endPlankRow.AddComponent<HorizontalLayoutGroup>();
            endH.spacing = 6f;
            endH.childControlHeight = endH.childControlWidth = true;
            endH.childForceExpandWidth = true;
            endH.childForceExpandHeight = false;
            // Like the pause rows, every end plank gets zero minimum width and equal flex, so
            // planks in the row share it evenly.
            foreach (Button b in EndPlanks()) {
                LayoutElement le = b.GetComponent<LayoutElement>();
                le.minWidth = 0f;
                le.preferredWidth = 1f;
                le.flexibleWidth = 1f;
            }
            // The review toggle gets its own bottom-right cluster, kept hidden until the end card
            // becomes readable.
            reviewCorner = Cluster(cv.transform, "ReviewCorner", new Vector2(1f, 0f), new Vector2(-6f, 6f)).gameObject;
            reviewBtn = HudSkin.IconButton(reviewCorner.transform, null, ViewMapLabel, ToggleReview, "button");
            reviewLabel = reviewBtn.GetComponentInChildren<Text>();
            reviewCorner.SetActive(false);
            // The pause overlay spans the canvas; its wash is raycast-solid so clicks on the dark
            // do not reach the world.
            pauseOverlay = new GameObject("PauseOverlay", typeof(RectTransform));
            pauseOverlay.transform.SetParent(cv.transform, false);
            RectTransform ovRt = (RectTransform)pauseOverlay.transform;
            ovRt.anchorMin = Vector2.zero;
            ovRt.anchorMax = Vector2.one;
            ovRt.sizeDelta = Vector2.zero;
            // Full wash, raycast-solid: a click on the dark blocks the world press.
            Image ovImg = pauseOverlay.AddComponent<Image>();
            ovImg.color = HudSkin.Wash;
            ovImg.raycastTarget = true;
            pausePanel = HudSkin.Dialog(pauseOverlay.transform, "PausePanel", PauseWidth);
            HudSkin.Title(pausePanel.transform, Loc.T("pause.title"), 32);
            HudSkin.MenuButton(pausePanel.transform, Loc.T("pause.resume"), () => { game.Paused = false; }, "button_primary");
            Transform restartSettings = PauseRow(pausePanel.transform, "RestartSettings");
            // Restarting during the build phase loses nothing, so it retries at once; in any other
            // phase it asks first.
            HudSkin.MenuButton(restartSettings, Loc.T("pause.restart"), () => {
                if (game.Flow != null && game.Flow.Phase == LevelPhase.Build) {
                    game.Retry();
                } else {
                    HudSkin.Swap(pausePanel, restartConfirm);
                }
            });
            HudSkin.MenuButton(restartSettings, Loc.T("menu.settings"), () => HudSkin.Swap(pausePanel, pauseSettings));
            pauseLeaveRow = PauseRow(pausePanel.transform, "TreeLevels");
            // Leaving for the skill tree or level select is immediate in the build phase and asks
            // first otherwise.
            pauseQuitBtn = HudSkin.TreeButton(pauseLeaveRow, SkillTreeLabel, () => {
                if (game.Flow != null && game.Flow.Phase == LevelPhase.Build) {
                    MetaHooks.LoadSkillTree?.Invoke();
                } else {
                    HudSkin.Swap(pausePanel, quitConfirm);
                }
            });
            pauseLevelSelectBtn = HudSkin.MenuButton(pauseLeaveRow, Loc.T("hud.level_select"), () => {
                if (game.Flow != null && game.Flow.Phase == LevelPhase.Build) {
                    MetaHooks.LoadLevelSelect?.Invoke();
                } else {
                    HudSkin.Swap(pausePanel, levelSelectConfirm);
                }
            });
            Transform playHelp = PauseRow(pausePanel.transform, "GuidesBug");
            pauseHowToBtn = HudSkin.MenuButton(playHelp, Loc.T("pause.guides"), OpenHowToList);
            HudSkin.MenuButton(playHelp, Loc.T("pause.report_bug"),
                () => BugReport.Request(pauseOverlay.GetComponent<CanvasGroup>()));
            // All three paired rows share their width evenly.
            foreach (Transform row in new[] { restartSettings, pauseLeaveRow, playHelp }) {
                SharePauseRow(row);
            }
            pauseQuitGameBtn = HudSkin.MenuButton(pausePanel.transform, Loc.T("pause.quit_game"),
                () => HudSkin.Swap(pausePanel, quitGameConfirm), "button_red", HudSkin.RedInk);
            // The settings page's back action returns to the pause panel through the same swap as
            // the other sub-pages.
            pauseSettings = SettingsPage.Build(pauseOverlay.transform, () => BackToPausePanel(pauseSettings));
            pauseSettings.SetActive(false);
            pauseHowTo = HudSkin.Dialog(pauseOverlay.transform, "Guides", 260f);
            HudSkin.Title(pauseHowTo.transform, Loc.T("pause.guides"), 16);
            howToPlanks = new GameObject("Cards", typeof(RectTransform));
            howToPlanks.transform.SetParent(pauseHowTo.transform, false);
            VerticalLayoutGroup cardRows = howToPlanks.AddComponent<VerticalLayoutGroup>();
            // The guide list's spacing copies the pause panel's, falling back to 6.
            VerticalLayoutGroup pauseLayout = pausePanel.GetComponent<VerticalLayoutGroup>();
            cardRows.spacing = pauseLayout != null ? pauseLayout.spacing : 6f;
            cardRows.childControlHeight = cardRows.childControlWidth = true;
            cardRows.childForceExpandWidth = true;
            cardRows.childForceExpandHeight = false;
            HudSkin.MenuButton(pauseHowTo.transform, Loc.T("common.back"), () => BackToPausePanel(pauseHowTo));
            pauseHowTo.SetActive(false);
            // The confirms' line varies with the run and is filled in when the pause opens.
            quitConfirm = HudSkin.Dialog(pauseOverlay.transform, "QuitConfirm", 260f);
            // The four confirms each get a line that Refresh rewrites whenever the pause opens.
            HudSkin.Title(quitConfirm.transform, Loc.T("pause.abandon"), 16);
            abandonLines.Add(ConfirmLine(quitConfirm.transform));
            HudSkin.MenuButton(quitConfirm.transform, Loc.T("pause.yes_tree"), () => MetaHooks.LoadSkillTree?.Invoke(),
                "button_red", HudSkin.RedInk);
            HudSkin.MenuButton(quitConfirm.transform, Loc.T("pause.keep_playing"), () => BackToPausePanel(quitConfirm));
            quitConfirm.SetActive(false);
            levelSelectConfirm = HudSkin.Dialog(pauseOverlay.transform, "LevelSelectConfirm", 260f);
            HudSkin.Title(levelSelectConfirm.transform, Loc.T("pause.abandon"), 16);
            abandonLines.Add(ConfirmLine(levelSelectConfirm.transform));
            HudSkin.MenuButton(levelSelectConfirm.transform, Loc.T("pause.yes_levels"), () => MetaHooks.LoadLevelSelect?.Invoke(),
                "button_red", HudSkin.RedInk);
            HudSkin.MenuButton(levelSelectConfirm.transform, Loc.T("pause.keep_playing"), () => BackToPausePanel(levelSelectConfirm));
            levelSelectConfirm.SetActive(false);
            restartConfirm = HudSkin.Dialog(pauseOverlay.transform, "RestartConfirm", 260f);
            HudSkin.Title(restartConfirm.transform, Loc.T("pause.restart_ask"), 16);
            abandonLines.Add(ConfirmLine(restartConfirm.transform));
            HudSkin.MenuButton(restartConfirm.transform, Loc.T("pause.yes_restart"), () => game.Retry(), "button_red", HudSkin.RedInk);
            HudSkin.MenuButton(restartConfirm.transform, Loc.T("pause.keep_playing"), () => BackToPausePanel(restartConfirm));
            restartConfirm.SetActive(false);
            quitGameConfirm = HudSkin.Dialog(pauseOverlay.transform, "QuitGameConfirm", 260f);
            HudSkin.Title(quitGameConfirm.transform, Loc.T("menu.quit.title"), 16);
            abandonLines.Add(ConfirmLine(quitGameConfirm.transform));
            HudSkin.MenuButton(quitGameConfirm.transform, Loc.T("menu.quit.yes"), () => MetaHooks.QuitGame?.Invoke(),
                "button_red", HudSkin.RedInk);
            HudSkin.MenuButton(quitGameConfirm.transform, Loc.T("pause.keep_playing"), () => BackToPausePanel(quitGameConfirm));
            quitGameConfirm.SetActive(false);
            // All pause pages are built inactive under the overlay, which itself stays hidden
            // until the game pauses.
            pauseOverlay.SetActive(false);
            // The hover tag is built last, so it starts above every earlier HUD element.
            BuildNameTag(cv.transform);
        }

        /// <summary>Which target rule a tesla follows.</summary>
        public static string TargetLabel(TeslaTarget t) {
            // Any target rule other than NearestBase reads as densest.
            return Loc.T(t == TeslaTarget.NearestBase ? "hud.zap.nearest_base" : "hud.zap.densest");
        }

        /// <summary>The ground reading under a tower: stone when it cannot be undermined, shaking
        /// while the warning runs, low under 70%, else safe.</summary>
        public static GroundState GroundStateOf(float ground, float fixedGround, float warningNow) {
            // Stone wins over any warning: ground that cannot be undermined never reads shaking.
            if (!BuildableSystem.CanBeUndermined(fixedGround)) {
                return GroundState.Stone;
            }
            if (warningNow > 0f) {
                return GroundState.Shaking;
            }
            // The 70% line is strict: 0.69 reads Low and 0.70 reads Safe.
            return ground < 0.7f ? GroundState.Low : GroundState.Safe;
        }

        public static Color32 GroundColour(GroundState s) {
            // Stone and Safe share the plain ink.
            switch (s) {
                case GroundState.Shaking: return HudSkin.RedInk;
                case GroundState.Low: return HudSkin.Gold;
                default: return HudSkin.Ink;
            }
        }

        /// <summary>The ground fraction as whole percent.</summary>
        public static string GroundPercent(float ground) {
            // The 0.001 nudge keeps float error from dropping a whole percent: 0.57 × 100 can come
            // out as 56.99998, which floors to 56 without the nudge and to 57 with it. Values
            // outside 0–1 are clamped first.
            return Mathf.FloorToInt(Mathf.Clamp01(ground) * 100f + 0.001f) + "%";
        }

        /// <summary>The abandon confirms' line: empty outside a wave, the read-only line when
        /// nothing is saved, the bonus line when abandoning forfeits the level bonus, else the
        /// banked line.</summary>
        public static string AbandonLine(LevelPhase phase, bool readOnly = false, bool levelHasBonus = false,
                bool spawnsDone = false) {
            // Outside a wave nothing is at stake, so the line is empty and Refresh hides it.
            if (phase != LevelPhase.Wave) {
                return "";
            }
            if (readOnly) {
                return ReadOnlyAbandonLine;
            }
            // The bonus line appears only when abandoning pays like a loss and the level has a
            // bonus to forfeit; otherwise the line says progress is banked.
            return Points.AbandonPaysLikeALoss(phase, spawnsDone) && levelHasBonus ? LevelHud.BonusAbandonLine : Loc.T("pause.abandon_banked");
        }

        public static string BonusAbandonLine { get { return Loc.T("pause.abandon_bonus"); } }

        public static string ReadOnlyAbandonLine { get { return Loc.T("pause.read_only"); } }

        public static string ReadOnlyBankLine { get { return Loc.T("end.read_only"); } }

        static Text ConfirmLine(Transform dialog) {
            // The line starts empty and is filled when the pause opens.
            Text t = HudSkin.Label(dialog, "");
            t.color = HudSkin.InkSoft;
            t.alignment = TextAnchor.MiddleCenter;
            return t;
        }

        /// <summary>HP as a whole number: ceiling, with anything under 0.001 reading zero.</summary>
        public static int HpWhole(float hp) {
            // Rounds up, so a base at 3.2 reads 4 and only a true zero or a sliver under 0.001
            // reads 0.
            return hp <= 0f || hp < 0.001f ? 0 : Mathf.CeilToInt(hp);
        }

        /// <summary>The base-HP readout's text in the tongue's own numerals.</summary>
        public static string HpLabel(float hp) {
            // Uses the same rounding as HpWhole, so the text and the counts agree.
            return hp <= 0f || hp < 0.001f ? "0" : Loc.Number(Mathf.CeilToInt(hp));
        }

        /// <summary>Wounded heart, wounded count: capped one below the maximum while hurt, so a
        /// fractional hit never reads as full.</summary>
        public static int HpShown(float hp, float maxHp) {
            int whole = HpWhole(hp);
            int cap = HpWhole(maxHp);
            // For example, HP 9.5 of 10 rounds up to 10, but because it is below the maximum it
            // shows 9. At exactly 10 of 10 it shows 10, and a maximum of 0 keeps the cap at 0.
            return hp < maxHp && whole >= cap ? Mathf.Max(cap - 1, 0) : whole;
        }

        /// <summary>Water neither stopped nor at the base, floored at zero.</summary>
        public static int WaterLeft(int totalWater, int killed, int reachedBase) {
            // For example, 100 total with 60 stopped and 50 at the base gives 0, not −10.
            return Mathf.Max(0, totalWater - killed - reachedBase);
        }

        /// <summary>The share of the level's water still out; zero when there is none.</summary>
        public static float WaterFraction(int totalWater, int killed, int reachedBase) {
            // With no water the bar reads empty instead of dividing by zero.
            return totalWater > 0
                ? Mathf.Clamp01((float)WaterLeft(totalWater, killed, reachedBase) / totalWater)
                : 0f;
        }

        /// <summary>The stopped percentage: whole numbers, with one decimal from 99% up so a
        /// near miss never rounds to 100.</summary>
        public static string StoppedPercent(int stopped, int total) {
            // Stopped is clamped into 0..total, and long arithmetic keeps stopped × 1000 from
            // overflowing.
            if (total <= 0) {
                return "0";
            }
            long k = Math.Max(0, Math.Min(stopped, total));
            if (k == total) {
                return "100";
            }
            // Tenths of a percent decide the format. For example, 995 of 1000 gives 995 tenths and
            // reads "99.5", while 989 of 1000 gives 989 tenths and reads a truncated "98". Only an
            // exact 1000 of 1000 reads "100".
            long tenths = k * 1000L / total;
            return tenths >= 990 ? Loc.Decimal(tenths / 10.0, "0.0") : (k * 100L / total).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A lost run's best line: the standing best, or a new best. Empty for a win
        /// and when there is no previous best.</summary>
        public static string BestLine(bool won, int kills, int previousBest) {
            // A new best is any run stopping more than the previous best; an equal count still
            // shows the standing best.
            if (won || previousBest <= 0) {
                return "";
            }
            return kills <= previousBest ? Loc.F("end.best", ("n", Loc.Number(previousBest))) : Loc.T("end.new_best");
        }

        static string KindTitle(BuildableKind kind) { return Roster.Title(kind); }

        /// <summary>Cached per (kind, spec, language): the card asks every frame.</summary>
        static readonly Dictionary<(BuildableKind, SpecKind, Language), string> kindSpecTitles
            = new Dictionary<(BuildableKind, SpecKind, Language), string>();
        /// <summary>
        /// The key includes the current language, so switching languages builds fresh titles and
        /// never returns a stale translation.
        /// </summary>
        static string KindSpecTitle(BuildableKind kind, SpecKind spec) {
            (BuildableKind, SpecKind, Language) key = (kind, spec, Loc.Current);
            if (!kindSpecTitles.TryGetValue(key, out string title)) {
                kindSpecTitles[key] = title = spec == SpecKind.None ? KindTitle(kind)
                    : KindTitle(kind) + " " + Loc.Upper(Specs.Name(spec));
            }
            return title;
        }

        /// <summary>The spawn bar's fill: sent over total.</summary>
        public static float SpawnFraction(int spawned, int total) {
            // Clamped, so spawns past the planned total never overfill the bar; no total reads
            // empty.
            return total <= 0 ? 0f : Mathf.Clamp01((float)spawned / total);
        }

        static string SpawnName(LevelFlow flow) {
            // Before a flow exists the hover name is the plain label; after that it counts sent
            // water against the level's total.
            return flow == null
                ? Loc.T("hud.water_sent")
                : Loc.F("hud.water_sent_of",
                    ("sent", Loc.Number(flow.SpawnedSoFar)), ("total", Loc.Number(flow.TotalWater)));
        }

        void ChooseSpeed(float speed) {
            // The speed is set on the level and then stored from the level's own value.
            game.GameSpeed = speed;
            GameSettings.NoteSpeed(game.GameSpeed);
        }

        /// <summary>The speed button's hover name, marked while it holds the speed.</summary>
        string SpeedName(string name, float speed) {
            // Exact float comparison is enough here because speeds are only ever set to the
            // literals 0.5, 1 and 2.
            return game != null && game.GameSpeed == speed ? Loc.F("hud.speed.on", ("speed", name)) : name;
        }

        /// <summary>Names a counter readout in the shared hover slot, with a clear catch
        /// spanning its whole cell.</summary>
        static void NameCounter(HudSkin.Readout r, string name) {
            // The hover catch is a clear image over the readout's row, added if the row has none,
            // so the whole cell shows the name.
            if (r == null || r.Row == null) {
                return;
            }
            GameObject target = r.Row.gameObject;
            Image catchImg = target.GetComponent<Image>();
            if (catchImg == null) catchImg = target.AddComponent<Image>();
            catchImg.color = Color.clear;
            catchImg.raycastTarget = true;
            HoverName.Add(target, () => name);
        }

        void BuildNameTag(Transform canvas) {
            // The tag is centre-anchored and sizes itself to its label; all of its graphics ignore
            // raycasts so it never steals its own hover.
            nameTag = HudSkin.Panel(canvas, "HoverTag");
            RectTransform rt = (RectTransform)nameTag.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            ContentSizeFitter f = nameTag.AddComponent<ContentSizeFitter>();
            f.horizontalFit = f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            nameTagText = HudSkin.Label(nameTag.transform, "");
            foreach (Graphic g in nameTag.GetComponentsInChildren<Graphic>()) {
                g.raycastTarget = false;
            }
            nameTag.SetActive(false);
        }

        /// <summary>Where a tag of <paramref name="tagSize"/> stands next to <paramref name="source"/>:
        /// to its left when the source sits in the right part of the canvas, else centred below
        /// it, clamped inside the canvas and snapped to whole pixels. Returns the anchored
        /// position and the pivot.</summary>
        public static (Vector2 anchor, Vector2 pivot) TagPlace(Rect source, Vector2 tagSize, Vector2 canvasHalf) {
            Vector2 anchor, pivot;
            // A source whose centre lies beyond 60% of the half-width to the right gets the tag on
            // its left, with a right-middle pivot 4 px off its left edge.
            if (source.center.x > canvasHalf.x * 0.6f) {
                pivot = new Vector2(1f, 0.5f);
                anchor = new Vector2(source.xMin - 4f, source.center.y);
                anchor.x = Mathf.Max(anchor.x, -canvasHalf.x + 4f + tagSize.x);
            } else {
                // Otherwise the tag hangs below the source from a top-centre pivot, kept 4 px plus
                // half its width inside each side.
                pivot = new Vector2(0.5f, 1f);
                anchor = new Vector2(source.center.x, source.yMin - 4f);
                float half = tagSize.x * 0.5f;
                anchor.x = Mathf.Clamp(anchor.x, -canvasHalf.x + 4f + half, canvasHalf.x - 4f - half);
            }
            // Vertically the tag keeps a 4 px margin inside both the top and the bottom of the
            // canvas.
            anchor.y = Mathf.Clamp(anchor.y, -canvasHalf.y + 4f + tagSize.y, canvasHalf.y - 4f);
            // The bottom-left corner is rounded to whole pixels and the pivot offset is added
            // back. For example, an 80×21 tag with a right-middle pivot at (300, 10.3) has its
            // corner at (220, −0.2), rounded to (220, 0), giving an anchor of (300, 10.5).
            Vector2 bl = anchor - Vector2.Scale(pivot, tagSize);
            bl = new Vector2(Mathf.Round(bl.x), Mathf.Round(bl.y));
            return (bl + Vector2.Scale(pivot, tagSize), pivot);
        }

        void RefreshNameTag() {
            if (nameTag == null) return;
            HoverName hover = HoverName.Current;
            string label = HoverName.TagText;
            RectTransform src = hover != null ? hover.transform as RectTransform : null;
            // The tag leaves when nothing is hovered, the hovered object has no RectTransform, or
            // the game is paused.
            if (label == null || src == null || game.Paused) {
                if (nameTag.activeSelf) HudSkin.Leave(nameTag, null, 0.12f);
                return;
            }
            if (nameTagText.text != label) nameTagText.text = label;
            // The source's world corners are brought into canvas space, so the placement is
            // measured in the same units as the canvas.
            src.GetWorldCorners(tagCorners);
            Vector2 min = canvasRt.InverseTransformPoint(tagCorners[0]);
            Vector2 max = canvasRt.InverseTransformPoint(tagCorners[2]);
            // The width is the label's width rounded up plus 14 px; the height is a fixed 21.
            Vector2 size = new Vector2(Mathf.Ceil(nameTagText.preferredWidth) + 14f, 21f);
            var (pos, pivot) = TagPlace(Rect.MinMaxRect(min.x, min.y, max.x, max.y),
                size, canvasRt.rect.size * 0.5f);
            Vector2 anchorPos = pos;
            RectTransform tr = (RectTransform)nameTag.transform;
            // A tag still fading out is pulled back to full alpha instead of waiting out its
            // leave.
            if (HudSkin.Leaving(nameTag) && HudSkin.CancelLeave(nameTag)) {
                HudSkin.FadeTo(HudSkin.FadeGroup(nameTag), 1f);
            }
            // A tag that was hidden jumps to its spot, is put in front of every sibling and
            // settles in for 0.18 s; during that settle it is not moved.
            bool rise = !nameTag.activeSelf;
            tr.pivot = pivot;
            HudSkin.SetRest(tr, anchorPos);
            if (rise) {
                tr.anchoredPosition = anchorPos;
                nameTag.SetActive(true);
                nameTag.transform.SetAsLastSibling();
                tagSettleUntil = VisualClock.Now + 0.18f;
                HudSkin.Settle(nameTag);
            } else if (VisualClock.Now >= tagSettleUntil) {
                // Follow the target once settled - its corners may move every frame.
                tr.anchoredPosition = anchorPos;
            }
        }

        /// <summary>The armed hint, rebuilt only when something it reads has changed.</summary>
        (string caption, (string, string)[] mouse) ArmedHintCached(BuildController c) {
            // Kind is −1 when no placement definition is armed, so the placed count and cap in the
            // key read 0.
            BuildableDefinition p = c.Tool == BuildTool.Place ? c.PlaceDefinition : null;
            int kind = p != null ? (int)p.kind : -1;
            (bool, BuildTool, int, int, bool, int, SpecKind, bool, int, int, bool, Language) key =
                (c.Reaiming, c.Tool, c.ReinforceStampsLeft, c.LevelStamps, c.CanUndoStamp, kind, c.PlaceSpec,
                    c.Moving != null, p != null ? c.PlacedOf(p.kind) : 0, p != null ? c.KindCap(p.kind) : 0,
                    c.Aiming, Loc.Current);
            // Rebuilt only when a caption has never been made or any keyed input differs. The same
            // mouse array then stays in use between rebuilds, which is what lets SetHint skip
            // rebuilding parts by reference.
            if (armedLine.caption == null || key != armedKey) {
                armedKey = key;
                armedLine = ArmedHint(c);
            }
            return armedLine;
        }

        /// <summary>Writes the hint line and rebuilds the mouse parts beside it when they change.</summary>
        void SetHint(string line, Color32 color, (string, string)[] parts) {
            // A null line becomes an empty string, and the text object hides whenever the line is
            // empty.
            hintText.text = line ?? string.Empty;
            hintText.color = color;
            hintText.gameObject.SetActive(!string.IsNullOrEmpty(line));
            // Parts are compared by reference: the same array means the same icons, so nothing is
            // rebuilt on an ordinary frame.
            if (parts == shownParts) {
                return;
            }
            shownParts = parts;
            // The old parts are destroyed before new ones are made; the container hides when the
            // new array is null or empty.
            for (int i = mouseParts.childCount - 1; i >= 0; i--) {
                Destroy(mouseParts.GetChild(i).gameObject);
            }
            bool any = parts != null && parts.Length != 0;
            mouseParts.gameObject.SetActive(any);
            if (!any) {
                return;
            }
            // Each part is a key icon followed by its word, 3 apart.
            foreach ((string key, string word) in parts) {
                GameObject part = new GameObject("Part_" + key, typeof(RectTransform));
                part.transform.SetParent(mouseParts, false);
                HorizontalLayoutGroup h = part.AddComponent<HorizontalLayoutGroup>();
                h.spacing = 3f;
                h.childControlWidth = h.childControlHeight = true;
                h.childForceExpandWidth = h.childForceExpandHeight = false;
                h.childAlignment = TextAnchor.MiddleCenter;
                HudSkin.KeyIcon(part.transform, key);
                Text label = HudSkin.Label(part.transform, word);
                label.color = HudSkin.Ink;
                PixelOutline.On(label, HudSkin.Recess);
                // Hint parts never take raycasts, so the hint row does not block clicks on the
                // world beneath it.
                foreach (Graphic g in part.GetComponentsInChildren<Graphic>()) {
                    g.raycastTarget = false;
                }
            }
        }

        string PlaceHintUpper(string hint) {
            // The cache is keyed by string instance, not by text, so an equal but different string
            // is uppercased again; a reused string costs nothing.
            if (!ReferenceEquals(hint, placeHintSource)) {
                placeHintSource = hint;
                placeHintUpper = Loc.Upper(hint);
            }
            return placeHintUpper;
        }
        static (string caption, (string key, string hint)[] mouse) ArmedHint(BuildController c) {
            // Reaiming has no caption, only the aim and cancel mouse parts.
            if (c.Reaiming) {
                return (string.Empty, MouseParts(BuildTool.Place, aiming: true, canUndo: false));
            }
            // Reinforcing shows the stamps left against the level's stamps, and the undo key only
            // when a stamp can be undone.
            if (c.Tool == BuildTool.Reinforce) {
                return (BuildBarView.StampLine(c.ReinforceStampsLeft, c.LevelStamps),
                    MouseParts(BuildTool.Reinforce, aiming: false, c.CanUndoStamp));
            }
            // With the Select tool or no placement definition there is no armed hint at all.
            BuildableDefinition p = c.Tool == BuildTool.Place ? c.PlaceDefinition : null;
            if (p == null) {
                return (string.Empty, null);
            }
            string spec = KindSpecTitle(p.kind, c.PlaceSpec);
            // Moving an existing turret has its own line and its own put-down and put-back parts.
            if (c.Moving != null) {
                return (MoveLine(spec), MoveParts());
            }
            // Placing shows the title with how many of this kind are placed against its cap;
            // aiming swaps the left click to aim.
            return (BuildBarView.ArmedLine(spec, c.PlacedOf(p.kind), c.KindCap(p.kind)),
                MouseParts(BuildTool.Place, aiming: c.Aiming, canUndo: false));
        }

        public static string MoveLine(string title) {
            return Loc.F("hud.move_line", ("turret", title));
        }

        /// <summary>A move's mouse parts: put down and put back.</summary>
        public static (string, string)[] MoveParts() {
            return new[] { ("LMB", Loc.T("hud.mouse.put_down")),
                ("RMB", Loc.T("hud.mouse.put_back")) };
        }
        /// <summary>The armed tool's mouse parts as key names and the words beside them.</summary>
        public static (string, string)[] MouseParts(BuildTool tool, bool aiming, bool canUndo) {
            string cancel = Loc.T("hud.mouse.cancel");
            // Aiming takes priority over the tool: left click aims and right click cancels.
            if (aiming) {
                return new[] { ("LMB", Loc.T("hud.mouse.aim")), ("RMB", cancel) };
            }
            switch (tool) {
                case BuildTool.Place:
                    return new[] { ("LMB", Loc.T("hud.mouse.place")), ("RMB", cancel) };
                case BuildTool.Reinforce:
                    // Reinforce has no left-click part, only cancel plus undo when a stamp can be
                    // undone.
                    return canUndo
                        ? new[] { ("RMB", cancel), (KeyNames.Z, Loc.T("keys.undo_wall")) }
                        : new[] { ("RMB", cancel) };
            }
            // Any other tool gets an empty array, which SetHint treats as no parts.
            return new (string, string)[0];
        }

        static GameObject PopupRow(Transform parent, string name) {
            // Children share the width, 4 apart, and keep their own heights.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            HorizontalLayoutGroup h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 4f;
            h.childControlWidth = h.childControlHeight = true;
            h.childForceExpandWidth = true;
            h.childForceExpandHeight = false;
            return go;
        }

        /// <summary>A half-width plank: flexible, with no width floor of its own.</summary>
        static void HalfRow(Button b) {
            // A minimum and preferred width of 1 with equal flex lets two such planks split their
            // row evenly.
            LayoutElement le = b.GetComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = 1f;
            le.flexibleWidth = 1f;
        }
        static readonly Dictionary<BuildableKind, string> kindIcons = new Dictionary<BuildableKind, string>();
        static string KindIcon(BuildableKind kind) {
            // Icon keys are cached per kind, since the card asks for one every frame.
            if (!kindIcons.TryGetValue(kind, out string key)) {
                kindIcons[kind] = key = "ui.icon." + Roster.Key(kind) + "_s";
            }
            return key;
        }

        void Refresh()
        {
            LevelFlow f = game.Flow;
            // The HP text is rebuilt only when the whole numbers shown change, not on every
            // fractional tick.
            int whole = HpShown(game.BaseHp.Hp, game.BaseHp.MaxHp);
            int cap = HpWhole(game.BaseHp.MaxHp);
            if (whole != shownHp || cap != shownMaxHp) {
                shownHp = whole;
                shownMaxHp = cap;
                hpText.text = Loc.Number(whole) + "/" + HpLabel(game.BaseHp.MaxHp);
                hpText.color = HudSkin.Ink;
            }
            // A zero maximum reads as an empty bar instead of dividing by zero.
            float hpFrac = game.BaseHp.MaxHp > 0f ? game.BaseHp.Hp / game.BaseHp.MaxHp : 0f;
            hpMeter.Set(hpFrac);
            float spawned = SpawnFraction(f.SpawnedSoFar, f.TotalWater);
            // The spawn bar moves only by half a pixel or more of a 420-wide bar, and always when
            // it first reaches full. With 1000 water, one unit is 0.42 px, so it updates every
            // second unit.
            if (Mathf.Abs(spawned - shownSpawned) * HpBarWidth >= 0.5f
                || (spawned >= 1f && shownSpawned < 1f)) {
                shownSpawned = spawned;
                spawnMeter.Set(spawned);
            }
            // A drop in base health shakes the bar, at most once per cooldown.
            float hpNow = game.BaseHp.Hp;
            // A drop of more than 0.01 counts as a hit, and hits closer than 0.25 s apart shake
            // the bar only once.
            if (lastHp >= 0f && hpNow < lastHp - 0.01f && VisualClock.Now - lastHitTime > HitCooldown) {
                lastHitTime = VisualClock.Now;
                BaseHit();
            }
            lastHp = hpNow;
            hpMeter.SetBand(hpFrac, hpFrac);

            // The counters animate on VisualClock's delta, so they keep moving at their own pace
            // apart from game speed.
            float dt = VisualClock.Delta;
            waterOut.Set(game.Sim != null ? game.Sim.GpuWaterCount : 0, dt);
            // Once the bank is saved, kills and points show the banked totals in place of the live
            // run.
            killsOut.Set(CounterValue(game.TotalKills, bankKnown, bank.saved, bank.stopped), dt);
            pointsOut.Set(CounterValue(game.BasicPointsSoFar, bankKnown, bank.saved,
                EndLedger.StoppedPoints(bank.basic, bank.levelBonus, bank.challengeReward, bank.firstAttemptBonus, bank.flatBonus)), dt);

            bool building = f.Phase == LevelPhase.Build;
            bool waving = f.Phase == LevelPhase.Wave;
            // The swap helper is stepped with whether a wave is on. Begin and Abort run their
            // animations here, and during Begin or Hold the leaving controls are left to the
            // animation rather than set active.
            BarSwap.Say swap = barSwap.Step(waving);
            if (swap == BarSwap.Say.Begin) {
                BeginBarSwap();
            } else if (swap == BarSwap.Say.Abort) {
                AbortBarSwap();
            }
            bool barSwapping = swap == BarSwap.Say.Begin || swap == BarSwap.Say.Hold;
            if (!barSwapping) {
                startWaveBtn.gameObject.SetActive(building);
                RefreshSellAll(building);
            }
            // The start plank's interactable state follows StartAllowed every building frame, so a
            // tutorial hold or layout restore greys it.
            if (building) {
                startWaveBtn.interactable = StartAllowed;
            }
            // The key plate runs every frame, so a rebind or a settings change shows up without
            // waiting for a phase change.
            RefreshKeys(building);

            // The square shows play while paused and pause otherwise; the sprite is reassigned and
            // recentred only when it changes.
            Sprite icon = HudSkin.IconSprite(game.Paused ? PlayIconKey : PauseIconKey);
            if (pauseIcon.sprite != icon) {
                pauseIcon.sprite = icon;
                HudSkin.CentreArt(pauseIcon);
            }
            // The speed labels turn blue and their buttons latch while their speed is in use.
            if (slowLabel != null) {
                slowLabel.color = game.GameSpeed == 0.5f ? HudSkin.BlueInk : HudSkin.Ink;
            }
            if (fastLabel != null) {
                fastLabel.color = game.GameSpeed == 2f ? HudSkin.BlueInk : HudSkin.Ink;
            }
            if (slowFeel != null) {
                slowFeel.Latched = game.GameSpeed == 0.5f;
            }
            if (fastFeel != null) {
                fastFeel.Latched = game.GameSpeed == 2f;
            }

            // The ability bar stands only during a wave, and only refreshes while it is actually
            // active.
            if (!barSwapping) {
                abilityBar.Root.SetActive(waving);
            }
            if (waving && abilityBar.Root.activeSelf) {
                abilityBar.Refresh(game.Abilities);
            } else if (!waving) {
                UnlockArrival.End(false);
            }

            BuildController c = game.Controller;
            // Editing follows the flow's EditingAllowed, not the phase, and needs a build
            // controller.
            bool editing = f.EditingAllowed && c != null;
            if (!barSwapping) {
                buildBar.Root.SetActive(editing);
            }
            if (specRow != null) {
                // The spec row is told only when editing switches, and refreshed with the
                // abilities on entering; it ticks only while editing and unpaused.
                if (editing != specEditing) {
                    specEditing = editing;
                    specRow.SetEditing(editing);
                    if (editing) specRow.Refresh(game.Abilities);
                }
                if (editing && !game.Paused) specRow.Tick();
            }
            // The hover line is read before the tag refresh; a non-null line also keeps the hint
            // row up outside editing.
            string over = HoverName.LineText;
            RefreshNameTag();
            // While the tutorial owns the hint line, the hint row stays hidden and the placement
            // hint goes to the tutorial instead.
            bool transient = tutorial != null && tutorial.OwnsHintLine;
            if (!barSwapping) {
                hintRow.SetActive(!transient && (editing || over != null));
            }
            if (editing) {
                buildBar.Refresh(c);
            } else {
                UnlockArrival.End(true);
            }
            if (transient) {
                tutorial.Note(editing && c.PlaceHintActive ? c.PlaceHint : null);
            } else if (editing) {
                // The armed hint is only computed when neither a placement hint nor a hover line
                // will be shown over it.
                var armed = (!c.PlaceHintActive && over == null) ? ArmedHintCached(c) : default;
                // Priority is the placement hint in accent colour, then the hover line, then the
                // armed caption.
                string hint = c.PlaceHintActive ? PlaceHintUpper(c.PlaceHint) : over ?? armed.caption;
                SetHint(hint,
                    c.PlaceHintActive ? HudSkin.Accent : HudSkin.Ink,
                    armed.mouse);
            } else if (over != null) {
                SetHint(over, HudSkin.Ink, null);
            }

            // A selection shows during waves, editing or review, and only while the controller is
            // enabled.
            Buildable selected = c != null && c.enabled
                && (waving || editing || reviewing) ? c.Selected : null;
            // The card also stands down while reaiming or paused, even with a selection held.
            bool selectedCard = selected != null && !c.Reaiming && !game.Paused;
            bool emerged = selectedCard && !popupWasOpen;
            popupWasOpen = selectedCard;
            // A card losing its selection is sent out through HudSkin.Leave rather than switched
            // off at once.
            if (selectedCard) {
                selectedPanel.SetActive(true);
            } else if (selectedPanel.activeSelf) {
                HudSkin.Leave(selectedPanel, null, 0.12f);
            }
            // Dropping the card forgets its turret and its cached position, so the next card is
            // placed fresh.
            if (!selectedCard) {
                popupTurret = null;
                popupAt = Unplaced;
            }
            if (selectedCard) {
                BuildableDefinition def = selected.Definition;
                // Kind icon and title are looked up from caches each frame; the title text and
                // card width change only when the title does.
                popupIcon.sprite = HudSkin.IconSprite(KindIcon(def.kind));
                string title = KindSpecTitle(def.kind, selected.Specialisation);
                if (selectedText.text != title) {
                    selectedText.text = title;
                    // Widen the card so the title never truncates.
                    float needed = 26f + Mathf.Ceil(selectedText.preferredWidth) + HudSkin.CloseSize + 7f;
                    popupRt.sizeDelta = new Vector2(Mathf.Max(PopupWidth, needed), popupRt.sizeDelta.y);
                }
                RefreshCardBody(selected, def.kind, editing);
                // Aim appears only while editing a kind that needs a second click; its label is
                // re-read each frame so a language change shows.
                aimBtn.gameObject.SetActive(editing && BuildRules.NeedsSecondClick(def.kind));
                if (aimLabel == null) aimLabel = aimBtn.GetComponentInChildren<Text>(true);
                aimLabel.text = Loc.T("hud.aim");
                bool lightning = def.kind == BuildableKind.Tesla;
                targetBtn.gameObject.SetActive(editing && lightning);
                if (editing && lightning) {
                    string want = TargetLabel(selected.Targeting);
                    if (targetLabel.text != want) targetLabel.text = want;
                }
                RefreshSpecButtons(selected, editing);
                moveSellRow.SetActive(editing);
                if (editing) sellLabel.text = Loc.T("hud.sell");
                popupTurret = selected;
                // The card prefers the left side when the turret's first aim points right (x ≥ 0),
                // keeping it off the aimed side.
                popupPreferLeft = selected.GetAim(0).x >= 0f;
                PositionPopup(selected, popupPreferLeft);
                // A newly opened card settles for 0.18 s, and PositionPopup holds it still until
                // then.
                if (emerged) {
                    popupSettleUntil = VisualClock.Now + 0.18f;
                    HudSkin.Settle(selectedPanel);
                }
            }
            // The totals panel is shown outside the build phase.
            totals.Refresh(f.Phase != LevelPhase.Build);

            bool ended = f.Phase == LevelPhase.Won || f.Phase == LevelPhase.Lost;
            // The tutorial stops ticking once the run has ended.
            if (tutorial != null && !ended) {
                tutorial.Tick(f, c, Time.deltaTime);
            }
            // The top-right cluster fades out when the run ends and comes back at once if the
            // level is running again.
            if (topRightGo != null && topRightGo.activeSelf && ended) {
                FadeOutCluster(topRightGo);
            } else if (topRightGo != null && !topRightGo.activeSelf && !ended) {
                topRightGo.SetActive(true);
            }
            // An ended run is unpaused, unless the level is on its way out.
            if (ended && game.Paused && !game.Exiting) {
                game.Paused = false;
            }
            // The overlay fades in while paused, and a leave in progress is reversed by fading in
            // again. On resuming, whichever page is open leaves along with the overlay.
            bool pausing = game.Paused && !ended;
            if (pausing) {
                if (!pauseOverlay.activeSelf || HudSkin.Leaving(pauseOverlay)) {
                    HudSkin.FadeIn(pauseOverlay, 0.18f, true);
                }
            } else if (pauseOverlay.activeSelf && !HudSkin.Leaving(pauseOverlay)) {
                if (OpenPauseSubPage() is GameObject sub) {
                    HudSkin.Leave(sub, null);
                } else if (pausePanel.activeSelf) {
                    HudSkin.Leave(pausePanel, null);
                }
                HudSkin.Leave(pauseOverlay, null, 0.12f, 0f);
            }
            // Each new pause starts from the bare panel: leaves are cancelled, sub-pages are shut,
            // any guide card is dropped and the keybind capture hides.
            if (pausing && !wasPaused) {
                foreach (GameObject page in PausePages) {
                    HudSkin.CancelLeave(page);
                }
                pausePanel.SetActive(true);
                pauseSettings.SetActive(false);
                pauseHowTo.SetActive(false);
                DropHowTo();
                // The Guides plank shows only when guides have been seen; Quit game only with a
                // QuitGame hook.
                pauseHowToBtn.gameObject.SetActive(SeenHowTos().Count > 0);
                SettingsPage.HideKeybinds();
                HudSkin.Settle(pausePanel);
                quitConfirm.SetActive(false);
                levelSelectConfirm.SetActive(false);
                restartConfirm.SetActive(false);
                quitGameConfirm.SetActive(false);
                pauseQuitGameBtn.gameObject.SetActive(MetaHooks.QuitGame != null);
                // The abandon line is computed once per pause from phase, read-only save, level
                // bonus and spawns done, and copied into all four confirms.
                string abandon = AbandonLine(f.Phase, MetaHooks.SaveReadOnly,
                    game.Level != null && game.Level.levelBonus > 0, f.SpawnsDone);
                foreach (Text line in abandonLines) {
                    line.text = abandon;
                    line.gameObject.SetActive(abandon.Length > 0);
                }
                // The leave row hides entirely when neither of its planks has a hook.
                pauseQuitBtn.gameObject.SetActive(MetaHooks.LoadSkillTree != null);
                pauseLevelSelectBtn.gameObject.SetActive(MetaHooks.LoadLevelSelect != null);
                pauseLeaveRow.gameObject.SetActive(pauseQuitBtn.gameObject.activeSelf
                    || pauseLevelSelectBtn.gameObject.activeSelf);
            }
            // Recorded after the edge check, so the reset happens once per opening.
            wasPaused = pausing;

            // Review hides the end overlay but keeps the run ended.
            endOverlay.SetActive(ended && !reviewing);
            // The review corner appears once the card is readable and then stays, since its own
            // active state keeps it shown.
            bool reviewShown = ended && (reviewCorner.activeSelf || reviewing || EndCardReadable());
            if (reviewCorner.activeSelf != reviewShown) {
                reviewCorner.SetActive(reviewShown);
            }
            if (ended) {
                bool won = f.Phase == LevelPhase.Won;
                // A loss names the lava or swarm run when one of those applies.
                endTitle.text = Loc.T(won ? "end.won" : game.LavaRun ? "end.lost_lava" : game.SwarmRun ? "end.lost_swarm" : "end.lost");
                endTitle.color = won ? HudSkin.Gold : HudSkin.RedInk;
                bool hasChallenge = game.Challenge != null;
                if (endChallenge.gameObject.activeSelf != hasChallenge) {
                    endChallenge.gameObject.SetActive(hasChallenge);
                }
                // The challenge title is written once, while the line is still empty.
                if (hasChallenge && endChallenge.text.Length == 0) {
                    endChallenge.text = Challenges.Title(game.Challenge);
                }
                // The Stopped detail line: the banked summary once saved, the live run before.
                string stopped = EndLedger.StoppedDetail(bankKnown && bank.saved ? bank.stopped : game.TotalKills + game.EvaporatedWater, f.TotalWater);
                if (stopped != shownStopped) {
                    shownStopped = stopped;
                    ledger.Stopped.detail.text = stopped;
                }
                // The grid detail lines show only on a loss; the Delivery line follows the Stopped
                // line's toggle.
                bool showGridLines = !won;
                if (ledger.Stopped.detail.gameObject.activeSelf != showGridLines) {
                    ledger.Stopped.detail.gameObject.SetActive(showGridLines);
                    ledger.Delivery.detail.gameObject.SetActive(showGridLines);
                }
                // Perfect relies on the banked flag once the bank has been shown and saved, and on
                // whether the base was never damaged before that.
                bool perfect = won && (bankShown && bank.saved ? bank.perfectRun : !game.TookBaseDamage);
                if (ledger.Perfect.go.activeSelf != perfect) {
                    ledger.Perfect.go.SetActive(perfect);
                }

                // A click skips the card's arrival.
                Mouse m = Mouse.current;
                if (m != null && m.leftButton.wasPressedThisFrame) {
                    endSkip = true;
                }

                // Plank visibility is set every ended frame; the key then picks which label
                // carries the Space hint and which plank stands alone.
                retryBtn.gameObject.SetActive(game.CanRetry);
                levelSelectBtn.gameObject.SetActive(MetaHooks.LoadLevelSelect != null);
                skillTreeBtn.gameObject.SetActive(MetaHooks.LoadSkillTree != null);
                EndKey key = EndCardKeyFor(skillTreeBtn.gameObject.activeSelf, retryBtn.gameObject.activeSelf);
                string retryWant = key == EndKey.Retry ? RetryKeyLabel : RetryLabel;
                if (retryLabel != null && retryLabel.text != retryWant) retryLabel.text = retryWant;
                string treeWant = key == EndKey.SkillTree ? SkillTreeKeyLabel : SkillTreeLabel;
                if (skillTreeLabel != null && skillTreeLabel.text != treeWant) skillTreeLabel.text = treeWant;
                ArrangeEndPlanks(key);

                // The bank lands once: fill the ledger and fan the points out.
                if (bankKnown && !bankShown) {
                    bankShown = true;
                    // With a saved bank, each ledger row shows what it paid and becomes a source
                    // for the payout's flying points: five sources feed basic, one feeds clear and
                    // one feeds perfect.
                    if (bank.saved) {
                        endPoints.gameObject.SetActive(false);
                        // The Stopped row's amount comes from EndLedger.StoppedPoints, the same
                        // figure the points counter switches to once the bank is saved.
                        int stoppedPay = EndLedger.StoppedPoints(
                            bank.basic, bank.levelBonus, bank.challengeReward, bank.firstAttemptBonus, bank.flatBonus);
                        ledger.Stopped.SetAmount(stoppedPay);
                        ledger.FirstAttempt.ShowIfPaid(bank.firstAttemptBonus);
                        ledger.LevelBonus.ShowIfPaid(bank.levelBonus);
                        ledger.Delivery.ShowIfOwned(bank.flatBonusFull > 0, bank.flatBonus);
                        ledger.Delivery.detail.text = EndLedger.DeliveryDetail(bank.flatBonus, bank.flatBonusFull);
                        ledger.Challenge.ShowIfPaid(bank.challengeReward);
                        ledger.Cleared.ShowIfPaid(bank.clear);
                        ledger.Perfect.SetAmount(bank.perfect > 0 ? bank.perfect : (int?)null);
                        ledger.Rule.SetActive(true);
                        ledger.Total.gameObject.SetActive(true);
                        payBasic.sources.Clear();
                        payBasic.sources.Add((ledger.Stopped.amount.rectTransform, stoppedPay));
                        payBasic.sources.Add((ledger.FirstAttempt.amount.rectTransform, bank.firstAttemptBonus));
                        payBasic.sources.Add((ledger.LevelBonus.amount.rectTransform, bank.levelBonus));
                        payBasic.sources.Add((ledger.Delivery.amount.rectTransform, bank.flatBonus));
                        payBasic.sources.Add((ledger.Challenge.amount.rectTransform, bank.challengeReward));
                        payClear.sources.Clear();
                        payClear.sources.Add((ledger.Cleared.amount.rectTransform, bank.clear));
                        payPerfect.sources.Clear();
                        payPerfect.sources.Add((ledger.Perfect.amount.rectTransform, bank.perfect));
                        // The payout is given the three totals in line order: basic, clear,
                        // perfect.
                        payout.Pay(new[] { bank.basic, bank.clear, bank.perfect });
                        endBest.text = BestLine(won, bank.bestKills, bank.previousBest);
                        endBest.gameObject.SetActive(endBest.text.Length > 0);
                    } else {
                        // An unsaved bank shows the read-only note or the save-failed note in
                        // place of the payout, ledger rule, total and best line.
                        endPoints.text = MetaHooks.SaveReadOnly ? ReadOnlyBankLine : Loc.T("end.save_failed");
                        endPoints.gameObject.SetActive(true);
                        payout.Clear();
                        ledger.Rule.SetActive(false);
                        ledger.Total.gameObject.SetActive(false);
                        endBest.gameObject.SetActive(false);
                    }
                }

                // Latches on the first ended frame.
                if (!endShown) {
                    endShown = true;
                    endSkip = false;
                    // The wash image is captured once, and its rect stretched to the full overlay
                    // again before the animation starts.
                    Image img = endWashRt.GetComponent<Image>();
                    endWashRt.anchorMax = Vector2.one;
                    // A win raises the wash to 60% of its alpha over 0.5 s and settles the panel
                    // in, both finishing at once when skipped.
                    if (won) {
                        game.EndFx?.Win();
                        Color wash = HudSkin.Wash;
                        Tween.Run(0.5f, k => {
                            img.color = new Color(wash.r, wash.g, wash.b, wash.a
                                * 0.6f * (endSkip ? 1f : k));
                        });
                        HudSkin.Settle(endPanel, true, 0.6f, 10f, () => endSkip);
                    } else {
                        // The whole screen falls to night behind the panel, slowly.
                        game.EndFx?.Lose();
                        // The loss tint uses a one-pixel sprite and starts transparent, then
                        // darkens to 60% over 2.5 s, or jumps there on skip.
                        endTint.enabled = true;
                        endTint.sprite = ProceduralSprites.Pixel();
                        Color night = SeaSky.Deep;
                        endTint.color = new Color(night.r, night.g, night.b, 0f);
                        Tween.Run(2.5f, k => {
                            if (endTint != null) {
                                endTint.color = new Color(night.r, night.g, night.b, 0.6f * (endSkip ? 1f : k));
                            }
                        }, Ease.OutSine);
                        // On a loss the overlay's wash is cleared, leaving the tint as the only
                        // darkening.
                        img.color = new Color(0f, 0f, 0f, 0f);
                        // The panel arrives after the lights are down, not with them.
                        CanvasGroup cg = HudSkin.FadeGroup(endPanel);
                        HudSkin.FadeTo(cg, 0f);
                        // The panel fades in over 2 s starting after 1.2 s.
                        Tween.Run(2f, k => HudSkin.FadeTo(cg, endSkip ? 1f : k), Ease.InOutSine, 1.2f);
                        // This shorter run covers that first 1.2 s, showing the panel at once if a
                        // skip arrives before its fade has begun.
                        Tween.Run(1.2f, k => { if (endSkip) HudSkin.FadeTo(cg, 1f); });
                    }
                }
                // The tutorial is handed the end card's parts and the bank's point sum each frame,
                // except during review.
                if (!reviewing) {
                    tutorial?.EndCard(won, endPanel, skillTreeBtn.transform as RectTransform, retryBtn.transform as RectTransform,
                        bankKnown, bank.saved, bank.basic + bank.clear + bank.perfect);
                }
                // The first-clear and slow-run notes appear only in runs without a tutorial, and
                // never during review.
                if (!reviewing && tutorial == null) FirstClearNote();
                if (!reviewing && tutorial == null) SlowNote();
            } else {
                // Leaving the end state clears the latch and any review, so a retry starts with a
                // fresh end card.
                endShown = false;
                reviewing = game.Reviewing = false;
            }
        }

        /// <summary>The one-time first-clear note beside the skill-tree plank.</summary>
        void FirstClearNote() {
            // Shown only for a saved bank that reports a first-clear point, and only while the
            // skill-tree plank is visible.
            if (!bankKnown || !bank.saved || !bank.firstClearPoint) return;
            RectTransform first = skillTreeBtn.transform as RectTransform;
            if (!first.gameObject.activeInHierarchy) return;
            // The marker is created on first need and reused; it points once the end panel has
            // settled.
            if (clearNote == null) {
                clearNote = new TutorialMarker();
                clearNote.Build(canvasRt);
            }
            if (!clearNote.Showing && Tutorial.Settled(endPanel)) {
                clearNote.Lift();
                clearNote.Outside(endPanel.transform as RectTransform);
                clearNote.BesideRight();
                clearNote.Compact();
                clearNote.PointAt(first, Tutorial.WinTitle, Tutorial.ClearBody);
            }
            clearNote.Tick();
        }
        /// <summary>The one-time slow-run note, shown when the wave's frame rate read slow and
        /// the hint has not been seen; never stacked with the first-clear note.</summary>
        void SlowNote() {
            // The note is skipped while the first-clear note is up; it is considered again on
            // later frames.
            if (slowNoteDone) return;
            if (clearNote != null && clearNote.Showing) return;
            if (!slowNoteUp) {
                // A fast run or an already seen hint ends the note for good; otherwise it waits
                // for the panel to settle before marking the hint seen.
                if (!SlowRun.IsSlow(waveFps.SinceReset, waveFps.Seconds) || Hints.Seen("slow_pc")) {
                    slowNoteDone = true;
                    return;
                }
                if (!Tutorial.Settled(endPanel)) return;
                Hints.See("slow_pc");
                slowNoteUp = true;
            }
            if (slowNote == null) {
                slowNote = new TutorialMarker();
                slowNote.Build(canvasRt);
            }
            if (!slowNote.Showing) {
                slowNote.Lift();
                // The card's Next button closes the note for good.
                slowNote.Next = () => { slowNoteDone = true; slowNote.Hide(); };
                slowNote.Card(Hints.Title("slow_pc"), Hints.Body("slow_pc"), true);
            }
            slowNote.Tick();
        }

        /// <summary>Fades a cluster out and deactivates it, restoring its alpha for the next show.</summary>
        void FadeOutCluster(GameObject go) {
            // A cluster already fading is left alone, so repeated calls from Refresh start one
            // fade.
            if (go == null || fadingOut.Contains(go)) return;
            fadingOut.Add(go);
            CanvasGroup cg = HudSkin.FadeGroup(go);
            // The starting alpha is restored after deactivation, so the cluster shows at its
            // former opacity when next activated.
            float from = cg.alpha;
            Tween.Run(ClusterFadeSeconds, k => {
                if (cg == null) return;
                HudSkin.FadeTo(cg, Mathf.Lerp(from, 0f, k));
            }, null, 0f, () => {
                if (go == null) return;
                go.SetActive(false);
                HudSkin.FadeTo(HudSkin.FadeGroup(go), from);
                fadingOut.Remove(go);
            });
        }

        /// <summary>A short shake of the health bar's fill when the base is hit.</summary>
        void BaseHit() {
            RectTransform fill = hpMeter.Fill;
            // The fill swings left and right once over 0.12 s, up to 2 px and fading linearly,
            // then snaps back to zero.
            Tween.Run(0.12f, k => { if (fill != null) fill.anchoredPosition = new Vector2(-2f * Mathf.Sin(k * Mathf.PI * 2f) * (1f - k), 0f); },
                k => k, 0f, () => { if (fill != null) fill.anchoredPosition = Vector2.zero; });
        }

        void RefreshSpecButtons(Buildable selected, bool editing) {
            BuildController c = game.Controller;
            // Names are rewritten when the tongue changes.
            if (specWrittenIn != Loc.Current) {
                specWrittenIn = Loc.Current;
                for (int i = 0; i < specWritten.Length; i++) specWritten[i] = SpecKind.None;
            }
            // Spec slots follow the kind's spec list in order; any beyond two are not shown, and
            // unused buttons are cleared and hidden.
            IReadOnlyList<SpecKind> specs = Specs.ForKind(selected.Definition.kind);
            int slot = 0;
            for (; slot < specs.Count && slot < specBtns.Length; slot++) {
                SpecKind s = specs[slot];
                Button b = specBtns[slot];
                specOfBtn[slot] = s;
                b.gameObject.SetActive(editing);
                if (editing) {
                    bool open = c != null && c.SpecOpen(s);
                    bool current = selected.Specialisation == s;
                    Text label = specLabels[slot];
                    // Text and icon are rewritten only when the slot's spec changes.
                    if (specWritten[slot] != s) {
                        specWritten[slot] = s;
                        label.text = Loc.Upper(Specs.Name(s));
                        if (specIcons[slot] != null) {
                            specIcons[slot].sprite = HudSkin.IconSprite(Specs.IconKey(s));
                        }
                    }
                    // The current spec reads in accent, an open one in blue, and a closed one
                    // dimmed and not pressable.
                    label.color = current ? HudSkin.Accent : (open ? HudSkin.BlueInk : HudSkin.InkSoft);
                    b.interactable = open;
                }
            }
            for (; slot < specBtns.Length; slot++) {
                specOfBtn[slot] = SpecKind.None;
                specBtns[slot].gameObject.SetActive(false);
            }
        }

        /// <summary>How far the selection brackets stand out at <paramref name="frame"/>.</summary>
        public static int BracketOut(int frame) {
            // PixelMotion.Key picks the bracket offset for the frame from BracketOutKeys.
            return PixelMotion.Key(BracketOutKeys, frame);
        }
        /// <summary>
        /// The brackets stand 3 px out for two frames, 1 px for two more, then close to 0.
        /// </summary>
        public static readonly int[] BracketOutKeys = { 3, 3, 1, 1, 0 };

        /// <summary>The pointer's reach at a slide frame: half the run for the first two
        /// frames, the whole run after.</summary>
        public static int PointerReach(int run, int frame) {
            // For example, a run of 30 shows 15 on frames 0 and 1 and 30 from frame 2; a negative
            // frame or an empty run shows nothing.
            return run > 0 && frame >= 0 ? (frame >= 2 ? run : run / 2) : 0;
        }

        /// <summary>Where the selected card's corner settles beside the turret: on the
        /// preferred side while it fits inside the edge gap, else flipped, and clamped clear
        /// of the bottom toolbar.</summary>
        public static Vector2Int PopupCorner(Vector2Int turret, int half, Vector2 size,
                Vector2 canvas, bool preferLeft, out bool left) {
            int w = Mathf.RoundToInt(size.x), h = Mathf.RoundToInt(size.y);
            int cw = Mathf.FloorToInt(canvas.x), ch = Mathf.FloorToInt(canvas.y);
            // For example, a turret at (200, 300) with half 10 and a 176-wide card puts the right
            // side at 200 + 10 + 51 = 261. The left side starts at 200 − 10 − 51 + 1 − 176 = −36.
            int rightX = turret.x + half + PopupReach;
            int leftX = turret.x - half - PopupReach + 1 - w;
            left = preferLeft;
            // The right side is tried first unless left is preferred. A card passing within 4 px
            // of the right edge flips left, and one starting within 4 px of the left edge flips
            // back right, so a card too wide for both ends up on the right.
            if (!left && rightX + w > cw - PopupEdge) left = true;
            if (left && leftX < PopupEdge) left = false;
            int x = left ? leftX : rightX;
            // The card centres on the turret's row. For example, a 120-high card at y 300 would
            // start at 241, but on a 360-high canvas its top must stay 70 px under the canvas top,
            // so it is held at 360 − 70 − 120 = 170.
            int y = turret.y - (h - 1) / 2;
            y = Mathf.Clamp(y, 4, Mathf.Max(4, ch - 70 - h));
            return new Vector2Int(x, y);
        }

        /// <summary>A world point in canvas pixels from the bottom-left, and its local point.</summary>
        bool CanvasPixel(Camera cam, Vector3 world, out Vector2Int px, out Vector2 local) {
            // The null camera in the conversion suits a screen-space overlay canvas.
            Vector2 screen = cam.WorldToScreenPoint(world);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, screen, null, out local)) {
                px = default;
                return false;
            }
            Vector2 size = canvasRt.rect.size;
            // Local canvas coordinates are centred, so adding half the size and flooring gives
            // whole pixels from the bottom-left.
            px = Vector2Int.FloorToInt(local + size * 0.5f);
            return true;
        }

        /// <summary>The brackets' half-size in canvas pixels, from the footprint's on-screen
        /// radius plus a pad.</summary>
        int BracketHalf(Camera cam, Buildable b) {
            // The radius is the footprint's, or 1 without a definition; black holes use their core
            // radius when it is larger.
            float radius = b.Definition != null ? b.Definition.footprintRadius : 1f;
            if (b.Definition != null && b.Definition.kind == BuildableKind.BlackHole) {
                radius = Mathf.Max(radius, b.CoreRadius);
            }
            Vector3 origin = b.transform.position;
            // If either point fails to convert, the brackets fall back to their smallest size.
            if (!CanvasPixel(cam, origin, out Vector2Int _, out Vector2 at)
                || !CanvasPixel(cam, origin + Vector3.right * radius,
                        out Vector2Int _, out Vector2 ux)) {
                return BracketMinHalf;
            }
            // The on-screen radius plus 2 px of pad, never under 6. For example, a radius spanning
            // 9.6 canvas px gives 10 + 2 = 12.
            return Mathf.Max(BracketMinHalf, Mathf.RoundToInt(Mathf.Abs(ux.x - at.x)) + BracketPad);
        }

        void PositionPopup(Buildable turret, bool preferLeft) {
            Camera cam = Camera.main;
            if (cam == null || turret == null) return;
            if (!CanvasPixel(cam, turret.transform.position, out Vector2Int px, out Vector2 _)) return;
            Vector2 canvas = canvasRt.rect.size;
            Rect rect = popupRt.rect;
            // The side actually chosen is kept in popupOnLeft, and the corner in popupCorner, for
            // the pointer.
            Vector2Int corner = PopupCorner(px, BracketHalf(cam, turret), rect.size, canvas, preferLeft, out popupOnLeft);
            popupCorner = corner;
            // The corner becomes an anchored position for the left-middle pivot: up by half the
            // rounded height, then shifted by half the canvas to centre-origin coordinates.
            Vector2 pos = new Vector2(corner.x, corner.y + Mathf.Round(rect.height) * 0.5f) - canvas * 0.5f;
            HudSkin.SetRest(popupRt, pos);
            // The rest position is always updated, but the card itself moves only after it has
            // settled; while settling, its cache is cleared so the first settled frame writes.
            if (VisualClock.Now >= popupSettleUntil) {
                Place(popupRt, ref popupAt, pos);
                return;
            }
            popupAt = Unplaced;
        }

        /// <summary>Moves a rect only when its position changed.</summary>
        static void Place(RectTransform rt, ref Vector2 at, Vector2 pos) {
            // Skips the write when the position is unchanged, sparing the canvas a rebuild.
            if (pos == at) return;
            rt.anchoredPosition = pos;
            at = pos;
        }

        /// <summary>The selected card's body: a rule, the kills and damage counters, and the
        /// ground bar with its percentage.</summary>
        void BuildCardBody(Transform card) {
            // A one-pixel rule divides the title from the body.
            Image rule = new GameObject("Rule", typeof(RectTransform)).AddComponent<Image>();
            rule.transform.SetParent(card, false);
            rule.color = new Color32(36, 44, 60, 255);
            rule.raycastTarget = false;
            LayoutElement ruleSize = rule.gameObject.AddComponent<LayoutElement>();
            ruleSize.minHeight = ruleSize.preferredHeight = 1f;

            // Kills and damage sit side by side in halves of the counters row, each with a hover
            // name.
            counterRow = CardRow(card, "Counters", 14f);
            Transform kills = HudSkin.IconRow(counterRow.transform, SpriteKeys.Ui("icon.kills_s"));
            killsText = HudSkin.Label(kills, "0");
            HoverTarget(kills.gameObject);
            HoverName.Add(kills.gameObject, () => Loc.T("hud.card.kills"));
            Transform damage = HudSkin.IconRow(counterRow.transform, SpriteKeys.Ui("icon.stat_damage_s"));
            damageText = HudSkin.Label(damage, "0");
            damageText.color = HudSkin.Accent;
            HoverTarget(damage.gameObject);
            HoverName.Add(damage.gameObject, () => Loc.T("hud.card.damage"));
            HalfCell(kills.gameObject);
            HalfCell(damage.gameObject);

            groundRow = CardRow(card, "Ground", 3f);
            HudSkin.IconCell(groundRow.transform, SpriteKeys.Ui("icon.ground_s"));
            HudSkin.Label(groundRow.transform, Loc.T("hud.card.ground")).color = HudSkin.InkSoft;
            // The ground bar is 4 px tall and takes the row's remaining width, at least 12.
            Image bar = new GameObject("Bar", typeof(RectTransform)).AddComponent<Image>();
            bar.transform.SetParent(groundRow.transform, false);
            bar.color = HudSkin.Recess;
            bar.raycastTarget = false;
            LayoutElement barSize = bar.gameObject.AddComponent<LayoutElement>();
            barSize.minHeight = barSize.preferredHeight = 4f;
            barSize.minWidth = 12f;
            barSize.flexibleWidth = 1f;
            // The fill stretches over the whole bar; RefreshCardBody sets its right anchor to the
            // ground fraction.
            groundFill = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
            groundFill.transform.SetParent(bar.transform, false);
            groundFill.raycastTarget = false;
            groundFillRt = (RectTransform)groundFill.transform;
            groundFillRt.anchorMin = Vector2.zero;
            groundFillRt.anchorMax = Vector2.one;
            groundFillRt.offsetMin = groundFillRt.offsetMax = Vector2.zero;
            // A one-pixel strip along the fill's top, drawn lighter than the fill.
            groundFillTop = new GameObject("Top", typeof(RectTransform)).AddComponent<Image>();
            groundFillTop.transform.SetParent(groundFill.transform, false);
            groundFillTop.raycastTarget = false;
            RectTransform topRt = (RectTransform)groundFillTop.transform;
            topRt.anchorMin = new Vector2(0f, 1f);
            topRt.anchorMax = Vector2.one;
            topRt.pivot = new Vector2(0.5f, 1f);
            topRt.offsetMin = new Vector2(0f, -1f);
            topRt.offsetMax = Vector2.zero;
            // A one-pixel red notch is fixed at the bar's midpoint.
            Image notch = new GameObject("Notch", typeof(RectTransform)).AddComponent<Image>();
            notch.transform.SetParent(bar.transform, false);
            notch.color = HudSkin.RedInk;
            notch.raycastTarget = false;
            RectTransform notchRt = (RectTransform)notch.transform;
            notchRt.anchorMin = new Vector2(0.5f, 0f);
            notchRt.anchorMax = new Vector2(0.5f, 1f);
            notchRt.pivot = new Vector2(0f, 0.5f);
            notchRt.offsetMin = Vector2.zero;
            notchRt.offsetMax = new Vector2(1f, 0f);
            groundNotch = notch.gameObject;
            // The percentage keeps at least 24 px and aligns right.
            groundPct = HudSkin.Label(groundRow.transform, "100%");
            groundPct.alignment = TextAnchor.MiddleRight;
            groundPct.GetComponent<LayoutElement>().minWidth = 24f;
            HoverTarget(groundRow);
            // The hover reads the stone text when the card's turret cannot be undermined, and the
            // ground hint otherwise.
            HoverName.Add(groundRow, () => popupTurret != null && !BuildableSystem.CanBeUndermined(popupTurret.FixedGroundFraction)
                ? Loc.T("hud.card.ground_stone")
                : Loc.F("hud.card.ground_hint", ("pct", 50)));
        }

        /// <summary>A clear raycast catch so the object can take a hover.</summary>
        public static void HoverTarget(GameObject go) {
            // A clear image is added only if the object has none; either way it is made
            // transparent and raycast-solid.
            Image catchImg = go.GetComponent<Image>();
            if (catchImg == null) catchImg = go.AddComponent<Image>();
            catchImg.color = Color.clear;
            catchImg.raycastTarget = true;
        }

        static void HalfCell(GameObject cell) {
            // Zero minimum and preferred width with flex 1 lets sibling cells split a row evenly.
            LayoutElement le = cell.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = 0f;
            le.flexibleWidth = 1f;
        }

        /// <summary>
        /// Children keep their own widths and are packed from the left, centred vertically.
        /// </summary>
        static GameObject CardRow(Transform card, string name, float spacing) {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(card, false);
            HorizontalLayoutGroup h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing;
            h.childForceExpandWidth = false;
            h.childForceExpandHeight = false;
            h.childControlWidth = true;
            h.childControlHeight = true;
            h.childAlignment = TextAnchor.MiddleLeft;
            return go;
        }

        /// <summary>Paints the card body: the ground bar for kinds that need ground, and the
        /// kill and damage counters outside editing for kinds that earn credit.</summary>
        void RefreshCardBody(Buildable selected, BuildableKind kind, bool editing) {
            // The ground row exists only for kinds that need ground.
            bool needsGround = BuildRules.NeedsGround(kind);
            groundRow.SetActive(needsGround);
            if (needsGround) {
                GroundState state = GroundStateOf(selected.GroundFraction, selected.FixedGroundFraction,
                    BuildableSystem.GroundWarningNow(selected));
                // The whole percent is computed with the same rounding as GroundPercent, so the
                // label is rewritten only when the number it shows would change.
                int pct = Mathf.FloorToInt(Mathf.Clamp01(selected.GroundFraction) * 100f + 0.001f);
                if (pct != shownGroundWhole) {
                    shownGroundWhole = pct;
                    groundPct.text = GroundPercent(selected.GroundFraction);
                }
                // Colours change only with the state: the text takes the full colour, the fill 62%
                // and its top strip 80%. Stone hides the notch.
                if (state != shownGroundState) {
                    shownGroundState = state;
                    Color colour = GroundColour(state);
                    groundPct.color = colour;
                    groundFill.color = Dim(colour, 0.62f);
                    groundFillTop.color = Dim(colour, 0.8f);
                    groundNotch.SetActive(state != GroundState.Stone);
                }
                // The fill's right anchor tracks the clamped fraction; an exact compare skips
                // writes when it has not moved.
                float fill = Mathf.Clamp01(selected.GroundFraction);
                if (groundFillRt.anchorMax.x != fill) {
                    groundFillRt.anchorMax = new Vector2(fill, 1f);
                }
            }
            // Counters show outside editing, for kinds that count for kill credit.
            bool counts = !editing && CreditSeats.CountsKind(kind);
            counterRow.SetActive(counts);
            if (counts) {
                (long kills, double damage) = KillCredit.Seats.Of(selected);
                // A language change or a freshly shown row repaints even if the numbers are the
                // same.
                if (kills != shownKills || damage != shownDamage || Loc.Current != shownCountLanguage || !countsShown) {
                    shownKills = kills;
                    shownDamage = damage;
                    shownCountLanguage = Loc.Current;
                    countsShown = true;
                    // Both numbers go through the language's short number format; each text is
                    // assigned only if it differs.
                    string killsWant = Loc.Short((double)kills);
                    string damageWant = Loc.Short(damage);
                    if (killsText.text != killsWant) killsText.text = killsWant;
                    if (damageText.text != damageWant) damageText.text = damageWant;
                }
            }
        }

        /// <summary>
        /// Scales the colour's channels and forces full opacity.
        /// </summary>
        static Color Dim(Color c, float k) {
            return new Color(c.r * k, c.g * k, c.b * k, 1f);
        }

        /// <summary>The selection's four corner brackets and the pointer line with its notch.</summary>
        void BuildSelectionMarks(Transform canvas) {
            GameObject root = new GameObject("SelectionMarks", typeof(RectTransform));
            root.transform.SetParent(canvas, false);
            // The marks draw under every other HUD element; the root sits at the canvas centre
            // with zero size.
            root.transform.SetAsFirstSibling();
            selMarks = (RectTransform)root.transform;
            selMarks.pivot = selMarks.anchorMax = selMarks.anchorMin = new Vector2(0.5f, 0.5f);
            selMarks.sizeDelta = Vector2.zero;
            Sprite corner = HudSkin.IconSprite(SpriteKeys.Ui("select_corner"));
            // One corner sprite is turned to each of the four corners: 0, −90, 180 and 90 degrees,
            // matching the order PlaceCorner uses.
            float[] turns = { 0f, -90f, 180f, 90f };
            for (int i = 0; i < 4; i++) {
                Image img = MarkImage("Corner", corner, Color.white);
                img.rectTransform.sizeDelta = new Vector2(SelectCornerSize, SelectCornerSize);
                img.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                img.rectTransform.localEulerAngles = new Vector3(0f, 0f, turns[i]);
                selCorners[i] = img.rectTransform;
            }
            // The pointer line uses no sprite and the edge colour; its notch is 1×3 px.
            pointerLine = MarkImage("Pointer", null, HudSkin.Edge).rectTransform;
            pointerNotch = MarkImage("Notch", HudSkin.IconSprite(SpriteKeys.Ui("pointer_notch")), Color.white).rectTransform;
            pointerNotch.sizeDelta = new Vector2(1f, 3f);
            root.SetActive(false);
        }

        Image MarkImage(string name, Sprite sprite, Color colour) {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(selMarks, false);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = colour;
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // A bottom-left pivot makes each mark's position name its lower-left pixel.
            rt.pivot = Vector2.zero;
            return img;
        }

        /// <summary>
        /// Converts bottom-left canvas pixels to the centre-origin anchored space before placing.
        /// </summary>
        void PlaceMark(RectTransform rt, ref Vector2 at, float x, float y) {
            Vector2 half = canvasRt.rect.size * 0.5f;
            Place(rt, ref at, new Vector2(x, y) - half);
        }

        /// <summary>Keeps the card, the brackets and the pointer on the selected turret.</summary>
        void FollowSelection() {
            Buildable turret = popupTurret;
            Camera cam = Camera.main;
            // With no card, turret or camera, the marks hide and the bracket clock resets for the
            // next selection.
            if (turret == null || cam == null || selectedPanel == null || !selectedPanel.activeSelf) {
                if (selMarks != null && selMarks.gameObject.activeSelf) {
                    selMarks.gameObject.SetActive(false);
                }
                markTurret = null;
                return;
            }
            float now = VisualClock.Now;
            // A new turret restarts the bracket animation and withdraws the pointer.
            if (turret != markTurret) {
                markTurret = turret;
                markSince = now;
                pointerSince = float.NegativeInfinity;
            }
            // If the visual clock has gone backwards, the start times move to one second before
            // now, so elapsed time stays positive.
            if (now < markSince) markSince = now - 1f;
            if (now < pointerSince) pointerSince = now - 1f;
            // A settle deadline further ahead than a normal settle is cut to now.
            if (popupSettleUntil > now + 0.18f) popupSettleUntil = now;
            PositionPopup(turret, popupPreferLeft);
            if (!CanvasPixel(cam, turret.transform.position, out Vector2Int px, out Vector2 _)) {
                return;
            }
            if (!selMarks.gameObject.activeSelf) {
                selMarks.gameObject.SetActive(true);
            }
            // The corners start out by the keyed offset and close in to the bracket's half-size.
            int half = BracketHalf(cam, turret);
            int reach = half + BracketOut(PixelMotion.FrameAt(now - markSince));
            // The 2 px and 1 px offsets square up the corner sprites on each side around the
            // turret's pixel.
            PlaceCorner(0, px.x - reach + 2, px.y + reach - 1);
            PlaceCorner(1, px.x + reach - 1, px.y + reach - 1);
            PlaceCorner(2, px.x + reach - 1, px.y - reach + 2);
            PlaceCorner(3, px.x - reach + 2, px.y - reach + 2);
            Vector2 size = popupRt.rect.size;
            int w = Mathf.RoundToInt(size.x);
            int h = Mathf.RoundToInt(size.y);
            // The pointer starts sliding out only once the card has arrived, and restarts whenever
            // the card is not yet there.
            bool arrived = HudSkin.Arrived(selectedPanel);
            if (arrived && float.IsNegativeInfinity(pointerSince)) {
                pointerSince = now;
            }
            if (!arrived) {
                pointerSince = float.NegativeInfinity;
            }
            // The pointer runs from just outside the bracket (half plus 2) to the card's near
            // edge.
            int edge = popupOnLeft ? popupCorner.x + w : popupCorner.x - 1;
            int start = popupOnLeft ? px.x - half - PointerClear : px.x + half + PointerClear;
            // For example, a turret at x 200 with half 12 and a card whose left edge is at 263:
            // start 214, edge 262, run 48.
            int run = popupOnLeft ? start - edge : edge - start;
            // The pointer shows only when the turret's row falls within the card's height and
            // there is room between them.
            bool level = px.y >= popupCorner.y && px.y < popupCorner.y + h;
            int shown = arrived && level ? PointerReach(run, PixelMotion.FrameAt(now - pointerSince)) : 0;
            bool pointer = arrived && level && run > 0;
            if (pointerLine.gameObject.activeSelf != pointer) {
                pointerLine.gameObject.SetActive(pointer);
            }
            if (pointerNotch.gameObject.activeSelf != pointer) {
                pointerNotch.gameObject.SetActive(pointer);
            }
            if (!pointer) {
                return;
            }
            // The line's width changes only when its reach does, one pixel longer than the reach.
            if (shown != pointerReachAt) {
                pointerReachAt = shown;
                pointerLine.sizeDelta = new Vector2(shown + 1, 1f);
            }
            // On the right side the line grows back toward the turret from the card's edge; on the
            // left it starts at the edge and extends right.
            PlaceMark(pointerLine, ref pointerLineAt, popupOnLeft ? edge : edge - shown, px.y);
            // The notch sits at the card's edge, one pixel below the turret's row, and is 3 px
            // tall.
            PlaceMark(pointerNotch, ref pointerNotchAt, edge, px.y - 1);
        }

        /// <summary>
        /// Corner indices match the rotation order built in BuildSelectionMarks.
        /// </summary>
        void PlaceCorner(int i, int cx, int cy) {
            Vector2 half = canvasRt.rect.size * 0.5f;
            Place(selCorners[i], ref selCornerAt[i], new Vector2(cx, cy) - half);
        }
    }
}
