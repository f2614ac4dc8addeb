using System.Collections.Generic;
using UnityEngine;
using WaterTD.Game;
using WaterTD.Terrain;

namespace WaterTD.Meta
{
    /// <summary>
    /// A level's map thumbnail, painted from its terrain in its theme's colours: land by material,
    /// the open bed between. Scaled by whole steps to fit the box; one sprite per level and box
    /// size. Null for a level without terrain.
    /// </summary>
    public static class IslandPainter
    {
        /// <summary>
        /// Keyed by level and by the box rounded to whole units. Entries are never removed.
        /// </summary>
        static readonly Dictionary<(LevelAsset, Vector2Int), Sprite> painted = new Dictionary<(LevelAsset, Vector2Int), Sprite>();

        public static Sprite Sprite(LevelAsset level, Vector2 box)
        {
            TerrainLevelAsset terrain = level != null ? level.terrain : null;
            if (terrain == null || terrain.width <= 0 || terrain.height <= 0 || terrain.distance == null
                || terrain.distance.Length < terrain.width * terrain.height)
                return null;
            var key = (level, Vector2Int.RoundToInt(box));
            // A sprite Unity has destroyed compares equal to null, so its entry is painted again.
            if (painted.TryGetValue(key, out Sprite cached) && cached != null) return cached;

            int W = terrain.width, H = terrain.height;
            // Up by a whole factor when the map fits, else down by a whole step.
            float k = Mathf.Min(box.x / W, box.y / H);
            // Example: a 200 x 120 map in a 56 x 32 box gives k = 0.267, which becomes
            // 1/ceil(3.75) = 1/4, so 50 x 30. The 1e-4 floor keeps 1/k finite for an empty box.
            k = k >= 1f ? Mathf.Floor(k) : 1f / Mathf.Ceil(1f / Mathf.Max(k, 1e-4f));
            int w = Mathf.Max(1, Mathf.FloorToInt(W * k)), h = Mathf.Max(1, Mathf.FloorToInt(H * k));

            TerrainTheme theme = level.Theme;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Picks the nearest source cell. The clamps keep the rounding at the far edge
                    // inside the map.
                    int i = Mathf.Min(H - 1, Mathf.FloorToInt(y / k)) * W + Mathf.Min(W - 1, Mathf.FloorToInt(x / k));
                    // A cell without a material entry counts as material 1, which RampOf draws as
                    // dirt.
                    byte m = terrain.material != null && i < terrain.material.Length ? terrain.material[i] : (byte)1;
                    // Negative distance is land. Zero and up is the open bed.
                    Color[] ramp = terrain.distance[i] < 0f ? RampOf(theme, m) : theme.riverbedRamp;
                    // Each cell gets one flat colour, the ramp's middle entry. A missing or empty
                    // ramp paints opaque black.
                    px[y * w + x] = ramp != null && ramp.Length > 0 ? (Color32)ramp[ramp.Length / 2] : new Color32(0, 0, 0, 255);
                }
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            tex.Apply(false, false);
            // The assignment also returns the new sprite, so the cache and the caller hold the
            // same object.
            return painted[key] = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 16f);
        }

        // The ramp a material is drawn with: 2 stone, 4 base, 5 ice, anything else dirt.
        static Color[] RampOf(TerrainTheme theme, byte material)
        {
            switch (material)
            {
                case 2: return theme.stoneRamp;
                case 4: return theme.baseRamp;
                case 5: return theme.iceRamp;
                default: return theme.dirtRamp;
            }
        }
    }
}
