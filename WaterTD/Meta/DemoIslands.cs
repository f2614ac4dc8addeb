using UnityEngine;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>The full game's islands the demo's level map shows locked past its own levels.</summary>
    public static class DemoIslands
    {
        /// <summary>How many of the full campaign's levels lie past the demo's.</summary>
        public static int Count(LevelAsset[] fullLevels)
        {
            // With 30 full levels and a 5-level demo, this is 25. It never goes below 0.
            return fullLevels == null ? 0 : Mathf.Max(0, fullLevels.Length - Demo.LevelCount);
        }

        /// <summary>The map of the full campaign's level in this slot; null past its end.</summary>
        public static Sprite Sprite(LevelAsset[] fullLevels, int slot, Vector2 box)
        {
            // The slot indexes the full array, so slot 0 is the full game's first level, not the
            // first one past the demo.
            if (fullLevels == null || slot < 0 || slot >= fullLevels.Length) return null;
            return IslandPainter.Sprite(fullLevels[slot], box);
        }
    }
}
