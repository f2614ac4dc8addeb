using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// The render's view of the bank land: a tint for the land just below a river's surface, full near the
    /// waterline and fading out with depth along the slope. Reinforced ground is never tinted. Nothing here
    /// moves the simulation.
    /// </summary>
    public static class BankBand
    {
        /// <summary>
        /// Bakes the tint: 0 for land the render leaves alone, 1..255 for the bank face, highest at the waterline.
        /// Only land counts, only within reach of the eased surface, and never material above 1.
        /// </summary>
        public static byte[] Bake(TerrainField f, float reach = 1.5f, int faceRows = 8)
        {
            int w = f.Width;
            int h = f.Height;
            byte[] tint = new byte[w * h];
            // With the default eight face rows the surface sits 0.5 units back.
            float surface = faceRows / 16f;            // sim units the surface is eased back onto the land
            float eps = f.TexelSize;
            Vector2 offset = new Vector2(0f, surface);
            for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int k = j * w + i;
                float d = f.Distance[k];
                if (d >= 0f) continue;                 // not land
                // The cut is reach + surface, not reach, because the pull-back below can take up
                // to surface off the depth. With the defaults, land down to 2 units deep can still
                // end up in the band.
                if (d < -(reach + surface)) continue;  // too deep inside the land
                if (f.Material[k] > 1) continue;       // reinforced ground is left alone
                Vector2 queryWS = f.OriginWS + new Vector2(i + 0.5f, j + 0.5f) * f.TexelSize;
                // The point below the eased surface must still be land.
                if (f.SampleDistance(queryWS - offset) > 0f) continue;
                // The depth is pulled back along the distance gradient by the surface's vertical fall.
                Vector2 grad = new Vector2(
                    f.SampleDistance(queryWS + new Vector2(eps, 0f)) - f.SampleDistance(queryWS - new Vector2(eps, 0f)),
                    f.SampleDistance(queryWS + new Vector2(0f, eps)) - f.SampleDistance(queryWS - new Vector2(0f, eps)));
                // rise is the full surface where the distance grows straight downward, and 0 where
                // it grows sideways or upward. The central difference is left unscaled because
                // only its direction is used.
                float rise = grad.sqrMagnitude > 1e-12f
                    ? surface * Mathf.Max(0f, -(grad.normalized.y))
                    : 0f;                                            // flat field: no pull-back
                // Example: d = -1 under a straight-down gradient, so rise is 0.5, gives along 0.5.
                float along = Mathf.Max(0f, Mathf.Max(-d - rise, 0f));
                // along equal to reach still takes a tint of 1. With reach 1.5, along 0.75 gives 1
                // + 254 * 0.5 = 128.
                if (along > reach) continue;           // past the band
                // 255 at the waterline, falling to 1 at the reach; 0 stays the render's nothing.
                tint[k] = (byte)Mathf.Clamp(Mathf.RoundToInt(1f + 254f * (1f - along / reach)), 1, 255);
            }
            return tint;
        }
    }
}
