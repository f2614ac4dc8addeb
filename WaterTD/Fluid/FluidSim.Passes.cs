/*
 * Runs the fluid simulation's GPU passes and queues asynchronous readbacks of their results. Each
 * pass binds buffers and values on the shared `compute` shader and then dispatches a kernel, so
 * the bindings for a kernel have to be set before its dispatch. Compact marks the live particles,
 * prefix-sums the marks with RunScan, and hands the returned buffer to the hole and move kernels.
 * ProcessSpawns raises the CPU-side AliveCount for each queued command and advances a shared seed.
 * PollReadback spaces its requests out by frame count and tags each one with the current
 * resetGeneration.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
namespace WaterTD.Fluid
{
    public partial class FluidSim : MonoBehaviour, ICreditCounters
    {
        void RunEffectCullCheck(GraphicsBuffer starts, int pg)
        {
            // The counter buffer is created and zeroed only on first use; later calls dispatch
            // into the same counters without clearing them here.
            if (cullCounts == null) { cullCounts = NewBuffer(CullCounters, 4); cullCounts.SetData(new uint[CullCounters]); }
            compute.SetBuffer(kCheckEffectCulls, Ids.CullMisses, cullCounts);
            compute.SetBuffer(kCheckEffectCulls, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kCheckEffectCulls, Ids.FlagsRO, flags);
            compute.SetBuffer(kCheckEffectCulls, Ids.EffectDataRO, effectData);
            compute.SetBuffer(kCheckEffectCulls, Ids.PositionsRO, positions);
            compute.SetBuffer(kCheckEffectCulls, Ids.EffectTilesRO, effectTiles);
            compute.SetBuffer(kCheckEffectCulls, Ids.CellCountsRO, cellCounts);
            compute.SetBuffer(kCheckEffectCulls, Ids.CellStartsRO, starts);
            // pg is the caller's group count for the particle pass, and starts is the cell-start
            // scan that the caller built for this frame.
            compute.Dispatch(kCheckEffectCulls, pg, 1, 1);
        }
        void MarkProjectileTiles(GraphicsBuffer starts, int pg)
        {
            // The whole tile mask is cleared before marking, so tiles marked on an earlier call do
            // not persist; for example, 16 by 8 dims give 128 entries and Groups(128) groups.
            int tileCount = projTileDims.x * projTileDims.y;
            compute.SetInt(Ids.TileMaskCount, tileCount);
            compute.SetBuffer(kClearTileMask, Ids.TileMask, projTiles);
            compute.Dispatch(kClearTileMask, Groups(tileCount), 1, 1);
            compute.SetBuffer(kMarkProjectiles, Ids.TileMask, projTiles);
            compute.SetBuffer(kMarkProjectiles, Ids.FlagsRO, flags);
            compute.SetBuffer(kMarkProjectiles, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kMarkProjectiles, Ids.CellStartsRO, starts);
            // The mark dispatch must follow the clear, because both kernels write the same
            // projTiles buffer.
            compute.Dispatch(kMarkProjectiles, pg, 1, 1);
        }
        void TraceBeams()
        {
            // With no beams, beamTracedCount and beamKeyTraced keep their values from the last
            // traced batch.
            if (beamCount <= 0) return;
            // Snapshot both arrays: the staging buffers are refilled as the
            // traced event is applied and a reset between submit and readback
            // would otherwise let this frame's requests address the next one.
            beamReqs.SetData(beamStaging, 0, 0, beamCount);
            compute.SetInt(Ids.BeamCount, beamCount);
            compute.SetBuffer(kTraceBeams, Ids.BeamReqs, beamReqs);
            compute.SetBuffer(kTraceBeams, Ids.BeamSegs, beamSegs);
            // Black is bound when there is no terrain SDF, so the kernel always has a texture in
            // this slot.
            compute.SetTexture(kTraceBeams, Ids.TerrainSdf, (Texture)terrainSdf ?? Texture2D.blackTexture);
            // A dummy buffer takes the place of missing runways, so the slot is never left
            // unbound.
            compute.SetBuffer(kTraceBeams, Ids.Runways, runways != null ? runways : RunwayDummy());
            // A single group covers all beamCount requests.
            compute.Dispatch(kTraceBeams, 1, 1, 1);
            // The keys for this batch go to beamKeyTraced, which PollReadback later copies into
            // beamKeyAsked alongside the beamSegs read.
            Array.Copy(beamKeyStaging, beamKeyTraced, beamCount);
            beamTracedCount = beamCount;
        }
        void CountWater(int groups)
        {
            // The counter is cleared even when groups is zero, so an empty pass still leaves a
            // zeroed count behind.
            compute.SetBuffer(kClearWaterCount, Ids.AliveCounter, aliveCounter);
            compute.Dispatch(kClearWaterCount, 1, 1, 1);
            if (groups <= 0) return;
            compute.SetBuffer(kCountWater, Ids.AliveCounter, aliveCounter);
            compute.SetBuffer(kCountWater, Ids.Hp, hp);
            compute.SetBuffer(kCountWater, Ids.FlagsRO, flags);
            compute.SetBuffer(kCountWater, Ids.BallSizesRO, ballSizes);
            compute.Dispatch(kCountWater, groups, 1, 1);
        }
        /// <summary>
        /// first and count are cell indices in rows of width cells; PollReadback passes r0*width
        /// and (r1-r0+1)*width, so width 64 and rows 3 to 5 give first 192 and count 192.
        /// </summary>
        void BinWaterRows(int first, int count)
        {
            if (count <= 0) return;
            compute.SetInt(Ids.WaterCellsFirst, first);
            compute.SetInt(Ids.WaterCellsCount, count);
            compute.SetBuffer(kClearWaterCells, Ids.WaterCells, waterCells);
            compute.Dispatch(kClearWaterCells, Groups(count), 1, 1);
            // The requested cells are cleared even with no live particles, so a readback then
            // returns zeros instead of old counts.
            if (AliveCount <= 0) return;
            compute.SetBuffer(kBinWater, Ids.WaterCells, waterCells);
            compute.SetBuffer(kBinWater, Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kBinWater, Ids.Hp, hp);
            compute.SetBuffer(kBinWater, Ids.FlagsRO, flags);
            compute.SetBuffer(kBinWater, Ids.PositionsRO, positions);
            compute.Dispatch(kBinWater, Groups(AliveCount), 1, 1);
        }
        bool HasKillingVolume()
        {
            // Returns true at the first drain, laser, tesla or black-hole volume, and returns
            // false when volumeCount is zero.
            for (int i = 0; i < volumeCount; i++)
            {
                BuildableVolume v = volumesStaging[i];
                if (v.kind == BuildableVolume.KindDrain) return true;
                if (v.kind == BuildableVolume.KindLaser || v.kind == BuildableVolume.KindTesla || v.kind == BuildableVolume.KindBlackHole) return true;
            }
            return false;
        }
        void UploadDrainBudgets(float dt)
        {
            // Both staging arrays are zeroed on every call, so a slot with no drain this frame
            // uploads a budget and cap of 0.
            Array.Clear(drainBudgetStaging, 0, MaxSlots);
            Array.Clear(drainCapStaging, 0, MaxSlots);
            // particleHp is floored at 0.01, so a zero or negative setting cannot cancel out the
            // fixed-point scale.
            float hpScale = Mathf.Max(0.01f, settings.particleHp) * DrainBudgetFixedPoint;
            for (int i = 0; i < volumeCount; i++)
            {
                BuildableVolume v = volumesStaging[i];
                // A drain index past the staging arrays is skipped and contributes nothing.
                if (v.drainIndex >= MaxSlots) continue;
                float dps, scale;
                switch (v.kind)
                {
                    case BuildableVolume.KindDrain:
                        dps = v.dps; scale = hpScale;
                        // The fractional part carries over to the next frame.
                        if (dps > 0f)
                        {
                            // Worked example: dps 3, dt 0.02 and scale 1000 add 60; with 0.4
                            // already carried, the accumulator holds 60.4, the budget is 60, and
                            // 0.4 stays behind for the next frame.
                            drainAccum[v.drainIndex] += dps * dt * scale;
                            uint budget = (uint)drainAccum[v.drainIndex];
                            drainAccum[v.drainIndex] -= budget;
                            drainBudgetStaging[v.drainIndex] = budget;
                            // The cap is never lower than this frame's budget; otherwise it is the
                            // dps over DrainBankSeconds at the same scale.
                            drainCapStaging[v.drainIndex] = (uint)Mathf.Max(budget, dps * DrainBankSeconds * scale);
                        }
                        break;
                    default: break;
                }
            }
            drainBudgetAdd.SetData(drainBudgetStaging);
            drainBudgetCap.SetData(drainCapStaging);
            compute.SetBuffer(kAddDrainBudgets, Ids.DrainBudgets, drainBudgets);
            compute.SetBuffer(kAddDrainBudgets, Ids.DrainBudgetAdd, drainBudgetAdd);
            compute.SetBuffer(kAddDrainBudgets, Ids.DrainBudgetCap, drainBudgetCap);
            // One group applies the per-slot additions and caps to drainBudgets on the GPU.
            compute.Dispatch(kAddDrainBudgets, 1, 1, 1);
        }
        void Compact()
        {
            // AliveCount is the CPU-side count, so a count of zero skips every compaction kernel.
            int count = AliveCount;
            if (count == 0) return;
            // With balls on, SplitBalls supplies the count that the rest of the pass uses.
            if (ballsOn) count = SplitBalls(count);
            int groups = Groups(count);
            compute.SetInt(Ids.CompactCount, count);
            compute.SetBuffer(kMarkAlive, Ids.Hp, hp);
            compute.SetBuffer(kMarkAlive, Ids.AliveCounter, aliveCounter);
            compute.SetBuffer(kMarkAlive, Ids.AliveFlags, aliveFlags);
            // SetFloat sets a shader-wide value rather than a per-kernel one, so it applies to
            // every kernel dispatched afterwards.
            compute.SetFloat(Ids.WildfireBurnSeconds, WildfireBurnSeconds);
            compute.SetBuffer(kMarkAlive, Ids.Flags, flags);
            compute.SetBuffer(kMarkAlive, Ids.Velocities, velocities);
            compute.SetBuffer(kMarkAlive, Ids.EffectData, effectData);
            compute.SetBuffer(kMarkAlive, Ids.BallSizesRO, ballSizes);
            // The Auto scopes wrap each dispatch in a profiler sample.
            using (SimStage.CompactMark.Auto()) compute.Dispatch(kMarkAlive, groups, 1, 1);
            GraphicsBuffer starts;
            // RunScan returns scanA, which holds the prefix sum of aliveFlags; scanA is reused by
            // every scan, so it must not be rescanned before kCompactMove is dispatched.
            using (SimStage.CompactScan.Auto()) starts = RunScan(aliveFlags, count);
            compute.SetBuffer(kCompactHoles, Ids.AliveFlagsRO, aliveFlags);
            compute.SetBuffer(kCompactHoles, Ids.CellStartsRO, starts);
            compute.SetBuffer(kCompactHoles, Ids.CompactMap, compactMap);
            compute.SetBuffer(kCompactHoles, Ids.AliveCounter, aliveCounter);
            // compactMap is written here and then read back as CompactHolesRO by the move kernels.
            using (SimStage.CompactHoles.Auto()) compute.Dispatch(kCompactHoles, groups, 1, 1);
            BindParticles(kCompactMove);
            compute.SetBuffer(kCompactMove, Ids.AliveFlagsRO, aliveFlags);
            compute.SetBuffer(kCompactMove, Ids.CellStartsRO, starts);
            compute.SetBuffer(kCompactMove, Ids.CompactHolesRO, compactMap);
            compute.SetBuffer(kCompactMove, Ids.HoleHeld, holeHeld);
            using (SimStage.CompactMove.Auto()) compute.Dispatch(kCompactMove, groups, 1, 1);
            // Ball sizes are moved with the same flags, starts and map, so they stay aligned with
            // their particles.
            if (BallsOn)
            {
                compute.SetBuffer(kCompactMoveBalls, Ids.AliveFlagsRO, aliveFlags);
                compute.SetBuffer(kCompactMoveBalls, Ids.CellStartsRO, starts);
                compute.SetBuffer(kCompactMoveBalls, Ids.CompactHolesRO, compactMap);
                compute.SetBuffer(kCompactMoveBalls, Ids.BallSizes, ballSizes);
                compute.Dispatch(kCompactMoveBalls, groups, 1, 1);
            }
        }
        /// <summary>
        /// Compacts the pool now, for a caller that reads it back on this frame.
        /// </summary>
        public void CompactNow()
        {
            // Queues the same compaction as the simulation step; AliveCount is not changed here.
            Compact();
        }
        GraphicsBuffer RunScan(GraphicsBuffer src, int count)
        {
            // Ceiling division; for example, a block size of 512 and a count of 300000 give 586
            // blocks, then 2 sum blocks, which takes the three-level path.
            int blocks = (count + ScanBlockElems - 1) / ScanBlockElems;
            compute.SetInt(Ids.NumCells, count);
            compute.SetBuffer(kScanBlocks, Ids.ScanSrc, src);
            compute.SetBuffer(kScanBlocks, Ids.ScanDst, scanA);
            compute.SetBuffer(kScanBlocks, Ids.ScanSums, scanB);
            // The first level writes per-block scans to scanA and each block's total to scanB.
            compute.Dispatch(kScanBlocks, blocks, 1, 1);
            // A single block leaves scanA complete with no offsets to add.
            if (blocks > 1)
            {
                int sumBlocks = (blocks + ScanBlockElems - 1) / ScanBlockElems;
                GraphicsBuffer offsets = scanB;
                if (sumBlocks > 1)
                {
                    // Three levels: blocks -> sumBlocks -> 1.
                    compute.SetInt(Ids.NumCells, blocks);
                    compute.SetBuffer(kScanBlocks, Ids.ScanSrc, scanB);
                    compute.SetBuffer(kScanBlocks, Ids.ScanDst, scanD);
                    compute.SetBuffer(kScanBlocks, Ids.ScanSums, scanC);
                    // The block totals in scanB are scanned into scanD, and each group's total is
                    // written to scanC.
                    compute.Dispatch(kScanBlocks, sumBlocks, 1, 1);
                    compute.SetInt(Ids.ScanSumCount, sumBlocks);
                    compute.SetBuffer(kScanSums, Ids.ScanSums, scanC);
                    // One group scans the group totals in scanC.
                    compute.Dispatch(kScanSums, 1, 1, 1);
                    compute.SetBuffer(kScanAdd, Ids.ScanDst, scanD);
                    compute.SetBuffer(kScanAdd, Ids.ScanSums, scanC);
                    // Adding the scanC offsets to scanD gives a complete scan of the block totals.
                    compute.Dispatch(kScanAdd, Groups(blocks), 1, 1);
                    // NumCells goes back to count, because the final add runs over the full
                    // element range.
                    compute.SetInt(Ids.NumCells, count);
                    offsets = scanD;
                }
                else
                {
                    // Two levels: the block totals fit in one group and are scanned in place in
                    // scanB.
                    compute.SetInt(Ids.ScanSumCount, blocks);
                    compute.SetBuffer(kScanSums, Ids.ScanSums, scanB);
                    compute.Dispatch(kScanSums, 1, 1, 1);
                }
                compute.SetBuffer(kScanAdd, Ids.ScanDst, scanA);
                compute.SetBuffer(kScanAdd, Ids.ScanSums, offsets);
                // Adds each block's offset to its elements in scanA.
                compute.Dispatch(kScanAdd, Groups(count), 1, 1);
            }
            // The result is always in scanA, whichever path was taken.
            return scanA;
        }
        void BindParticles(int kernel)
        {
            compute.SetBuffer(kernel, Ids.Positions, positions);
            compute.SetBuffer(kernel, Ids.PrevPositions, prevPositions);
            compute.SetBuffer(kernel, Ids.Velocities, velocities);
            compute.SetBuffer(kernel, Ids.Pressures, pressures);
            compute.SetBuffer(kernel, Ids.Hp, hp);
            compute.SetBuffer(kernel, Ids.AliveCounter, aliveCounter);
            compute.SetBuffer(kernel, Ids.Flags, flags);
            compute.SetBuffer(kernel, Ids.EffectData, effectData);
        }
        void BindGrid(int kernel, GraphicsBuffer starts)
        {
            compute.SetBuffer(kernel, Ids.CellCounts, cellCounts);
            compute.SetBuffer(kernel, Ids.LocalOffsets, localOffsets);
            // A null starts falls back to scanA, which holds the most recent scan.
            compute.SetBuffer(kernel, Ids.CellStartsIncl, starts ?? scanA);
        }
        void SetInt2(string name, int x, int y)
        {
            // Reusing the int2 array avoids allocating a new array on every call.
            int2[0] = x;
            int2[1] = y;
            compute.SetInts(name, int2);
        }
        void PushUniforms(float subDt)
        {
            compute.SetFloat(Ids.DeltaTime, subDt);
            compute.SetVector(Ids.Gravity, settings.gravity);
            PushBallUniforms();
            compute.SetInt(Ids.GravityMode, (int)settings.gravityMode);
            compute.SetVector(Ids.GravityPoint, GravityPoint);
            compute.SetFloat(Ids.GravitySoftening, Mathf.Max(0.01f, settings.gravitySoftening));
            // Base pull is on only when both the field and its buffer exist, and its dims, origin
            // and cell size are pushed only in that case.
            bool pull = basePull != null && basePullBuffer != null;
            compute.SetInt(Ids.BasePullOn, pull ? 1 : 0);
            if (pull)
            {
                SetInt2("_BasePullDims", basePull.Width, basePull.Height);
                compute.SetVector(Ids.BasePullOrigin, basePull.Origin);
                compute.SetFloat(Ids.BasePullCell, basePull.Cell);
            }
            compute.SetFloat(Ids.GravityScale, GravityScale);
            WaterKinds.Push(compute);
            compute.SetFloat(Ids.TopSpeed, Mathf.Max(0f, settings.topSpeed));
            compute.SetFloat(Ids.TopSpeedEase, Mathf.Max(0f, settings.topSpeedEase));
            compute.SetVector(Ids.ShockCentre, ShockCentre);
            compute.SetVector(Ids.ShockBand, ShockBand);
            compute.SetFloat(Ids.ShockKick, ShockKick);
            compute.SetFloat(Ids.H, Mathf.Max(0.05f, settings.interactionRadius));
            compute.SetFloat(Ids.RestDensity, settings.restDensity);
            compute.SetFloat(Ids.Stiffness, settings.stiffness);
            compute.SetFloat(Ids.NearStiffness, settings.nearStiffness);
            compute.SetFloat(Ids.Cohesion, settings.cohesion);
            // The relaxation share is kept between 0.25 and 1.
            compute.SetFloat(Ids.RelaxShare, Mathf.Clamp(settings.relaxationShare, 0.25f, 1f));
            compute.SetFloat(Ids.ViscositySigma, settings.viscositySigma);
            compute.SetFloat(Ids.ViscosityBeta, settings.viscosityBeta);
            compute.SetVector(Ids.BoundsMin, settings.BoundsMin);
            compute.SetVector(Ids.BoundsMax, settings.BoundsMax);
            SetInt2("_GridDims", gridDims.x, gridDims.y);
            compute.SetInt(Ids.NumCells, numCells);
            compute.SetInt(Ids.MaxParticles, maxParticles);
            compute.SetInt(Ids.VolumeCount, volumeCount);
            SetInt2("_ProjTileDims", projTileDims.x, projTileDims.y);
            SetInt2("_VolTileDims", volTileDims.x, volTileDims.y);
            compute.SetInt(Ids.HasTerrain, terrainSdf != null ? 1 : 0);
            compute.SetInt(Ids.HasBase, terrainMaterials != null ? 1 : 0);
            // Without a materials texture the dims are 1 by 1, so the kernel never receives zero
            // dims.
            SetInt2("_TerrainDims", terrainMaterials != null
                ? terrainMaterials.width : 1, terrainMaterials != null ? terrainMaterials.height : 1);
            compute.SetInt(Ids.EffectTerrainKill, settings.effectTerrainKill ? 1 : 0);
            compute.SetVector(Ids.TerrainMin, terrainMin);
            // When terrainSize.x is not positive, the inverse size is zero instead of a division
            // by zero; only x is tested.
            compute.SetVector(Ids.TerrainInvSize, terrainSize.x > 0
                ? new Vector2(1f / terrainSize.x, 1f / terrainSize.y) : Vector2.zero);
            compute.SetFloat(Ids.SdfTexel, Mathf.Max(terrainTexel, 0.01f));
            compute.SetInt(Ids.RunwayCount, runwayCountBound);
            compute.SetFloat(Ids.RunwayDrive, RunwayDrive);
            compute.SetFloat(Ids.RunwayAccel, Mathf.Max(0f, settings.runwayAccel));
            compute.SetFloat(Ids.ParticleRadius, settings.particleRadius);
            compute.SetFloat(Ids.HitRadius, HitRadius);
            compute.SetFloat(Ids.EffectTouch, EffectTouchRadius);
            compute.SetFloat(Ids.CannonArmRadius, CannonReachWorld);
            compute.SetFloat(Ids.ParticleHp, Mathf.Max(0.01f, settings.particleHp));
            compute.SetInt(Ids.Tick, tickIndex);
            compute.SetFloat(Ids.BurnBoil, settings.burnBoil);
            compute.SetFloat(Ids.BurnShudder, settings.burnShudder);
            compute.SetFloat(Ids.RoundShove, settings.roundShove);
            compute.SetFloat(Ids.RoundPart, settings.roundPart);
            compute.SetFloat(Ids.ZapStiffen, Mathf.Clamp01(settings.stiffen));
            compute.SetFloat(Ids.ZapHoldSeconds, Mathf.Max(0f, settings.stiffenHoldSeconds));
            compute.SetFloat(Ids.ZapTwitch, settings.stiffenTwitch);
            compute.SetFloat(Ids.LaserPart, settings.beamPart);
            // Erosion needs both the damage target and the terrain SDF.
            bool erosion = erosionDamage != null && terrainSdf != null;
            compute.SetInt(Ids.ErosionOn, erosion ? 1 : 0);
            compute.SetFloat(Ids.KImpact, erosionParams.impactScale);
            compute.SetFloat(Ids.KShear, erosionParams.shearScale);
            compute.SetFloat(Ids.KFlow, erosionParams.flowScale);
            compute.SetFloat(Ids.KFlowPressure, erosionParams.flowPressure);
            compute.SetFloat(Ids.KPressure, erosionParams.pressureScale);
            compute.SetFloat(Ids.KStatic, erosionParams.staticScale);
            compute.SetFloat(Ids.KStaticSpeed, erosionParams.staticSpeed);
            compute.SetFloat(Ids.KPressMoving, Mathf.Clamp01(erosionParams.pressMoving));
            compute.SetFloat(Ids.ErosionPower, erosionParams.power);
            compute.SetFloat(Ids.ContactBand, erosionParams.contactBand);
            if (erosion)
            {
                // With erosion off, the damage and tile dims fall back to 1 by 1.
                SetInt2("_DamageDims", terrainSdf.width, terrainSdf.height);
                SetInt2("_TileDims", erosionTileDims.x, erosionTileDims.y);
            }
            else
            {
                SetInt2("_DamageDims", 1, 1);
                SetInt2("_TileDims", 1, 1);
            }
        }
        void ProcessSpawns()
        {
            // Returns early when there is nothing to spawn or emit, which leaves the seed and the
            // counts unchanged.
            if (pendingSpawns.Count == 0 && pendingEmits.Count == 0) return;
            foreach (SpawnCmd cmd in pendingSpawns)
            {
                ReservePool(cmd.count);
                compute.SetInt(Ids.SpawnFlags, (int)cmd.flags);
                compute.SetVector(Ids.SpawnMix, cmd.mix);
                // Any spawn carrying the arriving flag sets prefillLanded, and this loop never
                // clears it again.
                if ((cmd.flags & FlagArriving) != 0) prefillLanded = true;
                compute.SetInt(Ids.SpawnCount, cmd.count);
                compute.SetVector(Ids.SpawnOrigin, cmd.origin);
                compute.SetVector(Ids.SpawnSpacing, cmd.spacing);
                compute.SetInt(Ids.SpawnRows, cmd.rows);
                compute.SetVector(Ids.SpawnJitter, cmd.jitter);
                compute.SetVector(Ids.SpawnVelocity, cmd.velocity);
                compute.SetFloat(Ids.SpawnHpMul, Mathf.Max(0.01f, cmd.hpMul));
                // This step of the linear congruential generator wraps modulo 2^32 in uint
                // arithmetic, and spawns and emits share it, so every command gets a new seed.
                compute.SetInt(Ids.Seed, (int)(spawnSeed = spawnSeed * 747796405u + 2891336453u));
                compute.SetBuffer(kSpawnReserve, Ids.AliveCounter, aliveCounter);
                compute.SetBuffer(kSpawnReserve, Ids.SpawnInfo, spawnInfo);
                // The reserve kernel runs against aliveCounter and spawnInfo before kSpawn reads
                // spawnInfo, so the two dispatches must stay in this order.
                compute.Dispatch(kSpawnReserve, 1, 1, 1);
                BindParticles(kSpawn);
                compute.SetBuffer(kSpawn, Ids.SpawnInfo, spawnInfo);
                compute.Dispatch(kSpawn, Groups(cmd.count), 1, 1);
                if (ballsOn) LayBalls(cmd.ballSize, cmd.count);
                // bigBallsLaid counts spawns whose ball size is at least 1 and below
                // BallMath.Smallest.
                if (ballsOn && cmd.ballSize >= 1 && cmd.ballSize < BallMath.Smallest) bigBallsLaid++;
                // The CPU count is capped at maxParticles; for example, 950 alive plus 100 with a
                // cap of 1000 gives 1000.
                AliveCount = Mathf.Min(maxParticles, AliveCount + cmd.count);
                spawnedTotal += cmd.count;
            }
            pendingSpawns.Clear();
            foreach (EmitCmd cmd in pendingEmits)
            {
                ReservePool(cmd.count);
                compute.SetInt(Ids.SpawnCount, cmd.count);
                compute.SetVector(Ids.EmitOrigin, cmd.origin);
                compute.SetVector(Ids.EmitDir, cmd.dir);
                compute.SetFloat(Ids.EmitSpread, cmd.spreadRad);
                compute.SetFloat(Ids.EmitLateral, cmd.lateralHalfWidth);
                compute.SetFloat(Ids.EmitSpeed, cmd.speed);
                compute.SetFloat(Ids.EmitHp, cmd.hp);
                // FlameEmberLifeFull keeps the hp of the latest flame emit.
                if (cmd.type == TypeFlame) FlameEmberLifeFull = cmd.hp;
                compute.SetFloat(Ids.EmitLifeJitter, Mathf.Clamp(FlameLifeJitter, 0f, 0.9f));
                compute.SetFloat(Ids.EmitBudget, cmd.budget);
                compute.SetFloat(Ids.EmitParam, cmd.param);
                compute.SetFloat(Ids.EmitBurnSeconds, cmd.burnSeconds);
                compute.SetFloat(Ids.EmitContact, cmd.contactDamage);
                compute.SetFloat(Ids.EmitRadius, cmd.radius);
                // Only the low 12 bits of the source are kept, so 4097 becomes 1.
                compute.SetInt(Ids.EmitSource, ((int)cmd.source) & 0xFFF);
                // Type and flags are combined with OR, and the credit is masked to 0 to 63 before
                // it is shifted by FxCreditShift, so a credit of 70 becomes 6.
                compute.SetInt(Ids.EmitType, (int)(cmd.type | cmd.flags) | (((int)cmd.credit & 63) << FxCreditShift));
                // The pre-increment gives the first emit serial 1.
                compute.SetInt(Ids.EmitSerial, (int)++emitSerial);
                compute.SetInt(Ids.Seed, (int)(spawnSeed = spawnSeed * 747796405u + 2891336453u));
                compute.SetBuffer(kSpawnReserve, Ids.AliveCounter, aliveCounter);
                compute.SetBuffer(kSpawnReserve, Ids.SpawnInfo, spawnInfo);
                compute.Dispatch(kSpawnReserve, 1, 1, 1);
                BindParticles(kEmit);
                compute.SetBuffer(kEmit, Ids.SpawnInfo, spawnInfo);
                compute.Dispatch(kEmit, Groups(cmd.count), 1, 1);
                AliveCount = Mathf.Min(maxParticles, AliveCount + cmd.count);
                spawnedTotal += cmd.count;
                effectEverEmitted = true;
                float release = simTime + EffectTailSeconds;
                if ((cmd.flags & FlagWildfireEmber) != 0)
                    release += (Mathf.Clamp(WildfireJumps, 0, MaxWildfireJumps) + 1) * cmd.burnSeconds;
                // Max keeps the longest window that any emit asked for.
                effectWindowUntil = Mathf.Max(effectWindowUntil, release);
            }
            pendingEmits.Clear();
        }
        void HoldZapWindow(float dt)
        {
            effectEverEmitted = true;
            // The window is held for the stiffen time plus two steps of dt.
            effectWindowUntil = Mathf.Max(effectWindowUntil, simTime + Mathf.Max(0f, settings.stiffenHoldSeconds) + dt * 2f);
        }
        void PollReadback()
        {
            // The alive count is read every frame while balls are on and every 15th frame
            // otherwise, with only one request in flight at a time.
            if (!alivePending && (ballsOn || Time.frameCount % 15 == 0) && aliveCounter != null)
            {
                alivePending = true;
                // The spawn total, generation and big-ball count are captured now and handed to
                // OnAliveRead together with the result.
                spawnedAtRequest = spawnedTotal;
                int gen = resetGeneration;
                aliveReads ??= new ReadbackPool<(int req, int gen, int bigLaid)>(OnAliveRead);
                AsyncGPUReadback.Request(aliveCounter, aliveReads.For((spawnedAtRequest, gen, bigBallsLaid)));
            }
            // Deaths are requested on even frames while particles are alive, and kills on frames
            // where frameCount % 15 is 7.
            bool wantDeaths = !deathsPending && Time.frameCount % 2 == 0 && killCounters != null && AliveCount > 0;
            bool wantKills = !killsPending && Time.frameCount % 15 == 7 && killCounters != null;
            // On a frame such as 22, both conditions hold, so one request carries both flags.
            if (wantDeaths || wantKills)
            {
                // One round-trip serves both producer kinds.
                if (wantDeaths) deathsPending = true;
                if (wantKills) killsPending = true;
                int gen = resetGeneration;
                killReads ??= new ReadbackPool<(bool d, bool k, int g)>(OnKillRead);
                AsyncGPUReadback.Request(killCounters, killReads.For((wantDeaths, wantKills, gen)));
            }
            // Contacts are requested on frames where frameCount % 5 is 2, along with a snapshot of
            // the volume keys they belong to.
            if (!contactsPending && Time.frameCount % 5 == 2 && volumeContacts != null && volumeCount > 0)
            {
                contactsPending = true;
                int gen = resetGeneration;
                Array.Copy(volumeKeyCounted, volumeKeyAsked, volumeCountedCount);
                volumeAskedCount = volumeCountedCount;
                contactReads ??= new ReadbackPool<int>(OnContactsRead);
                AsyncGPUReadback.Request(volumeContacts, contactReads.For(gen));
            }
            // Beam segments are requested on frames where frameCount % 5 is 4, and the traced keys
            // are copied so later tracing does not change what this read is matched against.
            if (!beamsPending && Time.frameCount % 5 == 4 && beamSegs != null && beamCount > 0)
            {
                beamsPending = true;
                int gen = resetGeneration;
                Array.Copy(beamKeyTraced, beamKeyAsked, beamTracedCount);
                beamAskedCount = beamTracedCount;
                beamReads ??= new ReadbackPool<int>(OnBeamsRead);
                AsyncGPUReadback.Request(beamSegs, beamReads.For(gen));
            }
            int requestFrame = Time.frameCount;
            // A grid read is wanted only if it was asked for on this frame or the previous one and
            // the wanted range is not empty.
            bool wanted = gridWantFrame >= requestFrame - 1 && gridWantLo <= gridWantHi;
            if (!gridPending && wanted && requestFrame - gridLastRequest >= GridReadbackFrames
                && waterCells != null && numCells > 0)
            {
                Vector2Int rows = GridRows(gridWantLo, gridWantHi, GridOrigin.y, CellSize, gridDims.y);
                // The range is reset to empty, so later requests build a fresh span.
                gridWantLo = float.PositiveInfinity; gridWantHi = float.NegativeInfinity;
                // A long gap means the reader stopped: zero its rows so the
                // re-requested data replaces rather than joins stale counts.
                bool lapsed = requestFrame - gridLastRequest > GridLapseFrames;
                gridLastRequest = requestFrame;
                // Clearing the counts sets the stored rows to the empty span 0 to -1 and bumps
                // GridVersion.
                if (lapsed && GridCounts != null) { Array.Clear(GridCounts, 0, GridCounts.Length); gridRow0 = 0; gridRow1 = -1; GridVersion++; }
                gridPending = true;
                int gen = resetGeneration;
                int width = gridDims.x; int r0 = rows.x, r1 = rows.y;
                gridReads ??= new ReadbackPool<GridRead>(OnGridRead);
                // The rows are re-binned just before the request, so the GPU fills them before the
                // copy is taken.
                BinWaterRows(r0 * width, (r1 - r0 + 1) * width);
                // Only the touched rows travel.
                AsyncGPUReadback.Request(waterCells, (r1 - r0 + 1) * width * sizeof(uint), r0 * width * sizeof(uint),
                    gridReads.For(new GridRead { gen = gen, dims = gridDims, w = width, r0 = r0, r1 = r1, cells = numCells }));
            }
            // The inlet and whirlpool readbacks are polled on every call, whatever the grid branch
            // did.
            PollInletReadback();
            PollWhirlpoolReadback();
        }
    }
}
