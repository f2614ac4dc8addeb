using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    // The win scene's payout: the ledger's totals listed one line at a time,
    // each line a round point and a number growing up beside it, and that
    // number fed by pips flown in from the rows whose number they are — one
    // by one, in an arc that snaps to the pixel grid. The odometer sits exactly
    // where the last landed pip has put it. Pure presentation: LevelHud gathers
    // the sources and pays the wallet, and this module persists nothing.
    public sealed class EndPayout : MonoBehaviour
    {
        public const float FlightSeconds = 0.5f;
        // A fixed beat between pips: a big reward still arrives over a watchable
        // stretch.
        public const float PipGap = 0.065f;
        public const int MaxPips = 12;   // past this a pip is several points
        // How far the arc lifts above the higher of the two ends, in pixels:
        // at random per pip, between these two — enough that the stream reads
        // as particles, never a tidy ruler line between the two numbers.
        public const float ArcMin = 10f, ArcMax = 17f;
        // A pip is a small square, two screen pixels, so its arc can sit on
        // whole pixels and read crisp.
        public const float PipSize = 2f;

        /// <summary>
        /// One currency's payout. Pay sets amount and pips, thrown counts launched pips and landed
        /// sums the worths that have arrived.
        /// </summary>
        public sealed class Line
        {
            public GameObject row;
            public Odometer digits;
            // The pip's colours: the bright head and the dimmer trail point
            // behind it — the comet.
            public Color head, trail;
            public string currency;
            public bool alwaysShow;
            public int amount;
            public int landed;
            public int thrown;
            public int pips;
            public float nextPip;
            /// <summary>
            /// LevelHud fills these with where the pips start and how much each source counts for.
            /// </summary>
            public readonly List<(RectTransform rt, int value)> sources = new List<(RectTransform, int)>();
        }

        private struct Pip
        {
            public Image head, trail;
            public Vector2 from, to;
            public float lift, t;
            public int line, worth;
            public Vector2 last;   // where this frame's trail point stood
        }

        static readonly Color32 Landing = new Color32(255, 246, 216, 255);

        public const float SettleSeconds = 0.2f;   // the pause before the first pips fly

        private readonly List<Line> lines = new List<Line>();
        private readonly List<Pip> flying = new List<Pip>();
        // Pips are small and there can be a lot of them over the run; reuse
        // them instead of churning GameObjects.
        private readonly Stack<Image> free = new Stack<Image>();
        private readonly List<(Image img, int frames)> flashes
            = new List<(Image, int)>();
        private RectTransform overlay;
        /// <summary>
        /// Index of the line now launching, or -1 when none is.
        /// </summary>
        private int active = -1;

        // LevelHud's say-so that the odometers are on screen and being watched:
        // the win panel's open animation has finished. Nothing launches while
        // it says no, so a pip never flies from a ledger that is still opening
        // or lands on a row that is not visible yet.
        public System.Func<bool> Ready;
        /// <summary>
        /// Unscaled seconds Ready has said yes without a break. Any no resets it to 0.
        /// </summary>
        private float readyFor;

        public static EndPayout Attach(RectTransform overlay)
        {
            var e = overlay.gameObject.AddComponent<EndPayout>();
            e.overlay = overlay;
            return e;
        }

        // One line of the payout: a row under the total with its round point,
        // the head and trail colours its pips fly in, and whether the row
        // stays when the amount is zero.
        public Line AddLine(Transform totalRow, string currency,
                            Color head, Color trail, string pointKey,
                            bool alwaysShow = false)
        {
            var row = new GameObject(currency + "Payout", typeof(RectTransform));
            row.transform.SetParent(totalRow, false);
            var h = row.AddComponent<HorizontalLayoutGroup>();
            h.childAlignment = TextAnchor.MiddleRight;
            h.childControlWidth = h.childControlHeight = true;
            h.childForceExpandWidth = h.childForceExpandHeight = false;
            h.spacing = 3;
            h.padding = new RectOffset(7, 0, 0, 0);
            var L = new Line { row = row, head = head, trail = trail, currency = currency, alwaysShow = alwaysShow };
            EndLedger.Point(row.transform, pointKey);
            row.SetActive(false);
            lines.Add(L);
            return L;
        }

        // Which source the next pip belongs to, by its share of the total:
        // pip k comes from the source whose running sum first passes the
        // middle of that pip's slot, so every source gets pips in proportion
        // to its amount.
        public static int SourceIndex(IReadOnlyList<int> amounts, int pips, int k)
        {
            // Non-positive amounts are skipped in the total. Last is the final positive one, used
            // when no slot matches.
            long total = 0;
            int last = 0;
            for (int i = 0; i < amounts.Count; i++)
                if (amounts[i] > 0) { total += amounts[i]; last = i; }
            if (total <= 0 || pips <= 0) return 0;
            // Compares 2k+1 against twice the running share times pips, so the test stays in
            // integers. For amounts {3,1} and 4 pips, pips 0–2 come from source 0 and pip 3 from
            // source 1.
            long spans = total * (2L * k + 1), done = 0;
            for (int i = 0; i < amounts.Count; i++)
            {
                done += Math.Max(0, amounts[i]);
                if (spans < done * 2L * pips) return i;
            }
            return last;
        }

        public static int DigitsFor(int n)
        {
            int d = 1;
            // p is long so multiplying past int.MaxValue cannot wrap. 0 gives 1 digit, 10 gives 2
            // and 999 gives 3. Negative n gives 1.
            for (long p = 10; p <= n; p *= 10) d++;
            return d;
        }

        // Pips for an amount, and what each one is worth when its turn comes:
        // the amount is split over the pips so their worths add up to exactly
        // the amount. Amounts past the pip count are pips worth more than one.
        public static int PipsFor(int amount) => Mathf.Clamp(amount, 0, MaxPips);
        public static int PipWorth(int amount, int pips, int k)
            => pips <= 0 ? 0 : amount * (k + 1) / pips - amount * k / pips;

        public void Pay(params int[] amounts)
        {
            active = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                var L = lines[i];
                L.amount = i < amounts.Length ? Mathf.Max(0, amounts[i]) : 0;
                L.landed = L.thrown = 0;
                L.pips = PipsFor(L.amount);
                bool show = L.amount > 0 || L.alwaysShow;
                L.row.SetActive(show);
                if (!show) continue;
                // Rebuilt each pay so the odometer has exactly as many digits as the new amount.
                if (L.digits != null) Destroy(L.digits.gameObject);
                L.digits = Odometer.Create(L.row.transform, DigitsFor(L.amount),
                    HudSkin.Ink, 16);
                L.digits.transform.SetSiblingIndex(0);   // before the point
                L.digits.Set(0, 0f);
                if (L.amount > 0)
                {
                    if (active < 0) active = i;
                    // Zero, so the first pip leaves on the first frame after the settle.
                    L.nextPip = 0f;
                }
            }
        }

        // The screen is being left: everything resets, so the re-filled win
        // panel (restart lands on it again) starts counting from nothing.
        // det-exempt: scene teardown; lines rebuild on the next Pay
        public void Clear()
        {
            active = -1;
            foreach (var L in lines) L.row.SetActive(false);
            foreach (var p in flying) { Release(p.head); Release(p.trail); }
            flying.Clear();
            foreach (var f in flashes) Release(f.img);
            flashes.Clear();
        }

        private Image Take(Color c)  // det-exempt: overlay pips are view-space only
        {
            Image img;
            if (free.Count > 0) img = free.Pop();
            else
            {
                var go = new GameObject("Pip", typeof(RectTransform));
                go.transform.SetParent(overlay, false);
                img = go.AddComponent<Image>();
                img.raycastTarget = false;
                var rt = img.rectTransform;
                // Centre anchors put anchoredPosition in the same centre-origin space Local
                // returns.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = Vector2.one * PipSize;
            }
            img.color = c;
            img.transform.SetAsLastSibling();   // over the columns and the panel
            img.gameObject.SetActive(true);
            return img;
        }

        private void Release(Image img)
        {
            if (img == null) return;
            img.gameObject.SetActive(false);
            free.Push(img);
        }

        // Center in the overlay's space (the overlay's pivot is its center).
        private Vector2 Local(RectTransform rt)
        {
            // The rect's centre, not its pivot, so the pip aims at the middle of the number
            // whatever the pivot.
            var world = rt.TransformPoint(rt.rect.center);
            return overlay.InverseTransformPoint(world);
        }

        // Snap to the pixel grid of the view-space overlay, where one unit is
        // one pixel: a pip's arc endpoints are jittered by up to 4 px, and an
        // arc drawn off the grid smears over two texels and goes dim.
        private static Vector2 Snap(Vector2 p)
            => new Vector2(Mathf.Round(p.x), Mathf.Round(p.y));

        // The pip's path: a quadratic from the source to the number, control
        // point lifted above the higher of the two by the per-pip lift — so
        // the flight always climbs, however the two ends are ordered.
        public static Vector2 ArcAt(Vector2 from, Vector2 to, float lift, float u)
        {
            u = Mathf.Clamp01(u);
            // With from (0,0), to (100,20) and lift 10, the control point is (50,30) and u = 0.5
            // gives (50,20).
            var c = new Vector2((from.x + to.x) * 0.5f, Mathf.Max(from.y, to.y) + lift);
            float s = 1 - u;
            return s * s * from + 2 * u * s * c + u * u * to;
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;   // the ledger is in unscaled time too

            // Flashes: two frames of bright white at the number as the pip
            // lands — the counting's own beat.
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                var (img, frames) = flashes[i];
                if (--frames < 0) { Release(img); flashes.RemoveAt(i); continue; }
                flashes[i] = (img, frames);
            }

            // Nothing launches until the ledger has been ready for the
            // settle time.
            bool ready = Ready == null || Ready();
            readyFor = ready ? readyFor + dt : 0f;

            // Launch: one line counts at a time, in ledger order.
            if (active >= 0 && active < lines.Count && readyFor >= SettleSeconds)
            {
                var L = lines[active];
                L.nextPip -= dt;
                // Time owed builds up in nextPip, so a long frame launches several pips at once
                // and the beat still averages PipGap.
                while (L.thrown < L.pips && L.nextPip <= 0f && L.digits != null && L.sources.Count > 0)
                {
                    L.nextPip += PipGap;
                    var src = L.sources[SourceIndex(
                        L.sources.ConvertAll(s => s.value), L.pips, L.thrown)].rt;
                    var from = Local(src);
                    var to = Local((RectTransform)L.digits.transform);
                    from.x += UnityEngine.Random.Range(-4f, 4f);
                    to.x += UnityEngine.Random.Range(-4f, 4f);
                    var p = new Pip
                    {
                        head = Take(L.head), trail = Take(L.trail),
                        from = from, to = to,
                        lift = UnityEngine.Random.Range(ArcMin, ArcMax),
                        line = active, worth = PipWorth(L.amount, L.pips, L.thrown),
                        last = Snap(from),
                    };
                    flying.Add(p);
                    L.thrown++;
                }
                if (L.thrown >= L.pips)
                {
                    active++;
                    while (active < lines.Count && lines[active].amount <= 0) active++;
                    if (active >= lines.Count) active = -1;
                }
            }

            // Flight: the head sits on the arc at the pip's own progress; the
            // trail point sits where the head was last frame — both on the grid.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                var p = flying[i];
                p.t += dt;
                float u = p.t / FlightSeconds;
                // On landing the worth is added and the odometer jumps straight to it, so the
                // number never gets ahead of the pips that have arrived.
                if (u >= 1f)
                {
                    var L = lines[p.line];
                    L.landed += p.worth;
                    if (L.digits != null) L.digits.Set(L.landed, 0f);
                    Release(p.head); Release(p.trail);
                    var fl = Take(Landing);
                    fl.rectTransform.anchoredPosition = Snap(p.to);
                    // A count of 1 keeps the flash through the next frame's check and releases it
                    // on the one after.
                    flashes.Add((fl, 1));
                    flying.RemoveAt(i);
                    continue;
                }
                var pos = Snap(ArcAt(p.from, p.to, p.lift, u));
                p.trail.rectTransform.anchoredPosition = p.last;
                p.head.rectTransform.anchoredPosition = pos;
                p.last = pos;
                // Pip is a struct, so the moved copy must be stored back or its progress is lost.
                flying[i] = p;
            }

            // The count-up: each shown odometer rolls toward what has landed.
            foreach (var L in lines)
                if (L.digits != null && L.row.activeSelf) L.digits.Set(L.landed, dt);
        }
    }
}
