using UnityEngine;
using WaterTD.Fluid;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// <summary>A level's river pull as it loads: its grid, its sources (the rifts) and the first build.</summary>
    public static class LevelRiver
    {
        /// <summary>
        /// Returns null without a terrain asset, and Build then returns null too. The grid's base
        /// material always comes from BasePlacer.BaseMaterial.
        /// </summary>
        public static BasePull Grid(TerrainLevelAsset t)
        {
            if (t == null) return null;
            return new BasePull(t.material, t.width, t.height, t.originWS, t.texelSize, BasePlacer.BaseMaterial);
        }

        /// <summary>Each rift's spawn rect, world space.</summary>
        public static Rect[] Sources(LevelAsset level) => LevelCheck.SpawnRects(level);

        /// <summary>The pull over the level's own field; null without a base to pull toward.</summary>
        public static RiverPull Build(TerrainLevelAsset t, BasePull grid, RiverPull.Settings s, RiverPull.Builder builder)
        {
            // The builder is reached only with a terrain asset and a grid that has a base. A fresh
            // field is made on every call.
            if (t == null || grid == null || !grid.HasBase) return null;
            return builder.Build(null, t.CreateField().Distance, t.width, t.height, t.texelSize, grid, s);
        }
    }
}
