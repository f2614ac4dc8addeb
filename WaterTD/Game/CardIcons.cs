using System.Collections.Generic;

namespace WaterTD.Game {
    // In-text keycap icons for rule cards: cards keep their copy text, and a controls reference
    // (a key, a device button, a sprite) appears inside it as a marked token that the card
    // draws as an icon. Emphasis inks ("<r>...</r>") colour runs of the copy.
    //
    // Token forms:
    //   - Key(name): Open + name + Close, a keycap or device button (LMB, MMB, SIGN, any key name).
    //   - Sprite(key): Open + SpriteMark + key + Close, a full-colour sprite.
    public static class CardIcons {
        public const char Open = '\x01';
        public const char Close = '\x02';
        public const string SignName = "SIGN";
        public const char SpriteMark = '@';

        /// <summary>
        /// Only a piece's first character is checked against this set.
        /// </summary>
        const string NoStart = "、。，．！？：；）」』】〉》ー々…,.!?:;)";

        // The emphasis inks, by the letter a marker uses: '<r>' opens the red ink, '</r>'
        // restores the body colour.
        public static readonly (char letter, string hex)[] Inks = {
            ('r', "#E8705F"),
            ('w', "#6FBBF2"),
            ('t', "#5ED6E6"),
            ('a', "#FFA448"),
            ('y', "#F2D45C"),
        };

        public static string Key(string name) {
            return Open + name + Close;
        }

        public static string Lmb { get { return Key("LMB"); } }
        public static string Mmb { get { return Key("MMB"); } }
        public static string Sign { get { return Key(SignName); } }

        // A full-colour sprite, named by its sprite key (the \x01@key\x02 token).
        public static string Sprite(string spriteKey) {
            // This literal must stay equal to SpriteMark, which readers of Piece.Text test for.
            return Open + "@" + spriteKey + Close;
        }

        public static string ClearPoint { get { return Sprite("ui.point_clear"); } }

        public static string PerfectPoint { get { return Sprite("ui.point_perfect"); } }

        // Does text carry any marker? Answered by one scan, no allocation.
        public static bool In(string s) {
            // Only Open is tested, so a string with ink markers but no keycap or sprite gives
            // false.
            return s != null && s.IndexOf(Open) >= 0;
        }

        // An emphasis marker at s[i]: '<r>' opens an ink, '</r>' restores body.
        // True with length = the marker's width and colour = its hex, or null to close.
        public static bool InkAt(string s, int i, out int length, out string colour) {
            length = 0;
            colour = null;
            // Needs s[letter] and s[letter + 1] in range: "<r>" at i gives letter = i + 1 and
            // length 3, and "</r>" gives letter = i + 2 and length 4.
            if (s == null || i >= s.Length || s[i] != '<') return false;
            var close = i + 1 < s.Length && s[i + 1] == '/';
            var letter = i + (close ? 2 : 1);
            // A "<" without a known letter and ">" after it falls through as plain text, here and
            // in Pieces.
            if (letter + 1 >= s.Length || s[letter + 1] != '>') return false;
            foreach (var ink in Inks) {
                if (s[letter] != ink.letter) continue;
                length = letter + 2 - i;
                colour = close ? null : ink.hex;
                return true;
            }
            return false; // not ours: leave it to the surface's own markup
        }

        // Copy with the ink markers dropped, for consumers with no colour support.
        public static string Plain(string s) {
            return Marks(s, false);
        }

        // Copy with the ink markers turned into rich-text colour tags. Keycaps and sprites
        // pass through untouched.
        public static string Rich(string s) {
            return Marks(s, true);
        }

        static string Marks(string s, bool rich) {
            // With no '<' the input comes back as the same instance, and null stays null.
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            var o = new System.Text.StringBuilder(s.Length + 32);
            for (int i = 0; i < s.Length; i++) {
                int w; string c;
                if (InkAt(s, i, out w, out c)) {
                    if (rich) o.Append(c != null ? "<color=" + c + ">" : "</color>");
                    // Minus one because the loop's own i++ takes the last character of the marker.
                    i += w - 1;
                } else {
                    o.Append(s[i]);
                }
            }
            return o.ToString();
        }

        // CJK and fullwidth forms: each is a word by itself (no spaces in Japanese; Chinese the
        // same). Halfwidth forms (up to U+FFEF) stay with the fullwidths.
        static bool Breaks(char c) {
            return c >= 0x3000 && c <= 0x30FF || c >= 0x3400 && c <= 0x9FFF
                || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFFEF;
        }

        // A word that opens with three digits and holds no further letter or digit ("100%",
        // "250.").
        static bool DigitGroup(System.Text.StringBuilder w) {
            // "100%" and "250." qualify; "12" and "100k" do not.
            if (w.Length < 3) return false;
            for (int i = 0; i < 3; i++) if (!char.IsDigit(w[i])) return false;
            for (int i = 3; i < w.Length; i++) if (char.IsLetterOrDigit(w[i])) return false;
            return true;
        }

        public struct Piece {
            public string Text;      // the word, or the icon's name (a sprite's starts with SpriteMark)
            public bool Icon;        // an icon rather than text
            public bool SpaceBefore; // a space precedes it in the source (icons too)
            public bool Glued;       // no break opportunity before it (e.g. "f。": the full stop
                                     // may not open a line), so wrapping keeps it with the
                                     // piece before
            public string Ink;       // the ink this piece carries (a <r>…</r> run)
        }

        static bool NoLineStart(char c) {
            return NoStart.IndexOf(c) >= 0;
        }

        // Copy to pieces: spaces break words, and every CJK character is its own word; no-start
        // punctuation is glued to the piece before it ("和、", "見て、").
        //
        // A word or keycap directly against the preceding piece (no space) is glued to it,
        // unless that piece ends in a CJK breaker; a keycap after a number is always glued to it.
        public static List<Piece> Pieces(string s) {
            var list = new List<Piece>();
            if (string.IsNullOrEmpty(s)) return list;
            var word = new System.Text.StringBuilder();
            bool space = false, wordSpace = false;
            string ink = null;
            bool AfterBreaker() {
                if (list.Count == 0) return false;
                Piece p = list[list.Count - 1];
                // Icons are tested first because their name can be empty ("\x01\x02"). Text pieces
                // are never empty, since Flush skips empty words and breakers are one character.
                return !p.Icon && Breaks(p.Text[p.Text.Length - 1]);
            }
            // Does the last piece end in a digit?
            bool AfterNumber() {
                if (list.Count == 0) return false;
                Piece p = list[list.Count - 1];
                return !p.Icon && char.IsDigit(p.Text[p.Text.Length - 1]);
            }
            void Flush() {
                if (word.Length == 0) return;
                bool glue = !wordSpace && list.Count > 0 && (!AfterBreaker() || NoLineStart(word[0]));
                // A digit group after a number stays with it even across a space.
                glue |= wordSpace && AfterNumber() && DigitGroup(word);
                list.Add(new Piece { Text = word.ToString(), SpaceBefore = wordSpace, Glued = glue, Ink = ink });
                word.Clear();
            }
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                int mw; string mc;
                if (c == '<' && InkAt(s, i, out mw, out mc)) {
                    Flush();
                    // A marker inside a word splits it in two ("a<r>b"), and with no space between
                    // them the second half is glued.
                    ink = mc;
                    i += mw - 1;
                    continue;
                }
                if (c == Open) {
                    Flush();
                    int close = s.IndexOf(Close, i + 1);
                    // An unclosed token takes the rest of the string as its name, and i = close
                    // then ends the loop.
                    if (close < 0) close = s.Length;
                    // A keycap run directly against a preceding word ("<Ctrl>+<Z>") is one wrap
                    // unit; a space between them keeps them apart.
                    bool glue = !space && list.Count > 0 && !AfterBreaker() || AfterNumber();
                    list.Add(new Piece { Text = s.Substring(i + 1, close - i - 1), Icon = true, SpaceBefore = space, Glued = glue });
                    // Icons carry no Ink.
                    space = false;
                    i = close;
                    continue;
                }
                // A newline counts as a space, not a forced row break.
                if (c == ' ' || c == '\n') { Flush(); space = true; continue; }
                if (Breaks(c)) {
                    Flush();
                    list.Add(new Piece { Text = c.ToString(), SpaceBefore = space, Glued = !space && list.Count > 0 && NoLineStart(c), Ink = ink });
                    space = false;
                    continue;
                }
                // A word's SpaceBefore is fixed by its first character.
                if (word.Length == 0) { wordSpace = space; space = false; }
                word.Append(c);
            }
            Flush();
            return list;
        }

        // First-fit wrap of pieces into rows. width(piece) is the measured width; space is the
        // width of a space at this font and size. Glued pieces take no separator; everything
        // else wraps on demand while a row still holds at least one piece.
        // A glued group is never broken across lines: a group wider than the column runs on
        // alone and overflows.
        public static List<List<Piece>> Rows(List<Piece> pieces, System.Func<Piece, float> width, float space, float column) {
            var rows = new List<List<Piece>>();
            var row = new List<Piece>();
            float used = 0;
            for (int i = 0; i < pieces.Count; i++) {
                int j = i + 1;
                float w = width(pieces[i]);
                // The whole glued run is measured as one unit, counting spaces inside the run (the
                // digit-group case).
                while (j < pieces.Count && pieces[j].Glued) { w += (pieces[j].SpaceBefore ? space : 0) + width(pieces[j]); j++; }
                float gap = row.Count > 0 && pieces[i].SpaceBefore ? space : 0;
                // The row.Count test places the first group on an empty row even when it is wider
                // than column.
                if (row.Count > 0 && used + gap + w > column) {
                    rows.Add(row);
                    row = new List<Piece>();
                    // A group that opens a row takes no leading space.
                    used = gap = 0;
                }
                for (int k = i; k < j; k++) row.Add(pieces[k]);
                used += gap + w;
                // Skip the glued pieces already placed; the loop's i++ then lands on j.
                i = j - 1;
            }
            if (row.Count > 0) rows.Add(row);
            return rows;
        }
    }
}
