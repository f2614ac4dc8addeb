using UnityEngine;

namespace WaterTD.Terrain {
    /// <summary>
    /// The wash front's depth envelope: the fringe's worst bucket depth,
    /// plus the fringe itself, plus the largest wobble.
    /// </summary>
    public static class StainFront {
        /// <summary>The fringe's leading edge past the receding level.</summary>
        public const float Lead = 0.6F;

        public static float Reach(float maxBaseDepth, float fringe, float wobble)
            => maxBaseDepth + fringe + wobble;
        /// <summary>The depth reached at a given soak: -Lead at no soak,
        /// <paramref name="reach"/> at full soak.</summary>
        public static float Depth(float soak, float reach)
            => Mathf.Clamp01(soak) * (reach + Lead) - Lead;

        /// <summary>The step (1-6) of a point behind the front, by its distance
        /// past the front in sixths of the fringe; 0 when the front has not
        /// reached it.</summary>
        public static int Step(float inland, float front, float fringe) {
            float d = front - inland;
            // A point exactly at the front is not yet reached.
            if (d <= 0F) return 0;
            // The floor of 0.01 avoids division by zero. For example, fringe 1.2 and d 0.5 give
            // floor(2.5)+1 = 3, and anything past the fringe stays at 6.
            return Mathf.Clamp(Mathf.FloorToInt(d / Mathf.Max(fringe, 0.01F) * 6) + 1, 1, 6);
        }
    }
}
