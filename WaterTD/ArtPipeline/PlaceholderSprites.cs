using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.ArtPipeline
{
    /// <summary>
    /// Category-coloured placeholders — shape,
    /// category colour and dark edge, never a final. Sized per key so the canvas
    /// convention holds while they stand in, and cached per key so a thousand
    /// placeholder villagers share a dozen textures, not a dozen thousand.
    /// </summary>
    public static class PlaceholderSprites
    {
        /// <summary>
        /// Keyed by key alone, so a later call with the same key but another size gets the first
        /// size back.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        static readonly Dictionary<string, Color32> categoryColors = new Dictionary<string, Color32>
        {
            ["fan"] = Hex("4d9be6"),
            ["flame"] = Hex("fb6b1d"),
            ["auto"] = Hex("8b979e"),
            ["ui"] = Hex("9babb2"),
            ["village"] = Hex("d2a652"),
            ["bubble"] = Hex("f6f0e2"),
        };

        static Color32 Hex(string h)
        {
            byte r = byte.Parse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            return new Color32(r, g, b, 255);
        }

        /// <summary>A <paramref name="w"/>×<paramref name="h"/> sprite for <paramref name="key"/>.</summary>
        public static Sprite Make(string key, int w, int h)
        {
            // The null test also catches a sprite Unity has destroyed, which is then rebuilt.
            if (cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;

            string category = key.Split('.')[0];
            if (!categoryColors.TryGetValue(category, out Color32 fill)) fill = Hex("c7dcd0");
            // Channels move 40% toward black, so 77 becomes 46.
            Color32 edge = Color32.Lerp(fill, Color.black, 0.4f);

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                name = "placeholder:" + key,
            };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = (x == 0 || y == 0 || x == w - 1 || y == h - 1) ? edge : fill;
            tex.SetPixels32(pixels);
            tex.Apply(false, false);

            // An 8px border on every side for 9-slicing, so these keys want sides of at least
            // 16px.
            bool sliced = key.StartsWith("ui.panel") || key.StartsWith("ui.button");
            // Sliced sprites need the full-rect mesh. At 16 pixels per unit a 32px canvas spans
            // two units.
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h),
                new Vector2(0.5f, 0.5f), 16f, 0, SpriteMeshType.FullRect,
                sliced ? new Vector4(8, 8, 8, 8) : Vector4.zero);
            sprite.name = tex.name;
            cache[key] = sprite;
            return sprite;
        }
    }
}
