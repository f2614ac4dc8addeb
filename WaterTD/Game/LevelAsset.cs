using System;
using UnityEngine;
using UnityEngine.Serialization;
using WaterTD.Fluid;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// <summary>
    /// A level: a terrain asset plus its look, payouts, water programme and pins. One asset,
    /// one level.
    ///
    /// Water is a LIST of spawn zones, and a wave pours from one or more of them. Each zone is a
    /// world-space rectangle that pours through one of its faces (SpawnFace).
    /// </summary>
    [CreateAssetMenu(menuName = "WaterTD/Level")]
    public class LevelAsset : ScriptableObject
    {
        [HeaderAttribute("Payouts (2026-10-09, tree version 47)")]
        public int levelBonus;
        public int challengeReward;
        public int firstAttemptBonus;

        public const float BaseMaxHp = 100f;
        /// <summary>
        /// With the defaults this is 100 / 1500, about 0.0667 HP per hit, so 1500 hits drain a full
        /// base.
        /// </summary>
        public const float BaseDamagePerHit = BaseMaxHp / BareBaseHits;
        public const int BareBaseHits = 1500;

        /// <summary>
        /// How many hits this level's base takes before it runs dry, resolved at load and never
        /// serialised; zero or less means BareBaseHits.
        /// </summary>
        [NonSerialized] public int hitBudgetOverride;

        public float baseMaxHp
        {
            get { return BaseMaxHp; }
            // Assignments are discarded, so reads always return the constant BaseMaxHp.
            set { }
        }

        /// <summary>The base's hit budget: the override when set, else BareBaseHits.</summary>
        public int BaseHitBudget
        {
            // Zero and negative overrides both fall back to BareBaseHits, so an unresolved level
            // plays with the default budget.
            get { return hitBudgetOverride <= 0 ? BareBaseHits : hitBudgetOverride; }
        }

        /// <summary>The base's HP lost per hit over that budget.</summary>
        public float DamagePerHit
        {
            // The same <= 0 test as BaseHitBudget keeps the two in step and never divides by zero;
            // an override of 500 gives 100 / 500 = 0.2 HP per hit.
            get { return hitBudgetOverride <= 0 ? BaseDamagePerHit : BaseMaxHp / hitBudgetOverride; }
        }

        [HeaderAttribute("Water")]
        public float riftSpeed;

        /// <summary>The map-editor twin of riftSpeed.</summary>
        public float mapSpeed;

        /// <summary>
        /// The old serialised names keep existing assets' values across the rename.
        /// </summary>
        [FormerlySerializedAs("foamShare"), Range(0f, 1f)] public float lavaShare;

        [FormerlySerializedAs("heavyShare"), Range(0f, 1f)] public float denseShare;

        /// <summary>
        /// The steady weight of the pour's sequencing (PourSequence).
        /// </summary>
        public float pourSteady = 1f;

        public float pourBlobs;
        public float pourRush;

        /// <summary>The seed handed to the level's pour sequence.</summary>
        public int pourSeed;

        /// <summary>The level's name, hashed (FNV-1a) into a seed.</summary>
        public static int SeedFor(string levelName)
        {
            unchecked
            {
                // FNV-1a 32-bit offset basis and prime; unchecked lets the multiply wrap instead
                // of throwing in a checked build.
                uint hash = 2166136261u;
                // A null name hashes exactly like an empty one, so both give the same seed.
                string s = levelName ?? "";
                // Each UTF-16 char is mixed in whole, not byte by byte, so non-ASCII names hash
                // differently from a byte-wise FNV-1a.
                for (int i = 0; i < s.Length; i++) { hash = (hash ^ s[i]) * 16777619u; }
                // The cast keeps the bits, so seeds can be negative.
                return (int)hash;
            }
        }

        /// <summary>This level's pour composition: its own mix when it dials blobs or rushes,
        /// else the steady pour.</summary>
        public PourSequence PourSequenceFor(int zone)
        {
            // With neither blobs nor rushes above zero, the shared steady pour is returned and
            // pourSeed, pourSteady and the zone are ignored.
            return pourBlobs > 0f || pourRush > 0f
                ? new PourSequence(pourSeed, zone, pourSteady, pourBlobs, pourRush)
                : PourSequence.Steady;
        }

        /// <summary>The look. Resolves to the built-in default when unset.</summary>
        public TerrainTheme Theme => TerrainTheme.Resolve(theme);

        public TerrainLevelAsset terrain;

        public TerrainTheme theme;

        [HeaderAttribute("Look")]
        public LandmarkOverride seaLandmark;

        /// <summary>
        /// One spawn zone: a world-space rectangle around its centre.
        /// </summary>
        [Serializable]
        public struct SpawnZone
        {
            public Vector2 center;
            public Vector2 size;

            /// <summary>The size an unset (legacy) zone reads as.</summary>
            public static readonly Vector2 DefaultSize = new Vector2(2f, 8f);

            /// <summary>
            /// One non-positive axis resets both, so a size of (3, 0) reads as the whole 2 x 8
            /// default.
            /// </summary>
            public Vector2 Size => size.x > 0f && size.y > 0f ? size : DefaultSize;
        }

        /// <summary>
        /// One wave: its particle count, spawn rate, entry zones, velocity and HP multiplier, the
        /// gap before it opens, and <see cref="fill"/>, the wave's target fill fraction (unset
        /// reads as 1).
        /// </summary>
        [Serializable]
        public struct WaveDef
        {
            public float openAtSecond;
            public int particleCount;
            public float spawnRate;
            public int[] entryZones;
            public Vector2 velocity;
            public float hpMultiplier;

            public float fill;

            /// <summary>Speed magnitude.</summary>
            public float Speed => velocity.magnitude;

            /// <summary>The fill fraction, clamped to 0.3..1.1; unset (<=0) = 1.</summary>
            public float Fill => fill > 0f ? Mathf.Clamp(fill, 0.3f, 1.1f) : 1f;

            /// <summary>
            /// A negative rate reads as zero, and likewise a negative open time below.
            /// </summary>
            public float MaxRate => Mathf.Max(0f, spawnRate);
            public float GapSeconds => Mathf.Max(0f, openAtSecond);
        }

        /// <summary>
        /// How close to the map's edge a zone must reach to pour along that edge's axis.
        /// </summary>
        public const float RimReach = 1f;

        /// <summary>The world-space fluid spawn zones.</summary>
        public SpawnZone[] spawnZones;

        /// <summary>
        /// A flow velocity for a pour point: straight at the base's centre at the given speed
        /// (zero when the two coincide).
        /// </summary>
        public static Vector2 SpawnVelocity(Vector2 zoneCentre, Vector2 baseCentre, float speed)
        {
            Vector2 aim = baseCentre - zoneCentre;
            // Below this squared length the direction is undefined, so no velocity is given rather
            // than normalising noise.
            return aim.sqrMagnitude > 1e-8f ? aim.normalized * speed : Vector2.zero;
        }

        /// <summary>
        /// Which of a zone's faces its stream pours through. A zone reaching within RimReach of
        /// the map's left/right edge pours along x, one reaching the top/bottom edge along y, each
        /// pointing into the map; a zone reaching both takes the axis its offset from the centre
        /// favours. A zone wholly inside the map pours the face that aims at the base.
        /// </summary>
        public static Vector2 SpawnFace(SpawnZone zone, Vector2 mapHalf, Vector2 baseCentre)
        {
            Vector2 c = zone.center, h = zone.Size * 0.5f;
            // True when the zone's outer x extent comes within RimReach of the edge, or past it;
            // with mapHalf.x 10, c.x -8 and h.x 1 the gap is 1, so it counts.
            bool wide = mapHalf.x - (Mathf.Abs(c.x) + h.x) <= RimReach;
            bool tall = mapHalf.y - (Mathf.Abs(c.y) + h.y) <= RimReach;
            // A zone near both edges: ties break towards the x axis.
            if (wide && tall)
            {
                // Offsets are scaled by each half-extent so non-square maps compare fairly; with c
                // (8, 4) and mapHalf (10, 5) both read 0.8 and x wins.
                float across = Mathf.Abs(c.x) / Mathf.Max(mapHalf.x, 1e-3f);
                float up = Mathf.Abs(c.y) / Mathf.Max(mapHalf.y, 1e-3f);
                wide = across >= up;
                tall = !wide;
            }
            if (wide) return new Vector2(Inward(c.x, baseCentre.x - c.x), 0f);
            if (tall) return new Vector2(0f, Inward(c.y, baseCentre.y - c.y));
            return FluidSim.PourFace(zone.Size, SpawnVelocity(c, baseCentre, 1f));
        }

        /// <summary>The inward sign along one axis: away from the side the zone's centre lies on;
        /// a centred zone points towards the base, or positive when it is level with it.</summary>
        static float Inward(float centre, float toBase)
        {
            // Once a zone is off centre, its side alone sets the sign and the base's position is
            // not consulted.
            if (Mathf.Abs(centre) > 1e-4f) return -Mathf.Sign(centre);
            return Mathf.Abs(toBase) > 1e-4f ? Mathf.Sign(toBase) : 1f;
        }

        public WaveDef[] waves;

        /// <summary>
        /// One authored whirlpool pin: the spawn zone it sits on, when it opens, and its HP
        /// (zero or less = derived from the waves that pour from its zone).
        /// </summary>
        [FormerlySerializedAs("whirlpools")]
        public PinDef[] pins;

        [Serializable]
        public struct PinDef
        {
            public int zone;
            public float atSecond;
            public float hp;
        }

        [HeaderAttribute("Build")]
        public int reinforceStamps = 16;

        /// <summary>An authored override for the level's sea landmark.</summary>
        [Serializable]
        public struct LandmarkOverride
        {
            public string kind;
            public bool placed;
            public Vector2 at;
        }

        /// <summary>The level's total water: the sum of every wave's particle count.</summary>
        public int TotalWater
        {
            get
            {
                int total = 0;
                // Negative particle counts add nothing.
                if (waves != null) foreach (WaveDef w in waves) total += System.Math.Max(0, w.particleCount);
                return total;
            }
        }

        /// <summary>This level's water mix from its lava and dense shares (WaterKinds.Mix).</summary>
        public Vector2 WaterMix { get { return WaterKinds.Mix(lavaShare, denseShare); } }
    }
}
