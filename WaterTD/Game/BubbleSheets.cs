using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using WaterTD.Localization;

namespace WaterTD.Game
{
    // One sheet of rendered speech-bubble art per language
    // (Resources/Bubbles/<code> as a texture plus a text index), with
    // the bubble's tail on either side. The game just picks the right
    // piece of the current language's sheet.
    public static class BubbleSheets
    {
        const float PixelsPerUnit = 16f;

        // Both are static caches that outlive a play session; clear
        // them at every session start.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlaySession()
        {
            sprites.Clear();
            sheets.Clear();
        }

        /// <summary>
        /// Language is part of the key, so switching language never returns another sheet's sprite.
        /// </summary>
        static readonly Dictionary<(string, bool, Language), Sprite> sprites =
            new Dictionary<(string, bool, Language), Sprite>();

        // One Texture2D per language the game has loaded this session,
        // with the Rects that index into it.
        static readonly Dictionary<Language, (Texture2D Texture, Dictionary<(string Id, bool Left), Rect> Rects)> sheets =
            new Dictionary<Language, (Texture2D, Dictionary<(string, bool), Rect>)>();

        // The fragment of the current language's sheet holding this
        // bubble and its tail direction. Null if the art hasn't been
        // built.
        public static Sprite Get(string id, bool tailLeft, Language lang)
        {
            var key = (id, tailLeft, lang);
            if (sprites.TryGetValue(key, out var sprite)) return sprite;

            var (texture, rects) = Sheet(lang);
            if (texture != null && rects.TryGetValue((id, tailLeft), out var rect))
            {
                sprite = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), PixelsPerUnit);
            }
            // A miss is cached as null too, so missing art isn't looked up again this session.
            return sprites[key] = sprite;
        }

        static (Texture2D Texture, Dictionary<(string, bool), Rect> Rects) Sheet(Language lang)
        {
            if (sheets.TryGetValue(lang, out var sheet)) return sheet;

            // The texture and its index share one resource path.
            string path = "Bubbles/" + LangInfo.Of(lang).Code;
            Texture2D texture = Resources.Load<Texture2D>(path);
            var index = Resources.Load<TextAsset>(path);
            // A missing texture or index is cached as well; with no index text the map is empty
            // and every Get returns null.
            return sheets[lang] = (texture, ParseRects(index != null ? index.text : null));
        }

        // "<id> l|r x y w h" per line — x and y measured from the
        // sheet's bottom-left, pixels to match what Sprite.Create wants.
        public static Dictionary<(string, bool), Rect> ParseRects(string text)
        {
            var rects = new Dictionary<(string, bool), Rect>();
            foreach (var line in (text ?? "").Split('\n'))
            {
                // Trim also drops the '\r' that CRLF files leave at the end of each line.
                var fields = line.Trim().Split(' ');
                // Blank or malformed lines are skipped rather than failing the whole sheet.
                if (fields.Length != 6) continue;
                // Invariant culture, so "1.5" parses the same on devices that use a decimal comma.
                if (!float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) continue;
                if (!float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) continue;
                if (!float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)) continue;
                if (!float.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) continue;
                // Any tail field other than "l" counts as right; a repeated id and tail keeps the
                // last line.
                rects[(fields[0], fields[1] == "l")] = new Rect(x, y, w, h);
            }
            return rects;
        }
    }
}
