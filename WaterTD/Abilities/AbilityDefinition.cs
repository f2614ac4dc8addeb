using UnityEngine;
using UnityEngine.Serialization;

namespace WaterTD.Abilities
{
    [CreateAssetMenu(menuName = "WaterTD/Ability Definition")]
    public class AbilityDefinition : ScriptableObject
    {
        public AbilityKind kind;

        [Header("Targeting")]
        // No target: the key or button press is the cast (Reverse)
        [Tooltip("No target: the key or button press is the cast (Reverse).")]
        public bool targetless;
        // Two field clicks define the cast (Tidal Wall: the capsule's ends).
        [Tooltip("Two field clicks define the cast (Tidal Wall: the capsule's ends).")]
        public bool twoClick;

        // The cast mode, set at runtime rather than serialized: NonSerialized
        // keeps these flags off the asset.
        [System.NonSerialized] public bool meteor;
        [System.NonSerialized] public bool cloud;
        [System.NonSerialized] public bool ball;

        public string iconKey = "ui.icon.fireball";
        public float cooldownSeconds = 5f;

        [Header("Blast (Fireball, Lightning strikes)")]
        public float radius = 3f;
        public float damage = 4f;
        public float impulse = 12f;
        [Tooltip("0 = flat across the radius, 1 = linear to the edge, 2 = quadratic")]
        public float falloff = 1f;

        [Header("Lightning")]
        [Tooltip("Extra strikes chained through crowded water after the first.")]
        [FormerlySerializedAs("hops")]
        public int chainLinks = 5;
        [Tooltip("Each hop's damage as a fraction of the previous one.")]
        public float hopDamageFalloff = 0.7f;
        // Hits a strike lands on every drop it touches: the strike, then a re-hit
        // every 0.5 s at the strike's damage for that drop (2026-10-09;
        // Lightning Ticks adds to it).
        [Tooltip("Hits a strike lands on every drop it touches: the strike, then a re-hit every 0.5 s at the strike's damage for that drop (2026-10-09, spec §7; Lightning Ticks adds to it).")]
        public int ticks = 1;

        [Header("Timed (Reverse)")]
        // How long a dose of a timed ability lasts.
        public float durationSeconds = 4f;
        // How hard the flipped slope pulls, as a multiple of gravity (Strong Ebb
        // raises it).
        [Tooltip("How hard the flipped slope pulls, as a multiple of gravity (Strong Ebb raises it).")]
        public float gravityScale = 1f;
        // The shockwave (2026-09-28): the speed, back upstream, a droplet is left
        // with as the front passes it.
        [Tooltip("The shockwave (2026-09-28): the speed, back upstream, a droplet is left with as the front passes it.")]
        [FormerlySerializedAs("shockKick")]
        public float pushKick = 2f;

        [Header("Tidal Wall")]
        // Longest the capsule may be, in world units.
        [Tooltip("Longest capsule the two clicks may span, in world units.")]
        public float length = 8f;
        // Seconds before the ice melts.
        [Tooltip("Seconds before the ice melts.")]
        public float lifetime = 8f;
        // Half the wall's thickness, world units (Wide Wall raises it).
        [Tooltip("Half the wall's thickness, world units (Wide Wall raises it).")]
        public float halfWidth = 0.75f;
    }
}
