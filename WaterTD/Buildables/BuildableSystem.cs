/*
 * Runs every placed buildable against the fluid simulation and the terrain erosion. Buildables
 * join and leave a shared static roster through Register and Unregister. Each Update publishes
 * foliage clearings and periodically checks the ground under each buildable, destroying any that
 * are undermined. It then sends laser beam requests and tesla shots, packs every buildable's
 * volumes into fixed arrays for sim.SetBuildables, and feeds black holes and their supernovae.
 * Last, it reads water contacts back to drive per-turret state and steps mortar shells. The static
 * fields (roster, FiringEnabled, Ranks, shells, events) outlive the component, so OnEnable resets
 * them, and sim and erosion must be supplied by the inspector or Configure and ConfigureTerrain.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using WaterTD.Fluid;
using WaterTD.Terrain;
using UnityEngine.InputSystem;

namespace WaterTD.Buildables
{
    public class BuildableSystem : MonoBehaviour
    {
        /// <summary>
        /// Supplied by the inspector or Configure. When null, Update stops after clearings and
        /// ground checks, so no lasers, teslas, volumes or shells run.
        /// </summary>
        [SerializeField] FluidSim sim;

        // The level's terrain erosion, used for ground-health checks. Null disables the checks.
        [SerializeField] TerrainErosionGpu erosion;

        /// <summary>
        /// ApplyGround destroys a buildable whose reading is strictly below this. CanBeUndermined
        /// uses the same threshold on the fixed-ground reading.
        /// </summary>
        public const float MinGroundFraction = 0.5f;   // below this the buildable undermines and is destroyed
        /// <summary>
        /// CheckGround adds up frame time and runs one pass once this much has gathered. The clock
        /// then goes back to zero, so any overshoot is dropped rather than carried over.
        /// </summary>
        public const float GroundCheckSeconds = 0.5f;  // how often standing buildables re-check their foot

        // How close a foot gets to the 50% cliff before the game should warn
        // (0 = solid, 1 = at the cliff).
        public const float WarnGroundFraction = 0.7f;

        public const int PrismBoltCount = 3;

        /// <summary>
        /// Sizes the volume arrays. beamIndex and slotOf are also indexed by roster position, so
        /// the gather loop only looks at the first 128 roster entries.
        /// </summary>
        const int VolumeCapacity = 128;
        /// <summary>
        /// At most this many slot-taking buildables (black holes) may write volumes in one frame.
        /// Any more are refused with a logged error.
        /// </summary>
        const int SlotCapacity = 16;
        /// <summary>
        /// UpdateLasers stops handing out beam requests after this many lasers. Later lasers in the
        /// roster get no request, no segment copy and no StepBolt that frame.
        /// </summary>
        const int BeamCapacity = 16;
        /// <summary>
        /// The sim's segment readback holds a fixed block of this many entries for each beam key
        /// index. TracedSegmentsOf walks exactly one such block.
        /// </summary>
        const int SegmentsPerBeam = 64;

        /// <summary>
        /// Linear ramp from 0 at a fraction of 0.7 or more up to 1 at 0.5. For example, 0.6 gives
        /// InverseLerp(0.7, 0.5, 0.6) = 0.5, and 0.4 is clamped to 1.
        /// </summary>
        public static float GroundWarning(float groundFraction)
        {
            if (groundFraction >= WarnGroundFraction) return 0f;
            return Mathf.Clamp01(Mathf.InverseLerp(WarnGroundFraction, MinGroundFraction, groundFraction));
        }

        /// <summary>
        /// The same ramp, silenced while the water is not running.
        /// <paramref name="waterRunning"/> is <c>FiringEnabled</c> in the deployed path.
        /// </summary>
        public static float GroundWarning(float groundFraction, bool waterRunning)
        {
            return waterRunning ? GroundWarning(groundFraction) : 0f;
        }

        /// <summary>
        /// Does a fixed-ground reading still let this structure undermine?
        /// </summary>
        public static bool CanBeUndermined(float fixedGroundFraction)
        {
            return fixedGroundFraction < MinGroundFraction;
        }

        /// <summary>
        /// Warns only while the fixed-ground reading is itself below the cliff. A structure whose
        /// fixed ground alone holds it at 0.5 or more always reads 0, however much loose ground
        /// erodes.
        /// </summary>
        public static float GroundWarning(float groundFraction, float fixedGroundFraction, bool waterRunning)
        {
            return CanBeUndermined(fixedGroundFraction) ? GroundWarning(groundFraction, waterRunning) : 0f;
        }

        /// <summary>
        /// Per-buildable warning ramp from its latest ground readings.
        /// </summary>
        public static float GroundWarningNow(Buildable b)
        {
            // A null buildable reads 0. The static FiringEnabled flag stands in for "water
            // running".
            if (b == null) return 0f;
            return GroundWarning(
                b.GroundFraction,
                b.FixedGroundFraction,
                FiringEnabled);
        }

        /// <summary>
        /// Every buildable registered since the last attempt reset. Registration appends here
        /// (unlike the dense <see cref="active"/> roster, which drops destroyed buildables);
        /// ResetEverRegistered clears it.
        /// </summary>
        static readonly HashSet<Buildable> placedThisAttempt = new HashSet<Buildable>();

        /// <summary>
        /// ReferenceEquals tests for a true null rather than Unity's overloaded ==. This means a
        /// buildable whose object is already destroyed can still be removed from the set. The
        /// active roster is left untouched.
        /// </summary>
        public static void Unplace(Buildable b) { if (!ReferenceEquals(b, null)) placedThisAttempt.Remove(b); }
        public static void Sold(Buildable b) { Unplace(b); }

        /// <summary>
        /// Clears both per-attempt tallies. The active roster and the static firing state are not
        /// touched here.
        /// </summary>
        public static void ResetEverRegistered()
        {
            placedThisAttempt.Clear();
            UnderminedThisAttempt = 0;
        }

        /// <summary>
        /// Buildables destroyed this attempt because their ground fell below the cliff.
        /// ResetEverRegistered clears it.
        /// </summary>
        public static int UnderminedThisAttempt { get; private set; }

        // Raised just before an undermined buildable is destroyed.
        public static event Action<Buildable> Undermined;

        /// <summary>
        /// Kept in registration order, and that order sets laser request order, slot numbering and
        /// volume packing. beamIndex and slotOf are indexed by position in this list, so they are
        /// only meaningful within the Update that filled them.
        /// </summary>
        static readonly List<Buildable> active = new List<Buildable>();

        /// <summary>
        /// The Contains check keeps each buildable in the roster at most once. The HashSet ignores
        /// repeats by itself.
        /// </summary>
        public static void Register(Buildable b) { if (!active.Contains(b)) active.Add(b); placedThisAttempt.Add(b); }
        /// <summary>
        /// Removes the buildable from the roster and frees its kill-credit seat, and for mortars
        /// drops its shells not yet thrown. It does not remove it from placedThisAttempt, so
        /// EverRegistered still counts it.
        /// </summary>
        public static void Unregister(Buildable b)
        {
            active.Remove(b);
            KillCredit.Seats.Release(b);
            if (b != null && b.Definition != null && b.Definition.kind == BuildableKind.Mortar)
                Shells.DropUnthrown(b.SourceId);
        }
        public static IReadOnlyList<Buildable> Active => active;

        /// <summary>
        /// Counts distinct buildables registered since the last reset, less any passed to Unplace
        /// or Sold.
        /// </summary>
        public static int EverRegistered => placedThisAttempt.Count;

        public static Buildable OverlapAt(Vector2 world, float radius)
        {
            return OverlapAt(world, radius, null);
        }

        /// <summary>Overlap check that skips one buildable — used when re-validating a move.</summary>
        public static Buildable OverlapAt(Vector2 world, float radius, Buildable ignore)
        {
            // Returns the first overlapping buildable in roster order. The test is strict: with
            // radius 1 and footprint 0.5, centers exactly 1.5 apart do not overlap.
            for (var i = 0; i < active.Count; i++)
            {
                var b = active[i];
                if (b == null || b.Definition == null || b == ignore) continue;
                if (Vector2.Distance(b.transform.position, world) < radius + b.Definition.footprintRadius) return b;
            }
            return null;
        }


        /// <summary>
        /// Shared by all instances. The Thrown lambda reads MortarThrown when it fires, so
        /// subscribers added later still hear every launch.
        /// </summary>
        public static readonly MortarShells Shells = new MortarShells { Thrown = at => MortarThrown?.Invoke(at) };

        /// <summary>
        /// Would anything swallow a placement at this point?
        ///
        /// An existing black hole eats a new placement whose center lies inside its core
        /// radius, and a new core eats every existing buildable whose center lies inside
        /// its own core radius.
        ///
        /// Returns the buildable that clashes, or null if the spot is clear.
        /// </summary>
        public static Buildable CoreClashAt(Vector2 world, float coreRadius, Buildable ignore)
        {
            // Runs both tests against each buildable. A coreRadius of 0 or less skips the second
            // test, so placing a non-hole only checks whether it lands inside an existing hole's
            // core. The first clash in roster order is returned.
            for (var i = 0; i < active.Count; i++)
            {
                var b = active[i];
                if (b == null || b.Definition == null || b == ignore) continue;
                var at = (Vector2)b.transform.position;

                // The new footprint falls inside an existing black hole's core.
                if (b.Definition.kind == BuildableKind.BlackHole && Eats(at, b.CoreRadius, world))
                    return b;

                // …or the new core reaches this one's footprint center.
                if (coreRadius > 0f && Eats(world, coreRadius, at))
                    return b;
            }
            return null;
        }

        /// <summary>
        /// Black holes are the only kind that use a sim slot. Slot indices are handed out during
        /// the Update gather.
        /// </summary>
        public static bool TakesSlot(BuildableKind k) { return k == BuildableKind.BlackHole; }

        public const int KindCap = 10;
        public const int VolumeKindCap = 13;
        public const int BlackHoleCap = 4;
        /// <summary>
        /// Static and set back to true in OnEnable. When false, stand-down kinds write no volumes,
        /// tesla surges are cleared, supernovae don't blow, laser overload heat resets and ground
        /// warnings read 0.
        /// </summary>
        public static bool FiringEnabled = true;

        // Extra chain bounces for Tesla buildables.
        public static int TeslaExtraBounces = 0;

        /// <summary>
        /// Reset to Bare in OnEnable. Supernova fuel, fork splits, prism bolts and surge reach all
        /// read from it.
        /// </summary>
        public static SpecRanks Ranks = SpecRanks.Bare;

        // How many volumes a kind may write into the sim per buildable.
        public static int MaxVolumesFor(BuildableKind k)
        {
            // Used as a worst-case reservation: Update refuses a buildable when count plus this
            // number would pass VolumeCapacity, before WriteVolumes runs.
            switch (k)
            {
                case BuildableKind.Laser:     return 8;
                case BuildableKind.Tesla:     return 1;
                case BuildableKind.BlackHole: return 1;
                default:                      return 0;
            }
        }

        // Set once the first time a frame drops volumes or slot buildables; reset in OnEnable.
        bool volumeBudgetWarned;

        // The most volumes a full roster of the placeable kinds can write at once.
        public static int VolumeBudgetNeeded =>
            VolumeKindCap * (MaxVolumesFor(BuildableKind.Laser) + MaxVolumesFor(BuildableKind.Tesla))
            + BlackHoleCap * MaxVolumesFor(BuildableKind.BlackHole) + 1;

        /// <summary>
        /// Counts black holes in the roster whether or not they wrote volumes this frame. The whole
        /// list is scanned on each read.
        /// </summary>
        public static int SlotsUsed
        {
            get
            {
                int used = 0;
                for (int i = 0; i < active.Count; i++)
                {
                    if (active[i] != null && active[i].Definition != null && TakesSlot(active[i].Definition.kind))
                        used++;
                }
                return used;
            }
        }

        /// <summary>
        /// Cached once in StepShells so the method group isn't turned into a new delegate every
        /// frame.
        /// </summary>
        Action<Vector2, float, float, uint> landShell;
        float simClock;
        float groundClock;
        Action<int, float, uint> surgeHit;
        Func<Vector2, bool> nearMouth;
        /// <summary>
        /// baseGrid is built from the erosion field it was made for (baseGridField). baseDistanceFn
        /// caches the function BaseDistance last returned.
        /// </summary>
        BaseDistanceGrid baseGrid;
        TerrainField baseGridField;
        Func<Vector2, float> baseDistanceFn;
        /// <summary>
        /// When set, Update appends it after all buildable volumes with key 0, so no buildable's
        /// contact lookup can match it.
        /// </summary>
        FluidSim.BuildableVolume? extraVolume;

        /// <summary>
        /// volumes and volumeKeys are parallel arrays indexed by packed volume position. beamIndex
        /// and slotOf are indexed by roster position.
        /// </summary>
        readonly FluidSim.BuildableVolume[] volumes = new FluidSim.BuildableVolume[VolumeCapacity];
        readonly int[] beamIndex = new int[VolumeCapacity];
        readonly int[] volumeKeys = new int[VolumeCapacity];
        readonly int[] slotOf = new int[VolumeCapacity];
        /// <summary>
        /// Fixed seed, so shell randomness follows the same sequence each time this component is
        /// created.
        /// </summary>
        readonly System.Random shellRng = new System.Random(20261008);
        readonly FluidSim.BeamRequest[] beamReqs = new FluidSim.BeamRequest[BeamCapacity];
        readonly int[] beamKeys = new int[BeamCapacity];
        /// <summary>
        /// For each black hole, holds the slot it last fed from and that slot's kill count at the
        /// time. The next feed computes its delta from this baseline.
        /// </summary>
        readonly Dictionary<Buildable, (int slot, int kills)> holeFeed = new Dictionary<Buildable, (int slot, int kills)>();
        readonly List<Buildable> deadKeys = new List<Buildable>();
        readonly HashSet<Buildable> eatenThisFrame = new HashSet<Buildable>();
        readonly TeslaSurge.Fronts surges = new TeslaSurge.Fronts();
        readonly List<Vector4> clearings = new List<Vector4>();

        static readonly ProfilerMarker PerfUpdate = new ProfilerMarker("WaterTD.Buildables.Update");
        static readonly ProfilerMarker PerfGround = new ProfilerMarker("WaterTD.Buildables.Ground");
        static readonly ProfilerMarker PerfGroundMirror = new ProfilerMarker("WaterTD.Buildables.Ground.Mirror");
        static readonly ProfilerMarker PerfGroundRequest = new ProfilerMarker("WaterTD.Buildables.Ground.Request");
        static readonly ProfilerMarker PerfLasers = new ProfilerMarker("WaterTD.Buildables.Lasers");
        static readonly ProfilerMarker PerfTesla = new ProfilerMarker("WaterTD.Buildables.Tesla");
        static readonly ProfilerMarker PerfGather = new ProfilerMarker("WaterTD.Buildables.Gather");
        static readonly ProfilerMarker PerfTurrets = new ProfilerMarker("WaterTD.Buildables.Turrets");

        /// <summary>
        /// Static state lives on past this component, so a new level instance resets firing, ids,
        /// bounces, ranks, shells and kill-credit seats here. Counters takes whatever sim holds at
        /// enable time; Configure does not update it.
        /// </summary>
        private void OnEnable()
        {
            FiringEnabled = true;
            // Fresh roster ids for a fresh level instance.
            Buildable.ResetSourceIds();
            TeslaExtraBounces = 0;
            Ranks = SpecRanks.Bare;
            volumeBudgetWarned = false;
            Shells.Clear();
            KillCredit.Seats.Clear();
            KillCredit.Seats.Counters = sim;
        }

        void StepShells(float dt)
        {
            // With no shells in flight this skips the step entirely, including the delegate setup.
            if (Shells.Count == 0) return;
            if (landShell == null) landShell = LandShell;
            Shells.Step(dt, shellRng, landShell);
        }

        // A landing mortar shell blasts the water and raises MortarLanded.
        void LandShell(Vector2 at, float radius, float damage, uint credit)
        {
            sim.Blast(Buildable.ShellBlast(at, radius, damage, credit));
            MortarLanded?.Invoke(at, radius);
        }
        // Presentation: one event per shell launch.
        public static event Action<Vector2> MortarThrown;
        // Presentation: one event per shell impact.
        public static event Action<Vector2, float> MortarLanded;

        public static bool StandsDown(BuildableKind kind)
        {
            return kind == BuildableKind.Laser || kind == BuildableKind.Tesla || kind == BuildableKind.BlackHole;
        }

        public static bool Eats(Vector2 hole, float coreRadius, Vector2 other)
        {
            return Vector2.Distance(hole, other) < coreRadius;
        }

        /// <summary>
        /// Runs after the gather, so slotOf holds this frame's slot assignments.
        /// </summary>
        void FeedBlackHoles(int[] slotOf)
        {
            // Each black hole gains fuel from the kills its own slot recorded since its last
            // feed (a reused slot resets the baseline), and swallows any buildable whose
            // center lies inside its core radius.
            eatenThisFrame.Clear();
            for (int i = 0; i < active.Count; i++)
            {
                var hole = active[i];
                if (hole == null || hole.Definition == null || hole.Definition.kind != BuildableKind.BlackHole) continue;

                // A hole with no slot this frame (refused by the caps, or skipped while firing is
                // off) gains no kill fuel and keeps its old record.
                int slot = i < slotOf.Length ? slotOf[i] : -1;
                if (slot >= 0)
                {
                    int kills = sim.SlotKills(slot);
                    // A new hole, a changed slot, or a kill count that went down resets the
                    // baseline to the current count, so that frame adds 0. For example, slot 2 at
                    // 10 kills last frame and 14 now adds 4 fuel.
                    if (!holeFeed.TryGetValue(hole, out var t) || t.slot != slot || kills < t.kills)
                        t = (slot, kills);
                    hole.Fuel += kills - t.kills;
                    holeFeed[hole] = (slot, kills);
                }

                float r = hole.CoreRadius;
                for (int j = 0; j < active.Count; j++)
                {
                    var other = active[j];
                    // eatenThisFrame stops a second hole from eating, and earning fuel for,
                    // something already swallowed this frame. Object.Destroy is deferred to the
                    // end of the frame, so swallowed buildables, including other holes, stay in
                    // the roster for the rest of this loop.
                    if (other == null || other == hole || eatenThisFrame.Contains(other)) continue;
                    if (!Eats((Vector2)hole.transform.position, r, (Vector2)other.transform.position)) continue;
                    eatenThisFrame.Add(other);
                    hole.Fuel += 150;
                    UnityEngine.Object.Destroy(other.gameObject);
                }
            }
            // Prune feed records of destroyed holes so the dict stays bounded.
            deadKeys.Clear();
            // The Unity null check also catches holes that were destroyed but not yet
            // unregistered.
            foreach (var k in holeFeed.Keys)
                if (k == null || !active.Contains(k)) deadKeys.Add(k);
            foreach (var k in deadKeys) holeFeed.Remove(k);
        }
        public static event Action<Buildable, float> Supernova;
        /// <summary>
        /// The threshold is never below 1, so a rank value of 0 cannot make a hole with 0 fuel blow
        /// every frame.
        /// </summary>
        public static bool SupernovaDue(int fuel) { return fuel >= Mathf.Max(1, Ranks.supernovaFuel); }

        public static int ForkChainsFor(bool fork)
        {
            // Without the fork spec there is one chain. With it there are forkSplits chains, and
            // never fewer than 1.
            return fork ? Mathf.Max(1, Ranks.forkSplits) : 1;
        }

        public static uint PrismBoltsFor(Buildable b)
        {
            // Only lasers with the LaserBounce spec fan out. The count is clamped to
            // 0..MaxPrismBolts, whatever the rank holds.
            if (b == null || !b.Has(SpecKind.LaserBounce)) return 0u;
            return (uint)Mathf.Clamp(Ranks.prismBolts, 0, SpecRanks.MaxPrismBolts);
        }

        /// <summary>
        /// An electric hit with no impulse or falloff, meant for single points along a tesla chain.
        /// </summary>
        public static FluidSim.BlastCmd TeslaHit(Vector2 at, float radius, float damage, uint credit)
        {
            return new FluidSim.BlastCmd
            {
                lane = FluidSim.LaneTurret, source = FluidSim.HurtElectric,
                center = at,
                radius = radius,
                damage = damage, impulse = 0f, falloff = 0f,
                credit = credit,
                light = 1
            };
        }

        public static int TeslaBouncesFor(bool surge, int bounces)
        {
            // Jolt (surge) teslas plan a chain with no bounces. Their extra reach comes from the
            // surge front that UpdateTesla starts instead.
            return surge ? 0 : bounces;
        }

        /// <summary>
        /// Called only while firing is enabled, after FeedBlackHoles has added this frame's fuel.
        /// </summary>
        private void BlowSupernovae()
        {
            for (int i = 0; i < active.Count; i++)
            {
                var b = active[i];
                if (b == null || b.Definition == null || b.Definition.kind != BuildableKind.BlackHole) continue;
                if (!b.Has(SpecKind.Supernova) || !SupernovaDue(b.Fuel)) continue;

                float r = b.PullRadius;
                var st = b.Stats;
                // One blast over the whole pull radius at 30 times tick damage. For example, a
                // tickDamage of 2 deals 60.
                sim.Blast(new WaterTD.Fluid.FluidSim.BlastCmd
                {
                    lane = FluidSim.LaneTurret, source = FluidSim.HurtImpact,
                    center = (Vector2)b.transform.position,
                    radius = r,
                    damage = 30f * st.tickDamage, impulse = 12f, falloff = 0f,
                    credit = KillCredit.Of(b)
                });

                // Fuel is zeroed before the event, so listeners see the emptied hole.
                b.Fuel = 0;
                Supernova?.Invoke(b, r);
            }
        }

        // Each active laser gets one beam request per frame, in registration order.
        void UpdateLasers(float dt)
        {
            int n = 0;
            for (int i = 0; i < active.Count && n < BeamCapacity; i++)
            {
                var b = active[i];
                if (b == null || b.Definition == null || b.Definition.kind != BuildableKind.Laser) continue;
                var st = b.Stats;
                Vector2 dir = b.CurrentDir(0);
                // The field bounds are refreshed every frame from the sim settings.
                b.FieldMin = sim.Settings.BoundsMin;
                b.FieldMax = sim.Settings.BoundsMax;
                b.HasField = true;
                beamReqs[n] = new WaterTD.Fluid.FluidSim.BeamRequest
                {
                    origin = (Vector2)b.transform.position + dir * b.Definition.footprintRadius,
                    dir = dir,
                    maxLen = b.LaserFlightReach,
                    fan = PrismBoltsFor(b),
                    bounce = (uint)(b.LaserBeamMode ? 0 : 1),
                    fanLen = Buildable.PrismFanReachOf(st.reach)
                };
                // The sim matches readback segments to requests by SourceId. Key 0 is never looked
                // up (see TracedSegmentsOf).
                beamKeys[n] = (int)b.SourceId;
                // Copy this laser's traced segments from the sim into its own list.
                {
                    var segs = sim.BeamSegments;
                    if (segs != null)
                    {
                        if (b.BeamSegments == null) b.BeamSegments = new List<Vector4>();
                        // Copies the segments the sim's current readback holds for this laser's
                        // key into the laser's own list, replacing its previous contents.
                        TracedSegmentsOf(beamKeys[n], sim.BeamKeys, sim.BeamKeyCount,
                        segs,
                        b.BeamSegments);
                    }
                }
                b.StepBolt(dt, FiringEnabled);
                n++;
            }
            // Always called, even with n = 0, so the sim's request count follows the live roster.
            sim.SetBeamRequests(beamReqs, n, beamKeys);
        }

        /// <summary>
        /// Copy the traced segments of the beam with this key into the caller's list,
        /// skipping zero-length segments. Returns false when the key is 0, missing, or
        /// there is no readback.
        /// </summary>
        public static bool TracedSegmentsOf(
            int key, int[] keys, int keyCount, Vector4[] segs, List<Vector4> into)
        {
            // Cleared first, so every false return leaves the caller with an empty list.
            into.Clear();
            if (key == 0 || keys == null || segs == null) return false;
            // Uses the first slot whose key matches. Its segments occupy indices b × 64 up to b ×
            // 64 + 63, so key index 2 reads segs[128..191].
            for (int b = 0; b < keyCount && b < keys.Length; b++)
            {
                if (keys[b] != key) continue;
                for (int s = 0; s < SegmentsPerBeam; s++)
                {
                    int idx = b * SegmentsPerBeam + s;
                    if (idx >= segs.Length) break;
                    var seg = segs[idx];
                    // Segments of length 0.05 or less are skipped. A match still returns true even
                    // if every segment was skipped.
                    if (Vector2.Distance(
                        new Vector2(seg.x, seg.y),
                        new Vector2(seg.z, seg.w)) <= 0.05f) continue;
                    into.Add(seg);
                }
                return true;
            }
            return false;
        }

        void UpdateTesla(float dt)
        {
            for (int ti = 0; ti < active.Count; ti++)
            {
                var b = active[ti];
                if (b == null || b.Definition == null || b.Definition.kind != BuildableKind.Tesla) continue;
                var st = b.EffectiveStats;
                bool fork = b.Has(SpecKind.TeslaChain);
                bool jolt = b.Has(SpecKind.TeslaJolt);
                // Surge-jolt teslas plan with 0 bounces. Others use their stat bounces plus the
                // global TeslaExtraBounces.
                int chainBounces = TeslaBouncesFor(jolt, st.bounces + TeslaExtraBounces);

                if (FiringEnabled)
                {
                    // Request the sim's grid over the vertical band this tesla can reach.
                    float cy = b.transform.position.y;
                    // The band is the chain's or surge's reach plus one cell, above and below the
                    // tesla's height.
                    float span = (jolt
                        ? b.TeslaRange + TeslaSurge.ReachFor(st.bounces + TeslaExtraBounces)
                        : TeslaBolt.Reach(b.TeslaRange, chainBounces)) + sim.CellSize;
                    sim.WantGrid(cy - span, cy + span);
                }

                // Fires only while the water is running and touching this tesla.
                float cd = b.TeslaCooldown;
                // The cooldown ticks every frame, but a shot can only trigger when grid counts
                // exist, firing is on and the tesla touches water.
                bool wet = sim.GridCounts != null && FiringEnabled && b.WaterContact;
                bool goEdge = TeslaBolt.Tick(ref cd, dt, st.emitRate, wet);
                b.TeslaCooldown = cd;

                var key = b.Targeting == TeslaTarget.NearestBase
                    ? BaseDistance() : (Func<Vector2, float>)null;

                if (goEdge)
                {
                    // Plans into whichever of the two shot lists isn't current. An empty plan then
                    // leaves the last shot in TeslaShot unchanged.
                    var next = b.TeslaShot == b.TeslaShotA ? b.TeslaShotB : b.TeslaShotA;
                    TeslaBolt.Plan(
                        sim.GridCounts, sim.GridDims, sim.CellSize, sim.GridOrigin,
                        b.transform.position, b.TeslaRange, chainBounces, ForkChainsFor(fork),
                        b.Targeting, key, NearMouth, next, b.TeslaSpare);
                    if (next.Count > 0)
                    {
                        b.TeslaShot = next;
                        b.TeslaShotTime = Time.time;
                        var credit = KillCredit.Of(b);
                        for (int c = 0; c < next.Count; c++)
                        {
                            var ch = next[c];
                            // Forked chains skip their first hit.
                            for (int h = c != 0 ? 1 : 0; h < ch.hits.Count; h++)
                                sim.Blast(TeslaHit(ch.hits[h], st.hitRadius,
                                    TeslaBolt.Damage(st.dps, h, st.hopKeep), credit));
                        }
                        // A jolt tesla starts a surge front at the first hit of the first chain,
                        // using the same credit.
                        if (jolt && next[0].hits.Count > 0)
                            surges.Start(
                            b, next[0].hits[0], st.hitRadius,
                            TeslaSurge.ReachFor(st.bounces + TeslaExtraBounces),
                            st.dps, Ranks.surgeFar, credit,
                            sim.GridCounts, sim.GridDims, sim.CellSize, sim.GridOrigin);
                    }
                }
            }

            // Surge fronts keep stepping only while firing is enabled.
            if (!FiringEnabled) { surges.Clear(); return; }
            if (surges.Count > 0)
            {
                // Cached so the lambda is allocated once. It passes 0u for the sim's third Surge
                // argument.
                if (surgeHit == null) surgeHit = (cell, damage, credit) => sim.Surge(cell, damage, 0u, credit);
                surges.Step(dt, sim.GridCounts, sim.GridDims, sim.CellSize, sim.GridOrigin, surgeHit);
            }
        }

        Func<Vector2, bool> NearMouth =>
            nearMouth ?? (nearMouth = p => FluidSim.NearMouth(sim.RiftMouths, p, TeslaBolt.MouthClearance));

        /// <summary>
        /// Returns a distance-to-base function for NearestBase targeting. The grid is rebuilt only
        /// when the erosion field instance changes, and that also drops the cached function.
        /// </summary>
        Func<Vector2, float> BaseDistance()
        {
            var field = erosion != null ? erosion.Field : null;
            if (field != null && field != baseGridField)
            {
                baseGridField = field;
                baseGrid = new BaseDistanceGrid(field.Material, field.Width, field.Height, field.OriginWS, field.TexelSize, 4);
                baseDistanceFn = null;
            }
            if (baseDistanceFn != null) return baseDistanceFn;
            // Falls back to straight-line distance to sim.GravityPoint when there is no field or
            // the grid has no base. That choice stays cached until the field changes. With neither
            // a field nor a sim, it returns null.
            if (field != null && baseGrid != null && baseGrid.HasBase)
                baseDistanceFn = baseGrid.At;
            else if (sim != null)
                baseDistanceFn = p => Vector2.Distance(p, sim.GravityPoint);
            return baseDistanceFn;
        }

        public static bool HasContact(int key, int[] keys, int keyCount, uint[] contacts)
        {
            if (key == 0 || keys == null || contacts == null) return false;
            // Scans up to the shortest of the three lengths and returns the contact of the first
            // matching key. Key 0 always reads dry.
            for (int i = 0; i < keyCount && i < keys.Length && i < contacts.Length; i++)
                if (keys[i] == key) return contacts[i] != 0;
            // A buildable with no reading is treated as dry.
            return false;
        }

        public void Configure(FluidSim fluidSim)
        {
            sim = fluidSim;
        }

        public void ConfigureTerrain(TerrainErosionGpu terrainErosion)
        {
            erosion = terrainErosion;
        }

        public void SetExtraVolume(FluidSim.BuildableVolume? v)
        {
            extraVolume = v;
        }

        /// <summary>
        /// While the sim is enabled, buildable clocks advance by the sim's own step rather than
        /// Unity's frame time.
        /// </summary>
        float FrameSeconds => sim != null && sim.enabled ? sim.SimDeltaThisFrame : Time.deltaTime;

        /// <summary>
        /// Runs before the sim null check, so foliage clearing works even without a sim.
        /// </summary>
        void PublishClearings()
        {
            clearings.Clear();
            for (int i = 0; i < active.Count; i++)
            {
                var b = active[i];
                if (b == null || b.Definition == null) continue;
                Vector2 p = b.transform.position;
                // Each clearing is the footprint radius plus a 0.25 margin. The w component is
                // always 0.
                clearings.Add(new Vector4(p.x, p.y, b.Definition.footprintRadius + 0.25f, 0f));
            }
            FoliageClearings.Set(clearings, clearings.Count);
        }
        void OnDisable()
        {
            FoliageClearings.Clear();
        }

        // Per frame: ground checks, lasers and teslas, then every buildable that is not
        // standing down writes its volumes into the sim, rebuilt from the live roster.
        void Update()
        {
            using (PerfUpdate.Auto())
            {
                float dt = FrameSeconds;
                simClock += dt;
                PublishClearings();
                using (PerfGround.Auto())
                    CheckGround(dt);
                if (sim == null) return;
                using (PerfLasers.Auto())
                    UpdateLasers(dt);
                using (PerfTesla.Auto())
                    UpdateTesla(dt);

                using (PerfGather.Auto())
                {
                    int count = 0;
                    int slots = 0;
                    // Resets only the first min(roster, 128) entries. Anything the gather skips
                    // keeps -1 and later reads as dry.
                    for (int i = 0; i < active.Count && i < beamIndex.Length; i++)
                    {
                        beamIndex[i] = -1;
                        slotOf[i] = -1;
                    }
                    for (int i = 0; i < active.Count && i < beamIndex.Length; i++)
                    {
                        var b = active[i];
                        if (b == null || b.Definition == null) continue;
                        var kind = b.Definition.kind;
                        bool takesSlot = TakesSlot(kind);
                        // While firing is off, lasers, teslas and black holes write nothing and
                        // get no slot.
                        if (!FiringEnabled && StandsDown(kind)) continue;
                        // Checks the kind's worst-case volume count, not what it will actually
                        // write.
                        if (count + MaxVolumesFor(kind) > VolumeCapacity)
                        {
                            if (!volumeBudgetWarned)
                            {
                                volumeBudgetWarned = true;
                                Debug.LogError(string.Format("BuildableSystem: the sim's {0}-volume budget is full; {1} ({2}) and anything else past it are doing NOTHING this frame. Raise FluidSim.MaxVolumes or lower the placement caps.", VolumeCapacity, b.name, kind));
                            }
                        }
                        else if (takesSlot && slots >= SlotCapacity)
                        {
                            if (!volumeBudgetWarned)
                            {
                                volumeBudgetWarned = true;
                                Debug.LogError(string.Format("BuildableSystem: more than {0} slot buildables; {1} ({2}) writes nothing.", SlotCapacity, b.name, kind));
                            }
                        }
                        else
                        {
                            // Volumes are packed from count onward. Every written volume is then
                            // stamped with this buildable's credit and SourceId, the key the
                            // contact readback is matched on.
                            int written = b.WriteVolumes(volumes, count, slots, out beamIndex[i]);
                            uint credit = KillCredit.Of(b);
                            for (int v = count; v < count + written; v++)
                            {
                                volumes[v].credit = credit;
                                volumeKeys[v] = (int)b.SourceId;
                            }
                            count += written;
                            // Slots are numbered in roster order among the black holes that wrote
                            // this frame.
                            if (takesSlot) slotOf[i] = slots++;
                        }
                    }
                    // Must follow the gather, because slotOf is only filled there. Supernovae blow
                    // after feeding so this frame's fuel counts.
                    FeedBlackHoles(slotOf);
                    if (FiringEnabled) BlowSupernovae();
                    // The extra volume is dropped without warning if the buildables filled every
                    // volume.
                    if (extraVolume.HasValue && count < VolumeCapacity)
                    {
                        volumeKeys[count] = 0;
                        volumes[count++] = extraVolume.Value;
                    }
                    sim.SetBuildables(volumes, count, volumeKeys);
                }

                using (PerfTurrets.Auto())
                {
                    var contacts = sim.VolumeContacts;
                    for (int i = 0; i < active.Count; i++)
                    {
                        var b = active[i];
                        if (b == null || b.Definition == null) continue;
                        // A buildable counts as wet only if the gather gave it a non-negative
                        // beamIndex and the sim reports contact for its key.
                        bool wet = i < beamIndex.Length && beamIndex[i] >= 0
                            && HasContact((int)b.SourceId, sim.VolumeKeys, sim.VolumeKeyCount, contacts);
                        b.WaterContact = wet;
                        if (b.Definition.kind == BuildableKind.Laser)
                        {
                            // Wet time grows by dt and dry time drains it at twice that rate,
                            // never below 0. Three seconds wet are gone after 1.5 seconds dry.
                            b.OverloadSeconds = wet ? b.OverloadSeconds + dt : Mathf.Max(0f, b.OverloadSeconds - 2f * dt);
                            if (b.Has(SpecKind.LaserOverload))
                            {
                                if (!FiringEnabled)
                                {
                                    b.OverloadHeat = 0f;
                                    b.OverloadVent = 0f;
                                }
                                else
                                {
                                    // Copied to locals because properties can't be passed by ref.
                                    // A true result stamps the vent time.
                                    float heat = b.OverloadHeat;
                                    float vent = b.OverloadVent;
                                    float seconds = b.OverloadSeconds;
                                    if (Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, wet, dt))
                                        b.OverloadVentTime = Time.time;
                                    b.OverloadHeat = heat;
                                    b.OverloadVent = vent;
                                    b.OverloadSeconds = seconds;
                                }
                            }
                            // Latches on the first frame the bolt is out and the laser is wet,
                            // recording the hit time once. Nothing here clears the latch.
                            if (wet && b.BoltHead >= 0f && !b.boltMetWater)
                            {
                                b.boltMetWater = true;
                                b.LaserHitTime = Time.time;
                            }
                        }
                        b.TickEmission(sim, dt);
                    }
                    // Shells step last, after volumes and contacts are settled, and only when a
                    // sim exists.
                    StepShells(dt);
                }
            }
        }

        // Buildables with a ground readback request in flight; the callback clears the mark.
        readonly HashSet<Buildable> groundCheckPending = new HashSet<Buildable>();
        void CheckGround(float dt)
        {
            if (erosion == null) return;
            groundClock += dt;
            if (groundClock < GroundCheckSeconds) return;
            groundClock = 0f;
            for (int i = 0; i < active.Count; i++)
            {
                var b = active[i];
                // Only kinds that BuildRules marks as needing ground are checked. Those with a
                // request already pending wait for it.
                if (b == null || b.Definition == null || !BuildRules.NeedsGround(b.Definition.kind) || groundCheckPending.Contains(b)) continue;
                float frac = 0f, fixedFrac = 0f;
                bool got;
                using (PerfGroundMirror.Auto())
                    got = erosion.TryGroundNow(b.transform.position, b.Definition.footprintRadius, out frac, out fixedFrac);
                if (got)
                    ApplyGround(b, frac, fixedFrac);
                else using (PerfGroundRequest.Auto())
                {
                    RequestGround(b);
                }
            }
        }

        void RequestGround(Buildable b)
        {
            groundCheckPending.Add(b);
            // The callback always clears the pending mark, then uses the Unity null check to skip
            // buildables destroyed while the request was out.
            erosion.RequestGround(b.transform.position, b.Definition.footprintRadius, (frac, fixedFrac) =>
            {
                groundCheckPending.Remove(b);
                if (b == null) return;
                ApplyGround(b, frac, fixedFrac);
            });
        }

        void ApplyGround(Buildable b, float frac, float fixedFrac)
        {
            // The fractions are stored before the cliff test, so GroundWarningNow sees the latest
            // reading even for survivors.
            b.GroundFraction = frac;
            b.FixedGroundFraction = fixedFrac;
            // The 50% cliff is the only ground rule.
            if (!(frac < MinGroundFraction)) return;
            // The tally is counted and the event raised before Destroy, so listeners still get a
            // live object.
            UnderminedThisAttempt++;
            Undermined?.Invoke(b);
            UnityEngine.Object.Destroy(b.gameObject);
        }
    }
}
