using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// Pass arithmetic for the jump-flood: offsets halving from half the next power of two down to 1.
    /// </summary>
    public sealed class JfaSchedule
    {
        int offset;

        public bool Active => offset >= 1;
        public int Pending => offset;

        public void Begin(int maxDim)
        {
            // Example: maxDim 100 starts at 64. Max(2) gives maxDim 0 or 1 a single pass of 1.
            offset = Mathf.NextPowerOfTwo(Mathf.Max(2, maxDim)) / 2;
        }

        public int Next()
        {
            int o = offset;
            offset = o >= 2 ? o / 2 : 0;
            return o;
        }

        public void Reset() => offset = 0;

        // The number of passes a full schedule for maxDim takes.
        public static int PassesFor(int maxDim)
        {
            int passes = 0;
            // This counts the same passes Begin and Next give: 100 takes 7, from 64 down to 1.
            for (int o = Mathf.NextPowerOfTwo(Mathf.Max(2, maxDim)) / 2; o >= 1; o /= 2) passes++;
            return passes;
        }
    }
}
