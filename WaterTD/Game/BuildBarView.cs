/*
 * Builds a horizontal row of build slots under a given parent and restyles them on each Refresh
 * from a BuildController. Build adds slots in a fixed order: one per placeable definition, then
 * locked teaser slots, then an optional reinforce slot. Refresh walks the same list and uses each
 * entry's position to index a per-slot cache of count text, so Build must run first and Refresh
 * must be called again after any rebuild. The static helpers format the hover lines and count
 * labels, using int.MaxValue to mean "no limit".
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.Buildables;
using WaterTD.ArtPipeline;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>
    /// The build bar: one slot per placeable, picked by hotkey, click or left-drag. Teaser slots show what comes later.
    /// </summary>
    public class BuildBarView
    {
        /// <summary>The slot icon's scale over its native rects.</summary>
        const float IconScale = 2f;

        public GameObject Root { get; private set; }

        readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Parallel to entries: the last two numbers and the formatted count for each slot,
        /// reallocated by CountFor whenever its length stops matching entries.Count.
        /// </summary>
        int[] countA = new int[0];
        int[] countB = new int[0];
        string[] countText = new string[0];

        struct Entry
        {
            public BuildableDefinition def;
            public SpecKind spec;
            public HudSkin.Slot slot;
            public BuildBarDrag drag;
            public bool teaser;
        }

        /// <summary>
        /// Checks run in order: no controller or definition gives empty text, a cap of zero or less
        /// gives the bare title, a specialist block gives the refusal, and otherwise the count is
        /// appended (title "X", 2 placed, cap 5 gives "X  2/5").
        /// </summary>
        public static string SlotLine(BuildController c, BuildableDefinition def)
        {
            if (c == null || def == null) return string.Empty;
            var title = Roster.Title(def.kind);
            var cap = c.KindCap(def.kind);
            if (cap <= 0) return title;
            if (c.SpecialistBlocks(def.kind)) return BuildRules.SpecialistRefusal(c.StandingKind(null).Value);
            return ArmedLine(title, c.PlacedOf(def.kind), cap);
        }

        public void Build(Transform parent, BuildController c)
        {
            Root = new GameObject("BuildBar", typeof(RectTransform));
            Root.transform.SetParent(parent, false);
            // The bar starts hidden and Build never shows it.
            Root.SetActive(false);
            var row = Root.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 3; row.childForceExpandWidth = false; row.childForceExpandHeight = false;
            row.childControlWidth = true; row.childControlHeight = true; row.childAlignment = TextAnchor.MiddleCenter;
            var fit = Root.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize; fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // With no controller the empty, hidden bar still exists, so Root is set after every
            // Build call.
            if (c == null) return;
            for (int i = 0; i < c.Placeable.Count; i++)
            {
                // A null definition is skipped but i still advances, so hotkey digits stay tied to
                // list position.
                var def = c.Placeable[i]; if (def == null) continue;
                string d = Digit(i);
                // Declared before the click lambda and assigned after MakeSlot so the closure sees
                // the component; a click that ends a drag then does not also arm placement.
                BuildBarDrag drag = null;
                var slot = HudSkin.MakeSlot(Root.transform, "ui.icon." + Roster.Key(def.kind) + "_s", d, () =>
                {
                    if (drag == null || !drag.Dragged) c.SetPlace(def, SpecKind.None);
                }, IconScale);
                drag = slot.Button.gameObject.AddComponent<BuildBarDrag>();
                drag.Controller = c; drag.Definition = def;
                HoverName.Add(slot.Button.gameObject, () => SlotLine(c, def), false);
                HudSkin.SlotCount(slot);
                entries.Add(new Entry { def = def, spec = SpecKind.None, slot = slot, drag = drag });
            }
            // teasers: kinds you have not reached yet, locked
            foreach (var t in DemoTeasers.Turrets)
            {
                // Teasers fill only the orders between the placeable list and the wall slot: with
                // 3 placeables and WallSlot 6, orders 3, 4 and 5 get teasers.
                if (t.order < c.Placeable.Count || t.order >= c.WallSlot) continue;
                var boxed = HudSkin.MakeSlot(Root.transform, t.silhouetteKey, Digit(t.order), null, IconScale);
                // Copied into a local so the hover lambda keeps this teaser's key.
                var n = t.nameKey;
                HoverName.Add(boxed.Button.gameObject, () => Loc.T(n), false);
                HudSkin.SlotCount(boxed);
                DemoTeasers.Padlock(boxed);
                entries.Add(new Entry { def = null, spec = SpecKind.None, slot = boxed, teaser = true });
            }
            // reinforce; tool-select only
            if (c.ReinforceEnabled)
            {
                string d = Digit(c.WallSlot);
                var wall = HudSkin.MakeSlot(Root.transform, "ui.icon.reinforce_s", d, () => c.Tool = BuildTool.Reinforce, IconScale);
                HoverName.Add(wall.Button.gameObject, () => StampLine(c.ReinforceStampsLeft, c.LevelStamps), false);
                HudSkin.SlotCount(wall);
                // Null def with teaser false is how Refresh recognises the reinforce slot.
                entries.Add(new Entry { def = null, spec = SpecKind.None, slot = wall });
            }
        }

        /// <summary>The rect of the kind's page slot, for the tour markers.</summary>
        public RectTransform SlotRectOf(BuildableKind kind)
        {
            foreach (var e in entries)
                if (e.def != null && e.def.kind == kind && e.slot != null && e.slot.Button != null)
                    return e.slot.Button.transform as RectTransform;
            return null;
        }

        static string Digit(int slot)
        {
            // the key that picks it, so the hotkey legend and the slot always agree
            char label = BuildController.HotkeyLabel(slot);
            // A '\0' label means the slot has no hotkey, so the label is left blank.
            return label == '\0' ? "" : label.ToString();
        }

        string CountFor(int i, int a, int b, bool stamps)
        {
            // A size change discards every cached string, so the next call formats afresh.
            if (countText.Length != entries.Count)
            {
                countA = new int[entries.Count];
                countB = new int[entries.Count];
                countText = new string[entries.Count];
            }
            // Unchanged numbers return the cached string and avoid formatting a new one on every
            // refresh.
            if (countText[i] != null && countA[i] == a && countB[i] == b) return countText[i];
            countA[i] = a;
            countB[i] = b;
            return countText[i] = stamps ? StampCount(a, b) : SlotCount(a, b);
        }

        public void Refresh(BuildController c)
        {
            if (c == null) return;
            // gi counts every entry, teasers included, so it matches the entry's index into the
            // count cache.
            int gi = -1, sockets = 0;
            foreach (var e in entries)
            {
                gi++;
                if (e.teaser) continue;
                if (e.def == null) // reinforce — the number picks the tool
                {
                    int left = c.ReinforceStampsLeft;
                    // int.MaxValue stands for unlimited stamps, so the slot counts as available.
                    bool ok = left == int.MaxValue || left > 0;
                    e.slot.SetState((c.Tool == BuildTool.Reinforce), ok, false, false);
                    SetCount(e.slot, CountFor(gi, left, c.LevelStamps, stamps: true));
                    continue;
                }
                bool locked = c.KindLocked(e.def.kind);
                bool armed = c.Tool == BuildTool.Place && c.PlaceDefinition == e.def && c.Moving == null;
                int placed = c.PlacedOf(e.def.kind), cap = c.KindCap(e.def.kind);
                // Available only while below the cap and not blocked by a specialist.
                bool can = placed < cap && !c.SpecialistBlocks(e.def.kind);
                bool held = e.drag != null && e.drag.Pressed;
                bool socket = Socket(c, e.def);
                e.slot.SetState(armed || held, can, false, locked);
                // Runs after SetState so the dim colour overrides whatever colour SetState
                // applied.
                if (socket && !locked) e.slot.IconImage.color = HudSkin.IconDim;
                // Locked slots show no count.
                SetCount(e.slot, locked ? "" : CountFor(gi, placed, cap, stamps: false));
                // sockets++ gives each slot with an owed arrival its own running index within this
                // pass.
                if (!locked && UnlockArrival.Owed(true, (int)e.def.kind)) UnlockArrival.Tick(e.slot, true, (int)e.def.kind, sockets++, armed || held);
            }
        }

        public static bool Socket(BuildController c, BuildableDefinition def)
        {
            // True while this definition is being dragged from the bar, or for a short time after
            // a loss from this definition.
            return c != null && def != null
                && ((c.BarDragging && c.PlaceDefinition == def)
                    || (c.LostFrom == def && LossShowing(VisualClock.Now - c.LostAt)));
        }

        static bool LossShowing(float since)
        {
            // The window is (LoseFrames - 2) / 30 seconds; with LoseFrames 20 that is 0.6 s, and a
            // negative elapsed time never counts.
            return since >= 0f && since < (BuildFx.LoseFrames - 2) / 30f;
        }

        public static string ArmedLine(string title, int placed, int cap)
        {
            // An unlimited cap shows only the title.
            if (cap == int.MaxValue) return title;
            return string.Format("{0}  {1}/{2}", title, placed, cap);
        }

        public static string SlotCount(int placed, int cap)
        {
            // A cap of zero or less, or an unlimited one, gives an empty label.
            if (cap > 0 && cap != int.MaxValue) return string.Format("{0}/{1}", placed, cap);
            return "";
        }

        public static string StampCount(int left, int total)
        {
            // Unlimited stamps show no count.
            if (left == int.MaxValue) return "";
            return string.Format("{0}/{1}", left, total);
        }

        static void SetCount(HudSkin.Slot slot, string text)
        {
            // unchanged text never reaches the renderer
            if (slot.Count == null || slot.Count.text == text) return;
            slot.Count.text = text;
        }

        public static string StampLine(int left, int total)
        {
            if (left == int.MaxValue) return Loc.T("hud.wall");
            // The localized text receives the values under the names "left" and "total".
            return Loc.F("hud.wall_stamps", new (string, object)[] { ("left", left), ("total", total) });
        }
    }
}
