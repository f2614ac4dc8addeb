using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterTD.Fluid
{
    public partial class FluidSim : MonoBehaviour, ICreditCounters
    {
        private int PrefillRunways(InletPour pour)
        {
            // This is the water credit one enqueued unit represents: one ball's weight when balls
            // are on, otherwise 1.
            int cost = ballsOn ? BallMath.Weight(1) : 1;
            float spacing = InletMath.RestSpacing(CellSize, pour.fill)
                          * (ballsOn ? BallMaxScale : 1f);
            // Speed is floored at 1 so the laid strip always moves along the face.
            float speed   = Mathf.Max(pour.speed, 1f);

            // The source end is not a runway cell: the redirect's band sits at the foot of every
            // runway and catches the prefilled strip, bouncing it back toward the ladder.
            float seat = Mathf.Max(0f, settings.interactionRadius * 0.5f);

            int laid = 0;
            foreach (int id in pour.strips)
            {
                if (id < 0 || id >= inletStrips.Count || !inletStrips[id].hasRunway) continue;
                int want = pour.budget - laid;
                // This also skips every strip when the budget starts at zero or below.
                if (want <= 0) break;

                InletStrip strip = inletStrips[id];
                Vector2 face = RunwayAxis(strip.face);

                // Seat the strip past the catch band at the runway's closed end — toward the far
                // end, the way the flow is going — so it lays fully inside the runway rather than
                // straddling its foot and out over the grass.
                Rect seated = strip.runway;
                // Only the edge the flow leaves from is trimmed: a face pointing +x trims xMin,
                // and -x trims xMax. The final else takes every remaining face, including -y.
                if      (face.x > 0f) seated.xMin += seat; else if (face.x < 0f) seated.xMax -= seat;
                else if (face.y > 0f) seated.yMin += seat; else                 seated.yMax -= seat;

                int grid = InletMath.PrefillBlock(seated, face, spacing,
                                                  InletMath.UnitsFor(want, cost),
                                                  out Vector2 lay, out int perLane);
                if (grid > 0)
                {
                    // Landed can be fewer than grid, and only the landed units are credited.
                    int landed = Enqueue(grid, lay, new Vector2(spacing, spacing), perLane,
                                         face * speed, Mathf.Max(MinRateMultiplier, pour.hpMultiplier),
                                         (uint)ParticleFlags.PrefillCarry, WaterKinds.Mix(pour.mix.x, pour.mix.y));
                    if (ballsOn && landed > 0)
                    {
                        // The whole laydown is one seeded ball: a ball per lane is a mat of cards
                        // marching down one file, far too much to put on any front.
                        SpawnCmd emitted = pendingSpawns[pendingSpawns.Count - 1];
                        emitted.jitter   = Vector2.zero;
                        emitted.ballSize = 1;
                        pendingSpawns[pendingSpawns.Count - 1] = emitted;
                    }
                    // The credit is capped at what was still wanted, so laid never passes the
                    // budget. For example, with want 10, cost 4 and 3 units landed, it adds 10,
                    // not 12.
                    laid += Mathf.Min(want, landed * cost);
                }
            }
            return laid;
        }

        // Ends a sequence slot early. Bad IDs are ignored: disturbances mutate authored content.
        public void StopPour(int opening)
        {
            for (int s = 0; s < MaxSequences; s++)
            {
                if (pourSlots[s] != null && pourSlots[s].def.opening == opening)
                {
                    pourSlots[s] = null;
                    pourParams[s] = Vector4.zero;
                    inletPourMapDirty = true;
                    // Bumping the generation makes OnInletRead discard any readback requested
                    // before this stop. Every slot with this opening is cleared, not just the
                    // first.
                    inletGen++;
                }
            }
        }

        // Ends every slot; the visual follows when the shader stops seeing parameters.
        public void StopAllPours()
        {
            for (int s = 0; s < MaxSequences; s++)
            {
                if (pourSlots[s] != null)
                {
                    pourSlots[s] = null;
                    pourParams[s] = Vector4.zero;
                    inletPourMapDirty = true;
                }
            }
            // The generation moves once here, even when no slot was live.
            inletGen++; // StopAllPours is a genuine release of every slot.
        }

        // Whole waters actually injected for the opening's sequence (monitoring / tests).
        public int InletSpent(int opening)
        {
            ActivePour p = FindPour(opening);
            // Spent comes from the last asynchronous read, so it can lag the GPU by a few frames.
            return p == null ? 0 : p.spent;
        }

        // Seconds strip `strip` has been actively poured -- the clock the
        // schedule reads, and the only way to line events up with it.
        public float StripClock(int strip)
        {
            return strip >= 0 && strip < inletStrips.Count ? inletStrips[strip].clock : 0f;
        }

        // Whether the opening's sequence is currently blocked at its own board.
        public bool InletBlocked(int opening)
        {
            ActivePour p = FindPour(opening);
            // Blocked means no seat has been reached for at least InletBlockedSeconds of sim time,
            // measured across readbacks.
            return p != null && p.blockedFor >= InletBlockedSeconds;
        }

        // Synchronous read -- exact and current, for the monitor and tests only.
        public int InletSpentNow(int opening)
        {
            for (int s = 0; s < MaxSequences; s++)
                if (pourSlots[s] != null && pourSlots[s].def.opening == opening && inletPourState != null)
                {
                    // This reads only the spent word of the first slot whose opening matches, and
                    // WaitForCompletion stalls the CPU until the GPU catches up.
                    AsyncGPUReadbackRequest rq = AsyncGPUReadback.Request(inletPourState, sizeof(int),
                                                                          (s * PourStateStride + StateSpent) * 4);
                    rq.WaitForCompletion();
                    // A failed read reports zero rather than a stale value.
                    return rq.hasError ? 0 : rq.GetData<int>(0)[0];
                }
            return 0;
        }

        private ActivePour FindPour(int opening)
        {
            for (int s = 0; s < MaxSequences; s++)
                if (pourSlots[s] != null && pourSlots[s].def.opening == opening) return pourSlots[s];
            return null;
        }

        // Strip `strip`'s speed under the pour that owns it, or 0 when idle.
        private float PourSpeedOf(int strip)
        {
            for (int s = 0; s < MaxSequences; s++)
            {
                ActivePour p = pourSlots[s];
                // The first slot listing the strip wins, and its speed is returned unfloored.
                if (p?.def.strips == null) continue;
                foreach (int q in p.def.strips)
                    if (q == strip) return p.def.speed;
            }
            return 0f;
        }

        // One source front per strip. Its clocks advance once, no matter how many opening
        // parameter blocks may reference the strip.
        private void StepStripTargets(float dt)
        {
            // The clearing and the fed pass come before any target is written. A strip listed by
            // several pours is marked once here, so its clock advances exactly once by dt.
            System.Array.Clear(stripTarget, 0, stripTarget.Length);
            System.Array.Clear(stripFed, 0, stripFed.Length);
            for (int s = 0; s < MaxSequences; s++)
            {
                ActivePour p = pourSlots[s];
                int[] strips = p?.def.strips;
                if (strips == null) continue;
                foreach (int id in strips)
                    if (id >= 0 && id < inletStrips.Count && id < stripFed.Length) stripFed[id] = true;
            }
            for (int i = 0; i < inletStrips.Count && i < stripFed.Length; i++)
                if (stripFed[i]) inletStrips[i].clock += dt;

            for (int s = 0; s < MaxSequences; s++)
            {
                ActivePour p = pourSlots[s];
                if (p?.def.strips == null) continue;
                InletPour src = p.def;
                for (int ki = 0; ki < src.strips.Length; ki++)
                {
                    int id = src.strips[ki];
                    if (id < 0 || id >= inletStrips.Count || id >= stripTarget.Length) continue;
                    PourSequence seq = src.patterns != null && ki < src.patterns.Length ? src.patterns[ki] : null;
                    // A strip without a pattern at its index pours Steady.
                    PourKind kind = seq != null ? seq.KindAt(inletStrips[id].clock) : PourKind.Steady;
                    // A negative target marks a blob strip, and the orb upload below keys on that
                    // sign. Where pours share a strip, the later slot's target overwrites the
                    // earlier one.
                    stripTarget[id] = kind == PourKind.Blobs ? -InletMath.RestPerCell
                        : PourSequence.FillOf(kind, Mathf.Clamp(src.fill, InletMath.FillMin, InletMath.FillMax))
                          * InletMath.RestPerCell;
                    inletStrips[id].orbs.Step(dt, Mathf.Max(src.speed, 1f), kind == PourKind.Blobs);
                }
            }
            inletOrbCount = 0;
            for (int id = 0; id < inletStrips.Count && id < stripFed.Length; id++)
            {
                PourOrbs o = inletStrips[id].orbs;
                // Strips no pour feeds lose their orbs, so a pour that restarts begins with none.
                if (!stripFed[id]) { o.Clear(); continue; }
                if (stripTarget[id] >= 0f) continue; // only blob strips upload their orbs
                foreach (PourOrbs.Orb orb in o.Live)
                {
                    float half = orb.HalfChord;
                    // Orbs past MaxInletOrbs are dropped for this step rather than overflowing
                    // orbSlices.
                    if (half <= 0f || inletOrbCount >= MaxInletOrbs) continue;
                    // Each orb is packed as (a, half chord, strip id, 0).
                    orbSlices[inletOrbCount++] = new Vector4(orb.a, half, id, 0f);
                }
            }

            inletStripTarget.SetData(stripTarget);
            if (inletOrbCount > 0) inletOrbs.SetData(orbSlices, 0, 0, inletOrbCount);
        }

        private bool AnyPour()
        {
            for (int s = 0; s < MaxSequences; s++)
                if (pourSlots[s] != null) return true;
            return false;
        }

        private void EnsureInletBuffers()
        {
            // A negative kernel index means the kernels have not been looked up yet, so this
            // lookup runs once.
            if (kInletWant < 0)
            {
                kInletWant  = compute.FindKernel("InletWant");
                kInletGrant = compute.FindKernel("InletGrant");
                kInletWrite = compute.FindKernel("InletWrite");
                kRunwayArrive      = compute.FindKernel("RunwayArrive");
                kClearRunwayCount  = compute.FindKernel("ClearRunwayCount");
                kKillRunway = compute.FindKernel("KillRunway");
                kInletBallProbe = compute.FindKernel("InletBallProbe");
            }

            if (inletPourState == null)
            {
                // The shared state holds SharedTailInts words plus four; the first tail word is
                // the runway count that RunwayWaterNow and OnInletRead read.
                inletPourState  = NewBuffer(SharedTailInts + 4, 4);
                inletPourState.SetData(new int[SharedTailInts + 4]);
                // No grant has been written into this new buffer yet, so readbacks from it must
                // not true up the alive count.
                grantFresh      = false;
                inletPourParams = NewBuffer(MaxSequences, 4 * sizeof(float));
                inletPourMix    = NewBuffer(MaxSequences, sizeof(uint) * 2);
                // A rebuilt state buffer starts at zero, so each live slot's remaining budget and
                // spent count are restored from the CPU ledger.
                for (int s = 0; s < MaxSequences; s++)
                {
                    ActivePour p = pourSlots[s];
                    if (p == null) continue;
                    System.Array.Clear(pourStateStaging, 0, PourStateInts);
                    pourStateStaging[StateBudget] = Mathf.Max(0, p.def.budget - p.spent);
                    pourStateStaging[StateSpent] = p.spent;
                    inletPourState.SetData(pourStateStaging, 0, s * PourStateStride, PourStateInts);
                }
            }

            // Ranking tracks the grid and the ball setting.
            if (inletLayoutDirty || inletRankedFor != gridDims || inletLayoutBalls != ballsOn)
            {
                inletLayoutDirty = false;
                inletRankedFor   = gridDims;
                inletLayoutBalls = ballsOn;

                int total = 0;
                foreach (InletStrip s in inletStrips) { s.UseLayout(ballsOn); s.first = total; total += s.slots.Length; }
                inletSlotCount = total;

                // Every array is at least length one because a GraphicsBuffer cannot be created
                // with zero elements, even when no strip has slots.
                Vector2[] slots     = new Vector2[Mathf.Max(1, total)];
                uint[]    slotStrip = new uint[Mathf.Max(1, total)];
                uint[]    slotRank  = new uint[Mathf.Max(1, total)];
                Vector2[] probes = new Vector2[slots.Length];
                float[] along = new float[slots.Length];
                Vector2[] aims = new Vector2[Mathf.Max(1, inletStrips.Count)];
                Vector4[] axes = new Vector4[aims.Length];
                for (int i = 0; i < inletStrips.Count; i++)
                {
                    InletStrip strip = inletStrips[i];
                    Vector2[] landings = new Vector2[strip.slots.Length];
                    for (int s = 0; s < landings.Length; s++)
                        landings[s] = InletMath.LandingPoint(strip.slots[s], settings.BoundsMin, settings.BoundsMax, CellSize);
                    strip.ranks = InletMath.RanksInCell(landings, GridOrigin, CellSize, gridDims);
                    aims[i] = strip.aim;
                    axes[i] = new Vector4(strip.axis.x, strip.axis.y, strip.ballStep, 0f);
                    for (int s = 0; s < strip.slots.Length; s++)
                    {
                        slots[strip.first + s]     = strip.slots[s];
                        probes[strip.first + s]    = strip.probes != null && s < strip.probes.Length
                                                     ? strip.probes[s] : strip.slots[s];
                        along[strip.first + s]     = strip.along != null && s < strip.along.Length
                                                     ? strip.along[s] : 0f;
                        slotStrip[strip.first + s] = (uint)i;
                        slotRank[strip.first + s]  = (uint)strip.ranks[s];
                    }
                }

                Vector4[] priorTable = runwayTable;
                runwayTable = new Vector4[Mathf.Max(2, inletStrips.Count * 2)];
                for (int i = 0; i < inletStrips.Count; i++)
                {
                    InletStrip strip = inletStrips[i];
                    if (strip.hasRunway)
                    {
                        Rect shader = ShaderBox(strip);
                        runwayTable[i * 2] = new Vector4(shader.xMin, shader.yMin, shader.xMax, shader.yMax);
                        Vector2 fwd = RunwayAxis(strip.face);
                        float speed = PourSpeedOf(i);
                        // An idle strip keeps the speed from the previous table, and the result is
                        // floored at MinRunwaySpeed.
                        if (speed <= 0f && i * 2 + 1 < priorTable.Length) speed = priorTable[i * 2 + 1].z;
                        runwayTable[i * 2 + 1] =
                            new Vector4(fwd.x, fwd.y, Mathf.Max(speed, MinRunwaySpeed), 1f);
                    }
                    else
                    {
                        // A strip without a runway gets a one-unit box far outside the world and a
                        // zero direction, the same shape RunwayDummy supplies.
                        runwayTable[i * 2] =
                            new Vector4(1e6f, 1e6f, 1e6f + 1f, 1e6f + 1f);
                        runwayTable[i * 2 + 1] = Vector4.zero;
                    }
                }

                // Probes and strip identity belong to this carrier snapshot. Release them with
                // the shared slot buffers before replacing any pointer.
                Release(ref inletSlots);
                Release(ref inletSlotStrip);
                Release(ref inletSlotRank);
                Release(ref inletSlotPour);
                Release(ref inletStripAim);
                Release(ref inletTickets);
                Release(ref inletProbes);
                Release(ref runways);
                Release(ref inletStripTarget);
                Release(ref inletSlotAlong);
                Release(ref inletStripAxis);
                Release(ref inletSlotClear);
                inletStripAxis = NewBuffer(axes.Length, 4 * sizeof(float));
                inletStripAxis.SetData(axes);
                inletSlotClear = NewBuffer(slots.Length, sizeof(float));
                // The CPU slot table is resized to the new slot count before HoldBallSlots runs.
                ballSlotFree  = new float[slots.Length];
                HoldBallSlots();
                inletStripTarget = NewBuffer(Mathf.Max(1, inletStrips.Count), sizeof(float));
                inletSlotAlong = NewBuffer(along.Length, sizeof(float));
                inletSlotAlong.SetData(along);
                // The orb buffer has a fixed MaxInletOrbs size that does not depend on the layout,
                // so it survives rebuilds.
                if (inletOrbs == null) inletOrbs = NewBuffer(MaxInletOrbs, 4 * sizeof(float));
                stripTarget = new float[Mathf.Max(1, inletStrips.Count)];
                stripFed    = new bool[stripTarget.Length];

                inletProbes = NewBuffer(slots.Length, 2 * sizeof(float));
                inletProbes.SetData(probes);
                runways = NewBuffer(runwayTable.Length, 4 * sizeof(float));
                runways.SetData(runwayTable);
                PushRunwayUniforms();

                inletSlots     = NewBuffer(slots.Length, 2 * sizeof(float));
                inletSlots.SetData(slots);
                inletSlotStrip = NewBuffer(slots.Length, sizeof(uint));
                inletSlotStrip.SetData(slotStrip);
                inletSlotRank  = NewBuffer(slots.Length, sizeof(uint));
                inletSlotRank.SetData(slotRank);
                inletSlotPour  = NewBuffer(slots.Length, sizeof(uint));
                inletStripAim  = NewBuffer(aims.Length, 2 * sizeof(float));
                inletStripAim.SetData(aims);
                inletTickets   = NewBuffer(slots.Length, sizeof(uint));
                slotPour       = new int[slots.Length];
                // Slot indexes moved with the new layout, so the slot-to-pour map and each pour's
                // slot count must be rebuilt.
                inletPourMapDirty = true;
                for (int s = 0; s < MaxSequences; s++)
                    if (pourSlots[s] != null) pourSlots[s].slotCount = SlotsIn(pourSlots[s].def.strips);
            }

            if (inletPourMapDirty)
            {
                inletPourMapDirty = false;
                // A value of -1 marks a slot no pour owns. Where pours share a strip, the highest
                // slot index wins its slots.
                for (uint i = 0; i < slotPour.Length; i++) slotPour[i] = -1;
                for (int s = 0; s < MaxSequences; s++)
                {
                    ActivePour p = pourSlots[s];
                    if (p == null) continue;
                    foreach (int id in p.def.strips)
                        if (id >= 0 && id < inletStrips.Count)
                        {
                            InletStrip st = inletStrips[id];
                            for (int k = 0; k < st.slots.Length; k++) slotPour[st.first + k] = s;
                        }
                }
                inletSlotPour.SetData(slotPour);
            }
        }

        private void StepInlets(float dt)
        {
            if (cellCounts == null) return;

            // Two supplies feed one release: seated tickets, and water prefilled into runways
            // (which pours can still pile more into). Tear runways down only when nothing feeds them.
            if (HasRunways) EnsureInletBuffers();
            if (!AnyPour()) return;
            EnsureInletBuffers();
            if (inletSlotCount == 0) return;

            int minted = 0;
            int credit = ballsOn ? BallMath.Weight(1) : 1;
            StepStripTargets(dt);
            for (int s = 0; s < MaxSequences; s++)
            {
                ActivePour p = pourSlots[s];
                if (p == null)
                {
                    pourParams[s] = Vector4.zero;
                    pourMixes[s]  = Vector2.zero;
                    continue;
                }
                p.clock += dt;
                InletPour src = p.def;

                // This slot's share of the global relief drain, earned over its OWN seats — wells
                // and foreign pours do not count: the mouth belongs to this pour alone.
                int allowance = InletMath.Allowance(src.maxRate / credit, dt, ref p.carry);

                pourParams[s] = new Vector4(
                    Mathf.Clamp(src.fill, InletMath.FillMin, InletMath.FillMax) * InletMath.RestPerCell,
                    src.speed,
                    Mathf.Max(MinRateMultiplier, src.hpMultiplier),
                    allowance);
                pourMixes[s] = WaterKinds.Mix(src.mix.x, src.mix.y);

                // Minted is the most this frame's grant could issue, reserved in the pool before
                // any dispatch writes particles.
                minted += InletMath.CouldGrant(p.slotCount,
                                               InletMath.UnitsFor(src.budget - p.spent, credit),
                                               allowance);
            }
            // This counts frames that minted balls, not individual balls.
            if (ballsOn && minted > 0) bigBallsLaid++;

            ReservePool(minted);

            inletPourParams.SetData(pourParams);
            inletPourMix.SetData(pourMixes);

            compute.SetInt(FluidSim.Ids.InletSlotCount,   inletSlotCount);
            compute.SetInt(FluidSim.Ids.InletPourCount,   MaxSequences);
            // Inlets may fill the pool only up to OrdnanceReserve below the maximum, leaving that
            // headroom free.
            compute.SetInt(FluidSim.Ids.InletWaterLimit,  Mathf.Max(0, maxParticles - OrdnanceReserve));
            compute.SetFloat(FluidSim.Ids.InletSpacing,   SpawnSpacing);
            // The seed takes one 32-bit linear congruential step per call, with uint wraparound as
            // the modulus. The int cast keeps the bits.
            compute.SetInt(FluidSim.Ids.Seed,             (int)(spawnSeed = spawnSeed * 747796405u + 2891336453u));

            compute.SetBuffer(kInletWant, FluidSim.Ids.InletSlots,       inletSlots);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletSlotRank,    inletSlotRank);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletSlotPour,    inletSlotPour);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletTickets,     inletTickets);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletPourState,   inletPourState);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletPourParams,  inletPourParams);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletSlotStrip,  inletSlotStrip);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletStripTarget, inletStripTarget);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletSlotAlong, inletSlotAlong);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletOrbs, inletOrbs);
            compute.SetInt(FluidSim.Ids.InletOrbCount, inletOrbCount);
            compute.SetBuffer(kInletWant, FluidSim.Ids.CellCountsRO,     cellCounts);
            compute.SetTexture(kInletWant, FluidSim.Ids.TerrainSdf, (Texture)terrainSdf ?? Texture2D.blackTexture);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletProbes,      inletProbes);
            compute.SetBuffer(kInletWant, FluidSim.Ids.Runways,          runways ?? RunwayDummy());
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletStripAxis, inletStripAxis);
            compute.SetBuffer(kInletWant, FluidSim.Ids.InletSlotClearRO, inletSlotClear);
            compute.SetFloat(FluidSim.Ids.InletProbeReach, InletProbeReach);
            compute.SetFloat(FluidSim.Ids.InletRestPerCell, InletMath.RestPerCell);
            // The order is required: InletWant fills the tickets per slot, InletGrant settles them
            // in one group, and InletWrite reads the tickets and state only.
            compute.Dispatch(kInletWant, Groups(inletSlotCount), 1, 1);

            compute.SetBuffer(kInletGrant, FluidSim.Ids.InletPourState,  inletPourState);
            compute.SetBuffer(kInletGrant, FluidSim.Ids.InletPourParams, inletPourParams);
            compute.SetBuffer(kInletGrant, FluidSim.Ids.AliveCounter, aliveCounter);
            compute.Dispatch(kInletGrant, 1, 1, 1);

            BindParticles(kInletWrite);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletSlots,       inletSlots);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletSlotStrip,  inletSlotStrip);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletSlotPour,   inletSlotPour);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletStripAim,   inletStripAim);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletTicketsRO,  inletTickets);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletPourStateRO, inletPourState);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletPourParams, inletPourParams);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.InletPourMix,    inletPourMix);
            compute.SetBuffer(kInletWrite, FluidSim.Ids.Runways,         runways ?? RunwayDummy());
            compute.SetBuffer(kInletWrite, FluidSim.Ids.BallSizes,       ballSizes);
            compute.Dispatch(kInletWrite, Groups(inletSlotCount), 1, 1);

            AliveCount = Mathf.Min(maxParticles, AliveCount + minted); // optimistic guess to avoid a force-settle frame every grant
            spawnedTotal += minted;   // truth #1: issued
            // This snapshot travels with the next readback, so TrueUpBound knows how many waters
            // were issued after the grant it reports.
            spawnedAtGrant = spawnedTotal;
            grantFresh = true;
        }

        // Counter and per-opening ledger come from the same asynchronous readback of the shared buffer.
        private void PollInletReadback()
        {
            // Only one inlet read is in flight at a time, and none is started while a prefill is
            // pending.
            if (inletPending || prefillPending || inletPourState == null) return;
            if (!AnyPour() && RunwayWater <= 0) return;
            // Reads are requested only on odd frames.
            if (Time.frameCount % 2 != 1) return;
            inletPending = true;
            inletReads ??= new ReadbackPool<InletRead>(OnInletRead);
            AsyncGPUReadback.Request(inletPourState, inletReads.For(new InletRead
            {
                gen = inletGen, resetGen = resetGeneration, spawnedAtGrant = spawnedAtGrant, fresh = grantFresh
            }));
        }

        private void OnInletRead(AsyncGPUReadbackRequest request, InletRead read)
        {
            inletPending = false;
            // A generation mismatch drops the whole read, including RunwayWater and every ledger,
            // because the slots it describes were stopped or reset after the request.
            if (request.hasError || read.gen != inletGen) return;
            Unity.Collections.NativeArray<int> state = request.GetData<int>(0);
            // The alive count is trued up only from a read taken after a grant into the current
            // buffer and reset, so an empty ledger from a fresh buffer never lowers it.
            if (read.fresh && read.resetGen == resetGeneration && state.Length >= SharedTailInts)
                AliveCount = InletMath.TrueUpBound(AliveCount, InletMath.CounterAfterGrant(state, MaxSequences),
                                                   spawnedTotal, read.spawnedAtGrant);
            // RunwayWater is the word just past the shared tail, and it is zero when there are no
            // runways.
            RunwayWater = HasRunways && state.Length > SharedTailInts ? state[SharedTailInts] : 0;
            for (int s = 0; s < MaxSequences; s++)
            {
                ActivePour p = pourSlots[s];
                if (p != null)
                {
                    // Max keeps spent from ever going down, so a late or stale-looking read cannot
                    // undo water already counted.
                    p.spent = Mathf.Max(p.spent, state[s * PourStateStride + StateSpent]);  // local slot view; never writes the opening ledger
                    bool wet = state[s * PourStateStride + StateOpenSeen] > 0; // drier walk reached ≥1 seat this grant
                    // Blocked time grows by the sim time between reads while no seat was reached,
                    // and any wet read resets it to zero. InletBlocked compares this against
                    // InletBlockedSeconds.
                    p.blockedFor = wet ? 0f : p.blockedFor + (simTime - p.lastRead);
                    p.lastRead = simTime;
                }
            }
        }

        private void StepRunways(int groups)
        {
            StepRunwaysOnce(groups);
            // The prefill landing is consumed only once the runway step has run. The generation
            // bump voids any read requested during the load gap.
            if (prefillLanded)
            {
                // Consumed in the same frame the prefill dispatches: waters issued during its load
                // gap keep queueing on purpose, and nothing may read this grant as load-free late.
                prefillLanded = prefillPending = false;
                inletGen++;
            }
        }

        private void StepRunwaysOnce(int groups)
        {
            if (!HasRunways || compute == null) return;
            if (inletPourState == null || kRunwayArrive < 0) return;

            // The runway count is cleared before RunwayArrive runs, so each step counts from zero.
            // With no groups it stays cleared.
            compute.SetInt(FluidSim.Ids.InletRunwaySlot, SharedTailInts);
            compute.SetBuffer(kClearRunwayCount, FluidSim.Ids.InletPourState, inletPourState);
            compute.Dispatch(kClearRunwayCount, 1, 1, 1);

            if (groups <= 0) return;
            compute.SetBuffer(kRunwayArrive, FluidSim.Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kRunwayArrive, FluidSim.Ids.Flags, flags);
            compute.SetBuffer(kRunwayArrive, FluidSim.Ids.Hp, hp);
            compute.SetBuffer(kRunwayArrive, FluidSim.Ids.PositionsRO, positions);
            compute.SetBuffer(kRunwayArrive, FluidSim.Ids.InletPourState, inletPourState);
            compute.SetBuffer(kRunwayArrive, FluidSim.Ids.BallSizesRO, ballSizes);
            compute.Dispatch(kRunwayArrive, groups, 1, 1);
        }

        // A disturbance draining an opening: clears EVERY runway the opening feeds.
        public void ClearRunway(int opening)
        {
            ActivePour p = FindPour(opening);
            // With no live particles there is nothing to kill, so the dispatch is skipped.
            if (p == null || kKillRunway < 0 || AliveCount <= 0 || p.def.strips == null) return;
            foreach (int id in p.def.strips) KillStripRunway(id);
        }

        // The loss zeroing the ordnance lanes: every opening's form, waters still parked at them too.
        public void ClearAllRunways()
        {
            if (!HasRunways || kKillRunway < 0 || AliveCount <= 0) return;
            // A ±1e9 box covers every position, so every runway's water is in reach.
            KillArriving(new Vector4(-1e9f, -1e9f, 1e9f, 1e9f));
        }

        private void KillStripRunway(int id)
        {
            if (id < 0 || id >= inletStrips.Count || !inletStrips[id].hasRunway) return;
            Rect box = ShaderBox(inletStrips[id]);
            KillArriving(new Vector4(box.xMin, box.yMin, box.xMax, box.yMax));
        }

        private void KillArriving(Vector4 box)
        {
            compute.SetVector(FluidSim.Ids.KillBox, box);
            compute.SetBuffer(kKillRunway, FluidSim.Ids.AliveCounterRO, aliveCounter);
            compute.SetBuffer(kKillRunway, FluidSim.Ids.FlagsRO, flags);
            compute.SetBuffer(kKillRunway, FluidSim.Ids.PositionsRO, positions);
            compute.SetBuffer(kKillRunway, FluidSim.Ids.Hp, hp);
            // The kill dispatch covers AliveCount, which can be an optimistic estimate from the
            // last grant.
            compute.Dispatch(kKillRunway, Groups(AliveCount), 1, 1);
            // The flag is set even when the box caught nothing.
            runwayCleared = true; // the renderer reverts a source that pointed into a cleared lane
        }

        // Waters queued and prefilled at runways but not yet released. Costs a readback (test only).
        public int RunwayWaterNow()
        {
            if (inletPourState == null || !HasRunways) return 0;
            // This reads one int at byte offset SharedTailInts * 4 and blocks until the GPU
            // answers.
            AsyncGPUReadbackRequest rq = AsyncGPUReadback.Request(inletPourState, sizeof(int),
                                                                  SharedTailInts * sizeof(int));
            rq.WaitForCompletion();
            return rq.hasError ? 0 : rq.GetData<int>(0)[0];
        }

        private GraphicsBuffer RunwayDummy()
        {
            if (runwayDummy == null)
            {
                runwayDummy = NewBuffer(2, 16);
                // This matches the entry pair of a strip without a runway: an out-of-world box and
                // a zero direction.
                runwayDummy.SetData(new Vector4[] { new Vector4(1e6f, 1e6f, 1e6f + 1f, 1e6f + 1f), Vector4.zero });
            }
            return runwayDummy;
        }

        private void ReleaseInlets()
        {
            Release(ref inletSlots);      Release(ref inletSlotStrip);
            Release(ref inletSlotRank);   Release(ref inletSlotPour);
            Release(ref inletStripAim); Release(ref inletTickets);
            Release(ref inletPourState); Release(ref inletPourParams);
            Release(ref inletPourMix);   Release(ref inletProbes); Release(ref runways);
            Release(ref runwayDummy); Release(ref inletStripTarget); Release(ref inletSlotAlong); Release(ref inletOrbs); Release(ref inletStripAxis); Release(ref inletSlotClear);
            PushRunwayUniforms();         // touches shader globals only, never the live gradient
            // Releasing forces the next EnsureInletBuffers call to rebuild the layout and restore
            // the ledgers from each pour's spent count.
            inletLayoutDirty = true;     // rebuild the table with the next buffers, if any pour
            inletPending = false;
        }

        // A tower's vortex starts with full time on the clock: its ring is visible the second
        // its entity comes alive. False when the table is full or the cleanup sweep still owns
        // slot indexes.
        public bool SpawnWhirlpool(int slot, Vector2 at, float realHp)
        {
            // The slot is refused while a sweep is pending, because the fold still reads slot
            // indexes from released water.
            if (slot < 0 || slot >= MaxWhirlpools || IsWhirlpoolLive(slot) || whirlSweep) return false;
            // Live and pending slots are bits of a uint, so MaxWhirlpools must not exceed 32.
            uint bit = 1u << slot;
            whirlLive |= bit;
            whirlSpawnPending |= bit;
            // The first MaxWhirlpools entries hold (x, y, ring radius, live 1). The next
            // MaxWhirlpools hold (vx, vy, hp, 0).
            whirlTable[slot] = new Vector4(at.x, at.y, 0f, 1f);
            // Hp is clamped to between 1 and MaxWhirlpoolHp.
            whirlTable[MaxWhirlpools + slot] = new Vector4(0f, 0f, Mathf.Clamp(realHp, 1f, MaxWhirlpoolHp), 0f);
            whirlTableDirty = true;
            whirlDamage[slot] = 0f;
            // Cleanup against the old occupant of this slot is done; the next grid readback belongs to the new one.
            whirlFlow[slot] = Vector2.zero;
            whirlFlowOk[slot] = false;
            return true;
        }

        // Centre and ring radius of a live whirlpool, or zero when the slot is empty.
        public Vector4 WhirlpoolRing(int slot)
        {
            return !IsWhirlpoolLive(slot) ? Vector4.zero : whirlTable[slot];
        }

        // Only the centre, its induced motion and authored ring radius move here.
        public void SetWhirlpool(int slot, Vector2 at, Vector2 velocity, float ringRadius)
        {
            if (!IsWhirlpoolLive(slot)) return;
            whirlTable[slot] = new Vector4(at.x, at.y, Mathf.Max(0f, ringRadius), 1f);
            // The hp set at spawn is carried over, so only velocity replaces the entity half.
            Vector4 entity = whirlTable[MaxWhirlpools + slot];
            whirlTable[MaxWhirlpools + slot] = new Vector4(velocity.x, velocity.y, entity.z, 0f);
            whirlTableDirty = true;
        }

        // Clearing a tower. A vortex that is no longer live is ignored, so repeated clears
        // never reach across a slot a later spawn may have taken.
        public void ReleaseWhirlpool(int slot)
        {
            if (!IsWhirlpoolLive(slot)) return;
            uint bit = 1u << slot;
            whirlLive &= ~bit;
            whirlSpawnPending &= ~bit;
            // Only the position half is zeroed, and the entity half stays until a spawn overwrites
            // it.
            whirlTable[slot] = Vector4.zero;
            whirlTableDirty = true;
            whirlSweep = true; // dead particles fold into the pot wherever their slot landed
            // The spawn also clears this flag, since the flow read in flight belongs to the old
            // occupant.
            whirlFlowOk[slot] = false; // the pending read is the dying occupant's; its answer is owner trash
        }

        // Cycle teardown: releases every vortex; the fixed buffers stay behind for the next map.
        public void ClearWhirlpools()
        {
            for (int s = 0; s < MaxWhirlpools; s++) ReleaseWhirlpool(s);
        }

        public bool IsWhirlpoolLive(int slot)
        {
            return slot >= 0 && slot < MaxWhirlpools && (whirlLive & (1u << slot)) != 0;
        }

        // Authored damage the slot has absorbed so far.
        public float WhirlpoolDamage(int slot)
        {
            return slot < 0 || slot >= MaxWhirlpools ? 0f : whirlDamage[slot];
        }

        /// <summary>Mean water velocity over the grid cells the bowl covers, from the last read.
        /// False when no grid read has landed since the spin started.</summary>
        public bool WhirlpoolFlow(int slot, out Vector2 mean)
        {
            bool have = slot >= 0 && slot < MaxWhirlpools && whirlFlowOk[slot];
            mean = have ? whirlFlow[slot] : Vector2.zero;
            return have;
        }

        private void InitWhirlpools()
        {
            kWhirlSpawn = compute.FindKernel("WhirlpoolSpawn");
            kWhirlTick = compute.FindKernel("Whirlpools");
            kWhirlFold = compute.FindKernel("WhirlFold");
            whirlBuffer = NewBuffer(2 * MaxWhirlpools, 4 * sizeof(float));
            // The counter buffer must hold at least whirlLast.Length words, or OnWhirlRead rejects
            // every read.
            whirlCounters = NewBuffer(112, sizeof(uint));
            ResetWhirlpools();
        }

        private void ResetWhirlpools()
        {
            whirlLive = whirlSpawnPending = 0;
            whirlSweep = whirlPending = false;
            System.Array.Clear(whirlTable, 0, whirlTable.Length);
            System.Array.Clear(whirlDamage, 0, whirlDamage.Length);
            System.Array.Clear(whirlFlowOk, 0, whirlFlowOk.Length);
            // A serial of -1 means the slot has no serial yet.
            for (int s = 0; s < MaxWhirlpools; s++) whirlLastSerial[s] = -1;
            whirlBuffer?.SetData(whirlTable);
            whirlCounters?.SetData(new uint[112]);
            whirlTableDirty = false;
        }

        // Lays each newly spawned vortex's eye in the pool, one dispatch a slot.
        private void StepWhirlpoolSpawns()
        {
            if (whirlSpawnPending == 0 || whirlBuffer == null) return;
            // The table is uploaded first, so the spawn kernel sees the new slot's position.
            UploadWhirlTable();
            for (int s = 0; s < MaxWhirlpools; s++)
            {
                if ((whirlSpawnPending & (1u << s)) == 0) continue;
                // The eye's members are reserved before the dispatch writes them.
                ReservePool(EyeMembers);
                compute.SetInt(FluidSim.Ids.WhirlSpawnSlot, s);
                BindParticles(kWhirlSpawn);
                compute.SetBuffer(kWhirlSpawn, FluidSim.Ids.Whirlpools, whirlBuffer);
                compute.SetBuffer(kWhirlSpawn, FluidSim.Ids.WhirlCounters, whirlCounters);
                compute.SetBuffer(kWhirlSpawn, FluidSim.Ids.BallSizes, ballSizes);
                compute.Dispatch(kWhirlSpawn, 1, 1, 1);
                AliveCount = Mathf.Min(maxParticles, AliveCount + EyeMembers);
                spawnedTotal += EyeMembers;
                // Serials increase strictly, so a read that recorded an earlier count can tell
                // that this occupant came after it.
                whirlSpawnedAt[s] = ++whirlSpawns; // reads requested from here on are this occupant's
            }
            whirlSpawnPending = 0;
        }

        // The vortices' tick over the live pool, and the fold of a released vortex's water. True when
        // it could have killed particles.
        private bool StepWhirlpoolTick(int groups)
        {
            // The pass still runs with no live vortex while a sweep is pending, so released water
            // gets folded.
            if (whirlBuffer == null || (whirlLive == 0 && !whirlSweep)) return false;
            UploadWhirlTable();
            compute.SetInt(FluidSim.Ids.WhirlpoolLive, (int)whirlLive);
            BindParticles(kWhirlTick);
            compute.SetBuffer(kWhirlTick, FluidSim.Ids.Whirlpools, whirlBuffer);
            compute.SetBuffer(kWhirlTick, FluidSim.Ids.WhirlCounters, whirlCounters);
            compute.SetBuffer(kWhirlTick, FluidSim.Ids.BallSizesRO, ballSizes);
            compute.Dispatch(kWhirlTick, groups, 1, 1);
            if (whirlSweep)
            {
                BindParticles(kWhirlFold);
                compute.SetBuffer(kWhirlFold, FluidSim.Ids.Whirlpools, whirlBuffer);
                compute.SetBuffer(kWhirlFold, FluidSim.Ids.WhirlCounters, whirlCounters);
                compute.Dispatch(kWhirlFold, groups, 1, 1);
                // One fold pass settles every release since the last tick.
                whirlSweep = false;
            }
            return true;
        }

        private void UploadWhirlTable()
        {
            if (!whirlTableDirty) return;
            whirlBuffer.SetData(whirlTable);
            whirlTableDirty = false;
        }

        // Every WhirlReadEvery frames while a vortex lives, the per-slot counters come back.
        private void PollWhirlpoolReadback()
        {
            // Reads start only on frames divisible by WhirlReadEvery, with at most one in flight.
            if (whirlPending || whirlCounters == null || whirlLive == 0 || Time.frameCount % WhirlReadEvery != 0) return;
            whirlPending = true;
            whirlReads ??= new ReadbackPool<WhirlRead>(OnWhirlRead);
            AsyncGPUReadback.Request(whirlCounters, whirlReads.For(new WhirlRead { gen = resetGeneration, spawns = whirlSpawns }));
        }

        // WhirlWords a slot: damage taken (DamageUnitsPerHp a point), then the bowl's summed water
        // velocity x and y (WhirlVelFp a unit, signed) and the drops summed. A slot spawned after the
        // request is left alone: the read is its old occupant's.
        private void OnWhirlRead(AsyncGPUReadbackRequest request, WhirlRead read)
        {
            whirlPending = false;
            if (request.hasError || read.gen != resetGeneration) return;
            NativeArray<uint> data = request.GetData<uint>(0);
            if (data.Length < whirlLast.Length) return;
            data.CopyTo(whirlLast);
            for (int s = 0; s < MaxWhirlpools; s++)
            {
                // A slot whose spawn serial is newer than the request's is skipped. For example, a
                // read requested at serial 5 leaves alone a slot respawned at serial 6.
                if (!IsWhirlpoolLive(s) || whirlSpawnedAt[s] > read.spawns) continue;
                int w = s * WhirlWords;
                whirlDamage[s] = (float)(whirlLast[w] / DamageUnitsPerHp);
                uint drops = whirlLast[w + 3];
                // Below MinFlowDrops, the previous mean and its flag are kept as they were.
                if (drops < MinFlowDrops) continue;
                // The uint sums are reinterpreted as signed before averaging. With a scale of
                // 1000, a summed x of 30000 over 10 drops gives a mean of 3.
                whirlFlow[s] = new Vector2((int)whirlLast[w + 1], (int)whirlLast[w + 2]) / (WhirlVelFp * drops);
                whirlFlowOk[s] = true;
            }
        }

        private void ReleaseWhirlpoolBuffers()
        {
            Release(ref whirlBuffer);
            Release(ref whirlCounters);
        }
    }
}
