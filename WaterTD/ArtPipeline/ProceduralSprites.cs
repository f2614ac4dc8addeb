/*
 * Builds three effect sprites in code the first time each is asked for and caches it in a static
 * field, so later calls hand back the same Sprite. Glow first asks the sprite library, once, for a
 * real "fx.glow" painting and prefers it over the painted falloff. Every sprite uses a centred
 * pivot at 16 pixels per unit.
 */
using UnityEngine;

namespace WaterTD.ArtPipeline
{
    /// <summary>Effect sprites that stay procedural.</summary>
    public static class ProceduralSprites
    {
        /// <summary>
        /// Null until first built; Unity's null test is also true for a destroyed object, so a
        /// destroyed sprite gets rebuilt on the next call.
        /// </summary>
        static Sprite disc, glow, drawnGlow, pixel;
        /// <summary>
        /// Set before the lookup and never reset, so a library imported later in the session is not
        /// consulted for the glow again.
        /// </summary>
        static bool lookedForDrawnGlow;

        /// <summary>32px white disc — tinted by the precipitate flecks.</summary>
        public static Sprite Disc()
        {
            if (disc != null) return disc;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var px = new Color32[32 * 32];
            // Centre and radius sit between pixels 15 and 16; e.g. (1,15) gives 210.25+0.25 ≤
            // 240.25 and is white, while (0,15) gives 240.5 and stays clear.
            float c = 15.5f;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    px[y * 32 + x] = (x - c) * (x - c) + (y - c) * (y - c) <= c * c
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(0, 0, 0, 0);
            tex.SetPixels32(px);
            tex.Apply(false, false);
            disc = Sprite.Create(tex, new Rect(0, 0, 32, 32), Vector2.one * .5f, 16f);
            return disc;
        }

        /// <summary>64px soft radial gradient — tinted by roar, ignition, snowfire.</summary>
        public static Sprite Glow()
        {
            // The drawn puff when the library has one, else the painted falloff.
            if (!lookedForDrawnGlow)
            {
                lookedForDrawnGlow = true;
                var lib = SpriteLibrary.Load();
                string key = SpriteKeys.Fx("glow");
                // HasReal is checked first because Resolve would otherwise hand back a
                // placeholder, which would then win over the painted falloff.
                if (lib != null && lib.HasReal(key)) drawnGlow = lib.Resolve(key);
            }
            if (drawnGlow != null) return drawnGlow;

            if (glow != null) return glow;
            // Bilinear, unlike the point-filtered disc and pixel, so the gradient stays smooth
            // when scaled up.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var px = new Color32[64 * 64];
            float c = 31.5f;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c; // 0 centre → 1 edge
                    float a = Mathf.Clamp01(1f - d);
                    // Squaring the linear falloff softens the rim: at d = 0.5 the alpha is 255 ×
                    // 0.25, truncated to 63; at the edge it clamps to 0.
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(255f * a * a));
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            glow = Sprite.Create(tex, new Rect(0, 0, 64, 64), Vector2.one * .5f, 16f);
            return glow;
        }

        /// <summary>1px white square — scaled to tile runs of construction mortar.</summary>
        public static Sprite Pixel()
        {
            if (pixel != null) return pixel;
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels32(new[] { new Color32(255, 255, 255, 255) });
            tex.Apply(false, false);
            // At 16 pixels per unit this is 1/16 of a unit square, so callers scale it to the run
            // length they need.
            pixel = Sprite.Create(tex, new Rect(0, 0, 1, 1), Vector2.one * .5f, 16f);
            return pixel;
        }
    }
}
