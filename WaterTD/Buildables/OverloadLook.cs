using System;
using UnityEngine;

namespace WaterTD.Buildables {
    /// <summary>Everything that decides how the Overload beam reads, in plain math: the shader
    /// reproduces these formulas pixel for pixel on the GPU.</summary>
    public static class OverloadLook {
        /// <summary>Half-width at the muzzle.</summary>
        public const float MuzzleHalf = 0.3125f;
        /// <summary>
        /// With half = 0.8, HalfAt at s = 1 is 0.3125 + 0.4875 * sin(π/4), about 0.657. From s =
        /// FlareLength onward it is the full 0.8.
        /// </summary>
        public const float FlareLength = 2f;
        public const int StreakCount = 12;
        /// <summary>Travelling darks: side offsets as a fraction of the beam's half-width, a
        /// per-streak length, and a start along the looping span.</summary>
        public const float StreakInner = 0.24f;
        public const float StreakOuter = 0.6f;
        public const float StreakSpan = 10f;
        const float Cell = 0.1f; // the pixel cell

        /// <summary>Half-width at beam-local s: MuzzleHalf at the mouth, rising on a quarter sine
        /// to the full half at FlareLength.</summary>
        public static float HalfAt(float s, float half) =>
            MuzzleHalf + (half - MuzzleHalf) * Mathf.Sin(Mathf.Clamp01(s / FlareLength) * (Mathf.PI / 2f));

        // Integer mixers mirrored from the shader.
        public static int CellHash(int i, int j) => i * 73856093 ^ j * 19349663;

        public static float Hash01(int cell, int pulse) {
            int x = cell * unchecked((int)0x9E3779B1) ^ pulse * 0x9E37;
            // The shift is done on uint so zeros fill the high bits rather than copies of the sign
            // bit.
            int v = (x ^ (int)((uint)x >> 15)) * unchecked((int)0x85EBCA77);
            // Only the low 16 bits are kept and divided by 65536, so the result lies in [0, 1).
            return (float)(uint)((v ^ (int)((uint)v >> 13)) & 0xFFFF) / 65536f;
        }

        /// <summary>Seeded darks: side offset, length (a few cells), and start along the
        /// span.</summary>
        public static Vector3[] Streaks(int seed) {
            // A seeded System.Random gives the same streak set for the same seed.
            var r = new System.Random(seed);
            var s = new Vector3[StreakCount];
            for (int i = 0; i < StreakCount; i++) {
                float side = (r.Next(2) == 0 ? 1f : -1f)
                             * Mathf.Lerp(StreakInner, StreakOuter, (float)r.NextDouble());
                // Next(5) yields 0 to 4, so a streak is 2 to 6 cells long.
                float len = (2 + r.Next(5)) * Cell;                  // 0.2..0.6
                float im = (float)r.NextDouble() * StreakSpan;       // start along the span
                s[i] = new Vector3(side, len, im);
            }
            return s;
        }

        /// <summary>The tone under pixel (i, j) this tick, or -1 when off.</summary>
        public static int Tone(int i, int j, in OverloadParams p) {
            Vector2 c = new Vector2((i + 0.5f) * Cell, (j + 0.5f) * Cell);
            // The first segment's start is the mouth, and the first segment also sets the aim
            // direction.
            Vector2 aim = new Vector2(p.segs[0].x, p.segs[0].y);
            Vector2 dir = Dir(p.segs[0]);
            int tone = BeamTone(i, j, c, aim, dir, p, p.breakup);
            if (p.breakup) {
                // Breaking up: each cell goes out at its own hashed moment.
                if (tone < 0) return -1;
                float gone = LaserBeam.BreakupSeconds * Hash01(CellHash(i, j), p.deaths);
                if (p.since >= gone) return -1;
                // Cells from the inner bands (tones 0 to 2) show tone 3 for the first half of
                // their time, then tone 4 until they go out.
                return tone <= 2 && p.since < gone * 0.5f ? 3 : 4;
            }
            // While warning, the edge band (tone 4) shows as tone 1 and every other band as tone
            // 0.
            if (p.warn && tone >= 0) tone = tone == 4 ? 1 : 0;
            float pad = (c - (aim + dir * 0.04f)).magnitude;   // distance from the muzzle pad's centre
            // The muzzle pad is drawn over anything, even cells outside the beam: tone 0 within
            // 0.17 of its centre and tone 1 out to 0.26.
            if (pad <= 0.17f) return 0;
            if (pad <= 0.26f) return 1;
            return tone;
        }

        static Vector2 Dir(Vector4 seg) {
            var v = new Vector2(seg.z - seg.x, seg.w - seg.y);
            float m = v.magnitude;
            return m > 1e-6f ? v / m : new Vector2(1f, 0f);
        }

        static int BeamTone(int i, int j, Vector2 c, Vector2 mouth, Vector2 dir0,
                            in OverloadParams p, bool bandsOnly) {
            float best = float.MaxValue, alongAtBest = 0f, crossAtBest = 0f;
            float run = 0f, totalLen = 0f;
            for (int k = 0; k < p.segCount; k++) {
                Vector4 sg = p.segs[k];
                var a = new Vector2(sg.x, sg.y);
                var d = new Vector2(sg.z - sg.x, sg.w - sg.y);
                float len = d.magnitude;
                Vector2 u = len > 1e-6f ? d / len : new Vector2(1f, 0f);
                Vector2 w = c - a;
                float t = Mathf.Clamp(Vector2.Dot(w, u), 0f, len);
                // A 2D cross product whose sign tells which side of the segment the cell lies on.
                // The chevron phase and the streak sides both use it.
                float z = u.x * w.y - u.y * w.x;
                float perp = (w - u * t).magnitude;
                // Strict < means a tie keeps the earlier segment.
                if (perp < best) {
                    best = perp;
                    alongAtBest = run + t;
                    crossAtBest = z;
                }
                run += len;
            }
            totalLen = run;

            float k0 = best;
            float m = HalfAt(alongAtBest, p.half);
            // n is the time in seconds since the beam's phase tick.
            float n = (p.tick - p.phase) / LaserBeam.AnimHz;
            // Where the sine is above 0.35, the edge grows by one cell. The two sides are a
            // quarter period apart.
            float chev = Mathf.Sin(2f * Mathf.PI * (alongAtBest - p.flow * n)
                                   + (crossAtBest >= 0f ? 0f : Mathf.PI / 2f)) > 0.35f
                               ? Cell : 0f;
            float half = m + chev;
            if (k0 > half || LaserBeam.BehindMouth(c, mouth, dir0, p.half)) return -1;

            // Bands by distance from the centre line; the innermost widens by a cell on a
            // per-tick coin.
            float coin = Hash01(9173, p.tick) < 0.5f ? 1f : 0f;
            // For m = 0.5: max(0.075, 0.06) = 0.075, or 0.175 on a winning coin. Then r1max = 0.18
            // and r2max = 0.33.
            float r0max = Mathf.Max(0.075f, 0.12f * m) + coin * Cell;
            float r1max = 0.36f * m;
            float r2max = 0.66f * m;
            int tone = k0 <= r0max ? 0 : k0 <= r1max ? 1 : k0 <= r2max ? 2
                       : k0 <= half - Cell ? 3 : 4;
            if (!bandsOnly && k0 > r0max && p.streaks != null) {
                // Cells under a travelling dark take tone 0.
                for (int s = 0; s < p.streaks.Length; s++) {
                    Vector3 st = p.streaks[s];
                    if (Mathf.Abs(crossAtBest - st.x * m) > 0.05f) continue;
                    // Streaks travel at twice the flow, and starts are shifted back by 0.5.
                    float start = Mathf.Repeat(p.streaks[s].z + 2f * p.flow * n, StreakSpan) - 0.5f;
                    // Repeat lets a streak that wraps past StreakSpan still cover cells at the
                    // start of the span.
                    if (Mathf.Repeat(alongAtBest - start, StreakSpan) > st.y) continue;
                    tone = 0;
                    break;
                }
            }
            // This covers the last 0.4 world units of the beam's total length.
            if (!bandsOnly && totalLen - alongAtBest < 0.4f) {
                // Near the beam's end, cells flicker brighter on a per-cell, per-tick hash.
                float h = Hash01(CellHash(i, j), p.tick);
                if (h < 0.3f) tone = tone >= 3 ? 1 : 0;
                else if (h < 0.55f) tone = Mathf.Max(tone - 1, 0);
            }
            return tone;
        }
    }
}
