using System;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Localization;

namespace WaterTD.Game
{
    // The win screen's ledger: the level's haul assembled as a column of
    // rows — stopped, the day's first attempt, the level's clear bonus, the
    // delivery, the challenge, the full clear and the perfect clear — each a
    // round point and the number it counts for, drawn down a rule into a Total.
    // LevelHud builds, fills and awards it.
    public sealed class EndLedger
    {
        /// <summary>
        /// One line of the ledger: its label and detail on the left, then the amount and round
        /// point pushed to the right edge by a spacer.
        /// </summary>
        public sealed class Row
        {
            public GameObject go;
            public Text label;
            public Text detail;
            public Text amount;
            public Image point;

            /// <summary>
            /// A null amount hides both the number and its point, leaving the label and detail on
            /// their own. Stopped and Perfect start this way.
            /// </summary>
            public void SetAmount(int? n)
            {
                amount.gameObject.SetActive(n.HasValue);
                point.gameObject.SetActive(n.HasValue);
                if (n.HasValue) amount.text = Loc.Number(n.Value);
            }

            /// <summary>
            /// Zero or a negative amount hides the whole row, not just its number.
            /// </summary>
            public void ShowIfPaid(int n)
            {
                go.SetActive(n > 0);
                if (n > 0) SetAmount(n);
            }

            // A row with nothing paid keeps its place when the thing it counts
            // is owned; otherwise it shows only when something was paid.
            public void ShowIfOwned(bool owned, int n)
            {
                go.SetActive(owned || n > 0);
                // A negative amount on an owned row prints as 0, never below zero.
                if (owned || n > 0) SetAmount(Mathf.Max(0, n));
            }
        }

        public const float PointSize = 20f;
        public const int Inset = 8;

        public Row Stopped, FirstAttempt, LevelBonus, Challenge, Cleared, Perfect, Delivery;
        public GameObject Rule;
        public Transform Total;

        // The share that was left on the table: nothing when the delivery was
        // full, otherwise what a full delivery pays at. Pure so it is
        // fixture-testable without a scene.
        public static string DeliveryDetail(int paid, int full)
        {
            // An empty string, not a space, when nothing is missing, so the detail text adds no
            // stray gap. A zero or negative full share also counts as nothing missing.
            return full <= 0 || paid >= full
                ? ""
                : " " + Loc.F("end.full_at", ("pct", 60));
        }

        public static EndLedger Build(Transform panel)
        {
            var stack = new GameObject("Ledger", typeof(RectTransform));
            stack.transform.SetParent(panel, false);
            var vl = stack.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(Inset, Inset, 0, 0);
            vl.spacing = 4;
            vl.childControlWidth = vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            var L = new EndLedger();
            var t = stack.transform;
            // The order of these calls sets the on-screen order, so Delivery sits between the
            // level bonus and the challenge even though the fields list it last.
            L.Stopped       = AddRow(t, Loc.T("end.stopped"),       "point_basic");
            L.FirstAttempt  = AddRow(t, Loc.T("end.first_attempt"), "point_basic");
            L.LevelBonus    = AddRow(t, Loc.T("end.level_bonus"),   "point_basic");
            L.Delivery      = AddRow(t, Loc.T("end.delivery"),      "point_basic");
            L.Challenge     = AddRow(t, Loc.T("end.challenge"),     "point_basic");
            L.Cleared       = AddRow(t, Loc.T("end.cleared"),       "point_clear");
            L.Perfect       = AddRow(t, Loc.T("end.perfect"),       "point_perfect");
            L.Stopped.SetAmount(null);   // no count, detail carries it
            L.Perfect.SetAmount(null);
            // Only Stopped starts visible. The rest stay hidden until LevelHud fills them.
            foreach (var r in new[] { L.FirstAttempt, L.LevelBonus, L.Delivery,
                                      L.Challenge, L.Cleared, L.Perfect }) r.go.SetActive(false);

            L.Rule = new GameObject("Rule", typeof(RectTransform));
            L.Rule.transform.SetParent(t, false);
            var rule = L.Rule.AddComponent<Image>();
            rule.sprite = ProceduralSprites.Pixel();
            rule.color = HudSkin.Edge;
            rule.raycastTarget = false;
            var le = L.Rule.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = 1;
            L.Rule.SetActive(false);

            var total = Strip(t, "Total");
            HudSkin.Label(total.transform, Loc.T("end.total"), 16);
            // Pushes the payout lines added after it to the right edge, under the row amounts.
            Spacer(total.transform);
            L.Total = total.transform;   // EndPayout flies the quanta in here
            total.SetActive(false);
            return L;
        }

        private static GameObject Strip(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.childAlignment = TextAnchor.MiddleLeft;
            h.spacing = 3;
            h.childControlWidth = h.childControlHeight = true;
            // No forced expansion, so each child keeps its preferred width and only a spacer takes
            // the slack.
            h.childForceExpandWidth = h.childForceExpandHeight = false;
            // Full point height, so every row is as tall as one round point.
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = PointSize;
            return go;
        }

        private static void Spacer(Transform row)
        {
            var fill = new GameObject("Spacer", typeof(RectTransform));
            fill.transform.SetParent(row, false);
            fill.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        // The screen's live atom: a round point drawn from the UI icon sprites,
        // held to a fixed square size.
        public static Image Point(Transform parent, string key)
        {
            var po = new GameObject("Point", typeof(RectTransform));
            po.transform.SetParent(parent, false);
            var img = po.AddComponent<Image>();
            img.sprite = HudSkin.IconSprite(SpriteKeys.Ui(key));
            img.raycastTarget = false;
            var le = po.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = le.minHeight = le.preferredHeight = PointSize;
            return img;
        }

        private static Row AddRow(Transform parent, string label, string pointKey)
        {
            // The GameObject is named from the localized label, so the name changes with the
            // language.
            var go = Strip(parent, label.Replace(' ', '_'));
            var R = new Row
            {
                go = go,
                label = HudSkin.Label(go.transform, label, 16),
                detail = HudSkin.Label(go.transform, "", 16),
            };
            R.detail.color = HudSkin.InkSoft;
            // Sits between the detail and the amount, so the amount and point line up at the right
            // across all rows.
            Spacer(go.transform);
            R.amount = HudSkin.Label(go.transform, "", 16);
            R.point = Point(go.transform, pointKey);
            return R;
        }

        // What the stopped row counts for beside its bare total.
        public static string StoppedDetail(int stopped, int total)
            => " " + Loc.Number(stopped) + " (" + LevelHud.StoppedPercent(stopped, total) + "%)";

        // The stopped row's points as printed: total basic income less the
        // level's clear bonus, the challenge's own reward, and the attempt
        // bonuses — never negative.
        public static int StoppedPoints(int basic, int levelBonus, int challengeReward,
                                        int firstAttemptBonus, int flatBonus)
            => Mathf.Max(0, basic - levelBonus - challengeReward - firstAttemptBonus - flatBonus);
    }
}
