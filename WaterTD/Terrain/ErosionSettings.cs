/*
 * Holds the tunable erosion values as a ScriptableObject asset, created from the editor's asset
 * menu under the path in CreateAssetMenu. It has no methods or behavior of its own, only public
 * fields with defaults, grouped by Header into damage deposit, soak, materials, recession and
 * redistancing. A new asset starts from these field initializers. So staticScale, wetWear,
 * pressMoving, soakFloor, exposureFloor and bankKeptTrue all begin at the values their tooltips
 * call off.
 */
using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// Shared erosion parameters, kept in a ScriptableObject asset so they can be tuned in the inspector.
    /// </summary>
    [CreateAssetMenu(menuName = "WaterTD/Erosion Settings")]
    public class ErosionSettings : ScriptableObject
    {
        /// <summary>
        /// Header and Tooltip only change how the inspector groups and labels the fields below;
        /// they do not alter the stored values.
        /// </summary>
        [Header("Damage deposit (per particle, per substep)")]
        public float impactScale = 1f;
        public float shearScale = 1.5f;
        public float pressureScale = 0.05f;
        public float erosionPower = 1f;
        public float contactBand = 0.35f;
        [Tooltip("Flow wear (2026-09-11): how much extra shear counts for water at rest density, i.e. a stream sliding along a bank. Piled water is compressed and keeps the plain rate, so plug timings hold. 0 = off.")]
        public float flowScale = 5f;
        [Tooltip("Pressure at which the flow bonus has faded to nothing (Clavet pressure; rest density reads about 0).")]
        public float flowPressureCap = 20f;
        [Tooltip("Speed (units/s) by which still-water wear has faded to none, linearly from full at rest. Moving water wears by its speed already; without the fade the term wore every bank the flood slid along (Level 1: 1.6-1.9x the base hits).")]
        public float staticSpeed = 0.5f;
        [Tooltip("Still-water wear (2026-09-30, PT-38): wear per unit of push (the sim's far + near pressure, ~400-650 in a settled pool) for water resting on a face, so a pool grinds its wall down; the speed terms read zero for it. 0 = off (the default here, so bare test fixtures keep their numbers; the shipped asset sets it).")]
        public float staticScale = 0f;
        [Tooltip("Wet-time wear (2026-10-06, Zenlebex: \"if a piece of terrain is under constant contact with water it should erode\"): wear per second in every texel any drop touched this frame, however still or alone. Time in contact, not water piled: a pool wears its wall no faster by this than a film does. Per L1 texel, scaled like the heal. 0 = off (the default here; the shipped asset sets it).")]
        public float wetWear = 0f;
        /// <summary>
        /// Range turns this field into a 0 to 1 slider in the inspector only; a value assigned from
        /// a script is not clamped by it.
        /// </summary>
        [Tooltip("Press wear (2026-10-11, Zenlebex: \"water constantly pressing on terrain doesnt erode it enough\"): the share of still-water wear that moving water keeps, so a flood pressed against a bank as it flows wears it by its push too. 0 = the push wears only at rest (the default here); 1 = water wears by its push at any speed.")]
        [Range(0f, 1f)]
        public float pressMoving = 0f;
        /// <summary>
        /// With the defaults, drying takes twice as long as soaking: a texel soaked through after
        /// 10 s of contact takes 20 s without water to dry out.
        /// </summary>
        [Header("Soak (2026-10-11): wet ground goes soft")]
        [Tooltip("Seconds of wet time that soak a dirt texel through. A soaked texel costs soakFloor of its resistance to wear away, so ground under constant contact holds, softens, then gives way.")]
        public float soakSeconds = 10f;
        [Tooltip("Seconds a fully soaked texel takes to dry out once no water touches it.")]
        public float drySeconds = 20f;
        /// <summary>
        /// The 0.05 lower bound means that, when set through the inspector, soaked dirt always
        /// keeps at least 5% of its resistance.
        /// </summary>
        [Tooltip("The fraction of its resistance fully soaked dirt keeps. 1 = off (the default here; the shipped asset sets it).")]
        [Range(0.05f, 1f)]
        public float soakFloor = 1f;
        /// <summary>
        /// At the default of 0.5, the soak falls to about a third at 0.5 units in and to about a
        /// ninth at 1 unit in.
        /// </summary>
        [Tooltip("World units the soak seeps into the land behind a wet face: it falls to about a third every this many units in. Only within the near band.")]
        public float seepDepth = 0.5f;
        [Tooltip("Thin land breaks first (2026-10-06): world units out to the outer of the two rings that measure how much open water surrounds a dirt texel at the bank.")]
        public float exposureRadius = 1f;
        [Tooltip("Thin land breaks first: the fraction of its wear cost dirt keeps when 90% of the ground around it is water (a spit's tip, a wall thinner than the radius). A straight bank, about half open, keeps all of it. 1 = off (the default here; the shipped asset sets it).")]
        [Range(0.05f, 1f)]
        public float exposureFloor = 1f;

        /// <summary>
        /// Against dirt's default of 2, reinforced ground at 50 is 25 times as hard, and stone at
        /// 1e9 is five hundred million times as hard.
        /// </summary>
        [Header("Materials")]
        public float dirtResistance = 2f;
        public float stoneResistance = 1e9f;
        public float reinforcedResistance = 50f;

        [Header("Recession")]
        public float carveRate = 0.02f;
        public float maxCarvePerSecond = 1.5f;
        public float noiseAmplitude = 0.25f;
        public float nearBand = 0.6f;

        [Header("Redistancing")]
        public float redistanceInterval = 1f;              // seconds of sim time between redistance passes
        /// <summary>
        /// A C# bool field with no initializer is false, so a fresh asset has the bank kept true
        /// switched off until it is ticked.
        /// </summary>
        [Tooltip("Bank kept true (2026-10-25, water pressure): give every bank, both sides out to the contact band, its true distance every frame, not only at the redistance (land only rises, so a wearing face is never set back). Off, a bank that wore through read a texel nearer to the water beside it until the next jump flood, and each one moved every eroding bank back at once, which the water felt as a pulse once an interval (1 Hz). Off = the old field, for comparison (erosion then carves as it did, by the stale field's own limit), and the default here, so bare test fixtures keep their numbers; the shipped asset sets it.")]
        public bool bankKeptTrue;
        [Tooltip("With the bank kept true: the most a bank may recede, in texels per redistance interval (a cap on maxCarvePerSecond). The stale field held erosion to about a texel an interval: the wear of the water beside a bank texel that had just worn through landed in that texel, now water, and was thrown away until the redistance. Kept true, the wear lands in the bank: at 1.5 Level 3 carved 25% more land in 30 s; at 1 it carved within 2-6% of the old field from 10 s to 45 s in (2026-10-25). Raise it for more erosion.")]
        public float bankRecession = 1f;
    }
}
