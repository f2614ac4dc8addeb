/*
 * A mutable value type: copying it duplicates its numbers and flags, but both copies share the
 * same segs and streaks arrays.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterTD.Buildables
{
    /// <summary>The state an overload effect draws from.</summary>
    public struct OverloadParams
    {
        public Vector4[] segs;
        public int segCount;
        public float half;
        public float flow;
        public int tick;
        public float phase;
        public bool warn;
        public Vector3[] streaks;
        public bool breakup;
        public float since;
        public int deaths;
    }
}
