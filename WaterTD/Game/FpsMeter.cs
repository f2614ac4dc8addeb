namespace WaterTD.Game
{
    /// <summary>The session's frame rate as a measurement, reported once per
    /// finished run rather than guessed from tester language.</summary>
    public sealed class FpsMeter
    {
        public const int WindowSeconds = 30;

        private readonly int[] bucketFrames = new int[WindowSeconds];
        private readonly float[] bucketSeconds = new float[WindowSeconds];
        
        private int frames;
        private float seconds;
        private int bucket;
        private float bucketAge;
        private float low = -1f;
        
        public const int LowSkipSeconds = 3;
        
        private int closedSinceReset;

        public void Tick(float dt)
        {
            // A zero or negative step is dropped whole: it would count a frame that took no time
            // and raise every rate.
            if (dt <= 0f)
            {
                return;
            }

            frames++;
            seconds += dt;
            bucketFrames[bucket]++;
            bucketSeconds[bucket] += dt;
            bucketAge += dt;
            if (bucketAge >= 1f)
            {
                // Reset leaves the ring and bucketAge alone, so the first second closed after it
                // can hold time from before it; skipping the first LowSkipSeconds closed seconds
                // keeps that out of Low.
                if (++closedSinceReset > LowSkipSeconds && bucketSeconds[bucket] > 0f)
                {
                    // Example: 58 frames in 1.02 s gives about 56.9 fps.
                    var fps = bucketFrames[bucket] / bucketSeconds[bucket];
                    if (low < 0f || fps < low)
                    {
                        low = fps;
                    }
                }

                // Overshoot is dropped, not carried, so a second can run long; its rate stays
                // right because bucketSeconds holds the full time.
                bucketAge = 0f;
                bucket = (bucket + 1) % WindowSeconds;
                // The slot being entered is the oldest second, cleared before reuse, so Recent
                // never mixes in time older than the window.
                bucketFrames[bucket] = 0;
                bucketSeconds[bucket] = 0f;
            }
        }

        /// <summary>For a fresh run: the session mean is weighted by frame
        /// count, so a menu or pause left running stretches the denominator
        /// forever and the number stops describing the game being played.</summary>
        public void Reset()
        {
            frames = 0;
            seconds = 0f;
            closedSinceReset = 0;
            low = -1f;
        }

        /// <summary>The lowest full second since the last reset, in frames a
        /// second, skipping the first seconds after it. Null while nothing
        /// counted closed.</summary>
        public float? Low => low < 0f ? (float?)null : low;

        /// <summary>
        /// Frame-weighted over everything since Reset: 3000 frames in 60 s gives 50.
        /// </summary>
        public float? SinceReset => seconds > 0f ? (float?)(frames / seconds) : null;
        
        public float Seconds => seconds;

        /// <summary>Frames a second over the buckets still inside the window:
        /// about the last 30 seconds. Null while no time was measured.</summary>
        public float? Recent
        {
            get
            {
                var f = 0;
                var s = 0f;
                for (var i = 0; i < WindowSeconds; i++)
                {
                    f += bucketFrames[i];
                    s += bucketSeconds[i];
                }

                return s > 0f ? (float?)(f / s) : null;
            }
        }
    }
}
