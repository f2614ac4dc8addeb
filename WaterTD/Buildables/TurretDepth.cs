using UnityEngine;

namespace WaterTD.Buildables
{
    /// <summary>Depth materials for ground-mounted turrets: the legs and the head each draw through
      /// one shared material carrying their own height.</summary>
    public static class TurretDepth
    {
        public const float LegsHeight = 1f;
        public const float HeadHeight = 3f;

        public static bool Applies(BuildableKind kind) => BuildRules.NeedsGround(kind);

        static readonly int HeightId = Shader.PropertyToID("_Height");

        /// <summary>
        /// One material for all legs and one for all heads, built once and shared by every turret.
        /// </summary>
        static Material legs, head;

        /// <summary>Built on first use and kept; null when the shader is missing.</summary>
        public static Material For(bool isHead)
        {
            Material m = isHead ? head : legs;
            // A destroyed material compares equal to null in Unity, so it is rebuilt here.
            if (m != null) return m;
            var sh = Shader.Find("WaterTD/TurretDepth");
            // A missing shader is not cached, so the lookup repeats on every call.
            if (sh == null) return null;
            m = new Material(sh) { name = isHead ? "TurretDepth_Head" : "TurretDepth_Legs" };
            m.SetFloat(HeightId, isHead ? HeadHeight : LegsHeight);
            if (isHead) head = m; else legs = m;
            return m;
        }

        /// <summary>Puts the shared depth material on one rendering of a mount.
          ///
          /// Idempotent, and safe every frame: only a renderer whose shared material is not already
          /// ours is assigned.</summary>
        public static void Wear(SpriteRenderer sr, bool isHead)
        {
            if (sr == null) return;
            var m = For(isHead);
            // Comparing first avoids reassigning the material every frame.
            if (m != null && sr.sharedMaterial != m) sr.sharedMaterial = m;
        }
    }
}
