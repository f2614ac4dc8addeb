using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Abilities;
using WaterTD.ArtPipeline;
using WaterTD.Localization;
using Xunit;

namespace WaterTD.Tests
{
    [Collection("engine")]
    public class LocTests
    {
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
            Assert.Equal("1,234 turrets", Loc.Plural("turrets", 1234));
            Loc.Set(Language.Russian);
            try
            {
                Assert.Equal("3 турели", Loc.Plural("turrets", 3));
                Assert.Equal("21 турель", Loc.Plural("turrets", 21));
                Assert.Equal("5 турелей", Loc.Plural("turrets", 5));   // "many" has no row: other
            }
            finally { Loc.Set(Language.English); }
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
            Assert.True(Keybinds.Set(KeyAction.Ability1, Key.F));
            Keybinds.Save();
            PlayerPrefs.SetString(Keybinds.StoreKey(KeyAction.Sell), "NotAKey");
            Keybinds.ResetAll();
            Keybinds.Load();
            Assert.Equal(Key.F, Keybinds.Get(KeyAction.Ability1));
            Assert.Equal(Keybinds.Default(KeyAction.Sell), Keybinds.Get(KeyAction.Sell));
            Keybinds.ResetAll();
        }
    }

    public class SpriteLibraryTests
    {
        [Fact]
        public void AMissingKeyResolvesToAPlaceholderSprite()
        {
            var lib = ScriptableObject.CreateInstance<SpriteLibrary>();
            Assert.False(lib.HasReal("fan.base"));
            var sprite = lib.Resolve("fan.base");
            Assert.NotNull(sprite);
            Assert.Same(sprite, lib.Resolve("fan.base"));
        }
    }
}
