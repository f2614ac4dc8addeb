using UnityEngine;
using UnityEngine.UI;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>
    /// A rolling counter: each column is a masked cell holding two stacked glyphs that scroll by
    /// whole pixels, with group separators between triples.
    /// </summary>
    public sealed class Odometer : MonoBehaviour
    {
        private sealed class Slot
        {
            public RectTransform leaving;
            public RectTransform arriving;
            public Text a;
            public Text b;
            public float pos;
            /// <summary>
            /// -1 and int.MinValue match no real digit or shift, so the first Set always writes
            /// text and position.
            /// </summary>
            public int shownA = -1;
            public int shownB = -1;
            public int shownShift = int.MinValue;
            public bool visible = true;
        }

        /// <summary>
        /// Cached strings, so changing a digit while rolling allocates nothing.
        /// </summary>
        private static readonly string[] DigitStrings =
        {
            "0", "1", "2", "3", "4", "5", "6", "7", "8", "9",
        };

        public int Digits => slots == null ? 0 : slots.Length;

        public const float CloseShare = 0.2f;
        /// <summary>
        /// The floor on roll speed: at 60 fps a moving digit advances at least 1/30 of a digit per
        /// frame, so the ease's tail never crawls.
        /// </summary>
        public const float MinDigitsPerSecond = 2f;

        /// <summary>
        /// A digit within 0.03 of its target, on either side of the wheel, counts as settled.
        /// </summary>
        public const float Snap = 0.03f;

        public const int MaskPad = 1;

        private Slot[] slots;
        private Text[] commas;
        private int rowHeight;
        /// <summary>
        /// long.MinValue marks "never set": the first Set places every digit without rolling.
        /// </summary>
        private long value = long.MinValue;
        /// <summary>
        /// Kept while the value holds still, so a digit still mid-roll keeps turning the same way
        /// round.
        /// </summary>
        private int direction = 1;

        public long Value => value;
        public Text[] Texts { get; private set; }

        private Color colour;
        private bool coloured;

        public static Odometer Create(Transform parent, int digits, Color colour, int size = 16)
        {
            var go = new GameObject("Odometer", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var odometer = go.AddComponent<Odometer>();
            // The digit count is clamped to 1..12.
            odometer.Build(Mathf.Clamp(digits, 1, 12), colour, size);
            return odometer;
        }

        private static int Advance(Font font, char ch, int size, int fallback)
        {
            // No font means no pixel face: advances are undefined, so keep the
            // caller's guess instead of asking freetype for a cell width.
            if (font == null)
            {
                return fallback;
            }

            font.RequestCharactersInTexture(ch.ToString(), size);
            // A glyph the font lacks, or one with no advance, falls back to the caller's guess.
            return font.GetCharacterInfo(ch, out var info, size) && info.advance > 0
                ? info.advance
                : fallback;
        }

        private void Build(int digits, Color c, int size)
        {
            var font = HudSkin.PixelFont;

            // Cells are as wide as the widest digit. Each later fallback is the running maximum,
            // so a missing glyph cannot shrink the cell.
            var advance = Advance(font, '0', size, 6);
            for (var ch = '1'; ch <= '9'; ch++)
            {
                advance = Mathf.Max(advance, Advance(font, ch, size, advance));
            }

            var comma = Loc.GroupSeparator;
            var commaAdvance = Advance(font, comma, size, 3);

            // The glyph holds at its font height; only the cell scrolls.
            // HudSkin owns the formula so paired text can reuse the same cell.
            rowHeight = HudSkin.GlyphBand(size);

            // Commas between triples, from the right. Content-sized, not rolled.
            var commaCount = (digits - 1) / 3;
            // Example: 7 digits with advance 6 and comma advance 3 give 7·6 + 2·3 + 2 = 50 units.
            var width = digits * advance + commaCount * commaAdvance + 2 * MaskPad;

            var rt = (RectTransform)transform;
            var layout = gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = width;
            layout.minHeight = layout.preferredHeight = rowHeight;
            rt.sizeDelta = new Vector2(width, rowHeight);

            slots = new Slot[digits];
            commas = new Text[commaCount];
            var texts = new System.Collections.Generic.List<Text>();

            // Laid out right to left from inside the right pad, so slot 0 is the units column.
            var x = width - MaskPad;
            for (var i = 0; i < digits; i++)
            {
                // A separator goes to the left of every third slot. For i = 3, commas[0] sits
                // between units and thousands; for i = 6, commas[1].
                if (i > 0 && i % 3 == 0)
                {
                    x -= commaAdvance;
                    var txt = Glyph(transform, "Comma", x, commaAdvance, font, size);
                    txt.text = comma.ToString();
                    commas[i / 3 - 1] = txt;
                    texts.Add(txt);
                }

                x -= advance;

                // Each slot masks its own cell, so rolling digits can never
                // reach into a neighbour or throw a colour outside the pair.
                // The mask spans the advance, not the digit's drawn width.
                // The rect is pinned to whole pixels, so the 30 fps roll
                // clips the same column every frame instead of dropping an
                // edge texel where its edge happens to land, then keeping it
                // the next frame.
                var go = new GameObject("Digit" + i, typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var frame = (RectTransform)go.transform;
                // The frame is one pad wider on each side, and the next line moves it one pad
                // below the row.
                Pin(frame, x - MaskPad, advance + 2 * MaskPad, rowHeight + MaskPad);
                frame.anchoredPosition = new Vector2(x - MaskPad, -MaskPad);
                go.AddComponent<RectMask2D>();

                var slot = new Slot();
                slot.a = Glyph(go.transform, "Leaving", MaskPad, advance, font, size);
                slot.b = Glyph(go.transform, "Arriving", MaskPad, advance, font, size);
                slot.leaving = slot.a.rectTransform;
                slot.arriving = slot.b.rectTransform;
                // They live inside the mask frame (so commas cannot reach
                // them), indented by its padding: base and top rail make the
                // same 1 px before the first roll frame, instead of a 2 px
                // top against a 1 px bottom until the digit has moved.
                slot.leaving.anchoredPosition = new Vector2(MaskPad, MaskPad);
                slot.arriving.anchoredPosition = new Vector2(MaskPad, MaskPad);
                texts.Add(slot.a);
                texts.Add(slot.b);
                slots[i] = slot;
            }

            Texts = texts.ToArray();
            // Texts must be filled first: SetColour stores the colour but paints nothing while
            // Texts is null.
            SetColour(c);
        }

        /// <summary>A rect pinned to whole pixels at (x, bottom, w, h) units.
        /// Screen-overlay units are pixels, so whole-unit anchoring is
        /// whole-pixel placement.</summary>
        private static void Pin(RectTransform rt, float x, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, 0f);
        }

        private Text Glyph(Transform parent, string name, float x, float w, Font font, int size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleLeft;
            // A glyph wider than its slot draws over the neighbour instead of
            // wrapping: exactly the Arabic 4 crossing a slot edge mid-roll.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Match the editor: the glyph holds at its font height whatever
            // the cell does between a comma and a bare slot.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            Pin(text.rectTransform, x, w, rowHeight);
            return text;
        }

        public void SetColour(Color c)
        {
            // A repeat of the same colour touches no Text. The coloured flag lets the first call
            // through even when c equals the default colour.
            if (coloured && c == colour)
            {
                return;
            }

            coloured = true;
            colour = c;
            if (Texts == null)
            {
                return;
            }

            foreach (var t in Texts)
            {
                t.color = c;
            }
        }

        /// <summary>Digit i of the value, least significant first. Padding is
        /// blank, not zero, so no garbage pixels show in cells.</summary>
        public static int DigitAt(long v, int i)
        {
            // Only the magnitude counts, so -1234 rolls the same digits as 1234. Example:
            // DigitAt(1234, 2) = 2.
            v = v < 0 ? -v : v;
            for (var k = 0; k < i; k++)
            {
                v /= 10;
            }

            return (int)(v % 10);
        }

        /// <summary>True where the value still has a digit at this column.</summary>
        public static bool Shows(long v, int i)
        {
            // The units column always shows, so zero reads 0, not blank.
            if (i == 0)
            {
                return true;
            }

            long floor = 1;
            for (var k = 0; k < i; k++)
            {
                floor *= 10;
            }

            // Example: Shows(1234, 3) is true because 1234 ≥ 1000; Shows(999, 3) is false.
            return (v < 0 ? -v : v) >= floor;
        }

        /// <summary>The comma between triples k and k+1 (k = 0 is the first,
        /// three digits from the right) shows exactly when digits remain in
        /// the triple to its left. In German that cuts exactly where
        /// Loc.FourDigitsWhole merges thousands, so a scrolling comma can
        /// never disagree with the whole-number text: a 4-digit total is one
        /// word there and three triples everywhere else.</summary>
        public static bool CommaShows(long v, int k, bool fourDigitsWhole)
        {
            // Example: with fourDigitsWhole, 1234 shows no comma at k = 0 because it has no fifth
            // digit, while 12345 shows one.
            return Shows(v, 3 * (k + 1))
                && (!fourDigitsWhole || k != 0 || Shows(v, 4));
        }

        /// <summary>One digit advances towards target down its own wheel, so
        /// the one that changes visibly rolls and the rest are still.</summary>
        public static float Roll(float pos, int target, int dir, float dt)
        {
            // The distance still to turn in dir's sense, in 0..10. From 8 up to 2 is 4; from 8
            // down to 2 is 6.
            var gap = dir >= 0
                ? Mathf.Repeat(target - pos, 10)
                : Mathf.Repeat(pos - target, 10);

            // Settled, or a value that jumped past this digit's window: snap.
            // The 0.03 acceptance also catches the float fringe below zero,
            // being forward distance 9.97 taken round.
            if (gap < Snap || gap > 10 - Snap)
            {
                return target;
            }

            // Frame-rate independent ease, never slower than the floor, never
            // overshooting.
            const float rate = 0.8f;
            // Example: at 60 fps step is 0.2, so a gap of 5 closes by 1 that frame. At 30 fps step
            // is 1 − 0.64 = 0.36.
            var step = 1 - Mathf.Pow(rate, Mathf.Max(0f, dt) * 60f);
            // Example: a gap of 0.05 at 60 fps would ease by only 0.01, but the floor moves it
            // 0.033. Capping at gap stops it passing the target.
            var s = Mathf.Min(gap, Mathf.Max(gap * step, MinDigitsPerSecond * Mathf.Max(0f, dt)));

            var next = Mathf.Repeat(pos + (dir >= 0 ? s : -s), 10);

            // Floating point can still land near the wrong side of the
            // flip; the same window rule applies there.
            var rest = dir >= 0
                ? Mathf.Repeat(target - next, 10)
                : Mathf.Repeat(next - target, 10);
            return (rest < Snap || rest > 10 - Snap) ? target : next;
        }

        public void Set(long target, float dt)
        {
            if (slots == null)
            {
                return;
            }

            var first = value == long.MinValue;
            if (!first && target != value)
            {
                // Direction changes only on a real change. Repeating the same target keeps the
                // last direction.
                direction = target > value ? 1 : -1;
            }
            value = target;

            for (var i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                var digit = DigitAt(target, i);
                // pos updates even for hidden columns, so a column that reappears starts near its
                // digit.
                slot.pos = first ? digit : Roll(slot.pos, digit, direction, dt);

                var shows = Shows(target, i);
                if (shows != slot.visible)
                {
                    slot.visible = shows;
                    slot.a.enabled = slot.b.enabled = shows;
                }

                if (!shows)
                {
                    continue;
                }

                // Example: pos 3.4 with a 16 px row gives around 3 and frac round(6.4) = 6 px.
                var around = Mathf.FloorToInt(slot.pos) % 10;
                var frac = Mathf.RoundToInt((slot.pos - Mathf.Floor(slot.pos)) * rowHeight);
                // Rounding can reach a full row: pos 3.98 at 16 px gives 16, which is digit 4 at
                // rest with shift 0.
                if (frac >= rowHeight)
                {
                    around = (around + 1) % 10;
                    frac = 0;
                }

                // The glyph below is always the next digit up, wrapping from 9 to 0, whichever way
                // the wheel turns.
                var below = (around + 1) % 10;

                // Text is rewritten only when the digit under the cell changes, not on every roll
                // frame.
                if (around != slot.shownA)
                {
                    slot.shownA = around;
                    slot.a.text = DigitText(around);
                }

                if (below != slot.shownB)
                {
                    slot.shownB = below;
                    slot.b.text = DigitText(below);
                }

                if (frac != slot.shownShift)
                {
                    slot.shownShift = frac;
                    // Leaving rises by frac and Arriving sits one row beneath it, so together they
                    // fill the band.
                    slot.leaving.anchoredPosition = new Vector2(MaskPad, MaskPad + frac);
                    slot.arriving.anchoredPosition = new Vector2(MaskPad, MaskPad + frac - rowHeight);
                    // The arriving digit moves on every frame of a roll, so
                    // between rolls it is a static draw pinned off the band:
                    // the same glyph Leaving draws. Show it only when it can
                    // reach the band.
                    slot.b.enabled = frac != 0;
                }
            }

            for (var j = 0; j < commas.Length; j++)
            {
                // Read on every Set, so a language change shows on the next call.
                var shows = CommaShows(target, j, Loc.FourDigitsWhole);
                if (commas[j].enabled != shows)
                {
                    commas[j].enabled = shows;
                }
            }
        }

        private static string DigitText(int d)
        {
            // d is always in 0..9, because callers reduce it mod 10 first.
            return DigitStrings[d];
        }
    }
}
