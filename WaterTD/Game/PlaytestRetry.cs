using System;

namespace WaterTD.Game
{
    /// <summary>Retry and flush policy for the playtest outbox, in one place so
    /// the tick, the quit flush and the delayed flush all read the same
    /// numbers. This class is the decision layer only.</summary>
    public static class PlaytestRetry
    {
        public const float FirstBackoff = 30f;
        
        public const float MaxBackoff = 600f;
        
        public const int BatchSize = 25;
        
        /// <summary>Short enough that a quit flush cannot hold the window open
        /// for a 60 second default; the receipt stays queued on timeout either
        /// way, only the cost of a dead network changes.</summary>
        public const int TimeoutSeconds = 30;
        
        /// <summary>
        /// Together with QuitBatches, a quit flush sends at most 2 × 25 = 50 receipts inside two
        /// seconds.
        /// </summary>
        public const float QuitFlushSeconds = 2f;
        
        public const int QuitBatches = 2;

        public static float Next(float current)
        {
            // From 30 s the wait runs 60, 120, 240, 480, then holds at 600.
            return Math.Min(current * 2f, MaxBackoff);
        }

        /// <summary>A 200 counts only when the response says ok.</summary>
        public static bool IsAccepted(string body)
        {
            // A text match on the raw body: whitespace around the colon is allowed; a missing ok
            // or "ok":false is rejected.
            return !string.IsNullOrEmpty(body)
                && System.Text.RegularExpressions.Regex.IsMatch(body, "\"ok\"\\s*:\\s*true");
        }

        /// <summary>True only if nothing was cleared or trimmed while the
        /// request was in flight.</summary>
        public static bool SameGeneration(int sentWith, int now)
        {
            // Any clear or trim in between changes the counter, and the response is then
            // disregarded.
            return sentWith == now;
        }
    }
}
