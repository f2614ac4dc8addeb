using UnityEngine;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// <summary>
    /// Where a level's base stands: the base-material (4) texels on the solid side of its terrain.
    /// </summary>
    public static class BasePlacer
    {
        public const byte BaseMaterial = 4;

        /// <summary>
        /// A negative distance marks the solid side, so base-material texels in open space do not
        /// count.
        /// </summary>
        static bool BaseTexel(TerrainLevelAsset t, int i) => t.material[i] == BaseMaterial && t.distance[i] < 0f;

        /// <summary>The mean of the base texels' centres, as LevelCheck.Run takes it; the map's centre
        /// when nothing is painted base.</summary>
        public static Vector2 BaseCentroid(TerrainLevelAsset t)
        {
            Vector2 sum = Vector2.zero;
            int n = 0;
            for (int i = 0; i < t.material.Length; i++)
            {
                if (!BaseTexel(t, i)) continue;
                // Row-major index: with width 10, i = 23 gives x 3, y 2.
                int y = i / t.width, x = i - y * t.width;
                sum += t.originWS + new Vector2(x + 0.5f, y + 0.5f) * t.texelSize;
                n++;
            }
            return n > 0 ? sum / n : t.originWS + new Vector2(t.width, t.height) * t.texelSize * 0.5f;
        }

        /// <summary>The world box around every base texel, edges included; false when there is no base.</summary>
        public static bool TryBaseBounds(TerrainLevelAsset t, out Vector2 min, out Vector2 max)
        {
            // x1 stays -1 only when no texel is base, which is the test for "no base".
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            for (int i = 0; i < t.material.Length; i++)
            {
                if (!BaseTexel(t, i)) continue;
                int y = i / t.width, x = i - y * t.width;
                x0 = Mathf.Min(x0, x); y0 = Mathf.Min(y0, y);
                x1 = Mathf.Max(x1, x); y1 = Mathf.Max(y1, y);
            }
            min = max = Vector2.zero;
            if (x1 < 0) return false;
            min = t.originWS + new Vector2(x0, y0) * t.texelSize;
            // The +1 takes max to the far edge of the last texel. With texelSize 0.5 and x1 = 3,
            // max.x is origin + 2.
            max = t.originWS + new Vector2(x1 + 1, y1 + 1) * t.texelSize;
            return true;
        }

        /// <summary>True when the texel under a world point is base; off the map is not.</summary>
        public static bool IsBase(TerrainLevelAsset t, Vector2 p)
        {
            // Flooring, not truncation, so points just left of or below the origin give -1 and
            // count as off the map.
            int x = Mathf.FloorToInt((p.x - t.originWS.x) / t.texelSize);
            int y = Mathf.FloorToInt((p.y - t.originWS.y) / t.texelSize);
            return x >= 0 && y >= 0 && x < t.width && y < t.height && BaseTexel(t, y * t.width + x);
        }
    }
}
