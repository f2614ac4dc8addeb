/*
 * Builds and drives a modal challenge picker for one level, made once by Build and then reused
 * through Open and Close. Build creates every widget up front: one list row per challenge
 * definition, plus a detail pane whose rule lines are pooled. Open stores the level, save and
 * turret count, creates a ChallengePick whose predicate allows play only for offers that are
 * offered on this level and open for the turrets owned, and then calls Refresh. Refresh rewrites
 * the whole view from that state and the save data. It runs on Open and again after each row
 * click, which only moves the highlight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Game;
using WaterTD.Localization;
using Loc = WaterTD.Localization.Loc;

namespace WaterTD.Meta
{
    /// <summary>The challenge picker for one level. A full-screen wash
    /// holds a centred panel with a corner close button, a header line,
    /// a rule, and a body split into a scrolling list of offers (left)
    /// and a detail pane (right). Each row shows the offer's icon, title,
    /// lock, multiplier and clear/perfect points; the highlighted row
    /// carries the selection ring and locked rows are drawn at half
    /// alpha. The detail pane lists the rules (helping ones green,
    /// hindering ones red), the reward, the one-time reward while not yet
    /// cleared, the clear/perfect status, and either the Play button or
    /// the lock reason. Play closes the picker and reports the pick;
    /// closing otherwise changes nothing.</summary>
    public class ChallengeModal
    {
        /// <summary>Panel and list dimensions.</summary>
        public const float Width = 600;
        public const float Height = 312;
        public const float ListWidth = 290;
        public const float RowHeight = 26;
        /// <summary>Fade-in time of the full-screen dim wash.</summary>
        public const float WashSeconds = 0.15f;

        /// <summary>
        /// Null until Build runs; IsOpen, ShowWash and Close all check for null before touching it.
        /// </summary>
        public GameObject Root { get; private set; }
        GameObject panel;
        ChallengeDef[] defs;
        Action<ChallengeDef> picked;
        /// <summary>
        /// Null until Open runs, and Refresh and the Play handler read it. Rows can only be clicked
        /// after Open, because Build leaves the root inactive.
        /// </summary>
        ChallengePick state;

        /// <summary>
        /// The open predicate built in Open reads these fields each time it is called, so they must
        /// hold this level's values before ChallengePick is constructed.
        /// </summary>
        int levelNumber, owned;
        LevelAsset level;
        SaveData save;

        /// <summary>
        /// Holds one entry per definition, in defs order; each row's index is its position in defs.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        Text header, dTitle, dReward, dOnce, dClear, dPerfect, confirmLabel;
        Image dIcon, dClearIcon, dPerfectIcon;
        Transform dRules;
        /// <summary>
        /// A pool of rule labels that grows to the largest rule count shown so far and never
        /// shrinks; Refresh hides the extra labels.
        /// </summary>
        readonly List<Text> ruleLines = new List<Text>();
        Button confirm, lockReason;

        /// <summary>True while the overlay owns the screen.</summary>
        public bool IsOpen => Root != null && Root.activeSelf && !HudSkin.Leaving(Root);

        /// <summary>
        /// Returns the modal with everything built but hidden and inactive; Open must be called
        /// before it is shown or clicked.
        /// </summary>
        public static ChallengeModal Build(Transform parent, ChallengeDef[] defs, Action<ChallengeDef> picked)
        {
            // A null defs array becomes empty, which gives no rows and a null highlighted
            // definition.
            var m = new ChallengeModal { defs = defs ?? Array.Empty<ChallengeDef>(), picked = picked };
            var root = new GameObject("ChallengeModal", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rt = (RectTransform)root.transform;
            // Stretches the root over the whole parent, and the wash image is a raycast target so
            // clicks cannot reach anything behind it.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            var wash = root.AddComponent<Image>();
            wash.color = HudSkin.Wash; wash.raycastTarget = true;
            m.Root = root;

            m.panel = HudSkin.Panel(root.transform, "Panel");
            var panelRt = (RectTransform)m.panel.transform;
            // The panel is centred on its own pivot and keeps the fixed Width by Height size.
            panelRt.pivot = panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.anchoredPosition = Vector2.zero;
            panelRt.sizeDelta = new Vector2(Width, Height);
            var col = m.panel.GetComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(10, 10, 8, 10);
            col.spacing = 6;
            col.childControlWidth = col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;

            // Corner X + header: level N on one line.
            m.header = HudSkin.Label(m.panel.transform, "", 16);
            HudSkin.CornerClose(m.panel.transform, () => m.Close()).GetComponent<ButtonFeel>().Back = true;
            LevelSelectPage.Rule(m.panel.transform);

            // Body — the list (left) and the detail pane (right).
            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(m.panel.transform, false);
            var hrow = body.AddComponent<HorizontalLayoutGroup>();
            hrow.spacing = 10;
            hrow.childControlWidth = hrow.childControlHeight = true;
            hrow.childForceExpandWidth = false;
            hrow.childForceExpandHeight = true;
            body.AddComponent<LayoutElement>().flexibleHeight = 1f;

            var list = ScrollList(body.transform);
            // Rows are created once here; Open never adds or removes them, it only hides offers
            // this level does not have.
            for (int i = 0; i < m.defs.Length; i++) m.rows.Add(m.MakeRow(list, i));

            var detail = Column(body.transform, "Detail", 5);
            detail.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var name = Line(detail.transform, "Name", 6);
            m.dIcon = HudSkin.IconCell(name, null);
            m.dTitle = HudSkin.Label(name, "", 16);
            m.dRules = Column(detail.transform, "Rules", 2).transform;
            var spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(detail.transform, false);
            spacer.AddComponent<LayoutElement>().flexibleHeight = 1f;
            m.dReward = HudSkin.Label(detail.transform, "", 16);
            m.dReward.color = HudSkin.Gold;
            // Added to the same parent as the reward label, right after it, so the one-time reward
            // line sits under the reward.
            m.dOnce = HudSkin.Label(m.dReward.transform.parent, "", 16);
            m.dOnce.color = HudSkin.Gold;
            var status = Line(detail.transform, "Status", 4);
            m.dClearIcon = LevelSelectPage.PointIcon(status, LevelSelectPage.HeaderPointSize);
            m.dClear = HudSkin.Label(status, "", 16);
            m.dPerfectIcon = LevelSelectPage.PointIcon(status, LevelSelectPage.HeaderPointSize);
            m.dPerfect = HudSkin.Label(status, "", 16);
            m.confirm = HudSkin.MenuButton(detail.transform, Loc.T("levels.play"),
                                           () => { if (!m.state.CanPlay) return; m.Close(); m.picked?.Invoke(m.state.HighlightedDef); });
            PlayIcon(m.confirm);
            m.confirmLabel = m.confirm.GetComponentInChildren<Text>(true);
            m.lockReason = LevelSelectPage.LockedPlank(detail.transform, "");

            // The modal stays inactive until Open fades it in.
            HudSkin.Hide(root); root.SetActive(false);
            return m;
        }

        /// <summary>Puts a play icon in front of the button's label.</summary>
        static void PlayIcon(Button b)
        {
            HudSkin.IconCell(b.transform, SpriteKeys.Ui("icon.play_s"));
            // Moves the label after the newly added icon so that, in the horizontal layout, the
            // icon comes first.
            b.GetComponentInChildren<Text>(true).transform.SetAsLastSibling();
            // Turning off forced width lets the icon and label keep their preferred widths instead
            // of splitting the button evenly.
            b.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
        }

        /// <summary>A masked, vertically scrolling list area of ListWidth.
        /// Returns the rows' parent.</summary>
        static Transform ScrollList(Transform body)
        {
            var areaGo = new GameObject("List", typeof(RectTransform));
            areaGo.transform.SetParent(body, false);
            var le = areaGo.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = ListWidth;
            le.flexibleHeight = 1f;
            areaGo.AddComponent<RectMask2D>();
            // This fully transparent image gives the area a raycast target, so wheel and drag
            // events over empty gaps still reach the ScrollRect.
            areaGo.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            var content = Column(areaGo.transform, "Rows", 4);
            var crt = (RectTransform)content.transform;
            // The content is anchored to the top and stretched across the width; the fitter below
            // sets its height from the rows, so it grows downward.
            crt.anchorMin = new Vector2(0, 1); crt.anchorMax = new Vector2(1, 1); crt.pivot = new Vector2(0.5f, 1);
            crt.anchoredPosition = Vector2.zero; crt.sizeDelta = Vector2.zero;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = areaGo.AddComponent<ScrollRect>();
            scroll.content = crt;
            scroll.viewport = (RectTransform)areaGo.transform;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the list from scrolling past its first or last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Scales each wheel step by the row height.
            scroll.scrollSensitivity = RowHeight;
            return content.transform;
        }

        /// <summary>
        /// A vertical group that stretches its children to full width and keeps each at its
        /// preferred height.
        /// </summary>
        static GameObject Column(Transform parent, string name, float spacing)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var g = go.AddComponent<VerticalLayoutGroup>();
            g.spacing = spacing;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = true;
            g.childForceExpandHeight = false;
            return go;
        }

        /// <summary>
        /// A horizontal group that keeps each child at its preferred size, aligned middle-left.
        /// </summary>
        static Transform Line(Transform parent, string name, float spacing)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var g = go.AddComponent<HorizontalLayoutGroup>();
            g.spacing = spacing;
            g.childAlignment = TextAnchor.MiddleLeft;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = g.childForceExpandHeight = false;
            return go.transform;
        }

        /// <summary>One offer row: icon · title · lock · multiplier, with
        /// the clear/perfect points at the right and the selection ring
        /// laid over it outside the layout. A real button (NoTint);
        /// clicking highlights the offer.</summary>
        Row MakeRow(Transform list, int i)
        {
            var def = defs[i];
            var row = new Row { index = i };
            var go = new GameObject("Row_" + def.id, typeof(RectTransform));
            go.transform.SetParent(list, false);
            var bg = go.AddComponent<Image>();
            bg.color = HudSkin.Recess;
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = RowHeight;
            var g = go.AddComponent<HorizontalLayoutGroup>();
            g.padding = new RectOffset(6, 6, 0, 0);
            g.spacing = 6;
            g.childAlignment = TextAnchor.MiddleLeft;
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = g.childForceExpandHeight = false;
            row.root = go;
            row.group = go.AddComponent<CanvasGroup>();
            var button = go.AddComponent<Button>();
            HudSkin.NoTint(button);
            button.targetGraphic = bg;
            button.onClick.AddListener(() =>
            {
                SoundKit.UiClick();
                // A locked offer can still be highlighted; Refresh then shows its lock reason
                // instead of the Play button.
                state.Highlight(i);
                Refresh();
            });

            HudSkin.IconCell(go.transform, SpriteKeys.Ui(def.icon));
            HudSkin.Label(go.transform, Challenges.Title(def), 16).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            row.lockIcon = HudSkin.IconCell(go.transform, SpriteKeys.Ui("icon.lock_s"));
            var mult = HudSkin.Label(go.transform, Challenges.Multiplier(def), 16);
            mult.color = HudSkin.Gold;
            row.clear = LevelSelectPage.PointIcon(go.transform, LevelSelectPage.HeaderPointSize);
            row.perfect = LevelSelectPage.PointIcon(go.transform, LevelSelectPage.HeaderPointSize);
            // The ring is stretched over the whole row and set to ignore layout, so the horizontal
            // group leaves it out of the row's sequence of cells.
            row.ring = LevelSelectPage.Ring(go.transform, Vector2.zero);
            var ringRt = (RectTransform)row.ring.transform;
            ringRt.anchorMin = Vector2.zero; ringRt.anchorMax = Vector2.one;
            ringRt.sizeDelta = Vector2.zero;
            row.ring.AddComponent<LayoutElement>().ignoreLayout = true;
            return row;
        }

        /// <summary>Open for one level: an offer is playable when it is
        /// offered on this level and open for the turrets owned. The
        /// current offer is highlighted when playable; if the highlight
        /// lands on an offer not offered here, it moves to the first one
        /// that is.</summary>
        public void Open(LevelAsset level, int levelNumber, SaveData save, ChallengeDef current, int turretsOwned)
        {
            // Assigned before the ChallengePick is built, because its constructor already calls
            // the predicate on current.
            this.level = level; this.save = save; owned = turretsOwned; this.levelNumber = levelNumber;
            state = new ChallengePick(defs, d => Challenges.OfferedOn(d, this.levelNumber) && Challenges.Open(d, owned), current);
            // ChallengePick falls back to index 0 when current is null or not playable, and that
            // offer may not be offered here. Example: defs are [A not offered, B offered] and
            // current is null, so the highlight starts on A and this loop moves it to B at index
            // 1. If no offer is offered here, the highlight stays put.
            if (state.HighlightedDef != null && !Challenges.OfferedOn(state.HighlightedDef, levelNumber))
                for (int i = 0; i < defs.Length; i++)
                    if (Challenges.OfferedOn(defs[i], levelNumber)) { state.Highlight(i); break; }
            header.text = Loc.F("challenge.header", ("n", levelNumber));
            // Makes the modal the last sibling so it draws above the rest of its parent's
            // children.
            Root.transform.SetAsLastSibling();
            ShowWash();
            HudSkin.Settle(panel, fade: true);
            Refresh();
        }

        /// <summary>Fades the overlay in over WashSeconds.</summary>
        public void ShowWash()
        {
            if (Root != null) HudSkin.FadeIn(Root, WashSeconds, liveAtOnce: true);
        }

        /// <summary>Leave without changing the pick.</summary>
        public void Close()
        {
            // Does not invoke the picked callback, so the caller's current pick stays as it was.
            if (Root != null) HudSkin.Leave(Root, null, 0.12f);
        }

        /// <summary>
        /// Recomputes every changing part of the view from the state, the level, the save data and
        /// the turret count; it creates nothing except extra rule labels.
        /// </summary>
        void Refresh()
        {
            var library = SpriteLibrary.Load();
            foreach (var row in rows)
            {
                var def = defs[row.index];
                // Offers not available on this level are hidden; locked
                // ones stay and are dimmed.
                bool on = Challenges.OfferedOn(def, levelNumber);
                // The active flag is compared before calling SetActive, so unchanged rows are not
                // toggled again.
                if (row.root.activeSelf != on) row.root.SetActive(on);
                bool open = Challenges.Open(def, owned);
                row.ring.SetActive(row.index == state.Highlighted);
                var lockCell = row.lockIcon.transform.parent.gameObject;
                // Hides or shows the lock icon's parent cell as a whole, so an open offer leaves
                // no gap in the row's layout.
                if (lockCell.activeSelf == open) lockCell.SetActive(!open);
                row.group.alpha = open ? 1f : 0.5f;
                // Clear and perfect marks are looked up in the save by level name and challenge
                // id.
                row.clear.sprite = LevelSelectPage.PointSprite(library, "clear", save.IsChallengeCleared(level.name, def.id));
                row.perfect.sprite = LevelSelectPage.PointSprite(library, "perfect", save.IsChallengePerfect(level.name, def.id));
            }

            var pick = state.HighlightedDef;
            bool onDef = pick != null;
            dIcon.enabled = onDef;
            if (onDef) dIcon.sprite = library.Resolve(SpriteKeys.Ui(pick.icon));
            string title = onDef ? Challenges.Title(pick) : "";
            dTitle.text = title;
            // A definition with null rules shows no rule lines.
            int lines = onDef && pick.rules != null ? pick.rules.Length : 0;
            while (ruleLines.Count < lines) ruleLines.Add(HudSkin.Label(dRules, "", 16));
            for (int i = 0; i < ruleLines.Count; i++)
            {
                bool on = i < lines;
                if (ruleLines[i].gameObject.activeSelf != on) ruleLines[i].gameObject.SetActive(on);
                if (on)
                {
                    ruleLines[i].text = Challenges.Rules(pick)[i];
                    // Rules that help are drawn in green and rules that hinder in red, based on
                    // the rule's index.
                    ruleLines[i].color = Challenges.RuleHelps(pick, i) ? HudSkin.GreenInk : HudSkin.RedInk;
                }
            }
            dReward.text = onDef ? Loc.F("challenge.reward", ("mult", Challenges.Multiplier(pick))) : "";
            bool cleared = onDef && save.IsChallengeCleared(level.name, pick.id);
            // Shown only for a highlighted offer that is not yet cleared, on a level with a
            // positive challengeReward. Example: with a reward of 50 the line appears until this
            // challenge is cleared, and with 0 it never appears.
            bool once = onDef && !cleared && level.challengeReward > 0;
            dOnce.gameObject.SetActive(once);
            if (once) dOnce.text = Loc.F("challenge.once", ("n", Loc.Number(level.challengeReward)));
            bool perfected = onDef && save.IsChallengePerfect(level.name, pick.id);
            dClearIcon.sprite = LevelSelectPage.PointSprite(library, "clear", cleared);
            dPerfectIcon.sprite = LevelSelectPage.PointSprite(library, "perfect", perfected);
            dClear.text = Loc.T(cleared ? "challenge.cleared" : "challenge.not_cleared");
            dClear.color = cleared ? HudSkin.BlueInk : HudSkin.InkSoft;
            dPerfect.text = Loc.T(perfected ? "challenge.perfected" : "challenge.not_perfected");
            dPerfect.color = perfected ? HudSkin.Gold : HudSkin.InkSoft;

            // Play and the lock reason never show together. With no highlighted offer, both are
            // hidden.
            bool canPlay = state.CanPlay;
            confirm.gameObject.SetActive(canPlay);
            if (canPlay) confirmLabel.text = Loc.F("challenge.play", ("name", title));
            lockReason.gameObject.SetActive(onDef && !canPlay);
            if (onDef && !canPlay) lockReason.GetComponentInChildren<Text>().text = Challenges.LockReason(pick);
        }

        /// <summary>
        /// Holds the widgets of one row that Refresh updates; index points back into defs.
        /// </summary>
        sealed class Row
        {
            public int index;
            public GameObject root;
            public GameObject ring;
            public Image lockIcon;
            public Image clear;
            public Image perfect;
            public CanvasGroup group;
        }
    }
}
