using UnityEngine;

namespace WaterTD.FluidRendering
{
    /// <summary>
    /// CPU helpers for the black hole ring effect: band radii, per-position
    /// animation phase, loop time and ring/flare tones.
    /// </summary>
    public static class BlackHoleRing
    {
        // Inner/outer ring radius in px.
        public const float InnerPx = 19f;
        /// <summary>
        /// With PixelsPerUnit 16, every px radius below becomes a fraction of coreRadius in Band(),
        /// e.g. 19 / 16 = 1.1875 core radii.
        /// </summary>
        public const float OuterPx = 21.2f;
        // The supernova rim band.
        public const float SupernovaInnerPx = 24.5f;
        public const float SupernovaOuterPx = 27.5f;

        public const float PixelsPerUnit = 16f;

        /// <summary>
        /// With FlareBins 32, bin 0 centers at -PI + PI/32 and bin 31 at PI - PI/32.
        /// </summary>
        public const int FlareBins = 32;
        public const float Fps = 12f;
        /// <summary>
        /// 72 frames at 12 fps make the loop 6 s long.
        /// </summary>
        public const int Frames = 72;
        /// <summary>
        /// Both spins divide the 6 s loop evenly: 2 turns at Spin 3, 3 turns at SupernovaSpin 2.
        /// This keeps the loop seamless.
        /// </summary>
        public const float Spin = 3f;
        public const float SupernovaSpin = 2f;

        // One flare bin's angular center: angle = ((bin + 0.5) / FlareBins
        // - 0.5) * 2 * PI, from -PI to +PI.
        public static float BinAngle(int bin) =>
            ((bin + 0.5f) / FlareBins - 0.5f) * 2f * Mathf.PI;

        // Band(): (inner_frac, outer_frac, supernova_flag, one_px).
        public static Vector4 Band(float coreRadius, bool supernova)
        {
            // Example: coreRadius 32 gives px 2, so the ring spans 38 to 42.4 and the supernova
            // band spans 49 to 55.
            float px = coreRadius / PixelsPerUnit;
            return supernova
                ? new Vector4(SupernovaInnerPx * px, SupernovaOuterPx * px, 1f, px)
                : new Vector4(InnerPx * px, OuterPx * px, 0f, px);
        }

        // A position's hashed phase offset, in frames, [0, 64).
        public static float PhaseFrames(Vector2 pos)
        {
            int gx = Mathf.RoundToInt(pos.x * PixelsPerUnit);
            int gy = Mathf.RoundToInt(pos.y * PixelsPerUnit);
            // The int products wrap in the default unchecked context. The uint cast keeps the
            // bits, so negative grid coordinates also hash.
            uint h = (uint)(gx * 73856093 ^ gy * 19349663);
            h = (h ^ (h >> 15)) * 0x85EBCA77u;
            h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
            h ^= h >> 16;
            // The low 16 bits map to [0, 64) in steps of 1/1024 frame.
            return (h & 0xFFFF) / 65536f * 64f;
        }

        // LoopTime(): pos folded into time as a per-position phase OFFSET
        // (never scaled).
        public static float LoopTime(Vector2 pos, float time)
        {
            // For time >= 0 the sum is non-negative, so the cast floors and frame % Frames stays
            // in [0, 72). The result lies in [0, 6) s.
            int frame = (int)(time * Fps + PhaseFrames(pos));
            return frame % Frames / Fps;
        }

        // RingTone(): one tone index picked from the band's palette by a
        // single rotating cosine.
        public static int RingTone(float angle, float loopTime, int band, bool supernova)
        {
            float speed = supernova ? SupernovaSpin : Spin; // cycles per duration
            var s = 0.5f + 0.5f * Mathf.Cos(angle - 2f * Mathf.PI * loopTime / speed);
            // Higher s gives a brighter tone index; only the top tenth of the cosine reaches tone
            // 3.
            int tone = s > 0.9f ? 3 : s > 0.7f ? 2 : s > 0.42f ? 1 : 0;
            // The palette comes from band, clamped to 0 or 1. The supernova flag only picks the
            // speed.
            return Tones[Mathf.Clamp(band, 0, 1), tone];
        }

        // FlareTone(): max(1, RingTone - 1).
        public static int FlareTone(float angle, float loopTime, int band, bool supernova)
        {
            // Shifts the result one tone lower but never below 1.
            return Mathf.Max(1, RingTone(angle, loopTime, band, supernova) - 1);
        }

        // Tones[palette, tone], palette 0 ring / 1 supernova.
        static readonly int[,] Tones = {
            { 5, 3, 2, 1 }, // RING_DIM_TONES
            { 6, 4, 3, 2 }, // SUPERNOVA_DIM_TONES
        };
    }
}
