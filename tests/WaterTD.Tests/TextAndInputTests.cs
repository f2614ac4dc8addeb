/*
 * Checks the localisation table, keybind persistence and the sprite library's fallback. Loc reads
 * a CSV whose language columns are found by header name, falls back to English for an empty cell
 * and to the key itself for a missing row, fills placeholders, and picks plural rows by each
 * language's rule. The shipped table is checked so that every translated cell keeps its English
 * row's placeholders. Loc's language is static, so each test that switches to Russian restores
 * English in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Abilities;
using WaterTD.ArtPipeline;
using WaterTD.Localization;
using WaterTD.Meta;
using Xunit;

namespace WaterTD.Tests
{
    [Collection("engine")]
    public class LocTests
    {
        /// <summary>
        /// A quoted cell uses doubled quotes for a literal quote; menu.quit has an empty ru cell
        /// and turrets.few no English.
        /// </summary>
        const string Csv = "key,src,note,en,ru\n" +
                           "menu.play,Play,,Play,Играть\n" +
                           "menu.quit,Quit,,Quit,\n" +
                           "\"quote.key\",x,,\"Say \"\"hi\"\", {name}\",\n" +
                           "turrets.one,,,{count} turret,{count} турель\n" +
                           "turrets.few,,,,{count} турели\n" +
                           "turrets.other,,,{count} turrets,{count} турелей\n";

        [Fact]
        public void ColumnsAreFoundByHeaderAndEmptyCellsFallBackToEnglish()
        {
            Loc.LoadFrom(Csv);
            Loc.Set(Language.Russian);
            try
            {
                Assert.Equal("Играть", Loc.T("menu.play"));
                Assert.Equal("Quit", Loc.T("menu.quit"));             // empty ru cell: English
                Assert.Equal("no.such.key", Loc.T("no.such.key"));    // a missing key echoes back
                Assert.Equal("Say \"hi\", Ann", Loc.F("quote.key", ("name", "Ann")));  // quoted cells
            }
            finally { Loc.Set(Language.English); }
        }

        [Fact]
        public void PluralPicksTheLanguagesFormAndFallsBackToOther()
        {
            Loc.LoadFrom(Csv);
            Loc.Set(Language.English);
            Assert.Equal("1 turret", Loc.Plural("turrets", 1));
            // 1 takes the one row and 1234 the other row, printed with a thousands separator.
            Assert.Equal("1,234 turrets", Loc.Plural("turrets", 1234));
            Loc.Set(Language.Russian);
            try
            {
                // Under the Russian rule 3 takes few, 21 takes one and 5 takes many.
                Assert.Equal("3 турели", Loc.Plural("turrets", 3));
                Assert.Equal("21 турель", Loc.Plural("turrets", 21));
                Assert.Equal("5 турелей", Loc.Plural("turrets", 5));   // "many" has no row: other
            }
            finally { Loc.Set(Language.English); }
        }

        // The shipped table: each listed language has its column and the plural rows its rule picks,
        // and each filled cell keeps the placeholders of its English row (a .few/.many row, its .other's).
        [Fact]
        public void EveryListedLanguageHasItsColumnAndKeepsTheEnglishPlaceholders()
        {
            // Shape reduces a string to its sorted placeholder tokens plus its counts of '[' and
            // of newlines; a translation must match its English row's shape exactly.
            string Shape(string s) => string.Join(" ", SkillText.Tokens(s).OrderBy(t => t))
                                      + " [" + s.Count(c => c == '[') + " \\n" + s.Count(c => c == '\n');
            // null loads the shipped table.
            Loc.LoadFrom(null);
            var byKey = Loc.Rows.ToDictionary(r => r.Key);
            foreach (var l in Loc.Languages)
            {
                Assert.True(Loc.Rows.Any(r => Loc.Cell(r, l) != ""), $"no {Loc.Code(l)} column");
                // Each plural form the language's rule uses needs a filled tree.tag.basic row.
                foreach (var form in Loc.Forms(l))
                    Assert.NotEqual("", Loc.Cell(byKey["tree.tag.basic." + form], l));
                foreach (var r in Loc.Rows.Where(r => Loc.Cell(r, l) != ""))
                {
                    // A row with no English, such as turrets.few, borrows the English of its key's
                    // .other sibling, here turrets.other.
                    string en = r.En != "" ? r.En : byKey[r.Key.Substring(0, r.Key.LastIndexOf('.')) + ".other"].En;
                    Assert.True(Shape(en) == Shape(Loc.Cell(r, l)), $"{r.Key} in {Loc.Code(l)}: {Loc.Cell(r, l)}");
                }
            }
        }
    }

    [Collection("engine")]
    public class KeybindsTests
    {
        [Fact]
        public void SavedKeysComeBackAndABadStoredValueKeepsTheDefault()
        {
            Engine.SetPaths(TempDir.Make());
            Keybinds.ResetAll();
            // Ability1 is bound to F and saved, then Sell's stored value is overwritten with a
            // string that names no key.
            Assert.True(Keybinds.Set(KeyAction.Ability1, Key.F));
            Keybinds.Save();
            PlayerPrefs.SetString(Keybinds.StoreKey(KeyAction.Sell), "NotAKey");
            Keybinds.ResetAll();
            // Load brings back F, and Sell keeps the default that ResetAll set.
            Keybinds.Load();
            Assert.Equal(Key.F, Keybinds.Get(KeyAction.Ability1));
            Assert.Equal(Keybinds.Default(KeyAction.Sell), Keybinds.Get(KeyAction.Sell));
            // Leaves the defaults in place for later tests.
            Keybinds.ResetAll();
        }
    }

    public class SpriteLibraryTests
    {
        [Fact]
        public void AMissingKeyResolvesToAPlaceholderSprite()
        {
            // A new library has no real sprite for fan.base; Resolve still returns one, and the
            // same instance on a second call.
            var lib = ScriptableObject.CreateInstance<SpriteLibrary>();
            Assert.False(lib.HasReal("fan.base"));
            var sprite = lib.Resolve("fan.base");
            Assert.NotNull(sprite);
            Assert.Same(sprite, lib.Resolve("fan.base"));
        }
    }
}
