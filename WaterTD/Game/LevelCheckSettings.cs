using UnityEngine;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// <summary>
    /// What the level checker accepts as a sound level. Every dimensioned number here is in
    /// world units, so it means the same thing whichever terrain density the level is kept at.
    /// </summary>
    [CreateAssetMenu(menuName = "WaterTD/Level Check Settings")]
    public class LevelCheckSettings : ScriptableObject
    {
        /// <summary>
        /// How far out the base stands, in world units: from the given base centre to the
        /// farthest corner of the map. This is the yardstick the path fraction below is of.
        /// </summary>
        public static float BaseReach(TerrainField f, Vector2 baseCentre)
        {
            var min = f.OriginWS;
            // Texel counts times texel size give world units: 200 by 100 texels at 0.125 units a
            // texel span 25 by 12.5 units.
            var max = f.OriginWS + new Vector2(f.Width, f.Height) * f.TexelSize;
            float r = 0f;
            foreach (var corner in new[]
                     {
                         min, new Vector2(max.x, min.y), new Vector2(min.x, max.y), max
                     })
            {
                // The farthest point of a rectangle from any point is always one of its corners,
                // so these four are enough; starting r at zero keeps the result non-negative.
                r = Mathf.Max(r, (corner - baseCentre).magnitude);
            }
            return r;
        }

        /// <summary>
        /// The shortest path the checker accepts a level to have, in world units, measured as a
        /// fraction of the base reach rather than kept as an absolute distance.
        /// </summary>
        public float MinPathLength(TerrainField f, Vector2 baseCentre)
        {
            // This scales with map size and base placement: a reach of 40 units at the default
            // 0.45 requires an 18-unit path.
            return minPathFractionOfReach * BaseReach(f, baseCentre);
        }

        [Tooltip("Solid base area required for a level to be worth defending, in world units" +
                 " squared. 40 is the old 2500 texels at 8 texels a unit, in a number the density" +
                 " ladder cannot change.")]
        public float minBaseArea = 40f;

        [Tooltip("Shortest spawn-to-base path, as a fraction of the farthest the map's own base" +
                 " placement allows (base centroid to the farthest map corner).")]
        public float minPathFractionOfReach = 0.45f;

        [Tooltip("How much of a spawn rectangle may sit in solid ground. Zero: a rift that" +
                 " overhangs the rim pours water inside the ground.")]
        public float maxSpawnSolidFraction;

        [Tooltip("Solid ground thinner than this counts as passable for the spawn-to-base route," +
                 " so an intentional dam does not read as a wall. It does NOT apply to the" +
                 " dead-end-water rule.")]
        public float damPassableThickness = 3.5f;

        [Tooltip("Water regions smaller than this (units squared) are brush specks at the" +
                 " half-unit check grid, not basins, and are not held to the no-dead-end rule.")]
        public float minWaterPocketArea = 2f;
    }
}
