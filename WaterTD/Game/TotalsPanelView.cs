/*
 * Builds and updates a HUD column that ranks credited turrets and abilities by either damage or
 * kills, using a bar scaled against the leader. Build must run first: it makes the panel and two
 * tabs, and Refresh and Choose depend on those fields. The owner calls Refresh with whether the
 * level is live. Every RefreshFrames calls, Refresh collects the kinds of active buildables and
 * asks the static Rows for entries from KillCredit.Seats. It then hands them to Draw, which fills
 * pooled row views made by MakeRow. Choose stores the stat choice in GameSettings, restyles the
 * tabs and zeroes the frame countdown so the next Refresh redraws at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>
    /// The left column: turret portraits with a bar for the stat chosen on one setting, with ability
    /// portraits below. The panel builds once, so the column leaves with its scene.
    /// </summary>
    public sealed class TotalsPanelView
    {
        public const float Width = 98f;
        public const int RefreshFrames = 15;
        private const float RowHeight = 16f;
        private const float BarHeight = 14f;
        private const float TabHeight = 20f;

        /// <summary>
        /// Cached widgets for one pooled row; iconKey lets Draw skip reloading an unchanged sprite,
        /// and name is read by the hover tip when it is shown.
        /// </summary>
        private sealed class RowView
        {
            public GameObject go;
            public Image icon;
            public Image fill;
            public Image top;
            public RectTransform fillRt;
            public Text label;
            public string iconKey;
            public string name;
        }

        /// <summary>One credited row as the rule holds it: the portrait, the name, the one number on the setting.</summary>
        public struct Row
        {
            public string icon;
            public string name;
            public double value;
        }

        /// <summary>
        /// The credit id an ability's kills and damage are booked under, or 0 when it earns none.
        /// </summary>
        public static uint CreditOf(WaterTD.Abilities.AbilityKind kind)
        {
            switch (kind)
            {
                case WaterTD.Abilities.AbilityKind.Fireball: return 61u;
                case WaterTD.Abilities.AbilityKind.Lightning: return 62u;
                case WaterTD.Abilities.AbilityKind.Reverse: return 63u;
                default: return 0;
            }
        }

        /// <summary>
        /// The rows the panel draws, asked of nothing but what it took in: every turret still on the
        /// field (a zero row holds its slot, or turning the setting would change how many there are),
        /// then the turrets that owe credit but stand on none, then the abilities that do.
        /// </summary>
        public static List<Row> Rows(IEnumerable<BuildableKind> onField,
            Func<BuildableKind, (long kills, double damage)> ofKind,
            Func<uint, (long kills, double damage)> ofAbility, bool damage)
        {
            // Set of kinds now standing, so each roster kind is tested once however many copies
            // are built.
            HashSet<BuildableKind> standing = new HashSet<BuildableKind>(onField);
            List<Row> rows = new List<Row>();
            foreach (BuildableKind kind in Roster.TurretOrder)
            {
                // Kinds that CreditSeats does not count never get a row, standing or not.
                if (!CreditSeats.CountsKind(kind)) continue;
                var (count, dealt) = ofKind(kind);
                // A standing turret with 0 kills keeps its row; one no longer standing stays only
                // while it has kills or damage, e.g. 3 kills with 0 damage still shows.
                if (!standing.Contains(kind) && count == 0 && dealt <= 0) continue;
                rows.Add(new Row
                {
                    icon = "ui.icon." + Roster.Key(kind) + "_s",
                    name = Roster.Title(kind),
                    value = damage ? dealt : count,
                });
            }
            // Abilities follow all turrets, in Roster.AbilityOrder, and appear only once they have
            // credit.
            foreach (WaterTD.Abilities.AbilityKind kind in Roster.AbilityOrder)
            {
                uint id = CreditOf(kind);
                if (id == 0) continue;
                var (count, dealt) = ofAbility(id);
                if (count == 0 && dealt <= 0) continue;
                rows.Add(new Row
                {
                    icon = "ui.icon." + Roster.Key(kind) + "_s",
                    name = Roster.Title(kind),
                    value = damage ? dealt : count,
                });
            }
            return rows;
        }

        private GameObject panel;
        private readonly List<RowView> pool = new List<RowView>();
        private readonly List<BuildableKind> onField = new List<BuildableKind>();
        private Button damageTab;
        private Button killsTab;
        private Image damageIcon;
        private Image killsIcon;
        private int frame;

        public GameObject Root => panel;

        public void Build(Transform canvas)
        {
            panel = HudSkin.Panel(canvas, "Totals");
            // Vertical fit makes the panel's height follow its rows, so the zero height set below
            // is overridden.
            panel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            RectTransform rt = (RectTransform)panel.transform;
            // Pins the panel by its top-left corner to the canvas's top-left, 4 px in and 58 px
            // down.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(4f, -58f);
            rt.sizeDelta = new Vector2(Width, 0f);
            // The background image stops catching pointer events, so clicks reach what lies under
            // the panel.
            panel.transform.Find("Bg").GetComponent<Image>().raycastTarget = false;
            GameObject tabs = new GameObject("Tabs", typeof(RectTransform));
            tabs.transform.SetParent(panel.transform, false);
            HorizontalLayoutGroup row = tabs.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 4f;
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = false;
            row.childControlWidth = true;
            row.childControlHeight = true;
            damageTab = Tab(tabs.transform, SpriteKeys.Ui("icon.stat_damage_s"), true, out damageIcon, "hud.totals.damage");
            killsTab = Tab(tabs.transform, SpriteKeys.Ui("icon.kills_s"), false, out killsIcon, "hud.totals.kills");
            DressTabs();
            // Stays hidden until a Refresh finds at least one row.
            panel.SetActive(false);
        }

        /// <summary>Square, with the tip that names the column's stat.</summary>
        private Button Tab(Transform row, string icon, bool damage, out Image iconImg, string hoverKey)
        {
            // Each tab's click closure captures its own flag, true for damage and false for kills.
            Button b = HudSkin.IconSquareButton(row, icon, () => Choose(damage), out iconImg);
            b.GetComponent<LayoutElement>().flexibleWidth = 1f;
            HoverName.Add(b.gameObject, () => Loc.T(hoverKey), true);
            return b;
        }

        private void Choose(bool damage)
        {
            // Clicking the tab already chosen does nothing, so it neither resets the countdown nor
            // redraws.
            if (damage == GameSettings.TotalsDamage) return;
            GameSettings.NoteTotalsDamage(damage);
            DressTabs();
            frame = 0;
        }

        /// <summary>The chosen column wears the primary skin; its counterpart is dimmed.</summary>
        private void DressTabs()
        {
            bool damage = GameSettings.TotalsDamage;
            HudSkin.SetChrome(damageTab, damage ? "button_primary" : "button");
            HudSkin.SetChrome(killsTab, damage ? "button" : "button_primary");
            // Both tabs are held at TabHeight in the row.
            foreach (Button t in new[] { damageTab, killsTab })
            {
                LayoutElement le = t.GetComponent<LayoutElement>();
                le.minHeight = le.preferredHeight = TabHeight;
            }
            damageIcon.color = new Color(1, 1, 1, damage ? 1f : 0.5f);
            killsIcon.color = new Color(1, 1, 1, damage ? 0.5f : 1f);
        }

        /// <summary>Rebuild the rows every few frames and repaint them.</summary>
        public void Refresh(bool live)
        {
            if (panel == null) return;
            if (!live)
            {
                if (panel.activeSelf) panel.SetActive(false);
                frame = 0;
                return;
            }
            // Countdown throttle: after a rebuild frame is 14, the next 14 calls only decrement,
            // and the 15th finds 0 and rebuilds, so rebuilds run once per RefreshFrames calls.
            if (frame-- > 0) return;
            frame = RefreshFrames - 1;
            onField.Clear();
            foreach (Buildable b in BuildableSystem.Active)
                if (b != null && b.Definition != null) onField.Add(b.Definition.kind);
            CreditSeats seats = KillCredit.Seats;
            bool damage = GameSettings.TotalsDamage;
            List<Row> rows = Rows(onField, seats.OfKind, seats.OfAbility, damage);
            // An empty result hides the whole panel and leaves the old rows as they were.
            panel.SetActive(rows.Count > 0);
            if (rows.Count > 0) Draw(rows, damage);
        }

        /// <summary>The bars against the leader, tinted by which column is chosen.</summary>
        public void Draw(List<Row> rows, bool damage)
        {
            double max = 0;
            // The leader sets full width: with values 200 and 50, the bars fill 1.0 and 0.25.
            foreach (Row r in rows) max = Math.Max(max, r.value);
            Color colour = damage ? HudSkin.Accent : HudSkin.Ink;
            Color fill = Dim(colour, damage ? 0.72f : 0.42f);
            Color top = Dim(colour, 0.8f);
            for (int i = 0; i < rows.Count; i++)
            {
                // MakeRow appends to the pool, and i equals pool.Count whenever it is called, so
                // pool index and row index stay aligned.
                RowView v = i < pool.Count ? pool[i] : MakeRow();
                v.go.SetActive(true);
                if (v.iconKey != rows[i].icon)
                {
                    v.iconKey = rows[i].icon;
                    v.icon.sprite = HudSkin.IconSprite(v.iconKey);
                    // An icon key with no sprite hides the image instead of drawing it empty.
                    v.icon.enabled = v.icon.sprite != null;
                }
                v.name = rows[i].name;
                // When every value is 0, as with only standing turrets and no kills, each bar is
                // empty instead of dividing by zero.
                float frac = max > 0 ? (float)(rows[i].value / max) : 0f;
                v.fillRt.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
                v.fill.enabled = frac > 0f;
                v.fill.color = fill;
                v.top.color = top;
                string digits = Loc.Short(rows[i].value);
                // The text is set only on change, so unchanged digits leave the label untouched.
                if (v.label.text != digits) v.label.text = digits;
            }
            // Surplus pooled rows are hidden, not destroyed, for reuse when the list grows.
            for (int i = rows.Count; i < pool.Count; i++) pool[i].go.SetActive(false);
        }

        private RowView MakeRow()
        {
            RowView v = new RowView();
            v.go = new GameObject("Row", typeof(RectTransform));
            v.go.transform.SetParent(panel.transform, false);
            HorizontalLayoutGroup rowGroup = v.go.AddComponent<HorizontalLayoutGroup>();
            rowGroup.spacing = 3f;
            rowGroup.childForceExpandWidth = false;
            rowGroup.childForceExpandHeight = false;
            rowGroup.childControlWidth = true;
            rowGroup.childControlHeight = true;
            rowGroup.childAlignment = TextAnchor.MiddleLeft;
            v.icon = HudSkin.IconCell(v.go.transform, "");
            GameObject iconCell = v.icon.transform.parent.gameObject;
            LevelHud.HoverTarget(iconCell);
            // The tip reads v.name when shown, so it follows whatever row the view was last drawn
            // as.
            HoverName.Add(iconCell, () => v.name, true);
            Image bar = new GameObject("Bar", typeof(RectTransform)).AddComponent<Image>();
            bar.transform.SetParent(v.go.transform, false);
            bar.color = HudSkin.Recess;
            bar.raycastTarget = false;
            LayoutElement barLe = bar.gameObject.AddComponent<LayoutElement>();
            barLe.minHeight = barLe.preferredHeight = BarHeight;
            barLe.flexibleWidth = 1f;
            v.fill = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
            v.fill.transform.SetParent(bar.transform, false);
            v.fill.raycastTarget = false;
            v.fillRt = (RectTransform)v.fill.transform;
            v.fillRt.anchorMin = Vector2.zero;
            v.fillRt.anchorMax = Vector2.one;
            v.fillRt.offsetMin = v.fillRt.offsetMax = Vector2.zero;
            v.top = new GameObject("Top", typeof(RectTransform)).AddComponent<Image>();
            v.top.transform.SetParent(v.fill.transform, false);
            v.top.raycastTarget = false;
            RectTransform tr = (RectTransform)v.top.transform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = Vector2.one;
            // Top-edge anchors with a −1 bottom offset make a one-pixel strip along the top of the
            // fill that moves with its width.
            tr.offsetMin = new Vector2(0f, -1f);
            tr.offsetMax = Vector2.zero;
            v.label = HudSkin.Label(bar.transform, "", 16);
            v.label.alignment = TextAnchor.MiddleCenter;
            v.label.raycastTarget = false;
            // The label spans the whole bar through its own anchors, with a 1 px left inset,
            // rather than being placed by layout.
            v.label.GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform lr = (RectTransform)v.label.transform;
            lr.anchorMin = Vector2.zero;
            lr.anchorMax = Vector2.one;
            lr.offsetMin = new Vector2(1f, 0f);
            lr.offsetMax = Vector2.zero;
            PixelOutline.On(v.label, HudSkin.Recess);
            LayoutElement le = v.go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = RowHeight;
            pool.Add(v);
            return v;
        }

        /// <summary>A fraction of the column's own colour, fully opaque.</summary>
        private static Color Dim(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);
    }
}
