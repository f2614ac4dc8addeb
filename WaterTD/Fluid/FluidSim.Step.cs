/*
 * Advances the GPU particle water by one tick and grows its GPU buffers as the pool gets bigger.
 * Step runs caller commands, kills, spawns and beams first, then repeats the sort (clear, bin,
 * scan, reorder) and the viscosity, density, displace and final passes once per substep,
 * ping-ponging buffers so that the unprimed fields always hold the newest sorted data. After the
 * substeps, the cold per-particle fields follow the sort once, and the optional effect, surge,
 * blast, volume, whirlpool and compaction passes read the last cell starts. Growth copies old
 * buffers into larger ones on the GPU and parks the old ones in retired until ReleaseRetired frees
 * them.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace WaterTD.Fluid
{
    /// <summary>
    /// Grid-hash SPH water simulated on the GPU: each tick sorts the alive particles
    /// into cells, runs the SPH passes, then the effect, blast, surge and volume passes.
    /// </summary>
    public partial class FluidSim : MonoBehaviour, ICreditCounters
    {
        /// <summary>
        /// Grows every per-particle buffer to the size NextCapacityFor picks from the current
        /// capacity, the requested need and maxParticles, so that all of them keep one common slot
        /// count.
        /// </summary>
        void GrowPool(int need)
        {
            int old = capacity;
            int next = NextCapacityFor(old, need, maxParticles);
            // Returns with nothing changed when the chosen size is not larger or when positions is
            // null; capacity only moves after every buffer has been grown.
            if (next <= old || positions == null) return;
            // Each call swaps in a new buffer through ref, so the fields here point at the grown
            // copies while the old buffers wait in retired.
            GrowBuffer(ref positions, old, next); GrowBuffer(ref prevPositions, old, next);
            GrowBuffer(ref velocities, old, next); GrowBuffer(ref pressures, old, next);
            GrowBuffer(ref hp, old, next);
            GrowBuffer(ref positionsPong, old, next); GrowBuffer(ref velocitiesPong, old, next);
            GrowBuffer(ref hpPong, old, next);
            GrowBuffer(ref holeHeld, old, next); GrowBuffer(ref holeHeldPong, old, next);
            GrowBuffer(ref ballSizes, old, next); GrowBuffer(ref ballSizesPong, old, next);
            GrowBuffer(ref flags, old, next); GrowBuffer(ref flagsPong, old, next);
            GrowBuffer(ref effectData, old, next); GrowBuffer(ref effectDataPong, old, next);
            GrowBuffer(ref sortHome, old, next);
            GrowBuffer(ref sortHomePong, old, next);
            GrowBuffer(ref localOffsets, old, next);
            GrowBuffer(ref aliveFlags, old, next); GrowBuffer(ref compactMap, old, next);
            // viscDv is created lazily by Step; GrowBuffer skips a null buffer, so a pool that
            // grows before the fused path first runs leaves it null here.
            GrowBuffer(ref viscDv, old, next);
            capacity = next;
            // PoolGrows counts growth events, not slots added.
            PoolGrows++;
            // The scan buffers are sized from the larger of numCells and capacity, so a bigger
            // pool may need a bigger scan.
            EnsureScan();
        }

        /// <summary>
        /// Size the scan buffers for the larger of the cell count and the pool capacity.
        /// Grow, never shrink.
        /// </summary>
        void EnsureScan()
        {
            // next is the element count the top-level scan must hold, rounded up by
            // RoundUpToBlock; the early return keeps buffers and scanCapacity unchanged when it
            // already fits.
            int next = RoundUpToBlock(Mathf.Max(numCells, capacity));
            if (next <= scanCapacity) return;
            // blocks is a ceiling division of next by ScanBlockElems, with a floor of 1024
            // entries; upper does the same to blocks for the next scan level.
            int blocks = Mathf.Max(1024, (next + ScanBlockElems - 1) / ScanBlockElems);
            int upper = Mathf.Max(1024, (blocks + ScanBlockElems - 1) / ScanBlockElems);
            // The first call allocates all four buffers; later calls grow them in place and keep
            // the old contents up to each buffer's current count.
            if (scanA == null)
            {
                // scanA takes one uint per element, scanB and scanD one per block, and scanC one
                // per upper-level block.
                scanA = NewBuffer(next, 4); scanB = NewBuffer(blocks, 4);
                scanC = NewBuffer(upper, 4); scanD = NewBuffer(blocks, 4);
            }
            else
            {
                // Passing each buffer's own count as old copies its whole current length into the
                // grown buffer.
                GrowBuffer(ref scanA, scanA.count, next);
                GrowBuffer(ref scanB, scanB.count, blocks);
                GrowBuffer(ref scanC, scanC.count, upper);
                GrowBuffer(ref scanD, scanD.count, blocks);
            }
            // scanCapacity is recorded only after a real growth, so later calls compare against
            // the size that was actually allocated.
            scanCapacity = next;
        }

        /// <summary>
        /// Grow one buffer with a slot copy that leaves the tail alone; the freed buffer is
        /// parked until its frame's work is done. `b` is a variable local to each call site,
        /// so reassigning it is visible there.
        /// </summary>
        void GrowBuffer(ref GraphicsBuffer b, int old, int next)
        {
            // A null buffer, or one that is already at least next long, is left as it is and
            // nothing is dispatched or retired.
            if (b == null || next <= b.count) return;
            int stride = b.stride;
            int kernel, srcId, dstId;
            // The copy kernel is picked by element width in bytes: 4, 8 or 16. Any other stride
            // throws before anything is allocated, so b stays the original buffer.
            switch (stride)
            {
                case sizeof(float):     kernel = kGrowCopy1; srcId = Ids.GrowSrc1; dstId = Ids.GrowDst1; break;
                case sizeof(float) * 2: kernel = kGrowCopy2; srcId = Ids.GrowSrc2; dstId = Ids.GrowDst2; break;
                case sizeof(float) * 4: kernel = kGrowCopy4; srcId = Ids.GrowSrc4; dstId = Ids.GrowDst4; break;
                default: throw new InvalidOperationException($"FluidSim.GrowBuffer: no copy for a stride of {stride}");
            }
            GraphicsBuffer grown = NewBuffer(next, stride);
            // GrowOld caps the copied prefix at the source's real length, so an old larger than
            // b.count cannot read past the source. For example, old 5000 with b.count 4096 copies
            // 4096 slots.
            compute.SetInt(Ids.GrowOld, Mathf.Min(old, b.count));
            compute.SetInt(Ids.GrowNew, next);
            compute.SetBuffer(kernel, srcId, b);
            compute.SetBuffer(kernel, dstId, grown);
            // The dispatch covers next elements; the kernel gets both counts so it can tell copied
            // slots from new ones.
            compute.Dispatch(kernel, Groups(next), 1, 1);
            // The source stays bound to the dispatched kernel, so it is only queued for release
            // here and is not released at once.
            retired.Add(b);
            // Reassigning b updates the caller's field through ref only after the copy has been
            // queued.
            b = grown;
        }

        void ReleaseRetired()
        {
            // Releases every parked buffer; the null-conditional skips entries that are null, and
            // Clear empties the list so no buffer is released twice.
            for (int i = 0; i < retired.Count; i++) retired[i]?.Release();
            retired.Clear();
        }

        /// <summary>Advance the simulation by one tick.</summary>
        void Step(float dt)
        {
            // Everything in the tick runs inside the Tick profiling scope; the early return for an
            // empty pool still closes it through using.
            using (SimStage.Tick.Auto())
            {
            // The grid is made ready before the tick clock advances, so numCells and cell buffers
            // are set for every pass below.
            EnsureGrid();
            simTime += dt;
            tickIndex++;
            // Deferred caller commands run BEFORE any buffer work this tick, so direct buffer
            // writes below are rebuilt from the same now-current queues.
            TickStarting?.Invoke(simTime);

            // Each substep advances dt / substeps; the uniforms pushed here carry that sub-step
            // length, while the effect and blast passes later use the full dt.
            float dtSub = dt / settings.substeps;
            using (SimStage.Uniforms.Auto()) PushUniforms(dtSub);

            // Kills and spawns are applied before the alive check, so particles spawned this tick
            // count toward AliveCount and are simulated at once.
            ProcessKills();
            using (SimStage.Spawns.Auto()) ProcessSpawns();
            using (SimStage.Spawns.Auto()) StepWhirlpoolSpawns();
            using (SimStage.Spawns.Auto()) StepInlets(dt);
            using (SimStage.Beams.Auto()) TraceBeams();

            // With no live particles the whole solver is skipped, but queued work is still drained
            // so it cannot pile up and fire on a later tick.
            if (AliveCount <= 0)
            {
                // Nothing alive: no surge can push anything, so entries accumulated
                // across empty ticks go.
                pendingBlasts.Clear();
                pendingSurges.Clear();
                pendingUndertow = 0f;
                using (SimStage.CountWater.Auto()) CountWater(0); // zero live volume, not last tick's notion of it
                // Runways still step with zero groups, so their own state advances even with no
                // water.
                StepRunways(0);
                // Slots still held by a volume or auto-collect carrier leave here.
                FreeBallSlots();
                return;
            }

            compute.SetFloat(Ids.TickDt, dt);
            // One roll per extinguish window.
            int window = Mathf.FloorToInt(simTime / HurtSeenWindow);
            bool windowStarted = window != Mathf.FloorToInt((simTime - dt) / HurtSeenWindow);
            compute.SetInt(Ids.HurtRoll, windowStarted ? 1 : 0);
            compute.SetFloat(Ids.SimTime, simTime);
            // The burn interval is clamped to at least 0.02 s, so a zero or negative setting
            // cannot make burns tick every frame.
            compute.SetFloat(Ids.BurnTickEvery, Mathf.Max(0.02f, BurnTickEvery));
            compute.SetFloat(Ids.ZapTickEvery, ZapTickEvery);
            // The jump count is kept in 0..MaxWildfireJumps, and napalm seconds are kept
            // non-negative.
            compute.SetInt(Ids.WildfireJumps, Mathf.Clamp(WildfireJumps, 0, MaxWildfireJumps));
            compute.SetFloat(Ids.NapalmPatchSeconds, Mathf.Max(0f, NapalmSeconds));
            // The kernels see at least one substep, whatever the settings value.
            compute.SetFloat(Ids.Substeps, Mathf.Max(1, settings.substeps));

            // Dispatch sizes come from the CPU's alive count for particle passes and from numCells
            // for cell passes.
            int groups = Groups(AliveCount);
            int cellGroups = Groups(numCells);
            // scan keeps the last substep's cell starts for the effect, inlet and cull passes that
            // run after the loop.
            GraphicsBuffer scan = null;
            // The fused viscosity path is only used while no balls are active.
            bool fused = settings.fusedViscosity && !ballsOn;
            // viscDv holds two uints per particle and is created only the first time the fused
            // path runs.
            if (fused && viscDv == null) viscDv = NewBuffer(capacity, 2 * sizeof(uint));
            compute.SetInt(Ids.ViscFused, fused ? 1 : 0);

            // On the fused path the reorder also writes the intermediate positions the
            // fused density pass reads, so two kernels have a second variant.
            int reorderKernel = fused ? kReorderPredict : kReorder;
            int densityKernel = fused ? kDensityVisc : kDensity;
            // Each substep rebuilds the cell sort from scratch, because the previous substep moved
            // particles between cells.
            for (int sub = 0; sub < settings.substeps; sub++)
            {
                // Sort: bin alive particles into spatial cells.
                SimStage.Scope sortSpan = SimStage.Sort.Auto();
                using (SimStage.SortClear.Auto())
                {
                    compute.SetBuffer(kClear, Ids.CellCounts, cellCounts);
                    compute.Dispatch(kClear, cellGroups, 1, 1);
                }

                using (SimStage.SortBin.Auto())
                {
                    BindParticles(kBin);
                    BindGrid(kBin, null);
                    compute.Dispatch(kBin, groups, 1, 1);
                }

                // RunScan turns the per-cell counts into start offsets; the returned buffer is
                // what every neighbour walk in this substep reads.
                GraphicsBuffer starts; using (SimStage.SortScan.Auto()) starts = RunScan(cellCounts, numCells);
                scan = starts;
                // The sort span is closed by hand because starts has to outlive the scan scope.
                sortSpan.Dispose();

                using (SimStage.Reorder.Auto())  // streams positions + velocities + flags into ping buffers
                {
                    // The serial is bumped before each reorder and skips 0 on wrap, so 0 never
                    // appears as a live serial.
                    if (++sortSerial == 0) sortSerial = 1;   // 0 stays reserved for "never seeded"
                    compute.SetInt(Ids.SortSerial, (int)sortSerial);
                    bool carryBallSizes = ballsOn;
                    // SortCarry is a bit mask: bit 1 carries hole holds, and bit 2 carries ball
                    // sizes while balls are on.
                    compute.SetInt(Ids.SortCarry, (heldLive ? 1 : 0) | (carryBallSizes ? 2 : 0));
                    // SortFirst marks the first substep of the tick.
                    compute.SetInt(Ids.SortFirst, sub == 0 ? 1 : 0);
                    compute.SetBuffer(reorderKernel, Ids.FxNear, fxNear);
                    compute.SetBuffer(reorderKernel, Ids.AliveCounterRO, aliveCounter);
                    compute.SetBuffer(reorderKernel, Ids.LocalOffsetsRO, localOffsets);
                    compute.SetBuffer(reorderKernel, Ids.CellCountsRO, cellCounts);
                    compute.SetBuffer(reorderKernel, Ids.CellStartsRO, starts);
                    compute.SetBuffer(reorderKernel, Ids.SortSrcPos, positions);
                    compute.SetBuffer(reorderKernel, Ids.SortSrcVel, velocities);
                    compute.SetBuffer(reorderKernel, Ids.SortSrcFlags, flags);
                    compute.SetBuffer(reorderKernel, Ids.SortDstPos, positionsPong);
                    compute.SetBuffer(reorderKernel, Ids.SortDstVel, velocitiesPong);
                    compute.SetBuffer(reorderKernel, Ids.SortDstFlags, flagsPong);
                    compute.SetBuffer(reorderKernel, Ids.SortSrcHome, sortHome);
                    compute.SetBuffer(reorderKernel, Ids.SortDstHome, sortHomePong);
                    // Ball sizes are not bound on the fused path; fused already requires balls to
                    // be off, so there are no sizes to carry there.
                    if (fused)
                    {
                        // This kernel already resamples every position and velocity into sort
                        // order: it can write prev-position, the fused density pass's
                        // intermediate, in the same store.
                        compute.SetBuffer(reorderKernel, Ids.PredictDst, prevPositions);
                        compute.SetBuffer(reorderKernel, Ids.BasePull, basePullBuffer ?? dummyBasePull);
                        compute.SetBuffer(reorderKernel, Ids.Runways, runways ?? RunwayDummy());
                    }
                    else
                    {
                        compute.SetBuffer(reorderKernel, Ids.SortSrcBallSizes, ballSizes);
                        compute.SetBuffer(reorderKernel, Ids.SortDstBallSizes, ballSizesPong);
                    }
                    compute.Dispatch(reorderKernel, groups, 1, 1);

                    // Swap ping-pong.
                    GraphicsBuffer tmpPos = positionsPong; positionsPong = positions; positions = tmpPos;
                    GraphicsBuffer tmpVel = velocitiesPong; velocitiesPong = velocities; velocities = tmpVel;
                    GraphicsBuffer tmpFlags = flagsPong; flagsPong = flags; flags = tmpFlags;
                    // sortHome is swapped too, so the later cold reorder can follow where each
                    // slot's data came from.
                    GraphicsBuffer tmpHome = sortHomePong; sortHomePong = sortHome; sortHome = tmpHome;
                    // Ball sizes are swapped only when the reorder was told to carry them;
                    // otherwise ballSizes keeps its current buffer.
                    if (carryBallSizes)
                    { GraphicsBuffer tmp = ballSizesPong; ballSizesPong = ballSizes; ballSizes = tmp; }
                    if (fused)     // and positions is now the intermediate positions the
                    {              // gather just wrote
                        // positions now names the buffer the reorder wrote through PredictDst, and
                        // prevPositions holds the sorted positions from before the step.
                        GraphicsBuffer tmpPrev = prevPositions; prevPositions = positions; positions = tmpPrev;
                    }
                }

                // Viscosity: a separate pass when it cannot share a grid walk with density.
                if (!fused)
                {
                    using (SimStage.Viscosity.Auto())
                    {
                        BindParticles(kVisc);
                        BindGrid(kVisc, starts);
                        compute.SetBuffer(kVisc, Ids.FxNearRO, fxNear);
                        compute.SetBuffer(kVisc, Ids.PredictDst, prevPositions);
                        compute.SetBuffer(kVisc, Ids.BasePull, basePullBuffer ?? dummyBasePull);
                        compute.SetBuffer(kVisc, Ids.Runways, runways ?? RunwayDummy());
                        compute.SetBuffer(kVisc, Ids.BallSizesRO, ballSizes);
                        compute.Dispatch(kVisc, groups, 1, 1);
                        GraphicsBuffer tmpPrev = prevPositions; prevPositions = positions; positions = tmpPrev;
                    }
                }

                // Density: the first positional pass, then the displacement that consumes
                // its lambdas. On the fused path the density kernel also computes the
                // viscosity in the same neighbour walk.
                using (SimStage.Scope density = SimStage.Density.Auto())
                {
                    // The density kernel reads the intermediate positions through positions; on
                    // the fused path it also reads velocities and writes viscDv.
                    BindParticles(densityKernel);
                    BindGrid(densityKernel, starts);
                    compute.SetBuffer(densityKernel, Ids.FxNearRO, fxNear);
                    compute.SetBuffer(densityKernel, Ids.BallSizesRO, ballSizes);
                    if (fused)
                    {
                        compute.SetBuffer(densityKernel, Ids.ViscDv, viscDv);
                        compute.SetBuffer(densityKernel, Ids.VelocitiesRO, velocities);
                    }
                    compute.Dispatch(densityKernel, groups, 1, 1);
                }
                // Displace uses the same cell starts as density, since nothing re-sorts between
                // the two passes.
                using (SimStage.Scope displace = SimStage.Displace.Auto())
                {
                    BindParticles(kDisplace);
                    BindGrid(kDisplace, starts);
                    compute.SetBuffer(kDisplace, Ids.FxNearRO, fxNear);
                    compute.SetBuffer(kDisplace, Ids.BallSizesRO, ballSizes);
                    compute.Dispatch(kDisplace, groups, 1, 1);
                }

                // Final: velocity from displacement, then the collision pushes after it.
                using (SimStage.Scope final = SimStage.Final.Auto())
                {
                // The final pass binds dummy buffers and a black texture wherever optional data is
                // missing, so its bindings are never left unset.
                BindParticles(kFinal);
                compute.SetTexture(kFinal, Ids.TerrainSdf, terrainSdf != null ? terrainSdf : Texture2D.blackTexture);
                compute.SetBuffer(kFinal, Ids.Runways, runways ?? RunwayDummy());
                compute.SetBuffer(kFinal, Ids.Damage, erosionDamage ?? dummyDamage);
                compute.SetBuffer(kFinal, Ids.TileDamage, erosionTiles ?? dummyTiles);
                compute.SetBuffer(kFinal, Ids.Volumes, volumesBuffer);
                compute.SetBuffer(kFinal, Ids.FlagsRO, flags);
                compute.SetBuffer(kFinal, Ids.KillCounters, killCounters);
                compute.SetBuffer(kFinal, Ids.BasePull, basePullBuffer ?? dummyBasePull);
                compute.SetBuffer(kFinal, Ids.BallSizesRO, ballSizes);
                // When not fused, kFinal reads dummyViscDv instead of viscDv.
                compute.SetBuffer(kFinal, Ids.ViscDvRO, fused ? viscDv : dummyViscDv);
                compute.Dispatch(kFinal, groups, 1, 1);
                }
            }

            // The cold per-particle state (hp, effects, hole holds) follows the sort once,
            // after the last substep.
            using (SimStage.Scope reorderCold = SimStage.ReorderCold.Auto())
            {
                // heldLive is read once, so the carry bit and the later swap agree even if
                // heldLive changes later in this tick.
                bool carriedCold = heldLive;
                compute.SetInt(Ids.SortCarry, carriedCold ? 1 : 0);
                compute.SetBuffer(kReorderCold, Ids.SortSrcHome, sortHome);
                compute.SetBuffer(kReorderCold, Ids.SortSrcHp, hp);
                compute.SetBuffer(kReorderCold, Ids.SortSrcEffect, effectData);
                compute.SetBuffer(kReorderCold, Ids.SortDstHp, hpPong);
                compute.SetBuffer(kReorderCold, Ids.SortDstEffect, effectDataPong);
                compute.SetBuffer(kReorderCold, Ids.SortSrcHoleHeld, holeHeld);
                compute.SetBuffer(kReorderCold, Ids.SortDstHoleHeld, holeHeldPong);
                // The cold reorder uses sortHome, which the substep reorders have carried, to move
                // hp, effect data and hole holds into the final sort order.
                compute.Dispatch(kReorderCold, groups, 1, 1);
                // hp and effect data are swapped every time; hole holds only when they were
                // carried.
                GraphicsBuffer tmpHp = hpPong; hpPong = hp; hp = tmpHp;
                GraphicsBuffer tmpEffect = effectDataPong; effectDataPong = effectData; effectData = tmpEffect;
                if (carriedCold)
                { GraphicsBuffer tmp = holeHeldPong; holeHeldPong = holeHeld; holeHeld = tmp; }
            }

            // Keep the effect window open while more particles are alive than water particles.
            if (GpuAliveCount > GpuWaterParticles) effectWindowUntil = Mathf.Max(effectWindowUntil, simTime + EffectTailSeconds);
            // The effect passes run only after some effect has been emitted and while simTime is
            // inside the window.
            if (effectEverEmitted && simTime <= effectWindowUntil)
            {
                using (SimStage.Scope effects = SimStage.Effects.Auto())
                {
                // projective holds while a cannon shot is in flight, and it switches the touch
                // radius to CannonReachWorld.
                bool projective = simTime <= cannonInFlightUntil;
                float reach = BallEdgeMax;
                // A live big shot widens the search to its own radius. For example, with shot
                // radius 3, reach 0.5 and cell 1, ShotReachCells gives ceil(3.5) = 4 cells.
                if (simTime <= bigShotUntil) compute.SetInt(Ids.EffectReach,
                    ShotReachCells(CellSize, bigShotRadius, reach));
                else compute.SetInt(Ids.EffectReach, EffectReachCells(CellSize, projective, reach));
                // Ember reach always uses the non-projective touch.
                compute.SetInt(Ids.EmberReach, EffectReachCells(CellSize, false, reach));
                compute.SetFloat(Ids.EffectReachWorld, simTime <= bigShotUntil
                    ? EffectReachWorld(bigShotRadius, projective) : EffectReachWorld(0f, projective));
                // scan is null only if the substep loop did not run, and then scanA is the
                // fallback.
                if (projective) using (SimStage.EffectTiles.Auto()) MarkProjectileTiles(scan ?? scanA, groups);
                // projMarked tells a later cull check whether the projectile tiles were filled
                // this tick.
                projMarked = projective;
                // The effect mask is cleared and rebuilt every time, before kEffectInteract reads
                // it.
                using (SimStage.EffectMask.Auto()) MarkEffectTiles(scan ?? scanA, groups);
                if (CheckCulls) RunEffectCullCheck(scan ?? scanA, groups);
                compute.SetBuffer(kEffectInteract, Ids.EffectTilesRO, effectTiles);
                compute.SetBuffer(kEffectInteract, Ids.ProjTilesRO, projTiles);
                compute.SetFloat(Ids.SlipstreamSeconds, slipstreamSeconds);
                compute.SetFloat(Ids.SlipstreamFactor, SlipstreamVelocityPerSecond);
                compute.SetFloat(Ids.WindPushScale, WindPushScale);
                compute.SetFloat(Ids.WindDragFactor, WindDragPerSecond);
                compute.SetBuffer(kEffectInteract, Ids.Flags, flags);
                compute.SetBuffer(kEffectInteract, Ids.Hp, hp);
                compute.SetBuffer(kEffectInteract, Ids.Velocities, velocities);
                compute.SetBuffer(kEffectInteract, Ids.EffectData, effectData);
                compute.SetBuffer(kEffectInteract, Ids.KillCounters, killCounters);
                compute.SetBuffer(kEffectInteract, Ids.PositionsRO, positions);
                compute.SetBuffer(kEffectInteract, Ids.AliveCounterRO, aliveCounter);
                compute.SetBuffer(kEffectInteract, Ids.CellCountsRO, cellCounts);
                compute.SetBuffer(kEffectInteract, Ids.CellStartsRO, scan ?? scanA);
                compute.SetTexture(kEffectInteract, Ids.TerrainSdf, terrainSdf != null ? terrainSdf : Texture2D.blackTexture);
                compute.SetBuffer(kEffectInteract, Ids.Runways, runways ?? RunwayDummy());
                compute.SetBuffer(kEffectInteract, Ids.BallSizesRO, ballSizes);
                using (SimStage.EffectInteract.Auto()) compute.Dispatch(kEffectInteract, groups, 1, 1);
                }
            }
            // LiveStamps packs which blast stamps are still inside their hold time into a bit
            // mask.
            compute.SetInt(Ids.LiveStamps, (int)LiveStamps(simTime));
            // Surge sources scatter into the surge map before the blast kernel reads it.
            bool hasSurges = pendingSurges.Count > 0;
            // Surges are copied into the staging array and uploaded, then scattered into the surge
            // map, which the blast kernel reads.
            if (hasSurges)
            {
                EnsureSurgeMap();     // scatter writes the map at this scale
                int count = pendingSurges.Count;
                for (int i = 0; i < count; i++) surgeStaging[i] = pendingSurges[i];
                surgesBuffer.SetData(surgeStaging, 0, 0, count);
                // surgeSerial skips 0 on wrap, like sortSerial.
                if (++surgeSerial == 0) surgeSerial = 1;
                compute.SetInt(Ids.SurgeCount, count);
                compute.SetInt(Ids.SurgeSerial, (int)surgeSerial);
                compute.SetInt(Ids.SurgeMapCells, surgeMapCells);
                compute.SetBuffer(kScatterSurges, Ids.Surges, surgesBuffer);
                compute.SetBuffer(kScatterSurges, Ids.SurgeMap, surgeMap);
                compute.Dispatch(kScatterSurges, Groups(count), 1, 1);
                // The queue is cleared only after the upload, so every queued surge goes into this
                // tick's scatter.
                pendingSurges.Clear();
            }
            else compute.SetInt(Ids.SurgeCount, 0);

            // Blasts run whenever there are blasts or surges this tick.
            bool hasBlasts = pendingBlasts.Count > 0 | hasSurges;
            if (hasBlasts)
            {
                using (SimStage.Scope blasts = SimStage.Blasts.Auto())
                {
                // Both surge and blast use a map sized to numCells, and EnsureSurgeMap rebuilds it
                // if the grid changed.
                EnsureSurgeMap();     // a blast rides the same scale as surges
                for (int i = 0; i < pendingBlasts.Count; i++)
                {
                    blastStaging[i] = pendingBlasts[i];
                    // A burning shot keeps the effect window open for its burn ticks.
                    if (pendingBlasts[i].burnTicks > 0u)
                    {
                        effectEverEmitted = true;
                        effectWindowUntil = Mathf.Max(effectWindowUntil,
                            simTime + (float)pendingBlasts[i].burnTicks * 0.5f + EffectTailSeconds);
                    }
                    // An electric blast with light equal to 0 holds the zap window for this tick's
                    // dt.
                    if (pendingBlasts[i].source == HurtElectric && pendingBlasts[i].light == 0u)
                        HoldZapWindow(dt);
                }
                // Only the first pendingBlasts.Count entries of the staging array are uploaded,
                // and BlastCount tells the kernel the same number.
                blastsBuffer.SetData(blastStaging, 0, 0, pendingBlasts.Count);
                compute.SetInt(Ids.BlastCount, pendingBlasts.Count);
                compute.SetBuffer(kBlast, Ids.Blasts, blastsBuffer);
                compute.SetBuffer(kBlast, Ids.Positions, positions);
                compute.SetBuffer(kBlast, Ids.Velocities, velocities);
                compute.SetBuffer(kBlast, Ids.Hp, hp);
                compute.SetBuffer(kBlast, Ids.EffectData, effectData);
                compute.SetBuffer(kBlast, Ids.KillCounters, killCounters);
                compute.SetBuffer(kBlast, Ids.Flags, flags);
                compute.SetBuffer(kBlast, Ids.AliveCounterRO, aliveCounter);
                compute.SetBuffer(kBlast, Ids.SurgeMapRO, surgeMap);
                compute.SetBuffer(kBlast, Ids.BallSizesRO, ballSizes);
                compute.Dispatch(kBlast, groups, 1, 1);
                // Blasts are consumed once; anything queued after this point waits for the next
                // tick.
                pendingBlasts.Clear();
                }
            }

            // Compaction only runs when something this tick could have killed particles.
            bool compacted = effectEverEmitted | hasBlasts | runwayCleared;
            // The volume pass runs when there are volumes, terrain materials, pending undertow or
            // evaporation.
            if (volumeCount > 0 || terrainMaterials != null || pendingUndertow > 0f || Evaporate > 0f)
            {
                using (SimStage.Scope volumes = SimStage.Volumes.Auto())
                {
                using (SimStage.VolBudgets.Auto()) UploadDrainBudgets(dt);
                compute.SetBuffer(kClearContacts, Ids.VolumeContacts, volumeContacts);
                // Contact counts are zeroed before kApplyBuildables adds to them this tick.
                using (SimStage.VolContacts.Auto()) compute.Dispatch(kClearContacts, Groups(ContactsBufferLength), 1, 1);
                // Snapshot the volume keys these contact counts belong to.
                Array.Copy(volumeKeyStaging, volumeKeyCounted, volumeCount);
                volumeCountedCount = volumeCount;
                BindParticles(kApplyBuildables);
                // Undertow is taken and reset here, so each queued share is applied to only one
                // tick.
                float undertow = pendingUndertow;
                pendingUndertow = 0f;
                compute.SetFloat(Ids.UndertowShare, undertow);
                compute.SetFloat(Ids.Evaporate, EvaporatePerTick(Evaporate, dt));
                compute.SetBuffer(kApplyBuildables, Ids.FlagsRO, flags);
                compute.SetBuffer(kApplyBuildables, Ids.PositionsRO, positions);
                compute.SetBuffer(kApplyBuildables, Ids.CellCountsRO, cellCounts);
                compute.SetBuffer(kApplyBuildables, Ids.Volumes, volumesBuffer);
                // Bin the volumes' tiles for the culling passes.
                compute.SetBuffer(kBinVolumes, Ids.Volumes, volumesBuffer);
                compute.SetBuffer(kBinVolumes, Ids.TileMask, volTiles);
                // Volume tiles are binned before kApplyBuildables and the cull check read
                // VolTilesRO.
                using (SimStage.VolTiles.Auto()) compute.Dispatch(kBinVolumes, Groups(volTileDims.x * volTileDims.y), 1, 1);
                compute.SetBuffer(kApplyBuildables, Ids.VolTilesRO, volTiles);
                compute.SetBuffer(kApplyBuildables, Ids.KillCounters, killCounters);
                compute.SetBuffer(kApplyBuildables, Ids.VolumeContacts, volumeContacts);
                compute.SetBuffer(kApplyBuildables, Ids.DrainBudgets, drainBudgets);
                compute.SetTexture(kApplyBuildables, Ids.TerrainMaterials,
                    terrainMaterials != null ? terrainMaterials : Texture2D.blackTexture);
                compute.SetTexture(kApplyBuildables, Ids.TerrainSdf, terrainSdf != null ? terrainSdf : Texture2D.blackTexture);
                compute.SetBuffer(kApplyBuildables, Ids.Runways, runways ?? RunwayDummy());
                compute.SetBuffer(kApplyBuildables, Ids.BallSizesRO, ballSizes);
                using (SimStage.VolApply.Auto()) compute.Dispatch(kApplyBuildables, groups, 1, 1);

                // StageHoleList fills the hole lists and returns how many black holes are listed
                // this tick.
                int holes = StageHoleList();
                // heldLive becomes true as soon as any hole exists, and nothing in this method
                // clears it, so the held pass and hole-hold carrying keep running on later ticks
                // even with zero holes.
                if (holes != 0) heldLive = true;
                if (heldLive)
                {
                    compute.SetInt(Ids.HoleCount, holes);
                    compute.SetInts(Ids.HoleListA, holeListA);
                    compute.SetInts(Ids.HoleListB, holeListB);
                    compute.SetBuffer(kHoleHeld, Ids.AliveCounterRO, aliveCounter);
                    compute.SetBuffer(kHoleHeld, Ids.FlagsRO, flags);
                    compute.SetBuffer(kHoleHeld, Ids.PositionsRO, positions);
                    compute.SetBuffer(kHoleHeld, Ids.Volumes, volumesBuffer);
                    compute.SetBuffer(kHoleHeld, Ids.HoleHeld, holeHeld);
                    compute.SetBuffer(kHoleHeld, Ids.BallSizesRO, ballSizes);
                    using (SimStage.VolHeld.Auto()) compute.Dispatch(kHoleHeld, groups, 1, 1);
                }
                if (CheckCulls) using (SimStage.VolCulls.Auto()) RunCullCheck(scan ?? scanA, groups);
                // Volumes that kill, terrain materials, undertow or evaporation can all remove
                // particles, so any of them forces compaction.
                compacted |= HasKillingVolume() || terrainMaterials != null || undertow > 0f || Evaporate > 0f;
                }
            }

            // Whirlpools report whether they removed or moved particles, which also forces
            // compaction.
            using (SimStage.Whirlpools.Auto()) compacted |= StepWhirlpoolTick(groups);

            using (SimStage.InletProbe.Auto()) ProbeInletBalls(scan);
            // Active balls always force compaction.
            compacted |= ballsOn;   // a ball that moved or spawned needs slots packed
            if (compacted) using (SimStage.Compact.Auto()) Compact();
            // The runway flag is consumed by this tick's compaction decision and reset before
            // StepRunways can set it again.
            runwayCleared = false;
            using (SimStage.CountWater.Auto()) CountWater(groups);
            using (SimStage.Runways.Auto()) StepRunways(groups);
            }
        }

        /// <summary>Size the surge map to the grid, one SurgeCmd-sized entry a cell.</summary>
        void EnsureSurgeMap()
        {
            // The map is kept while numCells is unchanged; otherwise it is released and rebuilt.
            if (surgeMap != null && surgeMapCells == numCells) return;
            Release(ref surgeMap);
            surgeMapCells = numCells;
            // At least one entry is allocated even for an empty grid, and the new map is zeroed in
            // uints.
            surgeMap = NewBuffer(Mathf.Max(1, numCells), SurgeStride);
            ZeroBuffer(surgeMap, Mathf.Max(1, numCells) * SurgeStride / sizeof(uint));
        }

        /// <summary>Cells an effect's touch must search: the touch (a cannon arm's while one flies)
        /// plus the ball edge, at least one cell and at most MaxEffectReachCells.</summary>
        static int EffectReachCells(float cell, bool projective, float reach)
        {
            // The result is the touch radius plus the ball edge, divided by cell size and rounded
            // up. For example, touch 1.5, reach 0.5 and cell 0.8 give ceil(2.5) = 3 cells.
            float touch = projective ? CannonReachWorld : EffectTouchRadius;
            return Mathf.Clamp(Mathf.CeilToInt((touch + reach) / cell), 1, MaxEffectReachCells);
        }

        /// <summary>The world reach of an effect's touch: the larger of the touch and a live big shot.</summary>
        static float EffectReachWorld(float shotRadius, bool projective)
        {
            // The shot radius is capped at MaxShotRadius, and a shot radius of 0 leaves only the
            // touch radius.
            return Mathf.Max(projective ? CannonReachWorld : EffectTouchRadius, Mathf.Min(shotRadius, MaxShotRadius));
        }

        /// <summary>Cells a big shot's blast must search, at most MaxShotReachCells.</summary>
        static int ShotReachCells(float cell, float shotRadius, float reach)
        {
            // As in EffectReachCells, the cap keeps a very large shot from walking more than
            // MaxShotReachCells cells.
            return Mathf.Clamp(Mathf.CeilToInt((Mathf.Min(shotRadius, MaxShotRadius) + reach) / cell), 1, MaxShotReachCells);
        }

        /// <summary>The black-hole volumes the held pass reads, by volume index: the first four in
        /// holeListA, the next four in holeListB, -1 past the last. Returns how many.</summary>
        int StageHoleList()
        {
            int n = 0;
            // Stops once MaxRenderedHoles holes are listed, so any later black holes are ignored.
            for (int i = 0; i < volumeCount && n < MaxRenderedHoles; i++)
            {
                if (volumesStaging[i].kind != BuildableVolume.KindBlackHole) continue;
                // For example, black holes at volume indices 2 and 5 give holeListA = [2, 5, -1,
                // -1], with holeListB all -1.
                if (n < 4) holeListA[n] = i; else holeListB[n - 4] = i;
                n++;
            }
            // Unused slots are filled with -1, so entries left from a previous tick cannot stay in
            // the list.
            for (int k = n; k < MaxRenderedHoles; k++)
            {
                if (k < 4) holeListA[k] = -1; else holeListB[k - 4] = -1;
            }
            return n;
        }

        /// <summary>A bit per blast stamp seen within BlastStampHoldSeconds of `now`.</summary>
        uint LiveStamps(float now)
        {
            uint live = 0u;
            // Stamp 0 is never checked, and a stamp with seen time 0 counts as never seen. For
            // example, stamp 3 seen within the hold time sets bit 8.
            for (uint s = 1u; s <= MaxBlastStamp; s++)
                if (stampSeenAt[s] > 0f && now - stampSeenAt[s] <= BlastStampHoldSeconds) live |= 1u << (int)s;
            return live;
        }

        /// <summary>Read back the cull-check miss counters (a synchronous GPU readback).</summary>
        public uint[] ReadCullCounts()
        {
            // Returns all zeros when the counters were never created; otherwise GetData waits for
            // the GPU.
            var counts = new uint[CullCounters];
            if (cullCounts != null) cullCounts.GetData(counts);
            return counts;
        }

        /// <summary>Run the active cull-check kernels over the freshly built scan.</summary>
        void RunCullCheck(GraphicsBuffer starts, int pg)
        {
            // The counters are created and zeroed once, and this method never resets them, so
            // misses add up across checks.
            if (cullCounts == null)
            {
                cullCounts = NewBuffer(CullCounters, sizeof(uint));
                cullCounts.SetData(new uint[CullCounters]);
            }
            // CheckProj tells the kernel whether projectile tiles were filled this tick.
            compute.SetInt(Ids.CheckProj, projMarked ? 1 : 0);
            compute.SetBuffer(kCheckCulls, Ids.CullMisses, cullCounts);
            compute.SetBuffer(kCheckCulls, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kCheckCulls, Ids.FlagsRO, flags);
            compute.SetBuffer(kCheckCulls, Ids.PositionsRO, positions);
            compute.SetBuffer(kCheckCulls, Ids.Volumes, volumesBuffer);
            compute.SetBuffer(kCheckCulls, Ids.VolTilesRO, volTiles);
            compute.SetBuffer(kCheckCulls, Ids.ProjTilesRO, projTiles);
            compute.SetBuffer(kCheckCulls, Ids.CellCountsRO, cellCounts);
            compute.SetBuffer(kCheckCulls, Ids.CellStartsRO, starts);
            compute.Dispatch(kCheckCulls, pg, 1, 1);
        }

        /// <summary>
        /// Clear the effect tile mask, then mark the tiles that hold effect particles.
        /// </summary>
        void MarkEffectTiles(GraphicsBuffer starts, int pg)
        {
            // The effect mask is sized from projTileDims, so it uses the same tile grid as the
            // projectile mask.
            int tileCount = projTileDims.x * projTileDims.y;
            compute.SetInt(Ids.TileMaskCount, tileCount);
            compute.SetBuffer(kClearTileMask, Ids.TileMask, effectTiles);
            // Clearing first keeps marks from an earlier tick out of the mask.
            compute.Dispatch(kClearTileMask, Groups(tileCount), 1, 1);
            compute.SetBuffer(kMarkEffects, Ids.TileMask, effectTiles);
            compute.SetBuffer(kMarkEffects, Ids.FlagsRO, flags);
            compute.SetBuffer(kMarkEffects, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kMarkEffects, Ids.CellStartsRO, starts);
            compute.Dispatch(kMarkEffects, pg, 1, 1);
        }

    }
}
