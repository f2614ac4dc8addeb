using System;
using System.Collections.Generic;

namespace WaterTD.Localization
{
    /// <summary>
    /// The declaration order is load-bearing: LangInfo.Of indexes LangInfo.All by this enum's
    /// integer value, so a new member needs its table row at the same position.
    /// </summary>
    public enum Language
    {
        English,
        Russian,
        Spanish,
        French,
        German,
        Italian,
        PortugueseBrazil,
        PortuguesePortugal,
        Polish,
        Turkish,
        Czech,
        Hungarian,
        Danish,
        Dutch,
        Finnish,
        Norwegian,
        Swedish,
        Indonesian,
        Malay,
        Ukrainian,
        Bulgarian,
        Romanian,
        Greek,
        Vietnamese,
        ChineseSimplified,
        ChineseTraditional,
        Japanese,
        Korean,
    }

    // The CLDR rule a language uses to pick among the plural forms. See Loc.PluralForm.
    public enum PluralRule
    {
        OneOther,    // one | the rest                          English, German, Dutch, Swedish, Spanish, Italian...
        OneFewMany,  // one | few | many                       Russian, Ukrainian, Polish
        OneFewOther, // one | few | the rest                    Czech
        Romanian,    // =1 | =0 or n mod 100 in 1-19 | the rest
        ZeroOneOther,// 0 or 1 | the rest                       French and Brazilian Portuguese only
        OtherOnly,   // the rest                                Chinese, Japanese, Korean, Vietnamese, Indonesian, Malay
    }

    // Per-language facts, in one place. Everything that is a function of the selected language sits
    // here rather than in Loc, so supporting a new language is a table row.
    public sealed class LangInfo
    {
        /// <summary>
        /// Matches this row's index in All, because Of looks rows up by position and not by this
        /// field.
        /// </summary>
        public readonly Language Id;
        public readonly string Code;
        /// <summary>
        /// Holds one entry per space-separated code, so "spanish latam" yields two entries. A
        /// double space in the table would add an empty entry.
        /// </summary>
        public readonly string[] SteamCodes;       // space-separated in the source table
        public readonly string Font;               // folder under Resources/Fonts/
        public readonly PluralRule Plural;
        public readonly char Group;                // thousands separator
        public readonly char Decimal;              // decimal point
        public readonly bool FourDigitsWhole;      // "1234" not "1,234" for whole amounts
        public readonly bool Listed;               // has a strings.csv column and appears in the menu

        /// <summary>
        /// Fusion and Square compare Font against these strings exactly, so renaming a font folder
        /// also changes which grid a language is treated as using.
        /// </summary>
        const string Mono = "monogram";            // the default face, and the 6x8-grid one
        const string Latin = "pixel_latin";        // greek, vietnamese

        // Every face except monogram is "fusion" (8x8 source in a 7x8 grid).
        public bool Fusion => Font != Mono;
        // pixel_ja/ko/zh_* are square-metric.
        public bool Square => Fusion && Font != Latin;

        /// <summary>
        /// Private, so the only instances are the rows in All. Listed defaults to false, but every
        /// row passes true.
        /// </summary>
        LangInfo(Language id, string code, string steam, string font, PluralRule plural,
                 char group, char dec, bool fourWhole = false, bool listed = false)
        {
            // Split on a single space turns a code without spaces into a one-element array.
            Id = id; Code = code; SteamCodes = steam.Split(' '); Font = font;
            Plural = plural; Group = group; Decimal = dec; FourDigitsWhole = fourWhole; Listed = listed;
        }

        /// <summary>
        /// This is positional lookup only. A cast from an int outside the enum throws
        /// IndexOutOfRangeException, and a row out of order silently returns another language's
        /// facts.
        /// </summary>
        public static LangInfo Of(Language l) => All[(int)l];

        /// <summary>
        /// Row N must describe the Language whose value is N. The const fonts can be used here
        /// because consts need no static initialization.
        /// </summary>
        public static readonly IReadOnlyList<LangInfo> All = new[]
        {
            //                     id                  code  steam                    font       plural               grp dec  4dig   listed
            new LangInfo(Language.English,           "en", "english",                Mono,      PluralRule.OneOther,  ',', '.', false, true),
            new LangInfo(Language.Russian,           "ru", "russian",                Mono,      PluralRule.OneFewMany,' ', ',', false, true),
            new LangInfo(Language.Spanish,           "es", "spanish latam",          Mono,      PluralRule.OneOther,  '.', ',', true,  true),
            new LangInfo(Language.French,            "fr", "french",                 Mono,      PluralRule.ZeroOneOther,' ',',', false, true),
            new LangInfo(Language.German,            "de", "german",                 Mono,      PluralRule.OneOther,  '.', ',', false, true),
            new LangInfo(Language.Italian,           "it", "italian",                Mono,      PluralRule.OneOther,  '.', ',', false, true),
            new LangInfo(Language.PortugueseBrazil,  "pt_br", "brazilian",           Mono,      PluralRule.ZeroOneOther,'.', ',', false, true),
            new LangInfo(Language.PortuguesePortugal,"pt_pt", "portuguese",          Mono,      PluralRule.OneOther,  ' ', ',', true,  true),
            new LangInfo(Language.Polish,            "pl", "polish",                 Mono,      PluralRule.OneFewMany,' ', ',', true,  true),
            new LangInfo(Language.Turkish,           "tr", "turkish",                Mono,      PluralRule.OneOther,  '.', ',', false, true),
            new LangInfo(Language.Czech,             "cs", "czech",                  Mono,      PluralRule.OneFewOther,' ',',', false, true),
            new LangInfo(Language.Hungarian,         "hu", "hungarian",              Mono,      PluralRule.OneOther,  ' ', ',', true,  true),
            new LangInfo(Language.Danish,            "da", "danish",                 Mono,      PluralRule.OneOther,  '.', ',', false, true),
            new LangInfo(Language.Dutch,             "nl", "dutch",                  Mono,      PluralRule.OneOther,  '.', ',', false, true),
            new LangInfo(Language.Finnish,           "fi", "finnish",                Mono,      PluralRule.OneOther,  ' ', ',', false, true),
            new LangInfo(Language.Norwegian,         "nb", "norwegian",              Mono,      PluralRule.OneOther,  ' ', ',', false, true),
            new LangInfo(Language.Swedish,           "sv", "swedish",                Mono,      PluralRule.OneOther,  ' ', ',', false, true),
            new LangInfo(Language.Indonesian,        "id", "indonesian",             Mono,      PluralRule.OtherOnly, '.', ',', false, true),
            new LangInfo(Language.Malay,             "ms", "malay",                  Mono,      PluralRule.OtherOnly, ',', '.', false, true),
            new LangInfo(Language.Ukrainian,         "uk", "ukrainian",              Mono,      PluralRule.OneFewMany,' ', ',', false, true),
            new LangInfo(Language.Bulgarian,         "bg", "bulgarian",              Mono,      PluralRule.OneOther,  ' ', ',', true,  true),
            new LangInfo(Language.Romanian,          "ro", "romanian",               Mono,      PluralRule.Romanian,  '.', ',', false, true),
            new LangInfo(Language.Greek,             "el", "greek",                  Latin,     PluralRule.OneOther,  '.', ',', false, true),
            new LangInfo(Language.Vietnamese,        "vi", "vietnamese",             Latin,     PluralRule.OtherOnly, '.', ',', false, true),
            new LangInfo(Language.ChineseSimplified, "zh_hans", "schinese",          "pixel_zh_hans", PluralRule.OtherOnly, ',', '.', false, true),
            new LangInfo(Language.ChineseTraditional,"zh_hant", "tchinese",          "pixel_zh_hant", PluralRule.OtherOnly, ',', '.', false, true),
            new LangInfo(Language.Japanese,          "ja", "japanese",               "pixel_ja",      PluralRule.OtherOnly, ',', '.', false, true),
            new LangInfo(Language.Korean,            "ko", "koreana",                "pixel_ko",      PluralRule.OtherOnly, ',', '.', false, true),
        };
    }
}
