using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>Pixel-art motion cadence. HUD motion is posed at 30 fps.</summary>
    public static class PixelMotion
    {
        public const float Fps = 30f;

        public static int FrameAt(float seconds)
        {
            // The small nudge keeps a product a hair under a whole frame, such as 2.9999, from
            // flooring to the frame before.
            return Mathf.FloorToInt(seconds * Fps + 0.001f);
        }

        public static T Key<T>(T[] keys, int frame)
        {
            // Frames before the first key or past the last hold that end key.
            return keys[Mathf.Clamp(frame, 0, keys.Length - 1)];
        }
    }
}
