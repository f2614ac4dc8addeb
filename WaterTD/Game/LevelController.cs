/*
 * Sets up one level scene and then drives it frame by frame. Awake and Configure size the fluid
 * sim for the level, and Start builds the terrain, river flow, turrets, abilities, spawn rifts,
 * inlet strips and whirlpools from the level asset and the run's skill effects. Update ticks the
 * LevelFlow phase machine first, then passes its state to the pours, base health, rifts, caution
 * signs, layout memory, turrets and abilities. End-of-run counts are latched once, the first time
 * the phase reaches Won or Lost. Pause, hold, game speed and exit all write Time.timeScale, and
 * exit blocks the others. The static sizing helpers depend only on a level asset and the effects
 * they are given, so they can be called without a live controller.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Fluid;
using WaterTD.FluidRendering;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// <summary>
    /// Wires the scene together and runs the game: injects the level, terrain and turret
    /// definitions into the components that need them, and orchestrates the per-frame flow
    /// (pour schedule → sim, erosion → GPU stepping, player input → buildables/abilities).
    /// </summary>
    public class LevelController : MonoBehaviour
    {
        [SerializeField] LevelAsset level;
        [SerializeField] FluidSim sim;
        [SerializeField] TerrainFieldGpu terrainGpu;
        [SerializeField] TerrainErosionGpu erosion;
        [SerializeField] ComputeShader erosionCompute;
        [SerializeField] ErosionSettings erosionSettings;
        [SerializeField] TerrainRenderer terrainRenderer;
        [SerializeField] FluidSurfaceRenderer waterSurface;
        [SerializeField] BuildableSystem buildables;
        [SerializeField] BuildableDefinition fanDef;
        [SerializeField] BuildableDefinition flameDef;
        /// <summary>
        /// Values serialized under the name drainDef still load into this field, through the
        /// FormerlySerializedAs attribute.
        /// </summary>
        [SerializeField, FormerlySerializedAs("drainDef")] BuildableDefinition autoDef;
        /// <summary>
        /// Extra turret definitions beyond fan, flame and auto. Start clones each non-null entry
        /// with the run's effects and keys it by its kind, so an entry whose kind matches one
        /// already present replaces it.
        /// </summary>
        [Tooltip("The rest of the 2026-09-02 roster: laser, tesla, buoy, black hole (2026-10-08: the Mortar replaced the buoy).")]
        [SerializeField] BuildableDefinition[] moreTurretDefs;
        [SerializeField] AbilityDefinition[] abilityDefs;

        public const float ErosionScale = 2.5f;
        public const float BaseContactBand = 1f;
        public const int ParticleCapFloor = 32768;
        public const float ParticleCapHeadroom = 1.5f;
        public const float RunwayLength = 8f;
        public const float RunwayStallSeconds = 5f;
        /// <summary>
        /// Upper bound on kept-layout pieces restored in one frame, counted separately for stamps
        /// and turrets.
        /// </summary>
        public const int RestorePerFrame = 4;
        public const int UnlockStamps = 2;
        /// <summary>
        /// Scaled seconds over which sim.Evaporate ramps from 0 to 1 after a win.
        /// </summary>
        public const float EvaporateSeconds = 1f;

        /// <summary>
        /// Set only on a win, by LatchEnd: the latched water that did not reach the base.
        /// </summary>
        int evaporatedWater;
        int waterAtTheBase;
        /// <summary>
        /// Turret and stamp layout captured at the moment the phase moves from Build to Wave.
        /// SetupLayoutField prefers these over a live snapshot.
        /// </summary>
        List<BuildController.Placement> setupTurrets;
        List<Vector2> setupStamps;
        bool held;
        EntryRift[] entryRifts;
        Vector2 baseCentre;
        Vector2[] spawnFaces;
        /// <summary>
        /// Maps each spawn zone index to the inlet strip id the sim returned for it in Start.
        /// </summary>
        int[] stripOfZone;
        /// <summary>
        /// Per-opening water mixes. PourMixOf reads them only when PourMixesFor is the level
        /// currently loaded, so mixes set for another level are ignored.
        /// </summary>
        public static Vector2[] PourMixes;
        public static LevelAsset PourMixesFor;
        CautionSigns cautionSigns;
        BasePull riverGrid;
        RiverPull riverAtLoad;
        Rect[] riverSources;
        RiverPull.Builder riverBuilder;
        /// <summary>
        /// The sim delta of the current frame, stored by Update so StallGuard can advance the
        /// runway stall timer.
        /// </summary>
        float stepDt;
        PourSequence[] zonePatterns;
        LevelAsset zonePatternsOf;
        /// <summary>
        /// Stamps the player can still spend this run. LevelBuildPolicy decrements it on placement
        /// and refunds it up to stampAllowance.
        /// </summary>
        int stampsLeft;
        int stampAllowance;
        bool loggedSpawnsDone;
        LevelPhase lastPhase;
        SoundKit soundKit;
        float evaporateClock;
        /// <summary>
        /// -1 means the end counts are not latched yet. Once LatchEnd stores a value of 0 or more,
        /// it is never read again.
        /// </summary>
        int endBaseHits = -1;
        float gameSpeed = 1f;
        /// <summary>
        /// Opening indices whose pour is running in the sim. StepPours adds and removes entries as
        /// pours start and stop.
        /// </summary>
        readonly HashSet<int> pouring = new HashSet<int>();
        /// <summary>
        /// Copy of pouring, reused each frame so pours can be removed from the set while it is
        /// walked.
        /// </summary>
        readonly List<int> pourScratch = new List<int>();
        SkillEffects fx = SkillEffects.DevDefaults;
        SpecRanks specRanks = SpecRanks.Bare;
        readonly RunwayStall runwayStall = new RunwayStall();
        /// <summary>
        /// Seconds since ice was last present. It starts at 3 so the checks gated on 3 clear
        /// seconds pass before any ice is ever painted.
        /// </summary>
        float iceClearFor = 3f;

        static readonly ProfilerMarker PerfUpdate = new ProfilerMarker("WaterTD.Level.Update");

        public LevelAsset Level => level;
        public FluidSim Sim => sim;
        public LevelFlow Flow { get; private set; }
        public BaseHealth BaseHp { get; private set; }
        public BuildController Controller { get; private set; }
        public EndFx EndFx { get; private set; }
        public AbilityController Abilities { get; private set; }

        public int AbilityCasts
        {
            get
            {
                // No AbilityController yet means no casts.
                if (Abilities == null) return 0;
                int casts = 0;
                // Sums the casts over every value of the AbilityKind enum, so a newly added kind
                // is counted without changes here.
                foreach (AbilityKind kind in Enum.GetValues(typeof(AbilityKind)))
                    casts += Abilities.CastsOf(kind);
                return casts;
            }
        }

        public BuildableDefinition FanDef => fanDef;
        public BuildableDefinition FlameDef => flameDef;
        public BuildableDefinition AutoDef => autoDef;

        /// <summary>
        /// Kills from flame turrets, drain swallows and abilities. Evaporated water is not counted
        /// here.
        /// </summary>
        public int TotalKills => sim.FlameKills + sim.DrainSwallows + sim.AbilityKills;

        public int BaseHitsSoFar
        {
            get
            {
                // Latching first keeps the result frozen at the end-of-run value. Otherwise the
                // sim's live count keeps moving after the game ends.
                LatchEnd();
                if (endBaseHits < 0) return sim != null ? sim.BaseHits : 0;
                return endBaseHits;
            }
        }

        public int WaterOnMap => sim != null ? sim.GpuWaterCount : 0;

        public int EvaporatedWater
        {
            // Latches first, so this reads 0 until the run is won and stays 0 after a loss.
            get { LatchEnd(); return evaporatedWater; }
        }

        public int WaterAtTheBase
        {
            get { LatchEnd(); return waterAtTheBase; }
        }

        /// <summary>
        /// Builds the erosion parameters pushed to the sim every frame from the settings asset.
        /// Only power is rescaled: an erosionPower of 0.4 becomes 0.4 × 2.5 = 1.0, and every other
        /// field is copied unchanged.
        /// </summary>
        public static FluidSim.ErosionParams LevelErosionParams(ErosionSettings es)
        {
            return new FluidSim.ErosionParams
            {
                impactScale = es.impactScale,
                shearScale = es.shearScale,
                pressureScale = es.pressureScale,
                power = es.erosionPower * ErosionScale,
                contactBand = es.contactBand,
                flowScale = es.flowScale,
                flowPressure = es.flowPressureCap,
                staticScale = es.staticScale,
                staticSpeed = es.staticSpeed,
                pressMoving = es.pressMoving,
            };
        }

        /// <summary>Reads the end counts once, the first time the run is won or lost.</summary>
        void LatchEnd()
        {
            // Returns early once latched or before Start has built Flow, so the sim is read at
            // most once per run.
            if (endBaseHits >= 0 || Flow == null) return;
            if (Flow.Phase != LevelPhase.Won && Flow.Phase != LevelPhase.Lost) return;
            bool won = Flow.Phase == LevelPhase.Won;
            // With no sim the counts fall back to default values, and base hits latch as 0.
            FluidSim.EndCounts counts = sim != null ? sim.ReadEndNow(won, 1f) : default(FluidSim.EndCounts);
            endBaseHits = sim != null ? sim.BaseHits : 0;
            if (won)
            {
                // Prefers the water count read at the end when it is valid, otherwise the live GPU
                // count. Then the water at the base is clamped into that total. Example: water 120
                // and nearBase 150 give 120 at the base and 0 evaporated; nearBase 30 gives 90
                // evaporated.
                int water = sim == null ? 0 : counts.waterOk ? counts.water : sim.GpuWaterCount;
                waterAtTheBase = Mathf.Clamp(counts.nearBase, 0, water);
                evaporatedWater = water - waterAtTheBase;
            }
        }

        public int BasicPointsSoFar
        {
            get
            {
                var (flame, drain, ability) = KillsBySource;
                // Flame, ability and drain kills plus evaporated water are scaled by KillWorth, so
                // in a challenge whose water scale is 2 each drop counts half. The multiplier
                // combines the skill bonus with the challenge's basic multiplier.
                return Points.BasicFor((flame + ability + drain + EvaporatedWater) * KillWorth,
                    fx.basicPointMult * Challenges.BasicMultFor(Challenge), 0, KillsPerPoint, false);
            }
        }

        public (int flame, int drain, int ability) KillsBySource =>
            (sim.FlameKills, sim.DrainSwallows, sim.AbilityKills);

        /// <summary>
        /// Seconds since the Build-to-Wave transition, measured on scaled level time. It reads 0
        /// before the first wave starts.
        /// </summary>
        public float WaveSeconds => WaveStartedAt < 0f ? 0f : Time.timeSinceLevelLoad - WaveStartedAt;

        public string SetupLayoutField()
        {
            // After the wave started, the layout captured at that moment is used. Before then,
            // whatever is on the board now is used.
            if (setupTurrets != null) return AttemptLog.LayoutField(setupTurrets, setupStamps);
            return AttemptLog.LayoutField(BuildController.Snapshot(), Controller != null ? Controller.StampSnapshot() : null);
        }

        /// <summary>
        /// Base damage counts whether it came through the sim or through whirlpools that reached
        /// the base.
        /// </summary>
        public bool TookBaseDamage => BaseHitsSoFar > 0 || (Whirlpools != null && Whirlpools.BaseHits > 0);

        public bool Paused
        {
            // A zero time scale caused by a hold is not a pause, so the two states stay separate
            // even though both stop time.
            get => Time.timeScale == 0f && !held;
            set
            {
                // Once exiting, unpausing is ignored so time stays frozen for the scene change.
                if (!value && Exiting) return;
                // Pausing cancels any hold, so resuming returns to gameSpeed rather than to a held
                // stop.
                if (value) SetHeld(false);
                Time.timeScale = value ? 0f : gameSpeed;
                Music.SetPaused(value);
            }
        }

        public bool Held
        {
            get => held;
            set
            {
                // Holding is refused while exiting and while paused, so a hold can never hide a
                // pause.
                if (value == held || Exiting) return;
                if (value && Paused) return;
                SetHeld(value);
                Time.timeScale = value ? 0f : gameSpeed;
            }
        }

        void SetHeld(bool value)
        {
            held = value;
            // While held, abilities may be cast with time stopped.
            if (Abilities != null) Abilities.CastWhileStopped = value;
        }

        public float GameSpeed
        {
            get => gameSpeed;
            set
            {
                // Clamped to 0.25–2, so a request for 3 becomes 2. The new speed takes effect at
                // once only while the game is neither paused nor held; otherwise it applies on
                // resume.
                gameSpeed = Mathf.Clamp(value, 0.25f, 2f);
                if (!Paused && !held) Time.timeScale = gameSpeed;
            }
        }

        public EntryRift FirstRift => entryRifts == null || entryRifts.Length == 0 ? null : entryRifts[0];

        public bool KeepPouringAfterLoss { get; set; }

        /// <summary>
        /// Runs before the first scene loads, so the static mixes do not survive between play
        /// sessions when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetPourMixes()
        {
            PourMixes = null;
            PourMixesFor = null;
        }

        public CautionSigns CautionSigns => cautionSigns;

        public SkillEffects Fx => fx;

        /// <summary>
        /// Injects the level, sim, buildable system and turret definitions, then reapplies the
        /// level settings. Null abilities keep the serialized ability definitions.
        /// </summary>
        public void Configure(LevelAsset levelAsset, FluidSim fluidSim, BuildableSystem system,
            BuildableDefinition fan, BuildableDefinition flame, BuildableDefinition auto,
            AbilityDefinition[] abilities = null)
        {
            level = levelAsset;
            sim = fluidSim;
            buildables = system;
            fanDef = fan;
            flameDef = flame;
            autoDef = auto;
            if (abilities != null) abilityDefs = abilities;
            ApplyLevelSettings();
        }

        /// <summary>
        /// Injects the terrain, erosion and rendering components that Start uses. It only assigns
        /// fields, so it must run before Start to take effect.
        /// </summary>
        public void ConfigureTerrain(TerrainFieldGpu terrain, TerrainErosionGpu erosionGpu, ComputeShader erosionComputeShader,
            ErosionSettings settings, TerrainRenderer renderer, FluidSurfaceRenderer surface)
        {
            terrainGpu = terrain;
            erosion = erosionGpu;
            erosionCompute = erosionComputeShader;
            erosionSettings = settings;
            terrainRenderer = renderer;
            waterSurface = surface;
        }

        public float KillsPerPoint => 1000f;

        Vector2 PourMixOf(int opening)
        {
            // Falls back to the challenge's mix of the level's water mix when no per-opening mixes
            // exist, when they belong to another level, or when the index is past their end.
            if (level != PourMixesFor || PourMixes == null || opening >= PourMixes.Length)
                return Challenges.MixFor(Challenge, level.WaterMix);
            return PourMixes[opening];
        }

        public float LavaShare => level != null ? Challenges.MixFor(Challenge, level.WaterMix).x : 0f;

        /// <summary>
        /// The run counts as lava when at least half of the mix is lava, for example 0.5 or more in
        /// the x component.
        /// </summary>
        public bool LavaRun => LavaShare >= 0.5f;

        /// <summary>
        /// A balls challenge is a swarm run only when it is not already a lava run, so the two
        /// looks never combine.
        /// </summary>
        public bool SwarmRun => Challenges.Balls(Challenge) && !LavaRun;

        public string FloodSheet => LavaRun ? "_lava" : SwarmRun ? "_swarm" : "";

        public bool Reviewing { get; set; }

        /// <summary>
        /// Each drop is worth the inverse of the challenge's water scale. With a scale of 4, a drop
        /// is worth 0.25 of a kill.
        /// </summary>
        public float KillWorth => 1f / Challenges.WaterScale(Challenge);

        public ChallengeDef Challenge { get; private set; }

        public static LevelController Live { get; private set; }

        public RiverPullDriver River { get; private set; }

        void UploadFlow(RiverPull r)
        {
            // Does nothing without a river or a renderer. Otherwise it uploads the flow direction
            // grid with its size, origin and cell size.
            if (r == null || terrainRenderer == null) return;
            terrainRenderer.Flow.Upload(r.Direction, r.Width, r.Height, r.Origin, r.Cell);
        }

        /// <summary>
        /// True only while a wave is running and time is neither paused, held nor frozen for exit.
        /// </summary>
        public bool ClockRunning => Flow != null && !Paused && !Held && !Exiting && Flow.Phase == LevelPhase.Wave;

        void Awake()
        {
            // Set before anything else, so other components can find this controller during their
            // own Awake and Start.
            Live = this;
            level = MetaHooks.ResolveLevel(level);
            ApplyLevelSettings();
        }

        // A level's water and sim bounds are per-level settings, not hardware limits.
        void ApplyLevelSettings()
        {
            // Needs a level with terrain and a sim. Bounds come from SimBoundsFor, so they include
            // the runways when the level has any.
            if (level == null || sim == null || level.terrain == null) return;
            sim.ApplyLevelBounds(SimBoundsFor(level));
            if (sim.Settings != null)
            {
                // The level's particle cap is computed against the current maxParticles, which
                // serves as the hard cap.
                sim.Settings.maxParticles = ParticleCapFor(level, sim.Settings.maxParticles);
                sim.Settings.gravity *= LevelFlow.LevelSlope;
                sim.Settings.topSpeed = LevelFlow.TopSpeedOf(level, 1f);
            }
        }

        /// <summary>The particle cap for a level: the water it contains plus the ordnance reserve,
        /// held to the worst on-screen load (with headroom) when every opening is metred, and
        /// clamped between the floor and the hard cap.</summary>
        public static int ParticleCapFor(LevelAsset level, int hardCap)
        {
            // Starts from the level's water plus the ordnance reserve for that water.
            int water = level != null ? level.TotalWater : 0;
            int cap = water + FluidSim.OrdnanceReserveFor(water);

            // Each fix moves the ordnance share, so iterate towards a fixed point.
            for (int pass = 0; pass < 64 && cap - FluidSim.OrdnanceReserveFor(cap) < water; pass++)
                cap = water + FluidSim.OrdnanceReserveFor(cap);

            float heldHere = cap;
            // When every wave has a maximum rate, the worst on-screen load times 1.5 can lower the
            // cap. Example: a worst load of 4000 drops allows at most 6000.
            if (level != null && EveryOpeningCapped(level))
                heldHere = Mathf.Min(heldHere, WorstOnScreen(level, water) * ParticleCapHeadroom);

            // The floor is 32768 or the hard cap, whichever is smaller, and the ceiling is the
            // hard cap but never below 1024. Example: with a hard cap of 65536, a result of 5000
            // becomes 32768; with a hard cap of 16000, every result becomes 16000.
            return Mathf.Clamp(Mathf.RoundToInt(heldHere),
                Mathf.Min(ParticleCapFloor, hardCap),
                Mathf.Max(1024, hardCap));
        }

        /// <summary>True when the level has a wave and every opening has a maximum rate.</summary>
        static bool EveryOpeningCapped(LevelAsset level)
        {
            // A level without waves is treated as uncapped.
            if (level.waves == null || level.waves.Length == 0) return false;
            foreach (var w in level.waves)
                if (w.MaxRate <= 0f) return false;
            return true;
        }

        /// <summary>The most water that can be on screen at one moment: the peak rate times the
        /// time a drop takes to cross the level at the fastest wave speed, capped at the total.</summary>
        public static float WorstOnScreen(LevelAsset level, int totalWater)
        {
            LevelAsset.WaveDef[] waves = level != null ? level.waves : null;
            // With no waves, or any wave without a rate limit, the answer is the whole water
            // total.
            if (waves == null || waves.Length == 0) return totalWater;

            float speed = 0f;
            foreach (var w in waves)
            {
                if (w.MaxRate <= 0f) return totalWater;
                // Takes the fastest played speed of any wave at the level's rift speed, so the
                // crossing time used below is the shortest.
                speed = Mathf.Max(speed, LevelFlow.Played(w, 1f, level.riftSpeed).Speed);
            }

            // The crossing distance is the longer side of the terrain in world units, for example
            // 256 texels × 0.25 = 64.
            float width = level.terrain != null ? Mathf.Max(level.terrain.width, level.terrain.height) * level.terrain.texelSize : 0f;
            if (speed <= 0f || width <= 0f) return totalWater;

            float peakRate = PeakCap(level);
            if (peakRate <= 0f) return totalWater;

            // Peak rate times crossing time, capped at the total. Example: 50 drops per second
            // over 64 / 8 = 8 seconds gives 400, unless the level has fewer drops than that.
            return Mathf.Min(totalWater, peakRate * (width / speed));
        }

        /// <summary>The worst simultaneous pour rate: per first lane, the highest maximum rate of
        /// the waves that use it, summed over those lanes.</summary>
        public static float PeakCap(LevelAsset level)
        {
            if (level == null || level.waves == null) return 0f;
            int zones = level.spawnZones != null ? level.spawnZones.Length : 0;
            var peakByZone = new Dictionary<int, float>();
            foreach (var w in level.waves)
            {
                // Groups waves by the first lane LevelFlow assigns them, so waves that share an
                // inlet are counted once, at their highest rate.
                int k = LevelFlow.Lanes(w, zones)[0];
                peakByZone.TryGetValue(k, out float best);
                peakByZone[k] = Mathf.Max(best, w.MaxRate);
            }
            float sum = 0f;
            // Example: two waves on lane 0 at 30 and 50 and one on lane 2 at 20 give 50 + 20 = 70.
            foreach (float d in peakByZone.Values) sum += d;
            return sum;
        }

        /// <summary>True when any spawn zone of the level can lay down a runway inside the terrain bounds.</summary>
        public static bool HasRunways(LevelAsset level)
        {
            if (level == null || level.terrain == null || level.spawnZones == null) return false;
            var terrain = level.terrain;
            Vector2 levelSize = new Vector2(terrain.width, terrain.height) * terrain.texelSize;
            Vector2 half = levelSize * 0.5f;
            Vector2 baseCentre = BasePlacer.BaseCentroid(terrain);
            // The bounds rectangle starts at the terrain's world origin and covers the full level
            // size.
            var bounds = new Rect(terrain.originWS, half * 2f);
            var runway = default(Rect);
            foreach (var zone in level.spawnZones)
                if (InletMath.TryRunway(zone.center, zone.Size, LevelAsset.SpawnFace(zone, half, baseCentre), bounds, RunwayLength, out runway)) return true;
            return false;
        }

        /// <summary>The sim bounds for a level: the terrain, or the terrain plus a runway on
        /// each side when the level has runways.</summary>
        public static Vector2 SimBoundsFor(LevelAsset level)
        {
            // The terrain must not be null here, because its size is read directly.
            var terrain = level.terrain;
            Vector2 levelSize = new Vector2(terrain.width, terrain.height) * terrain.texelSize;
            if (!HasRunways(level)) return levelSize;
            // Adds a runway on both sides of each axis. Example: 48 × 24 grows to 64 × 40.
            return levelSize + Vector2.one * 2f * RunwayLength;
        }

        void Start()
        {
            // The challenge must be known before Flow is built, because Flow takes the challenge's
            // hit-point and water scales.
            Challenge = MetaHooks.SelectedChallenge;
            Flow = new LevelFlow(level, 1f, Challenges.HpScale(Challenge), Challenges.WaterScale(Challenge));
            BuildableSystem.ResetEverRegistered();
            pendingLayout = LayoutMemory.TakeFor(LevelName, Challenge, MetaHooks.TutorialPending);
            // The river grid and the load-time river are built from the level terrain before any
            // sim pours start. The potential is solved with 400 sweeps for the load-time build.
            riverGrid = LevelRiver.Grid(level.terrain);
            riverBuilder = new RiverPull.Builder();
            riverSources = LevelRiver.Sources(level);
            var pullSettings = RiverPull.Settings.From(sim.Settings, riverSources);
            pullSettings.potentialSweeps = 400;
            riverAtLoad = LevelRiver.Build(level.terrain, riverGrid, pullSettings, riverBuilder);
            if (waterSurface != null)
                waterSurface.SpeedRampScale = LevelFlow.LevelSpeedRamp;
            // The resolved skill effects feed everything below: the speed preset, the spec ranks,
            // the stamp allowance, base hit points, the turret clones and the abilities.
            fx = MetaHooks.ResolveEffects();
            specRanks = SkillStats.SpecRanksOf(fx);
            if (MetaHooks.Effects.HasValue)
                GameSpeed = GameSettings.StartSpeed(GameSettings.RememberSpeed, GameSettings.Speed, fx.fastForward);
            // The player's spendable stamps and the refund ceiling start equal.
            stampsLeft = stampAllowance = StampAllowance(level, fx);
            BaseHp = new BaseHealth(fx.BaseHp(100f), level.DamagePerHit) { DamageMult = fx.baseDamageMult };

            // Terrain: fill the field from the level, upload once, then hand the
            // GPU-owned buffers to the sim and renderer.
            if (level.terrain != null)
            {
                var terrainField = level.terrain.CreateField();
                // Order matters: the GPU field is initialised first, erosion binds to it, and the
                // renderer then uses both.
                terrainGpu.Init(terrainField);
                erosion.Init(terrainGpu, erosionCompute, erosionSettings);
                if (terrainRenderer != null)
                {
                    terrainRenderer.Init(terrainGpu);
                    terrainRenderer.SetErosion(erosion);
                    terrainRenderer.SetTheme(level.theme);
                }

                Vector2 fieldSize = new Vector2(terrainField.Width, terrainField.Height) * terrainField.TexelSize;
                // The sim collides against the same GPU SDF and material buffers the erosion pass
                // updates, so it sees carved terrain without copies.
                sim.SetTerrainSdf(terrainGpu.Sdf, terrainField.OriginWS, fieldSize, terrainField.TexelSize);
                sim.SetTerrainMaterials(terrainGpu.Materials);
                if (terrainRenderer != null)
                {
                    var theme = TerrainTheme.Resolve(level.theme);
                    // Decals are placed with a seed taken from the level name, so the same level
                    // gets the same land features on every load.
                    TerrainDecals.Build(LandFeatures.Place(terrainField, LevelAsset.SeedFor(level.name), theme.FeatureSlots, theme.look),
                        theme, terrainGpu.Sdf,
                        new Vector4(terrainField.OriginWS.x, terrainField.OriginWS.y, fieldSize.x, fieldSize.y),
                        terrainRenderer.PixelsPerUnit, terrainRenderer.GrassPatchScale,
                        transform, terrainGpu.Materials);
                }
                var trails = gameObject.AddComponent<WaterTrails>();
                // The trails read the sim's buffers and alive count through this delegate on each
                // call. It reports false until the sim has a positions buffer.
                trails.Init(new WaterTrails.Source((out GraphicsBuffer positions, out GraphicsBuffer velocities,
                    out GraphicsBuffer flags, out int count, out float dt) =>
                {
                    positions = sim.PositionsBuffer;
                    velocities = sim.VelocitiesBuffer;
                    flags = sim.FlagsBuffer;
                    count = sim.AliveCount;
                    dt = sim.SimDeltaThisFrame;
                    return positions != null;
                }), terrainField.OriginWS, fieldSize);
                if (terrainRenderer != null) terrainRenderer.SetTrails(trails);
            }

            // Definitions are cloned with the run's effects, so the shared assets are not modified
            // by skill bonuses.
            fanDef = SkillStats.Clone(fanDef, fx);
            flameDef = SkillStats.Clone(flameDef, fx);
            autoDef = SkillStats.Clone(autoDef, fx);
            var turretDefs = new Dictionary<BuildableKind, BuildableDefinition> { [BuildableKind.Fan] = fanDef, [BuildableKind.Flame] = flameDef, [BuildableKind.Auto] = autoDef };
            if (moreTurretDefs != null)
                foreach (var d in moreTurretDefs)
                    if (d != null)
                        turretDefs[d.kind] = SkillStats.Clone(d, fx);

            var allowedDefs = new List<BuildableDefinition>();
            var lockedKinds = new List<BuildableKind>();
            // The roster order sets the build menu order. Kinds without a definition are skipped,
            // and in the demo only teaser kinds are kept.
            foreach (var kind in Roster.TurretOrder)
            {
                if (!turretDefs.TryGetValue(kind, out var def)) continue;
                if (Demo.On && !DemoTeasers.Keeps(kind)) continue;
                allowedDefs.Add(def);
                // Locked kinds stay in the list so they can be shown, and are reported separately
                // as locked.
                if (!fx.TurretUnlocked(kind)) lockedKinds.Add(kind);
            }
            sim.SetSkillEffects(specRanks.slipstreamSeconds);
            sim.WildfireJumps = specRanks.wildfireJumps;
            sim.NapalmSeconds = specRanks.napalmSeconds;
            Controller = gameObject.AddComponent<BuildController>();
            Controller.Configure(erosion, new LevelBuildPolicy(this), allowedDefs);
            // Placement adds a piece to the kill-credit tally, and specialising re-keys it, so
            // kills land on the piece's current specialisation.
            Controller.Placed += b => Placed.Add(b, KillCredit.KeyOf(b));
            Controller.Specialised += b => Placed.SetKey(b, KillCredit.KeyOf(b));
            Controller.SetLockedKinds(lockedKinds);
            Controller.TeaserSlots = Demo.On ? DemoTeasers.Turrets.Length : 0;
            Controller.Specialist = Challenges.OneTurretKind(Challenge);
            Controller.ReinforceEnabled = fx.wallUnlocked;
            // Computed from the level and effects in the same way as stampsLeft.
            Controller.LevelStamps = StampAllowance(level, fx);
            Controller.ReinforceRadius += fx.wallRadiusPlus;
            if (erosion != null) erosion.ReinforcedResistanceMult = fx.wallDurabilityMult;

            Abilities = gameObject.AddComponent<AbilityController>();
            ConfigureAbilities();

            var abilityFx = AbilityFx.Attach(transform, Abilities);
            var buildFx = BuildFx.Attach(transform, Controller);
            MortarFx.Attach(transform, abilityFx);
            WaterTD.ArtPipeline.FieldPixels.Attach(transform, 0.1f, 11);
            var killFx = KillFx.Attach(transform, sim, waterSurface != null ? waterSurface.Settings : null);
            killFx.LavaShare = LavaShare;
            killFx.Balls = Challenges.Balls(Challenge);
            if (terrainRenderer != null)
            {
                terrainRenderer.Scorched = LavaRun;
                terrainRenderer.Dyed = SwarmRun;
            }
            abilityFx.Pixels = killFx;
            buildFx.Pixels = killFx;
            soundKit = SoundKit.Attach(transform, Abilities);
            if (erosion != null) CarveFx.Attach(transform, erosion, level.Theme.wornDirtRamp);
            // Clamps the ice segment to the ability's length, then paints it in pieces over a
            // 0.3-second tween. Each piece covers the span between the last painted fraction and
            // the current one.
            Abilities.IcePainter = (a, b, length, lifetime, halfWidth) =>
            {
                if (erosion == null) return;
                var d = b - a;
                if (d.magnitude > length) b = a + d.normalized * length;
                var er = erosion;
                float painted = 0f;
                Tween.Run(0.3f, k =>
                {
                    // Skips frames where the tween has not moved forward, and stops once the
                    // erosion component is gone.
                    if (er == null || k <= painted) return;
                    er.PaintIceCapsule(Vector2.Lerp(a, b, painted), Vector2.Lerp(a, b, k), halfWidth,
                        Mathf.Max(0.1f, lifetime - k * 0.3f));
                    painted = k;
                }, t => t, 0f, null, true);
            };
            abilityFx.IceAt = p => erosion != null ? erosion.IceAt(p) : null;
            // The distance field is sampled only once the erosion mirror has settled; before then
            // it reads 0.
            abilityFx.SdfAt = p => erosion != null && erosion.MirrorSettled ? erosion.SampleDistanceGpu(p) : 0f;
            abilityFx.Sim = sim;

            // Place the spawn rifts, one per spawn zone.
            int zones = level.spawnZones != null ? level.spawnZones.Length : 0;
            entryRifts = new EntryRift[zones];
            // Without terrain, the half-size falls back to 24 × 12.
            Vector2 mapHalf = level.terrain != null ? new Vector2(level.terrain.width, level.terrain.height) * level.terrain.texelSize * 0.5f : new Vector2(24f, 12f);
            baseCentre = level.terrain != null ? BasePlacer.BaseCentroid(level.terrain) : Vector2.zero;
            spawnFaces = new Vector2[zones];
            for (int i = 0; i < zones; i++)
            {
                entryRifts[i] = EntryRift.Create(transform, level.spawnZones[i].center,
                    level.spawnZones[i].Size, mapHalf, baseCentre);
                spawnFaces[i] = LevelAsset.SpawnFace(level.spawnZones[i], mapHalf, baseCentre);
            }
            // A rift's lava tint is the largest lava share among all waves that enter its zone.
            // Zone indices outside the spawn zones are ignored.
            if (level.waves != null)
                for (int o = 0; o < level.waves.Length; o++)
                {
                    int[] zs = level.waves[o].entryZones;
                    if (zs == null) continue;
                    float lava = PourMixOf(o).x;
                    foreach (int z in zs)
                        if (z >= 0 && z < zones) entryRifts[z].Lava = Mathf.Max(entryRifts[z].Lava, lava);
                }
            if (Challenges.Balls(Challenge))
                for (int i = 0; i < zones; i++) entryRifts[i].Balls = true;

            // Inlets are rebuilt from scratch, one strip per zone, with each strip's id stored so
            // later pours can address it by zone.
            sim.ClearInlets();
            var simBounds = level.terrain != null ?
                new Rect(level.terrain.originWS, mapHalf * 2f) : new Rect(-mapHalf, mapHalf * 2f);
            stripOfZone = new int[zones];
            for (int i = 0; i < zones; i++)
                stripOfZone[i] = sim.AddInletStrip(level.spawnZones[i].center, level.spawnZones[i].Size, spawnFaces[i],
                    LevelAsset.SpawnVelocity(level.spawnZones[i].center, baseCentre, 1f), simBounds,
                    RunwayLength);
            cautionSigns = CautionSigns.Create(transform, level.spawnZones, spawnFaces, mapHalf);

            if (level.terrain != null) sim.GravityPoint = baseCentre;

            var terrain = level.terrain;
            sim.SetBasePull(riverGrid);
            // A river driver exists only when the grid has a base. Without one, the load-time
            // river is used everywhere.
            if (riverGrid != null && riverGrid.HasBase) River = new RiverPullDriver(sim, riverGrid, riverAtLoad, erosion, terrain.width, terrain.height,
                terrain.texelSize, riverBuilder, riverSources);
            if (terrainRenderer != null)
            {
                UploadFlow(riverAtLoad);
                // Each time the driver applies a new river, the renderer's flow field is updated
                // through UploadFlow.
                if (River != null) River.Applied += UploadFlow;
            }
            Vector2 baseMin = Vector2.zero, baseMax = Vector2.zero;
            // When the base bounds cannot be found, a 4 × 4 square around the base centroid is
            // used instead.
            if (level.terrain == null || !BasePlacer.TryBaseBounds(level.terrain, out baseMin, out baseMax))
            {
                Vector2 mid = level.terrain != null ? BasePlacer.BaseCentroid(level.terrain) : Vector2.zero;
                baseMin = mid - Vector2.one * 2f;
                baseMax = mid + Vector2.one * 2f;
            }
            BasePaint.Attach(transform, baseMin, baseMax,
                LavaRun ? BasePaint.Mark.OrangeBase : SwarmRun ? BasePaint.Mark.Chaos : BasePaint.Mark.Base);
            if (abilityFx != null && level.terrain != null)
                abilityFx.SetField(baseCentre, mapHalf, (baseMax - baseMin) * 0.5f);
            if (Abilities != null)
                Abilities.SetReverseField(baseCentre, mapHalf);
            if (Abilities != null)
            {
                Abilities.Upstream = p =>
                {
                    // Upstream is the negated river direction in the cell under the point. Cells
                    // that cannot be passed, or a missing river, give zero.
                    var dir = River?.Current ?? riverAtLoad;
                    if (dir == null) return Vector2.zero;
                    int cell = dir.CellOf(p);
                    if (!dir.Passable[cell]) return Vector2.zero;
                    return -dir.Direction[cell];
                };
                // Land is only reported where the erosion component says so. An unknown cell, or
                // no erosion component, counts as water.
                Abilities.OnWater = p => erosion == null || !erosion.LandAt(p).GetValueOrDefault();
                Abilities.Field = simBounds;
            }

            var baseTerrain = level.terrain;
            EndFx = EndFx.Attach(transform, entryRifts, baseMin, baseMax,
                baseTerrain != null ? p => BasePlacer.IsBase(baseTerrain, p) : null);
            Village.Attach(transform, this, terrainGpu, terrainRenderer, sim);
            if (sim != null) sim.BallsOn = Challenges.Balls(Challenge);

            SetUpWhirlpools();
        }

        /// <summary>The level's whirlpool traps, if any.</summary>
        public WhirlpoolDirector Whirlpools { get; private set; }

        void SetUpWhirlpools()
        {
            // Whirlpools need pins, a sim and the zone-to-strip map built earlier in Start.
            // Challenges that disable them skip the whole setup.
            if (sim == null || level.pins == null || level.pins.Length == 0 || stripOfZone == null) return;
            if (Challenges.NoWhirlpools(Challenge)) return;
            var entries = new List<WhirlpoolDirector.Entry>();
            float hp = sim.Settings != null ? sim.Settings.particleHp : 1f;
            for (int i = 0; i < level.pins.Length; i++)
            {
                var p = level.pins[i];
                // Pins pointing at a zone that does not exist are skipped.
                if (p.zone < 0 || p.zone >= stripOfZone.Length) continue;
                entries.Add(new WhirlpoolDirector.Entry
                {
                    zone = p.zone,
                    strip = stripOfZone[p.zone],
                    atSecond = p.atSecond,
                    hp = Whirlpool.HpFor(level, p, hp, Whirlpool.Share(level, i)),
                    at = level.spawnZones[p.zone].center,
                    ring = Whirlpool.RadiusFor(level.spawnZones[p.zone].Size),
                });
            }

            Whirlpools = new WhirlpoolDirector(new WhirlpoolSim(this), entries)
            {
                Land = p => erosion != null && erosion.LandAt(p).GetValueOrDefault(),
            };
            // Whirlpools advance on the sim's tick, not on Update. OnDestroy removes this handler.
            sim.TickStarting += OnWhirlpoolTick;
            WhirlpoolVisuals.Attach(transform, Whirlpools);
        }

        float whirlTickAt = -1f;

        void OnWhirlpoolTick(float simNow)
        {
            // The step is the sim time since the previous tick; the first tick gets 0. The
            // timestamp is updated even when the method returns early, so a late start does not
            // produce one huge step.
            float dt = whirlTickAt < 0f ? 0f : simNow - whirlTickAt;
            whirlTickAt = simNow;
            if (Whirlpools == null || Flow == null) return;
            if (Flow.Phase == LevelPhase.Wave)
            {
                // Ticked only during a wave, using the current river when a driver exists, and the
                // speed limits the sim is using now.
                Whirlpools.Tick(dt, River?.Current ?? riverAtLoad,
                    new WhirlpoolDirector.Pace
                    {
                        gravity = sim.Settings.gravity.magnitude * sim.GravityScale,
                        topSpeed = sim.Settings.topSpeed,
                        topEase = sim.Settings.topSpeedEase,
                    }, BaseHp);
            }
            else if (Flow.Phase == LevelPhase.Won || Flow.Phase == LevelPhase.Lost)
                Whirlpools.Clear();
            // The number of held drops is reported to Flow on every tick, including after the
            // whirlpools are cleared.
            Flow.ReportPins(Whirlpools.Holding);
        }

        /// <summary>The sim's view of the level's traps, kept behind an interface so the
        /// director can be tested against a fake sim.</summary>
        sealed class WhirlpoolSim : WhirlpoolDirector.ISim
        {
            readonly LevelController c;
            public WhirlpoolSim(LevelController controller) { c = controller; }
            public float StripClock(int strip) { return c.sim.StripClock(strip); }
            public bool ZoneSpent(int zone) { return c.Flow.ZoneSpent(zone); }
            public float DropHp(int zone)
            {
                // Looks up the opening that is pouring through the zone now, and takes the sim's
                // drop hit points (1 when no settings).
                return Whirlpool.OpeningDropHp(c.level, c.Flow.OpeningThrough(zone),
                    c.sim.Settings != null ? c.sim.Settings.particleHp : 1f);
            }
            public bool Spawn(int slot, Vector2 at, float realHp) { return c.sim.SpawnWhirlpool(slot, at, realHp); }
            public void Set(int slot, Vector2 at, Vector2 vel, float r) { c.sim.SetWhirlpool(slot, at, vel, r); }
            public void Release(int slot) { c.sim.ReleaseWhirlpool(slot); }
            public float Damage(int slot) { return c.sim.WhirlpoolDamage(slot); }
            /// <summary>The trap's drops' pace, read from the pour its own zone is running now.</summary>
            public float WaterPace(int zone) { int oi = c.Flow.OpeningThrough(zone); return WaterKinds.Pace(oi >= 0 ? c.PourMixOf(oi) : Challenges.MixFor(c.Challenge, c.level.WaterMix)); }
        }

        void StallGuard()
        {
            // Runs each frame through StepPours. When the stall fires, every runway in the sim is
            // cleared and the drops still on them are dropped.
            int water = Flow.RunwayWater;
            if (!runwayStall.Step(water, Flow.AllSpent, iceClearFor >= 3f, stepDt)) return;
            Debug.LogWarning($"LevelController: runway water stalled at the rim; given up ({water} drops)");
            sim.ClearAllRunways();
        }

        /// <summary>Detects runway water that no longer drains: once every pour is spent and no
        /// ice is blocking, a runway count that does not fall for <see cref="RunwayStallSeconds"/>
        /// is given up.</summary>
        public sealed class RunwayStall
        {
            float still;
            int low = int.MaxValue;

            /// <summary>Advances one frame; true when the stall must be given up.</summary>
            public bool Step(int water, bool allSpent, bool iceClear, float dt)
            {
                // Resets when there is no runway water, when pours are still due, when ice has
                // been present in the last 3 seconds, or when the count fell to a new low.
                if (water <= 0 || !allSpent || !iceClear || water < low)
                {
                    // A new low restarts the timer from that count; the other reset cases also
                    // forget the low. Example: 40 drops held still for 5 seconds fires, but a drop
                    // to 39 at second 4 restarts the wait.
                    low = water <= 0 || !allSpent || !iceClear ? int.MaxValue : water;
                    still = 0f;
                    return false;
                }
                if ((still += dt) < RunwayStallSeconds) return false;
                // After firing, the state resets so a later stall is timed afresh.
                low = int.MaxValue;
                still = 0f;
                return true;
            }
        }

        /// <summary>
        /// Lets the build controller read and spend this run's stamps and consult the effects
        /// without knowing about the controller.
        /// </summary>
        sealed class LevelBuildPolicy : IBuildPolicy
        {
            readonly LevelController c;
            public LevelBuildPolicy(LevelController controller) { c = controller; }
            public bool EditingAllowed => c.Flow != null && c.Flow.EditingAllowed;
            public int KindCap(BuildableKind kind) { return c.fx.KindCap(kind); }
            public int ReinforceStampsLeft => c.stampsLeft;
            public bool TrySpendStamp()
            {
                if (c.stampsLeft <= 0) return false;
                c.stampsLeft--;
                return true;
            }
            /// <summary>
            /// A refund never lifts the count above the run's allowance.
            /// </summary>
            public void RefundStamp() { c.stampsLeft = Mathf.Min(c.stampsLeft + 1, c.stampAllowance); }
            public bool SpecUnlocked(SpecKind spec) { return c.fx.SpecUnlocked(spec); }
        }

        /// <summary>Runs the pour schedule: reports spent water, stops finished or blocked pours,
        /// and starts the pours whose openings are due during a wave.</summary>
        void StepPours()
        {
            LevelPhase phase = Flow.Phase;
            bool ended = phase == LevelPhase.Won || phase == LevelPhase.Lost;

            // The runway count is reported every frame, even after the run ends.
            Flow.ReportRunway(sim.RunwayWater);
            if (ended)
            {
                // After a win, or a loss without KeepPouringAfterLoss, all pours stop once and
                // nothing more is scheduled.
                if (phase != LevelPhase.Lost || !KeepPouringAfterLoss)
                {
                    if (pouring.Count > 0) { sim.StopAllPours(); pouring.Clear(); }
                    return;
                }
            }
            StallGuard();

            LevelAsset.WaveDef[] openings = Flow.Openings;
            pourScratch.Clear();
            // Walks a copy, because removing from a HashSet while enumerating it throws.
            pourScratch.AddRange(pouring);
            foreach (int oi in pourScratch)
            {
                // An inlet blocked after 3 seconds without ice is written off: its full budget is
                // reported as spent, and its runway is cleared and stopped.
                if (sim.InletBlocked(oi) && iceClearFor >= 3f)
                {
                    Flow.ReportSpent(oi, openings[oi].particleCount);
                    sim.ClearRunway(oi);
                    sim.StopPour(oi);
                    pouring.Remove(oi);
                    continue;
                }
                int spent = sim.InletSpent(oi);
                Flow.ReportSpent(oi, spent);
                // A pour stops once the sim reports it has released its whole budget.
                if (spent >= openings[oi].particleCount)
                {
                    sim.StopPour(oi);
                    pouring.Remove(oi);
                }
            }
            // Running pours are still reported outside a wave, but new ones start only during a
            // wave.
            if (phase != LevelPhase.Wave) return;

            for (int wi = 0; wi < openings.Length; wi++)
            {
                // Starts only openings that Flow says are pouring and that are not already
                // running.
                if (!Flow.IsPouring(wi) || pouring.Contains(wi)) continue;
                int[] zones = Flow.ZonesOf(wi);
                var strips = new List<int>();
                var patterns = new List<WaterTD.Fluid.PourSequence>();
                // Strips and patterns are built in parallel, one entry per valid zone, so index i
                // of each describes the same inlet.
                foreach (int z in zones)
                    if (stripOfZone != null && z >= 0 && z < stripOfZone.Length)
                    {
                        strips.Add(stripOfZone[z]);
                        patterns.Add(PatternOf(z));
                    }
                if (strips.Count == 0)
                {
                    // No routable strip — the budget is counted as spent.
                    Flow.ReportSpent(wi, openings[wi].particleCount);
                    continue;
                }
                var wave = openings[wi];
                var mix = PourMixOf(wi);
                // The pour speed is the wave speed times the pace of its water mix. Only the first
                // opening in the level's sequence prefills its runway. If the sim refuses the
                // pour, it is retried next frame.
                if (sim.StartPour(new FluidSim.InletPour
                {
                    opening = wi, strips = strips.ToArray(), budget = wave.particleCount,
                    maxRate = wave.MaxRate, fill = wave.Fill, patterns = patterns.ToArray(),
                    speed = wave.Speed * WaterKinds.Pace(mix),
                    hpMultiplier = wave.hpMultiplier,
                    mix = mix,
                    prefillRunway = LevelFlow.SequencePlace(level, wi) == 0,
                }))
                    pouring.Add(wi);
            }
        }

        /// <summary>Each spawn zone's pour sequence, created and cached per zone; rebuilt when the
        /// level asset changes.</summary>
        PourSequence PatternOf(int zone)
        {
            int n = level.spawnZones != null ? level.spawnZones.Length : 0;
            // The cache is rebuilt when it is empty, when the level asset changed, or when the
            // zone count changed.
            if (zonePatterns == null || zonePatternsOf != level || zonePatterns.Length != n)
            {
                zonePatterns = new PourSequence[n];
                zonePatternsOf = level;
            }
            // Zones outside the level get the steady sequence, uncached.
            if (zone < 0 || zone >= n) return PourSequence.Steady;
            // A ref into the array, so the lazy assignment below fills the cache slot itself.
            ref var cached = ref zonePatterns[zone];
            return cached ?? (cached = level.PourSequenceFor(zone));
        }

        /// <summary>True when the level keeps pouring after a loss and one of the running pours
        /// feeds this zone.</summary>
        bool PouringAfterLoss(int zone)
        {
            // Only during a loss with KeepPouringAfterLoss set does a running pour make its zone
            // count as pouring.
            if (!KeepPouringAfterLoss || Flow.Phase != LevelPhase.Lost) return false;
            foreach (int oi in pouring)
                if (System.Array.IndexOf(Flow.ZonesOf(oi), zone) >= 0) return true;
            return false;
        }

        void Update()
        {
            if (Flow == null) return;
            using (PerfUpdate.Auto())
            {
                // Uses the sim's own step when the sim is enabled, so flow timing follows the sim
                // rather than the render frame.
                float simDt = sim.enabled ? sim.SimDeltaThisFrame : Time.deltaTime;
                // Capture the ice state before spending the frame.
                bool hadIce = erosion != null && erosion.HasIce;
                Flow.Tick(simDt, sim.GpuWaterCount);
                // Any ice restarts the clear time at 0. Otherwise the time accumulates, and pours
                // and stalls wait for 3 clear seconds.
                iceClearFor = hadIce ? 0f : iceClearFor + simDt;
                stepDt = simDt;
                StepPours();

                // Base health is fed the running base-hit total each frame. Damage is drawn as
                // soak: full health gives 0 and empty health gives 1.
                BaseHp.ReportTotalBaseHits(BaseHitsSoFar);
                if (terrainRenderer != null && BaseHp.MaxHp > 0f)
                    terrainRenderer.BaseSoak = 1f - Mathf.Clamp01(BaseHp.Hp / BaseHp.MaxHp);
                // Running out of base health forces the loss, even if Flow has not decided the
                // outcome itself.
                if (BaseHp.Dead) Flow.ForceLose();

                LatchEnd();

                // The spawns-done moment is logged once per run.
                if (!loggedSpawnsDone && Flow.SpawnsDone)
                {
                    loggedSpawnsDone = true;
                    AttemptLog.Wave(this, 1);
                }
                // Acts on any change into Wave. Coming from Build, it stores the layout (forced),
                // starts the wave clock and captures the setup layout.
                if (Flow.Phase != lastPhase && Flow.Phase == LevelPhase.Wave)
                {
                    if (lastPhase == LevelPhase.Build)
                    {
                        KeepLayoutNow(true);
                        WaveStartedAt = Time.timeSinceLevelLoad;
                        setupTurrets = BuildController.Snapshot();
                        setupStamps = Controller != null ? Controller.StampSnapshot() : new List<Vector2>();
                    }
                    // Any layout restore still pending is dropped once a wave starts.
                    pendingLayout = null;
                }
                if (soundKit != null) soundKit.FieldLive = Flow.Phase != LevelPhase.Won && Flow.Phase != LevelPhase.Lost;
                lastPhase = Flow.Phase;

                if (Flow.Phase == LevelPhase.Won)
                {
                    // Uses scaled time, so a pause stops the evaporation. Example: 0.5 seconds
                    // after the win gives sim.Evaporate 0.5; from 1 second on it stays 1.
                    evaporateClock += Time.deltaTime;
                    sim.Evaporate = Mathf.Clamp01(evaporateClock / EvaporateSeconds);
                }

                if (erosion != null)
                {
                    // Reinforced heal rate is forced to 0 every frame, and erosion idles while the
                    // player is building.
                    erosion.ReinforcedHealRate = 0f;
                    erosion.Idle = Flow.Phase == LevelPhase.Build;
                }

                buildables.SetExtraVolume(null);

                if (erosion != null && erosion.Settings != null)
                {
                    // Erosion buffers and parameters are pushed to the sim each frame. The sim
                    // clock is bound only once.
                    sim.SetErosion(erosion.DamageBuffer, erosion.TileDamageBuffer, erosion.TileDims, LevelErosionParams(erosion.Settings));
                    erosion.SimClock ??= () => sim.SimTime;
                }

                // Per-spawn-zone rifts, synced to their wave timeline.
                if (entryRifts != null)
                {
                    bool editing = Flow.Phase == LevelPhase.Build;
                    for (int i = 0; i < entryRifts.Length; i++)
                    {
                        var rift = entryRifts[i];
                        if (rift == null) continue;
                        // A negative value means the zone is not rising. A rift counts as closed
                        // while it is rising and either editing is on or its countdown has not
                        // reached 0.
                        float until = Flow.SecondsUntilOpen(i);
                        bool rising = until >= 0f;
                        bool closed = rising && (editing || until > 0f);
                        // It also counts as pouring when its countdown reached 0 during a wave,
                        // before Flow marks the zone as pouring.
                        bool pouring = Flow.ZonePouring(i) || PouringAfterLoss(i)
                            || (!editing && rising && until <= 0f && Flow.Phase == LevelPhase.Wave);
                        rift.Set(closed, !editing, Mathf.Max(0f, until), rising, pouring);
                    }
                }
                if (cautionSigns != null)
                {
                    bool editing = Flow.Phase == LevelPhase.Build;
                    bool finished = Flow.Phase == LevelPhase.Won || Flow.Phase == LevelPhase.Lost;
                    for (int z = 0; z < cautionSigns.ZoneCount; z++)
                        cautionSigns.Step(z, Flow.SecondsUntilOpen(z), editing, finished, Time.deltaTime);
                }
                RestoreLayoutStep();
                WatchLayout();

                // Turret placement is disabled once a run is won or lost, unless reviewing.
                Controller.enabled = Flow.Phase != LevelPhase.Won && Flow.Phase != LevelPhase.Lost || Reviewing;
                // Turrets fire only when editing is not allowed.
                BuildableSystem.FiringEnabled = !Flow.EditingAllowed;
                BuildableSystem.TeslaExtraBounces = fx.teslaExtraBounces;
                BuildableSystem.Ranks = specRanks;

                // Abilities follow the phase: they are only usable during Wave.
                Abilities.Undertow = fx.undertow;
                Abilities.CastingAllowed = Flow.Phase == LevelPhase.Wave;
            }
        }

        /// <summary>True while a kept layout is still being restored shortly after the level loads.</summary>
        public bool RestoringLayout => pendingLayout != null && Time.timeSinceLevelLoad < RestoreHoldSeconds;

        string LevelName => level != null ? level.name : null;
        string LayoutKey => LayoutMemory.KeyFor(LevelName, Challenge);

        // ── Layout memory ──
        LayoutMemory.Layout pendingLayout;
        float layoutWatchClock;
        List<BuildController.Placement> keptTurrets;
        List<Vector2> keptStamps;
        bool layoutWatched;
        bool clearingBoard;

        public const float RestoreHoldSeconds = 8f;

        /// <summary>How often the layout is checked for a change worth keeping.</summary>
        public const float LayoutWatchSeconds = 0.25f;

        void WatchLayout()
        {
            // Watches only during Build, with no restore pending and not while exiting.
            if (Controller == null || Exiting || Flow.Phase != LevelPhase.Build || pendingLayout != null) return;
            if (!layoutWatched)
            {
                // The first build beat stamps the baseline.
                layoutWatched = true;
                // The first call records the baseline layout without storing it, so an untouched
                // board is never written back.
                keptTurrets = BuildController.Snapshot();
                keptStamps = Controller.StampSnapshot();
                return;
            }
            // Counted in unscaled time, so the checks continue while paused or held.
            layoutWatchClock += Time.unscaledDeltaTime;
            if (layoutWatchClock < LayoutWatchSeconds) return;
            // During a drag the clock is not reset, so the check runs again on the next frame.
            if (Controller.Aiming || Controller.Reaiming || Controller.Moving != null) return;  // never mid-drag
            layoutWatchClock = 0f;
            KeepLayoutNow();
        }

        /// <summary>Keeps the current layout if it differs from what is already stored. Outside
        /// the build phase only when forced.</summary>
        public void KeepLayoutNow(bool force = false)
        {
            // Nothing is stored before the baseline exists or while Retry is clearing the board.
            if (!layoutWatched || clearingBoard || Controller == null || Flow == null) return;
            if (!force && Flow.Phase != LevelPhase.Build) return;
            var turrets = BuildController.Snapshot();
            var stamps = Controller.StampSnapshot();
            // Stores only on a change. If storing fails, the kept copy stays as it was, so the
            // next check tries again.
            if (LayoutMemory.Same(turrets, stamps, keptTurrets, keptStamps)) return;
            if (!LayoutMemory.Keep(LayoutKey, turrets, stamps)) return;
            keptTurrets = turrets;
            keptStamps = stamps;
        }

        /// <summary>Restores the kept layout a few pieces per frame, stamps first, once the ground
        /// has settled.</summary>
        void RestoreLayoutStep()
        {
            if (pendingLayout == null || Controller == null) return;
            // Leaving Build drops the rest of the pending layout.
            if (Flow.Phase != LevelPhase.Build) { pendingLayout = null; return; }
            if (!Controller.GroundSettled) return;
            int restored = 0;
            // Stamps are restored before turrets. A frame that restored any stamp restores no
            // turret. Example: 6 stamps and 3 turrets take three frames: 4 stamps, then 2 stamps,
            // then 3 turrets.
            while (pendingLayout.stamps.Count > 0 && restored < RestorePerFrame)
            {
                var at = pendingLayout.stamps[0]; pendingLayout.stamps.RemoveAt(0); restored++;
                Controller.RestoreStamp(at);
            }
            if (restored > 0) return;  // stamps first
            while (pendingLayout.turrets.Count > 0 && restored < RestorePerFrame)
            {
                var placement = pendingLayout.turrets[0]; pendingLayout.turrets.RemoveAt(0); restored++;
                Controller.Restore(placement);
            }
            // The pending layout is cleared once it reports nothing left, which also ends
            // RestoringLayout.
            if (pendingLayout.Count == 0) pendingLayout = null;
        }
        // ── End ──

        /// <summary>The abilities a run offers: one per kind, in <see cref="Roster.AbilityOrder"/>,
        /// cloned with the run's effects; kinds not yet unlocked are added to <paramref name="locked"/>.</summary>
        public static List<AbilityDefinition> AbilityLoadout(
            AbilityDefinition[] defs, SkillEffects fx, List<AbilityKind> locked)
        {
            var loadout = new List<AbilityDefinition>();
            if (defs == null) return loadout;
            foreach (var kind in Roster.AbilityOrder)
            {
                // Only the first definition found for each kind is used. Later definitions of the
                // same kind are ignored.
                if (Demo.On && !DemoTeasers.Keeps(kind)) continue;
                foreach (var def in defs)
                {
                    if (def == null || def.kind != kind) continue;
                    loadout.Add(SkillStats.CloneAbility(def, fx));
                    // Locked kinds stay in the loadout and are also reported through the locked
                    // list when it is given.
                    if (!fx.AbilityUnlocked(kind) && locked != null) locked.Add(kind);
                    break;
                }
            }
            return loadout;
        }

        /// <summary>Each ability's charges for this run: a non-meteor fireball uses the run's
        /// fireball charges, every other kind holds one.</summary>
        public static System.Func<AbilityDefinition, int> ChargesFor(SkillEffects fx)
        {
            return d => d.kind == AbilityKind.Fireball && !d.meteor ? fx.fireballCharges : 1;
        }

        void ConfigureAbilities()
        {
            var locked = new List<AbilityKind>();
            // The loadout and its locked kinds are rebuilt from the current effects. The glacier
            // flag is also pushed to shaders as a global float.
            Abilities.Configure(sim, AbilityLoadout(abilityDefs, fx, locked), ChargesFor(fx));
            Abilities.SetLockedKinds(locked);
            Shader.SetGlobalFloat("_IceGlacier", fx.glacier ? 1f : 0f);
        }

        /// <summary>Applies newly picked skill effects while editing is allowed, and reconfigures
        /// the abilities from them.</summary>
        public void ApplyEffects(SkillEffects next)
        {
            // Ignored once editing is no longer allowed, so effects cannot change mid-wave.
            if (!Flow.EditingAllowed) return;
            fx = TakeSpecs(fx, next);
            ConfigureAbilities();
        }

        /// <summary>Copies only the ability-related effects from the picked record.</summary>
        public static SkillEffects TakeSpecs(SkillEffects level, SkillEffects picked)
        {
            // Only the six ability fields are taken from the picked effects. Every other field
            // keeps the run's value.
            level.fireballCharges = picked.fireballCharges;
            level.fireballMeteor = picked.fireballMeteor;
            level.glacier = picked.glacier;
            level.lightningStorm = picked.lightningStorm;
            level.lightningBall = picked.lightningBall;
            level.undertow = picked.undertow;
            return level;
        }

        /// <summary>The player's wall-stamp allowance: two free stamps plus those earned, bounded
        /// by the level's stamp budget; none when walls are locked.</summary>
        public static int StampAllowance(LevelAsset level, SkillEffects fx)
        {
            if (level == null || !fx.wallUnlocked) return 0;
            // A negative level budget counts as 0.
            int levelBudget = Mathf.Max(0, level.reinforceStamps);
            // Widened to long, so a very large earned count cannot overflow when the 2 free stamps
            // are added. Example: a budget of 5 with 1 earned gives 3; with 10 earned it gives 5.
            long earned = 2L + Mathf.Max(0, fx.wallStamps);
            return (int)System.Math.Min(levelBudget, earned);
        }

        public int StampsLeft => stampsLeft;

        /// <summary>Whether this scene can be rebuilt by a reload (it is in the build settings).</summary>
        public bool CanRetry => SceneManager.GetActiveScene().buildIndex >= 0;

        /// <summary>Abandons the run and reloads this scene; retrying from the build phase also
        /// clears the kept layout.</summary>
        public void Retry()
        {
            if (!CanRetry)
            {
                Debug.LogWarning("Retry needs a scene in build settings; stop the playtest instead.");
                return;
            }
            // Retrying during Build stores an empty layout. clearingBoard then stops
            // FreezeForExit's KeepLayoutNow from writing the old board back.
            if (Flow != null && Flow.Phase == LevelPhase.Build)
            {
                clearingBoard = true;
                LayoutMemory.Keep(LayoutKey, new List<BuildController.Placement>(), new List<Vector2>());
            }
            MetaHooks.BeforeAbandon?.Invoke();
            // Freezes time and sets Exiting before the scene load starts.
            FreezeForExit();
            SceneWipe.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        public void PauseIfLive()
        {
            if (Flow == null || Paused || Exiting) return;
            // Only a running wave is paused.
            if (Flow.Phase != LevelPhase.Wave) return;
            Paused = true;
        }

        public void FreezeForExit()
        {
            // Stores the layout before Exiting is set. Setting Exiting then locks Paused and Held,
            // so nothing can restart time before the scene changes.
            KeepLayoutNow();
            UnlockArrival.EndAll();
            SetHeld(false);
            Exiting = true;
            Time.timeScale = 0f;
        }

        public bool Exiting { get; private set; }

        void OnDestroy()
        {
            // Unsubscribes from the sim tick, clears the whirlpools, and disposes the river
            // driver.
            if (sim != null) sim.TickStarting -= OnWhirlpoolTick;
            Whirlpools?.Clear();
            River?.Dispose();
            River = null;
            // Time scale is reset to 1 because this object may be destroyed while paused, held,
            // frozen for exit or at another game speed.
            Time.timeScale = 1f;
            // Clears the static reference only when it still points at this instance.
            if (Live == this) Live = null;
        }

        public PlacedTally Placed { get; } = new PlacedTally();

        /// <summary>
        /// -1 until the first Build-to-Wave transition sets it.
        /// </summary>
        public float WaveStartedAt { get; private set; } = -1f;
    }
}
