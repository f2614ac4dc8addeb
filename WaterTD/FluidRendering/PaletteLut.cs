using UnityEngine;

namespace WaterTD.FluidRendering
{
    /// <summary>
    /// The underlay's colour table: speed across (slow to fast along the ramp), pressure up (calm to
    /// crowded, darkening toward the deep tone), every entry snapped to the nearest palette colour.
    /// </summary>
    public static class PaletteLut
    {
        public static Color32[] Bake(Color[] speedRamp, Color pressureDark, float maxDarken, Color[] palette,
                                     int w = 32, int h = 16)
        {
            // Row-major with pressure rows: entry (x, y) is at y * w + x. The default 32 by 16
            // gives 512 entries.
            var px = new Color32[w * h];
            for (var y = 0; y < h; y++)
            {
                // Row 0 is not darkened and the last row gets the full maxDarken. A single row
                // stays undarkened rather than dividing by zero.
                var dark = maxDarken * (h > 1 ? y / (float)(h - 1) : 0f);
                for (var x = 0; x < w; x++)
                {
                    var c = Color.Lerp(Ramp(speedRamp, w > 1 ? x / (float)(w - 1) : 0f), pressureDark, dark);
                    px[y * w + x] = Snap(c, palette);
                }
            }
            return px;
        }

        // The ramp's stops evenly spaced over 0..1, blended between.
        private static Color Ramp(Color[] ramp, float t)
        {
            if (ramp.Length == 1) return ramp[0];
            var at = Mathf.Clamp01(t) * (ramp.Length - 1);
            // The clamp keeps t = 1 on the last pair with a blend of 1. For 3 stops, t = 1 gives
            // at = 2, i = 1 and ramp[2].
            var i = Mathf.Min(Mathf.FloorToInt(at), ramp.Length - 2);
            return Color.Lerp(ramp[i], ramp[i + 1], at - i);
        }

        // The nearest palette colour in RGB; the colour itself when there is no palette.
        private static Color32 Snap(Color c, Color[] palette)
        {
            if (palette.Length == 0) return c;
            var best = palette[0];
            var bestD = float.MaxValue;
            foreach (var p in palette)
            {
                var d = (p.r - c.r) * (p.r - c.r) + (p.g - c.g) * (p.g - c.g) + (p.b - c.b) * (p.b - c.b);
                // Strict less-than keeps the earliest palette entry on a tie.
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }
    }
}
