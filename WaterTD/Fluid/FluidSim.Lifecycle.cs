/*
 * Runs the lifecycle of a GPU particle fluid simulation and the synchronous census reads made from
 * the CPU. OnEnable finds every compute kernel and allocates the particle pool and its ping-pong
 * twins at a starting capacity, sized from the level's first pour. It then sizes the spatial grid
 * from the current bounds. OnDisable releases the same buffers, and ResizeBounds cycles the
 * component so that the two run again against a cloned settings asset. Each Update runs a capped
 * number of fixed steps and then polls pending readbacks. The spawn helpers turn pour rectangles
 * into spawn commands, limited by pool headroom and an ordnance reserve. The pool grows in
 * 1024-agent blocks toward the cap.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterTD.Fluid
{
    public partial class FluidSim : MonoBehaviour, ICreditCounters
    {
        /// <summary>
        /// True only when the device has both compute shaders and AsyncGPUReadback; OnEnable checks
        /// it before touching any kernel or buffer.
        /// </summary>
        public static bool GpuSupported => SystemInfo.supportsComputeShaders && SystemInfo.supportsAsyncGPUReadback;

        /// <summary>Set when this device cannot run the sim; it stays disabled.</summary>
        public bool Unsupported { get; private set; }

        /// <summary>
        /// Reads compute and settings, so Configure must have set both before the component is
        /// enabled. Every buffer is sized here, and ResizeBounds relies on this by toggling enabled
        /// to rebuild them.
        /// </summary>
        private void OnEnable()
        {
            // No compute shaders, or no AsyncGPUReadback support, means the sim cannot run and every readback
            // would fail.
            if (!GpuSupported)
            {
                Unsupported = true;
                Debug.LogError("WaterTD needs compute shaders and async GPU readback; this GPU has neither or one. The sim will not run.");
                // Disabling inside OnEnable runs OnDisable, which releases nothing harmful because
                // every buffer is still null and Release ignores nulls.
                enabled = false;
                return;
            }

            // Each kernel index is looked up by name once; later code dispatches only through
            // these cached indices.
            kClear = compute.FindKernel("ClearGrid");
            kBin = compute.FindKernel("BinCount");
            kScanBlocks = compute.FindKernel("ScanBlocks");
            kScanSums = compute.FindKernel("ScanSums");
            kScanAdd = compute.FindKernel("ScanAddOffsets");
            kReorder = compute.FindKernel("Reorder");
            kReorderCold = compute.FindKernel("ReorderCold");
            kVisc = compute.FindKernel("Viscosity");
            kDensity = compute.FindKernel("DensityPressure");
            kDisplace = compute.FindKernel("Displace");
            kFinal = compute.FindKernel("Finalize");
            kReorderPredict = compute.FindKernel("ReorderPredict");
            kDensityVisc = compute.FindKernel("DensityVisc");
            kSpawn = compute.FindKernel("Spawn");
            kSpawnReserve = compute.FindKernel("SpawnReserve");
            kEmit = compute.FindKernel("Emit");
            kEffectInteract = compute.FindKernel("EffectInteract");
            kApplyBuildables = compute.FindKernel("ApplyBuildables");
            kBlast = compute.FindKernel("ApplyBlasts");
            kScatterSurges = compute.FindKernel("ScatterSurges");
            kClearContacts = compute.FindKernel("ClearContacts");
            kAddDrainBudgets = compute.FindKernel("AddDrainBudgets");
            kClearWaterCount = compute.FindKernel("ClearWaterCount");
            kCountWater = compute.FindKernel("CountWater");
            kMarkAlive = compute.FindKernel("MarkAlive");
            kCompactHoles = compute.FindKernel("CompactHoles");
            kCompactMove = compute.FindKernel("CompactMove");
            kHoleHeld = compute.FindKernel("HoleHeld");
            kCompactMoveBalls = compute.FindKernel("CompactMoveBalls");
            kKillBox = compute.FindKernel("KillBox");
            kSpawnBalls = compute.FindKernel("SpawnBalls");
            kBallSplitReserve = compute.FindKernel("BallSplitReserve");
            kBallSplit = compute.FindKernel("BallSplit");
            kBallSplitWrite = compute.FindKernel("BallSplitWrite");
            kBallSplitCommit = compute.FindKernel("BallSplitCommit");
            kTraceBeams = compute.FindKernel("TraceBeams");
            kClearTileMask = compute.FindKernel("ClearTileMask");
            kMarkProjectiles = compute.FindKernel("MarkProjectiles");
            kBinVolumes = compute.FindKernel("BinVolumes");
            kCheckCulls = compute.FindKernel("CheckCulls");
            kKillInRegion = compute.FindKernel("KillInRegion");
            kMarkEffects = compute.FindKernel("MarkEffects");
            kCheckEffectCulls = compute.FindKernel("CheckEffectCulls");
            kCountNearBase = compute.FindKernel("CountNearBase");
            kClearWaterCells = compute.FindKernel("ClearWaterCells");
            kBinWater = compute.FindKernel("BinWater");
            kGrowCopy1 = compute.FindKernel("GrowCopy1");
            kGrowCopy2 = compute.FindKernel("GrowCopy2");
            kGrowCopy4 = compute.FindKernel("GrowCopy4");

            // The pool cap is never below 1024, whatever the settings ask for.
            maxParticles = Mathf.Max(1024, settings.maxParticles);
            // Start at the level's own pour rather than at the global cap; the pool grows toward the cap
            // only once a request needs that room.
            capacity = InitialCapacityFor(maxParticles, settings.initialParticles);
            // PoolGrows counts growths since this enable, so it restarts at zero on every
            // re-enable, ResizeBounds included.
            PoolGrows = 0;
            positions = NewBuffer(capacity, sizeof(float) * 2);
            prevPositions = NewBuffer(capacity, sizeof(float) * 2);
            velocities = NewBuffer(capacity, sizeof(float) * 2);
            pressures = NewBuffer(capacity, sizeof(float) * 2);
            // The ping-pong twins are sized with the live buffers.
            hp = NewBuffer(capacity, sizeof(float));
            positionsPong = NewBuffer(capacity, sizeof(float) * 2);
            velocitiesPong = NewBuffer(capacity, sizeof(float) * 2);
            hpPong = NewBuffer(capacity, sizeof(float));
            // 4 B per agent; the pair is zeroed together.
            holeHeld = NewBuffer(capacity, sizeof(uint));
            holeHeldPong = NewBuffer(capacity, sizeof(uint));
            // NewBuffer makes no promise about the initial contents, so the held-state and size
            // pairs are written to zero explicitly. Other buffers such as flags are not zeroed
            // here.
            ZeroBuffer(holeHeld, capacity);
            ZeroBuffer(holeHeldPong, capacity);
            heldLive = false;
            // Per-agent size, kept in its own buffers rather than folded into `flags`.
            ballSizes = NewBuffer(capacity, sizeof(uint));
            ballSizesPong = NewBuffer(capacity, sizeof(uint));
            ZeroBuffer(ballSizes, capacity);
            ZeroBuffer(ballSizesPong, capacity);
            flags = NewBuffer(capacity, sizeof(uint));
            flagsPong = NewBuffer(capacity, sizeof(uint));
            // Per-agent effect state, parallel to flags.
            effectData = NewBuffer(capacity, sizeof(float) * 4);
            effectDataPong = NewBuffer(capacity, sizeof(float) * 4);
            sortHome = NewBuffer(capacity, sizeof(uint));
            sortHomePong = NewBuffer(capacity, sizeof(uint));
            localOffsets = NewBuffer(capacity, sizeof(uint));
            aliveFlags = NewBuffer(capacity, sizeof(uint));
            compactMap = NewBuffer(capacity, sizeof(uint));
            // The four-word alive counter starts at zero. ReadEndNow takes element 1 of it as the
            // water count.
            aliveCounter = NewBuffer(4, sizeof(uint));
            aliveCounter.SetData(new uint[4]);
            spawnInfo = NewBuffer(2, sizeof(uint));
            killCounters = NewBuffer(KillCounterCount, sizeof(uint));
            killCounters.SetData(new uint[KillCounterCount]);
            volumeContacts = NewBuffer(ContactsBufferLength, sizeof(uint));
            volumeContacts.SetData(new uint[ContactsBufferLength]);
            // The beam request buffer uses a 32-byte stride, and the segment buffer holds 1024
            // Vector4 entries of 16 bytes each, written to zero.
            beamReqs = NewBuffer(MaxBeams, 32);
            beamSegs = NewBuffer(1024, 16);
            beamSegs.SetData(new Vector4[1024]);
            drainBudgets = NewBuffer(MaxSlots, sizeof(uint));
            drainBudgets.SetData(new uint[MaxSlots]);
            drainBudgetAdd = NewBuffer(MaxSlots, sizeof(uint));
            drainBudgetCap = NewBuffer(MaxSlots, sizeof(uint));
            // The one-element dummies give kernel slots a valid binding when the real buffer does
            // not exist.
            dummyDamage = NewBuffer(1, sizeof(uint));
            dummyTiles = NewBuffer(1, sizeof(uint));
            dummyBasePull = NewBuffer(1, sizeof(float) * 2);
            dummyViscDv = NewBuffer(1, sizeof(float) * 2);
            volumesBuffer = NewBuffer(MaxVolumes, VolumeStride);
            blastsBuffer = NewBuffer(MaxBlasts, BlastStride);
            surgesBuffer = NewBuffer(MaxSurgeCells, SurgeStride);
            volumeCount = 0;
            // Whirlpool and counter state is set up before EnsureGrid, which builds the grid,
            // tile, scan and surge buffers from the current bounds.
            InitWhirlpools();
            ResetCounters();
            accumulator = 0f;
            EnsureGrid();
        }

        /// <summary>
        /// Returns every CPU-side count and readback flag to its starting state. Callers are
        /// OnEnable and ResetParticles. GPU buffers are left alone; ResetParticles clears those
        /// separately.
        /// </summary>
        private void ResetCounters()
        {
            // Orphans every readback still in flight; the writes below cover the rest.
            resetGeneration++;
            alivePending = killsPending = contactsPending = false;
            beamsPending = false;
            gridPending = deathsPending = false;
            AliveCount = 0;
            GpuAliveCount = 0;
            GpuWaterCount = 0;
            GpuWaterParticles = 0;
            FlameKills = DrainSwallows = AbilityKills = BaseHits = BallSplits = 0;
            bigBallsSeen = bigBallsLaidAtRead = bigBallsLaid = 0;
            spawnedTotal = spawnedAtRequest = 0;
            grantFresh = false;
            deathsSeen = 0;
            deaths.Clear();
            // slotKills is created lazily by ApplyKillCounters, so it can still be null on the
            // first reset.
            if (slotKills != null)
                Array.Clear(slotKills, 0, slotKills.Length);
            Array.Clear(creditKills, 0, CreditCount);
            Array.Clear(creditDamage, 0, CreditCount);
            if (VolumeContacts != null)
                Array.Clear(VolumeContacts, 0, VolumeContacts.Length);
            VolumeKeyCount = 0;
            // The version bump marks the cleared table as the current one.
            if (GridCounts != null)
                Array.Clear(GridCounts, 0, GridCounts.Length);
            GridVersion++;
            if (BeamSegments != null)
                Array.Clear(BeamSegments, 0, BeamSegments.Length);
            BeamKeyCount = 0;
            beamAskedCount = beamTracedCount = 0;
        }

        /// <summary>Counts the water near the base right now, waiting on the GPU. Zero when the census could
        /// not run or the readback failed.</summary>
        public int CountWaterNearBaseNow(float band)
        {
            // Blocks the calling thread until the GPU finishes the census. A dispatch that never
            // ran and a failed readback both return 0, so callers cannot tell "no water" from "no
            // answer".
            if (!DispatchCountNearBase(band)) return 0;
            var req = AsyncGPUReadback.Request(nearBaseCount);
            req.WaitForCompletion();
            if (req.hasError) return 0;
            // Element 0 of the one-word buffer holds the count accumulated by the CountNearBase
            // kernel.
            return (int)req.GetData<uint>()[0];
        }

        /// <summary>Dispatches the near-base census. False when the device is not ready (no compute, sim
        /// reset, no terrain to read); the caller issued nothing.</summary>
        private bool DispatchCountNearBase(float band)
        {
            // These null checks return false after OnDisable, because Release nulls each field,
            // and before terrain materials have been set.
            if (compute == null || aliveCounter == null || hp == null || terrainMaterials == null)
                return false;
            // The counter buffer is created on first use and released by OnDisable, so the first
            // census after each enable creates it again.
            if (nearBaseCount == null) nearBaseCount = NewBuffer(1, sizeof(uint));
            // The counter is reset to zero before each dispatch, so the result covers this census
            // only. A negative band is clamped to 0.
            nearBaseCount.SetData(new uint[1]);
            compute.SetFloat(Ids.BaseContactBand, Mathf.Max(0f, band));
            compute.SetBuffer(kCountNearBase, Ids.NearBaseCount, nearBaseCount);
            compute.SetBuffer(kCountNearBase, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kCountNearBase, Ids.Hp, hp);
            compute.SetBuffer(kCountNearBase, Ids.FlagsRO, flags);
            compute.SetBuffer(kCountNearBase, Ids.PositionsRO, positions);
            compute.SetTexture(kCountNearBase, Ids.TerrainMaterials, terrainMaterials);
            // Falls back to black when no SDF is set.
            compute.SetTexture(kCountNearBase, Ids.TerrainSdf, terrainSdf != null ? terrainSdf : Texture2D.blackTexture);
            // Bound to a dummy when no runway layer is live, so the slot is never left unbound.
            compute.SetBuffer(kCountNearBase, Ids.Runways, runways ?? RunwayDummy());
            compute.SetBuffer(kCountNearBase, Ids.BallSizesRO, ballSizes);
            // The thread groups span the whole pool capacity rather than AliveCount. The kernel
            // receives aliveCounter read-only alongside it.
            compute.Dispatch(kCountNearBase, Groups(capacity), 1, 1);
            return true;
        }

        /// <summary>One census at the end of a level: the kill counters, and when the level was won the water
        /// count and the water near the base, read together in one wait.</summary>
        public EndCounts ReadEndNow(bool won, float band)
        {
            // Fields of EndCounts stay at their defaults for any part that was not asked for or
            // that failed, for example waterOk stays false when the alive read errored.
            var c = new EndCounts();
            // A same-tick synchronous read can serve the kills here instead of issuing another GPU readback.
            bool kSync = syncKills != null && syncKillsTick == tickIndex && syncKillsGen == resetGeneration;
            // The kill counters are read from the GPU only when no valid snapshot exists for this
            // tick and generation. The water and near-base reads happen only for a won level.
            bool kAsk = killCounters != null && !kSync;
            bool aAsk = won && aliveCounter != null;
            AsyncGPUReadbackRequest kReq = default;
            AsyncGPUReadbackRequest aReq = default;
            AsyncGPUReadbackRequest nReq = default;
            if (kAsk) kReq = AsyncGPUReadback.Request(killCounters);
            if (aAsk) aReq = AsyncGPUReadback.Request(aliveCounter);
            // The near-base census, in the same wait.
            bool nDispatched = won && DispatchCountNearBase(band);
            if (nDispatched) nReq = AsyncGPUReadback.Request(nearBaseCount);
            // Waits first on the latest request issued. The kill and alive requests are still
            // waited on individually below, so each one is complete before its data is read.
            if (nDispatched) nReq.WaitForCompletion();
            else if (aAsk) aReq.WaitForCompletion();
            if (kAsk)
            {
                kReq.WaitForCompletion();
                if (!kReq.hasError)
                    StoreSyncKills(kReq.GetData<uint>());
            }
            else if (kSync)
                ApplyKillCounters(syncKills);
            if (aAsk)
            {
                aReq.WaitForCompletion();
                if (!aReq.hasError)
                {
                    NativeArray<uint> ad = aReq.GetData<uint>();
                    // A buffer shorter than two words leaves water at 0 with waterOk false.
                    if (ad.Length > 1) { c.water = (int)ad[1]; c.waterOk = true; }
                }
            }
            // Left zero when no census ran.
            if (nDispatched && !nReq.hasError)
            {
                // nearBase is written only when the census was dispatched and its readback
                // succeeded; otherwise it stays 0.
                NativeArray<uint> nd = nReq.GetData<uint>(0);
                c.nearBase = (int)nd[0];
            }
            return c;
        }

        /// <summary>
        /// Reads the kill counters now, reusing a synchronous read already taken this tick.
        /// </summary>
        public void RefreshCountersNow()
        {
            // Does nothing after OnDisable, since killCounters is then null.
            if (killCounters == null) return;
            // A same-tick synchronous read already holds exactly these counters: no second readback.
            if (syncKills != null && syncKillsTick == tickIndex && syncKillsGen == resetGeneration)
            {
                ApplyKillCounters(syncKills);
                return;
            }
            var req = AsyncGPUReadback.Request(killCounters);
            req.WaitForCompletion();
            // On a failed readback the published counters keep their previous values and no
            // snapshot is stored.
            if (req.hasError)
                return;
            StoreSyncKills(req.GetData<uint>());
        }

        /// <summary>
        /// Copies the readback into a managed array so it outlives the NativeArray. The array is
        /// reallocated only when the length changes. The snapshot is stamped with the current tick
        /// and generation and then published.
        /// </summary>
        private void StoreSyncKills(NativeArray<uint> data)
        {
            if (syncKills == null || syncKills.Length != data.Length)
                syncKills = new uint[data.Length];
            data.CopyTo(syncKills);
            syncKillsTick = tickIndex;
            syncKillsGen = resetGeneration;
            ApplyKillCounters(syncKills);
        }

        /// <summary>Publishes one kill snapshot: the kill splits, the per-slot kills and the credit
        /// tables.</summary>
        private void ApplyKillCounters(NativeArray<uint> data)
        {
            ApplyKillCounters(data.AsReadOnlySpan());
        }

        /// <summary>
        /// Counter layout: words 0 to 3 are the flame, drain, base-hit and ability totals, and word
        /// 20 is ball splits. The per-slot kills start at word 4. The credit kills start at
        /// CreditBase, and the credit damage sits at DamageBase as low/high word pairs. Each loop
        /// stops at data.Length, so entries beyond a short snapshot keep their old values.
        /// </summary>
        private void ApplyKillCounters(ReadOnlySpan<uint> data)
        {
            FlameKills = (int)data[0];
            DrainSwallows = (int)data[1];
            BaseHits = (int)data[2];
            AbilityKills = (int)data[3];
            BallSplits = (int)data[20];
            if (slotKills == null) slotKills = new uint[MaxSlots];
            for (int i = 0; i < MaxSlots && 4 + i < data.Length; i++)
                slotKills[i] = data[4 + i];
            for (int i = 0; i < CreditCount && CreditBase + i < data.Length; i++)
                creditKills[i] = data[CreditBase + i];
            for (int i = 0; i < CreditCount && DamageBase + 2 * i + 1 < data.Length; i++)
                creditDamage[i] = data[DamageBase + 2 * i] | ((ulong)data[DamageBase + 2 * i + 1] << 32);
        }

        /// <summary>
        /// Only stores the SDF texture and its world mapping. An SDF that is never set falls back
        /// to a black texture in the near-base census.
        /// </summary>
        public void SetTerrainSdf(RenderTexture sdf, Vector2 minWS, Vector2 sizeWS, float texelSizeWS)
        {
            terrainSdf = sdf;
            terrainMin = minWS;
            terrainSize = sizeWS;
            terrainTexel = texelSizeWS;
        }

        /// <summary>
        /// Mirrors OnEnable and also frees the buffers created lazily elsewhere, such as the grid,
        /// scan, tile, surge and near-base buffers. Zeroing gridCapacity and capacity makes the
        /// next EnsureGrid and allocation start from scratch.
        /// </summary>
        private void OnDisable()
        {
            Release(ref positions);
            Release(ref prevPositions);
            Release(ref velocities);
            Release(ref pressures);
            Release(ref hp);
            Release(ref positionsPong);
            Release(ref velocitiesPong);
            Release(ref hpPong);
            Release(ref holeHeld);
            Release(ref holeHeldPong);
            Release(ref ballSizes);
            Release(ref ballSizesPong);
            Release(ref flags);
            Release(ref flagsPong);
            Release(ref effectData);
            Release(ref effectDataPong);
            Release(ref sortHome);
            Release(ref sortHomePong);
            Release(ref localOffsets);
            Release(ref cellCounts);
            Release(ref waterCells);
            Release(ref scanA);
            Release(ref scanB);
            Release(ref scanC);
            Release(ref scanD);
            Release(ref aliveCounter);
            Release(ref spawnInfo);
            Release(ref killCounters);
            Release(ref volumeContacts);
            Release(ref drainBudgets);
            Release(ref drainBudgetAdd);
            Release(ref drainBudgetCap);
            Release(ref aliveFlags);
            Release(ref compactMap);
            ReleaseInlets();
            ReleaseWhirlpoolBuffers();
            Release(ref dummyDamage);
            Release(ref dummyTiles);
            Release(ref dummyBasePull);
            Release(ref basePullBuffer);
            Release(ref dummyViscDv);
            Release(ref viscDv);
            Release(ref volumesBuffer);
            Release(ref blastsBuffer);
            Release(ref surgesBuffer);
            Release(ref surgeMap);
            Release(ref projTiles);
            Release(ref volTiles);
            Release(ref cullCounts);
            Release(ref effectTiles);
            Release(ref fxNear);
            Release(ref beamReqs);
            Release(ref beamSegs);
            Release(ref nearBaseCount);
            // Buffers retired by a pool growth are freed here as well as at the start of Update.
            ReleaseRetired();
            gridCapacity = scanCapacity = 0;
            capacity = 0;
        }

        private void OnDestroy()
        {
            // Playing on a level edits a clone of its settings (see ApplyLevelBounds), which otherwise lives
            // in the scene until that scene unloads and leaks across a reload.
            if (settingsClone != null)
            {
                // Restoring settings to the source asset leaves the component pointing at a live
                // object once the clone is destroyed.
                UnityEngine.Object.Destroy(settingsClone);
                settingsClone = null;
                settings = settingsSource;
            }
        }

        /// <summary>
        /// Writes count zero words through a temporary native array that is disposed at the end of
        /// the method. The array's zero contents are what clear the buffer.
        /// </summary>
        private static void ZeroBuffer(GraphicsBuffer buffer, int count)
        {
            using var a = new NativeArray<uint>(count, Allocator.Persistent);
            buffer.SetData(a);
        }

        private static GraphicsBuffer NewBuffer(int count, int stride) =>
            new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, stride);

        /// <summary>
        /// Null-safe, and sets the field to null so that later null checks see the buffer as gone.
        /// </summary>
        private static void Release(ref GraphicsBuffer b) { b?.Release(); b = null; }

        private void Update()
        {
            using (SimStage.Update.Auto())
            {
            // Retired buffers are freed at the start of the next frame rather than at the moment
            // they are retired.
            if (retired.Count > 0) ReleaseRetired();
            // The step size never exceeds 0.1 s, because simHz is floored at 10.
            float dt = 1f / Mathf.Max(10f, settings.simHz);
            // Up to one step per unit of time scale a frame (at most three), with the accumulator clamped to
            // one step of headroom beyond that, so a slow frame cannot spiral.
            int maxSteps = Mathf.Clamp(Mathf.CeilToInt(Time.timeScale), 1, 3);
            // With simHz 60, dt is about 0.0167. At timeScale 2, maxSteps is 2 and the accumulator
            // caps at 0.05. A 0.1 s frame therefore runs two steps and carries about 0.0167 into
            // the next frame instead of the full backlog.
            accumulator = Mathf.Min(accumulator + Time.deltaTime, dt * (maxSteps + 1));
            SimDeltaThisFrame = 0f;
            for (int i = 0; i < maxSteps && accumulator >= dt; i++)
            {
                accumulator -= dt;
                Step(dt);
                SimDeltaThisFrame += dt;
            }

            using (SimStage.Readback.Auto())
            PollReadback();
            }
        }

        /// <summary>
        /// Only records the request. A second call before ProcessKills runs replaces the first, so
        /// only the last region id is applied.
        /// </summary>
        public void KillInRegion(GraphicsBuffer ids, uint id)
        {
            pendingKillIds = ids;
            pendingKillId = id;
        }

        private void ProcessKills()
        {
            // The pending request is taken and cleared before validation, so a rejected request is
            // dropped rather than retried on a later call.
            GraphicsBuffer ids = pendingKillIds;
            pendingKillIds = null;
            if (ids == null || !ids.IsValid() || AliveCount <= 0 || terrainMaterials == null)
                return;
            BindParticles(kKillInRegion);
            compute.SetBuffer(kKillInRegion, Ids.KillIds, ids);
            compute.SetInt(Ids.KillId, (int)pendingKillId);
            // Unlike the near-base census, this dispatch covers only AliveCount agents.
            compute.Dispatch(kKillInRegion, Groups(AliveCount), 1, 1);
        }

        public void SetTerrainMaterials(RenderTexture materials)
        {
            terrainMaterials = materials;
        }

        public void SetErosion(GraphicsBuffer damageTexels, GraphicsBuffer damageTiles, Vector2Int tileDims, ErosionParams p)
        {
            erosionDamage = damageTexels;
            erosionTiles = damageTiles;
            erosionTileDims = tileDims;
            erosionParams = p;
        }

        public void Configure(ComputeShader computeShader, FluidSettings fluidSettings)
        {
            compute = computeShader;
            settings = fluidSettings;
        }

        /// <summary>
        /// The first call records the original asset. Every call clones that original afresh and
        /// destroys the previous clone, so repeated bounds changes never stack on a clone of a
        /// clone.
        /// </summary>
        public void ApplyLevelBounds(Vector2 size)
        {
            if (settingsSource == null)
                settingsSource = settings;
            if (settingsClone != null)
                UnityEngine.Object.Destroy(settingsClone);
            settingsClone = settings = UnityEngine.Object.Instantiate(settingsSource);
            settings.boundsSize = size;
        }

        /// <summary>
        /// When the component was already disabled, only the settings change, and the new bounds
        /// are picked up at the next enable.
        /// </summary>
        public void ResizeBounds(Vector2 size)
        {
            // Cycling the component reallocates everything for the new bounds.
            bool wasEnabled = enabled;
            // Disabling runs OnDisable, which frees every buffer. Re-enabling runs OnEnable, which
            // rebuilds the pool and grid from the cloned bounds.
            enabled = false;
            ApplyLevelBounds(size);
            enabled = wasEnabled;
        }

        public void SpawnFlood(int count, Vector2 velocity, float hpMultiplier = 1f, WaterKind kind = WaterKind.Water)
        {
            float spacing = SpawnSpacing;
            Vector2 min = settings.BoundsMin;
            // Bounds of 20 by 10 with spacing 0.5 give 19 rows and 39 columns, so at most 741
            // agents start one spacing in from BoundsMin.
            int rows = Mathf.Max(1, Mathf.FloorToInt((settings.boundsSize.y - spacing) / spacing));
            int cols = Mathf.Max(1, Mathf.FloorToInt((settings.boundsSize.x - spacing) / spacing));
            count = Mathf.Min(count, rows * cols);
            Enqueue(count, min + new Vector2(spacing, spacing), Vector2.one * spacing, rows, velocity,
                hpMultiplier * WaterKinds.Hp(kind), WaterKinds.FlagsOf(kind), default);
        }

        public void SpawnJet(int count, Vector2 center, Vector2 velocity, float hpMultiplier = 1f, WaterKind kind = WaterKind.Water)
        {
            float spacing = SpawnSpacing;
            // With a fixed 12 rows and spacing 0.5, there are 8 columns across 4 units, capping
            // the jet at 96 agents. The origin is shifted down by half the column height, 3 units
            // in that case, so the jet is centred on center vertically.
            int rows = 12;
            int cols = Mathf.Max(1, Mathf.FloorToInt(4f / spacing));
            count = Mathf.Min(count, rows * cols);
            Enqueue(count, center - new Vector2(0f, rows * spacing * 0.5f), Vector2.one * spacing, rows, velocity,
                hpMultiplier * WaterKinds.Hp(kind), WaterKinds.FlagsOf(kind), default);
        }

        /// <summary>Lays `count` agents out in a rectangle, filling from the face the water pours out of.
        /// Returns the first agent's offset from the rectangle's centre.</summary>
        public static Vector2 RectLattice(int count, Vector2 size, float spacing, Vector2 face, out int rows, out int cols, out Vector2 cell)
        {
            // A tie between face.x and face.y counts as pouring along x.
            bool alongX = Mathf.Abs(face.x) >= Mathf.Abs(face.y);
            float dir = alongX ? Mathf.Sign(face.x == 0f ? 1f : face.x) : Mathf.Sign(face.y);
            float across = alongX ? size.y : size.x;
            int fit = Mathf.Max(1, Mathf.FloorToInt(across / spacing));
            int perLine = Mathf.Max(1, Mathf.Min(count, fit));
            // Example: count 10, size (4, 2), spacing 0.5 and face (1, 0). Then across is 2 and
            // fit is 4, so perLine is 4 and lines is 3, giving rows 4 and cols 3. acrossStart is
            // -0.75, faceEdge is -2, and the returned offset is (-1.75, -0.75).
            int lines = Mathf.CeilToInt((float)count / perLine);
            rows = alongX ? perLine : lines;
            cols = alongX ? lines : perLine;
            // A single short line spreads over the whole face instead of bunching at its middle.
            float pitch = lines == 1 && perLine < fit ? across / perLine : spacing;
            cell = alongX ? new Vector2(spacing, pitch) : new Vector2(pitch, spacing);
            float acrossStart = -(perLine - 1) * pitch * 0.5f;
            float faceEdge = -dir * (alongX ? size.x : size.y) * 0.5f;
            // For a negative direction, the start is pushed back by the full depth of the lines,
            // so the block of lines still ends half a spacing inside the face edge.
            float alongStart = dir > 0f
                ? faceEdge + spacing * 0.5f
                : faceEdge - (lines - 1) * spacing - spacing * 0.5f;
            return alongX ? new Vector2(alongStart, acrossStart) : new Vector2(acrossStart, alongStart);
        }

        public static bool PoursAlongX(Vector2 size, Vector2 flow)
        {
            // A rectangle more than twice as tall as it is wide always pours along x, and one more
            // than twice as wide always pours along y. The flow direction decides only between
            // those two ratios. For example, size (1, 3) pours along x even with a vertical flow.
            if (size.y > 2f * size.x) return true;
            if (size.x > 2f * size.y) return false;
            return Mathf.Abs(flow.x) >= Mathf.Abs(flow.y);
        }

        public static Vector2 PourFace(Vector2 size, Vector2 flow)
        {
            if (PoursAlongX(size, flow))
                return new Vector2(Mathf.Sign(flow.x == 0f ? 1f : flow.x), 0f);
            return new Vector2(0f, Mathf.Sign(flow.y));
        }

        /// <summary>How many agents one frame may pour into a rectangle: the whole rectangle when `advance`
        /// is negative, otherwise the lines the flow advances in a frame.</summary>
        public static int RectFrameCap(Vector2 size, float spacing, float advance, Vector2 face)
        {
            bool alongX = Mathf.Abs(face.x) >= Mathf.Abs(face.y);
            int perLine = Mathf.Max(1, Mathf.FloorToInt((alongX ? size.y : size.x) / spacing));
            int lines = Mathf.Max(1, Mathf.FloorToInt((alongX ? size.x : size.y) / spacing));
            if (advance < 0f)
                return perLine * lines;
            int advanced = Mathf.Clamp(Mathf.CeilToInt(advance / spacing), 1, lines);
            return perLine * advanced;
        }

        /// <summary>
        /// The jitter room is the cell minus 0.6 spacing on each axis, floored at 0.4 spacing. A
        /// cell equal to the spacing of 0.5 gives 0.2, and a 1.0 cell gives 0.7.
        /// </summary>
        public static Vector2 SpawnJitter(Vector2 cell, float spacing)
        {
            return new Vector2(
                Mathf.Max(0.4f * spacing, cell.x - 0.6f * spacing),
                Mathf.Max(0.4f * spacing, cell.y - 0.6f * spacing));
        }

        /// <summary>
        /// Returns how many agents were actually queued. This can be fewer than count after the
        /// frame cap and the pool headroom in Enqueue, and it is 0 when nothing fits. A zero face
        /// is derived from the rectangle's shape and the velocity.
        /// </summary>
        public int SpawnRect(int count, Vector2 center, Vector2 size, Vector2 velocity, float hpMultiplier = 1f, float advance = -1f, Vector2 face = default, WaterKind kind = WaterKind.Water)
        {
            float spacing = SpawnSpacing;
            if (face == Vector2.zero)
                face = PourFace(size, velocity);
            count = Mathf.Min(count, RectFrameCap(size, spacing, advance, face));
            if (count <= 0)
                return 0;
            Vector2 offset = RectLattice(count, size, spacing, face, out int rows, out int cols, out Vector2 cell);
            return Enqueue(count, center + offset, cell, rows, velocity,
                hpMultiplier * WaterKinds.Hp(kind), WaterKinds.FlagsOf(kind), default);
        }

        /// <summary>
        /// Clears the CPU counters, the pending command queues, and the GPU-side grid, held-state,
        /// size and counter buffers. The ? and null checks let it run while the buffers are
        /// released.
        /// </summary>
        public void ResetParticles()
        {
            ResetCounters();
            StopAllPours();
            if (cellCounts != null)
                ZeroBuffer(cellCounts, gridCapacity);
            if (waterCells != null)
                ZeroBuffer(waterCells, gridCapacity);
            pendingSpawns.Clear();
            pendingEmits.Clear();
            pendingBlasts.Clear();
            pendingSurges.Clear();
            chargeCount = 0;
            pendingUndertow = 0f;
            effectEverEmitted = false;
            RunwayWater = 0;
            prefillPending = prefillLanded = false;
            ZeroBallSizes();
            if (holeHeld != null)
            {
                ZeroBuffer(holeHeld, capacity);
                ZeroBuffer(holeHeldPong, capacity);
            }
            heldLive = false;
            aliveCounter?.SetData(new uint[4]);
            killCounters?.SetData(new uint[KillCounterCount]);
            ResetWhirlpools();
        }

        /// <summary>
        /// The distance between spawned agents is a fixed fraction of the interaction radius.
        /// </summary>
        private float SpawnSpacing => settings.interactionRadius * settings.spawnSpacingFactor;

        /// <summary>The part of the pool kept free of spawned water so ordnance always has room.</summary>
        public static int OrdnanceReserveFor(int pool) =>
            Mathf.Min(Mathf.Clamp(pool / 32, 512, 16384), Mathf.Max(0, pool / 4));

        public int OrdnanceReserve => OrdnanceReserveFor(maxParticles);

        private int Enqueue(int count, Vector2 origin, Vector2 spacing, int rows, Vector2 velocity, float hpMul, uint flags = 0u, Vector2 mix = default)
        {
            float baseSpacing = SpawnSpacing;
            int queued = 0;
            // Agents already queued but not yet spawned count against the headroom, so several
            // pours within one frame cannot overfill the pool.
            foreach (SpawnCmd cmd in pendingSpawns)
                queued += cmd.count;
            // Example: maxParticles 65536, reserve 2048, 60000 alive and 3000 queued leave room
            // for 488 agents.
            count = Mathf.Min(count, maxParticles - OrdnanceReserve - AliveCount - queued);
            if (count <= 0)
                return 0;
            pendingSpawns.Add(new SpawnCmd
            {
                count = count,
                origin = origin,
                spacing = spacing,
                rows = rows,
                jitter = SpawnJitter(spacing, baseSpacing),
                velocity = velocity,
                hpMul = hpMul,
                flags = flags,
                mix = mix
            });
            return count;
        }

        private void EnsureGrid()
        {
            // Example: bounds 20 by 10 and radius 0.5 give a 40 by 20 grid of 800 cells. The cell
            // size never drops below 0.05.
            float cellSize = Mathf.Max(0.05f, settings.interactionRadius);
            gridDims = new Vector2Int(
                Mathf.Max(1, Mathf.CeilToInt(settings.boundsSize.x / cellSize)),
                Mathf.Max(1, Mathf.CeilToInt(settings.boundsSize.y / cellSize)));
            numCells = gridDims.x * gridDims.y;

            // 4x4-cell tiles for projectiles and effects.
            var projDims = new Vector2Int((gridDims.x + ProjTileCells - 1) / ProjTileCells, (gridDims.y + ProjTileCells - 1) / ProjTileCells);
            if (projTiles == null || projDims != projTileDims)
            {
                Release(ref projTiles);
                Release(ref effectTiles);
                Release(ref fxNear);
                projTileDims = projDims;
                projTiles = NewBuffer(projDims.x * projDims.y, sizeof(uint));
                effectTiles = NewBuffer(projDims.x * projDims.y, sizeof(uint));
                fxNear = NewBuffer(projDims.x * projDims.y, sizeof(uint));
            }

            // 8x8-cell tiles for volumes, four words each.
            var volDims = new Vector2Int((gridDims.x + VolTileCells - 1) / VolTileCells, (gridDims.y + VolTileCells - 1) / VolTileCells);
            if (volTiles == null || volDims != volTileDims)
            {
                Release(ref volTiles);
                volTileDims = volDims;
                volTiles = NewBuffer(volDims.x * volDims.y * VolTileWords, sizeof(uint));
            }

            // The cell buffers only grow, to the next power of two: 800 cells get a capacity of
            // 1024. A smaller grid reuses the larger buffers.
            if (numCells > gridCapacity)
            {
                Release(ref cellCounts);
                Release(ref waterCells);
                gridCapacity = Mathf.NextPowerOfTwo(numCells);
                cellCounts = NewBuffer(gridCapacity, sizeof(uint));
                waterCells = NewBuffer(gridCapacity, sizeof(uint));
                ZeroBuffer(waterCells, gridCapacity);
                ZeroBuffer(cellCounts, gridCapacity);
            }
            EnsureScan();
            EnsureSurgeMap();
        }

        /// <summary>
        /// Ceiling division by the group size: 0 items give 0 groups, and Threads + 1 items give 2.
        /// </summary>
        private static int Groups(int n) => (n + Threads - 1) / Threads;

        public int PoolCapacity => capacity;

        public int PoolLimit => maxParticles;

        public int PoolGrows { get; private set; }

        /// <summary>The pool's starting size: the level's initial pour rounded up to whole blocks (at least
        /// one), or the whole pool when the level names none.</summary>
        public static int InitialCapacityFor(int pool, int initial)
        {
            if (initial > 0)
                return Mathf.Min(pool, RoundUpToBlock(Mathf.Max(initial, PoolBlock)));
            return pool;
        }

        /// <summary>The next pool size: half again as large or as large as needed, whichever is more, in
        /// whole blocks and never past the pool.</summary>
        public static int NextCapacityFor(int capacity, int need, int pool)
        {
            // The growth is computed in double before the cast, so large capacities cannot
            // overflow int. Example: capacity 4096 and need 5000 grow to 6144, while a need of
            // 7000 rounds up to 7168. The result is always capped at pool.
            long grown = (long)(capacity * 1.5);
            long wanted = Math.Max(need, grown);
            long rounded = (wanted + 1024L - 1L) / 1024L * 1024L;
            return (int)Math.Min(pool, rounded);
        }

        private static int RoundUpToBlock(int n) => (int)((n + 1024L - 1L) / 1024L * 1024L);

        /// <summary>
        /// A negative add counts as zero, so the target never drops below the current live count.
        /// </summary>
        private void ReservePool(int add)
        {
            ReservePoolTo((long)AliveCount + Math.Max(0, add));
        }

        private void ReservePoolTo(long bound)
        {
            // Never asks for more than maxParticles and never shrinks; GrowPool runs only when the
            // target exceeds the current capacity.
            long target = Math.Min(maxParticles, bound);
            if (target > capacity)
                GrowPool((int)target);
        }

        public void GrowPoolForTest(int need)
        {
            // Like ReservePoolTo, this grows only upward and clamps the request to the pool cap.
            if (need > capacity)
                GrowPool(Mathf.Min(need, maxParticles));
        }
    }
}
