/*
 * Caches integer IDs for every named shader property the fluid simulation binds, and defines the
 * value types it uses for commands, tuning parameters, contact results and read-back snapshots.
 * Ids resolves each property name once through Shader.PropertyToID. Later binding calls can then
 * pass an int instead of having Unity hash a string on every call. Most command structs (blasts,
 * volumes, spawns, emits, beams, surges) are built only from 4-byte fields. InletPour holds
 * arrays, and the three *Read structs hold int, bool and Vector2Int values. The only shared state
 * here is the static ID table, which never changes after it is filled.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaterTD.Fluid
{
    /// <summary>
    /// GPU SPH fluid simulation.
    /// </summary>
    public partial class FluidSim : MonoBehaviour, ICreditCounters
    {
        /// <summary>
        /// Each static readonly field is set by the class's type initializer, which runs at or
        /// before the first access to any member of Ids. After that the values never change, so
        /// every caller in the simulation sees the same IDs for the whole run. Unity keeps the ID
        /// for a given name stable within one run of the player or editor, but the number may
        /// differ between runs. These ints must not be saved, serialized or compared across
        /// sessions.
        /// </summary>
        private static class Ids
        {
            /// <summary>
            /// Names that differ only by an RO suffix resolve to different IDs, and Unity treats
            /// them as unrelated properties. Examples are AliveCounter and AliveCounterRO, or
            /// Positions and PositionsRO. Binding a buffer under one never binds it under the
            /// other, so a kernel that declares the RO name needs its own SetBuffer call with the
            /// RO ID.
            /// </summary>
            public static readonly int AliveCounter = Shader.PropertyToID("_AliveCounter");
            public static readonly int AliveCounterRO = Shader.PropertyToID("_AliveCounterRO");
            public static readonly int AliveFlags = Shader.PropertyToID("_AliveFlags");
            public static readonly int AliveFlagsRO = Shader.PropertyToID("_AliveFlagsRO");
            public static readonly int BaseContactBand = Shader.PropertyToID("_BaseContactBand");
            public static readonly int BasePull = Shader.PropertyToID("_BasePull");
            public static readonly int BasePullCell = Shader.PropertyToID("_BasePullCell");
            public static readonly int BasePullOn = Shader.PropertyToID("_BasePullOn");
            public static readonly int BasePullOrigin = Shader.PropertyToID("_BasePullOrigin");
            public static readonly int BeamCount = Shader.PropertyToID("_BeamCount");
            public static readonly int BeamReqs = Shader.PropertyToID("_BeamReqs");
            public static readonly int BeamSegs = Shader.PropertyToID("_BeamSegs");
            public static readonly int BlastCount = Shader.PropertyToID("_BlastCount");
            public static readonly int Blasts = Shader.PropertyToID("_Blasts");
            public static readonly int BoundsMax = Shader.PropertyToID("_BoundsMax");
            public static readonly int BoundsMin = Shader.PropertyToID("_BoundsMin");
            public static readonly int BurnBoil = Shader.PropertyToID("_BurnBoil");
            public static readonly int BurnShudder = Shader.PropertyToID("_BurnShudder");
            public static readonly int BurnTickEvery = Shader.PropertyToID("_BurnTickEvery");
            public static readonly int CannonArmRadius = Shader.PropertyToID("_CannonArmRadius");
            public static readonly int CellCounts = Shader.PropertyToID("_CellCounts");
            public static readonly int CellCountsRO = Shader.PropertyToID("_CellCountsRO");
            public static readonly int CellStartsIncl = Shader.PropertyToID("_CellStartsIncl");
            public static readonly int CellStartsRO = Shader.PropertyToID("_CellStartsRO");
            public static readonly int CheckProj = Shader.PropertyToID("_CheckProj");
            public static readonly int Cohesion = Shader.PropertyToID("_Cohesion");
            public static readonly int CompactCount = Shader.PropertyToID("_CompactCount");
            public static readonly int CompactHolesRO = Shader.PropertyToID("_CompactHolesRO");
            public static readonly int CompactMap = Shader.PropertyToID("_CompactMap");
            /// <summary>
            /// BaseContactBand and ContactBand, like EffectReach and EffectReachWorld further down,
            /// are separate property names. Setting one leaves the other at whatever value was last
            /// bound.
            /// </summary>
            public static readonly int ContactBand = Shader.PropertyToID("_ContactBand");
            public static readonly int CullMisses = Shader.PropertyToID("_CullMisses");
            public static readonly int Damage = Shader.PropertyToID("_Damage");
            public static readonly int DeltaTime = Shader.PropertyToID("_DeltaTime");
            public static readonly int DrainBudgetAdd = Shader.PropertyToID("_DrainBudgetAdd");
            public static readonly int DrainBudgetCap = Shader.PropertyToID("_DrainBudgetCap");
            public static readonly int DrainBudgets = Shader.PropertyToID("_DrainBudgets");
            public static readonly int EffectData = Shader.PropertyToID("_EffectData");
            public static readonly int EffectDataRO = Shader.PropertyToID("_EffectDataRO");
            public static readonly int EffectReach = Shader.PropertyToID("_EffectReach");
            public static readonly int EffectTerrainKill = Shader.PropertyToID("_EffectTerrainKill");
            public static readonly int EffectTilesRO = Shader.PropertyToID("_EffectTilesRO");
            public static readonly int EffectTouch = Shader.PropertyToID("_EffectTouch");
            public static readonly int EmberReach = Shader.PropertyToID("_EmberReach");
            public static readonly int EffectReachWorld = Shader.PropertyToID("_EffectReachWorld");
            public static readonly int EmitBudget = Shader.PropertyToID("_EmitBudget");
            public static readonly int EmitBurnSeconds = Shader.PropertyToID("_EmitBurnSeconds");
            public static readonly int EmitContact = Shader.PropertyToID("_EmitContact");
            public static readonly int EmitDir = Shader.PropertyToID("_EmitDir");
            public static readonly int EmitHp = Shader.PropertyToID("_EmitHp");
            public static readonly int EmitLateral = Shader.PropertyToID("_EmitLateral");
            public static readonly int EmitLifeJitter = Shader.PropertyToID("_EmitLifeJitter");
            public static readonly int EmitOrigin = Shader.PropertyToID("_EmitOrigin");
            public static readonly int EmitParam = Shader.PropertyToID("_EmitParam");
            public static readonly int EmitRadius = Shader.PropertyToID("_EmitRadius");
            public static readonly int EmitSerial = Shader.PropertyToID("_EmitSerial");
            public static readonly int EmitSource = Shader.PropertyToID("_EmitSource");
            public static readonly int EmitSpeed = Shader.PropertyToID("_EmitSpeed");
            public static readonly int EmitSpread = Shader.PropertyToID("_EmitSpread");
            public static readonly int EmitType = Shader.PropertyToID("_EmitType");
            public static readonly int ErosionOn = Shader.PropertyToID("_ErosionOn");
            public static readonly int ErosionPower = Shader.PropertyToID("_ErosionPower");
            public static readonly int Evaporate = Shader.PropertyToID("_Evaporate");
            public static readonly int Flags = Shader.PropertyToID("_Flags");
            public static readonly int FlagsRO = Shader.PropertyToID("_FlagsRO");
            public static readonly int FxNear = Shader.PropertyToID("_FxNear");
            public static readonly int FxNearRO = Shader.PropertyToID("_FxNearRO");
            public static readonly int Gravity = Shader.PropertyToID("_Gravity");
            public static readonly int GravityMode = Shader.PropertyToID("_GravityMode");
            public static readonly int GravityPoint = Shader.PropertyToID("_GravityPoint");
            public static readonly int GravityScale = Shader.PropertyToID("_GravityScale");
            public static readonly int GravitySoftening = Shader.PropertyToID("_GravitySoftening");
            public static readonly int H = Shader.PropertyToID("_H");
            public static readonly int HasBase = Shader.PropertyToID("_HasBase");
            public static readonly int HasTerrain = Shader.PropertyToID("_HasTerrain");
            public static readonly int HitRadius = Shader.PropertyToID("_HitRadius");
            public static readonly int HoleHeld = Shader.PropertyToID("_HoleHeld");
            public static readonly int BallSizes = Shader.PropertyToID("_BallSizes");
            public static readonly int BallSizesRO = Shader.PropertyToID("_BallSizesRO");
            /// <summary>
            /// The SortSrc and SortDst names come in matched pairs for BallSizes, Effect, Flags,
            /// HoleHeld, Hp, Pos, Vel and Home. Each member of a pair is its own ID, so the source
            /// and destination buffers must both be bound explicitly. SortSerial, SortCarry and
            /// SortFirst have no counterpart.
            /// </summary>
            public static readonly int SortSrcBallSizes = Shader.PropertyToID("_SortSrcBallSizes");
            public static readonly int SortDstBallSizes = Shader.PropertyToID("_SortDstBallSizes");
            public static readonly int BallSearch = Shader.PropertyToID("_BallSearch");
            public static readonly int BallContact = Shader.PropertyToID("_BallContact");
            public static readonly int BallPackedSpacing = Shader.PropertyToID("_BallPackedSpacing");
            public static readonly int SpawnBallSize = Shader.PropertyToID("_SpawnBallSize");
            public static readonly int SpawnBallHp = Shader.PropertyToID("_SpawnBallHp");
            public static readonly int BallHpScale = Shader.PropertyToID("_BallHpScale");
            public static readonly int BallSplitPush = Shader.PropertyToID("_BallSplitPush");
            public static readonly int SplitBudget = Shader.PropertyToID("_SplitBudget");
            public static readonly int SpawnInfoRO = Shader.PropertyToID("_SpawnInfoRO");
            public static readonly int Hp = Shader.PropertyToID("_Hp");
            public static readonly int HurtRoll = Shader.PropertyToID("_HurtRoll");
            public static readonly int InletOrbCount = Shader.PropertyToID("_InletOrbCount");
            public static readonly int InletOrbs = Shader.PropertyToID("_InletOrbs");
            public static readonly int InletPourCount = Shader.PropertyToID("_InletPourCount");
            public static readonly int InletPourMix = Shader.PropertyToID("_InletPourMix");
            public static readonly int InletPourParams = Shader.PropertyToID("_InletPourParams");
            public static readonly int InletPourState = Shader.PropertyToID("_InletPourState");
            public static readonly int InletPourStateRO = Shader.PropertyToID("_InletPourStateRO");
            public static readonly int InletProbes = Shader.PropertyToID("_InletProbes");
            public static readonly int InletRunwaySlot = Shader.PropertyToID("_InletRunwaySlot");
            public static readonly int InletSlotAlong = Shader.PropertyToID("_InletSlotAlong");
            public static readonly int InletSlotCount = Shader.PropertyToID("_InletSlotCount");
            public static readonly int InletSlotPour = Shader.PropertyToID("_InletSlotPour");
            public static readonly int InletSlotRank = Shader.PropertyToID("_InletSlotRank");
            public static readonly int InletSlots = Shader.PropertyToID("_InletSlots");
            public static readonly int InletSlotStrip = Shader.PropertyToID("_InletSlotStrip");
            public static readonly int InletSpacing = Shader.PropertyToID("_InletSpacing");
            public static readonly int InletStripAim = Shader.PropertyToID("_InletStripAim");
            public static readonly int InletStripAxis = Shader.PropertyToID("_InletStripAxis");
            public static readonly int InletSlotClear = Shader.PropertyToID("_InletSlotClear");
            public static readonly int InletSlotClearRO = Shader.PropertyToID("_InletSlotClearRO");
            public static readonly int InletProbeReach = Shader.PropertyToID("_InletProbeReach");
            public static readonly int InletRestPerCell = Shader.PropertyToID("_InletRestPerCell");
            public static readonly int InletStripTarget = Shader.PropertyToID("_InletStripTarget");
            public static readonly int InletTickets = Shader.PropertyToID("_InletTickets");
            public static readonly int InletTicketsRO = Shader.PropertyToID("_InletTicketsRO");
            public static readonly int InletWaterLimit = Shader.PropertyToID("_InletWaterLimit");
            public static readonly int KFlow = Shader.PropertyToID("_KFlow");
            public static readonly int KFlowPressure = Shader.PropertyToID("_KFlowPressure");
            public static readonly int KillBox = Shader.PropertyToID("_KillBox");
            public static readonly int KillCounters = Shader.PropertyToID("_KillCounters");
            public static readonly int KillId = Shader.PropertyToID("_KillId");
            public static readonly int KillIds = Shader.PropertyToID("_KillIds");
            public static readonly int KImpact = Shader.PropertyToID("_KImpact");
            public static readonly int KPressMoving = Shader.PropertyToID("_KPressMoving");
            public static readonly int KPressure = Shader.PropertyToID("_KPressure");
            public static readonly int KShear = Shader.PropertyToID("_KShear");
            public static readonly int KStatic = Shader.PropertyToID("_KStatic");
            public static readonly int KStaticSpeed = Shader.PropertyToID("_KStaticSpeed");
            public static readonly int LaserPart = Shader.PropertyToID("_LaserPart");
            public static readonly int LiveStamps = Shader.PropertyToID("_LiveStamps");
            public static readonly int LocalOffsets = Shader.PropertyToID("_LocalOffsets");
            public static readonly int LocalOffsetsRO = Shader.PropertyToID("_LocalOffsetsRO");
            public static readonly int MaxParticles = Shader.PropertyToID("_MaxParticles");
            /// <summary>
            /// GrowOld and GrowNew, and the Src/Dst pairs numbered 1, 2 and 4, are eight
            /// independent names. Each one needs its own binding before any kernel that declares it
            /// is dispatched.
            /// </summary>
            public static readonly int GrowOld = Shader.PropertyToID("_GrowOld");
            public static readonly int GrowNew = Shader.PropertyToID("_GrowNew");
            public static readonly int GrowSrc1 = Shader.PropertyToID("_GrowSrc1");
            public static readonly int GrowDst1 = Shader.PropertyToID("_GrowDst1");
            public static readonly int GrowSrc2 = Shader.PropertyToID("_GrowSrc2");
            public static readonly int GrowDst2 = Shader.PropertyToID("_GrowDst2");
            public static readonly int GrowSrc4 = Shader.PropertyToID("_GrowSrc4");
            public static readonly int GrowDst4 = Shader.PropertyToID("_GrowDst4");
            public static readonly int NapalmPatchSeconds = Shader.PropertyToID("_NapalmPatchSeconds");
            public static readonly int NearBaseCount = Shader.PropertyToID("_NearBaseCount");
            public static readonly int NearStiffness = Shader.PropertyToID("_NearStiffness");
            public static readonly int NumCells = Shader.PropertyToID("_NumCells");
            public static readonly int ParticleHp = Shader.PropertyToID("_ParticleHp");
            public static readonly int ParticleRadius = Shader.PropertyToID("_ParticleRadius");
            public static readonly int Positions = Shader.PropertyToID("_Positions");
            public static readonly int PositionsRO = Shader.PropertyToID("_PositionsRO");
            public static readonly int PredictDst = Shader.PropertyToID("_PredictDst");
            public static readonly int Pressures = Shader.PropertyToID("_Pressures");
            public static readonly int PrevPositions = Shader.PropertyToID("_PrevPositions");
            public static readonly int ProjTilesRO = Shader.PropertyToID("_ProjTilesRO");
            public static readonly int RelaxShare = Shader.PropertyToID("_RelaxShare");
            public static readonly int RestDensity = Shader.PropertyToID("_RestDensity");
            public static readonly int RoundPart = Shader.PropertyToID("_RoundPart");
            public static readonly int RoundShove = Shader.PropertyToID("_RoundShove");
            public static readonly int RunwayAccel = Shader.PropertyToID("_RunwayAccel");
            public static readonly int RunwayCount = Shader.PropertyToID("_RunwayCount");
            public static readonly int RunwayDrive = Shader.PropertyToID("_RunwayDrive");
            public static readonly int Runways = Shader.PropertyToID("_Runways");
            /// <summary>
            /// ScanSrc, ScanDst, ScanSums and ScanSumCount are four distinct properties. Rebinding
            /// ScanSrc does not move ScanDst or ScanSums with it.
            /// </summary>
            public static readonly int ScanDst = Shader.PropertyToID("_ScanDst");
            public static readonly int ScanSrc = Shader.PropertyToID("_ScanSrc");
            public static readonly int ScanSumCount = Shader.PropertyToID("_ScanSumCount");
            public static readonly int ScanSums = Shader.PropertyToID("_ScanSums");
            public static readonly int SdfTexel = Shader.PropertyToID("_SdfTexel");
            public static readonly int Seed = Shader.PropertyToID("_Seed");
            public static readonly int ShockBand = Shader.PropertyToID("_ShockBand");
            public static readonly int ShockCentre = Shader.PropertyToID("_ShockCentre");
            public static readonly int ShockKick = Shader.PropertyToID("_ShockKick");
            public static readonly int SimTime = Shader.PropertyToID("_SimTime");
            public static readonly int SlipstreamFactor = Shader.PropertyToID("_SlipstreamFactor");
            public static readonly int SlipstreamSeconds = Shader.PropertyToID("_SlipstreamSeconds");
            public static readonly int SortDstEffect = Shader.PropertyToID("_SortDstEffect");
            public static readonly int SortDstFlags = Shader.PropertyToID("_SortDstFlags");
            public static readonly int SortDstHoleHeld = Shader.PropertyToID("_SortDstHoleHeld");
            public static readonly int SortDstHp = Shader.PropertyToID("_SortDstHp");
            public static readonly int SortDstPos = Shader.PropertyToID("_SortDstPos");
            public static readonly int SortDstVel = Shader.PropertyToID("_SortDstVel");
            public static readonly int SortSerial = Shader.PropertyToID("_SortSerial");
            public static readonly int SortCarry = Shader.PropertyToID("_SortCarry");
            public static readonly int SortFirst = Shader.PropertyToID("_SortFirst");
            public static readonly int SortSrcHome = Shader.PropertyToID("_SortSrcHome");
            public static readonly int SortDstHome = Shader.PropertyToID("_SortDstHome");
            public static readonly int ViscDv = Shader.PropertyToID("_ViscDv");
            public static readonly int ViscDvRO = Shader.PropertyToID("_ViscDvRO");
            public static readonly int VelocitiesRO = Shader.PropertyToID("_VelocitiesRO");
            public static readonly int ViscFused = Shader.PropertyToID("_ViscFused");
            public static readonly int HoleCount = Shader.PropertyToID("_HoleCount");
            public static readonly int HoleListA = Shader.PropertyToID("_HoleListA");
            public static readonly int HoleListB = Shader.PropertyToID("_HoleListB");
            public static readonly int SortSrcEffect = Shader.PropertyToID("_SortSrcEffect");
            public static readonly int SortSrcFlags = Shader.PropertyToID("_SortSrcFlags");
            public static readonly int SortSrcHoleHeld = Shader.PropertyToID("_SortSrcHoleHeld");
            public static readonly int SortSrcHp = Shader.PropertyToID("_SortSrcHp");
            public static readonly int SortSrcPos = Shader.PropertyToID("_SortSrcPos");
            public static readonly int SortSrcVel = Shader.PropertyToID("_SortSrcVel");
            public static readonly int SpawnCount = Shader.PropertyToID("_SpawnCount");
            public static readonly int SpawnFlags = Shader.PropertyToID("_SpawnFlags");
            public static readonly int SpawnHpMul = Shader.PropertyToID("_SpawnHpMul");
            public static readonly int SpawnInfo = Shader.PropertyToID("_SpawnInfo");
            public static readonly int SpawnJitter = Shader.PropertyToID("_SpawnJitter");
            public static readonly int SpawnMix = Shader.PropertyToID("_SpawnMix");
            public static readonly int SpawnOrigin = Shader.PropertyToID("_SpawnOrigin");
            public static readonly int SpawnRows = Shader.PropertyToID("_SpawnRows");
            public static readonly int SpawnSpacing = Shader.PropertyToID("_SpawnSpacing");
            public static readonly int SpawnVelocity = Shader.PropertyToID("_SpawnVelocity");
            public static readonly int Stiffness = Shader.PropertyToID("_Stiffness");
            public static readonly int Substeps = Shader.PropertyToID("_Substeps");
            public static readonly int SurgeCount = Shader.PropertyToID("_SurgeCount");
            public static readonly int SurgeMap = Shader.PropertyToID("_SurgeMap");
            public static readonly int SurgeMapCells = Shader.PropertyToID("_SurgeMapCells");
            public static readonly int SurgeMapRO = Shader.PropertyToID("_SurgeMapRO");
            public static readonly int Surges = Shader.PropertyToID("_Surges");
            public static readonly int SurgeSerial = Shader.PropertyToID("_SurgeSerial");
            public static readonly int TerrainInvSize = Shader.PropertyToID("_TerrainInvSize");
            public static readonly int TerrainMaterials = Shader.PropertyToID("_TerrainMaterials");
            public static readonly int TerrainMin = Shader.PropertyToID("_TerrainMin");
            public static readonly int TerrainSdf = Shader.PropertyToID("_TerrainSdf");
            public static readonly int Tick = Shader.PropertyToID("_Tick");
            public static readonly int TickDt = Shader.PropertyToID("_TickDt");
            public static readonly int TileDamage = Shader.PropertyToID("_TileDamage");
            public static readonly int TileMask = Shader.PropertyToID("_TileMask");
            public static readonly int TileMaskCount = Shader.PropertyToID("_TileMaskCount");
            public static readonly int TopSpeed = Shader.PropertyToID("_TopSpeed");
            public static readonly int TopSpeedEase = Shader.PropertyToID("_TopSpeedEase");
            public static readonly int UndertowShare = Shader.PropertyToID("_UndertowShare");
            public static readonly int Velocities = Shader.PropertyToID("_Velocities");
            public static readonly int ViscosityBeta = Shader.PropertyToID("_ViscosityBeta");
            public static readonly int ViscositySigma = Shader.PropertyToID("_ViscositySigma");
            public static readonly int VolTilesRO = Shader.PropertyToID("_VolTilesRO");
            public static readonly int VolumeContacts = Shader.PropertyToID("_VolumeContacts");
            public static readonly int VolumeCount = Shader.PropertyToID("_VolumeCount");
            public static readonly int Volumes = Shader.PropertyToID("_Volumes");
            public static readonly int WaterCells = Shader.PropertyToID("_WaterCells");
            public static readonly int WaterCellsCount = Shader.PropertyToID("_WaterCellsCount");
            public static readonly int WaterCellsFirst = Shader.PropertyToID("_WaterCellsFirst");
            public static readonly int WhirlCounters = Shader.PropertyToID("_WhirlCounters");
            public static readonly int WhirlpoolLive = Shader.PropertyToID("_WhirlpoolLive");
            public static readonly int WhirlSpawnSlot = Shader.PropertyToID("_WhirlSpawnSlot");
            public static readonly int Whirlpools = Shader.PropertyToID("_Whirlpools");
            public static readonly int WildfireBurnSeconds = Shader.PropertyToID("_WildfireBurnSeconds");
            public static readonly int WildfireJumps = Shader.PropertyToID("_WildfireJumps");
            public static readonly int WindDragFactor = Shader.PropertyToID("_WindDragFactor");
            public static readonly int WindPushScale = Shader.PropertyToID("_WindPushScale");
            public static readonly int ZapHoldSeconds = Shader.PropertyToID("_ZapHoldSeconds");
            public static readonly int ZapStiffen = Shader.PropertyToID("_ZapStiffen");
            public static readonly int ZapTickEvery = Shader.PropertyToID("_ZapTickEvery");
            public static readonly int ZapTwitch = Shader.PropertyToID("_ZapTwitch");
        }

        /// <summary>
        /// The members have explicit values, and 4 is skipped. Casting a stored int back to
        /// DeathKind therefore yields a named member only for 0 to 3 and 5 to 9. Any other value, 4
        /// included, produces an unnamed DeathKind: Enum.IsDefined reports false for it, and a
        /// switch over the members sends it to the default branch.
        /// </summary>
        public enum DeathKind
        {
            BaseHit = 0,
            Burn = 1,
            Ability = 2,
            Trail = 3,
            Impact = 5,
            Evaporate = 6,
            Zap = 7,
            Sear = 8,
            Land = 9,
        }

        /// <summary>Per-substep contact-count snapshot.</summary>
        public struct EndCounts
        {
            /// <summary>
            /// In default(EndCounts), water is 0, waterOk is false and nearBase is 0. Code that
            /// builds an EndCounts has to set waterOk itself.
            /// </summary>
            public int water;
            public bool waterOk;
            public int nearBase;
        }

        /// <summary>
        /// All fields are plain floats, and default(ErosionParams) leaves all ten at 0. Any field
        /// that is not meant to be zero needs an explicit value before the struct is handed on.
        /// </summary>
        public struct ErosionParams
        {
            public float impactScale, shearScale, pressureScale;
            public float power, contactBand;
            public float flowScale, flowPressure;
            public float staticScale, staticSpeed, pressMoving;
        }

        /// <summary>
        /// Every field is a 4-byte value, and C# structs use sequential layout by default. The
        /// struct therefore packs to 64 bytes with no padding: 8 for center, 16 for the four floats
        /// on the next line, then 40 for the ten 4-byte fields after them. Adding, removing or
        /// reordering fields changes that size and the offset of every later field. Anything that
        /// reads BlastCmd by byte position would then be misaligned.
        /// </summary>
        public struct BlastCmd
        {
            public Vector2 center;
            public float radius, damage, impulse, falloff;
            /// <summary>
            /// lane and source are unsigned. A negative int such as -1, cast to uint, is stored as
            /// 4294967295, and nothing in this struct clamps it.
            /// </summary>
            public uint lane, source;
            public uint burnTicks;
            public float burnShare;
            public uint credit;
            public float innerRadius;
            public uint stamp;
            public float fullRadius;
            /// <summary>
            /// light and flatDamage are uint, not bool, so every field keeps the same 4-byte width
            /// as the rest of the struct.
            /// </summary>
            public uint light, flatDamage;
        }

        /// <summary>
        /// The instance fields pack to 52 bytes under sequential layout. The breakdown is 24 for
        /// the three Vector2 fields, 16 for radius, force, dps and pushback, and 12 for kind,
        /// drainIndex and credit. The Kind* constants on the next line are compile-time values, not
        /// instance fields, so they add nothing to that size.
        /// </summary>
        public struct BuildableVolume
        {
            public Vector2 center;
            public Vector2 dir;
            public Vector2 halfSize;
            public float radius, force, dps, pushback;
            public uint kind, drainIndex, credit; // Kind* below
            /// <summary>
            /// The defined kinds are 0, 2, 5, 6, 8 and 9. A kind of 1, 3, 4, 7 or anything above 9
            /// equals none of these constants, so a comparison against them treats it as no known
            /// kind.
            /// </summary>
            public const uint KindFan = 0, KindDrain = 2, KindLaser = 5, KindTesla = 6, KindBlackHole = 8, KindSensor = 9;
        }

        /// <summary>
        /// strips and patterns are arrays, which makes InletPour a managed, non-blittable struct,
        /// unlike the command structs around it. Assigning one InletPour to another copies only the
        /// array references, so both copies share the same strips and patterns. A change to an
        /// element through either copy shows in both. default(InletPour) leaves both arrays null.
        /// </summary>
        public struct InletPour
        {
            public int opening;
            public int[] strips;
            public int budget;
            public float maxRate, fill, speed, hpMultiplier;
            public PourSequence[] patterns;
            public Vector2 mix;
            public bool prefillRunway;
        }

        /// <summary>
        /// The fields pack to 60 bytes under sequential layout. The breakdown is 4 for count, 16
        /// for origin and spacing, 4 for rows, 16 for jitter and velocity, 4 each for hpMul and
        /// flags, 8 for mix and 4 for ballSize. rows and ballSize are signed ints, so a negative
        /// value is representable here and is not rejected by the struct itself.
        /// </summary>
        private struct SpawnCmd
        {
            public int count;
            public Vector2 origin, spacing;
            public int rows;
            public Vector2 jitter, velocity;
            public float hpMul;
            public uint flags;
            public Vector2 mix;
            public int ballSize;
        }

        /// <summary>
        /// The fields pack to 72 bytes under sequential layout: 4 for count, 16 for origin and dir,
        /// 24 for the six floats on the first float line, 12 for the three on the second, then 16
        /// for type, flags, source and credit.
        /// </summary>
        public struct EmitCmd
        {
            public int count;
            public Vector2 origin, dir;
            /// <summary>
            /// budget is a float while count is an int, so a fractional budget such as 2.5 is kept
            /// exactly here, whereas a count cannot hold a fraction.
            /// </summary>
            public float spreadRad, lateralHalfWidth, speed, hp, budget, param;
            public float burnSeconds, contactDamage, radius;
            public uint type, flags, source;
            public uint credit;
        }

        /// <summary>
        /// The fields pack to 32 bytes: 16 for origin and dir, then 4 each for maxLen, fan, fanLen
        /// and bounce.
        /// </summary>
        public struct BeamRequest
        {
            public Vector2 origin, dir;
            public float maxLen;
            /// <summary>
            /// fan and bounce are uint rather than bool, so every field stays a 4-byte blittable
            /// value. Any non-zero value is just a number to this struct; nothing here limits it to
            /// 0 or 1.
            /// </summary>
            public uint fan;
            public float fanLen;
            public uint bounce;
        }

        /// <summary>
        /// Four 4-byte fields give 16 bytes with no padding. cell is unsigned, so a negative index
        /// cast to uint becomes a very large value rather than a negative one.
        /// </summary>
        private struct SurgeCmd
        {
            public uint cell;
            public float damage;
            public uint lane, credit;
        }

        /// <summary>
        /// Holds only value-type fields, so a copy is an independent snapshot: later changes to the
        /// source struct never show through a copy taken earlier. Under sequential layout the five
        /// ints take 20 bytes and dims adds 8, for 28 in total.
        /// </summary>
        private struct GridRead
        {
            public int gen;
            public int w;
            public int r0, r1;
            public int cells;
            public Vector2Int dims;
        }

        /// <summary>
        /// A plain-value snapshot like GridRead; copying it freezes gen, resetGen, spawnedAtGrant
        /// and fresh at the moment of the copy. default(InletRead) has both generation fields and
        /// spawnedAtGrant at 0 and fresh false.
        /// </summary>
        private struct InletRead
        {
            public int gen;
            public int resetGen;
            public int spawnedAtGrant;
            public bool fresh;
        }

        /// <summary>
        /// Two ints copied by value. default(WhirlRead) has gen and spawns at 0, so a freshly
        /// declared WhirlRead compares equal field by field to one explicitly set to zeros.
        /// </summary>
        private struct WhirlRead
        {
            public int gen;
            public int spawns;
        }
    }
}
