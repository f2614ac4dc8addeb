using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>
    /// The build identity the banner reads.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>The stamp a loose Editor run carries.</summary>
        public const string EditorStamp = "dev";

        /// <summary>True for a stamped build.</summary>
        public static bool IsStamped => true;

        /// <summary>The version text shown to the player.</summary>
        public static string Display => IsStamped ? Stamp : Application.version + "+dev";

        /// <summary>Version+sha and build time.</summary>
        public const string Stamp = "1.0.3+a753e1bea 2026-11-18 17:47";
    }
}
