using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace WaterTD.Localization
{
    // No coupling to the game's Bootstrap/Settings types.
    public static class Loc
    {
        static bool loaded;

        // Language is fixed for the play session: call `Set` once at startup from the persisted
        // settings rather than per frame.
        public static Language Current { get; private set; }

        // Raised after `Set(lang)` actually changes the language. Subscribers must dispose of
        // their own lifetime tightly so a post-destroy invocation can not NullRef on a torn-down
        // Unity object.
        public static event Action Changed;

        // Languages shown in the menu, in LangInfo.All order. Derived from the `Listed` flag in
        // LangInfo.All; to take a language off the menu, drop the flag there.
        public static readonly IReadOnlyList<Language> Languages = BuildLanguages();
        static List<Language> BuildLanguages()
        {
            var list = new List<Language>();
            foreach (var info in LangInfo.All)
                if (info.Listed) list.Add(info.Id);
            return list;
        }

        // One parsed strings.csv row, by column. Cells are parallel to LangInfo.All so a new
        // language needs no change here: its column is read by code and its empty cells fall
        // back to English at lookup.
        public sealed class Row
        {
            public string Key;
            public string Src;
            public string Note;
            public int Max;
            /// <summary>
            /// Cells are indexed by (int)Language with English at 0, so the enum order must match
            /// LangInfo.All.
            /// </summary>
            public readonly string[] Cells = new string[LangInfo.All.Count];
            public string En => Cells[0];
            public string Ru => Cells[1];
            public string Es => Cells[2];
        }
        static readonly List<Row> rows = new List<Row>();
        static readonly Dictionary<string, Row> byKey = new Dictionary<string, Row>();
        static readonly HashSet<string> warned = new HashSet<string>();

        public static string Cell(Row r, Language l) => r.Cells[(int)l];

        // At reset, mark the string table for reloading so edits to the CSV are picked up per
        // Play session, and drop the one-shot missing-key warning set.
        // RuntimeInitializeLoadType.SubsystemRegistration runs before scene objects' Awake() calls,
        // so anything reading strings during its Awake() sees the reset/reloaded state.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlaySession()
        {
            loaded = false;
            warned.Clear();
        }

        public static void Set(Language lang)
        {
            // Setting the same language again raises no Changed.
            if (lang == Current) return;
            Current = lang;
            Raise();
        }

        // Persisted codes are the strings.csv column ids, not the enum names (those will change).
        public static string Code(Language l) => LangInfo.Of(l).Code;

        public static Language Parse(string code)
        {
            // Only listed languages parse; an unknown or unlisted code falls back to English.
            foreach (var info in LangInfo.All)
                if (info.Listed && info.Code == code) return info.Id;
            return Language.English;
        }

        // Maps a Steam API language code to the game language. Unmatched codes stay on English.
        public static Language FromSteam(string steamCode)
        {
            foreach (var info in LangInfo.All)
                if (info.Listed && Array.IndexOf(info.SteamCodes, steamCode) >= 0) return info.Id;
            return Language.English;
        }

        // Current language, falling back to English when the current cell is empty. Missing keys echo
        // back as the key itself (so "we forgot a string" is visible, not silent) and, in debug builds
        // only, log one warning per key per Play session.
        public static string T(string key)
        {
            EnsureLoaded();
            // A null key returns "" and logs nothing.
            if (key != null && byKey.TryGetValue(key, out var r))
            {
                var text = r.Cells[(int)Current];
                if (!string.IsNullOrEmpty(text)) return text;
                // When both cells are empty the key itself is returned, without the warning
                // reserved for missing rows.
                if (!string.IsNullOrEmpty(r.En)) return r.En; // not yet translated: ship in English
            }
            else if (Debug.isDebugBuild && key != null && warned.Add(key))
            {
                Debug.LogWarning("Loc: no row for '" + key + "'");
            }
            return key ?? "";
        }

        // T plus named-placeholder filling: F(key, ("n", b.Arrows)) replaces
        // {n} in the string with b.Arrows via its ToString, leaving any other
        // {name} intact (so partial fills are allowed). Format per-value (e.g.
        // ("n", Number(b.Arrows))) rather than per-call, so the same string fills
        // consistently across decimal points ("1,234" vs "1.234").
        public static string F(string key, params (string name, object value)[] args)
            => Fill(T(key), args);

        // T with plural selection: picks "<key>.<the form Current's rule picks>", falling back to
        // "<key>.other" when that row is missing, substitutes {count}, then fills any other
        // named arguments.
        public static string Plural(string key, long n, params (string name, object value)[] args)
        {
            EnsureLoaded();
            var form = key + "." + PluralForm(Current, n);
            // If "<key>.other" is missing too, T warns and echoes that key.
            if (!byKey.ContainsKey(form)) form = key + ".other";
            var all = new (string name, object value)[args.Length + 1];
            // count goes first and Fill uses the first matching name, so a caller's own "count"
            // argument is ignored. The count is grouped through Number.
            all[0] = ("count", Number(n));
            Array.Copy(args, 0, all, 1, args.Length);
            return Fill(T(form), all);
        }

        // Which form a count selects under the language's rule (CLDR). On integers, which is
        // all we ever pass: |v| taken, and v mod 10 / v mod 100 for the modular rules.
        public static string PluralForm(Language l, long n)
        {
            // n must not be long.MinValue, because Math.Abs throws OverflowException on it.
            var a   = Math.Abs(n);
            var mod = a % 10;
            var mod100 = a % 100;
            switch (LangInfo.Of(l).Plural)
            {
                case PluralRule.OtherOnly: return "other";
                // 0 and 1 both take "one".
                case PluralRule.ZeroOneOther: return a > 1 ? "other" : "one";
                // This rule isn't modular: 2 to 4 are "few", but 22 is "other".
                case PluralRule.OneFewOther: return a == 1 ? "one" : a >= 2 && a <= 4 ? "few" : "other";
                // "few" is 0 or any count other than 1 whose last two digits are 1 to 19, such as
                // 2, 19 or 101. 20 and 120 are "other".
                case PluralRule.Romanian: return a == 1 ? "one" : (a == 0 || (mod100 >= 1 && mod100 <= 19)) ? "few" : "other";
                case PluralRule
                    .OneFewMany: // ru/uk; in Polish only exactly 1 is "one"
                    return (l == Language.Polish ? a == 1 : mod == 1 && mod100 != 11) ? "one"
                        : mod >= 2 && mod <= 4 && (mod100 < 12 || mod100 > 14) ? "few"
                        : "many";
                default: return a == 1 ? "one" : "other";
            }
        }

        // The plural forms a language's rule uses, in branch order: one/other; one/few/many;
        // one/few/other; other-only.
        public static string[] Forms(Language l)
        {
            // Each list must hold every form PluralForm can return under the same rule.
            switch (LangInfo.Of(l).Plural)
            {
                case PluralRule.OtherOnly: return OtherForms;
                case PluralRule.OneFewMany: return OneFewManyForms;
                case PluralRule.OneFewOther:
                case PluralRule.Romanian: return OneFewOtherForms;
                default: return OneOtherForms;
            }
        }

        static readonly string[] OneOtherForms = { "one", "other" };
        static readonly string[] OneFewManyForms = { "one", "few", "many" };
        static readonly string[] OneFewOtherForms = { "one", "few", "other" };
        static readonly string[] OtherForms = { "other" };

        // The source nouns kept per rule: {3}, {3,4}, {2} or {1}.
        public static int[] NounForms(Language l)
        {
            switch (LangInfo.Of(l).Plural)
            {
                case PluralRule.OtherOnly: return OneNoun;
                case PluralRule.OneFewMany: return ThreeOrFourNouns;
                case PluralRule.OneFewOther:
                case PluralRule.Romanian: return ThreeNouns;
                default: return TwoNouns;
            }
        }

        static readonly int[] OneNoun = { 1 };
        static readonly int[] TwoNouns = { 2 };
        static readonly int[] ThreeNouns = { 3 };
        static readonly int[] ThreeOrFourNouns = { 3, 4 };

        // Upper-cases a word per language rules: Turkish keeps the dotted/dotless pairs apart (i->İ, ı->I)
        // and Greek loses its tonos; everything else plain culture-invariant.
        public static string Upper(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // These are replaced before ToUpperInvariant, which would otherwise turn 'i' into a
            // plain dotless 'I'.
            if (Current == Language.Turkish) s = s.Replace('i', 'İ').Replace('ı', 'I');
            else if (Current == Language.Greek)
            {
                // Drop the tonos: Greek drops it when uppercasing. ToUpperInvariant alone keeps "Ά".
                var chars = new StringBuilder(s);
                for (var k = 0; k < chars.Length; k++)
                {
                    var p = GreekAccented.IndexOf(chars[k]);
                    if (p >= 0) chars[k] = GreekPlain[p];
                }
                s = chars.ToString();
            }
            return s.ToUpperInvariant();
        }

        // Upper-cases the first character with Upper's language rules (the Turkish i->İ, Greek tonos
        // handling included), leaving the rest untouched. Empty or null passes through.
        public static string Capitalize(string s)
            => string.IsNullOrEmpty(s) ? s : Upper(s.Substring(0, 1)) + s.Substring(1);

        // Greek letters with and without the tonos, positionally paired.
        const string GreekAccented = "άέήίόύώΐΰΆΈΉΊΌΎΏς";
        /// <summary>
        /// Both strings must keep the same length and order. The final sigma maps to σ, which
        /// upper-cases to Σ.
        /// </summary>
        const string GreekPlain = "αεηιουωϊϋΑΕΗΙΟΥΩσ";

        public static char GroupSeparator => LangInfo.Of(Current).Group;
        static char DecimalSeparator => LangInfo.Of(Current).Decimal;

        // Languages whose four-digit whole amounts stay ungrouped ("1234", not "1,234"); set per
        // language as data on LangInfo and read by Number.
        public static bool FourDigitsWhole => LangInfo.Of(Current).FourDigitsWhole;

        // Whole amounts with the language's thousands separator, e.g. "67,300" (English)
        // versus "67.300" / "67 300" elsewhere. Integers only: rates compose their own decimals.
        public static string Number(long n)
        {
            return Grouped(n < 0, Math.Abs(n).ToString(CultureInfo.InvariantCulture));
        }

        static string Grouped(bool negative, string digits)
        {
            var sb = new StringBuilder();
            if (negative) sb.Append('-');
            // Only exactly four digits stay ungrouped, so "1234" but "12,345".
            bool four = FourDigitsWhole && digits.Length == 4;
            for (var i = 0; i < digits.Length; i++)
            {
                // A separator goes before each digit that starts a group of three counted from the
                // right, so "1234567" becomes "1,234,567".
                if (i > 0 && !four && (digits.Length - i) % 3 == 0) sb.Append(GroupSeparator);
                sb.Append(digits[i]);
            }
            return sb.ToString();
        }

        // A number with the language's decimal point and group separator:
        // Decimal(1234.5d, "0.0") is "1.234,5" in German, "1,234.5" in English.
        public static string Decimal(double v, string format)
        {
            var raw = v.ToString(format, CultureInfo.InvariantCulture);
            int dot = raw.IndexOf('.');
            // Only the whole part is grouped; the fraction is kept as formatted.
            var whole = dot < 0 ? raw : raw.Substring(0, dot);
            bool neg = whole.StartsWith("-");
            whole = Grouped(neg, neg ? whole.Substring(1) : whole);
            return dot < 0 ? whole : whole + DecimalSeparator + raw.Substring(dot + 1);
        }

        // Large amounts shortened to thousands or millions: below 100 units one decimal is kept
        // (floored), above it whole units ("12.3k", "123k", "1.2M").
        public static string Short(double n)
        {
            // NaN and values of zero or less show 0. The 9e18 cap keeps the cast to long in range,
            // infinity included.
            var v = double.IsNaN(n) || n <= 0 ? 0L : (long)Math.Floor(Math.Min(n, 9e18));
            if (v < 10000L) return Number(v); // exact below the threshold
            bool million = v >= 1000000L;
            long unit = million ? 1000000L : 1000L;
            // This floors to tenths of the unit. 12,345 gives 123 tenths, shown as "12.3". 123,456
            // gives 1234, so whole units, "123". 1,250,000 gives "1.2". "0.#" drops a trailing .0,
            // so 20,000 shows "20".
            long tenths = v / (unit / 10); // floor at 0.1
            var size = tenths < 1000 ? Decimal(tenths / 10d, "0.#") : Number(v / unit);
            return F(million ? "num.millions" : "num.thousands", ("n", size));
        }

        // Day and month name, per the date.short string.
        public static string ShortDate(DateTime d) => F("date.short",
            ("day", d.Day), ("month", T("date.month." + d.Month)));

        // All rows, loaded lazily on first use.
        public static IReadOnlyList<Row> Rows { get { EnsureLoaded(); return rows; } }

        public static void EnsureLoaded() { if (!loaded) LoadFrom(null); }

        public static void LoadFrom(string csvText) // null -> Resources/Text/strings.csv
        {
            // Columns are looked up by their header name.
            string Cell(List<string> rec, int s) => s < 0 || s >= rec.Count ? "" : Unescape(rec[s]);
            // This is set before loading so a missing asset or empty file isn't retried on every
            // lookup.
            loaded = true;
            rows.Clear(); byKey.Clear(); warned.Clear();

            if (csvText == null)
            {
                var asset = Resources.Load<TextAsset>("Text/strings");
                if (asset == null) { Debug.LogError("Loc: Resources/Text/strings.csv is missing"); return; }
                csvText = asset.text;
            }
            var records = ParseCsv(csvText);
            if (records.Count == 0) return;

            var head = records[0];
            // Header names must match exactly; a missing column reads as "" in every row.
            int Col(string name) => head.IndexOf(name);
            var col = Col("key");
            var src = Col("src");
            var max = Col("max");
            var note = Col("note");
            var cells = new int[LangInfo.All.Count];
            for (var i = 0; i < cells.Length; i++) cells[i] = Col(LangInfo.All[i].Code);
            for (var i = 1; i < records.Count; i++)
            {
                var rec = records[i];
                var key = Cell(rec, col);
                if (string.IsNullOrEmpty(key)) continue;
                // A blank or unparsable max leaves 0.
                var mx = 0; int.TryParse(Cell(rec, max), NumberStyles.Integer, CultureInfo.InvariantCulture, out mx);
                var row = new Row { Key = key, Src = Cell(rec, src), Max = mx, Note = Cell(rec, note) };
                for (var c = 0; c < cells.Length; c++) row.Cells[c] = Cell(rec, cells[c]);
                // For a repeated key, lookup gets the later row, but both stay in Rows.
                rows.Add(row); byKey[key] = row;
            }
        }

        // 8-hex (32-bit) digest of the English source text: the first 4 bytes of its SHA-1 over UTF-8.
        public static string Hash(string en)
        {
            // null hashes the same as the empty string; the hex is lower-case.
            using (var sha = SHA1.Create())
            {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(en ?? ""));   // first 4 bytes = 32 bits = 8 hex chars
                var sb = new StringBuilder(8);
                for (var k = 0; k < 4; k++) sb.Append(digest[k].ToString("x2"));  // 4 bytes only
                return sb.ToString();
            }
        }

        // --- internals -----------------------------------------------------------------

        // Substitutes {name} placeholders from args in the order given. Unknown names are
        // left as-is; nothing happens without args so strings with literal braces are safe.
        static string Fill(string s, (string name, object value)[] args)
        {
            if (args == null || args.Length == 0 || s.IndexOf('{') < 0) return s;
            var sb = new StringBuilder(s.Length + 16);
            int i = 0;
            while (i < s.Length)
            {
                var open = s.IndexOf('{', i);
                if (open < 0) { sb.Append(s, i, s.Length - i); break; }
                var close = s.IndexOf('}', open + 1);
                if (close < 0) { sb.Append(s, i, s.Length - i); break; }
                sb.Append(s, i, open - i);
                // The name is everything between the braces, so "{a{b}" looks up "a{b". An
                // unclosed brace copies the rest unchanged.
                var name = s.Substring(open + 1, close - open - 1);
                var filled = false;
                foreach (var arg in args)
                {
                    // The first argument with a matching name wins.
                    if (arg.name != name) continue;
                    sb.Append(Format(arg.value));
                    filled = true;
                    break;
                }
                if (!filled) sb.Append(s, open, close - open + 1);
                i = close + 1;
            }
            return sb.ToString();
        }

        // string passes through, IFormattable formats with the invariant culture,
        // anything else uses ToString()
        static string Format(object v)
        {
            if (v is string t) return t;
            // With the invariant culture, numbers come out with '.' and no grouping, so localised
            // amounts must go through Number or Decimal first.
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v?.ToString() ?? "";
        }

        /// <summary>
        /// Only the two-character sequence \n is unescaped; any other backslash stays.
        /// </summary>
        static string Unescape(string s) => s.IndexOf('\\') < 0 ? s : s.Replace("\\n", "\n");

        // Minimal RFC-4180 reader: quoted fields with "" escapes, embedded newlines, CRLF rows.
        static List<List<string>> ParseCsv(string text)
        {
            var records = new List<List<string>>();
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false, fieldStarted = false;
            int i = 0;
            if (text.Length > 0 && text[0] == '\uFEFF') i = 1; // BOM
            for (; i < text.Length; i++)
            {
                var ch = text[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else sb.Append(ch);
                }
                else
                {
                    switch (ch)
                    {
                        // A quote outside quotes starts quoting, even in the middle of a field.
                        case '"': inQuotes = true; fieldStarted = true; break;
                        case ',': fields.Add(sb.ToString()); sb.Clear(); fieldStarted = true; break;
                        // A CR outside quotes is dropped, so CRLF and LF rows read the same;
                        // inside quotes it is kept.
                        case '\r': break;
                        case '\n':
                            // A blank line adds no record. A line holding only "" still does, as
                            // one empty field.
                            if (fieldStarted || sb.Length > 0) { fields.Add(sb.ToString()); records.Add(fields); }
                            fields = new List<string>(); sb.Clear(); fieldStarted = false;
                            break;
                        default: sb.Append(ch); fieldStarted = true; break;
                    }
                }
            }
            // The last row needs no trailing newline.
            if (fieldStarted || sb.Length > 0) { fields.Add(sb.ToString()); records.Add(fields); }
            return records;
        }

        /// <summary>
        /// Handlers run in subscription order, and one that throws stops the rest.
        /// </summary>
        static void Raise() => Changed?.Invoke();
    }
}
