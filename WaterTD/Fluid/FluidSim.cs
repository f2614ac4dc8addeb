/*
 * Holds the GPU state of a pooled particle fluid (GraphicsBuffers, kernel indices and tuning
 * constants) and the methods callers use between ticks to feed it. Blast, Emit and Surge append to
 * per-tick pending lists with fixed caps. SetBuildables and SetBeamRequests copy into staging
 * arrays, and the Collect methods read staged black holes and a ring of electric hits back out for
 * rendering. The ball code binds buffers and dispatches the reserve, split, write and commit
 * kernels in that order, each reading what the one before it wrote. Inlet strips turn geometry
 * into slot layouts and optional runways; StartPour claims one of MaxInletPours slots and writes
 * that pour's budget state into a GPU buffer, raising dirty flags for later tick work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterTD.Fluid
{
    /// <summary>
    /// Owns the fluid particles' GPU buffers and drives the compute simulation.
    /// Buffers are pooled: only a prefix of length AliveCount is simulated and rendered.
    /// </summary>
    public partial class FluidSim : MonoBehaviour, ICreditCounters
    {
        /// <summary>
        /// SetInt and SetFloat on this shader set values shared by all its kernels, so
        /// PushBallUniforms and PushRunwayUniforms affect every later dispatch, not just one
        /// kernel.
        /// </summary>
        [SerializeField] private ComputeShader compute;
        /// <summary>
        /// Read live for interactionRadius, restDensity, particleRadius, runwayAccel and BoundsMin,
        /// so edits to these settings take effect on the next use rather than at setup.
        /// </summary>
        [SerializeField] private FluidSettings settings;

        private GraphicsBuffer positions;       // float2 per particle (predicted during step)
        private GraphicsBuffer prevPositions;   // float2 per particle (start of step)
        private GraphicsBuffer velocities;      // float2
        private GraphicsBuffer pressures;       // float
        private GraphicsBuffer hp;              // float per particle
        // Double buffers for the cell-sorted layout: reorder gathers the home buffers into the
        // pong ones and swaps the references.
        private GraphicsBuffer positionsPong;
        private GraphicsBuffer velocitiesPong;
        private GraphicsBuffer hpPong;
        private GraphicsBuffer holeHeld;
        private GraphicsBuffer holeHeldPong;
        private bool heldLive;
        private GraphicsBuffer ballSizes;       // per slot: 0 water, else the ball size
        private GraphicsBuffer ballSizesPong;
        private GraphicsBuffer flags;
        private GraphicsBuffer flagsPong;
        private GraphicsBuffer effectData;
        private GraphicsBuffer effectDataPong;
        private GraphicsBuffer cellCounts;
        private GraphicsBuffer localOffsets;
        private GraphicsBuffer sortHome;        // per slot: home pool slot
        private GraphicsBuffer sortHomePong;
        private GraphicsBuffer waterCells;      // per grid cell: fluid-particle count
        private GraphicsBuffer scanA;           // scratch prefix-sum buffers; parity ping-pongs A/B
        private GraphicsBuffer scanB;
        private GraphicsBuffer scanC;
        private GraphicsBuffer scanD;
        /// <summary>
        /// Bound read-only to the split-reserve and kill-box kernels and writable only to
        /// split-commit, so during a split the live count changes only in the last pass.
        /// </summary>
        private GraphicsBuffer aliveCounter;
        /// <summary>
        /// Written by the split-reserve and split kernels and read by the split-write and
        /// split-commit kernels, so reserve has to be dispatched before the others use it.
        /// </summary>
        private GraphicsBuffer spawnInfo;
        private GraphicsBuffer killCounters;
        private GraphicsBuffer volumeContacts;
        private GraphicsBuffer drainBudgets;
        /// <summary>
        /// Written by the split kernel and read by split-write in the same SplitBalls call.
        /// </summary>
        private GraphicsBuffer aliveFlags;
        private GraphicsBuffer compactMap;

        private int kClear, kBin, kScanBlocks, kScanSums, kScanAdd, kReorder, kReorderCold,
                    kVisc, kDensity, kDisplace, kFinal,
                    kSpawn, kEmit, kReorderPredict, kDensityVisc, kSpawnReserve, kApplyBuildables,
                    kClearContacts, kMarkAlive, kCompactHoles, kCompactMove, kHoleHeld,
                    kClearWaterCount, kCountWater, kCountNearBase, kGrowCopy1, kGrowCopy2, kGrowCopy4,
                    kClearWaterCells, kBinWater, kEffectInteract, kBlast, kScatterSurges,
                    kTraceBeams,
                    kClearTileMask, kMarkProjectiles, kBinVolumes, kCheckCulls,
                    kKillInRegion, kMarkEffects, kCheckEffectCulls;

        public static bool CheckCulls;
        private const int CullCounters = 11;
        private GraphicsBuffer cullCounts;

        private bool projMarked;

        public const int ProjTileCells = 4;
        public const int VolTileCells = 8;
        public const int VolTileWords = 4;
        private GraphicsBuffer projTiles;
        private GraphicsBuffer volTiles;
        private GraphicsBuffer effectTiles;
        private GraphicsBuffer fxNear;
        private uint sortSerial;
        private Vector2Int projTileDims;
        private Vector2Int volTileDims;

        private int maxParticles;   // hard capacity; buffers are always this size
        private int capacity;       // high-water mark: active + spawn headroom, grows only
        private Vector2Int gridDims;
        private int numCells;
        private int gridCapacity;
        private int scanCapacity;

        private float accumulator;
        private bool alivePending;
        private bool killsPending;
        private bool contactsPending;
        private int resetGeneration;
        private int spawnedTotal;       // balls ever counted, for the dev counter
        private int spawnedAtRequest;
        private uint spawnSeed;
        private uint emitSerial;

        public const float EffectTouchRadius = 0.32f;
        public const float HitRadius = 0.07f;
        public const float CannonReachWorld = 0.64f;
        public const int MaxEffectReachCells = 2;
        public const float MaxShotRadius = 2f;
        public const int MaxShotReachCells = 5;
        /// <summary>
        /// Widened by Emit while an earlier big shot's window is still open, otherwise replaced by
        /// the newest shot's radius.
        /// </summary>
        private float bigShotRadius;
        private float simTime;
        private int tickIndex;

        public float SimTime => simTime;
        public int TickIndex => tickIndex;
        public float SimDeltaThisFrame { get; private set; }   // sim seconds stepped this frame
        // Raised at the start of every tick with the sim time, before any buffer work, so callers'
        // deferred commands land in this tick's queues.
        public event Action<float> TickStarting;

        public Vector2 GravityPoint { get; set; }   // the Basin mode's pull target
        public Vector2 ShockCentre { get; set; }
        public Vector2 ShockBand { get; set; }      // inner and outer radius of the shock ring
        public float ShockKick { get; set; }
        public float FlameLifeJitter { get; set; }
        public float FlameEmberLifeFull { get; private set; }   // the life a fresh ember starts with; 0 until one is emitted

        // The share of the water that evaporates each second (a won level drying up).
        public float Evaporate { get; set; }

        // A per-second share as the chance that one drop goes in a tick of dt.
        public static float EvaporatePerTick(float perSecond, float dt)
        {
            // Gives the per-tick chance whose compound over a second matches the per-second share:
            // perSecond 0.5 with dt 0.5 gives 1 - 0.5^0.5 ≈ 0.293, and two such ticks leave 0.707
            // × 0.707 = 0.5. Clamp01 keeps the base in 0..1, and a negative dt counts as 0, which
            // yields a chance of 0.
            return 1f - Mathf.Pow(1f - Mathf.Clamp01(perSecond), Mathf.Max(0f, dt));
        }

        public const float BareBurnTickEvery = 0.5f;  // twice a second
        public const float ZapTickEvery = 0.5f;
        private bool effectEverEmitted;
        private const int Threads = 256;
        public const int BlastStride = 64;   // must match struct BlastData
        public const uint MaxBlastStamp = 7u;
        public const float BlastStampHoldSeconds = 1f;
        public const int VolumeStride = 52;   // must match struct VolumeData
        public const uint LaneTurret = 0u;
        public const uint LaneAbility = 3u;
        public const uint HurtFire = 1u;
        public const uint HurtImpact = 4u;
        public const uint HurtElectric = 2u;
        public const uint HurtLaser = 3u;
        public const uint HurtScorch = 5u;
        public const int HurtSourceCount = 6;
        public const float HurtSeenWindow = 0.25f;
        /// <summary>
        /// Cap on blasts queued per tick; Blast drops any past it.
        /// </summary>
        public const int MaxBlasts = 1024;

        public const int MaxVolumes = 128;
        public const int MaxSlots = 16;
        private GraphicsBuffer volumesBuffer;
        private GraphicsBuffer blastsBuffer;
        private int volumeCount;
        public const int MaxRenderedHoles = 8;

        public uint[] VolumeContacts { get; private set; }   // per staged volume: water touching it, last read
        public int VolumeKeyCount { get; private set; }

        // This frame's buildable volumes, applied from the next tick; keys name each volume's
        // owner so a contact readback can be matched to it.
        public void SetBuildables(BuildableVolume[] source, int count, int[] keys)
        {
            // Example: count 200 stages only 128, and a negative count stages none. source must
            // hold at least the clamped count of entries.
            volumeCount = Mathf.Clamp(count, 0, MaxVolumes);
            for (int i = 0; i < volumeCount; i++)
            {
                volumesStaging[i] = source[i];
                // A null or short keys array gives key 0 to each volume it doesn't cover.
                volumeKeyStaging[i] = keys != null && i < keys.Length ? keys[i] : 0;
            }
            // Only the first volumeCount entries are uploaded. With no buffer yet the staging copy
            // is still filled, so the black-hole collectors keep working, and a count of 0 uploads
            // nothing.
            if (volumesBuffer != null && volumeCount > 0)
                volumesBuffer.SetData(volumesStaging, 0, 0, volumeCount);
        }

        // A black hole's volume carries its pull reach in radius, its core radius in halfSize.x and
        // its look in halfSize.y: what its body and ring render as.
        public const int HoleLookPlain = 0, HoleLookSupernova = 1, HoleLookHorizon = 2;

        // The staged black holes in volume order, MaxRenderedHoles at most: (x, y, core, reach).
        public int CollectBlackHoles(Vector4[] into)
        {
            // Stops at whichever comes first: volumes exhausted, MaxRenderedHoles found, or the
            // output full. Entries of into past the returned count are left as they were.
            int n = 0;
            for (int i = 0; i < volumeCount && n < MaxRenderedHoles && n < into.Length; i++)
            {
                BuildableVolume v = volumesStaging[i];
                if (v.kind == BuildableVolume.KindBlackHole)
                    into[n++] = new Vector4(v.center.x, v.center.y, v.halfSize.x, v.radius);
            }
            return n;
        }

        // Per hole, as CollectBlackHoles orders them: whether it rings as a supernova.
        public void CollectSupernovae(bool[] into)
        {
            // Walks volumes with the same conditions as CollectBlackHoles, so index n refers to
            // the same hole in both outputs.
            int n = 0;
            for (int i = 0; i < volumeCount && n < MaxRenderedHoles && n < into.Length; i++)
                if (volumesStaging[i].kind == BuildableVolume.KindBlackHole)
                    into[n++] = HoleLook(volumesStaging[i]) == HoleLookSupernova;
            // The tail is cleared so a shorter list leaves no earlier true values behind.
            for (; n < into.Length; n++)
                into[n] = false;
        }

        // Per hole, its look one-hot: plain, supernova, event horizon.
        public void CollectHoleLooks(Vector4[] into)
        {
            int n = 0;
            for (int i = 0; i < volumeCount && n < MaxRenderedHoles && n < into.Length; i++)
                if (volumesStaging[i].kind == BuildableVolume.KindBlackHole)
                {
                    Vector4 look = Vector4.zero;
                    // The clamp keeps the index inside the Vector4. A halfSize.y of 1.2 rounds to
                    // 1 and yields (0,1,0,0); a look of 5 is treated as horizon, and -1 as plain.
                    look[Mathf.Clamp(HoleLook(volumesStaging[i]), HoleLookPlain, HoleLookHorizon)] = 1f;
                    into[n++] = look;
                }
            // Unused entries read as all zero, matching no look.
            for (; n < into.Length; n++)
                into[n] = Vector4.zero;
        }

        /// <summary>
        /// Looks are stored as floats in halfSize.y and rounded to the nearest integer here, so 1.9
        /// reads as 2, the event horizon.
        /// </summary>
        private static int HoleLook(BuildableVolume v)
        {
            return Mathf.RoundToInt(v.halfSize.y);
        }

        /// <summary>
        /// Per-tick cap on queued surge commands; Surge drops any past it.
        /// </summary>
        public const int MaxSurgeCells = 4096;
        private const int SurgeStride = 16;
        private GraphicsBuffer surgesBuffer;
        private GraphicsBuffer surgeMap;
        private int surgeMapCells;
        private uint surgeSerial;

        // Queues a blast for the next tick; past MaxBlasts in a tick the rest are dropped. A stamped
        // blast keeps its stamp live, and an electric one leaves a charge mark for the renderer.
        public void Blast(BlastCmd cmd)
        {
            // Once the cap is reached the call returns before stamp or charge bookkeeping, so a
            // dropped electric blast also leaves no charge mark.
            if (pendingBlasts.Count >= MaxBlasts)
                return;
            pendingBlasts.Add(cmd);
            // Stamps 1..MaxBlastStamp index stampSeenAt and record the current sim time; stamp 0
            // and larger stamps are still queued but record nothing.
            if (cmd.stamp != 0u && cmd.stamp <= MaxBlastStamp)
                stampSeenAt[cmd.stamp] = simTime;
            if (cmd.source == HurtElectric)
            {
                // The w component keeps the sim time of the hit, from which CollectChargeHits
                // later computes its age.
                chargeHits[chargeNext] = new Vector4(cmd.center.x, cmd.center.y, cmd.radius, simTime);
                // Ring of MaxChargeHits entries: after slot 23 the next write goes to slot 0,
                // overwriting the oldest hit.
                chargeNext = (chargeNext + 1) % MaxChargeHits;
                // Saturates at 24 once the ring has wrapped, so the collector never walks past the
                // entries that were written.
                chargeCount = Mathf.Min(chargeCount + 1, MaxChargeHits);
            }
        }

        // Queues effect particles for the next tick. A round in flight widens the effect search for
        // its flight time (its budget of reach over its speed), a shot with a blast radius by that radius.
        public void Emit(EmitCmd cmd)
        {
            // A zero or negative count is ignored entirely, including the flight-window updates
            // below.
            if (cmd.count <= 0)
                return;
            pendingEmits.Add(cmd);
            // Example: budget 6 at speed 3 flies 2 seconds; a speed of 0 or less falls back to
            // EffectTailSeconds, 8 seconds.
            float flight = cmd.speed > 0f ? cmd.budget / cmd.speed : EffectTailSeconds;
            // The cannon window only extends: it becomes the later of its current end and now plus
            // this round's flight.
            if ((cmd.flags & FlagCannon) != 0u)
                cannonInFlightUntil = Mathf.Max(cannonInFlightUntil, simTime + flight);
            if (cmd.radius > 0f)
            {
                // Inside an open window the larger radius is kept: a 1.5 shot until t=10 followed
                // by a 0.8 shot at t=9 stays 1.5. After the window closes, a 0.8 shot at t=11 sets
                // 0.8.
                bigShotRadius = simTime <= bigShotUntil ? Mathf.Max(bigShotRadius, cmd.radius) : cmd.radius;
                bigShotUntil = Mathf.Max(bigShotUntil, simTime + flight);
            }
        }

        // Queues damage on one grid cell for the next tick's surge scatter.
        public void Surge(int cell, float damage, uint lane, uint credit)
        {
            // Negative cells are dropped, which also makes the uint cast below lossless.
            if (cell < 0 || pendingSurges.Count >= MaxSurgeCells)
                return;
            pendingSurges.Add(new SurgeCmd { cell = (uint)cell, damage = damage, lane = lane, credit = credit });
        }

        public const int MaxChargeHits = 24;
        public const float ChargeSeconds = 1f;
        private int chargeNext;
        private int chargeCount;
        private GraphicsBuffer nearBaseCount;
        private uint[] syncKills = new uint[128];

        // The electric hits younger than ChargeSeconds, newest first: (x, y, radius, age).
        public int CollectChargeHits(Vector4[] into)
        {
            int n = 0;
            for (int i = 0; i < chargeCount && n < into.Length; i++)
            {
                // Walks back from the newest write. Adding MaxChargeHits before the modulo keeps
                // the index non-negative: chargeNext 0 and i 0 give (0 - 1 + 24) % 24 = 23.
                Vector4 hit = chargeHits[(chargeNext - 1 - i + MaxChargeHits) % MaxChargeHits];
                float age = simTime - hit.w;
                // Entries go from newest to oldest, so the first one at least ChargeSeconds old
                // ends the walk; all after it are older.
                if (age >= ChargeSeconds)
                    break;
                // The stored hit time in w is replaced by its age for the renderer.
                into[n++] = new Vector4(hit.x, hit.y, hit.z, age);
            }
            return n;
        }

        private RenderTexture terrainSdf;
        private Vector2 terrainMin, terrainSize;// world bounds at capture
        private float terrainTexel;             // metres per texel
        private GraphicsBuffer pendingKillIds;
        private uint pendingKillId;
        private RenderTexture terrainMaterials;
        private GraphicsBuffer erosionDamage;
        private GraphicsBuffer erosionTiles;
        private Vector2Int erosionTileDims;
        private ErosionParams erosionParams;
        private GraphicsBuffer dummyDamage;
        private GraphicsBuffer dummyTiles;
        private GraphicsBuffer viscDv;
        private GraphicsBuffer dummyViscDv;

        [SerializeField, HideInInspector] private FluidSettings settingsClone;
        [SerializeField, HideInInspector] private FluidSettings settingsSource;

        public const int PoolBlock = 1024;
        public const float PoolGrowth = 1.5f;
        public const float DrainBudgetFixedPoint = 1000f;
        public const float DrainBankSeconds = 0.5f;
        private GraphicsBuffer drainBudgetAdd;
        private GraphicsBuffer drainBudgetCap;
        private int kAddDrainBudgets;
        private const int ScanBlockElems = 1024;
        public const float EffectTailSeconds = 8f;

        public const int BareWildfireJumps = 3;
        public const int MaxWildfireJumps = 15;
        public const int WildJumpShift = 28;

        private ReadbackPool<(int, int, int)> aliveReads;
        private ReadbackPool<(bool, bool, int)> killReads;
        private ReadbackPool<int> contactReads;
        private ReadbackPool<int> beamReads;
        private ReadbackPool<GridRead> gridReads;

        // Counters, credits and readbacks.
        private int volumeCountedCount;
        private int volumeAskedCount;
        public const int ContactsBufferLength = 384;
        private const float VelocityFixedPoint = 1000f;
        public const int DeathCountSlot = 23;
        public const int DeathBase = 24;
        public const int DeathCap = 256;
        /// <summary>
        /// CreditBase + CreditCount equals DamageBase, so the credit and damage ranges sit back to
        /// back in the kill-counter array.
        /// </summary>
        public const int CreditBase = 792;
        public const int CreditCount = 64;
        /// <summary>
        /// The three named credits are the top values under CreditMask.
        /// </summary>
        public const uint CreditFireball = 61u;
        public const uint CreditLightning = 62u;
        public const uint CreditUndertow = 63u;
        public const double DamageUnitsPerHp = 1024d;
        public const int WaterCreditShift = 3;
        public const int FxCreditShift = 12;
        public const uint CreditMask = 63u;
        public const int DamageBase = 856;
        /// <summary>
        /// Leaves 128 entries after DamageBase, twice CreditCount.
        /// </summary>
        private const int KillCounterCount = 984;
        private bool deathsPending;
        private uint deathsSeen;
        public const int RoundHitsSlot = 22;
        private uint[] slotKills;
        private BasePull basePull;
        private GraphicsBuffer basePullBuffer;
        private GraphicsBuffer dummyBasePull;
        private float pendingUndertow;

        public int AliveCount { get; private set; }       // live slots, the pool prefix that is stepped
        public int GpuAliveCount { get; private set; }    // the counters as last read back
        public int GpuWaterCount { get; private set; }
        public int GpuWaterParticles { get; private set; }
        public int FlameKills { get; private set; }
        public int DrainSwallows { get; private set; }
        public int BaseHits { get; private set; }
        public int AbilityKills { get; private set; }
        public uint DeathsLogged { get; private set; }
        public uint RoundHits { get; private set; }

        public int SlotKills(int slot)
        {
            // Returns 0 before the first readback fills slotKills and for any slot outside it.
            return slotKills != null && slot >= 0 && slot < slotKills.Length ? (int)slotKills[slot] : 0;
        }

        // Pulls each drop toward the nearest base texel of the map's cell, until SetBasePullTargets
        // swaps the targets. Null, or a map without base, turns the pull off.
        public void SetBasePull(BasePull pull)
        {
            // A pull whose map has no base is treated like null, which turns the pull off.
            basePull = pull != null && pull.HasBase ? pull : null;
            // The old target buffer is released on every call. With the pull off,
            // SetBasePullTargets then returns early and no buffer is made.
            Release(ref basePullBuffer);
            if (basePull != null)
                SetBasePullTargets(basePull.Nearest);
        }

        // One target per cell of the pull's map.
        public void SetBasePullTargets(Vector2[] targets)
        {
            // Ignored while no pull is set, or for null targets.
            if (basePull == null || targets == null)
                return;
            // Reallocates only when the length changes. Max(1, …) keeps an empty array from asking
            // for a zero-length buffer: 0 targets gives a count of 1.
            if (basePullBuffer == null || basePullBuffer.count != Mathf.Max(1, targets.Length))
            {
                Release(ref basePullBuffer);
                // A stride of two floats matches Vector2.
                basePullBuffer = NewBuffer(Mathf.Max(1, targets.Length), 2 * sizeof(float));
            }
            basePullBuffer.SetData(targets);
        }

        public const int MaxBeams = 16;
        public const int BeamChainSegs = 8;
        public const int BeamChains = 8;
        /// <summary>
        /// BeamChains × BeamChainSegs = 8 × 8, which equals this per-request segment count.
        /// </summary>
        public const int BeamSegsPerRequest = 64;
        private GraphicsBuffer beamReqs;
        private GraphicsBuffer beamSegs;
        private int beamCount;
        private bool beamsPending;
        private int beamTracedCount;
        private int beamAskedCount;

        public Vector4[] BeamSegments { get; private set; }   // BeamSegsPerRequest per request, last read
        public int BeamKeyCount { get; private set; }

        // This frame's beams, traced on the next tick; keys name each request's owner.
        public void SetBeamRequests(BeamRequest[] requests, int count, int[] keys)
        {
            // Clamped like SetBuildables: at most MaxBeams, none for a negative count. Nothing is
            // uploaded here; the staging arrays hold the beams until the tick.
            beamCount = Mathf.Clamp(count, 0, MaxBeams);
            for (int i = 0; i < beamCount; i++)
            {
                beamStaging[i] = requests[i];
                // Missing keys become 0.
                beamKeyStaging[i] = keys != null && i < keys.Length ? keys[i] : 0;
            }
        }

        private bool gridPending;
        public const int GridReadbackFrames = 1;
        public const int GridLapseFrames = 12;
        private int gridRow0;

        /// <summary>
        /// The 0.05 floor keeps cells from collapsing when interactionRadius is zero or tiny;
        /// GridRows divides by this size.
        /// </summary>
        public float CellSize => Mathf.Max(0.05f, settings.interactionRadius);
        public Vector2 GridOrigin => settings.BoundsMin;
        public Vector2Int GridDims => gridDims;
        public uint[] GridCounts { get; private set; }   // water per grid cell, rows outside the last read zeroed
        public int GridVersion { get; private set; }

        // Asks for the grid rows over world y lo..hi on the next readback; asks in a frame add up.
        public void WantGrid(float lo, float hi)
        {
            // Asks are tied to the frame they came in on.
            gridWantFrame = Time.frameCount;
            // Asks widen the range to their union: 2..4 then 3..7 in the same frame leaves 2..7.
            gridWantLo = Mathf.Min(gridWantLo, lo);
            gridWantHi = Mathf.Max(gridWantHi, hi);
        }

        // The first and last grid row over world y lo..hi, clamped to the grid.
        private static Vector2Int GridRows(float lo, float hi, float originY, float cell, int rows)
        {
            // Example: origin 0, cell 0.5, lo 1.2 gives floor(2.4) = row 2, clamped into the grid.
            int r0 = Mathf.Clamp(Mathf.FloorToInt((lo - originY) / cell), 0, rows - 1);
            // r1 is clamped to at least r0, so a hi at or below lo gives a single row: hi 0.3 with
            // r0 2 yields (2,2).
            int r1 = Mathf.Clamp(Mathf.FloorToInt((hi - originY) / cell), r0, rows - 1);
            return new Vector2Int(r0, r1);
        }

        public const float SlipstreamVelocityPerSecond = 0.35f;
        public const float WindPushScale = 0.75f;
        public const float WindDragPerSecond = 0.4f;
        private float slipstreamSeconds;
        public float WildfireBurnSeconds;

        public void SetSkillEffects(float slipstream)
        {
            // Negative durations are stored as 0.
            slipstreamSeconds = Mathf.Max(0f, slipstream);
        }

        public const uint TypeWater = 0u;
        public const uint TypeFlame = 1u;
        public const uint TypeWind = 2u;
        public const uint FlagCannon = 8u;
        public const uint FlagSlipstream = 16u;
        public const uint FlagNapalm = 32u;
        public const uint FlagWildfireEmber = 1024u;
        public const uint FlagSpark = 2048u;
        public const float NapalmPatchSeconds = 3f;
        public const uint FlagRound = 128u;
        public const uint FlagIntake = 256u;
        public const int WaterSaltShift = 9;
        public const uint WaterSaltMask = 15u;

        // Whirlpools.
        public const int MaxWhirlpools = 16;
        public const int EyeMembers = 1;
        public const float EyeReach = 0f;
        public const float EyeHp = 65536f;
        public const float MaxWhirlpoolHp = 65504f;
        public const uint FlagCaught = 8192u;
        public const float MinFlowDrops = 8f;
        private const int WhirlWords = 7;
        private const float WhirlVelFp = 256f;
        private const int WhirlReadEvery = 3;
        private GraphicsBuffer whirlBuffer;
        private GraphicsBuffer whirlCounters;
        private bool whirlTableDirty;
        private uint whirlLive;
        private uint whirlSpawnPending;
        private bool whirlSweep;
        private int whirlSpawns;
        private bool whirlPending;
        private ReadbackPool<WhirlRead> whirlReads;

        // Balls.
        private bool ballsOn;
        private float packedSpacing;
        public const int BallSplitSlotsPerTick = 1024;
        private int bigBallsSeen;
        private int bigBallsLaid;
        private int bigBallsLaidAtRead;

        public bool BallsOn
        {
            get { return ballsOn; }
            set
            {
                // Setting the same value is a no-op, so it doesn't wipe ball sizes.
                if (ballsOn == value)
                    return;
                ballsOn = value;
                // Any toggle zeroes both size buffers, so every slot then reads as water.
                ZeroBallSizes();
            }
        }

        private void ZeroBallSizes()
        {
            // Null buffers are skipped, so this can run before the buffers are allocated.
            if (ballSizes != null)
                ZeroBuffer(ballSizes, ballSizes.count);
            if (ballSizesPong != null)
                ZeroBuffer(ballSizesPong, ballSizesPong.count);
        }

        public GraphicsBuffer BallSizesBuffer
        {
            // Reorder swaps which buffer the home and pong fields refer to, so read this property
            // each time rather than keeping the reference.
            get { return ballSizes; }
        }

        public FluidSettings Settings => settings;
        /// <summary>
        /// Like BallSizesBuffer, these return the current reference, which the reorder swap can
        /// change between ticks.
        /// </summary>
        public GraphicsBuffer PositionsBuffer => positions;
        public GraphicsBuffer VelocitiesBuffer => velocities;
        public GraphicsBuffer FlagsBuffer => flags;
        public GraphicsBuffer EffectDataBuffer => effectData;
        public GraphicsBuffer HpBuffer => hp;
        public GraphicsBuffer HoleHeldBuffer => holeHeld;
        public GraphicsBuffer AliveCounterBuffer => aliveCounter;
        public GraphicsBuffer PressuresBuffer => pressures;
        public GraphicsBuffer CellCountsBuffer => cellCounts;

        public int BallSearchCells
        {
            // With balls on, the neighbour search spans ceil(BallMaxScale) cells, so a scale of
            // 2.3 searches 3 cells; with balls off it spans 1.
            get { return ballsOn ? Mathf.CeilToInt(BallMaxScale) : 1; }
        }

        private float PackedSpacing
        {
            get
            {
                // Uses the same 0.05 floor as CellSize.
                float h = Mathf.Max(0.05f, settings.interactionRadius);
                float rest = settings.restDensity;
                // The spacing is recomputed only when the radius or rest density has changed since
                // the last call.
                if (h != packedH || rest != packedRest)
                {
                    packedH = h;
                    packedRest = rest;
                    packedSpacing = BallMath.PackedSpacing(h, rest);
                }
                return packedSpacing;
            }
        }

        public float BallEdgeMax
        {
            // Example: particleRadius 0.05 with BallMaxScale 3 gives 0.05 × 2 = 0.1; 0 with balls
            // off.
            get { return ballsOn ? settings.particleRadius * (BallMaxScale - 1f) : 0f; }
        }

        public int BallSplits { get; private set; }

        private void PushBallUniforms()
        {
            compute.SetInt(Ids.BallSearch, BallSearchCells);
            // Contact is clamped into 0..1 and split push to at least 0 before they reach the
            // shader.
            compute.SetFloat(Ids.BallContact, Mathf.Clamp01(BallContact));
            compute.SetFloat(Ids.BallPackedSpacing, PackedSpacing);
            compute.SetFloat(Ids.BallHpScale, BallMath.HpScale);
            compute.SetFloat(Ids.BallSplitPush, Mathf.Max(0f, BallSplitPush));
        }

        private bool BigBallsMayLive
        {
            // True if the last readback saw big balls, or if balls have been laid since that read
            // and may not have been counted yet.
            get { return bigBallsSeen > 0 || bigBallsLaid != bigBallsLaidAtRead; }
        }

        private int SplitBalls(int upper)
        {
            // Room for new slots: the least of the per-tick limit, twice the live prefix and the
            // free pool tail, never below 0, and 0 when no big balls can exist. Example: upper 900
            // with maxParticles 1500 gives min(1024, 1800, 600) = 600.
            int budget = BigBallsMayLive
                ? Mathf.Max(0, Mathf.Min(BallSplitSlotsPerTick, 2 * upper, maxParticles - upper))
                : 0;
            // The long sum keeps upper + budget from overflowing int before the pool grows to
            // cover it.
            ReservePoolTo((long)upper + budget);
            // The split passes run over the current prefix only, not the reserved tail.
            int groups = Groups(upper);
            compute.SetInt(Ids.SplitBudget, budget);
            compute.SetFloat(Ids.WildfireBurnSeconds, WildfireBurnSeconds);

            compute.SetBuffer(kBallSplitReserve, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kBallSplitReserve, Ids.SpawnInfo, spawnInfo);
            // A single group reads the alive counter and fills spawnInfo, which the next three
            // dispatches read.
            compute.Dispatch(kBallSplitReserve, 1, 1, 1);

            // Runs per live slot; it writes aliveFlags and spawnInfo and binds hp writable, while
            // flags, ball sizes and effect data are read-only.
            compute.SetBuffer(kBallSplit, Ids.SpawnInfo, spawnInfo);
            compute.SetBuffer(kBallSplit, Ids.AliveFlags, aliveFlags);
            compute.SetBuffer(kBallSplit, Ids.Hp, hp);
            compute.SetBuffer(kBallSplit, Ids.FlagsRO, flags);
            compute.SetBuffer(kBallSplit, Ids.BallSizesRO, ballSizes);
            compute.SetBuffer(kBallSplit, Ids.EffectDataRO, effectData);
            compute.Dispatch(kBallSplit, groups, 1, 1);

            // Reads what the split pass wrote and writes the particle state, ball sizes and kill
            // counters.
            compute.SetBuffer(kBallSplitWrite, Ids.SpawnInfoRO, spawnInfo);
            compute.SetBuffer(kBallSplitWrite, Ids.AliveFlagsRO, aliveFlags);
            compute.SetBuffer(kBallSplitWrite, Ids.Positions, positions);
            compute.SetBuffer(kBallSplitWrite, Ids.PrevPositions, prevPositions);
            compute.SetBuffer(kBallSplitWrite, Ids.Velocities, velocities);
            compute.SetBuffer(kBallSplitWrite, Ids.Hp, hp);
            compute.SetBuffer(kBallSplitWrite, Ids.Flags, flags);
            compute.SetBuffer(kBallSplitWrite, Ids.EffectData, effectData);
            compute.SetBuffer(kBallSplitWrite, Ids.BallSizes, ballSizes);
            compute.SetBuffer(kBallSplitWrite, Ids.KillCounters, killCounters);
            compute.Dispatch(kBallSplitWrite, groups, 1, 1);

            // Only this last single-group pass writes the alive counter, after the slot writes
            // above are dispatched.
            compute.SetBuffer(kBallSplitCommit, Ids.SpawnInfoRO, spawnInfo);
            compute.SetBuffer(kBallSplitCommit, Ids.AliveCounter, aliveCounter);
            compute.Dispatch(kBallSplitCommit, 1, 1, 1);

            // The CPU does not read the GPU count here: AliveCount is raised to cover the whole
            // budget and never lowered in this method, and spawnedTotal grows by the full budget
            // rather than by a count read back.
            int alive = upper + budget;
            AliveCount = Mathf.Max(AliveCount, alive);
            spawnedTotal += budget;
            return alive;
        }

        public void SpawnBallBlock(Vector2 centre, int columns, int rows, int size, Vector2 velocity)
        {
            // Rejects an empty grid and sizes outside 1..BallMath.Smallest.
            if (columns <= 0 || rows <= 0 || size < 1 || size > BallMath.Smallest)
                return;
            if (!ballsOn)
            {
                Debug.LogWarning("FluidSim.SpawnBallBlock: BallsOn is off; no balls laid");
                return;
            }
            // Cell spacing grows with the size's radius scale, so bigger balls are laid further
            // apart.
            float spacing = SpawnSpacing * BallMath.RadiusScale(size);
            // Centres the grid on centre. Example: 3 columns, 2 rows at spacing 0.2 put the first
            // ball at centre - (0.2, 0.1).
            Vector2 origin = centre - new Vector2(columns - 1, rows - 1) * (0.5f * spacing);
            // A result of 0 or less means nothing was queued, so there is no command to patch.
            if (Enqueue(columns * rows, origin, Vector2.one * spacing, rows, velocity,
                    WaterKinds.Hp(WaterKind.Water), WaterKinds.FlagsOf(WaterKind.Water), default(Vector2)) <= 0)
                return;
            // The last pending command is the one just queued; it is copied out, given zero jitter
            // and the ball size, and stored back in place.
            SpawnCmd command = pendingSpawns[pendingSpawns.Count - 1];
            command.jitter = Vector2.zero;
            command.ballSize = size;
            pendingSpawns[pendingSpawns.Count - 1] = command;
        }

        private void LayBalls(int size, int count)
        {
            compute.SetInt(Ids.SpawnBallSize, size);
            // Size 0 lays plain water with hp 1; other sizes take their hp from BallMath.Hp.
            compute.SetFloat(Ids.SpawnBallHp, size == 0 ? 1f : BallMath.Hp(size, 1f));
            compute.SetBuffer(kSpawnBalls, Ids.SpawnInfo, spawnInfo);
            compute.SetBuffer(kSpawnBalls, Ids.BallSizes, ballSizes);
            compute.SetBuffer(kSpawnBalls, Ids.Hp, hp);
            compute.Dispatch(kSpawnBalls, Groups(count), 1, 1);
        }

        public void KillInBox(Rect box)
        {
            // A negative kernel index means the kernel is absent; with nothing alive there is
            // nothing to test.
            if (kKillBox < 0 || AliveCount <= 0)
                return;
            // The Rect is passed as (xMin, yMin, xMax, yMax).
            compute.SetVector(Ids.KillBox, new Vector4(box.xMin, box.yMin, box.xMax, box.yMax));
            compute.SetBuffer(kKillBox, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kKillBox, Ids.FlagsRO, flags);
            compute.SetBuffer(kKillBox, Ids.PositionsRO, positions);
            compute.SetBuffer(kKillBox, Ids.Hp, hp);
            compute.Dispatch(kKillBox, Groups(AliveCount), 1, 1);
            // Marks the kill so runway bookkeeping can react to it.
            runwayCleared = true;
        }

        // Inlets.
        public const int MaxInletPours = 64;
        public const float InletBlockedSeconds = 3f;
        private const int PourStateInts = 8;
        /// <summary>
        /// There is one pour sequence per slot, so sequences and slots share an index.
        /// </summary>
        private const int MaxSequences = MaxInletPours;     // one pour sequence per slot
        private const int PourStateStride = PourStateInts;
        /// <summary>
        /// Indices within a slot's PourStateInts block: budget at 1, spent at 4, open-seen at 6.
        /// </summary>
        private const int StateSpent = 4;
        private const int StateOpenSeen = 6;
        private const int StateBudget = 1;
        private bool grantFresh;
        private int spawnedAtGrant;
        public const uint FlagArriving = 4u;
        public const float RunwayDrive = 6f;
        /// <summary>
        /// MaxInletPours × PourStateInts = 64 × 8 = 512, so the shared counters start right after
        /// the last slot's block.
        /// </summary>
        private const int RunwaySlotIndex = 512;
        private const int SharedTailInts = RunwaySlotIndex;  // shared counters after every slot's state
        public const float MinRateMultiplier = 0.01f;        // the least hp multiplier a pour spawns at
        private GraphicsBuffer runways;
        private GraphicsBuffer inletProbes;
        private GraphicsBuffer runwayDummy;
        private int kClearRunwayCount;
        private int kKillRunway;
        private bool runwayCleared;
        private bool prefillPending;
        private bool prefillLanded;
        private GraphicsBuffer inletStripTarget;
        public const int MaxInletOrbs = 512;
        private GraphicsBuffer inletOrbs;
        private GraphicsBuffer inletSlotAlong;
        private int inletOrbCount;
        private GraphicsBuffer inletSlots;
        private GraphicsBuffer inletSlotStrip;
        private GraphicsBuffer inletSlotRank;
        private GraphicsBuffer inletSlotPour;
        private GraphicsBuffer inletStripAim;
        private GraphicsBuffer inletTickets;
        private GraphicsBuffer inletPourState;
        private GraphicsBuffer inletPourParams;
        private GraphicsBuffer inletPourMix;
        private int inletSlotCount;
        private bool inletLayoutDirty;
        private bool inletPourMapDirty;
        private Vector2Int inletRankedFor;
        private int kInletGrant;
        private int kInletWrite;
        private GraphicsBuffer inletStripAxis;
        private GraphicsBuffer inletSlotClear;
        private bool inletLayoutBalls;
        private bool ballSlotsFreed;
        private bool inletPending;
        private int inletGen;
        private ReadbackPool<InletRead> inletReads;
        public const float MinRunwaySpeed = 1f;
        private int runwayCountBound;

        public bool HasRunways { get; private set; }

        public int RunwayWater { get; private set; }

        private float BallSlotSpacing
        {
            // Ball slots are the drop spacing scaled by the largest ball scale, so they have room
            // for the biggest ball.
            get { return SpawnSpacing * BallMaxScale; }
        }

        private float InletProbeReach
        {
            get
            {
                return InletMath.BallClearance(SpawnSpacing, BallSlotSpacing, 1.38f, BallMath.Weight(1),
                    settings.particleRadius * BallMaxScale);
            }
        }

        private int SlotsIn(int[] strips)
        {
            // Counts slots over the given strip indices. Invalid indices and strips without slots
            // add nothing, and a repeated index counts twice.
            int count = 0;
            if (strips != null)
            {
                foreach (int strip in strips)
                {
                    if (strip >= 0 && strip < inletStrips.Count && inletStrips[strip].slots != null)
                        count += inletStrips[strip].slots.Length;
                }
            }
            return count;
        }

        private void HoldBallSlots()
        {
            if (inletSlotClear == null)
                return;
            // Zeroes every slot's entry and uploads it, undoing FreeBallSlots.
            Array.Clear(ballSlotFree, 0, ballSlotFree.Length);
            inletSlotClear.SetData(ballSlotFree);
            ballSlotsFreed = false;
        }

        private void FreeBallSlots()
        {
            // Does nothing with balls off or when the last upload already freed the slots, which
            // avoids repeat uploads.
            if (!ballsOn || inletSlotClear == null || ballSlotsFreed)
                return;
            // Fills every entry with 1e6, the opposite of the zeros HoldBallSlots writes.
            for (int i = 0; i < ballSlotFree.Length; i++)
                ballSlotFree[i] = 1e6f;
            inletSlotClear.SetData(ballSlotFree);
            ballSlotsFreed = true;
        }

        private void ProbeInletBalls(GraphicsBuffer starts)
        {
            // Probes only with balls on, cell starts given, slot buffers present, at least one
            // slot, the kernel present and a pour active.
            if (!ballsOn || starts == null || inletSlotClear == null || inletSlotCount == 0
                || kInletBallProbe < 0 || !AnyPour())
                return;
            compute.SetInt(Ids.InletSlotCount, inletSlotCount);
            compute.SetFloat(Ids.InletProbeReach, InletProbeReach);
            compute.SetBuffer(kInletBallProbe, Ids.InletSlots, inletSlots);
            compute.SetBuffer(kInletBallProbe, Ids.InletSlotStrip, inletSlotStrip);
            compute.SetBuffer(kInletBallProbe, Ids.InletStripAxis, inletStripAxis);
            compute.SetBuffer(kInletBallProbe, Ids.InletSlotClear, inletSlotClear);
            compute.SetBuffer(kInletBallProbe, Ids.FlagsRO, flags);
            compute.SetBuffer(kInletBallProbe, Ids.PositionsRO, positions);
            compute.SetBuffer(kInletBallProbe, Ids.CellCountsRO, cellCounts);
            compute.SetBuffer(kInletBallProbe, Ids.CellStartsRO, starts);
            // One thread per inlet slot checks nearby cells through the cell counts and starts and
            // writes that slot's clearance.
            compute.Dispatch(kInletBallProbe, Groups(inletSlotCount), 1, 1);
            // The probe overwrites the clearances, so FreeBallSlots must be allowed to upload
            // again.
            ballSlotsFreed = false;
        }

        public int AddInletStrip(Vector2 center, Vector2 size, Vector2 face, Vector2 aim)
        {
            // A default Rect has zero width, so strips added this way never get a runway.
            return AddInletStrip(center, size, face, aim, default(Rect), 0f);
        }

        public int AddInletStrip(Vector2 center, Vector2 size, Vector2 face, Vector2 aim, Rect map, float runwayLength)
        {
            // Drop probes are spaced at SpawnSpacing across the strip; the slots start out the
            // same as the probes.
            Vector2[] dropProbes = InletMath.StripSlots(center, size, face, SpawnSpacing);
            float ballStep = BallSlotSpacing;
            InletStrip strip = new InletStrip
            {
                dropProbes = dropProbes,
                dropSlots = dropProbes,
                ballProbes = InletMath.StripSlots(center, size, face, ballStep),
                ballStep = InletMath.SlotStep(size, face, ballStep),
                axis = RunwayAxis(face),
                aim = aim.sqrMagnitude > 1e-8f ? aim.normalized : Vector2.zero,
                face = face,
            };
            strip.ballSlots = strip.ballProbes;
            Rect runway;
            // A runway is built only for a map with positive width and when TryRunway succeeds;
            // the slots then move onto the runway at drop and ball spacing.
            if (map.width > 0f && InletMath.TryRunway(center, size, face, map, runwayLength, out runway))
            {
                strip.hasRunway = true;
                strip.runway = runway;
                strip.dropSlots = InletMath.RunwaySlots(runway, face, SpawnSpacing);
                strip.ballSlots = InletMath.RunwaySlots(runway, face, ballStep);
                // Stays true until ClearInlets, even if later strips have no runway.
                HasRunways = true;
            }
            float dropWidth;
            // Offsets for both layouts are kept so UseLayout can switch between them.
            strip.dropAlong = AcrossOffsets(strip.dropSlots, face, out dropWidth);
            float ballWidth;
            strip.ballAlong = AcrossOffsets(strip.ballSlots, face, out ballWidth);
            strip.UseLayout(ballsOn);
            // Each strip's orbs are seeded from its index and sized by the drop layout's width.
            strip.orbs = new PourOrbs((uint)inletStrips.Count * 0x9E3779B1u + 20973u, dropWidth);
            inletStrips.Add(strip);
            riftMouths.Add(new Rect(center - size * 0.5f, size));
            inletLayoutDirty = true;
            // The returned index is the one pours list in strips and SlotsIn checks.
            return inletStrips.Count - 1;
        }

        private float[] AcrossOffsets(Vector2[] slots, Vector2 face, out float width)
        {
            // A mostly horizontal face measures offsets along y, otherwise along x.
            bool horizontal = Mathf.Abs(face.x) >= Mathf.Abs(face.y);
            float[] along = new float[slots.Length];
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = 0; i < slots.Length; i++)
            {
                along[i] = horizontal ? slots[i].y : slots[i].x;
                min = Mathf.Min(min, along[i]);
                max = Mathf.Max(max, along[i]);
            }
            // Offsets are centred on the midpoint: slots at y 1.0, 1.2 and 1.4 give -0.2, 0 and
            // 0.2.
            float mid = (min + max) * 0.5f;
            for (int i = 0; i < along.Length; i++)
                along[i] -= mid;
            // Continuing that example, the step is 0.2 and the width 0.4 + 0.2 = 0.6. A single
            // slot has width SpawnSpacing, and an empty array returns no offsets and width
            // SpawnSpacing.
            float step = slots.Length > 1 ? (max - min) / (slots.Length - 1) : SpawnSpacing;
            width = slots.Length != 0 ? max - min + step : SpawnSpacing;
            return along;
        }

        public IReadOnlyList<Rect> RiftMouths
        {
            get { return riftMouths; }
        }

        public static bool NearMouth(IReadOnlyList<Rect> mouths, Vector2 p, float margin)
        {
            // No mouths means nothing is near.
            if (mouths == null)
                return false;
            for (int i = 0; i < mouths.Count; i++)
            {
                Rect mouth = mouths[i];
                // Distance from p to the rectangle per axis, 0 inside it. Example: a mouth
                // spanning x 0..2 with p.x 3 gives dx 1.
                float dx = Mathf.Max(0f, Mathf.Max(mouth.xMin - p.x, p.x - mouth.xMax));
                float dy = Mathf.Max(0f, Mathf.Max(mouth.yMin - p.y, p.y - mouth.yMax));
                // Squared distances avoid a square root. The test is inclusive, so a point exactly
                // margin away counts.
                if (dx * dx + dy * dy <= margin * margin)
                    return true;
            }
            return false;
        }

        public void ClearInlets()
        {
            // Pours stop first, while the strips they name still exist.
            StopAllPours();
            inletStrips.Clear();
            riftMouths.Clear();
            inletLayoutDirty = true;
            HasRunways = false;
            RunwayWater = 0;
            // Pushes a runway count of 0 now that HasRunways is false.
            PushRunwayUniforms();
        }

        private Rect ShaderBox(InletStrip st)
        {
            Rect box = InletMath.SdfBox(st.runway, st.face);
            // The box reaches 2 units back against the runway direction and particleRadius out to
            // each side. Example: axis (1,0) moves xMin left by 2 and widens y by the radius both
            // ways.
            float back = 2f;
            float side = Mathf.Max(0f, settings.particleRadius);
            Vector2 axis = RunwayAxis(st.face);
            if (axis.x != 0f)
            {
                if (axis.x > 0f)
                    box.xMin -= back;
                else
                    box.xMax += back;
                box.yMin -= side;
                box.yMax += side;
            }
            else
            {
                if (axis.y > 0f)
                    box.yMin -= back;
                else
                    box.yMax += back;
                box.xMin -= side;
                box.xMax += side;
            }
            return box;
        }

        private static Vector2 RunwayAxis(Vector2 face)
        {
            // Snaps face to its dominant axis, with ties going to x and a zero x read as +1: face
            // (0.3, -0.8) gives (0, -1), and (0, 0) gives (1, 0).
            if (Mathf.Abs(face.x) >= Mathf.Abs(face.y))
                return new Vector2(Mathf.Sign(face.x == 0f ? 1f : face.x), 0f);
            return new Vector2(0f, Mathf.Sign(face.y));
        }

        private void PushRunwayUniforms()
        {
            // runwayTable holds two entries per strip, as StartPour's index strip * 2 + 1 shows,
            // so half its length is the strip count. It is set before the compute null check so
            // the bound stays current either way.
            runwayCountBound = HasRunways && runways != null ? runwayTable.Length / 2 : 0;
            if (compute == null)
                return;
            compute.SetInt(Ids.RunwayCount, runwayCountBound);
            compute.SetFloat(Ids.RunwayDrive, RunwayDrive);
            if (settings != null)
                compute.SetFloat(Ids.RunwayAccel, Mathf.Max(0f, settings.runwayAccel));
        }

        public bool StartPour(InletPour pour)
        {
            // A pour that names no strips can't start.
            if (pour.strips == null || pour.strips.Length == 0)
                return false;
            int freeSlot = -1;
            // If a pour with the same opening is already active, the call returns true and changes
            // nothing; otherwise the first free slot is taken.
            for (int i = 0; i < MaxInletPours; i++)
            {
                if (pourSlots[i] != null && pourSlots[i].def.opening == pour.opening)
                    return true;
                if (freeSlot < 0 && pourSlots[i] == null)
                    freeSlot = i;
            }
            // All MaxInletPours slots are busy.
            if (freeSlot < 0)
                return false;

            ActivePour active = new ActivePour { def = pour, lastRead = simTime };
            pourSlots[freeSlot] = active;
            // Buffers must exist before the runway table and pour state are uploaded below.
            EnsureInletBuffers();
            active.slotCount = SlotsIn(pour.strips);
            foreach (int strip in pour.strips)
            {
                // Each runway strip of the pour gets the pour's speed in the z of its second table
                // entry, at least MinRunwaySpeed: a speed of 0.4 is stored as 1.
                if (strip >= 0 && strip < inletStrips.Count && inletStrips[strip].hasRunway
                    && strip * 2 + 1 < runwayTable.Length)
                    runwayTable[strip * 2 + 1].z = Mathf.Max(pour.speed, MinRunwaySpeed);
            }
            // The whole table is uploaded, but only if the runway buffer exists.
            runways?.SetData(runwayTable);

            int prefilled = pour.prefillRunway ? PrefillRunways(pour) : 0;
            // The staging block is cleared so fields this call doesn't set start at 0.
            Array.Clear(pourStateStaging, 0, PourStateInts);
            // Prefilled drops count as spent: a budget of 500 with 120 prefilled leaves 380, never
            // below 0.
            pourStateStaging[StateBudget] = Mathf.Max(0, pour.budget - prefilled);
            pourStateStaging[StateSpent] = prefilled;
            // Each slot owns PourStateInts ints, so slot 3 writes at offset 24.
            inletPourState.SetData(pourStateStaging, 0, freeSlot * PourStateInts, PourStateInts);
            grantFresh = false;
            active.spent = prefilled;
            if (prefilled > 0)
                prefillPending = true;
            // Ball slots are held when a pour starts.
            if (ballsOn)
                HoldBallSlots();
            RunwayWater += prefilled;
            inletPourMapDirty = true;
            // Bumping the generation marks inlet state from before this pour as out of date.
            inletGen++;
            return true;
        }
    } // FluidSim
} // WaterTD.Fluid
