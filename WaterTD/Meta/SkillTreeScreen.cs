/*
 * Builds and runs a skill-tree chart screen that can be panned and zoomed. Build makes the panel,
 * a click-catching backdrop, a content rect holding the map and one tile per node, the currency
 * filter toggles, the exit doors, the respec card, the node card and the hover tag. Repaint reads
 * a save (cached in held/heldPath, reloaded from SaveStore.DefaultPath on Refresh) and pushes node
 * states to tiles, map, filter wash and card. Update fits the view on the second shown frame,
 * handles keyboard hub cycling, drag, middle-button pan and wheel zoom, clamps and pixel-snaps the
 * pan, reports ViewChanged and publishes sea ripples. Buy writes a fresh save, repaints, and may
 * start the rift-open sequence that Update advances; the shared panToken lets any newer pan cancel
 * an older tween or glide.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

using WaterTD.ArtPipeline;
using WaterTD.Fluid;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta
{
    public class SkillTreeScreen : MonoBehaviour
    {
        #region skill-tree-rift-open

        /// <summary>
        /// Found among the content's children when a rift opens or ripples; stays null until then.
        /// </summary>
        SkillTreeRiftView riftView;
        // The world glide: an eased camera move over the rift while it opens.
        Vector2 riftGlideFrom;
        /// <summary>
        /// Glide start is measured on the rift-open timeline (riftOpenT), not the visual clock.
        /// </summary>
        Vector2 riftGlideTo;
        float riftGlideStart;
        float riftGlideSeconds;
        /// <summary>
        /// Added to this object on the first rift open and reused; it is enabled only while an open
        /// runs, and holds this screen as its Screen.
        /// </summary>
        SkillTreeRiftSea riftSea;
        // True when the sea followed the open away from the map's pan and
        // still has to go home.
        bool riftSeaOff;
        /// <summary>
        /// Seconds into the rift-open sequence; -1 means none is running, and Update only ticks the
        /// sequence while it is zero or more.
        /// </summary>
        float riftOpenT = -1f;
        /// <summary>
        /// Rift tiles in left-to-right order; the index of each one picks its arrival time through
        /// NodeArrivesAt.
        /// </summary>
        readonly List<SkillTreeTile> riftNodes = new List<SkillTreeTile>();
        /// <summary>
        /// The panToken value the glide took; once any other pan bumps panToken the two differ and
        /// the glide stops moving the content.
        /// </summary>
        int riftGlideToken = -1;
        /// <summary>
        /// Pending rift swells; start is a visual-clock time, so an entry waits while its age is
        /// still negative.
        /// </summary>
        readonly List<(SkillTreeTile tile, float rim, float start)> riftSwells = new List<(SkillTreeTile, float, float)>();

        /// <summary>
        /// Swell timing for RiftSwells: each lasts this long, its front eases out to
        /// RiftSwellTravel, and its radius reaches RiftSwellPast units past the rim, scaled to
        /// pixels.
        /// </summary>
        public const float RiftSwellSeconds = 1.2f;
        public const float RiftSwellTravel = 1.6f;
        public const float RiftSwellStrength = 1f;
        public const float RiftSwellPast = 8f;

        #endregion

        /// <summary>
        /// Set to whatever SkillTreeTile.LookTree returns for the asset passed to Build, which may
        /// not be that asset itself.
        /// </summary>
        SkillTreeAsset tree;
        /// <summary>
        /// Invoked by the play door.
        /// </summary>
        Action onBack;
        Button playBtn;
        Button retryBtn;

        // ---- Respec ---------------------------------------------------

        public const float RespecHeight = 24f;
        /// <summary>
        /// Distance of the respec corner group below the panel's top edge.
        /// </summary>
        public const float RespecTop = 5f;
        // The width a confirm line wraps at.
        public const float RespecColumn = 300f;

        /// <summary>
        /// The top-right group holding the respec button; it is shown only while a respec preview
        /// has something to refund.
        /// </summary>
        GameObject respecCorner;
        /// <summary>
        /// Full-panel wash behind the respec card; its raycast target swallows clicks meant for the
        /// chart while the card is up.
        /// </summary>
        GameObject respecRoot;
        GameObject respecPanel;
        Button respecBtn;
        Text respecTitle;
        Text respecFailed; // the save failed; nothing was closed
        IconBody respecGain;
        IconBody respecLoss;

        // ---- Reveal ---------------------------------------------------

        const float RevealSeconds = 0.2f;
        /// <summary>
        /// Duration of the pan and zoom tweens run by TweenPan and FocusOn.
        /// </summary>
        const float FocusSeconds = 0.35f;
        /// <summary>
        /// Per-depth delay for the tile fade-in on Reveal, capped at RevealStaggerMax by
        /// Tween.Stagger.
        /// </summary>
        const float RevealStagger = 0.05f;
        const float RevealStaggerMax = 0.4f;
        /// <summary>
        /// Length of the map's reveal; the buy hint also waits this long after the scene wipe
        /// clears.
        /// </summary>
        public const float RevealTotal = 0.6f;
        /// <summary>
        /// Bumped by each Reveal so a wipe callback from an older Reveal sees a mismatch and does
        /// nothing.
        /// </summary>
        int revealToken;

        public const float PurseHeight = 20f;
        public const float PlayWidth = 120f;
        public const float RetryWidth = 150f;
        public const float DoorHeight = 28f;
        // The corner margin.
        public const float CornerMargin = 12f;

        public const float KeyColumn = 32f;

        /// <summary>
        /// Save last read or written, and the path it came from; Current reloads when either is
        /// missing or the default path has changed.
        /// </summary>
        SaveData held;
        string heldPath;

        GameObject panel;
        GameObject hoverTag;
        GameObject purses;       // currency toggles and the filter hint
        GameObject doors;        // way out
        Text tagText;

        Canvas canvasRef;
        RectTransform content;
        SkillTreeModal modal;
        SpecHowToCard howTo;
        public bool HowToQuiet;
        readonly List<SkillTreeTile> tiles = new List<SkillTreeTile>();
        /// <summary>
        /// Reused raycast buffer for OverEmptyChart, so a hit test allocates no new list.
        /// </summary>
        readonly List<RaycastResult> chartHits = new List<RaycastResult>();
        SkillTreeMap map;
        Rect chartBounds;
        /// <summary>
        /// Hub node ids from the map, filtered per press by ShownHubs for keyboard cycling.
        /// </summary>
        List<string> hubIds = new List<string>();

        // The filter buttons, by the currency they show.
        Text basicPts;
        Text clearPts;
        Text perfectPts;
        /// <summary>
        /// One button per currency, used by ApplyFilter to swap the chrome of the active one.
        /// </summary>
        readonly Dictionary<CostKind, Button> filterButtons = new Dictionary<CostKind, Button>();
        // Last count each currency showed; the tick brings it to the new one.
        int shownBasic, shownClear, shownPerfect;

        // Which currency the chart lights. Null lights all.
        CostKind? filter;
        /// <summary>
        /// Label hung under the filter row that names the lit currency; hidden when no filter is
        /// set.
        /// </summary>
        Text filterHint;
        /// <summary>
        /// Dark overlay inside the content with holes cut over the lit tiles; inactive while no
        /// filter is set.
        /// </summary>
        SkillTreeWash filterWash;

        public static readonly Color FilterWashColor = new Color(0.023529412f, 0.03137255f, 0.050980393f, 0.64705884f);

        // Which node the modal shows. Independent of hover.
        string selectedId;
        // Handed the pan and zoom when they move, so the sea can follow them.
        public Action<Vector2, float> ViewChanged;

        // Zoom levels, recomputed when the canvas scale changes.
        float[] levels;
        /// <summary>
        /// Current content scale; it is always one of the levels except during a FocusOn tween,
        /// which lerps it.
        /// </summary>
        float zoom = 1f;
        /// <summary>
        /// Canvas scale the levels were built for; -1 makes the first EnsureLevels build them.
        /// </summary>
        float levelsScale = -1f;
        /// <summary>
        /// Zoom last sent through ViewChanged, paired with lastPan for change detection.
        /// </summary>
        float lastSeaZoom = 1f;

        // Wheel notches under one zoom step; see SkillTreeView.TakeNotches.
        float scrollAcc;
        /// <summary>
        /// unscaledTime of the last wheel movement; a pause longer than 0.25 s empties scrollAcc
        /// before new notches are counted.
        /// </summary>
        float scrollAt;

        // True once the first Layout has produced a real size.
        bool fitted;
        /// <summary>
        /// Counts Update frames while unfitted; the fit waits for the second frame so the panel
        /// rect has its laid-out size.
        /// </summary>
        int framesShown;

        // Drag state. The content moves only after the threshold, so a
        // press-release with no movement still selects.
        Vector2 pressAt;
        /// <summary>
        /// Content pan at the moment of the press; dragging sets pan to this plus the pointer's
        /// travel.
        /// </summary>
        Vector2 panAtPress;
        /// <summary>
        /// Pan last sent through ViewChanged; also the home position the rift sea returns to.
        /// </summary>
        Vector2 lastPan;
        bool dragging;
        float dragEndedAt = -1f; // unscaledTime of the last release that dragged; -1 = none
        /// <summary>
        /// Index into the currently shown hubs; -1 until the first Tab or bracket press.
        /// </summary>
        int hubIndex = -1;
        // Whether this press began over the map.
        bool pressOnMap;
        // Whether this press began on the map's empty chart.
        bool pressOnEmpty;

        // Cancels an in-flight recentre when the player takes the view.
        int panToken;
        /// <summary>
        /// Id of the tile under the pointer, cleared by HideTag.
        /// </summary>
        string hoveredId;
        // The hovered node's tile; the tag goes when it is no longer active.
        SkillTreeTile hoverOwner;
        /// <summary>
        /// The map's flow, used for the land on Reveal and for ripples on newly shown nodes after a
        /// buy.
        /// </summary>
        SkillTreeFlow flow;
        // The chart's backdrop: a click on it closes the card.
        GameObject backdropGo;
        /// <summary>
        /// Event data reused across raycasts and rebuilt when the current EventSystem changes.
        /// </summary>
        PointerEventData chartPtr;
        EventSystem chartEs;

        /// <summary>
        /// Seconds after a tile click before the docked card pans its node clear; the second sets
        /// the wait before the how-to card opens after a buy.
        /// </summary>
        public const float ClearCardDelay = 0.3f;
        public const float HowToDelay = 0.5f;
        /// <summary>
        /// Node waiting for that pan, and the unscaledTime it becomes due.
        /// </summary>
        SkillNode clearPending;
        float clearAt;

        /// <summary>
        /// Tutorial marker, built on the first HintBuyOne.
        /// </summary>
        TutorialMarker hint;
        /// <summary>
        /// True once the hint has moved from the node to the retry door.
        /// </summary>
        bool hintAtRetry;
        /// <summary>
        /// When the hint may show: -1 for off, float.MaxValue while waiting for the scene wipe,
        /// otherwise an unscaledTime.
        /// </summary>
        float hintAt = -1f;
        /// <summary>
        /// Hint candidates, in order of preference; HintNodeBodies holds the matching text at the
        /// same index.
        /// </summary>
        public static readonly string[] HintNodes = new string[] { "auto.count" };

        /// <summary>
        /// Corner buffer shared by every WorldRect call; each caller reads the corners before the
        /// next call refills them.
        /// </summary>
        static readonly Vector3[] tagCorners = new Vector3[4];

        public const float SplashSeconds = 1.8f;
        public const float SplashTravel = 3.4f;
        /// <summary>
        /// The cost label under a purse falls CostFloatDrop pixels over CostFloatSeconds while it
        /// fades.
        /// </summary>
        public const float CostFloatSeconds = 0.7f;
        public const float CostFloatDrop = 18f;

        // Splashes armed by buys, with the clock time each began.
        readonly List<(SkillTreeTile tile, float at)> splashes = new List<(SkillTreeTile, float)>();

        /// <summary>
        /// Lab look built for the current TreeLab.Look, tracked by labLook; labRoot holds its
        /// objects in the content, and labOpened is a reused list for LabBought.
        /// </summary>
        TreeLab.Direction lab;
        int labLook;
        GameObject labRoot;
        readonly List<SkillTreeTile> labOpened = new List<SkillTreeTile>();

        #region skill-tree-rift-open

        /// <summary>
        /// Starts the rift open only when none is running and this buy turned the rift from closed
        /// (before) to open (after); without a rift view in the content nothing happens.
        /// </summary>
        void RiftOpenBegin(SaveData before, SaveData after)
        {
            if (riftOpenT >= 0f || SkillTreeRift.Open(tree, before) || !SkillTreeRift.Open(tree, after))
                return;
            riftView = content != null ? content.GetComponentInChildren<SkillTreeRiftView>(true) : null;
            if (riftView == null)
                return;
            riftOpenT = 0f;
            riftGlideToken = -1;
            riftNodes.Clear();
            foreach (SkillTreeTile tile in tiles)
            {
                if (SkillTreeRift.Is(tile.Node))
                {
                    riftNodes.Add(tile);
                    // Marked arriving and price-held so Repaint keeps them hidden and priceless
                    // until their turn in the sequence.
                    tile.arriving = tile.priceHeld = true;
                }
            }
            // Sorted by x so nodes arrive left to right; the list index feeds NodeArrivesAt.
            riftNodes.Sort((a, b) => a.Node.pos.x.CompareTo(b.Node.pos.x));
            riftView.BeginOpening();
            if (riftSea == null)
            {
                riftSea = gameObject.AddComponent<SkillTreeRiftSea>();
                riftSea.Screen = this;
            }
            riftSea.enabled = true;
        }

        /// <summary>
        /// Advances the open by at most 0.05 s a frame, so a long frame slows the sequence instead
        /// of jumping it. Crossed fires a cue on the one frame that steps over its time: with was
        /// 0.48 and t 0.52, Crossed(0.5) is true, and on the next frame was is already 0.52.
        /// </summary>
        void RiftOpenTick()
        {
            float was = riftOpenT;
            riftOpenT += Mathf.Min(VisualClock.Delta, 0.05f);
            float t = riftOpenT;
            bool Crossed(float when) => was < when && t >= when;

            // The shake is scaled by zoom so its strength matches the chart's on-screen size.
            float shake = zoom;
            if (Crossed(0.5f))
                ScreenShake.RumbleUi(content, 1f * shake, 0.55f);
            // The glide starts at 0.9 s and gets 2.5 - t seconds, so it ends at about 2.5 s on the
            // timeline; at t 0.92 it runs 1.58 s.
            if (Crossed(0.9f))
                RiftGlide(2.5f - t);
            if (Crossed(1.2f))
                ScreenShake.KickUi(content, 4f * shake, 1.7333332f);

            // The glide moves the content only while it still owns panToken; a drag, wheel or
            // tween bumps the token and the glide stops where it is.
            if (riftGlideToken == panToken && riftGlideSeconds > 0f)
            {
                float k = Mathf.Clamp01((t - riftGlideStart) / riftGlideSeconds);
                content.anchoredPosition = Vector2.Lerp(riftGlideFrom, riftGlideTo, Ease.InOutSine(k));
                if (k >= 1f)
                    riftGlideToken = -1;
            }

            for (int i = 0; i < riftNodes.Count; i++)
            {
                SkillTreeTile tile = riftNodes[i];
                if (tile == null)
                    continue;
                // Each tile's arrival turns it back on (unless its node is still Waiting),
                // repaints it and plays the landing; the ripple waits for the landing callback and
                // checks the tile still exists.
                float arrives = SkillTreeRiftView.NodeArrivesAt(i);
                if (Crossed(arrives))
                {
                    tile.arriving = false;
                    tile.gameObject.SetActive(!tile.Waiting);
                    RiftReapply(tile);
                    tile.RiftLand(() =>
                    {
                        if (tile != null)
                            RiftRipple(tile, true);
                    });
                }
                // The price shows PriceAfter seconds after the node lands.
                if (Crossed(arrives + SkillTreeRiftView.PriceAfter))
                {
                    tile.priceHeld = false;
                    RiftReapply(tile);
                }
            }

            if (riftView != null)
                riftView.SetOpening(t);
            // The sequence ends once the timeline passes the opening length for this many nodes.
            if (t >= SkillTreeRiftView.OpeningSeconds(riftNodes.Count))
                RiftOpenEnd();
        }

        /// <summary>
        /// Ends the open at once and does nothing when none is running. Every rift tile is reset to
        /// its final state, including any not yet arrived, so ending early from Reveal, respec or a
        /// hidden panel leaves no tile hidden. If the sea had been following the open away from the
        /// pan, lastPan is sent again to bring it back.
        /// </summary>
        void RiftOpenEnd()
        {
            if (riftOpenT < 0f)
                return;
            riftOpenT = -1f;
            riftGlideToken = -1;
            if (riftView != null)
                riftView.EndOpening();
            foreach (SkillTreeTile tile in riftNodes)
            {
                if (tile == null)
                    continue;
                tile.arriving = tile.priceHeld = false;
                tile.EndLand();
                tile.gameObject.SetActive(!tile.Waiting);
                RiftReapply(tile);
            }
            riftNodes.Clear();
            ScreenShake.StopUi(content);
            if (riftSea != null)
                riftSea.enabled = false;
            if (riftSeaOff && content != null)
                ViewChanged?.Invoke(lastPan, zoom);
            riftSeaOff = false;
        }

        /// <summary>
        /// Buy asks this so a rift node still on its way in cannot be bought.
        /// </summary>
        bool RiftNotArrived(string id)
        {
            if (riftOpenT < 0f)
                return false;
            foreach (SkillTreeTile tile in riftNodes)
            {
                if (tile != null && tile.arriving && tile.Node.id == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Repaints one tile with the same inputs Repaint uses, read from Current so the cached
        /// save is reused when it matches the path.
        /// </summary>
        void RiftReapply(SkillTreeTile t)
        {
            SaveData save = Current;
            t.Apply(State(tree, save, t.Node.id), save.NodeRanks(t.Node.id), t.Node.MaxRanks,
                SkillTree.NextCost(tree, save, t.Node.id), OffersBuy(tree, save, t.Node.id));
            t.SetSelected(t.Node.id == selectedId);
        }

        /// <summary>
        /// Sets up a glide that centres the rift: the pan is -centre * zoom before clamping, so a
        /// rift centred at (200, -100) at zoom 2 gives (-400, 200). Moves under one unit are
        /// skipped. Taking a fresh panToken cancels any running TweenPan or FocusOn.
        /// </summary>
        void RiftGlide(float seconds)
        {
            Rect? rift = SkillTreeRift.RectIn(tree);
            if (!rift.HasValue)
                return;
            Rect rect = rift.Value;
            riftGlideTo = SkillTreeView.ClampPan(-rect.center * zoom, zoom, chartBounds, ViewSize());
            riftGlideFrom = content.anchoredPosition;
            if ((riftGlideTo - riftGlideFrom).sqrMagnitude < 1f)
                return;
            riftGlideStart = riftOpenT;
            riftGlideSeconds = Mathf.Max(0.05f, seconds);
            riftGlideToken = ++panToken;
        }

        /// <summary>
        /// While the glide or a shake holds the content more than 0.5 units (squared 0.25) from
        /// lastPan, the live pan is reported so the sea moves with it. Once the content is back,
        /// lastPan is reported once and the flag clears; lastPan itself is left unchanged, so
        /// Update's own change check still fires.
        /// </summary>
        internal void RiftSeaFollow()
        {
            if (content == null || panel == null || !panel.activeInHierarchy)
                return;
            Vector2 pan = content.anchoredPosition;
            if ((pan - lastPan).sqrMagnitude > 0.25f)
            {
                ViewChanged?.Invoke(pan, zoom);
                riftSeaOff = true;
                return;
            }
            if (riftSeaOff)
            {
                ViewChanged?.Invoke(lastPan, zoom);
                riftSeaOff = false;
            }
        }

        /// <summary>
        /// Returns false for non-rift tiles, and Buy then falls back to the stamp and splash.
        /// Landing ripples skip the foam rim. A swell is queued only when RimAt reports a rim,
        /// starting after its delay.
        /// </summary>
        bool RiftRipple(SkillTreeTile t, bool landing)
        {
            if (t == null || !SkillTreeRift.Is(t.Node))
                return false;
            if (riftView == null && content != null)
                riftView = content.GetComponentInChildren<SkillTreeRiftView>(true);
            if (riftView == null)
                return false;
            if (!landing)
                t.FoamRim();
            riftView.Ripple(t.Node.pos);
            if (riftView.RimAt(t.Node.pos, out float rim, out float delay))
                riftSwells.Add((t, rim, VisualClock.Now + delay));
            return true;
        }

        /// <summary>
        /// Walks backwards so entries can be removed in place. Entries are dropped once done, when
        /// their tile is gone, or when they start more than 5 s in the future; those not started
        /// yet wait. Swells are added after PublishSplashes has rebuilt the ripple list for the
        /// frame, and any past MaxRipples are kept for later frames rather than shown.
        /// </summary>
        void RiftSwells(float now, float unitPx)
        {
            for (int i = riftSwells.Count - 1; i >= 0; i--)
            {
                (SkillTreeTile tile, float rim, float start) = riftSwells[i];
                float age = now - start;
                if (tile == null || age >= RiftSwellSeconds || age < -5f)
                {
                    riftSwells.RemoveAt(i);
                }
                else if (age >= 0f && SeaSky.Ripples.Count < SeaSky.MaxRipples)
                {
                    // Front eases out: at k 0.5 it is 1.6 * (1 - 0.25) = 1.2. Strength holds at
                    // full until k 0.55, then falls linearly: at k 0.775 it is 0.225 / 0.45 = 0.5.
                    float k = age / RiftSwellSeconds;
                    SeaSky.Ripples.Add(new SeaSky.Ripple
                    {
                        screen = (Vector2)tile.Rt.position,
                        radiusPx = (rim + RiftSwellPast) * unitPx,
                        front = RiftSwellTravel * (1f - (1f - k) * (1f - k)),
                        strength = RiftSwellStrength * Mathf.Clamp01((1f - k) / 0.45f),
                    });
                }
            }
        }

        #endregion

        /// <summary>
        /// A card that is fading out no longer counts as open, so the chart takes input again
        /// during the fade.
        /// </summary>
        public bool RespecOpen
        {
            get { return respecRoot != null && respecRoot.activeSelf && !HudSkin.Leaving(respecRoot); }
        }

        /// <summary>
        /// The respec button sits top-right and stays hidden until ShowRespecPlank finds a refund.
        /// The confirm card is centred on a wash stretched over the panel; it is hidden and
        /// deactivated so OpenRespec can fade it in.
        /// </summary>
        void BuildRespec()
        {
            respecCorner = CornerGroup("Respec", new Vector2(1f, 1f), new Vector2(-CornerMargin, -RespecTop), 6f, TextAnchor.MiddleRight);
            respecBtn = HudSkin.IconButton(respecCorner.transform, null, Loc.T("tree.respec"), OpenRespec, "button", null);
            LayoutElement le = respecBtn.GetComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = RespecHeight;
            HorizontalLayoutGroup row = respecBtn.GetComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(10, 10, 6, 6);
            row.childAlignment = TextAnchor.MiddleCenter;
            respecCorner.SetActive(false);

            respecRoot = new GameObject("RespecConfirm", typeof(RectTransform));
            respecRoot.transform.SetParent(panel.transform, false);
            RectTransform rootRt = (RectTransform)respecRoot.transform;
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;
            Image wash = respecRoot.AddComponent<Image>();
            wash.color = HudSkin.Wash;
            wash.raycastTarget = true;

            respecPanel = HudSkin.Dialog(respecRoot.transform, "Card", 328f);
            RectTransform panelRt = (RectTransform)respecPanel.transform;
            panelRt.pivot = panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.anchoredPosition = Vector2.zero;
            VerticalLayoutGroup column = respecPanel.GetComponent<VerticalLayoutGroup>();
            column.padding = new RectOffset(14, 14, 10, 12);
            column.spacing = 8f;

            respecTitle = HudSkin.Title(respecPanel.transform, "", 16);
            respecTitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            respecGain = new IconBody(respecPanel.transform);
            respecLoss = new IconBody(respecPanel.transform);
            respecFailed = HudSkin.Label(respecPanel.transform, Loc.T("tree.respec.save_failed"), 16);
            respecFailed.color = HudSkin.RedInk;
            respecFailed.alignment = TextAnchor.MiddleCenter;
            respecFailed.gameObject.SetActive(false);

            HudSkin.MenuButton(respecPanel.transform, Loc.T("tree.respec.yes"), ConfirmRespec, "button_dark", null, false);
            HudSkin.MenuButton(respecPanel.transform, Loc.T("tree.respec.no"), () => CloseRespec(false), "button", null, true);

            HudSkin.Hide(respecRoot);
            respecRoot.SetActive(false);
        }

        /// <summary>
        /// Shows the respec button only when the preview for this save has something to refund.
        /// </summary>
        void ShowRespecPlank(SaveData save)
        {
            if (respecCorner != null)
                respecCorner.SetActive(SkillTree.RespecPreview(tree, save).Any);
        }

        /// <summary>
        /// Fills the localized gain line with each currency's refund amount and its pip icon.
        /// </summary>
        public static string RespecGainLine(SkillTree.RespecRefund r)
        {
            return Loc.F("tree.respec.gain", new (string, object)[]
            {
                ("basic", Loc.Number(r.basic)),
                ("basic_icon", CardIcons.Sprite(SkillTreeLayout.PipKey(CostKind.Basic))),
                ("clear", Loc.Number(r.clear)),
                ("clear_icon", CardIcons.Sprite(SkillTreeLayout.PipKey(CostKind.Clear))),
                ("perfect", Loc.Number(r.perfect)),
                ("perfect_icon", CardIcons.Sprite(SkillTreeLayout.PipKey(CostKind.Perfect))),
            });
        }

        /// <summary>
        /// Fills the loss line with the lost amount and the basic pip icon.
        /// </summary>
        public static string RespecLossLine(SkillTree.RespecRefund r)
        {
            return Loc.F("tree.respec.loss", new (string, object)[]
            {
                ("lost", Loc.Number(r.lost)),
                ("basic_icon", CardIcons.Sprite(SkillTreeLayout.PipKey(CostKind.Basic))),
            });
        }

        /// <summary>
        /// Previews against a fresh Reload so the card reflects the save on disk. With nothing to
        /// refund, it hides the button (held is that fresh save) instead of opening. The node card
        /// and tag close first. The layout is rebuilt after the text is set, so Settle works from
        /// the measured size.
        /// </summary>
        void OpenRespec()
        {
            if (respecRoot == null)
                return;
            SkillTree.RespecRefund refund = SkillTree.RespecPreview(tree, Reload());
            if (!refund.Any)
            {
                ShowRespecPlank(held);
                return;
            }
            CloseModal();
            HideTag();
            respecFailed.gameObject.SetActive(false);
            respecTitle.text = Loc.T("tree.respec.title");
            respecRoot.transform.SetAsLastSibling();
            HudSkin.FadeIn(respecRoot, 0.15f, true);
            respecGain.Set(RespecGainLine(refund), RespecColumn, HudSkin.InkSoft);
            respecLoss.Set(RespecLossLine(refund), RespecColumn, HudSkin.RedInk);
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)respecPanel.transform);
            HudSkin.Settle(respecPanel, true, 0f, 10f, null);
        }

        /// <summary>
        /// Fades the card out unless instant. The instant path cancels any fade in progress and
        /// restores the fade group to full before deactivating, so the group is not left part-faded
        /// for the next FadeIn.
        /// </summary>
        public void CloseRespec(bool instant = false)
        {
            if (respecRoot == null || !respecRoot.activeSelf)
                return;
            if (!instant)
            {
                HudSkin.Leave(respecRoot, null, 0.12f, 0f);
                return;
            }
            if (HudSkin.CancelLeave(respecRoot))
                HudSkin.FadeTo(HudSkin.FadeGroup(respecRoot), 1f);
            respecRoot.SetActive(false);
        }

        /// <summary>
        /// Loads its own copy of the save and applies the respec to it. With nothing refunded it
        /// closes and repaints. If saving fails, the card stays open with the failure line, and
        /// Refresh repaints from disk, which still holds the old save. On success it drops the
        /// selection, splashes and any rift open, repaints without snapping the purses, and counts
        /// them from their old shown values.
        /// </summary>
        void ConfirmRespec()
        {
            SaveData save = SaveStore.Load(SaveStore.DefaultPath);
            if (!SkillTree.PlayerRespec(tree, save).Any)
            {
                CloseRespec(false);
                Refresh(true);
                return;
            }
            if (!SaveStore.Save(SaveStore.DefaultPath, save))
            {
                respecFailed.gameObject.SetActive(true);
                Refresh(true);
                return;
            }
            CloseRespec(false);
            selectedId = null;
            EndSplashes();
            RiftOpenEnd();
            riftSwells.Clear();
            Refresh(false);
            SetPoints(save, true);
        }

        /// <summary>
        /// True while the node card, the how-to card or the respec card is up.
        /// </summary>
        public bool ModalOpen
        {
            get { return selectedId != null || (howTo != null && howTo.IsOpen) || RespecOpen; }
        }

        /// <summary>
        /// Closes only the topmost of the three cards each call: respec first, then how-to, then
        /// the node card.
        /// </summary>
        public void CloseNodeCard()
        {
            if (RespecOpen)
            {
                CloseRespec(false);
                return;
            }
            if (howTo != null && howTo.IsOpen)
            {
                howTo.Close();
                return;
            }
            CloseModal();
        }

        /// <summary>
        /// True during a drag and for 0.05 s after a release that dragged, so the click that ends a
        /// drag neither selects a tile nor closes the card.
        /// </summary>
        bool JustDragged
        {
            get { return dragging || (dragEndedAt >= 0f && Time.unscaledTime - dragEndedAt < 0.05f); }
        }

        /// <summary>
        /// A drag counts as live only while the left button is still held.
        /// </summary>
        bool DragLive
        {
            get { return dragging && Mouse.current != null && Mouse.current.leftButton.isPressed; }
        }

        public GameObject Panel
        {
            get { return panel; }
        }

        public static bool OffersBuy(SkillTreeAsset t, SaveData s, string id)
        {
            return SkillTree.CanBuy(t, s, id);
        }

        /// <summary>
        /// The order of checks matters. Example with MaxRanks 3: 3 ranks gives Maxed, 1 rank gives
        /// Owned, and 0 ranks gives Locked if prereqs are unmet, Reachable if they are met but
        /// TryBuy would fail, and Purchasable otherwise. An unknown id is Locked; a node with
        /// MaxRanks 0 is Maxed.
        /// </summary>
        public static NodeState State(SkillTreeAsset t, SaveData s, string id)
        {
            SkillNode node = t.Find(id);
            if (node == null)
                return NodeState.Locked;
            int ranks = s.NodeRanks(id);
            if (ranks >= node.MaxRanks)
                return NodeState.Maxed;
            if (ranks > 0)
                return NodeState.Owned;
            if (!SkillTree.PrereqsMet(t, s, node))
                return NodeState.Locked;
            if (!SkillTree.CanBuy(t, s, id))
                return NodeState.Reachable;
            return NodeState.Purchasable;
        }

        /// <summary>
        /// A node is drawn once it has ranks or its prereqs are owned; unknown ids are never shown.
        /// </summary>
        public static bool Shown(SkillTreeAsset t, SaveData s, string id)
        {
            SkillNode node = t.Find(id);
            return node != null && (s.NodeRanks(id) > 0 || SkillTree.PrereqsOwned(t, s, node));
        }

        /// <summary>
        /// Counts prereq links up to a node whose prereqId is "", to a missing prereq, or to 64
        /// steps, so a cycle cannot loop forever. A chain c to b to a, where a has prereqId "",
        /// gives depth 2 for c.
        /// </summary>
        public static int Depth(SkillTreeAsset t, SkillNode n)
        {
            int depth = 0;
            for (SkillNode at = n; at != null && at.prereqId != "" && depth < 64; at = t.Find(at.prereqId))
                depth++;
            return depth;
        }

        /// <summary>
        /// Children are added in draw order: the transparent backdrop first so it sits behind the
        /// chart, then the content (pan is its anchoredPosition, zoom its localScale), then the
        /// HUD, cards and tag on top. It ends with Refresh, which does the first paint.
        /// </summary>
        public void Build(Transform canvas, SkillTreeAsset treeAsset, Action back)
        {
            tree = SkillTreeTile.LookTree(treeAsset);
            onBack = back;

            panel = new GameObject("SkillTree", typeof(RectTransform));
            panel.transform.SetParent(canvas, false);
            RectTransform panelRt = (RectTransform)panel.transform;
            panelRt.anchorMin = Vector2.zero;
            panelRt.anchorMax = Vector2.one;
            panelRt.offsetMin = panelRt.offsetMax = Vector2.zero;
            canvasRef = panel.GetComponentInParent<Canvas>();

            GameObject backdrop = new GameObject("Backdrop", typeof(RectTransform));
            backdrop.transform.SetParent(panel.transform, false);
            RectTransform backdropRt = (RectTransform)backdrop.transform;
            backdropRt.anchorMin = Vector2.zero;
            backdropRt.anchorMax = Vector2.one;
            backdropRt.offsetMin = backdropRt.offsetMax = Vector2.zero;
            backdrop.AddComponent<Image>().color = Color.clear;
            // A click on empty chart closes the node card, unless that click ended a drag.
            backdrop.AddComponent<Button>().onClick.AddListener(() =>
            {
                if (!JustDragged)
                    CloseModal();
            });
            backdropGo = backdrop;

            GameObject contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(panel.transform, false);
            content = (RectTransform)contentGo.transform;
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 0.5f);
            content.anchoredPosition = Vector2.zero;
            content.localScale = new Vector3(zoom, zoom, 1f);

            chartBounds = SkillTreeIslands.BoundsOf(tree);
            hubIds = SkillTreeMap.HubIds(tree);
            map = SkillTreeMap.Build(content, tree);
            flow = map.Flow;

            foreach (SkillNode node in tree.nodes)
            {
                SkillTreeTile tile = SkillTreeTile.Build(content, node, tree);
                // The owner tile is recorded so Update can drop the tag when that tile is
                // deactivated.
                tile.Hovered += t =>
                {
                    ShowTag(t);
                    hoveredId = t.Node.id;
                    hoverOwner = t;
                };
                tile.Unhovered += _ => HideTag();
                // A click selects and repaints, then schedules ClearCardOff after ClearCardDelay,
                // where Update runs it if this node is still selected.
                tile.Clicked += t =>
                {
                    if (JustDragged)
                        return;
                    selectedId = t.Node.id;
                    Refresh(true);
                    clearPending = t.Node;
                    clearAt = Time.unscaledTime + ClearCardDelay;
                };
                // A double click selects the node and buys it directly.
                tile.DoubleClicked += t =>
                {
                    if (JustDragged)
                        return;
                    selectedId = t.Node.id;
                    Buy();
                };
                tiles.Add(tile);
            }

            // The wash is a child of the content so its holes move and scale with the tiles; it
            // starts inactive.
            GameObject washGo = new GameObject("FilterWash", typeof(RectTransform), typeof(CanvasRenderer));
            washGo.transform.SetParent(content, false);
            RectTransform washRt = (RectTransform)washGo.transform;
            washRt.anchorMin = washRt.anchorMax = new Vector2(0.5f, 0.5f);
            washRt.sizeDelta = Vector2.zero;
            filterWash = washGo.AddComponent<SkillTreeWash>();
            filterWash.color = FilterWashColor;
            filterWash.raycastTarget = false;
            washGo.SetActive(false);

            BuildCorners();
            BuildRespec();
            BuildKeyPlate();
            modal = SkillTreeModal.Build(panel.transform, CloseModal, Buy);
            howTo = SpecHowToCard.Build(panel.transform, true);
            BuildTag();
            Refresh(true);
        }

        /// <summary>
        /// The filter row is centred at the top, and the hint ignores the row's layout and hangs 4
        /// units below it. The doors sit bottom-right, with retry hidden until SetRetry gives it an
        /// action.
        /// </summary>
        void BuildCorners()
        {
            purses = HudSkin.RowPanel(panel.transform, "Filters");
            ContentSizeFitter fitter = purses.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            HorizontalLayoutGroup row = purses.GetComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(4, 4, 3, 3);
            row.spacing = 6f;
            HudSkin.Anchor(purses, new Vector2(0.5f, 1f), new Vector2(0f, -4f));

            basicPts = FilterToggle(purses.transform, CostKind.Basic);
            clearPts = FilterToggle(purses.transform, CostKind.Clear);
            perfectPts = FilterToggle(purses.transform, CostKind.Perfect);

            filterHint = HudSkin.Label(purses.transform, "", 16);
            filterHint.GetComponent<LayoutElement>().ignoreLayout = true;
            filterHint.color = HudSkin.InkSoft;
            filterHint.alignment = TextAnchor.MiddleCenter;
            filterHint.raycastTarget = false;
            RectTransform hintRt = filterHint.rectTransform;
            hintRt.anchorMin = hintRt.anchorMax = new Vector2(0.5f, 0f);
            hintRt.pivot = new Vector2(0.5f, 1f);
            hintRt.sizeDelta = new Vector2(160f, 9f);
            hintRt.anchoredPosition = new Vector2(0f, -4f);
            Outline outline = filterHint.gameObject.AddComponent<Outline>();
            outline.effectColor = SkillTreeTile.PriceOutline;
            outline.effectDistance = new Vector2(1f, -1f);
            filterHint.gameObject.SetActive(false);

            float m = CornerMargin;
            doors = CornerGroup("Doors", new Vector2(1f, 0f), new Vector2(-m, m), 6f, TextAnchor.MiddleRight);
            retryBtn = HudSkin.MenuButton(doors.transform, Loc.T("tree.door.retry"), null, "button_primary", null, false);
            Plank(retryBtn, RetryWidth, DoorHeight);
            retryBtn.gameObject.SetActive(false);
            playBtn = HudSkin.MenuButton(doors.transform, Loc.T("hud.level_select"), () => onBack?.Invoke(), "button_primary", null, false);
            Plank(playBtn, PlayWidth, DoorHeight);
        }

        /// <summary>
        /// Creates a horizontal group anchored to a panel corner that sizes itself to its children.
        /// </summary>
        GameObject CornerGroup(string name, Vector2 anchor, Vector2 offset, float spacing, TextAnchor align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(panel.transform, false);
            HudSkin.Anchor(go, anchor, offset);
            HorizontalLayoutGroup row = go.AddComponent<HorizontalLayoutGroup>();
            row.spacing = spacing;
            row.childAlignment = align;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return go;
        }

        /// <summary>
        /// Pins a button's minimum and preferred size to the given plank size.
        /// </summary>
        static void Plank(Button b, float width, float height)
        {
            LayoutElement le = b.GetComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = width;
            le.minHeight = le.preferredHeight = height;
        }

        /// <summary>
        /// The pip takes the label's sibling index, so it sits before the label in the row. The
        /// label is returned so SetPoints can write that currency's count into it.
        /// </summary>
        Text FilterToggle(Transform row, CostKind kind)
        {
            Button b = HudSkin.IconButton(row, null, "", () => ToggleFilter(kind), null, null);
            b.gameObject.name = "Filter_" + kind;
            LayoutElement le = b.GetComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = PurseHeight;
            Text label = b.GetComponentInChildren<Text>();
            label.color = SkillTreeLayout.CostColor(kind);

            GameObject pip = new GameObject("Pip", typeof(RectTransform));
            pip.transform.SetParent(b.transform, false);
            pip.transform.SetSiblingIndex(label.transform.GetSiblingIndex());
            Image img = pip.AddComponent<Image>();
            img.sprite = SpriteLibrary.Load().Resolve(SkillTreeLayout.PipKey(kind));
            img.color = SkillTreeLayout.PipColor(false);
            img.raycastTarget = false;
            LayoutElement pipLe = pip.AddComponent<LayoutElement>();
            pipLe.minWidth = pipLe.preferredWidth = 14f;
            pipLe.minHeight = pipLe.preferredHeight = 14f;

            filterButtons[kind] = b;
            return label;
        }

        public CostKind? Filter
        {
            get { return filter; }
        }

        /// <summary>
        /// Pressing the lit currency clears the filter; pressing another switches to it. With Clear
        /// lit, Clear gives null and Basic gives Basic.
        /// </summary>
        public void ToggleFilter(CostKind kind)
        {
            SetFilter(filter == kind ? (CostKind?)null : kind);
        }

        public void SetFilter(CostKind? kind)
        {
            filter = kind;
            ApplyFilter();
        }

        /// <summary>
        /// A node's currency is that of its first rank; null nodes and nodes with no ranks count as
        /// Basic.
        /// </summary>
        public static CostKind CurrencyOf(SkillNode n)
        {
            if (n == null || n.MaxRanks <= 0)
                return CostKind.Basic;
            return n.CostAt(0).kind;
        }

        /// <summary>
        /// Maxed nodes stay dark even in their own currency.
        /// </summary>
        public static bool LitByFilter(SkillNode n, NodeState st, CostKind filter)
        {
            return CurrencyOf(n) == filter && st != NodeState.Maxed;
        }

        /// <summary>
        /// Swaps button chrome to mark the lit currency, then updates the hint and wash. The wash
        /// moves to the last sibling so it covers every tile. Each lit, non-dark tile is raised and
        /// cuts its holes, and hubs also cut a rect over their plate.
        /// </summary>
        void ApplyFilter()
        {
            foreach (KeyValuePair<CostKind, Button> entry in filterButtons)
            {
                bool on = filter == entry.Key;
                Transform bg = entry.Value.transform.Find("Bg");
                string chrome = on ? "button_primary" : "button";
                if (bg != null)
                    bg.GetComponent<Image>().sprite = HudSkin.NineSlice(SpriteKeys.Ui(chrome), 5f);
                ButtonFeel feel = entry.Value.GetComponent<ButtonFeel>();
                if (feel != null)
                    feel.Chrome = chrome;
            }

            if (filterHint != null)
            {
                filterHint.gameObject.SetActive(filter.HasValue);
                filterHint.text = filter.HasValue
                    ? Loc.F("tree.showing", new (string, object)[] { ("currency", SkillTreeLayout.CostName(filter.Value)) })
                    : "";
            }

            if (filterWash == null)
                return;
            filterWash.gameObject.SetActive(filter.HasValue);
            if (!filter.HasValue)
                return;
            filterWash.transform.SetAsLastSibling();

            SaveData save = Current;
            List<SkillTreeWash.Hole> holes = new List<SkillTreeWash.Hole>();
            foreach (SkillTreeTile tile in tiles)
            {
                if (tile.Dark || !LitByFilter(tile.Node, State(tree, save, tile.Node.id), filter.Value))
                    continue;
                tile.Raise();
                holes.AddRange(tile.FilterHoles());
                if (tile.Node.role == NodeRole.Hub && map != null && map.TryPlate(tile.Node.id, out Rect plate))
                {
                    holes.Add(new SkillTreeWash.Hole
                    {
                        shape = SkillTreeWash.HoleShape.Rect,
                        centre = plate.center,
                        half = plate.size * 0.5f,
                    });
                }
            }
            filterWash.SetHoles(holes);
        }

        /// <summary>
        /// A null action hides retry and makes the play door primary. A null label falls back to
        /// the default retry text.
        /// </summary>
        public void SetRetry(string label, Action retry)
        {
            if (retryBtn == null)
                return;
            retryBtn.onClick.RemoveAllListeners();
            if (retry != null)
                retryBtn.onClick.AddListener(() => retry());
            retryBtn.GetComponentInChildren<Text>(true).text = label ?? Loc.T("tree.door.retry");
            retryBtn.gameObject.SetActive(retry != null);
            HudSkin.SetChrome(playBtn, retry != null ? "button" : "button_primary");
            Plank(playBtn, PlayWidth, DoorHeight);
        }

        /// <summary>
        /// The animated path counts each purse from the value it last showed. The shown values are
        /// stored either way, so the next count starts from them.
        /// </summary>
        void SetPoints(SaveData save, bool animate)
        {
            if (animate)
            {
                Tween.CountUp(basicPts, shownBasic, save.basicPoints, 0.4f, SkillTreeLayout.CostName(CostKind.Basic) + " {0}");
                Tween.CountUp(clearPts, shownClear, save.clearPoints, 0.4f, SkillTreeLayout.CostName(CostKind.Clear) + " {0}");
                Tween.CountUp(perfectPts, shownPerfect, save.perfectPoints, 0.4f, SkillTreeLayout.CostName(CostKind.Perfect) + " {0}");
            }
            else
            {
                basicPts.text = SkillTreeLayout.CostName(CostKind.Basic) + " " + Loc.Number(save.basicPoints);
                clearPts.text = SkillTreeLayout.CostName(CostKind.Clear) + " " + Loc.Number(save.clearPoints);
                perfectPts.text = SkillTreeLayout.CostName(CostKind.Perfect) + " " + Loc.Number(save.perfectPoints);
            }
            shownBasic = save.basicPoints;
            shownClear = save.clearPoints;
            shownPerfect = save.perfectPoints;
        }

        /// <summary>
        /// Does nothing when no node is selected.
        /// </summary>
        void CloseModal()
        {
            if (selectedId == null)
                return;
            selectedId = null;
            modal.Hide();
            foreach (SkillTreeTile tile in tiles)
                tile.SetSelected(false);
        }

        /// <summary>
        /// Closes the card only when it sits beside a node; a docked card stays through pans.
        /// </summary>
        void LeaveCard()
        {
            if (SkillTreeModal.BesideNode)
                CloseModal();
        }

        /// <summary>
        /// Places the card beside the selected tile in panel space: pos * zoom + pan, so pos (100,
        /// 50), zoom 2 and pan (-30, 10) give (170, 110). The card docks when cards do not sit
        /// beside nodes or the tile is missing.
        /// </summary>
        void PlaceModal()
        {
            if (selectedId == null || !modal.Open)
                return;
            SkillTreeTile tile = SkillTreeModal.BesideNode ? TileOf(selectedId) : null;
            if (tile == null)
            {
                modal.Dock();
                return;
            }
            modal.PlaceBeside(tile.Node.pos * zoom + content.anchoredPosition,
                SkillTreeLayout.TileSizeFor(tile.Node) * 0.5f * zoom, ViewSize());
        }

        /// <summary>
        /// Only the docked card does this. The card's layout is rebuilt so its docked rect is
        /// measured, and the chart pans only when PanToClear returns a new position.
        /// </summary>
        void ClearCardOff(SkillNode n)
        {
            if (SkillTreeModal.BesideNode)
                return;
            if (n == null || modal == null || !modal.Open)
                return;
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)modal.Root.transform);
            Vector2 half = ViewSize() * 0.5f;
            Vector2 to = SkillTreeView.PanToClear(content.anchoredPosition, zoom, n.pos, modal.DockedRect(half), half * 2f);
            if (to != content.anchoredPosition)
                TweenPan(to);
        }

        /// <summary>
        /// The target is clamped first and moves under 0.1 units are skipped. The step checks its
        /// token each frame, so any newer pan stops this one.
        /// </summary>
        void TweenPan(Vector2 to)
        {
            to = SkillTreeView.ClampPan(to, zoom, chartBounds, ViewSize());
            Vector2 from = content.anchoredPosition;
            if ((to - from).sqrMagnitude < 0.01f)
                return;
            int token = ++panToken;
            RectTransform c = content;
            Tween.Run(FocusSeconds, k =>
            {
                if (c != null && token == panToken)
                    c.anchoredPosition = Vector2.Lerp(from, to, k);
            }, null, 0f, null, false);
        }

        public static (string, string, string)[] KeyRows
        {
            get { return new (string, string, string)[] { ("LMB2", Loc.T("tree.keys.buy"), null) }; }
        }

        /// <summary>
        /// Anchors the key plate to the bottom-left corner, inside the margin.
        /// </summary>
        void BuildKeyPlate()
        {
            RectTransform rt = (RectTransform)HudSkin.KeyPlate(panel.transform, "Keys", KeyRows, KeyColumn, true).transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(CornerMargin, CornerMargin);
        }

        /// <summary>
        /// The tag is pivoted on its left edge and sizes to its text. Its graphics take no
        /// raycasts, so the tag never takes hover from the tile beneath it.
        /// </summary>
        void BuildTag()
        {
            hoverTag = HudSkin.Panel(panel.transform, "Tag");
            RectTransform rt = (RectTransform)hoverTag.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            ContentSizeFitter fitter = hoverTag.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            tagText = HudSkin.Label(hoverTag.transform, "", 16);
            foreach (Graphic g in hoverTag.GetComponentsInChildren<Graphic>())
                g.raycastTarget = false;
            hoverTag.SetActive(false);
        }

        public static string CouldNotSaveBuy
        {
            get { return Loc.T("tree.save_failed"); }
        }

        /// <summary>
        /// Fades the tag out when it is up, and forgets the hovered tile either way.
        /// </summary>
        void HideTag()
        {
            if (hoverTag != null && hoverTag.activeSelf)
                HudSkin.Leave(hoverTag, null, 0.12f, 6f);
            hoveredId = null;
            hoverOwner = null;
        }

        /// <summary>
        /// Skipped during a live drag. The text is the blackout title, a max line when the node is
        /// maxed or has no next cost, or the price line tinted by whether it can be bought. The tag
        /// sits gap = half the tile width * zoom + 6 from the node centre: a 40-wide tile at zoom
        /// 1.5 gives 36.
        /// </summary>
        void ShowTag(SkillTreeTile t)
        {
            if (DragLive)
                return;
            SaveData save = Current;
            NodeState st = State(tree, save, t.Node.id);
            RankCost? cost = SkillTree.NextCost(tree, save, t.Node.id);
            string name = t.BlackedOut ? "" : Loc.Upper(SkillText.Name(t.Node));
            if (t.BlackedOut)
            {
                tagText.text = Loc.T("demo.tree.title");
                tagText.color = HudSkin.InkSoft;
            }
            else if (st == NodeState.Maxed || !cost.HasValue)
            {
                tagText.text = Loc.F("tree.tag.max", new (string, object)[] { ("name", name) });
                tagText.color = HudSkin.Gold;
            }
            else
            {
                tagText.text = Loc.F("tree.tag.price", new (string, object)[] { ("name", name), ("price", SkillTreeLayout.TagPrice(cost.Value)) });
                tagText.color = SkillTreeLayout.PriceColor(cost.Value.kind, OffersBuy(tree, save, t.Node.id), st);
            }

            RectTransform rt = (RectTransform)hoverTag.transform;
            // A tag that is still fading out is revived at full alpha instead of appearing twice.
            if (HudSkin.CancelLeave(hoverTag))
                HudSkin.FadeTo(HudSkin.FadeGroup(hoverTag), 1f);

            float gap = t.Rt.sizeDelta.x * 0.5f * zoom + 6f;
            Vector2 at = content.anchoredPosition + t.Node.pos * zoom;
            float width = tagText.preferredWidth + 14f;
            float pivotX = SkillTreeLayout.TagPivotX(at.x + gap, width, ViewSize().x * 0.5f);
            rt.pivot = new Vector2(pivotX, 0.5f);
            rt.anchoredPosition = at + new Vector2(pivotX < 0.5f ? gap : -gap, 0f);
            bool appearing = !hoverTag.activeSelf;
            HudSkin.SetRest(rt, rt.anchoredPosition);
            hoverTag.SetActive(true);
            hoverTag.transform.SetAsLastSibling();

            // If the tag covers the card or hint, the other side is tried when the tag fits within
            // half the view width there. Otherwise, or if it still covers, the tag is hidden for
            // this hover.
            if (TagCovers(rt))
            {
                float flipped = 1f - pivotX;
                float half = ViewSize().x * 0.5f;
                bool fits = flipped < 0.5f ? at.x + gap + width <= half : at.x - gap - width >= -half;
                if (fits)
                {
                    rt.pivot = new Vector2(flipped, 0.5f);
                    rt.anchoredPosition = at + new Vector2(flipped < 0.5f ? gap : -gap, 0f);
                    HudSkin.SetRest(rt, rt.anchoredPosition);
                }
                if (!fits || TagCovers(rt))
                {
                    hoverTag.SetActive(false);
                    return;
                }
            }
            // Settle plays only when this call made the tag appear, not when it moves between
            // tiles.
            if (appearing)
                HudSkin.Settle(hoverTag, true, 0f, 10f, null);
        }

        /// <summary>
        /// Returns false unless the card (not fading out) or the hint card is up. The tag's layout
        /// is forced first so its size fits the new text before corners are read.
        /// </summary>
        bool TagCovers(RectTransform tag)
        {
            RectTransform card = modal != null && modal.Root != null ? (RectTransform)modal.Root.transform : null;
            RectTransform hintCard = hint != null && hint.Showing ? hint.CardRect : null;
            bool cardUp = card != null && card.gameObject.activeInHierarchy && !HudSkin.Leaving(card.gameObject);
            bool hintUp = hintCard != null && hintCard.gameObject.activeInHierarchy;
            if (!cardUp && !hintUp)
                return false;
            LayoutRebuilder.ForceRebuildLayoutImmediate(tag);
            Rect r = WorldRect(tag);
            return (cardUp && r.Overlaps(WorldRect(card))) || (hintUp && r.Overlaps(WorldRect(hintCard)));
        }

        /// <summary>
        /// Corner 0 is bottom-left and corner 2 is top-right, giving the world-space bounds.
        /// </summary>
        static Rect WorldRect(RectTransform r)
        {
            r.GetWorldCorners(tagCorners);
            return Rect.MinMaxRect(tagCorners[0].x, tagCorners[0].y, tagCorners[2].x, tagCorners[2].y);
        }

        /// <summary>
        /// Always rereads the save from disk before repainting.
        /// </summary>
        public void Refresh(bool points = true)
        {
            Repaint(Reload(), points);
        }

        /// <summary>
        /// Returns the cached save while it came from the current default path; otherwise reloads.
        /// </summary>
        SaveData Current
        {
            get
            {
                if (held == null || heldPath != SaveStore.DefaultPath)
                    return Reload();
                return held;
            }
        }

        SaveData Reload()
        {
            heldPath = SaveStore.DefaultPath;
            return held = SaveStore.Load(heldPath);
        }

        /// <summary>
        /// Tiles not yet Shown are marked Waiting. Rift tiles are hidden while waiting, and
        /// arriving tiles stay hidden until their turn in the open. Once the rift is open, the
        /// chart bounds grow to 90 units around its rect: a rift xMin of -500 with bounds xMin -400
        /// gives -590. The filter runs after the tiles so its holes follow their fresh states.
        /// </summary>
        void Repaint(SaveData save, bool points)
        {
            if (points)
                SetPoints(save, false);
            ShowRespecPlank(save);
            map?.Apply(save);
            SkillTreeTile.LookWash(panel.transform);
            foreach (SkillTreeTile tile in tiles)
            {
                tile.Waiting = !Shown(tree, save, tile.Node.id);
                tile.Apply(State(tree, save, tile.Node.id), save.NodeRanks(tile.Node.id), tile.Node.MaxRanks,
                    SkillTree.NextCost(tree, save, tile.Node.id), OffersBuy(tree, save, tile.Node.id));
                if (SkillTreeRift.Is(tile.Node))
                    tile.gameObject.SetActive(!tile.Waiting);
                if (tile.arriving)
                    tile.gameObject.SetActive(false);
            }
            if (TreeLab.Look != 0 || lab != null)
                LabApply(save);

            chartBounds = SkillTreeIslands.BoundsOf(tree);
            if (SkillTreeRift.Open(tree, save))
            {
                Rect? rift = SkillTreeRift.RectIn(tree);
                if (rift.HasValue)
                {
                    Rect r = rift.Value;
                    chartBounds = Rect.MinMaxRect(
                        Mathf.Min(chartBounds.xMin, r.xMin - 90f),
                        Mathf.Min(chartBounds.yMin, r.yMin - 90f),
                        Mathf.Max(chartBounds.xMax, r.xMax + 90f),
                        Mathf.Max(chartBounds.yMax, r.yMax + 90f));
                }
            }

            ApplyFilter();
            foreach (SkillTreeTile tile in tiles)
                tile.SetSelected(tile.Node.id == selectedId);
            // A null node is passed when nothing is selected.
            modal.Show(tree, save, selectedId != null ? tree.Find(selectedId) : null);
            PlaceModal();
        }

        /// <summary>
        /// Text for each HintNodes entry, at the same index.
        /// </summary>
        public static string[] HintNodeBodies
        {
            get
            {
                return new string[] { Loc.F("tree.hint.auto_count", new (string, object)[] { ("lmb", CardIcons.Lmb) }) };
            }
        }

        public static string SaveTitle
        {
            get { return Loc.T("tree.hint.save_title"); }
        }

        public static string SaveBody(string price)
        {
            return Loc.F("tree.hint.save_body", new (string, object)[] { ("price", price) });
        }

        /// <summary>
        /// Picks the first candidate that can be bought now, with affordable true. Failing that,
        /// the first that is only reachable, with affordable false. Otherwise null.
        /// </summary>
        public static string HintNodeFor(SkillTreeAsset t, SaveData s, out bool affordable)
        {
            affordable = true;
            if (t == null || s == null)
                return null;
            foreach (string id in HintNodes)
            {
                if (t.Find(id) != null && State(t, s, id) == NodeState.Purchasable)
                    return id;
            }
            affordable = false;
            foreach (string id in HintNodes)
            {
                if (t.Find(id) != null && State(t, s, id) == NodeState.Reachable)
                    return id;
            }
            return null;
        }

        public static string RetryBody
        {
            get { return Loc.T("tree.hint.retry"); }
        }

        /// <summary>
        /// Parks hintAt at float.MaxValue until the scene wipe clears, then sets the show time
        /// RevealTotal later. The check inside skips that if DropHint ran in the meantime.
        /// </summary>
        public void HintBuyOne()
        {
            if (panel == null)
                return;
            if (hint == null)
            {
                hint = new TutorialMarker();
                hint.Build(panel.transform);
            }
            hintAt = float.MaxValue;
            SceneWipe.WhenClear(() =>
            {
                if (hintAt == float.MaxValue)
                    hintAt = Time.unscaledTime + RevealTotal;
            });
        }

        SkillTreeTile TileOf(string id)
        {
            foreach (SkillTreeTile tile in tiles)
            {
                if (tile != null && tile.Node != null && tile.Node.id == id)
                    return tile;
            }
            return null;
        }

        /// <summary>
        /// Once its time has passed, the hint points at the chosen node with the buy text, or with
        /// a save-up message giving the price. While no tile is found, the choice is retried every
        /// frame. The marker ticks every frame regardless.
        /// </summary>
        void TickHint()
        {
            if (hint == null)
                return;
            if (hintAt > 0f && !hintAtRetry && !hint.Showing && Time.unscaledTime >= hintAt)
            {
                SaveData save = Current;
                string id = HintNodeFor(tree, save, out bool affordable);
                SkillTreeTile tile = id != null ? TileOf(id) : null;
                if (tile != null)
                {
                    hint.Lift();
                    if (modal != null && modal.Root != null)
                        hint.Avoid(new RectTransform[] { (RectTransform)modal.Root.transform });
                    if (affordable)
                    {
                        hint.PointAt(tile.Rt, null, HintNodeBodies[Array.IndexOf(HintNodes, id)], false, false);
                    }
                    else
                    {
                        RankCost? cost = SkillTree.NextCost(tree, save, id);
                        string price = cost.HasValue ? SkillTreeLayout.PriceText(cost.Value) : Loc.T("tree.hint.more");
                        hint.PointAt(tile.Rt, SaveTitle, SaveBody(price), false, false);
                    }
                }
            }
            hint.Tick();
        }

        /// <summary>
        /// After a hinted buy, the hint moves to the retry door when it is visible, and is
        /// dismissed otherwise. It acts only once, while hintAt is set and the hint is not already
        /// at retry.
        /// </summary>
        void HintBought()
        {
            if (hint == null || hintAt <= 0f || hintAtRetry)
                return;
            if (retryBtn == null || !retryBtn.gameObject.activeInHierarchy)
            {
                DropHint();
                return;
            }
            hintAtRetry = true;
            hint.Hide();
            hint.Lift();
            if (modal != null && modal.Root != null)
                hint.Avoid(new RectTransform[] { (RectTransform)modal.Root.transform });
            hint.PointAt((RectTransform)retryBtn.transform, null, RetryBody, false, false);
        }

        /// <summary>
        /// Turns the hint off and dismisses the marker if one exists.
        /// </summary>
        void DropHint()
        {
            hintAt = -1f;
            hint?.Dismiss();
        }

        /// <summary>
        /// Resets the screen, then reveals it once the scene wipe clears. Clearing fitted makes
        /// Update refit on its next frame with a real size; framesShown is not reset, so no extra
        /// frame is waited. Tiles start hidden, 6 units low, and the HUD starts transparent.
        /// </summary>
        public void Reveal()
        {
            if (filter.HasValue)
                SetFilter(null);
            CloseModal();
            flow?.Land();
            EndSplashes();
            if (lab != null)
                lab.Quiet();
            RiftOpenEnd();
            fitted = false;
            dragging = false;

            foreach (SkillTreeTile tile in tiles)
                tile.SetReveal(0f, -6f);
            map?.SetReveal(0f);

            CanvasGroup pursesCg = purses != null ? HudSkin.FadeGroup(purses) : null;
            CanvasGroup doorsCg = doors != null ? HudSkin.FadeGroup(doors) : null;
            if (pursesCg != null)
                HudSkin.FadeTo(pursesCg, 0f);
            if (doorsCg != null)
                HudSkin.FadeTo(doorsCg, 0f);

            int token = ++revealToken;
            SceneWipe.WhenClear(() =>
            {
                if (token != revealToken || panel == null)
                    return;
                foreach (SkillTreeTile each in tiles)
                {
                    SkillTreeTile tile = each;
                    // Deeper nodes start later; the root gets Stagger(1, ...).
                    float delay = Tween.Stagger(Depth(tree, tile.Node) + 1, RevealStagger, RevealStaggerMax);
                    Tween.Run(RevealSeconds, k =>
                    {
                        if (tile != null)
                            tile.SetReveal(k, -6f * (1f - k));
                    }, null, delay, null, false);
                }
                SkillTreeMap m = map;
                if (m != null)
                    Tween.Run(RevealTotal, k => m.SetReveal(k), k => k * k, 0f, () => m.SetReveal(1f), false);
                // Purses and doors fade in 0.3 s after the wipe, and end on full alpha.
                if (pursesCg != null)
                {
                    Tween.Run(RevealSeconds, k =>
                    {
                        if (pursesCg != null)
                            HudSkin.FadeTo(pursesCg, k);
                    }, null, 0.3f, () =>
                    {
                        if (pursesCg != null)
                            HudSkin.FadeTo(pursesCg, 1f);
                    }, false);
                }
                if (doorsCg != null)
                {
                    Tween.Run(RevealSeconds, k =>
                    {
                        if (doorsCg != null)
                            HudSkin.FadeTo(doorsCg, k);
                    }, null, 0.3f, () =>
                    {
                        if (doorsCg != null)
                            HudSkin.FadeTo(doorsCg, 1f);
                    }, false);
                }
            });
        }

        /// <summary>
        /// Ripple shape for a splash of the given age. At k 0.5 the front is 3.4 * 0.75 = 2.55 and
        /// the strength is 0.5^1.3, about 0.41. Returns false before the start and from
        /// SplashSeconds on.
        /// </summary>
        public static bool SplashAt(float age, out float front, out float strength)
        {
            front = strength = 0f;
            if (age < 0f || age >= SplashSeconds)
                return false;
            float k = age / SplashSeconds;
            front = SplashTravel * (1f - (1f - k) * (1f - k));
            strength = Mathf.Pow(1f - k, 1.3f);
            return true;
        }

        /// <summary>
        /// Clears and rebuilds the frame's sea ripples from live splashes, dropping expired ones.
        /// Update also calls this while ripples remain, so the list is emptied on the frame after
        /// the last splash ends. Radius is half the tile size in pixels, and splashes past
        /// MaxRipples wait.
        /// </summary>
        void PublishSplashes(float now, float unitPx)
        {
            SeaSky.Ripples.Clear();
            splashes.RemoveAll(s => s.tile == null || !SplashAt(now - s.at, out _, out _));
            foreach ((SkillTreeTile tile, float at) in splashes)
            {
                if (SeaSky.Ripples.Count >= SeaSky.MaxRipples)
                    return;
                SplashAt(now - at, out float front, out float strength);
                SeaSky.Ripples.Add(new SeaSky.Ripple
                {
                    screen = (Vector2)tile.Rt.position,
                    radiusPx = SkillTreeLayout.TileSizeFor(tile.Node) * 0.5f * unitPx,
                    front = front,
                    strength = strength,
                });
            }
        }

        /// <summary>
        /// Drops all splashes, swells and published ripples together.
        /// </summary>
        void EndSplashes()
        {
            splashes.Clear();
            riftSwells.Clear();
            SeaSky.Ripples.Clear();
        }

        /// <summary>
        /// Disabling the screen clears the ripples it published.
        /// </summary>
        void OnDisable()
        {
            EndSplashes();
        }

        /// <summary>
        /// Yields the non-empty node ids, lazily, for the achievement check.
        /// </summary>
        static IEnumerable<string> TreeIds(SkillTreeAsset tree)
        {
            if (tree == null || tree.nodes == null)
                yield break;
            foreach (SkillNode node in tree.nodes)
            {
                if (node != null && !string.IsNullOrEmpty(node.id))
                    yield return node.id;
            }
        }

        /// <summary>
        /// before is the cached pre-buy save; save is a fresh disk copy that the buy changes. The
        /// cost and the how-to flags are read before TryBuy, since the buy changes what they depend
        /// on. A failed buy or save plays the denied sound; on a failed save, Refresh reloads the
        /// disk copy, which does not have the buy.
        /// </summary>
        void Buy()
        {
            if (selectedId == null)
                return;
            if (RiftNotArrived(selectedId))
                return;
            SaveData before = Current;
            SaveData save = SaveStore.Load(SaveStore.DefaultPath);
            RankCost? cost = SkillTree.NextCost(tree, save, selectedId);
            bool showHowTo = !HowToQuiet && SpecHowToCard.ShowsFor(tree.Find(selectedId), save);
            bool showReinforce = !HowToQuiet && SpecHowToCard.ShowsForReinforce(tree.Find(selectedId), save);
            if (!SkillTree.TryBuy(tree, save, selectedId))
            {
                SoundKit.SkillDenied();
                return;
            }
            // Seen-hint marks go into the same save, so they are written with the buy.
            if (showHowTo)
                save.hintsSeen.Add("spec_howto");
            if (showReinforce)
                save.hintsSeen.Add("reinforce_howto");
            if (!SaveStore.Save(SaveStore.DefaultPath, save))
            {
                SoundKit.SkillDenied();
                Refresh(true);
                modal.Notice(CouldNotSaveBuy);
                return;
            }

            SoundKit.SkillBought();
            Playtest.Buy(selectedId, save.NodeRanks(selectedId), save.basicPoints, save.clearPoints, save.perfectPoints);
            HintBought();
            SkillNode node = tree.Find(selectedId);
            Achievements.Grant(Achievements.ForPurchase(save, selectedId, save.NodeRanks(selectedId),
                node != null ? node.MaxRanks : int.MaxValue, id => tree.Find(id) != null, TreeIds(tree)));

            // A maxed node is deselected, closing its card on the repaint. held takes the written
            // save so Current needs no reload.
            string bought = selectedId;
            if (State(tree, save, bought) == NodeState.Maxed)
                selectedId = null;
            held = save;
            heldPath = SaveStore.DefaultPath;
            RiftOpenBegin(before, save);
            // Repaints without snapping the purses, which then count down from their old shown
            // values.
            Repaint(save, false);
            SetPoints(save, true);
            // A tag that is up is rebuilt so it shows the new price.
            if (hoverOwner != null && hoverTag.activeSelf)
                ShowTag(hoverOwner);
            if (cost.HasValue)
                FloatCost(cost.Value);

            // The bought tile gets a rift ripple, or else a stamp and splash unless the lab owns
            // the effects. Tiles newly shown by this buy get a flow ripple, except rift tiles
            // still arriving.
            foreach (SkillTreeTile tile in tiles)
            {
                string id = tile.Node.id;
                if (id == bought)
                {
                    if (!RiftRipple(tile, false) && !LabOwnsBuyFx)
                    {
                        tile.Stamp();
                        splashes.Add((tile, VisualClock.Now));
                    }
                }
                else if (flow != null && !LabOwnsBuyFx && !Shown(tree, before, id) && Shown(tree, save, id) && !tile.arriving)
                {
                    flow.Ripple(id);
                }
            }
            if (lab != null)
                LabBought(bought, before, save);

            // The empty tween works as a timer, opening the card HowToDelay seconds later.
            if (showHowTo && howTo != null)
                Tween.Run(HowToDelay, _ => { }, null, 0f, () => howTo.Open(), false);
            if (showReinforce && howTo != null)
                Tween.Run(HowToDelay, _ => { }, null, 0f, () => howTo.OpenReinforce(), false);
        }

        /// <summary>
        /// Uses the purse matching the cost's currency, Basic by default. The label falls with
        /// OutCubic and stays opaque for the first half, then fades: at k 0.75 alpha is 0.5. It is
        /// destroyed at the end.
        /// </summary>
        void FloatCost(RankCost cost)
        {
            Text purse = cost.kind == CostKind.Clear ? clearPts : cost.kind == CostKind.Perfect ? perfectPts : basicPts;
            if (purse == null)
                return;
            GameObject go = new GameObject("Cost", typeof(RectTransform));
            go.transform.SetParent(purse.transform, false);
            Text label = go.AddComponent<Text>();
            label.font = purse.font;
            label.fontSize = purse.fontSize;
            label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            label.text = "-" + Loc.Number(cost.amount);
            Color colour = SkillTreeLayout.CostColor(cost.kind);
            RectTransform rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(80f, 16f);
            Tween.Run(CostFloatSeconds, k =>
            {
                if (label == null)
                    return;
                rt.anchoredPosition = new Vector2(0f, -CostFloatDrop * Ease.OutCubic(k));
                label.color = new Color(colour.r, colour.g, colour.b, k < 0.5f ? 1f : 1f - (k - 0.5f) * 2f);
            }, t => t, 0f, () =>
            {
                if (label != null)
                    Destroy(label.gameObject);
            }, false);
        }

        /// <summary>
        /// The panel's size in canvas units.
        /// </summary>
        Vector2 ViewSize()
        {
            return ((RectTransform)panel.transform).rect.size;
        }

        /// <summary>
        /// Rebuilds the levels when the canvas scale changes. Once fitted, zoom snaps to the
        /// nearest new level: with levels {1, 1.5, 2}, zoom 1.4 becomes 1.5.
        /// </summary>
        void EnsureLevels()
        {
            float scale = canvasRef != null ? canvasRef.scaleFactor : 1f;
            if (levels != null && Mathf.Abs(scale - levelsScale) < 0.0001f)
                return;
            levelsScale = scale;
            levels = SkillTreeView.ZoomLevels(scale, 2f);
            if (!fitted || content == null)
                return;
            float best = levels[0];
            foreach (float level in levels)
            {
                if (Mathf.Abs(level - zoom) < Mathf.Abs(best - zoom))
                    best = level;
            }
            zoom = best;
            content.localScale = new Vector3(zoom, zoom, 1f);
        }

        /// <summary>
        /// Takes the fit zoom from Focus, capped by maxZoom and the top level, and passes it plus
        /// 0.001 to Step with direction -1 to pick a level. pan = -bounds.center * z, clamped, so a
        /// centre of (300, 0) at z 1.5 gives (-450, 0). A fresh panToken cancels older tweens; the
        /// tween lerps zoom and pan and sets the exact zoom at the end.
        /// </summary>
        void FocusOn(Rect bounds, float maxZoom, bool instant = false)
        {
            EnsureLevels();
            Vector2 view = ViewSize();
            Vector2 centre = Vector2.zero;
            float fit = SkillTreeLayout.Focus(bounds, view, centre, levels[0], Mathf.Min(maxZoom, levels[levels.Length - 1])).Item2;
            float z = SkillTreeView.Step(levels, fit + 0.001f, -1);
            Vector2 pan = centre - bounds.center * z;
            pan = SkillTreeView.ClampPan(pan, z, chartBounds, ViewSize());
            int token = ++panToken;
            if (instant)
            {
                zoom = z;
                content.localScale = new Vector3(zoom, zoom, 1f);
                content.anchoredPosition = pan;
                return;
            }
            Vector2 pan0 = content.anchoredPosition;
            float z0 = zoom;
            RectTransform c = content;
            Tween.Run(FocusSeconds, k =>
            {
                if (c == null || token != panToken)
                    return;
                zoom = Mathf.Lerp(z0, z, k);
                c.localScale = new Vector3(zoom, zoom, 1f);
                c.anchoredPosition = Vector2.Lerp(pan0, pan, k);
            }, null, 0f, () =>
            {
                if (c == null || token != panToken)
                    return;
                zoom = z;
                c.localScale = new Vector3(zoom, zoom, 1f);
            }, false);
        }

        /// <summary>
        /// True only when the pointer is on the map and the topmost hit is the backdrop, or
        /// something inside the content that is neither a tile nor a selectable. Used for the grab
        /// cursor and to mark presses on empty chart.
        /// </summary>
        bool OverEmptyChart(Vector2 screen)
        {
            EventSystem es = EventSystem.current;
            if (es == null || backdropGo == null || !PointerOnMap(screen))
                return false;
            if (chartPtr == null || chartEs != es)
            {
                chartPtr = new PointerEventData(es);
                chartEs = es;
            }
            chartPtr.position = screen;
            chartHits.Clear();
            es.RaycastAll(chartPtr, chartHits);
            if (chartHits.Count == 0)
                return false;
            Transform top = chartHits[0].gameObject.transform;
            if (top == backdropGo.transform)
                return true;
            return top.IsChildOf(content)
                && top.GetComponentInParent<SkillTreeTile>() == null
                && top.GetComponentInParent<Selectable>() == null;
        }

        /// <summary>
        /// The pointer is off the map while the respec card is up or over the respec button, the
        /// purses, the doors, the open card or its tab. The camera is null for overlay canvases.
        /// </summary>
        bool PointerOnMap(Vector2 screen)
        {
            if (RespecOpen)
                return false;
            Camera cam = canvasRef != null && canvasRef.renderMode != RenderMode.ScreenSpaceOverlay ? canvasRef.worldCamera : null;
            if (respecCorner != null && respecCorner.activeSelf
                && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)respecCorner.transform, screen, cam))
                return false;
            if (purses != null && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)purses.transform, screen, cam))
                return false;
            if (doors != null && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)doors.transform, screen, cam))
                return false;
            if (modal != null && modal.Open)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)modal.Root.transform, screen, cam)
                    || (modal.Tab.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(modal.Tab, screen, cam)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs each frame: tag cleanup, teardown while hidden, the deferred card pan, first fit,
        /// timers, keyboard, mouse, clamp and snap, and the ripple and lab publishing, in that
        /// order.
        /// </summary>
        void Update()
        {
            if (hoveredId != null && (hoverOwner == null || !hoverOwner.isActiveAndEnabled))
                HideTag();

            // While the panel is hidden, the respec card closes instantly and splashes, swells and
            // any rift open are ended.
            if (panel == null || !panel.activeInHierarchy)
            {
                if (respecRoot != null && respecRoot.activeSelf)
                    CloseRespec(true);
                if (splashes.Count > 0 || SeaSky.Ripples.Count > 0)
                    EndSplashes();
                RiftOpenEnd();
                riftSwells.Clear();
                return;
            }

            if (clearPending != null && Time.unscaledTime >= clearAt)
            {
                SkillNode node = clearPending;
                clearPending = null;
                if (selectedId == node.id)
                    ClearCardOff(node);
            }

            if (modal == null || tree == null || content == null)
                return;

            EnsureLevels();
            Vector2 view = ((RectTransform)panel.transform).rect.size;
            // Fits once the panel has a real size. Zoom is the first level when that is 1 or the
            // only level, else Step(levels, 0.999, 1). The pan frames the tree's frontier, which
            // takes the hint node when a hint is set, and the bumped panToken cancels older
            // tweens.
            if (!fitted && ++framesShown >= 2 && view.x > 1f && view.y > 1f)
            {
                fitted = true;
                levels = SkillTreeView.ZoomLevels(canvasRef != null ? canvasRef.scaleFactor : 1f, 2f);
                zoom = Mathf.Abs(levels[0] - 1f) < 0.0001f || levels.Length == 1 ? levels[0] : SkillTreeView.Step(levels, 0.999f, 1);
                content.localScale = new Vector3(zoom, zoom, 1f);
                SaveData save = Current;
                string hintNode = hintAt > 0f ? HintNodeFor(tree, save, out _) : null;
                panToken++;
                content.anchoredPosition = SkillTreeView.ClampPan(-SkillTreeView.Frontier(tree, save, hintNode) * zoom, zoom, chartBounds, view);
                lastPan = content.anchoredPosition;
                lastSeaZoom = zoom;
                ViewChanged?.Invoke(lastPan, zoom);
            }

            float now = VisualClock.Now;
            TickHint();
            flow?.Tick();
            if (riftOpenT >= 0f)
                RiftOpenTick();

            float scale = canvasRef != null ? canvasRef.scaleFactor : 1f;
            float unitPx = zoom * scale;
            foreach (SkillTreeTile tile in tiles)
                tile.Breathe(now, unitPx);
            PlaceModal();

            // Keys are ignored while typing. Tab or ] steps forward, and Shift+Tab or [ steps
            // back.
            Keyboard kb = InputGate.Typing ? null : Keyboard.current;
            if (kb != null && !RespecOpen
                && (kb.tabKey.wasPressedThisFrame || kb.rightBracketKey.wasPressedThisFrame || kb.leftBracketKey.wasPressedThisFrame))
            {
                int step = kb.leftBracketKey.wasPressedThisFrame || kb.shiftKey.isPressed ? -1 : 1;
                List<string> hubs = SkillTreeMap.ShownHubs(tree, Current, hubIds);
                // Wraps through the shown hubs: with 3 hubs and no index yet, back gives (0 - 1 +
                // 3) % 3 = 2 and forward gives (-1 + 1 + 3) % 3 = 0.
                hubIndex = ((hubIndex < 0 && step < 0 ? 0 : hubIndex) + step + hubs.Count) % hubs.Count;
                Vector2 home = SkillTreeIslands.HomeOf(tree);
                Rect frame = SkillTreeIslands.FrameOf(tree.nodes, hubs[hubIndex], home);
                Vector2 size = ViewSize();
                // A hub frame larger than the view becomes a view-sized rect around the hub's
                // centre, so focusing does not zoom out to fit it.
                if (frame.width > size.x || frame.height > size.y)
                {
                    Vector2 centre = SkillTreeMap.CentreOf(tree, hubs[hubIndex]);
                    frame = new Rect(centre - size * 0.5f, size);
                }
                LeaveCard();
                FocusOn(frame, 1f, false);
            }

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 pos = mouse.position.ReadValue();
                // Converts screen pixels to canvas units, so the chart tracks the pointer
                // one-to-one at any canvas scale.
                float perPx = 1f / Mathf.Max(scale, 0.001f);

                if (mouse.leftButton.wasPressedThisFrame)
                {
                    pressAt = pos;
                    dragging = false;
                    panAtPress = content.anchoredPosition;
                    pressOnMap = PointerOnMap(pos);
                    pressOnEmpty = OverEmptyChart(pos);
                }
                // A press becomes a drag only once it began on the map and passes IsDrag's
                // threshold. Starting a drag cancels tweens and drops the tag and a beside-node
                // card.
                if (pressOnMap && mouse.leftButton.isPressed && !dragging && SkillTreeView.IsDrag(pressAt, pos))
                {
                    dragging = true;
                    panToken++;
                    HideTag();
                    LeaveCard();
                }
                if (dragging && mouse.leftButton.isPressed)
                    content.anchoredPosition = panAtPress + (pos - pressAt) * perPx;
                // A release stamps dragEndedAt only if it dragged, for JustDragged.
                if (mouse.leftButton.wasReleasedThisFrame)
                {
                    dragEndedAt = dragging ? Time.unscaledTime : -1f;
                    pressOnEmpty = false;
                }

                // Middle-button panning moves by the mouse delta every frame and cancels tweens.
                if (mouse.middleButton.isPressed && !RespecOpen)
                {
                    panToken++;
                    Vector2 delta = mouse.delta.ReadValue();
                    content.anchoredPosition += delta * perPx;
                    if (delta != Vector2.zero)
                        LeaveCard();
                }

                bool holdingChart = mouse.leftButton.isPressed && pressOnEmpty;
                if (DragLive || holdingChart || mouse.middleButton.isPressed)
                    PixelCursor.Want(PixelCursor.Kind.Hold);
                else if (!mouse.leftButton.isPressed && OverEmptyChart(pos))
                    PixelCursor.Want(PixelCursor.Kind.Grab);

                float wheel = mouse.scroll.ReadValue().y;
                // The accumulator is emptied before counting when the wheel resumes after 0.25 s
                // idle.
                if (Mathf.Abs(wheel) > 0.01f && Time.unscaledTime - scrollAt > 0.25f)
                    scrollAcc = 0f;
                if (Mathf.Abs(wheel) > 0.01f)
                    scrollAt = Time.unscaledTime;
                int notches = SkillTreeView.TakeNotches(ref scrollAcc, wheel);
                if (notches != 0 && PointerOnMap(pos))
                {
                    panToken++;
                    Camera cam = canvasRef != null && canvasRef.renderMode != RenderMode.ScreenSpaceOverlay ? canvasRef.worldCamera : null;
                    RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)panel.transform, pos, cam, out Vector2 local);
                    // Zooms about the pointer: the content point under it keeps its screen place.
                    // With local (100, 0), pan (0, 0) and zoom 1, the anchor is (100, 0); at zoom
                    // 2 the pan becomes (-100, 0). During a drag the press origin shifts by the
                    // same amount, so the drag stays continuous.
                    Vector2 anchor = (local - content.anchoredPosition) / zoom;
                    zoom = SkillTreeView.Step(levels, zoom, notches > 0 ? 1 : -1);
                    content.localScale = new Vector3(zoom, zoom, 1f);
                    Vector2 before = content.anchoredPosition;
                    content.anchoredPosition = local - anchor * zoom;
                    if (dragging)
                        panAtPress += content.anchoredPosition - before;
                }
            }

            // Clamps the pan and then rounds it to whole screen pixels: at scale 2, 10.3 units is
            // 20.6 px, which rounds to 21 px, or 10.5 units.
            content.anchoredPosition = SkillTreeView.ClampPan(content.anchoredPosition, zoom, chartBounds, ((RectTransform)panel.transform).rect.size);
            Vector2 px = content.anchoredPosition * scale;
            content.anchoredPosition = new Vector2(Mathf.Round(px.x), Mathf.Round(px.y)) / Mathf.Max(scale, 0.001f);
            // Reports the view only when pan or zoom changed since the last report.
            if (content.anchoredPosition != lastPan || zoom != lastSeaZoom)
            {
                lastPan = content.anchoredPosition;
                lastSeaZoom = zoom;
                ViewChanged?.Invoke(lastPan, zoom);
            }

            // Splashes run first because they rebuild the ripple list; swells are then appended.
            if (splashes.Count > 0 || SeaSky.Ripples.Count > 0)
                PublishSplashes(now, zoom * scale);
            if (riftSwells.Count > 0)
                RiftSwells(now, zoom * scale);
            if (TreeLab.Look != 0 || lab != null)
                LabTick(now, zoom * scale);
        }

        bool LabOwnsBuyFx
        {
            get { return lab != null && lab.OwnsBuyFx; }
        }

        /// <summary>
        /// Rebuilds the lab when TreeLab.Look changes. The old lab is destroyed and tile lab
        /// offsets reset, then the new lab's root is placed at the Links sibling index in the
        /// content, given to the map, and built over the tiles. A null lab leaves none.
        /// </summary>
        void LabEnsure()
        {
            if (labLook == TreeLab.Look)
                return;
            labLook = TreeLab.Look;
            if (lab != null)
            {
                lab.Destroy();
                lab = null;
                foreach (SkillTreeTile tile in tiles)
                {
                    tile.LabOffset = Vector2.zero;
                    tile.LabPlace();
                }
            }
            if (labRoot != null)
            {
                Destroy(labRoot);
                labRoot = null;
            }
            lab = TreeLab.Make(labLook);
            if (lab == null || content == null)
            {
                lab = null;
                return;
            }
            labRoot = new GameObject("TreeLab", typeof(RectTransform));
            labRoot.transform.SetParent(content, false);
            RectTransform rt = (RectTransform)labRoot.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            Transform links = content.Find("Links");
            if (links != null)
                labRoot.transform.SetSiblingIndex(links.GetSiblingIndex());
            map?.Adopt(labRoot);
            lab.Build(rt, content, tree, tiles);
        }

        /// <summary>
        /// Ensures the lab for the current look, then lets it style the save and each tile.
        /// </summary>
        void LabApply(SaveData save)
        {
            LabEnsure();
            if (lab == null)
                return;
            lab.Apply(save);
            foreach (SkillTreeTile tile in tiles)
                lab.Style(tile, save);
        }

        /// <summary>
        /// Skips rift buys. Collects the non-rift tiles this buy newly showed, other than the
        /// bought one, and tells the lab, flagging Unlock nodes.
        /// </summary>
        void LabBought(string bought, SaveData before, SaveData save)
        {
            if (lab == null || SkillTreeRift.IsId(bought))
                return;
            SkillTreeTile boughtTile = TileOf(bought);
            if (boughtTile == null)
                return;
            labOpened.Clear();
            foreach (SkillTreeTile tile in tiles)
            {
                if (tile.Node.id != bought && !SkillTreeRift.Is(tile.Node)
                    && !Shown(tree, before, tile.Node.id) && Shown(tree, save, tile.Node.id))
                    labOpened.Add(tile);
            }
            lab.Bought(boughtTile, labOpened, boughtTile.Node.role == NodeRole.Unlock);
        }

        /// <summary>
        /// A look change triggers Refresh, which rebuilds the lab through LabApply. The lab's look,
        /// frame number and sea are published to SeaSky. The visible rect is the view in content
        /// units: view (800, 600), pan (100, 0) and zoom 2 give min (-250, -150) and size (400,
        /// 300).
        /// </summary>
        void LabTick(float now, float unitPx)
        {
            if (labLook != TreeLab.Look)
                Refresh(true);
            if (lab == null)
                return;
            SeaSky.LabLook = labLook;
            SeaSky.LabLookFrame = Time.frameCount;
            SeaSky.LabSea = lab.Sea;
            Vector2 view = ViewSize();
            Vector2 pan = content.anchoredPosition;
            float z = Mathf.Max(zoom, 0.001f);
            TreeLab.Frame frame = new TreeLab.Frame
            {
                now = now,
                zoom = zoom,
                unitPx = unitPx,
                visible = new Rect((-view * 0.5f - pan) / z, view / z),
                hovered = hoverOwner != null && hoverOwner.isActiveAndEnabled ? hoverOwner : null,
                panel = (RectTransform)panel.transform,
            };
            lab.Tick(in frame);
        }
    }
}
