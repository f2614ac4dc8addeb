using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Buildables
{
    /// <summary>Copies of shared sprite materials at a render queue of their own, so art can sort
      /// against the water.</summary>
    public static class UnderWater
    {
        /// <summary>
        /// Keyed by source and queue. Entries are never removed, so each pair keeps its copy.
        /// </summary>
        static readonly Dictionary<(Material, int), Material> variants
            = new Dictionary<(Material, int), Material>();

        public static Material Variant(Material source, int queue)
        {
            if (source == null) return null;
            // A destroyed copy reads as null and is rebuilt under the same key.
            if (variants.TryGetValue((source, queue), out var m) && m != null) return m;
            m = new Material(source)
            {
                name = $"{source.name}_Q{queue}",
                renderQueue = queue,
            };
            variants[(source, queue)] = m;
            return m;
        }

        /// <summary>The queue drain art sinks to.</summary>
        public const int DrainQueue = 2995;

        /// <summary>The queue a black hole's disc sinks to, the same as the drain's.</summary>
        public const int HoleDiscQueue = 2995;

        /// <summary>Under the disc and the drain.</summary>
        public const int FireballAftermathQueue = 2992;

        /// <summary>Sorts one sprite at the given queue: its sorting order is reset and it draws
          /// through a copy of its shared material at that queue.</summary>
        public static void Sink(SpriteRenderer sr, int queue)
        {
            if (sr == null) return;
            // With the order reset to zero, the queue of the copied material decides where the
            // sprite draws against the water.
            sr.sortingOrder = 0;
            var m = Variant(sr.sharedMaterial, queue);
            if (m != null) sr.sharedMaterial = m;
        }
    }
}
