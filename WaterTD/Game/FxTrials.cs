/*
 * Keeps a chosen variant letter per effect name in PlayerPrefs and turns it into an effect sprite
 * key. Letter checks the saved letter against the name's allowed letters and falls back to the
 * first. Key caches the resulting key per name. SetLetter, which Cycle also uses, saves a new
 * letter and drops the cached key so the next Key call rebuilds it.
 */
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    public static class FxTrials
    {
        public const string PrefPrefix = "FxTrial.";
        // Effects with lettered variants to choose between; none at present.
        public static readonly (string key, string letters)[] All = { };
        public static readonly string[] Picks = { "dismantle", "frost", "flare" };

        /// <summary>
        /// A name not in All gets the single letter "A"; with All empty, every name does.
        /// </summary>
        public static string LettersFor(string name)
        {
            foreach (var (n, letters) in All) if (n == name) return letters;
            return "A";
        }

        public static string Letter(string name)
        {
            var letters = LettersFor(name);
            string saved = PlayerPrefs.GetString(PrefPrefix + name, letters.Substring(0, 1));
            // A saved value counts only if it is one of the allowed letters; anything else falls
            // back to the first.
            return saved.Length == 1 && letters.IndexOf(saved[0]) >= 0 ? saved : letters.Substring(0, 1);
        }

        static readonly System.Collections.Generic.Dictionary<string, string> keys =
            new System.Collections.Generic.Dictionary<string, string>();   // the same call every frame an effect plays

        public static string Key(string name)
        {
            if (keys.TryGetValue(name, out string cached)) return cached;
            // The letter is lower-cased and joined with an underscore, so the default for a name
            // is the name followed by "_a" passed to SpriteKeys.Fx.
            string k = SpriteKeys.Fx(name + "_" + Letter(name).ToLowerInvariant());
            keys[name] = k;
            return k;
        }

        public static void Cycle(string name, int delta)
        {
            var letters = LettersFor(name);
            int i = letters.IndexOf(Letter(name)[0]);
            if (i < 0) i = 0;
            int n = letters.Length;
            // The double modulo keeps the index in range for negative steps: with three letters, i
            // 0 and delta -1 give 2.
            i = ((i + delta) % n + n) % n;
            SetLetter(name, letters[i].ToString());
        }

        public static void SetLetter(string name, string letter)
        {
            PlayerPrefs.SetString(PrefPrefix + name, letter);
            keys.Remove(name);   // the letter IS the key's suffix — a cached key would replay the old one
        }
    }
}
