/*
 * A serializable set of per-branch tuning numbers, one field for each specialization. Bare
 * supplies the starting values, while a default struct holds all zeros. Max constants sit beside
 * the fields they name.
 */
using System;

namespace WaterTD.Buildables {
    /// <summary>The number each specialization branch reads, one field per branch.</summary>
    [Serializable]
    public struct SpecRanks {
        public int   shotgunPellets;
        public const int MaxWildfireJumps = 15;
        public int   wildfireJumps;
        public float napalmSeconds;
        public float slipstreamSeconds;
        public int   forkSplits;
        public float surgeFar;
        public const int MaxBarrageShells = 8;
        public int   barrageShells;
        /// <summary>
        /// MortarShells.Land passes this, read through BuildableSystem.Ranks, to
        /// Buildable.ClusterBomblets as each cluster shell's submunition count.
        /// </summary>
        public int   clusterBomblets;
        public const int MaxPrismBolts = 7;
        public int   prismBolts;
        public float overloadRamp;
        public float horizonScale;
        public int   supernovaFuel;

        /// <summary>The starting values.</summary>
        public static SpecRanks Bare => new SpecRanks {
            shotgunPellets = 6, wildfireJumps = 3, napalmSeconds = 3f, slipstreamSeconds = 3f,
            forkSplits = 3, surgeFar = 0.3f, barrageShells = 3, clusterBomblets = 5, prismBolts = 3,
            overloadRamp = 2f, horizonScale = 2f,
            supernovaFuel = 12000,
        };
    }
}
