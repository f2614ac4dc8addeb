/*
 * Extend appends segments end to end from time 0 on demand. KindAt then scans from the cached
 * index last, so rising t moves forward cheaply, and an earlier t rescans from 0. Shares are
 * divided by mean segment length (14 for 8–20, 4 for 3–5), so they act as time shares. For
 * example, steady 14 and rush 1 give rushShare 0.2, so rush takes 0.8 of 12 mean seconds, or 1/15
 * of the time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Fluid
{
    // A seeded schedule of pour segments - steady, blobs or a short rush - weighted by the
    // given shares.
    public sealed class PourSequence
    {
        public const float SegMin = 8f, SegMax = 20f, RushMin = 3f, RushMax = 5f;
        public const float RushFill = 2f;
        readonly bool steadyOnly;
        readonly float rushAfterCalm, steadyShare;
        readonly List<(PourKind kind, float start, float duration)> segments = new List<(PourKind, float, float)>();
        float end;
        uint state;
        int last;

        /// <summary>
        /// No blobs or rush makes it steadyOnly, so it never draws from the stream.
        /// </summary>
        public static readonly PourSequence Steady = new PourSequence(0, 0, 1, 0, 0);

        public PourSequence(int seed, int zone, float steady, float blobs, float rush)
        {
            steady = Mathf.Max(0f, steady);
            blobs = Mathf.Max(0f, blobs);
            rush = Mathf.Max(0f, rush);
            steadyOnly = blobs + rush <= 0f;
            float perSteady = steady / 14f, perBlobs = blobs / 14f, perRush = rush / 4f;
            float sum = perSteady + perBlobs + perRush;
            float rushShare = sum > 0f ? perRush / sum : 0f;
            // Because a rush is always followed by a non-rush, a rush chance p after calm gives a
            // rush fraction of p/(1+p). Solving gives p=f/(1-f); for f=0.2, p=0.25, and f≥0.5
            // forces strict alternation.
            rushAfterCalm = rushShare >= 0.5f ? 1f : rushShare / (1f - rushShare);
            steadyShare = perSteady + perBlobs > 0f ? perSteady / (perSteady + perBlobs) : 1f;
            // The same seed and zone always give the same schedule.
            state = Hash((uint)(seed * unchecked((int)0x9e3779b9)) ^ (uint)(zone * unchecked((int)0x85ebca6b)) + 0x27d4eb2f);
        }

        float Next01()
        {
            state = state * 747796405u + 2891336453u;
            uint w = ((state >> (int)((state >> 28) + 4u)) ^ state) * 277803737u;
            w = (w >> 22) ^ w;
            return (w >> 8) * (1f / 16777216f);
        }

        public PourKind KindAt(float t)
        {
            if (steadyOnly) return PourKind.Steady;
            t = Mathf.Max(0f, t);
            Extend(t);
            // A t earlier than the cached segment restarts the scan from the first segment.
            if (last >= segments.Count || segments[last].start > t) last = 0;
            while (last + 1 < segments.Count && segments[last].start + segments[last].duration <= t) last++;
            return segments[last].kind;
        }

        // The schedule realized through `upTo`; the same t always means the same segment.
        public IReadOnlyList<(PourKind kind, float start, float duration)> Segments(float upTo)
        {
            Extend(upTo);
            return segments;
        }

        // The fill the pour runs this segment; steady keeps the caller's fill.
        public static float FillOf(PourKind kind, float steadyFill)
        {
            return kind == PourKind.Blobs ? 0.3f : kind == PourKind.Rush ? RushFill : steadyFill;
        }

        // A rush never follows a rush.
        void Extend(float upTo)
        {
            // On exit the last segment ends after upTo, so KindAt always finds a segment covering
            // t.
            while (segments.Count == 0 || end <= upTo)
            {
                bool afterRush = segments.Count > 0 && segments[segments.Count - 1].kind == PourKind.Rush;
                // After a rush the rush draw is skipped, so how many values each segment consumes
                // depends on the previous kind.
                PourKind k = steadyOnly ? PourKind.Steady
                    : (!afterRush && Next01() < rushAfterCalm) ? PourKind.Rush
                    : Next01() < steadyShare ? PourKind.Steady : PourKind.Blobs;
                float d = k == PourKind.Rush ? Mathf.Lerp(RushMin, RushMax, Next01()) : Mathf.Lerp(SegMin, SegMax, Next01());
                segments.Add((k, end, d));
                end += d;
            }
        }

        static uint Hash(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16;
            return x;
        }
    }
}
