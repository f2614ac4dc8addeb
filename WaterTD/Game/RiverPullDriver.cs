using System;
using Unity.Profiling;
using UnityEngine;
using WaterTD.Fluid;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// <summary>
    /// Rebuilds the river pull on a fixed tick (FixedTickRebuild owns the clock), uploads the
    /// result and raises Applied. The rebuild works over a copy of the field.
    /// </summary>
    public sealed class RiverPullDriver : IDisposable
    {
        readonly FluidSim sim;
        readonly BasePull grid;
        readonly TerrainErosionGpu erosion;
        readonly int texW, texH;
        readonly float texel;
        readonly Rect[] sources;
        public FixedTickRebuild<RiverPull> Schedule { get; } = new FixedTickRebuild<RiverPull>();
        float[] snapshot;
        int seenRefreshes;
        bool riverUploaded;
        readonly RiverPull.Builder builder;
        readonly Func<Func<RiverPull>> next;
        readonly Func<RiverPull> work;
        public event Action<RiverPull> Applied;
        public RiverPull Current { get; private set; }

        public RiverPullDriver(FluidSim sim, BasePull grid, RiverPull initial,
            TerrainErosionGpu erosion, int texW, int texH, float texel,
            RiverPull.Builder builder = null, Rect[] sources = null)
        {
            this.sources = sources;
            this.builder = builder ?? new RiverPull.Builder();
            this.sim = sim; this.grid = grid; this.erosion = erosion;
            this.texW = texW; this.texH = texH; this.texel = texel;
            Current = initial;
            next = Next;
            work = Work;
            // -1 when there is no erosion; Next bails out before comparing in that case.
            seenRefreshes = erosion != null ? erosion.MirrorRefreshes : -1;
            Upload();
            sim.TickStarting += OnTick;
        }

        bool On => sim.Settings != null && sim.Settings.riverPull;

        void Upload()
        {
            riverUploaded = On && Current != null;
            // When the river pull is off or nothing has been built, targets fall back to the
            // grid's nearest cells.
            sim.SetBasePullTargets(riverUploaded ? Current.Target : grid.Nearest);
        }

        void OnTick(float simTime)
        {
            // The toggle landing after the upload (e.g. first frame): re-upload.
            if ((On && Current != null) != riverUploaded)
                Upload();

            // Floors the interval at 0.1 s; without settings it rebuilds every 1 s.
            float interval = Mathf.Max(0.1f, sim.Settings != null ? sim.Settings.riverRebuildSeconds : 1f);
            // Taken before Tick so Next can tell whether the build it handed out last time was
            // applied during this tick.
            appliedBefore = Schedule.Applied;
            RiverPull f = Schedule.Tick(simTime, interval, next);
            if (f == null) return;
            Current = f;
            Upload();
            Applied?.Invoke(f);
        }

        int appliedBefore;

        // A build writes the one set not in use, so the set being read on the next tick is never touched.
        RiverPull spare, workInto, workPrev;
        RiverPull.Settings workSettings;
        bool workRan;

        Func<RiverPull> Next()
        {
            // Only a result that was applied is re-exchanged: one a newer one replaced keeps the slot it wrote.
            if (workRan)
            {
                workRan = false;
                // If the applied count moved, the last build was taken and the pull it displaced
                // becomes the spare, but only when it was built on this grid. Otherwise the
                // unapplied build's slot is reused.
                if (Schedule.Applied != appliedBefore)
                    spare = Current != null && Current.Grid == grid ? Current : null;
                else
                    spare = workInto;
                workInto = null;
            }
            if (!On || erosion == null) return null;

            RiverPull.Settings s = RiverPull.Settings.From(sim.Settings, sources);
            // Coarse wall quality: the potential is capped at 150 sweeps.
            s.potentialSweeps = 150;

            // Rebuild when the mirror moved, or the settings did, or the potential has not settled yet.
            bool settingsChanged = Current == null || !Current.Used.Same(s);
            bool potentialOpen = Current != null && Current.Potential != null
                && !Current.PotentialSettled;
            int refreshes = erosion.MirrorRefreshes;
            if (refreshes == seenRefreshes && !settingsChanged && !potentialOpen)
                return null;

            // Allocated once at texW * texH and reused by every copy.
            if (snapshot == null) snapshot = new float[texW * texH];
            // A failed copy returns before seenRefreshes moves, so the same refresh is retried on
            // the next tick.
            if (!erosion.CopyMirrorSdf(snapshot)) return null;
            seenRefreshes = refreshes;

            // Only a moving potential or new rules breaks the reuse path below.
            workPrev = settingsChanged || potentialOpen ? null : Current;
            workSettings = s;
            workInto = spare;
            spare = null;
            workRan = true;
            return work;
        }

        static readonly ProfilerMarker PerfBuild = new ProfilerMarker("WaterTD.River.Build");

        RiverPull Work()
        {
            using (PerfBuild.Auto())
            {
                bool[] mask = builder.PassableCells(snapshot, texW, texH, texel, grid);
                // An unchanged passable mask under unchanged rules yields no result, so nothing is
                // applied or uploaded.
                if (workPrev != null && Same(mask, workPrev.Passable))
                    return null;

                workInto = builder.Build(workInto, snapshot, texW, texH, texel, grid, workSettings);
                return workInto;
            }
        }

        static bool Same(bool[] a, bool[] b)
        {
            // A mask of a different size counts as changed.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public void Dispose()
        {
            sim.TickStarting -= OnTick;
            Schedule.Dispose();
        }
    }
}
