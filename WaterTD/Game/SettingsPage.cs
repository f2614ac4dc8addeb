/*
 * Builds a settings dialog at runtime from HudSkin widgets: three volume sliders, a column of
 * paired buttons that cycle or toggle GameSettings values, a sheet of language swatches, and a
 * keybinds page that swaps in beside it. Each button handler follows the same order: change the
 * GameSettings value, call the local Refresh to rewrite every label, save, then apply the setting
 * where it has a live effect. Refresh reads its state from GameSettings, Screen and the display
 * layout each time it runs, and a WindowWatch component calls it again whenever the window size
 * changes. The static helpers CloseKeybinds, HideKeybinds and CloseDropdown reach open pages
 * through the registries KeybindsLink.Live and Dropdown.Current, so Escape handling can shut the
 * topmost layer first. PickerSize, PickerOrder and PickerStep hold the grid arithmetic that the
 * language sheet uses for its size, its order and its arrow navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>Settings: a page of sliders and buttons built at runtime. Every change applies on
    /// the spot and is saved right away.</summary>
    public static class SettingsPage
    {
        public const float PageWidth = 360f;
        /// <summary>The gap between the two buttons sharing a row.</summary>
        public const float PairGap = 6f;
        /// <summary>
        /// Column count of the language grid; PickerSize, PickerStep and the GridLayoutGroup
        /// constraint all read it, so they stay in step if it changes.
        /// </summary>
        private const int PickerColumns = 4;
        /// <summary>The gap between the swatches, and the padding around them.</summary>
        private const int PickerGap = 3;
        /// <summary>
        /// Applied on all four sides of the list's VerticalLayoutGroup, which is why PickerSize
        /// counts it twice on each axis.
        /// </summary>
        private const int PickerPad = 4;
        /// <summary>The size of one swatch of the language sheet.</summary>
        public static readonly Vector2 PickerCell = new Vector2(134, 24);

        /// <summary>
        /// Indexed by GameSettings.DisplayMode: the mode button cycles that value modulo this
        /// array's length, so a new mode needs its key added here.
        /// </summary>
        private static readonly string[] ModeKeys =
        {
            "settings.display.fullscreen", "settings.display.borderless", "settings.display.windowed",
        };

        /// <summary>Builds the settings page under <paramref name="parent"/>, with its keybinds page
        /// beside it. The language button is only offered when <paramref name="onLanguageChanged"/>
        /// is given.</summary>
        public static GameObject Build(Transform parent, UnityAction onBack, UnityAction onLanguageChanged = null)
        {
            // Loaded first so the sliders start at the stored values and the first Refresh shows
            // them.
            GameSettings.Load();
            GameObject page = HudSkin.Dialog(parent, "Settings", PageWidth);
            HudSkin.Title(page.transform, Loc.T("menu.settings"), 32);

            // Each slider writes its value straight into GameSettings and is given Save as its
            // second callback; the handles are kept so Reset can move them back.
            Slider master = HudSkin.SliderRow(page.transform, Loc.T("settings.master"), GameSettings.Master,
                value => GameSettings.Master = value, GameSettings.Save);
            Slider music = HudSkin.SliderRow(page.transform, Loc.T("settings.music"), GameSettings.Music,
                value => GameSettings.Music = value, GameSettings.Save);
            Slider effects = HudSkin.SliderRow(page.transform, Loc.T("settings.effects"), GameSettings.Effects,
                value => GameSettings.Effects = value, GameSettings.Save);

            // Declared up front because the handlers and Refresh close over them; Relabel skips
            // any that stay null, such as langBtn when no language callback is given.
            Button modeBtn = null, resBtn = null, vsBtn = null, capBtn = null, muteBtn = null;
            Button fpsBtn = null, uiBtn = null, speedBtn = null, edgeBtn = null, shakeBtn = null, monitorBtn = null;
            Button langBtn = null;
            Transform monitorRow = null;
            // The resolution handler captures res and Refresh replaces it, so a press steps
            // through the list that was last shown. displays is a reused buffer, filled again on
            // every Refresh and every monitor press.
            Resolution[] res = GameSettings.SizeList();
            List<DisplayInfo> displays = new List<DisplayInfo>();

            // Display mode and resolution share a row; both apply and save the moment they change.
            Transform pair = Pair(page.transform);
            modeBtn = HudSkin.MenuButton(pair, Loc.T("settings.display"), () =>
            {
                // Wraps past the last mode to the first: with three keys, mode 2 steps to (2 + 1)
                // % 3 = 0.
                GameSettings.DisplayMode = (GameSettings.DisplayMode + 1) % ModeKeys.Length;
                Refresh();
                GameSettings.Save();
                GameSettings.ApplyDisplay();
            }, null, null, false);
            resBtn = HudSkin.MenuButton(pair, Loc.T("settings.resolution"), () =>
            {
                // With an empty size list there is nothing to cycle, and NextIndex is never
                // called.
                if (res.Length == 0) return;
                // Steps from the index the button currently shows rather than from the stored
                // index, with the live window size passed in as well.
                GameSettings.ResolutionIndex = GameSettings.NextIndex(res, GameSettings.ShownIndex(res),
                    Screen.width, Screen.height);
                Refresh();
                GameSettings.Save();
                GameSettings.ApplyDisplay();
            }, null, null, false);

            // Only reachable through the sheet, and the sheet is only built when onLanguageChanged
            // is non-null, so the callback is present whenever this runs.
            void PickLanguage(Language lang)
            {
                // Choosing the language already in use does nothing: no save and no callback.
                if (lang == GameSettings.Language) return;
                GameSettings.PickLanguage(lang);
                GameSettings.Save();
                onLanguageChanged();
            }
            // Language and monitor share a row; the language button opens a sheet of swatches.
            monitorRow = Pair(page.transform);
            if (onLanguageChanged != null)
            {
                // drop is assigned just after the button is made; the lambda reads it only when
                // pressed, by which time Dropdown.Build has returned.
                SettingsPage.Dropdown drop = null;
                langBtn = HudSkin.MenuButton(monitorRow, Loc.T("settings.language"), () => drop.Toggle(), null, null, false);
                // langBtn becomes the sheet's owner: it receives the chevron mark and gets the
                // selection back when the sheet closes by keyboard.
                drop = Dropdown.Build(page, langBtn, PickLanguage);
            }

            monitorBtn = HudSkin.MenuButton(monitorRow, Loc.T("settings.monitor"), () =>
            {
                // The display layout is read fresh on each press; with one display there is nowhere to go.
                Screen.GetDisplayLayout(displays);
                if (displays.Count < 2) return;
                // Moves to the display after the one holding the main window, as NextMonitor picks
                // it, and hands Refresh to MoveToMonitor as its callback.
                int next = GameSettings.NextMonitor(GameSettings.MonitorIndex(displays, Screen.mainWindowDisplayInfo), displays.Count);
                GameSettings.MoveToMonitor(displays[next], Refresh);
            }, null, null, false);

            pair = Pair(page.transform);
            vsBtn = HudSkin.MenuButton(pair, Loc.T("settings.vsync"), () =>
            {
                GameSettings.VSync = !GameSettings.VSync;
                Refresh();
                GameSettings.Save();
                GameSettings.ApplyVSync();
            }, null, null, false);
            capBtn = HudSkin.MenuButton(pair, Loc.T("settings.frame_cap"), () =>
            {
                // NextCap picks the cap after the current one; both this and the VSync toggle end
                // with ApplyVSync, so the two settings are applied through the same call.
                GameSettings.FrameCap = FramePacing.NextCap(GameSettings.FrameCap);
                Refresh();
                GameSettings.Save();
                GameSettings.ApplyVSync();
            }, null, null, false);

            pair = Pair(page.transform);
            uiBtn = HudSkin.MenuButton(pair, Loc.T("settings.ui_scale"), () =>
            {
                // The next scale depends on the window size passed in, so the steps offered can
                // differ between screens; ScaleChanged is called before the labels are rewritten.
                GameSettings.UiScale = HudSkin.NextUiScale(GameSettings.UiScale, Screen.width, Screen.height);
                HudSkin.ScaleChanged();
                Refresh();
                GameSettings.Save();
            }, null, null, false);
            speedBtn = HudSkin.MenuButton(pair, Loc.T("settings.remember_speed"), () =>
            {
                GameSettings.RememberSpeed = !GameSettings.RememberSpeed;
                Refresh();
                GameSettings.Save();
            }, null, null, false);

            pair = Pair(page.transform);
            muteBtn = HudSkin.MenuButton(pair, Loc.T("settings.mute_bg"), () =>
            {
                GameSettings.MuteInBackground = !GameSettings.MuteInBackground;
                Refresh();
                GameSettings.Save();
            }, null, null, false);
            fpsBtn = HudSkin.MenuButton(pair, Loc.T("settings.show_fps"), () =>
            {
                GameSettings.ShowFps = !GameSettings.ShowFps;
                Refresh();
                GameSettings.Save();
                // Follow is called after the flag changes so the overlay can match the new ShowFps
                // value.
                FpsOverlay.Follow();
            }, null, null, false);

            pair = Pair(page.transform);
            edgeBtn = HudSkin.MenuButton(pair, Loc.T("settings.edge_scroll"), () =>
            {
                GameSettings.EdgeScroll = !GameSettings.EdgeScroll;
                Refresh();
                GameSettings.Save();
            }, null, null, false);

            pair = Pair(page.transform);
            shakeBtn = HudSkin.MenuButton(pair, Loc.T("settings.screen_shake"), () =>
            {
                GameSettings.ScreenShake = !GameSettings.ScreenShake;
                Refresh();
                GameSettings.Save();
            }, null, null, false);

            // Rewrites every label from current state, so it can be called after any single
            // change, after Reset, or on a window resize without needing to know what changed.
            void Refresh()
            {
                Relabel(modeBtn, Row("settings.display", Loc.T(ModeKeys[GameSettings.DisplayMode])));
                // The size list is fetched again here, so the resolution handler steps through the
                // same list the label was computed from.
                res = GameSettings.SizeList();
                Relabel(resBtn, Row("settings.resolution", ResName(res)));
                // The layout is read again as well, so the monitor button hides itself when only
                // one display is left.
                Screen.GetDisplayLayout(displays);
                if (monitorBtn != null) monitorBtn.gameObject.SetActive(displays.Count > 1);
                // The row stays while it holds the language button, even on a single display.
                if (monitorRow != null) monitorRow.gameObject.SetActive(displays.Count > 1 || langBtn != null);
                // Shows the active language's name through its lang.<code> key.
                Relabel(langBtn, Row("settings.language", Loc.T("lang." + Loc.Code(Loc.Current))));
                Relabel(monitorBtn, Row("settings.monitor", GameSettings.MonitorLabel(GameSettings.MonitorIndex(displays, Screen.mainWindowDisplayInfo), displays.Count)));
                Relabel(vsBtn, Row("settings.vsync", OnOff(GameSettings.VSync)));
                // While VSync is on, the cap shows the VSync label instead of a value.
                Relabel(capBtn, Row("settings.frame_cap", GameSettings.VSync ? Loc.T("settings.vsync") : FramePacing.CapLabel(GameSettings.FrameCap)));
                // VSync sets the rate, so the cap waits while it is on.
                if (capBtn != null) capBtn.interactable = !GameSettings.VSync;
                Relabel(muteBtn, Row("settings.mute_bg", OnOff(GameSettings.MuteInBackground)));
                Relabel(fpsBtn, Row("settings.show_fps", OnOff(GameSettings.ShowFps)));
                Relabel(uiBtn, Row("settings.ui_scale", HudSkin.UiScaleLabel(GameSettings.UiScale, Screen.width, Screen.height)));
                Relabel(speedBtn, Row("settings.remember_speed", OnOff(GameSettings.RememberSpeed)));
                Relabel(edgeBtn, Row("settings.edge_scroll", OnOff(GameSettings.EdgeScroll)));
                Relabel(shakeBtn, Row("settings.screen_shake", OnOff(GameSettings.ScreenShake)));
            }
            // First fill of the labels; until now each button carries only its bare translated
            // title.
            Refresh();

            // This last row holds the keybinds and reset buttons; it is made after Refresh, which
            // never touches it.
            pair = Pair(page.transform);

            // The keybinds page is built beside the settings page and swapped in and out with it.
            GameObject binds = null;
            void ToBinds() { HudSkin.Swap(page, binds, 10f); }
            void ToSettings() { HudSkin.Swap(binds, page, 10f); }

            // Built under the same parent as the settings page, not inside it, and kept hidden
            // until ToBinds swaps it in.
            binds = KeybindsPage.Build(parent, ToSettings);
            binds.SetActive(false);
            // The link registers both pages for CloseKeybinds and HideKeybinds and destroys the
            // keybinds page when this page is destroyed.
            page.AddComponent<KeybindsLink>().Init(page, binds);

            HudSkin.MenuButton(pair, Loc.T("settings.keybinds"), ToBinds, null, null, false);
            HudSkin.MenuButton(pair, Loc.T("settings.reset"), () =>
            {
                // Resets, saves and applies everything, then pushes the default volumes into the
                // three sliders, re-syncs the FPS overlay and rewrites the labels.
                GameSettings.ResetToDefaults();
                GameSettings.Save();
                GameSettings.Apply();
                HudSkin.SetSliderValue(master, GameSettings.Master);
                HudSkin.SetSliderValue(music, GameSettings.Music);
                HudSkin.SetSliderValue(effects, GameSettings.Effects);
                FpsOverlay.Follow();
                Refresh();
            }, "button_dark");

            HudSkin.MenuButton(page.transform, Loc.T("common.back"), onBack, null, null, true);

            // Runs after every row is filled, because it only edits LayoutElements already present
            // under each Pair row.
            HalveRows(page);
            // The labels follow the window's size, which can change without any button being pressed.
            page.AddComponent<WindowWatch>().Changed = Refresh;
            return page;
        }

        /// <summary>Closes an open keybinds page, going back to settings: true if there was one to
        /// close, so Escape stops at it rather than closing the settings beneath.</summary>
        public static bool CloseKeybinds()
        {
            // Stops at the first link that closes something; a link whose keybinds page is hidden
            // or already leaving returns false and the search goes on.
            foreach (KeybindsLink link in KeybindsLink.Live)
            {
                if (link.Close()) return true;
            }
            return false;
        }

        /// <summary>Hides every keybinds page on the spot, cancelling any swap under way. The page
        /// keeps its GameObject and its <see cref="KeybindsLink"/>.</summary>
        public static void HideKeybinds()
        {
            foreach (KeybindsLink link in KeybindsLink.Live) link.Hide();
        }

        /// <summary>Closes whichever language sheet is open: True if there was one to close, so Escape
        /// stops at it rather than carrying on to the page and the menu beneath.</summary>
        public static bool CloseDropdown()
        {
            // Only the sheet opened last is tracked; with none opened, or that one already shut,
            // Escape falls through.
            if (Dropdown.Current == null || !Dropdown.Current.IsOpen) return false;
            Dropdown.Current.Close();
            return true;
        }

        /// <summary>The size the sheet needs for <paramref name="count"/> swatches: four columns, as
        /// many rows as it takes, with the gaps between them and the padding around them.</summary>
        public static Vector2 PickerSize(int count)
        {
            // Ceiling division of count by the column count. For 10 swatches rows = (10 + 3) / 4 =
            // 3, the width is 4 * 134 + 3 * 3 + 2 * 4 = 553 and the height 3 * 24 + 2 * 3 + 2 * 4
            // = 86.
            int rows = (count + PickerColumns - 1) / PickerColumns;
            return new Vector2(PickerColumns * PickerCell.x + (PickerColumns - 1) * PickerGap + PickerPad * 2,
                rows * PickerCell.y + (rows - 1) * PickerGap + PickerPad * 2);
        }

        /// <summary>The sheet's order of the languages: English first, then by the script of the name
        /// (Latin, Cyrillic, Greek, the rest), names compared ordinally within a band.</summary>
        public static List<Language> PickerOrder(IEnumerable<Language> languages)
        {
            // Sorts a copy, so the caller's sequence is left as it was.
            List<Language> order = new List<Language>(languages);

            order.Sort((a, b) =>
            {
                // The script band decides first; only languages in the same band are compared by
                // their decomposed names.
                int compare = Band(a).CompareTo(Band(b));
                return compare != 0 ? compare : string.CompareOrdinal(Name(a), Name(b));
            });
            return order;
        }

        /// <summary>Steps one grid cell over, wrapping inside the row or the column, so every arrow
        /// has somewhere to land on every swatch, the partial last row included.</summary>
        public static int PickerStep(int i, int count, int dx, int dy)
        {
            // Index to grid position, row-major: with four columns index 9 is row 2, column 1.
            int row = i / PickerColumns, col = i % PickerColumns;
            // A horizontal step takes precedence; dy is only read when dx is zero.
            if (dx != 0)
            {
                // Width of this row: full rows hold four, the last may hold fewer. With 10
                // swatches row 2 holds 10 - 8 = 2, so Right from 9 gives 8 + (1 + 1 + 2) % 2 = 8.
                int inRow = Mathf.Min(PickerColumns, count - row * PickerColumns);
                // Adding inRow before the modulus keeps a left step from column 0 non-negative:
                // index 8 with dx = -1 gives 8 + (0 - 1 + 2) % 2 = 9.
                return row * PickerColumns + (col + dx + inRow) % inRow;
            }
            // Height of this column, counting the indexes below count that share col. With 10
            // swatches column 1 holds 1, 5 and 9, so down = (10 - 1 + 3) / 4 = 3, and Down from 9
            // gives ((2 + 1 + 3) % 3) * 4 + 1 = 1.
            int down = (count - col + PickerColumns - 1) / PickerColumns;
            return ((row + dy + down) % down) * PickerColumns + col;
        }

        internal static string Name(Language l)
        {
            // The translated name is decomposed with FormD, so an accented letter becomes its base
            // letter followed by combining marks; the ordinal sort and Band's first-character test
            // then see the base letter.
            string name = Loc.T("lang." + Loc.Code(l));
            return name.Normalize(NormalizationForm.FormD);
        }

        internal static int Band(Language l)
        {
            // English takes band 0, so it sorts first whatever its name.
            if (l == Language.English) return 0;
            char first = Name(l)[0];
            if (first < 0x0250) return 1;                          // Latin and the diacritics of Extended Latin
            if (0x0400 <= first && first < 0x0530) return 2;       // Cyrillic
            if (0x0370 <= first && first < 0x0400) return 3;       // Greek
            return 4;
        }

        /// <summary>
        /// Sits on the settings page and holds the handles of that page and its keybinds page; Live
        /// lets the static helpers reach every such pair currently alive.
        /// </summary>
        private sealed class KeybindsLink : MonoBehaviour
        {
            /// <summary>
            /// Entries join in Init and leave in OnDestroy.
            /// </summary>
            public static readonly List<KeybindsLink> Live = new List<KeybindsLink>();

            private GameObject page;
            private GameObject binds;

            public void Init(GameObject settings, GameObject keybinds)
            {
                page = settings;
                binds = keybinds;
                // Called once, right after AddComponent in Build; a second call would list this
                // link twice.
                Live.Add(this);
            }

            public bool Close()
            {
                // Nothing to close when the keybinds page is gone, inactive in the hierarchy, or
                // already reported as leaving by HudSkin.Leaving, so a second Escape during the
                // swap is passed on.
                if (binds == null || !binds.activeInHierarchy || HudSkin.Leaving(binds)) return false;
                HudSkin.Swap(binds, page, 10f);
                return true;
            }

            public void Hide()
            {
                if (binds == null) return;
                HudSkin.CancelLeave(binds);
                binds.SetActive(false);
            }

            private void OnDestroy()
            {
                Live.Remove(this);
                if (binds == null) return;
                // The keybinds page sits beside the settings page under the shared parent, so
                // without this it would outlive it. Outside play mode Destroy is not allowed,
                // hence DestroyImmediate.
                if (Application.isPlaying) Destroy(binds);
                else DestroyImmediate(binds);
            }
        }

        /// <summary>The language sheet: a click-to-close wash over the page, then a grid of swatches,
        /// one per language.</summary>
        private sealed class Dropdown : MonoBehaviour
        {
            /// <summary>The sheet opened last, for <see cref="CloseDropdown"/>.</summary>
            public static Dropdown Current;

            /// <summary>
            /// Each language with its swatch, in sheet order; Open recolours from it and Build
            /// wires the arrow navigation by its indexes.
            /// </summary>
            private readonly List<(Language lang, Button button)> rows = new List<(Language lang, Button button)>();
            /// <summary>
            /// The CanvasGroups HidePage faded with their earlier alphas, and the Graphics it
            /// switched off, so closing restores exactly those and nothing else.
            /// </summary>
            private readonly List<(CanvasGroup group, float alpha)> hidden = new List<(CanvasGroup group, float alpha)>();
            private readonly List<Graphic> hiddenGraphics = new List<Graphic>();
            private GameObject sheet;
            private GameObject list;
            private Button owner;
            private static Sprite chevron;
            /// <summary>
            /// Open state is read from the list alone; every path switches the sheet together with
            /// it.
            /// </summary>
            public bool IsOpen => list != null && list.activeSelf;

            public static Dropdown Build(GameObject page, Button owner, Action<Language> pick)
            {
                // Added to the page itself, so OnDisable runs whenever the page is deactivated.
                Dropdown d = page.AddComponent<Dropdown>();
                d.owner = owner;
                Chevron(owner.transform);
                d.sheet = new GameObject("DropdownSheet", typeof(RectTransform));
                d.sheet.transform.SetParent(page.transform, false);
                // ignoreLayout keeps the wash out of the page's layout group, so it takes no slot
                // among the rows; it is then centred and made very large so it reaches well past
                // the page.
                d.sheet.AddComponent<LayoutElement>().ignoreLayout = true;
                RectTransform sheetRect = (RectTransform)d.sheet.transform;
                sheetRect.pivot = sheetRect.anchorMin = sheetRect.anchorMax = new Vector2(0.5f, 0.5f);
                sheetRect.sizeDelta = new Vector2(20000, 20000);
                d.sheet.AddComponent<Image>().color = HudSkin.Wash;
                // No transition and no navigation: a click anywhere on the wash closes the sheet,
                // and the arrow keys never select it.
                Button sheetButton = d.sheet.AddComponent<Button>();
                sheetButton.transition = Selectable.Transition.None;
                sheetButton.navigation = new Navigation { mode = Navigation.Mode.None };
                sheetButton.onClick.AddListener(d.Close);

                // Four swatches to a row, in the order of PickerOrder.
                d.list = HudSkin.Panel(page.transform, "LanguageList");
                d.list.AddComponent<LayoutElement>().ignoreLayout = true;
                // The panel's VerticalLayoutGroup is set to stretch the grid to its width and add
                // PickerPad on each side.
                VerticalLayoutGroup listLayout = d.list.GetComponent<VerticalLayoutGroup>();
                listLayout.childControlWidth = listLayout.childForceExpandWidth = true;
                listLayout.padding = new RectOffset(PickerPad, PickerPad, PickerPad, PickerPad);
                listLayout.spacing = 0;
                RectTransform listRect = (RectTransform)d.list.transform;
                listRect.pivot = listRect.anchorMin = listRect.anchorMax = new Vector2(0.5f, 0.5f);
                GameObject gridObj = new GameObject("Grid", typeof(RectTransform));
                gridObj.transform.SetParent(d.list.transform, false);
                GridLayoutGroup grid = gridObj.AddComponent<GridLayoutGroup>();
                grid.cellSize = PickerCell;
                grid.spacing = new Vector2(PickerGap, PickerGap);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = PickerColumns;
                // Swatches are added in PickerOrder, so index i of rows is also cell i of the
                // grid, which the navigation below depends on.
                foreach (Language lang in PickerOrder(Loc.Languages))
                {
                    Language chosen = lang;
                    Button row = HudSkin.MenuButton(gridObj.transform, Loc.T("lang." + Loc.Code(chosen)), () =>
                    {
                        // The sheet closes and the page reappears before the pick saves and calls
                        // back.
                        d.Close();
                        pick(chosen);
                    });
                    row.gameObject.name = "Lang_" + Loc.Code(chosen);
                    // Each swatch uses the font HudSkin gives for its language, so each name draws
                    // in its own script.
                    row.GetComponentInChildren<Text>().font = HudSkin.FontFor(chosen);
                    d.rows.Add((chosen, row));
                }
                int count = d.rows.Count;
                // The list is sized by PickerSize from the same columns, cell, gap and padding as
                // the grid.
                listRect.sizeDelta = SettingsPage.PickerSize(count);
                // Arrows follow the grid, wrapping inside the row or the column.
                for (int i = 0; i < count; i++)
                {
                    Button b = d.rows[i].button;
                    // With 10 swatches, Right from index 9 lands on 8 and Down from 9 lands on 1.
                    b.navigation = new Navigation { mode = Navigation.Mode.Explicit,
                        selectOnUp = d.rows[PickerStep(i, count, 0, -1)].button,
                        selectOnDown = d.rows[PickerStep(i, count, 0, 1)].button,
                        selectOnLeft = d.rows[PickerStep(i, count, -1, 0)].button,
                        selectOnRight = d.rows[PickerStep(i, count, 1, 0)].button };
                }

                // Both start hidden; only Open shows them.
                d.sheet.SetActive(false);
                d.list.SetActive(false);
                return d;
            }

            public void Toggle()
            {
                if (IsOpen) Close();
                else Open();
            }

            public void Open()
            {
                // Marks this sheet as the one CloseDropdown shuts.
                Current = this;
                foreach ((Language lang, Button button) in rows)
                {
                    // The language in use is inked blue and the rest plain, redone on each open so
                    // a change made since then shows.
                    button.GetComponentInChildren<Text>(true).color =
                        lang == GameSettings.Language ? HudSkin.BlueInk : HudSkin.Ink;
                }

                sheet.SetActive(true);
                list.SetActive(true);
                // The page's content is faded first; then the wash and the list move to the end of
                // the sibling order, which draws them last, the list above the wash.
                HidePage(true);
                sheet.transform.SetAsLastSibling();
                list.transform.SetAsLastSibling();
                RectTransform listRect = (RectTransform)list.transform;
                // Recentred and rebuilt at once so the grid is laid out before the first frame it
                // is seen.
                listRect.anchoredPosition = Vector2.zero;
                LayoutRebuilder.ForceRebuildLayoutImmediate(listRect);

                // With the keyboard in use, the current language takes the selection.
                EventSystem events = EventSystem.current;
                // With the mouse in use, as FocusBrackets reports it for the owner, the selection
                // is left alone.
                if (events != null && FocusBrackets.KeyboardOn(owner))
                {
                    foreach ((Language lang, Button button) in rows)
                    {
                        if (lang == GameSettings.Language) events.SetSelectedGameObject(button.gameObject);
                    }
                }
            }

            public void Close()
            {
                // Closing a shut sheet does nothing, so the wash, a swatch and Escape can all call
                // it safely in turn.
                if (!IsOpen) return;
                sheet.SetActive(false);
                list.SetActive(false);
                HidePage(false);
                EventSystem events = EventSystem.current;
                // The selection returns to the language button only when that button is still
                // active and the keyboard is in use.
                if (events != null && owner != null && owner.gameObject.activeInHierarchy
                    && FocusBrackets.KeyboardOn(owner))
                {
                    events.SetSelectedGameObject(owner.gameObject);
                }
            }

            /// <summary>Leaving the page shuts the sheet quietly, without handing the selection back
            /// to the button.</summary>
            private void OnDisable()
            {
                // Guarded because OnDisable can run while the object is being torn down.
                if (sheet != null) sheet.SetActive(false);
                if (list != null) list.SetActive(false);
                HidePage(false);
            }

            /// <summary>Hides the page's own cards and drawn surface while the list is open, then puts
            /// them back exactly as they were.</summary>
            private void HidePage(bool hide)
            {
                if (!hide)
                {
                    // Restores each saved alpha and re-enables each Graphic, skipping any
                    // destroyed since, then empties both lists so the next hide records fresh
                    // values.
                    foreach ((CanvasGroup group, float alpha) in hidden) if (group != null) group.alpha = alpha;
                    foreach (Graphic graphic in hiddenGraphics) if (graphic != null) graphic.enabled = true;
                    hidden.Clear();
                    hiddenGraphics.Clear();
                    return;
                }
                // Already hidden: a second pass would record the zero alphas as the originals and
                // the page could never come back.
                if (hidden.Count > 0 || hiddenGraphics.Count > 0) return;

                // The page's own surface is a Graphic, not a CanvasGroup, so it is switched off separately.
                foreach (Graphic graphic in GetComponents<Graphic>())
                    if (graphic.enabled) { graphic.enabled = false; hiddenGraphics.Add(graphic); }

                // Each direct child but the sheet and the list is faded through a CanvasGroup,
                // added where missing; alpha 0 hides it without deactivating it, so the page's
                // layout is left as it was.
                foreach (Transform child in transform)
                {
                    if (child.gameObject == sheet || child.gameObject == list) continue;
                    CanvasGroup group = child.GetComponent<CanvasGroup>();
                    if (group == null) group = child.gameObject.AddComponent<CanvasGroup>();
                    hidden.Add((group, group.alpha));
                    group.alpha = 0;
                }
            }

            private void OnDestroy()
            {
                // Clears the static handle so CloseDropdown never reaches a destroyed sheet.
                if (Current == this) Current = null;
            }

            private static void Chevron(Transform plank)
            {
                // A small arrow on the button's right edge, 8 units in, 5 by 3 in size, kept out
                // of the layout and out of raycasts so clicks still reach the button.
                GameObject mark = new GameObject("Chevron", typeof(RectTransform));
                mark.transform.SetParent(plank, false);
                mark.AddComponent<LayoutElement>().ignoreLayout = true;
                Image image = mark.AddComponent<Image>();
                image.sprite = ChevronSprite();
                image.color = HudSkin.Ink;
                image.raycastTarget = false;
                RectTransform rect = (RectTransform)mark.transform;
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
                rect.sizeDelta = new Vector2(5, 3);
                rect.anchoredPosition = new Vector2(-8, 0);
            }

            private static Sprite ChevronSprite()
            {
                // Built once and shared by every sheet's chevron.
                if (chevron != null) return chevron;
                Texture2D texture = new Texture2D(5, 3, TextureFormat.RGBA32, false)
                {
                    name = "Chevron", filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave,
                };
                // Texture rows start at the bottom. Row 0 fills x = 2, row 1 x = 1 to 3, row 2 x =
                // 0 to 4; the rest stay transparent, giving a triangle wide at the top and pointed
                // at the bottom.
                Color32[] pixels = new Color32[15];
                for (int y = 0; y < 3; y++)
                    for (int x = 2 - y; x <= 2 + y; x++) pixels[y * 5 + x] = new Color32(255, 255, 255, 255);
                texture.SetPixels32(pixels);
                texture.Apply();
                // The sprite covers the whole 5 by 3 texture, centred, at 16 pixels per unit.
                chevron = Sprite.Create(texture, new Rect(0, 0, 5, 3), new Vector2(0.5f, 0.5f), 16, 0, SpriteMeshType.FullRect);
                chevron.name = "Chevron";
                return chevron;
            }
        }

        /// <summary>
        /// Calls Changed when enabled and then on any frame where the window's width or height
        /// differs from the last seen.
        /// </summary>
        private sealed class WindowWatch : MonoBehaviour
        {
            public Action Changed;
            private int w, h;

            /// <summary>
            /// Added to an active object, OnEnable runs inside AddComponent before Changed is
            /// assigned, hence the null-conditional; later re-enables refresh the labels straight
            /// away.
            /// </summary>
            private void OnEnable() { w = Screen.width; h = Screen.height; Changed?.Invoke(); }

            private void LateUpdate()
            {
                // Checked in LateUpdate, so a size change is acted on at the end of the frame in
                // which it is seen.
                if (Screen.width == w && Screen.height == h) return;
                w = Screen.width;
                h = Screen.height;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// A horizontal row that sizes its children and spreads them across the width; HalveRows
        /// finds these rows by the name Pair.
        /// </summary>
        private static Transform Pair(Transform parent)
        {
            GameObject obj = new GameObject("Pair", typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            HorizontalLayoutGroup layout = obj.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = PairGap;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return obj.transform;
        }

        /// <summary>Gives the buttons of each pair equal widths, whatever their labels.</summary>
        private static void HalveRows(GameObject page)
        {
            // Only direct children named Pair are touched, so the title, sliders and back button
            // keep their own sizes.
            foreach (Transform row in page.transform)
            {
                if (row.name != "Pair") continue;
                foreach (Transform child in row)
                {
                    LayoutElement element = child.GetComponent<LayoutElement>();
                    if (element == null) continue;
                    // Zero minimum and preferred widths with equal flexible width make the row
                    // give each button the same share, so a long label cannot widen its side; a
                    // row with one button is filled by it.
                    element.minWidth = 0;
                    element.preferredWidth = 0;
                    element.flexibleWidth = 1;
                }
            }
        }

        private static string OnOff(bool on) => Loc.T(on ? "common.on" : "common.off");
        /// <summary>
        /// Every label reads as key: value, such as the translated VSync key followed by the
        /// translated on or off.
        /// </summary>
        private static string Row(string key, string value) => Loc.T(key) + ": " + value;

        private static void Relabel(Button b, string text)
        {
            // Null buttons are skipped, which lets Refresh relabel langBtn and the others
            // unconditionally.
            if (b == null) return;
            Text label = b.GetComponentInChildren<Text>();
            if (label != null) label.text = text;
        }

        /// <summary>The size the resolution button shows: the listed size in use, or the window's
        /// own size when none of the list is.</summary>
        private static string ResName(Resolution[] res)
        {
            // Any index outside the list, such as a negative one, falls back to the window's
            // current size, written as for example 1280x720.
            int i = GameSettings.ShownIndex(res);
            return i < 0 || i >= res.Length ? $"{Screen.width}x{Screen.height}" : $"{res[i].width}x{res[i].height}";
        }
    }
}
