/*
 * Builds the keybinds settings page and lets the player rebind actions on it. Left and Right
 * describe the rows as entries, and BuildColumns turns them into two key plates. Each row that
 * carries an action gets a Change button wired to the page's Rebinder. The Rebinder listens for
 * the next key press, stores it through Keybinds.Set and Save, waits for that key's release, then
 * rebuilds the columns in LateUpdate so each row shows its new key. While it listens it holds
 * InputGate.Typing and turns off EventSystem navigation, and Open gives both back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WaterTD.Abilities;
using WaterTD.Fluid;
using WaterTD.Localization;

namespace WaterTD.Game
{
    public static class KeybindsPage
    {
        public const float PageWidth = 740f;
        public const float ColumnGap = 16f;
        /// <summary>
        /// Key cell width for each plate, and the cap width Restore returns to after a listen.
        /// </summary>
        public const float KeyColumn = 60f;

        /// <summary>
        /// Fixed rows carry no action and get no Change button. Bound rows capture the key's name
        /// at build time, which is why the columns are rebuilt after a rebind.
        /// </summary>
        private static Entry Fixed(string key, string what) => new Entry { key = key, what = what };
        private static Entry Bound(KeyAction action, string what) =>
            new Entry { key = KeyNames.Of(action), what = what, action = action };

        public static Entry[] Left() => new[]
        {
            Fixed("LMB", Loc.T("keys.select")),
            Fixed("RMB", Loc.T("keys.cancel")),
            Fixed("MMB", Loc.T("keys.pan")),
            Fixed("MMB", Loc.T("keys.zoom")),
            Bound(KeyAction.CameraUp, Loc.T("keys.camera_up")),
            Bound(KeyAction.CameraDown, Loc.T("keys.camera_down")),
            Bound(KeyAction.CameraLeft, Loc.T("keys.camera_left")),
            Bound(KeyAction.CameraRight, Loc.T("keys.camera_right")),
            Bound(KeyAction.Start, Loc.T("keys.start")),
            Fixed("ESC", Loc.T("keys.pause")),
        };

        public static Entry[] Right()
        {
            var rows = new List<Entry>
            {
                Fixed("1-9", Loc.T("keys.slot")),
                Bound(KeyAction.Move, Loc.T("keys.move")),
                Bound(KeyAction.Sell, Loc.T("keys.sell")),
                Fixed(KeyNames.Shift + "+" + KeyNames.S, Loc.T("keys.sell_all_type")),
                Fixed(KeyNames.Ctrl + "+1/2", Loc.T("keys.spec")),
                Fixed(KeyNames.Shift + "+1/2", Loc.T("keys.spec_all_type")),
                Bound(KeyAction.SpecHand, Loc.T("keys.spec_hand")),
                Bound(KeyAction.RemoveReinforce, Loc.T("keys.undo_wall")),
                Bound(KeyAction.Target, Loc.T("keys.tesla")),
            };
            // Adds Ability1 to Ability4 by offset from Ability1, labelled 1 to 4, which assumes
            // the four ability actions are consecutive in KeyAction.
            for (var i = 0; i < 4; i++)
                rows.Add(Bound(KeyAction.Ability1 + i, Loc.F("keys.ability_n", ("n", (object)(i + 1)))));
            return rows.ToArray();
        }

        public static (string, string, string)[] Plate(Entry[] rows)
        {
            // Entry order is kept, and BuildColumns relies on it to match plate rows back to
            // entries; the third element is always null.
            var pairs = new (string, string, string)[rows.Length];
            for (var i = 0; i < rows.Length; i++)
                pairs[i] = (rows[i].key, rows[i].what, null);
            return pairs;
        }

        public static (string, string, string)[] LeftRows() => Plate(Left());
        public static (string, string, string)[] RightRows() => Plate(Right());

        /// <summary>Builds the keybinds page: two key columns and a Reset/Back footer.</summary>
        public static GameObject Build(Transform parent, UnityAction onBack)
        {
            var panel = HudSkin.Dialog(parent, "Keybinds", PageWidth);
            HudSkin.Title(panel.transform, Loc.T("keys.title"), 32);

            // The Rebinder sits on the panel, so the columns it rebuilds are parented to the panel
            // too.
            var rebinder = panel.AddComponent<Rebinder>();
            rebinder.Columns = BuildColumns(panel.transform, rebinder);

            // Reset and Back share one footer row.
            var footer = new GameObject("Pair", typeof(RectTransform));
            footer.transform.SetParent(panel.transform, false);
            var pair = footer.AddComponent<HorizontalLayoutGroup>();
            pair.spacing = 6f;
            pair.childControlWidth = pair.childControlHeight = true;
            pair.childForceExpandWidth = true;
            pair.childForceExpandHeight = false;
            HudSkin.MenuButton(footer.transform, Loc.T("keys.reset"), rebinder.ResetAll,
                "button_dark", null, false);
            HudSkin.MenuButton(footer.transform, Loc.T("common.back"), onBack, null, null, true);
            // Both buttons split the row evenly.
            foreach (Transform child in footer.transform)
            {
                var le = child.GetComponent<LayoutElement>();
                if (le == null) continue;
                // Zero minimum and preferred widths with equal flex make the split ignore label
                // lengths.
                le.minWidth = le.preferredWidth = 0f;
                le.flexibleWidth = 1f;
            }

            return panel;
        }

        private static GameObject BuildColumns(Transform page, Rebinder rebinder)
        {
            // Two equal columns side by side, aligned to the top left.
            var row = new GameObject("Columns", typeof(RectTransform));
            row.transform.SetParent(page, false);
            var group = row.AddComponent<HorizontalLayoutGroup>();
            group.spacing = ColumnGap;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.UpperLeft;

            foreach (var rows in new[] { Left(), Right() })
            {
                var column = HudSkin.Bare(HudSkin.KeyPlate(row.transform, "Keys", Plate(rows), KeyColumn, false));
                column.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(0, 0, 0, 0);

                // Each column takes an equal share of the row after the gap, whatever its text
                // width.
                var le = column.AddComponent<LayoutElement>();
                le.minWidth = le.preferredWidth = 0f;
                le.flexibleWidth = 1f;

                // Plate graphics stop catching clicks; the Change buttons are added after this
                // loop, so theirs stay on.
                foreach (var graphic in column.GetComponentsInChildren<Graphic>(true))
                    graphic.raycastTarget = false;

                // Only children with a HorizontalLayoutGroup count as rows. The count assumes the
                // plate makes one per entry, in entry order, so rows[at] is the entry drawn there.
                var at = 0;
                foreach (Transform child in column.transform)
                {
                    if (child.GetComponent<HorizontalLayoutGroup>() == null) continue;
                    var entry = rows[at++];
                    if (entry.action != null)
                        AddChange(child, entry.action.Value, rebinder);
                }
            }

            return row;
        }

        private static void AddChange(Transform row, KeyAction action, Rebinder rebinder)
        {
            // The cap is the row's first child, and its label is the Text under that cell's first
            // child; a row missing it or a Words child gets no button.
            var icon = row.childCount > 0 ? row.GetChild(0) : null;
            var capCell = icon != null && icon.childCount > 0 ? icon.GetChild(0) : null;
            var capLabel = capCell != null ? capCell.GetComponentInChildren<Text>() : null;
            var wordsT = row.Find("Words");
            if (capLabel == null || wordsT == null) return;
            var words = wordsT.GetComponent<LayoutElement>();
            if (words == null) words = wordsT.gameObject.AddComponent<LayoutElement>();
            words.minWidth = 0f;
            words.flexibleWidth = 1f;
            // Let the words wrap so the button keeps its room on the row.
            foreach (var word in wordsT.GetComponentsInChildren<Text>(true))
            {
                word.horizontalOverflow = HorizontalWrapMode.Wrap;
                var le = word.GetComponent<LayoutElement>();
                if (le != null)
                    le.preferredHeight = -1f;
            }

            // The click handler reads label when clicked, after it is assigned below, and hands
            // the row's first child over as the cap cell to widen.
            Text label = null;
            var button = HudSkin.IconButton(row, null, Loc.T("keys.change"),
                () => rebinder.Listen(action, capLabel, label, icon as RectTransform), null);
            label = button.GetComponentInChildren<Text>();
            label.alignment = TextAnchor.MiddleCenter;
            button.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            // Pin the button to the width either state of its label needs.
            var changeLabel = label.text;
            label.text = Loc.T("keys.change_cancel");
            var buttonW = label.preferredWidth;
            label.text = changeLabel;
            buttonW = Mathf.Max(buttonW, label.preferredWidth);
            var buttonLe = button.GetComponent<LayoutElement>();
            buttonLe.minWidth = buttonLe.preferredWidth = Mathf.Ceil(buttonW) + 14f;
            buttonLe.flexibleWidth = 0f;
            // Mode None keeps these buttons out of keyboard and gamepad navigation.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
        }

        /// <summary>
        /// Runs one listen at a time. Listen starts it, and Update binds the first accepted key or
        /// takes Escape as a cancel. Stop then waits in held for that key to go up. LateUpdate acts
        /// on the release and rebuild flags by reopening input and rebuilding the columns.
        /// </summary>
        public sealed class Rebinder : MonoBehaviour
        {
            public GameObject Columns;
            public bool Listening => listening != null;

            /// <summary>
            /// The action awaiting a key, or null when idle; Restore does nothing unless it is set,
            /// so callers restore before clearing it.
            /// </summary>
            private KeyAction? listening;
            private Text label;
            /// <summary>
            /// Text of the Change button, switched to the cancel wording while listening.
            /// </summary>
            private Text plank;
            // The cap cell's layout, widened while listening.
            private LayoutElement icon;
            // A key pressed during a listen, whose release is awaited.
            private Key held;
            /// <summary>
            /// Set when the input block should lift; the next LateUpdate calls Open.
            /// </summary>
            private bool release;
            private bool rebuild;
            /// <summary>
            /// Navigation setting saved from navOwner by the first listen that changes it, and
            /// given back by Open.
            /// </summary>
            private bool navWas = true;
            private EventSystem navOwner;

            public void Listen(KeyAction action, Text cap, Text changeLabel, RectTransform capCell)
            {
                // Clicking the button of the row being listened to cancels; clicks while a
                // just-pressed key is still down are ignored.
                if (listening == action) { Cancel(); return; }
                if (held != Key.None) return;
                // Switching rows puts the previous row's cap and button text back first.
                Restore();
                listening = action;
                held = Key.None;
                label = cap;
                plank = changeLabel;
                label.text = Loc.T("keys.press_key");
                label.color = HudSkin.BlueInk;
                if (plank != null) plank.text = Loc.T("keys.change_cancel");
                icon = capCell != null ? capCell.GetComponent<LayoutElement>() : null;
                if (icon != null)
                    icon.minWidth = Mathf.Max(KeyColumn, Mathf.Ceil(label.preferredWidth) + 6f);
                release = false;
                InputGate.Typing = true;
                var es = EventSystem.current;
                if (es != null)
                {
                    // Only the first listen before Open records the original setting, so a second
                    // listen cannot save the already-disabled false.
                    if (navOwner == null) { navOwner = es; navWas = es.sendNavigationEvents; }
                    es.sendNavigationEvents = false;
                    es.SetSelectedGameObject(null);
                }
            }

            public void ResetAll()
            {
                Keybinds.ResetAll();
                Keybinds.Save();
                // Restore must run while listening is still set, or it returns early.
                Restore();
                if (listening != null || held != Key.None)
                {
                    listening = null;
                    held = Key.None;
                    release = true;
                }
                rebuild = true;
            }

            private void Update()
            {
                // After a key is bound or Escape ends a listen, InputGate.Typing stays set until
                // that key is let go; a missing keyboard counts as released.
                if (held != Key.None)
                {
                    var keyboard = Keyboard.current;
                    if (keyboard == null || !keyboard[held].isPressed)
                    {
                        held = Key.None;
                        release = true;
                        rebuild = true;
                    }
                    return;
                }
                if (listening == null) return;
                if (BugReport.Showing) return;
                // Set again on every listening frame, not only in Listen.
                InputGate.Typing = true;
                var kb = Keyboard.current;
                if (kb == null) return;
                // Escape is checked first, so it ends the listen without being bound; its release
                // is still awaited.
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    Stop(Key.Escape);
                    return;
                }
                foreach (var key in kb.allKeys)
                {
                    if (key == null || !key.wasPressedThisFrame) continue;
                    // Refused keys are skipped and listening goes on; the first accepted key
                    // pressed this frame is bound and saved at once.
                    if (Keybinds.Refused(key.keyCode)) continue;
                    Keybinds.Set(listening.Value, key.keyCode);
                    Keybinds.Save();
                    Stop(key.keyCode);
                    return;
                }
            }

            private void Stop(Key key)
            {
                // Restore runs before listening is cleared, so the cap shows the name of the newly
                // set key.
                Restore();
                listening = null;
                held = key;
            }

            private void Cancel()
            {
                Restore();
                listening = null;
                // With no key to wait for, the block lifts on the next LateUpdate.
                release = true;
            }

            private void Restore()
            {
                if (listening == null) return;
                if (label != null)
                {
                    // Typing is cleared only around this call, so KeyNames reads the live keyboard
                    // name; then it is put back.
                    var typing = InputGate.Typing;
                    InputGate.Typing = false;
                    label.text = KeyNames.Of(listening.Value);
                    InputGate.Typing = typing;
                    label.color = HudSkin.Ink;
                }
                if (plank != null) plank.text = Loc.T("keys.change");
                if (icon != null) icon.minWidth = KeyColumn;
                label = plank = null;
                icon = null;
            }

            private void LateUpdate()
            {
                if (release)
                {
                    release = false;
                    Open();
                }
                if (rebuild)
                {
                    rebuild = false;
                    // Rebuild the columns so every row shows its current key.
                    var slot = Columns.transform.GetSiblingIndex();
                    // Destroy takes effect later in the frame, so the old columns are hidden now
                    // and both sets never show at once.
                    Columns.SetActive(false);
                    UnityEngine.Object.Destroy(Columns);
                    // New columns go under the panel and back into the old sibling slot, above the
                    // footer that was built after them.
                    Columns = BuildColumns(transform, this);
                    Columns.transform.SetSiblingIndex(slot);
                }
            }

            private void Open()
            {
                // navOwner is cleared so the next listen records the navigation setting afresh.
                InputGate.Typing = false;
                if (navOwner != null) navOwner.sendNavigationEvents = navWas;
                navOwner = null;
            }

            private void OnDisable()
            {
                // With nothing pending there is nothing to undo.
                if (listening == null && !release && held == Key.None) return;
                // Leaving the page mid-listen must not leave input blocked.
                Restore();
                listening = null;
                held = Key.None;
                release = false;
                // Open runs here because LateUpdate does not run while disabled; the rebuild waits
                // until the page is enabled again.
                Open();
                rebuild = true;
            }
        }

        public struct Entry
        {
            public string key;
            public string what;
            public KeyAction? action;
        }
    }
}
