/*
 * Each Step moves every live orb forward by speed times dt and drops orbs that have travelled far
 * enough. While launching, it adds to an area debt in proportion to width times travel. It pays
 * the debt by placing orbs at random across-positions where they clear the live ones. The next
 * radius is drawn before it is placed, so a rejected placement retries the same radius at a new
 * position.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Fluid
{
    // The inlet pour's credit, tracked as orbs each launched with its own radius from a
    // seeded stream. Deterministic in the seed and the steps taken.
    public sealed class PourOrbs
    {
        /// <summary>
        /// a is the across-position, r the radius, and u how far the leading edge has travelled
        /// since launch.
        /// </summary>
        public struct Orb
        {
            public float a;
            public float r;
            public float u; // distance travelled since launch
            public float Centre { get { return u - r; } }
            /// <summary>
            /// Half the width the orb cuts across the launch line; for example, r=2 and u=1 give
            /// sqrt(4-1)≈1.73, and the value is 0 before entry or once u reaches 2r.
            /// </summary>
            public float HalfChord
            {
                get
                {
                    float p = u - r;
                    return u <= 0f || u >= 2f * r ? 0f : Mathf.Sqrt(Mathf.Max(0f, r * r - p * p));
                }
            }
        }

        public const float Fill = 1f;
        public const float RMin = 0.8f, RMax = 3f, Gap = 0.6f;

        readonly float width;
        uint state;
        public readonly float Scale; // radius scale = clamp(width / FullWidth, MinScale, 1)
        float owed, nextR;
        float RLo { get { return RMin * Scale; } }
        float RHi { get { return RMax * Scale; } }
        const int Tries = 8;

        public const float FullWidth = 30f, MinScale = 0.4f;
        public static float ScaleFor(float width) { return Mathf.Clamp(width / FullWidth, MinScale, 1f); }

        public PourOrbs(uint seed, float width)
        {
            this.width = Mathf.Max(0.01f, width);
            // For example, a width of 12 gives 0.4, and a width of 6 is clamped up to 0.4, so
            // radii never shrink below 40%.
            Scale = ScaleFor(this.width);
            state = Hash(seed * 2654435769u + 0x7f4a7c15);
            nextR = DrawRadius();
        }

        float Next01()
        {
            state = state * 747796405u + 2891336453u;
            uint w = ((state >> (int)((state >> 28) + 4u)) ^ state) * 277803737u;
            w = (w >> 22) ^ w;
            // The top 24 bits of w scaled by 2^-24 give a value in [0,1).
            return (w >> 8) * (1f / 16777216f);
        }

        // Squared draw: small radii come up more often than large ones.
        float DrawRadius()
        {
            float t = Next01();
            // For example, with Scale 1 and t=0.5, the radius is Lerp(0.8, 3, 0.25)=1.35.
            return Mathf.Lerp(RLo, RHi, t * t);
        }

        public IReadOnlyList<Orb> Live { get { return live; } }

        public float LaunchedArea { get; private set; }
        public int Launched { get; private set; }
        readonly List<Orb> live = new List<Orb>();

        public void Step(float dt, float speed, bool launching)
        {
            float travel = Mathf.Max(0f, speed) * dt;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var orb = live[i];
                orb.u += travel;
                // Past 2r+2·RHi+Gap, even the largest new orb at u=0 would clear this one, so
                // Clear(a, r) no longer needs it.
                if (orb.u > 2f * orb.r + 2f * RHi + Gap) live.RemoveAt(i);
                else live[i] = orb;
            }

            if (!launching) { owed = 0f; return; }
            // For example, width 30 and travel 1 add 9 units of area; overshoot after a launch
            // leaves owed negative, carried as credit into the next step.
            owed += 0.3f * width * travel;
            // The debt is capped at four largest balls' worth of area.
            owed = Mathf.Min(owed, 4f * Mathf.PI * RHi * RHi);
            for (int tries = 0; tries < Tries && owed > 0f; )
            {
                // Clamping to half the width keeps half non-negative.
                float r = Mathf.Min(nextR, width * 0.5f);
                float area = Mathf.PI * r * r;
                float half = width * 0.5f - r;
                float a = half > 0f ? Mathf.Lerp(-half, half, Next01()) : 0f;
                // Only consecutive rejections count: a successful launch resets tries, so the loop
                // stops after Tries failures in a row or once the debt is paid.
                if (!Clear(a, r)) { tries++; continue; }
                live.Add(new Orb { a = a, r = r, u = 0f });
                owed -= area; LaunchedArea += area; Launched++;
                nextR = DrawRadius();
                tries = 0;
            }
        }

        public void Clear() { live.Clear(); owed = 0f; /* the random stream keeps its position */ }

        bool Clear(float a, float r)
        {
            for (int i = 0; i < live.Count; i++)
            {
                var o = live[i];
                // A new orb starts at u=0 with its centre at -r, so the along-gap is o.Centre
                // minus that.
                float dx = a - o.a, dy = o.Centre + r;
                float need = r + o.r + Gap;
                if (dx * dx + dy * dy < need * need) return false;
            }
            return true;
        }

        static uint Hash(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16;
            return x;
        }
    }
}
