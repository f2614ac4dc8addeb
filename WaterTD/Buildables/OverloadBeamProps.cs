/*
 * Uploads one OverloadParams into a MaterialPropertyBlock under shader property ids cached once
 * per type. Segment and streak arrays are always padded to fixed lengths, and missing streaks are
 * marked by a negative length. The five LaserBeam tones are set on every call.
 */
using UnityEngine;

namespace WaterTD.Buildables {
    /// <summary>The shader's reading of a turret's live beam (OverloadLook.Tone's, pixel for
    /// pixel): segment table, width, streaks, and the clock the bands move on. This class owns
    /// the property names; the shader owns the rule.</summary>
    public static class OverloadBeamProps {
        /// <summary>
        /// Segments past this count are never uploaded, and the segment array always goes up with
        /// exactly this many entries.
        /// </summary>
        public const int MaxSegs = 8;

        public static readonly int Segs = Shader.PropertyToID("_Segs");
        public static readonly int SegCount = Shader.PropertyToID("_SegCount");
        public static readonly int Half = Shader.PropertyToID("_Half");
        public static readonly int Flow = Shader.PropertyToID("_Flow");
        public static readonly int Tick = Shader.PropertyToID("_Tick");
        public static readonly int Phase = Shader.PropertyToID("_Phase");
        public static readonly int Warn = Shader.PropertyToID("_Warn");
        public static readonly int Streaks = Shader.PropertyToID("_Streaks");
        public static readonly int Breakup = Shader.PropertyToID("_Breakup");
        public static readonly int Since = Shader.PropertyToID("_Since");
        public static readonly int Deaths = Shader.PropertyToID("_Deaths");
        /// <summary>
        /// One id for each of the five LaserBeam colours, in order L0 to L4.
        /// </summary>
        static readonly int[] ToneIds = { Shader.PropertyToID("_L0"), Shader.PropertyToID("_L1"),
                                          Shader.PropertyToID("_L2"), Shader.PropertyToID("_L3"),
                                          Shader.PropertyToID("_L4") };

        // Shared upload pads, refilled on every call.
        static readonly Vector4[] segBuf = new Vector4[MaxSegs];
        static readonly Vector4[] streakBuf = new Vector4[OverloadLook.StreakCount];

        public static void Fill(MaterialPropertyBlock mpb, in OverloadParams p) {
            // Null segs gives 0. For example, segCount 10 with 12 entries gives min(10, 12, 8) =
            // 8.
            int n = p.segs == null ? 0 : Mathf.Min(p.segCount, Mathf.Min(p.segs.Length, MaxSegs));
            for (int i = 0; i < MaxSegs; i++) segBuf[i] = i < n ? p.segs[i] : Vector4.zero;
            for (int i = 0; i < streakBuf.Length; i++) {
                if (p.streaks != null && i < p.streaks.Length) {
                    Vector3 st = p.streaks[i];
                    streakBuf[i] = new Vector4(st.x, st.y, st.z, 0f);
                } else streakBuf[i] = new Vector4(0f, -1f, 0f, 0f); // negative length: no streak
            }
            mpb.SetVectorArray(Segs, segBuf);
            // The clamped count is sent, so the shader never reads past the padded entries.
            mpb.SetInteger(SegCount, n);
            mpb.SetFloat(Half, p.half);
            mpb.SetFloat(Flow, p.flow);
            mpb.SetInteger(Tick, p.tick);
            mpb.SetFloat(Phase, p.phase);
            // Booleans go up as 1 or 0 floats.
            mpb.SetFloat(Warn, p.warn ? 1f : 0f);
            mpb.SetVectorArray(Streaks, streakBuf);
            mpb.SetFloat(Breakup, p.breakup ? 1f : 0f);
            mpb.SetFloat(Since, p.since);
            mpb.SetInteger(Deaths, p.deaths);
            mpb.SetColor(ToneIds[0], LaserBeam.L0);
            mpb.SetColor(ToneIds[1], LaserBeam.L1);
            mpb.SetColor(ToneIds[2], LaserBeam.L2);
            mpb.SetColor(ToneIds[3], LaserBeam.L3);
            mpb.SetColor(ToneIds[4], LaserBeam.L4);
        }
    }
}
