using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WaterTD.Abilities;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Fluid;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>The row of ability slots: one button per ability the round holds, with its cooldown
    /// ring, seconds, charge count, ready spark and hotkey corner, plus the demo's locked teasers.</summary>
    public class AbilityBarView
    {
        public const int KeyCount = 4;
        public const int SparkKeys = 4;
        public const int SparkFramesPerKey = 2;
        public const int ReadyFrames = 8;
        public const int SparkRadius = 4;

        private string layout;
        private GameObject root;
        private int keybindsVersion = -1;

        private readonly List<HudSkin.Slot> slots = new();
        private readonly List<string> iconKeys = new();
        private readonly List<Image> rings = new();
        private readonly List<Text> seconds = new();
        private readonly List<int> shownSeconds = new();
        private readonly List<Image> sparks = new();
        private readonly List<float> readyAt = new();
        /// <summary>
        /// Null until the first Refresh, so a slot that is already ready when the bar is built does
        /// not spark.
        /// </summary>
        private readonly List<bool?> wasReady = new();
        private readonly List<int> shownCharges = new();
        /// <summary>
        /// -1 until the first Refresh, which keeps the charge-gain check from firing on the first
        /// frame.
        /// </summary>
        private readonly List<int> lastCharges = new();
        private readonly List<(HudSkin.Slot Button, int Order)> teasers = new();

        /// <summary>The key bound to the slot at the given index.</summary>
        public static Key KeyOf(int slot) => Keybinds.Get((KeyAction)((int)KeyAction.Ability1 + slot));

        public string IconKeyOf(int i) => iconKeys[i];

        /// <summary>The sprite the slot at the given index is showing. Reads the slot's own image so
        /// callers see what the player actually sees rather than which key the bar asked for.</summary>
        public Sprite IconOf(int i) => slots[i].IconImage.sprite;

        /// <summary>The rim lands on the first frame of an arrival.</summary>
        public static bool RimAt(int frame) => frame == 0;

        /// <summary>Which key the spark is on at a frame, or -1 once it has finished.</summary>
        public static int SparkKeyAt(int frame) => frame >= 0 && frame < ReadyFrames
            ? frame / SparkFramesPerKey
            : -1;

        /// <summary>The frame of the ready animation at a time, or -1 when nothing has arrived yet.</summary>
        public static int ReadyFrame(float readyAt, float now) => float.IsNegativeInfinity(readyAt) || now < readyAt
            ? -1
            : PixelMotion.FrameAt(now - readyAt);

        /// <summary>Plays the rim and the spark for one slot at the given frame of its ready animation.</summary>
        public static void ShowReady(HudSkin.Slot slot, Image spark, int frame)
        {
            if (RimAt(frame)) slot.ShowReadyRim();
            if (spark == null) return;
            int key = SparkKeyAt(frame);
            bool shown = key >= 0;
            if (spark.gameObject.activeSelf != shown) spark.gameObject.SetActive(shown);
            if (shown) spark.sprite = HudSkin.IconSprite(SpriteKeys.Ui("sparkle_" + key));
        }

        /// <summary>The glint the ready key answers with. One Image kept out of the layout group so it
        /// stays where it is put.</summary>
        public static Image Sparkle(HudSkin.Slot slot)
        {
            var go = new GameObject("Sparkle", typeof(RectTransform));
            go.transform.SetParent(slot.Button.transform, false);
            // Outside the layout group, so the HorizontalLayoutGroup does not move or size it.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var image = go.AddComponent<Image>();
            // Not a raycast target, so the glint never swallows a tap meant for the slot.
            image.raycastTarget = false;
            var rect = (RectTransform)go.transform;
            // Anchored at the slot's top-right corner with a top-left pivot, then nudged 5 left
            // and 4 up.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Radius 4 gives a 9 by 9 image.
            const int size = SparkRadius * 2 + 1;
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = new Vector2(-5f, 4f);
            go.SetActive(false);
            return image;
        }

        public GameObject Root => root;

        /// <summary>The rect of one slot.</summary>
        public RectTransform SlotRect(int index) => index < 0 || index >= slots.Count ? null : (RectTransform)slots[index].Button.transform;

        /// <summary>Every thing that should answer a tap on an ability slot, locked ones included.</summary>
        public List<GameObject> SlotRoots()
        {
            var objects = new List<GameObject>(slots.Count);
            foreach (HudSkin.Slot slot in slots) objects.Add(slot.Button.gameObject);
            foreach ((HudSkin.Slot button, _) in teasers) objects.Add(button.Button.gameObject);
            return objects;
        }

        public void Build(Transform parent, AbilityController abilities, Func<int, string> hint = null)
        {
            root = new GameObject("AbilityBar", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            HorizontalLayoutGroup bar = root.AddComponent<HorizontalLayoutGroup>();
            bar.spacing = 3f;
            bar.childForceExpandWidth = false;
            bar.childForceExpandHeight = false;
            bar.childControlWidth = true;
            bar.childControlHeight = true;
            bar.childAlignment = TextAnchor.MiddleCenter;
            ContentSizeFitter fit = root.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            if (abilities == null) return;
            for (int i = 0; i < abilities.Abilities.Count; i++)
            {
                // A per-iteration copy, so each closure sees its own slot index and not the shared
                // loop variable.
                int index = i;
                AbilityDefinition definition = abilities.Abilities[i].Definition;
                // Only the first KeyCount slots get a hotkey label.
                string keyLabel = index < KeyCount ? CornerFor(index) : "";
                HudSkin.Slot slot = HudSkin.MakeSlot(root.transform, definition.iconKey, keyLabel,
                    () => abilities.Arm(abilities.ArmedIndex == index ? -1 : index), 1f);
                HoverName.Add(slot.Button.gameObject, () => hint != null ? hint(index) : Roster.Title(definition.kind), false);
                slots.Add(slot);
                iconKeys.Add(definition.iconKey);
                rings.Add(HudSkin.CooldownRing(slot.Button.transform));
                seconds.Add(HudSkin.CooldownSeconds(slot.Button.transform));
                // The -1 entries force the first Refresh to write the seconds and charge texts.
                shownSeconds.Add(-1);
                sparks.Add(Sparkle(slot));
                readyAt.Add(float.NegativeInfinity);
                wasReady.Add(null);
                HudSkin.SlotCount(slot);
                shownCharges.Add(-1);
                lastCharges.Add(-1);
            }

            if (!Demo.On) return;
            foreach (var teaser in DemoTeasers.Abilities)
            {
                // Only teasers whose order lies past the held abilities are shown, so a held
                // ability never gets a locked twin.
                if (teaser.order < abilities.Abilities.Count) continue;
                var button = HudSkin.MakeSlot(root.transform, teaser.silhouetteKey,
                    teaser.order < KeyCount ? CornerFor(teaser.order) : "", null, 1f);
                // Copied for the hover closure.
                string nameKey = teaser.nameKey;
                HoverName.Add(button.Button.gameObject, () => Loc.T(nameKey), false);
                DemoTeasers.Padlock(button);
                teasers.Add((button, teaser.order));
            }
        }

        /// <summary>No count is shown for a single-charge ability, a locked one, or one that is spent.</summary>
        public static int ChargesShown(int maxCharges, int charges, bool locked)
        {
            // Zero means no count is shown; a single-charge, locked or spent ability shows
            // nothing.
            if (maxCharges <= 1 || locked || charges <= 0) return 0;
            return charges;
        }

        /// <summary>The whole seconds of cooldown left, or zero where none should be shown.</summary>
        public static int SecondsLeft(bool ready, bool locked, bool running, float cooldownRemaining)
        {
            if (ready || locked || running || cooldownRemaining <= 0f) return 0;
            // Rounds up, so 0.2 seconds left still shows 1.
            return Mathf.CeilToInt(cooldownRemaining);
        }

        public static string LabelFor(int index) => KeyNames.Of((KeyAction)((int)KeyAction.Ability1 + index));

        /// <summary>The short label drawn in the slot's corner for its hotkey.</summary>
        public static string CornerFor(int index) => KeyNames.CornerOf((KeyAction)((int)KeyAction.Ability1 + index));

        /// <summary>A single upper-case letter for a keycap the font can draw, otherwise the fallback.</summary>
        public static string KeyLabel(string displayName, string fallback, Func<char, bool> hasGlyph)
        {
            if (string.IsNullOrEmpty(displayName)) return fallback;
            string upper = Loc.Upper(displayName.Trim());
            // A key name longer than one character, such as a multi-letter name, falls back.
            if (upper.Length != 1) return fallback;
            if (hasGlyph == null || !hasGlyph(upper[0])) return fallback;
            return upper;
        }

        /// <summary>Relabels the hotkey corners when the keyboard layout or the keybinds change.</summary>
        private void FollowLayout()
        {
            // While typing, the keyboard is treated as absent. The layout becomes null and counts
            // as a change.
            Keyboard keyboard = InputGate.Typing ? null : Keyboard.current;
            string layout = keyboard?.keyboardLayout;
            if (layout == this.layout && keybindsVersion == Keybinds.Version) return;
            this.layout = layout;
            keybindsVersion = Keybinds.Version;
            for (int i = 0; i < slots.Count && i < KeyCount; i++)
                if (slots[i].Hotkey != null) slots[i].Hotkey.text = CornerFor(i);
            foreach ((HudSkin.Slot teaser, int order) in teasers)
                if (teaser.Hotkey != null && order < KeyCount) teaser.Hotkey.text = CornerFor(order);
        }

        public void Refresh(AbilityController abilities)
        {
            if (abilities == null) return;
            FollowLayout();
            int swapRank = 0;
            // Bounded by both lists, in case the round's abilities and the built slots differ in
            // number.
            for (int i = 0; i < slots.Count && i < abilities.Abilities.Count; i++)
            {
                AbilityRuntime runtime = abilities.Abilities[i];
                // The ability in a slot can change its icon mid-round. The sprite is reloaded only
                // when the key differs.
                if (runtime.Definition.iconKey != iconKeys[i])
                {
                    iconKeys[i] = runtime.Definition.iconKey;
                    slots[i].IconImage.sprite = HudSkin.IconSprite(iconKeys[i]);
                    HudSkin.CentreArt(slots[i].IconImage);
                }
                // The ring follows the cooldown and clears outright while the kind is locked.
                rings[i].fillAmount = runtime.Cooldown01;
                bool running = abilities.Running(i);
                bool locked = abilities.KindLocked(runtime.Definition.kind);
                if (locked) rings[i].fillAmount = 0f;
                slots[i].SetState(abilities.ArmedIndex == i, runtime.Ready, running, locked);

                // The spark plays when the ability becomes ready or gains a charge.
                bool ready = runtime.Ready && !locked && !running;
                float now = VisualClock.Now;
                if (wasReady[i] == false && ready) readyAt[i] = now;
                else if (ready && lastCharges[i] >= 0 && runtime.Charges > lastCharges[i]) readyAt[i] = now;
                wasReady[i] = ready;
                lastCharges[i] = runtime.Charges;
                int charges = ChargesShown(runtime.MaxCharges, runtime.Charges, locked);
                if (charges != shownCharges[i])
                {
                    shownCharges[i] = charges;
                    slots[i].Count.text = charges > 0 ? BuildBarView.SlotCount(charges, runtime.MaxCharges) : "";
                }
                ShowReady(slots[i], sparks[i], ReadyFrame(readyAt[i], now));
                // swapRank counts only the slots with an arrival still owed, in slot order.
                if (!locked && UnlockArrival.Owed(false, (int)runtime.Definition.kind))
                    UnlockArrival.Tick(slots[i], false, (int)runtime.Definition.kind, swapRank++,
                        abilities.ArmedIndex == i || !runtime.Ready || running);
                // The seconds text is only rewritten when the whole second changes.
                int left = SecondsLeft(runtime.Ready, locked, running, runtime.CooldownRemaining);
                // Also hides the seconds object when nothing is left to show.
                if (left != shownSeconds[i])
                {
                    shownSeconds[i] = left;
                    seconds[i].text = left > 0 ? left.ToString() : "";
                    seconds[i].gameObject.SetActive(left > 0);
                }
            }
        }
    }
}
