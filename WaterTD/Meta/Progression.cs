/*
 * Declares the shared vocabulary of the skill tree as enums, plus one serializable cost pair. It
 * has no logic of its own, so everything here is data that other code reads and stores. Each enum
 * uses default numbering from zero in declaration order. If any of them is persisted by number,
 * inserting or reordering members silently changes the meaning of stored values, so new members
 * belong at the end.
 */
using System;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>
    /// Locked is zero, so an unset NodeState field reads as Locked. The members run in the order
    /// Locked, Reachable, Purchasable, Owned, Maxed.
    /// </summary>
    public enum NodeState { Locked, Reachable, Purchasable, Owned, Maxed }

    /// <summary>
    /// Basic, Clear and Perfect are numbered 0, 1 and 2. A default CostKind is therefore Basic.
    /// </summary>
    public enum CostKind { Basic, Clear, Perfect }

    /// <summary>
    /// Pairs one CostKind with an amount. Serializable lets Unity store it inside assets and show
    /// it in the inspector. The default value is Basic with an amount of zero.
    /// </summary>
    [Serializable] public struct RankCost
    {
        public CostKind kind;
        public int      amount;
    }

    /// <summary>
    /// Twelve arms are declared. General is zero and is the default.
    /// </summary>
    public enum SkillArm { General, Base, Flame, Fan, Wall, Auto, Abilities,
                            Laser, Tesla, Mortar, BlackHole, Rift }

    /// <summary>
    /// Declares six roles, with Unlock as zero and the default.
    /// </summary>
    public enum NodeRole
    {
        Unlock,
        Stat,
        Verb,
        Capstone,
        Perk,
        Hub,
    }

    /// <summary>
    /// None is zero, so a zero-initialized effect field means no effect. The list is long and
    /// loosely grouped, and later members were added after the grouped ones. Because of that,
    /// numeric order does not follow any grouping, and new kinds should still be appended after
    /// BaseHpPercent.
    /// </summary>
    public enum SkillEffectKind
    {
        None,

        UnlockFastForward,
        StructureCapPlus,
        WavePreview,

        BasicPointPercent,
        ClearPointBonus,
        PerfectionistBonus,

        StartingGoldFlat,
        WavePayoutPercent,
        GoldPerKillPercent,

        BaseHpFlat,
        RepairCostPercent,
        BaseDamagePercent,

        BaseSelfRepair,
        LastStand,
        BaseRegenFlat,

        BaseShieldFlat,

        UnlockTurret,
        UnlockWall,
        UnlockAbility,

        UnlockSpec,

        FlameTickDamagePlus,
        FlameConePercent,
        FlameEmberBudgetPercent,
        FlamePenetrationPercent,
        FlameSpeedPercent,
        FanForcePlus,
        FanReachPlus,
        FanWidthPercent,
        FanRatePercent,
        FanSpeedPercent,
        WallDurabilityPercent,
        WallCostPercent,
        WallDeepReinforce,
        WallSelfRepair,
        WallRadiusPlus,
        AutoDamagePlus,
        AutoReachPlus,
        AutoRatePlus,
        AbilityCooldownPercent,
        FireballRadiusPlus,
        FireballTwinCharge,
        FireballImpulsePercent,
        FrostWallLengthPlus,
        FrostWallLifetimePlus,
        LightningDamagePlus,
        LightningHopsPlus,
        LightningStorm,
        LightningRadiusPlus,
        ReverseDurationPlus,
        ReverseUndertow,
        LaserDamagePlus,
        LaserWidthPercent,
        LaserReachPlus,
        TeslaDamagePlus,
        TeslaRangePlus,
        BuoyDpsPercent,
        BuoyLeashPercent,
        BuoySpinPercent,
        BuoyPenetrationPercent,
        BlackHolePullPercent,
        BlackHoleDamagePlus,
        BlackHoleRangePlus,
        BuoyNozzlePlus,
        TeslaRatePlus,
        TeslaBouncePlus,
        FlamePenetrationPlus,
        FlameBurnSecondsPlus,
        LaserRatePlus,
        LaserAfterglowPlus,
        BlackHoleFuelPercent,
        BlackHoleMemoryPlus,
        BuoyPenetrationPlus,
        BuoyBurnSecondsPlus,
        FireballDamagePlus,
        FrostWallThicknessPlus,
        LightningHopKeepPlus,
        ReverseStrengthPlus,
        KindCapPlus,
        AutoPiercePlus,
        AutoPrecisionPercent,
        AutoSpeedPercent,
        FlameReachPlus,
        TeslaAreaPlus,
        TeslaHopKeepPlus,
        BuoyArcPercent,
        BuoySpeedPercent,
        BlackHoleHorizonSecondsPlus,
        WallStampsPlus,
        MortarDamagePlus,
        MortarReachPlus,
        MortarRatePlus,
        MortarRadiusPlus,
        BasicPointFlat,
        FlameTicksPerSecondPlus,
        LaserLengthPlus,
        BlackHoleTicksPlus,
        CannonSizePlus,
        ShotgunPelletsPlus,
        WildfireJumpsPlus,
        NapalmSecondsPlus,
        SlipstreamSecondsPlus,
        ForkSplitsPlus,
        SurgeStrengthPlus,
        BarrageShellsPlus,
        ClusterBombletsPlus,
        PrismBoltsPlus,
        OverloadRampPlus,
        HorizonSizePlus,
        SupernovaRequirementMinus,
        LightningTicksPlus,
        FrostWallGlacier,
        FireballMeteor,
        LightningBall,
        TurretDamagePercent,
        TurretRangePercent,
        TurretRatePercent,
        TurretCapPlus,
        BaseHpPercent
    }
}
