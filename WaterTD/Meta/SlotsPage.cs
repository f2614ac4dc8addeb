using System;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta;

/// <summary>
/// Pick a save slot: three saves, each row showing the slot's summary line.
/// One panel serves both jobs: "Load game" can only pick a filled slot,
/// "New game" can pick any slot (an empty one starts fresh; any other asks
/// to confirm the overwrite). In Load mode every row carries a delete button
/// to its right, shown only where the slot is not empty, see CanDelete.
/// </summary>
public sealed class SlotsPage
{
    public enum Mode { Load, New }
    public GameObject Root { get; private set; }
    public const float Width = 440f;
    public const float DeleteWidth = 72f;

    /// <summary>Picking a row picks the slot: Load loads it, New starts a
    /// fresh game in it or asks to overwrite it. Delete for a slot. Back
    /// returns to the menu.</summary>
    public static SlotsPage Build(Transform canvas, int campaignLevels,
                                   Action<int> load, Action<int> fresh,
                                   Action<int> overwrite, Action<int> delete,
                                   Action back)
    {
        var p = new SlotsPage();
        p.levels = campaignLevels;
        p.onLoad = load;
        p.onNew = fresh;
        p.onOverwrite = overwrite;
        p.onDelete = delete;
        p.Root = HudSkin.Dialog(canvas, "Slots", Width);
        p.title = HudSkin.Title(p.Root.transform, Loc.T("menu.load_game"), 16);
        // One row per slot: the slot button takes the width, the delete
        // button sits at its right edge.
        for (int i = 0; i < 3; i++)
        {
            // The slot is 1-based and copied per pass. A lambda that captured i would see its
            // final value in every row.
            int slot = i + 1;
            var row = new GameObject("Slot", typeof(RectTransform));
            row.transform.SetParent(p.Root.transform, false);
            var g = row.AddComponent<HorizontalLayoutGroup>();
            g.spacing = 4f; g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = g.childForceExpandHeight = false;
            p.rows[i] = HudSkin.MenuButton(row.transform, Loc.F("slots.slot", ("slot", (object)slot)), () => p.Pick(slot));
            p.rows[i].GetComponent<LayoutElement>().flexibleWidth = 1f;
            p.deletes[i] = HudSkin.MenuButton(row.transform, Loc.T("slots.delete"), () => p.Delete(slot));
            var trash = p.deletes[i].GetComponent<LayoutElement>();
            trash.minWidth = trash.preferredWidth = DeleteWidth;
            trash.flexibleWidth = 0f;
            // The delete label is drawn in the soft ink, so the eye reads
            // the slot button first.
            p.deletes[i].GetComponentInChildren<Text>().color = HudSkin.InkSoft;
            // Hidden delete buttons stay laid out; the CanvasGroup hides them
            // and turns off their input.
            p.deletes[i].gameObject.AddComponent<CanvasGroup>();
        }
        HudSkin.MenuButton(p.Root.transform, Loc.T("common.back"), () => back?.Invoke(), "button", null, true);
        return p;
    }

    Text title;
    Mode mode;
    readonly Button[] rows = new Button[3];
    readonly Button[] deletes = new Button[3];
    /// <summary>
    /// Pick and Delete index this by slot - 1, so it needs at least three entries.
    /// </summary>
    SaveSlots.Summary[] read = new SaveSlots.Summary[3];
    int levels;
    Action<int> onLoad, onNew, onOverwrite, onDelete;

    // Whether a slot row is a real button: Load only lights filled slots.
    public static bool RowLive(Mode m, SaveSlots.State s)
        => m == Mode.New || s == SaveSlots.State.Filled;

    // The delete button is offered only in Load mode and only for a slot
    // that is not empty.
    public static bool CanDelete(Mode m, SaveSlots.State s)
        => m == Mode.Load && s != SaveSlots.State.Empty;

    // New game asks before overwriting any slot that is not empty.
    public static bool NeedsConfirm(SaveSlots.State s)
        => s != SaveSlots.State.Empty;

    public void Show(Mode m, SaveSlots.Summary[] summaries)
    {
        mode = m;
        // The array is kept by reference, not copied.
        read = summaries;
        title.text = Loc.T(m == Mode.Load ? "menu.load_game" : "menu.new_game");
        int active = SaveSlots.Active;
        for (int i = 0; i < rows.Length; i++)
        {
            var s = summaries[i];
            string line = SaveSlots.Line(s, levels);
            // The "> " mark is shown only in Load mode, and only on a filled active slot.
            if (m == Mode.Load && s.slot == active && s.state == SaveSlots.State.Filled) line = "> " + line;
            var text = rows[i].GetComponentInChildren<Text>(true);
            text.text = line;
            bool live = RowLive(m, s.state);
            rows[i].interactable = live;
            text.color = live ? HudSkin.Ink : HudSkin.InkSoft;
            var trash = deletes[i];
            // In Load mode every row keeps its delete button laid out, so all slot buttons share
            // one width. In New mode the slot button takes the full row.
            trash.gameObject.SetActive(m == Mode.Load);
            bool trashable = CanDelete(m, s.state);
            // Alpha 0 alone would still take pointer and focus: the CanvasGroup turns those off too.
            var cg = trash.GetComponent<CanvasGroup>();
            cg.alpha = trashable ? 1f : 0f;
            cg.interactable = cg.blocksRaycasts = trashable;
        }
    }

    // Load loads a live slot; New starts an empty slot at once and asks
    // before overwriting any other.
    void Pick(int slot)
    {
        var s = read[slot - 1];
        // The row test runs again here, so a click on a row that is not live does nothing.
        if (!RowLive(mode, s.state)) return;
        if (mode == Mode.Load) { onLoad?.Invoke(slot); return; }
        // Only Empty starts at once; every other state goes to the overwrite callback.
        if (NeedsConfirm(s.state))
        {
            onOverwrite?.Invoke(slot);
            return;
        }
        onNew?.Invoke(slot);
    }

    void Delete(int slot)
    {
        // Deleting runs the same test that decides the button's visibility.
        if (!CanDelete(mode, read[slot - 1].state)) return;
        onDelete?.Invoke(slot);
    }
}
