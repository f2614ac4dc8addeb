using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// Circles (x, y, radius) the trees must stay clear of. The level sets a list of circles, and a fixed list
    /// can be kept beside it; both are packed into Circles, and Version changes with every change so
    /// consumers know when to rebuild.
    /// </summary>
    public static class FoliageClearings
    {
        public const int Max = 96;
        public const float Margin = 0.25f;

        public static int Count { get; private set; }
        public static readonly Vector4[] Circles = new Vector4[Max];
        static readonly List<Vector4> held = new List<Vector4>();
        static readonly List<Vector4> fixedSet = new List<Vector4>();

        public static int Version { get; private set; }   // changes with every rebuild

        public static void Set(IReadOnlyList<Vector4> circles, int count)
        {
            // circles must hold at least the capped count.
            count = Mathf.Min(count, Max);
            bool same = count == held.Count;
            for (int i = 0; same && i < count; i++) same = held[i] == circles[i];
            // An unchanged list leaves Version alone, so consumers skip a rebuild.
            if (same) return;
            held.Clear();
            for (int i = 0; i < count; i++) held.Add(circles[i]);
            Rebuild();
        }
        public static void Clear() { if (held.Count == 0) return; held.Clear(); Rebuild(); }
        /// <summary>
        /// SetFixed rebuilds and bumps Version even when the list is identical.
        /// </summary>
        public static void SetFixed(IReadOnlyList<Vector4> circles) { fixedSet.Clear(); for (int i = 0; i < circles.Count; i++) fixedSet.Add(circles[i]); Rebuild(); }
        public static void ClearFixed() { if (fixedSet.Count == 0) return; fixedSet.Clear(); Rebuild(); }

        static void Rebuild()
        {
            int n = 0;
            // Level circles go first, so once the total passes Max it is the fixed ones that are
            // dropped.
            for (int i = 0; i < held.Count && n < Max; i++) Circles[n++] = held[i];
            for (int i = 0; i < fixedSet.Count && n < Max; i++) Circles[n++] = fixedSet[i];
            // Slots left over from a longer list are zeroed.
            for (int i = n; i < Count; i++) Circles[i] = Vector4.zero;
            // Count is replaced only after the loop above has zeroed the slots up to the old
            // Count.
            Count = n;
            Version++;
        }
    }
}
