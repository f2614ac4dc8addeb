using UnityEngine;

namespace WaterTD.Buildables
{
    /// <summary>Tuning for one buildable kind; affects every instance of that kind.</summary>
    [CreateAssetMenu(menuName = "WaterTD/Buildable Definition")]
    public class BuildableDefinition : ScriptableObject
    {
        public BuildableKind kind;
        /// <summary>
        /// Stats is a struct, so copying it into a local and editing that copy leaves the asset's
        /// values unchanged; assign the whole struct back to change them.
        /// </summary>
        public Stats stats;

        /// <summary>
        /// Placement footprint: overlap against other buildables, the ground
        /// check, the selection ring. Not a water collider.
        /// </summary>
        [Tooltip("Placement footprint: overlap against other buildables, the ground check, the selection ring. Not a water collider.")]
        public float footprintRadius = 1f;

        /// <summary>
        /// The upgradeable numbers, grouped by kind so the inspector reads
        /// like the design. Every kind reads its own block; a shared slot
        /// (radius) is named once and reused.
        /// </summary>
        [System.Serializable]
        public struct Stats
        {
            [Header("Fan + Flame beam geometry")]
            public float reach;
            public float width;

            [Header("Emission")]
            public float emitRate;
            public float particleSpeed;

            [Header("Fan")]
            public float force;

            [Header("Flame embers (2026-09-11: fire sets water alight)")]
            public float burnSeconds;
            public float penetration; // embers left in final segments per unit

            [Header("Auto turret rounds (2026-09-16: reach, emitRate, particleSpeed carry the rest)")]
            public float roundDamage;

            [Header("Cannon shot (the auto turret's specialisation; the flame's until 2026-09-16)")]
            public float cannonRate;   // shots per second
            public float cannonDamage; // HP a shot lands at its centre
            public float cannonRadius; // world units

            /// <summary>
            /// FormerlySerializedAs lets assets that saved this value as drainRadius still load it
            /// into radius; dropping the attribute resets those assets to zero.
            /// </summary>
            [Header("Shared radius slot: Tesla range, Black hole pull ring")]
            [UnityEngine.Serialization.FormerlySerializedAs("drainRadius")]
            public float radius;

            [Header("Laser (dps = HP/s, width, reach, emitRate = bolts/s, boltLength) / Tesla (dps = HP per bolt hit, emitRate = bolts/s, radius = range, bounces)")]
            public float dps;
            [Tooltip("Laser: how long one bolt is, world units. It flies its path and this length in at most 0.45 s.")]
            public float boltLength;

            [Header("Tesla")]
            public int bounces;
            public float hitRadius;
            public float hopKeep;

            [Header("Mortar (2026-10-08): reach is its range, emitRate its shells a second")]
            [Tooltip("Mortar: HP a shell's blast deals at its centre, falling off linearly to nothing at its edge.")]
            public float blastDamage;
            [Tooltip("Mortar: the blast's radius, world units.")]
            public float blastRadius;
            [Tooltip("Mortar: how far a shell may land from the spot at full reach; nothing at the dead zone's edge.")]
            public float maxScatter;

            [Header("Ticks: the Flame's burn (2026-10-09) and the black hole's core")]
            public float coreRadius;   // the black hole's kill ring; unused by the flame
            public float tickDamage;   // HP a flame tick lands on each ground cell
            /// <summary>
            /// Burn per cell per second is tickDamage / tickSeconds, so 5 HP every 0.5 s gives 10
            /// HP/s.
            /// </summary>
            public float tickSeconds;  // seconds between ticks
        }
    }
}
