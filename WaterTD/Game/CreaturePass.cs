using UnityEngine;

namespace WaterTD.Game
{
    // The small three first: the schedule rolls them as (CreatureKind)rng.Next(3).
    public enum CreatureKind
    {
        Shoal,
        Whale,
        Ray,
        Leviathan,
        DeepShape,
    }

    // One crossing: from one point off the level to another, at a scale, over so many seconds.
    public struct CreaturePass
    {
        public CreatureKind kind;
        public Vector2 from, to;
        /// <summary>
        /// 1 for the small kinds; a giant's scale comes from GiantScale and is never below 1.
        /// </summary>
        public float scale;
        public float seconds;
    }
}
