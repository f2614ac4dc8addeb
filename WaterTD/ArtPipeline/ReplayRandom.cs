using System;
using System.Collections.Generic;

namespace WaterTD.ArtPipeline
{
    /// <summary>
    /// A <see cref="Random"/> that replays its values per seed, so art that draws
    /// random numbers stays deterministic and keeps off the gameplay stream.
    ///
    /// Each value keeps drawing from one seeded stream, but the per-<c>Begin(seed)</c>
    /// draw log replays it from the start: re-drawing a level passes the same seed and
    /// gets back the exact values it got the first time. A different seed starts a
    /// fresh stream and a fresh log. The log dies with the object.
    /// </summary>
    public sealed class ReplayRandom
    {
        readonly List<double> drawn = new List<double>();
        Random rng;
        int seed, next;

        public void Begin(int s)
        {
            next = 0;
            // The null check makes the first Begin build a stream even when s equals the default
            // seed 0. A repeated seed only rewinds the cursor.
            if (rng != null && s == seed) return;     // re-draw: replay
            seed = s;
            rng = new Random(s);
            drawn.Clear();                            // fresh seed, fresh stream
        }
        public double NextDouble()
        {
            // Past the end of the log the stream has grown: draw for real, and keep it,
            // so the next re-draw at this seed is served from memory too.
            if (next == drawn.Count) drawn.Add(rng.NextDouble());
            return drawn[next++];
        }
        /// <summary>
        /// NextDouble is below 1, so for positive max the result lies in 0..max-1; 0.75 with max 4
        /// gives 3.
        /// </summary>
        public int Next(int max) => (int)(NextDouble() * max);
    }
}
