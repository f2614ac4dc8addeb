/*
 * Turns keys and bound actions into the text the HUD shows: full names for help text and hints,
 * and short labels that fit a key cap's corner. Names come from the live keyboard layout when a
 * keyboard is present and InputGate.Typing is off. They are uppercased by rules that depend on the
 * layout and the UI language. When the font lacks a glyph they fall back to the key's enum name.
 * The action properties read the current binding on each access, so hints follow rebinds without
 * any cache.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WaterTD.Abilities;
using WaterTD.Fluid;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>Names keys the way players write them.</summary>
    public static class KeyNames
    {
        /// <summary>Widest label, in pixels, that fits a cap corner.</summary>
        public const float CornerRoom = 24f;

        public static string Letter(Key key, string qwerty)
        {
            // While InputGate.Typing is set no live display name is read, so the label comes from
            // the qwerty fallback alone; KeybindsPage.Rebinder clears the flag around its own call
            // when it needs the live name.
            var keyboard = InputGate.Typing ? null : Keyboard.current;
            return AbilityBarView.KeyLabel(
                keyboard != null ? Cased(keyboard[key].displayName, keyboard.keyboardLayout) : null,
                qwerty, HasGlyph);
        }

        /// <summary>
        /// With no pixel font loaded, every character counts as drawable.
        /// </summary>
        private static bool HasGlyph(char c) =>
            HudSkin.PixelFont == null || HudSkin.PixelFont.HasCharacter(c);

        /// <summary>What the player calls a bound key.</summary>
        public static string Of(KeyAction action) => For(Keybinds.Get(action));

        /// <summary>Same for a raw key.</summary>
        public static string For(Key key)
        {
            // Letters pass their enum name, e.g. "A" for Key.A, as the fallback; every other key
            // goes through Name.
            if (IsLetter(key))
            {
                return Letter(key, key.ToString());
            }

            var keyboard = InputGate.Typing ? null : Keyboard.current;
            return Name(key, keyboard != null ? Cased(keyboard[key].displayName, keyboard.keyboardLayout) : null, HasGlyph);
        }

        public static string Cased(string displayName, string layout)
        {
            if (string.IsNullOrEmpty(displayName))
                return displayName;
            if (layout != null && layout.EndsWith("041F", StringComparison.OrdinalIgnoreCase))
                return displayName.ToUpper(new CultureInfo("tr-TR"));
            if (Loc.Current == Language.Turkish)
                return displayName.ToUpperInvariant();
            return Loc.Upper(displayName);
        }

        /// <summary>A short label for a key's cap corner: fixed symbols for the arrows
        /// and the keypad, the full name if it fits, otherwise a known abbreviation or
        /// the name cut down until it fits.</summary>
        public static string Corner(Key key, string full, Func<string, bool> fits)
        {
            switch (key)
            {
                case Key.UpArrow: return "↑";
                case Key.DownArrow: return "↓";
                case Key.LeftArrow: return "←";
                case Key.RightArrow: return "→";
                case Key.NumpadEnter: return "NENT";
                case Key.NumpadDivide: return "N/";
                case Key.NumpadMultiply: return "N*";
                case Key.NumpadPlus: return "N+";
                case Key.NumpadMinus: return "N-";
                case Key.NumpadPeriod: return "N.";
                case Key.NumpadEquals: return "N=";
            }

            // Relies on Numpad0 to Numpad9 being consecutive in Key: Numpad7 gives "N" + 7 = "N7".
            if (key >= Key.Numpad0 && key <= Key.Numpad9)
                return "N" + (key - Key.Numpad0);
            // An empty name, a missing fit test or a name that already fits is used as is, so from
            // here on fits is non-null and full is non-empty.
            if (string.IsNullOrEmpty(full) || fits == null || fits(full))
                return full;

            // Too long: use a known abbreviation, else cut the name down until it fits.
            switch (key)
            {
                case Key.Space:
                    // The localized short word wins when it fits, with SPC as the fallback; the
                    // abbreviations below are returned without a fit test.
                    var spcWord = Loc.T("keys.short.space");
                    return fits(spcWord) ? spcWord : "SPC";
                case Key.Enter: return "ENT";
                case Key.Tab: return "TAB";
                case Key.Backspace: return "BS";
                case Key.Insert: return "INS";
                case Key.Delete: return "DEL";
                case Key.PageUp: return "PU";
                case Key.PageDown: return "PD";
                case Key.Home: return "HM";
                case Key.End: return "END";
                case Key.CapsLock: return "CAPS";
                case Key.NumLock: return "NL";
                case Key.ScrollLock: return "SL";
                case Key.PrintScreen: return "PRT";
                case Key.Pause: return "PAU";
            }

            // Worked example with no pixel font, where fits allows four characters: "Right Shift"
            // becomes "RightShift" and is cut to "Righ". The loop stops at one character even if
            // that still overflows.
            var trimmed = full.Replace(" ", "");
            while (trimmed.Length > 1 && !fits(trimmed))
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            return trimmed;
        }

        /// <summary>The short printed form of an action's key, for cap corners.</summary>
        public static string CornerOf(KeyAction action)
        {
            var key = Keybinds.Get(action);
            // The full name is built first and is only shortened when it overflows the corner.
            return Corner(key, For(key), FitsCorner);
        }

        private static bool FitsCorner(string s)
        {
            var font = HudSkin.PixelFont;
            // Without the pixel font, a label fits when it has at most four characters.
            if (font == null)
                return s.Length <= 4;

            // Glyphs are requested at size 16 so GetCharacterInfo can find them; their advances
            // are summed and compared with CornerRoom, and characters with no info add no width.
            font.RequestCharactersInTexture(s, 16);
            var width = 0f;
            foreach (var ch in s)
                if (font.GetCharacterInfo(ch, out var ci, 16))
                    width += ci.advance;
            return width <= CornerRoom;
        }

        /// <summary>The player's name for one of the keys above.</summary>
        public static string Name(Key key, string displayName, Func<char, bool> hasGlyph)
        {
            if (IsLetter(key))
                return AbilityBarView.KeyLabel(displayName, key.ToString(), hasGlyph);

            switch (key)
            {
                case Key.Space: return SpaceBar;
                case Key.Tab: return Tab;
                case Key.UpArrow: return Loc.T("keys.name.up");
                case Key.DownArrow: return Loc.T("keys.name.down");
                case Key.LeftArrow: return Loc.T("keys.name.left");
                case Key.RightArrow: return Loc.T("keys.name.right");
            }

            // A display name is used only if it is non-empty after trimming and every character
            // has a glyph; a null hasGlyph rejects it. Otherwise the enum name is uppercased, e.g.
            // Key.Backquote gives "BACKQUOTE".
            if (!string.IsNullOrEmpty(displayName))
            {
                var text = Loc.Upper(displayName.Trim());
                var ok = text.Length > 0 && hasGlyph != null;
                for (var i = 0; ok && i < text.Length; i++)
                    ok = hasGlyph(text[i]);
                if (ok)
                    return text;
            }

            return key.ToString().ToUpperInvariant();
        }

        private static bool IsLetter(Key key) => key >= Key.A && key <= Key.Z;

        /// <summary>
        /// Each reads the binding on every access, so it follows rebinds.
        /// </summary>
        public static string Z => Of(KeyAction.RemoveReinforce);
        public static string M => Of(KeyAction.Move);
        public static string S => Of(KeyAction.Sell);
        public static string T => Of(KeyAction.Target);
        public static string SpecHand => Of(KeyAction.SpecHand);

        /// <summary>The camera keys, e.g. "WASD", "W/A/S/D" for longer names, or the arrows' name.</summary>
        public static string Camera
        {
            get
            {
                // All four arrows bound in their own directions collapse into one localized name.
                if (Keybinds.Get(KeyAction.CameraUp) == Key.UpArrow
                    && Keybinds.Get(KeyAction.CameraDown) == Key.DownArrow
                    && Keybinds.Get(KeyAction.CameraLeft) == Key.LeftArrow
                    && Keybinds.Get(KeyAction.CameraRight) == Key.RightArrow)
                    return Loc.T("keys.arrows_key");
                // Order is up, left, down, right, so bindings W, A, S, D read "WASD".
                var keys = new[] { Of(KeyAction.CameraUp), Of(KeyAction.CameraLeft), Of(KeyAction.CameraDown), Of(KeyAction.CameraRight) };
                foreach (var key in keys)
                    if (key.Length != 1) return string.Join("/", keys); // names are words — letters only pack tight

                return string.Concat(keys);
            }
        }

        /// <summary>
        /// The Start action's key, whatever it is bound to.
        /// </summary>
        public static string Space => Of(KeyAction.Start);

        private static string SpaceBar => Loc.T("keys.name.space");
        public static string Tab => Loc.T("keys.name.tab");
        public static string Ctrl => Loc.T("keys.name.ctrl");
        public static string Shift => Loc.T("keys.name.shift");
    }
}
