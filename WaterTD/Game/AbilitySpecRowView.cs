using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Localization;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    // A row of slots, one per ability of the selected tower. A slot whose ability has more than one spec
    // to choose from lights up with a swap mark; pressing it (or its ability key while editing) raises a
    // card listing that ability's specs, the current one highlighted, and choosing a row hands its node id
    // to the pick callback. Only one card is open at a time, and a click anywhere else shuts it.
    public class AbilitySpecRowView
    {
        public const int SlotPx = 28;
        public const int IconPx = 16;
        public const int Gap = 16;

        // Spacing between the row's slots.
        public const int Pitch = 3;

        // The card an open slot raises: its ability's specs, one row each, current one highlighted.
        public const int CardWidth = 196;
        public const int RowHeight = 26;
        public const int CardSlotPx = 24;

        readonly List<Image> plates = new List<Image>();
        readonly List<Image> icons = new List<Image>();
        readonly List<string> iconKeys = new List<string>();
        readonly List<Text> keys = new List<Text>();
        readonly List<GameObject> marks = new List<GameObject>();
        readonly List<AbilitySpecOption> cardOptions = new List<AbilitySpecOption>();

        // The spec options per slot, as read on the last refresh.
        readonly List<List<AbilitySpecOption>> owned = new List<List<AbilitySpecOption>>();

        // The buttons of the open card's rows.
        readonly List<Button> cardButtons = new List<Button>();
        GameObject card;
        int cardFor = -1;
        LayoutElement gapElement;
        int keybindsVersion = -1;
        Transform cardLayer;
        Func<AbilityKind, List<AbilitySpecOption>> options;
        Action<string> onPick;
        AbilityController abilities;
        bool editing;
        string layout;

        public GameObject Root { get; private set; }

        public int SlotCount => icons.Count;
        /// <summary>
        /// Only the first four slots have a label, so later ones read as "".
        /// </summary>
        public string HotkeyOf(int i) => keys[i] != null ? keys[i].text : "";

        /// <summary>The icon key the slot's glyph was drawn from.</summary>
        public string IconKeyOf(int i) => iconKeys[i];

        /// <summary>Whether the swap mark is lit on a slot - only ones with a choice to make light it.</summary>
        public bool HasSwapMark(int i) => marks[i].activeSelf;
        public bool SlotShown(int i) => plates[i].gameObject.activeSelf;
        public bool CardOpen => card != null;
        public int CardRows => cardOptions.Count;
        public bool RowActive(int r) => cardOptions[r].active;

        static readonly string[] Hotkeys = { "Q", "W", "E", "R" };

        static readonly KeyAction[] KeyActions = { KeyAction.Ability1, KeyAction.Ability2, KeyAction.Ability3, KeyAction.Ability4 };

        /// <summary>The art an ability's spec slot uses: the key's <c>_s</c> variant.</summary>
        public static string SmallIcon(AbilityDefinition d) => d.iconKey + "_s";

        /// <summary>
        /// Makes a slot per ability of the controller. <paramref name="specOptions"/> reads one kind's specs,
        /// and <paramref name="pick"/> receives the node id of a chosen spec.
        /// </summary>
        public void Build(Transform parent, AbilityController controller, Func<AbilityKind, List<AbilitySpecOption>> specOptions, Action<string> pick)
        {
            abilities = controller;
            options = specOptions;
            onPick = pick;

            // The card is parented to the root canvas so it draws above the rest of the HUD.
            var host = parent.GetComponentInParent<Canvas>();
            // Without a canvas above it, the card falls back to the row's own parent.
            cardLayer = host != null ? host.rootCanvas.transform : parent;

            // Hidden together with the row, until a tower actually has something to choose between.
            gapElement = new GameObject("AbilitySpecGap", typeof(RectTransform)).AddComponent<LayoutElement>();
            gapElement.transform.SetParent(parent, false);
            gapElement.minWidth = gapElement.preferredWidth = 10f;

            Root = new GameObject("AbilitySpecRow", typeof(RectTransform));
            Root.transform.SetParent(parent, false);

            var row = Root.AddComponent<HorizontalLayoutGroup>();
            row.spacing = Pitch;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            row.childControlWidth = row.childControlHeight = true;
            row.childAlignment = TextAnchor.MiddleCenter;

            // With no controller, the row stays empty and Refresh never runs.
            if (controller == null) return;
            for (int i = 0; i < controller.Abilities.Count; i++)
                MakeSlot(i, controller.Abilities[i].Definition);
            Refresh(controller);
        }

        void MakeSlot(int index, AbilityDefinition def)
        {
            // Slots past the fourth are named by their index.
            var go = new GameObject("SpecSlot_" + (index < Hotkeys.Length ? Hotkeys[index] : index.ToString()), typeof(RectTransform));
            go.transform.SetParent(Root.transform, false);

            var plate = go.AddComponent<Image>();
            plate.sprite = HudSkin.NineSlice(SpriteKeys.Ui("slot"), 5f);
            plate.type = Image.Type.Sliced;
            plate.pixelsPerUnitMultiplier = 1f;
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = le.preferredWidth = le.minWidth = SlotPx;

            var button = go.AddComponent<Button>();
            HudSkin.NoTint(button);
            button.targetGraphic = plate;
            button.transition = Selectable.Transition.None;
            // index is a parameter, so each slot's listener keeps its own value.
            button.onClick.AddListener(() => Open(index));
            go.AddComponent<ButtonFeel>().SpriteStates = false;
            plates.Add(plate);

            Image icon = Child(go.transform, "Icon", IconPx, IconPx, new Vector2(0.5f, 0.5f), Vector2.zero);
            icons.Add(icon);
            // SmallIcon never yields "", so the first Refresh always draws the icon.
            iconKeys.Add("");
            Text key = null;

            // Only the first four slots get a label, but keys still gets a null entry so its
            // indices line up with the other lists.
            if (index < Hotkeys.Length)
            {
                // The slot's hotkey, in its top-left corner.
                key = HudSkin.Label(go.transform, AbilityBarView.CornerFor(index), 16);
                key.raycastTarget = false;
                var rt = key.rectTransform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(3f, -1f);
                rt.sizeDelta = new Vector2(8f, 10f);
                PixelOutline.On(key, HudSkin.Recess);
            }
            keys.Add(key);

            Image mark = Child(go.transform, "SwapMark", 7, 7, new Vector2(1f, 0f), new Vector2(-5.5f, 5.5f));
            mark.sprite = HudSkin.IconSprite(SpriteKeys.Ui("swap_mark"));
            mark.gameObject.SetActive(false);
            marks.Add(mark.gameObject);

            // The hint is read on hover, so it reflects the latest refresh.
            HoverName.Add(go, () => HintFor(index), false);
        }

        static Image Child(Transform parent, string name, int w, int h, Vector2 anchor, Vector2 at)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var le = go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            var im = go.AddComponent<Image>();
            im.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = at;
            return im;
        }

        /// <summary>What naming a slot says: the ability it holds, and its spec when one is chosen.</summary>
        public string HintFor(int i)
        {
            if (abilities == null || i >= abilities.Abilities.Count) return "";
            string name = Roster.Title(abilities.Abilities[i].Definition.kind);
            // Before the first refresh there are no options, so only the bare name shows.
            if (i >= owned.Count) return name;
            foreach (var o in owned[i])
                if (o.active && !o.plain) return Loc.F("hud.ability_spec.hint", ("ability", name), ("spec", SpecName(o.nodeId)));
            return name;
        }

        /// <summary>The upper-case localised name of a spec node.</summary>
        static string SpecName(string nodeId) => Loc.Upper(Loc.T("node." + nodeId + ".name"));

        List<AbilitySpecOption> Options(AbilityKind kind)
        {
            if (options == null) return new List<AbilitySpecOption>();
            // Both a null callback and a null result become an empty list, which counts as no
            // choice.
            return options(kind) ?? new List<AbilitySpecOption>();
        }

        /// <summary>Re-reads each slot's icon, lock state and spec options, and shows the row only where there is a choice.</summary>
        public void Refresh(AbilityController controller)
        {
            if (controller == null) return;
            abilities = controller;
            bool anyChoice = false;
            // Slots are made only in Build. Abilities past the slot count are ignored here, as are
            // slots past the ability count.
            int n = Mathf.Min(icons.Count, controller.Abilities.Count);
            for (int i = 0; i < n; i++)
            {
                var def = controller.Abilities[i].Definition;

                // The icon is redrawn only when its key changes.
                while (owned.Count <= i) owned.Add(new List<AbilitySpecOption>());
                // The list is replaced, not edited, so a card's copy in cardOptions is left alone.
                owned[i] = Options(def.kind);
                string small = SmallIcon(def);
                if (small != iconKeys[i])
                {
                    iconKeys[i] = small;
                    icons[i].sprite = HudSkin.IconSprite(small);
                    HudSkin.CentreArt(icons[i]);
                }
                bool locked = controller.KindLocked(def.kind);
                icons[i].color = locked ? HudSkin.IconLocked : Color.white;
                if (keys[i] != null) keys[i].color = locked ? HudSkin.InkSoft : HudSkin.Ink;

                // A choice needs more than one spec and an unlocked ability.
                bool choice = !locked && owned[i].Count >= 2;
                if (marks[i].activeSelf != choice) marks[i].SetActive(choice);
                // The whole slot hides, not just its mark, so SlotShown always matches HasSwapMark
                // after a refresh.
                if (plates[i].gameObject.activeSelf != choice) plates[i].gameObject.SetActive(choice);
                anyChoice |= choice;
            }
            // The row and its gap only show when at least one slot has a choice.
            if (gapElement != null && gapElement.gameObject.activeSelf != anyChoice) gapElement.gameObject.SetActive(anyChoice);
            if (Root != null && Root.activeSelf != anyChoice) Root.SetActive(anyChoice);
        }

        /// <summary>
        /// Cards can only be opened while editing; leaving editing shuts any open card.
        /// </summary>
        public void SetEditing(bool on)
        {
            editing = on;
            if (!on) Close();
        }

        /// <summary>Raises a card off a slot, or shuts it off the same one.</summary>
        /// <remarks>
        /// Only one card is ever open. Nothing opens when not editing, when the ability is locked, or when
        /// it has fewer than two specs.
        /// </remarks>
        public void Open(int i)
        {
            // This is read before Close resets cardFor, so opening the open slot shuts it.
            bool reopen = cardFor == i;
            Close();
            // Close has already run, so even a refused open shuts whatever card was up.
            if (reopen || !editing || abilities == null || i < 0 || i >= abilities.Abilities.Count) return;

            AbilityKind kind = abilities.Abilities[i].Definition.kind;
            // i >= owned.Count holds only before the first refresh.
            if (abilities.KindLocked(kind) || i >= owned.Count) return;
            var opts = owned[i];

            // One entry is no choice to be made.
            if (opts.Count < 2) return;
            cardFor = i;
            // The options are copied, so the open card's rows stay as they were shown.
            cardOptions.AddRange(opts);
            BuildCard(i, kind);
        }

        public void Close()
        {
            if (card != null)
            {
                // Destroy is deferred to the end of the frame in play; outside play only
                // DestroyImmediate applies. card is nulled below either way, so CardOpen turns
                // false at once.
                if (Application.isPlaying) UnityEngine.Object.Destroy(card);
                else UnityEngine.Object.DestroyImmediate(card);
            }
            card = null;
            cardFor = -1;
            cardOptions.Clear();
            cardButtons.Clear();
        }

        /// <summary>Picks the open card's row: emits its node and shuts the card, exactly as a click does.</summary>
        public void ClickRow(int r)
        {
            if (!CardOpen || r < 0 || r >= cardOptions.Count) return;
            // The node is read before Close clears cardOptions.
            string node = cardOptions[r].nodeId;
            Close();
            onPick?.Invoke(node);
            // The row is re-read so the slots show the state after the pick.
            Refresh(abilities);
        }

        /// <summary>
        /// The card itself: the ability's name over one row per spec, current one highlighted, placed
        /// relative to the slot it was opened from.
        /// </summary>
        void BuildCard(int slot, AbilityKind kind)
        {
            // 20 px for the title, 26 px per row and 4 px of bottom margin. For example, 3 specs
            // give 102.
            int height = 20 + RowHeight * cardOptions.Count + 4;
            card = new GameObject("AbilitySpecCard", typeof(RectTransform));
            card.transform.SetParent(cardLayer, false);
            var rt = (RectTransform)card.transform;
            // With pivot and anchors at bottom-left, every y below is measured up from the card's
            // bottom.
            rt.pivot = rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.sizeDelta = new Vector2(CardWidth, height);

            // 40 px left of the slot and 18 px up.
            rt.position = plates[slot].transform.TransformPoint(new Vector3(-40f, 18f, 0f));

            var frame = card.AddComponent<Image>();
            frame.sprite = HudSkin.NineSlice(SpriteKeys.Ui("panel"), 6f);
            frame.type = Image.Type.Sliced;
            frame.pixelsPerUnitMultiplier = 1f;

            // The ability's own name, gold, over one row per spec.
            var title = CardLabel(card.transform, Roster.Title(kind), HudSkin.Gold, new Vector2(8f, height - 2f), TextAnchor.UpperLeft);
            title.rectTransform.sizeDelta = new Vector2(180f, 12f);

            for (int r = 0; r < cardOptions.Count; r++)
            {
                var opt = cardOptions[r];
                // Each row is 24 px high in a 26 px pitch, leaving 2 px between rows. For example,
                // with 3 specs row 0 spans 60 to 84.
                float top = height - 18f - RowHeight * r;

                var rowGo = new GameObject("Spec_" + opt.nodeId, typeof(RectTransform));
                rowGo.transform.SetParent(card.transform, false);
                var rrt = (RectTransform)rowGo.transform;
                rrt.pivot = rrt.anchorMin = rrt.anchorMax = new Vector2(0f, 0f);
                rrt.sizeDelta = new Vector2(188f, 24f);
                rrt.anchoredPosition = new Vector2(4f, top - 24f);
                var rowImg = rowGo.AddComponent<Image>();
                rowImg.color = new Color32(38, 46, 64, 255);
                var btn = rowGo.AddComponent<Button>();
                btn.targetGraphic = rowImg;
                // Invisible until hovered, pressed or selected.
                btn.transition = Selectable.Transition.ColorTint;
                var rbc = btn.colors;
                rbc.normalColor = new Color(1f, 1f, 1f, 0f);
                rbc.selectedColor = rbc.pressedColor = rbc.highlightedColor = Color.white;
                rbc.colorMultiplier = 1f;
                rbc.fadeDuration = 0f;
                btn.colors = rbc;
                // r is copied so that each listener keeps its own row rather than the loop's last
                // value.
                int row = r;
                btn.onClick.AddListener(() => ClickRow(row));
                cardButtons.Add(btn);

                var cell = new GameObject("Slot", typeof(RectTransform));
                cell.transform.SetParent(rowGo.transform, false);
                var cellImg = cell.AddComponent<Image>();
                cellImg.sprite = HudSkin.NineSlice(SpriteKeys.Ui(opt.active ? "slot_selected" : "slot"), 5f);
                cellImg.type = Image.Type.Sliced;
                cellImg.pixelsPerUnitMultiplier = 1f;
                cellImg.raycastTarget = false;
                var crt = (RectTransform)cell.transform;
                crt.pivot = crt.anchorMin = crt.anchorMax = new Vector2(0f, 0.5f);
                crt.sizeDelta = new Vector2(CardSlotPx, CardSlotPx);
                crt.anchoredPosition = new Vector2(2f, 0f);
                var glyph = Child(cell.transform, "Icon", IconPx, IconPx, new Vector2(0.5f, 0.5f), Vector2.zero);
                glyph.sprite = HudSkin.IconSprite(opt.icon16);
                HudSkin.CentreArt(glyph);

                // At x 32 the label clears the 24 px slot placed at x 2.
                CardLabel(rowGo.transform, SpecName(opt.nodeId), opt.active ? HudSkin.BlueInk : HudSkin.Ink, new Vector2(32f, 18f), TextAnchor.UpperLeft);
            }
        }

        static Text CardLabel(Transform parent, string s, Color32 colour, Vector2 topLeft, TextAnchor align)
        {
            var t = HudSkin.Label(parent, s, 16);
            t.color = colour;
            t.raycastTarget = false;
            t.alignment = align;
            var rect = t.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0f);
            // A top-left pivot makes topLeft the text's upper-left corner, measured from the
            // parent's bottom-left.
            rect.pivot = new Vector2(0f, 1f);
            // The width runs to 8 px short of the card's right edge. For example, a label at x 32
            // is 156 wide.
            rect.sizeDelta = new Vector2(CardWidth - topLeft.x - 8f, 12f);
            rect.anchoredPosition = topLeft;
            return t;
        }

        void FollowLayout(Keyboard kb)
        {
            string layout = kb?.keyboardLayout;
            // Labels are rewritten only when the layout or the keybinds version changes.
            if (layout == this.layout && keybindsVersion == Keybinds.Version) return;
            this.layout = layout;
            keybindsVersion = Keybinds.Version;
            for (int i = 0; i < keys.Count && i < Hotkeys.Length; i++)
                if (keys[i] != null) keys[i].text = AbilityBarView.CornerFor(i);
        }

        /// <summary>A card shuts on a click anywhere off it and its slot, and the ability keys open them.</summary>
        public void Tick()
        {
            // Not editing means no card can be open, since SetEditing(false) has already shut it.
            if (!editing) return;

            // An ability key opens its slot's card when the slot has a choice. Ignored while typing.
            // The hotkey labels follow keyboard layout and rebind changes.
            Keyboard kb = InputGate.Typing ? null : Keyboard.current;
            FollowLayout(kb);
            if (kb != null)
                for (int i = 0; i < KeyActions.Length; i++)
                {
                    // Only slots with a lit mark answer their key. The first key pressed wins, and
                    // pressing it on the open slot shuts the card.
                    if (i >= SlotCount || !Keybinds.Pressed(kb, KeyActions[i]) || !HasSwapMark(i)) continue;
                    // Returning here skips the click check below on the same frame.
                    Open(i); return;
                }

            var mouse = Mouse.current;
            if (CardOpen && mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                var p = mouse.position.ReadValue();
                // The null camera treats the rects as screen-space overlay.
                bool onCard = RectTransformUtility.RectangleContainsScreenPoint((RectTransform)card.transform, p, null);
                // Clicks on the card's own slot are left to its button, which toggles the card
                // through Open.
                bool onSlot = cardFor >= 0 && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)plates[cardFor].transform, p, null);
                if (!onCard && !onSlot) Close();
            }
        }
    }
}
