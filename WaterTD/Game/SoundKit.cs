/*
 * Turns game state into sound each frame. LateUpdate scans the active buildables and groups firing
 * turrets of loop-backed kinds into Crowds, which drive persistent SoundLoops. Auto, tesla and
 * laser shots recorded since the previous scan, plus mortar throws gathered from an event, each
 * fold into at most one combined cue per frame. Positioned cues go through Earshot, which reads
 * the main orthographic camera on each call to derive pan, off-screen attenuation and zoom gain.
 * Attach creates the component and hands it the ability controller that the arming and ready
 * checks read; while FieldLive is false, loop targets are zeroed and shots are not counted.
 */
using System.Collections.Generic;
using WaterTD.Abilities;
using WaterTD.Buildables;
using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>
    /// Decides WHEN sounds happen; does not mix, store or persist.
    ///
    /// Volume comes from AudioBuses and Sound, and a looping sound has to ask whether the
    /// world is actually running (<see cref="FieldLive"/>) before it keeps sounding.
    /// </summary>
    public class SoundKit : MonoBehaviour
    {
        // ---------------------------------------------------- clip keys

        public const string LaserShot = "turret/laser_shot";
        public const string AutoShot = "turret/auto_shot";
        public const string TeslaShot = "turret/tesla_shot";
        public const string MortarShot = "turret/mortar_shot";

        /// <summary>
        /// Played through the UI path by AbilityArmed, so it has no position or pan.
        /// </summary>
        public const string ArmClick = "ability/arm";
        public const string FireballCast = "ability/fireball";
        public const string LightningCast = "ability/lightning";
        public const string SupernovaBlast = "ability/supernova";
        public const string ReverseCast = "ability/reverse"; // one-shot
        public const string TidalWallCast = "ability/tidalwall";
        public const string FreezeMeltSound = "ability/freeze_melt";
        public const string AbilityReadySound = "ability/ready";

        public const string PlaceSound = "build/place";
        public const string SellSound = "build/sell";
        public const string SpecialiseSound = "build/specialise";
        public const string DeniedSound = "build/denied";

        public const string HoverSound = "ui/hover";
        public const string ClickSound = "ui/click";
        public const string BackSound = "ui/back";
        public const string SkillBuySound = "ui/skillbuy";
        public const string SkillDeniedSound = "ui/skilldenied";
        public const string WhooshInSound = "ui/whoosh_in";
        public const string WhooshOutSound = "ui/whoosh_out";

        // ------------------------------------------------ turret loops

        public const float TurretUnitGain = 0.34f;
        /// <summary>
        /// Target cutoff for every sounding turret loop; a SoundLoop starts fully open at 22000 Hz,
        /// so its filter eases down toward this once it sounds.
        /// </summary>
        public const float TurretCutoff = 12000f;
        /// <summary>
        /// Extra factor applied only to the black hole loop; TurretGainFor gives every other kind
        /// 1.
        /// </summary>
        public const float BlackHoleGain = 0.86f;

        /// <summary>
        /// Per-unit gains for the shot cues, which CountGain scales by the square root of how many
        /// fired in one frame.
        /// </summary>
        public const float AutoShotGain = 0.24f;
        public const float TeslaShotGain = 0.64f;
        public const float LaserShotGain = 0.36f;
        public const float MortarShotGain = 0.45f;

        // ------------------------------------------------------- counting rooms

        // Auto shots are rationed to this many per second, with at most two banked.
        public const float AutoShotsPerSecond = 22f;

        /// <summary>
        /// Most guns the auto volley's gain counts; more guns firing at once sound no louder.
        /// </summary>
        public const int AutoShotCountCap = 4;

        // ------------------------------------------------------ UI, one voice each

        public const float UiHoverGain = 0.4f;
        public const float UiClickGain = 0.6f;
        public const float UiBackGain = 0.5f;
        public const float SkillBuyGain = 1f;
        public const float SkillDeniedGain = 0.7f;
        public const float BuildGain = 0.8f;
        public const float FlowGain = 0.9f;
        public const float AbilityGain = 0.9f;

        public const float PlaceGain = 1f;
        public const float SellGain = 0.71f;
        public const float DeniedGain = 0.45f;

        public const float FireballGain = 1f;
        public const float LightningGain = 0.7f;
        public const float TidalWallGain = 1f;

        public const float WhooshOutGain = 0.35f;
        public const float ReadyGain = 0.5f;
        public const float WhooshGain = 0.5f;
        public const float MeltGain = 0.42f;

        // -------------------------------------------------------- world, panned

        // a point at the far edge of the view pans 70% over
        public const float PanWidth = 0.7f;

        /// <summary>
        /// Off-screen a source still counts. `OffscreenGain(1)` is -12 dB by construction;
        /// further out the level approaches the -18 dB floor, never going below it.
        /// </summary>
        public const float OffscreenDbAtOneView = -12f;
        /// <summary>
        /// Together with the -12 dB point this fixes OffscreenRate at ln 3, about 1.099, so the
        /// level is -18·(1 − e^(−1.099·w)) dB for w view widths off-screen.
        /// </summary>
        public const float OffscreenFloorDb = -18f;

        // Zooming in lifts the world by this much per halving of the view, within the limits below.
        public const float ZoomDbPerDoubling = 3f;
        /// <summary>
        /// At half the fitted size the lift is +3 dB (about 1.41×); at four times the fitted size
        /// the cut is −6 dB (about 0.5×). Both values sit exactly at these limits.
        /// </summary>
        public const float ZoomLiftMaxDb = 3f;
        public const float ZoomCutMaxDb = 6f;

        // Seconds into each clip at which its impact is heard.
        public const float FireballHitAt = 0.4f;
        /// <summary>
        /// LandingDelay subtracts these, so each clip starts early enough for this moment to line
        /// up with the landing.
        /// </summary>
        public const float TidalSetAt = 0.3f;
        public const float MeltLetGoAt = 1.5f;

        /// <summary>
        /// Null when Attach was given none; both ability checks then return at once.
        /// </summary>
        private AbilityController abilities;
        private Earshot ear;
        /// <summary>
        /// Time.time at the previous turret scan; only shot times later than this count as new.
        /// </summary>
        private float lastCheckTime;
        /// <summary>
        /// Fractional allowance of auto volleys: refilled at AutoShotsPerSecond, capped at 2, and
        /// spent one per volley.
        /// </summary>
        private float shotBudget;
        /// <summary>
        /// Mortar throws and the sum of their positions, gathered from the event between scans and
        /// cleared at the end of every scan.
        /// </summary>
        private int throws;
        private Vector2 throwAt;

        /// <summary>
        /// When set, LateUpdate samples the listener's output into OutputPeak and OutputRms.
        /// </summary>
        public static bool Metering;

        /// <summary>
        /// Only Flame and BlackHole have a continuous loop. Null for every other kind makes
        /// DriveTurretLoops skip that kind and keeps it out of the crowds.
        /// </summary>
        public static string TurretLoopFor(BuildableKind kind)
        {
            switch (kind)
            {
                case BuildableKind.Flame:
                    return "turret/flame";
                case BuildableKind.BlackHole:
                    return "turret/blackhole";
                default:
                    return null;
            }
        }

        public static float TurretGainFor(BuildableKind kind)
        {
            return kind == BuildableKind.BlackHole ? BlackHoleGain : 1f;
        }

        /// <summary>
        /// Fallback pan that works with any main camera, including a perspective one; with no main
        /// camera it centres at 0.
        /// </summary>
        public static float Pan(Vector2 world)
        {
            Camera cam = Camera.main;
            if (cam == null)
                return 0f;
            return PanFromViewport(cam.WorldToViewportPoint(world).x);
        }

        public static float PanFromViewport(float vx)
        {
            // Maps viewport x from 0..1 to −1..1, clamps it, then narrows to ±0.7. For example, vx
            // 0.75 gives 0.5·0.7 = 0.35, and any point right of the view gives 0.7.
            return Mathf.Clamp(vx * 2f - 1f, -1f, 1f) * PanWidth;
        }

        /// <summary>
        /// Distance outside the view rectangle, measured in view widths, and zero inside. Vertical
        /// overshoot is divided by aspect because one viewport height is 1/aspect widths: (1.5,
        /// 0.5) gives 0.5, and (0.5, 1.9) at aspect 1.8 gives 0.9/1.8 = 0.5.
        /// </summary>
        public static float OffscreenDistance(Vector2 viewport, float aspect)
        {
            float dx = Mathf.Max(0f, Mathf.Max(-viewport.x, viewport.x - 1f));
            float dy = Mathf.Max(0f, Mathf.Max(-viewport.y, viewport.y - 1f)) / Mathf.Max(0.01f, aspect);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Exponential approach to the floor: 0 widths gives 1, 1 width gives −12 dB (about 0.25),
        /// and 3 widths gives −18·(1 − 1/27) ≈ −17.3 dB.
        /// </summary>
        public static float OffscreenGain(float viewWidths)
        {
            if (viewWidths <= 0f)
                return 1f;
            float db = OffscreenFloorDb * (1f - Mathf.Exp(-viewWidths * OffscreenRate));
            return Mathf.Pow(10f, db / 20f);
        }

        /// <summary>
        /// Log2 of the size ratio counts doublings, so an ortho size smaller than fitted (zoomed
        /// in) gives a positive lift. A non-positive size leaves the level at 1.
        /// </summary>
        public static float ZoomGain(float ortho, float fittedOrtho)
        {
            if (ortho <= 0f || fittedOrtho <= 0f)
                return 1f;
            float db = -ZoomDbPerDoubling * Mathf.Log(ortho / fittedOrtho, 2f);
            return Mathf.Pow(10f, Mathf.Clamp(db, -ZoomCutMaxDb, ZoomLiftMaxDb) / 20f);
        }

        /// <summary>
        /// Plays a positioned cue on the world bus. Its gain is multiplied by the camera's
        /// visibility and zoom factors, and its pan comes from the same Earshot, read fresh on each
        /// call.
        /// </summary>
        private static void World(string key, Vector2 at, float gain, float pitch = 1f,
                                  SoundRank rank = SoundRank.Shot, float delay = 0f)
        {
            Earshot now = Earshot.Now();
            Sound.Play(Sound.Take(key), AudioBuses.World, gain * now.Gain(at), pitch, now.Pan(at), delay, rank);
        }

        /// <summary>
        /// Delay that makes the clip's impact, clipAt seconds in, coincide with the landing.
        /// Landing in 1 s with the impact at 0.4 s gives 0.6 s; a landing sooner than the impact
        /// point plays at once.
        /// </summary>
        public static float LandingDelay(float landsIn, float clipAt)
        {
            return Mathf.Max(0f, landsIn - clipAt);
        }

        /// <summary>
        /// Converts game-time seconds to real seconds: at timeScale 2, one field second is 0.5 real
        /// seconds. At scale 0 the value passes through unchanged instead of dividing by zero.
        /// </summary>
        private static float Real(float fieldSeconds)
        {
            return Time.timeScale > 0f ? fieldSeconds / Time.timeScale : fieldSeconds;
        }

        /// <summary>
        /// HUD cues are unpanned, undelayed and ranked Flow.
        /// </summary>
        private static void Hud(string key, float gain, float pitch = 1f)
        {
            Sound.Play(Sound.Take(key), AudioBuses.Hud, gain, pitch, 0f, 0f, SoundRank.Flow);
        }

        /// <summary>
        /// UI cues go through Sound.PlayUi; no bus, pan or rank is chosen here.
        /// </summary>
        private static void Ui(string key, float gain, float pitch = 1f)
        {
            Sound.PlayUi(Sound.Take(key), gain, pitch);
        }

        public static void UiHover() => Ui(HoverSound, UiHoverGain);
        public static void UiClick() => Ui(ClickSound, UiClickGain);
        public static void UiBack() => Ui(BackSound, UiBackGain);
        public static void SkillBought() => Ui(SkillBuySound, SkillBuyGain);
        public static void SkillDenied() => Ui(SkillDeniedSound, SkillDeniedGain);
        public static void WipeCover() => Ui(WhooshInSound, WhooshGain);
        public static void WipeReveal() => Ui(WhooshOutSound, WhooshOutGain);

        public static void Placed(Vector2 at) => World(PlaceSound, at, PlaceGain, 1f, SoundRank.Flow);
        public static void Sold(Vector2 at) => World(SellSound, at, SellGain, 1f, SoundRank.Flow);
        public static void Specialised(Vector2 at) => World(SpecialiseSound, at, BuildGain, 1f, SoundRank.Flow);
        /// <summary>
        /// Reinforcing reuses the place clip, quieter and a quarter lower in pitch.
        /// </summary>
        public static void Reinforced(Vector2 at) => World(PlaceSound, at, 0.7f, 0.75f, SoundRank.Flow);
        /// <summary>
        /// Denied has no position and plays on the HUD bus.
        /// </summary>
        public static void Denied() => Hud(DeniedSound, DeniedGain);

        public static void AbilityArmed() => Ui(ArmClick, BuildGain);

        /// <summary>
        /// The fall time is in game time, so Real converts it before the impact offset is taken;
        /// this keeps the alignment when the game runs faster or slower.
        /// </summary>
        public static void Fireball(Vector2 at, float fallSeconds)
        {
            World(FireballCast, at, FireballGain, 1f, SoundRank.Ability, LandingDelay(Real(fallSeconds), FireballHitAt));
        }

        public static void Lightning(Vector2 at) => World(LightningCast, at, LightningGain, 1f, SoundRank.Ability);
        public static void Supernova(Vector2 at) => World(SupernovaBlast, at, 0.7f, 0.55f, SoundRank.Ability);

        public static void TidalWall(Vector2 at, float sweepSeconds)
        {
            World(TidalWallCast, at, TidalWallGain, 1f, SoundRank.Ability, LandingDelay(Real(sweepSeconds), TidalSetAt));
        }

        public static void FreezeMelt(Vector2 at) => World(FreezeMeltSound, at, MeltGain, 1f, SoundRank.Ability);
        public static void AbilityReady() => Hud(AbilityReadySound, ReadyGain);

        /// <summary>
        /// Reverse has no position: centred pan, no Earshot scaling, and AbilityGain on the world
        /// bus.
        /// </summary>
        public static void Reverse()
        {
            Sound.Play(Sound.Take(ReverseCast), AudioBuses.World, AbilityGain, 1f, 0f, 0f, SoundRank.Ability);
        }

        /// <summary>
        /// Square-root growth makes a crowd sound fuller without summing its members. At unit 0.24,
        /// 4 sources give 0.48 and 9 give 0.72; the result is clamped to 1, and 0 or fewer gives
        /// silence.
        /// </summary>
        public static float CountGain(float n, float unit)
        {
            return n <= 0f ? 0f : Mathf.Clamp01(unit * Mathf.Sqrt(n));
        }

        /// <param name="guns">Turrets that fire, not shots in flight.</param>
        public static float AutoVolleyGain(int guns)
        {
            // Capping at four fixes the auto volley's ceiling at 0.24·2 = 0.48.
            return CountGain(Mathf.Min(guns, AutoShotCountCap), AutoShotGain);
        }

        /// <summary>
        /// Twin layer amount from heard weight: 1 or less gives 0, 2.5 gives 0.5, and 4 or more
        /// gives 1.
        /// </summary>
        public static float TwinAmount(float n)
        {
            return Mathf.Clamp01((n - 1f) / 3f);
        }

        /// <summary>
        /// Creates the component on a new child of parent and resets Sound's counters. The
        /// abilities passed here feed the arming and ready checks.
        /// </summary>
        public static SoundKit Attach(Transform parent, AbilityController abilities = null)
        {
            GameObject holder = new GameObject("SoundKit");
            holder.transform.SetParent(parent, false);
            SoundKit kit = holder.AddComponent<SoundKit>();
            kit.abilities = abilities;
            Sound.ResetCounters();
            return kit;
        }

        /// <summary>
        /// Starting the shot window now keeps shots recorded before creation from playing; the
        /// component also subscribes to mortar throws here.
        /// </summary>
        private void Awake()
        {
            lastCheckTime = Time.time;
            BuildableSystem.MortarThrown += OnMortarThrown;
        }

        /// <summary>
        /// Only accumulates the batch; StepTurrets plays it and clears it.
        /// </summary>
        private void OnMortarThrown(Vector2 at)
        {
            throws++;
            throwAt += at;
        }

        /// <summary>
        /// Loops are cut at once here because Unity stops calling LateUpdate on a disabled
        /// component, so no fade could run.
        /// </summary>
        private void OnDisable()
        {
            Hush();
        }

        /// <summary>
        /// Silences every loop without destroying any; each sounds again once its targets rise.
        /// </summary>
        public void Hush()
        {
            foreach (SoundLoop loop in loops.Values)
                loop.Silence();
        }

        /// <summary>
        /// Unsubscribes from the static event so it no longer holds this component, then destroys
        /// the loops' GameObjects.
        /// </summary>
        private void OnDestroy()
        {
            BuildableSystem.MortarThrown -= OnMortarThrown;
            foreach (SoundLoop loop in loops.Values)
                loop.Destroy();
            loops.Clear();
        }

        /// <summary>
        /// Creates each loop on first request and reuses it by key afterwards; twinned matters only
        /// at creation.
        /// </summary>
        private SoundLoop Loop(string key, bool twinned)
        {
            if (loops.TryGetValue(key, out SoundLoop loop))
                return loop;
            loop = new SoundLoop(key, transform, AudioBuses.World, twinned);
            loops[key] = loop;
            return loop;
        }

        /// <summary>
        /// Order matters. Turret scanning sets loop targets, the FieldLive check may then override
        /// them to zero, and only then do the loops step, so a stopped field fades out over
        /// FallSeconds instead of cutting. Unscaled time keeps fades running when timeScale is 0.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.unscaledDeltaTime;
            StepTurrets(dt);
            StepAbilityArming();
            StepAbilityReady();

            if (!FieldLive)
            {
                foreach (SoundLoop loop in loops.Values)
                {
                    loop.TargetGain = 0f;
                    loop.TargetTwin = 0f;
                }
            }

            // Loops step even at a zero target, so the fade-out completes and Drive can stop the
            // source.
            foreach (SoundLoop loop in loops.Values)
                loop.Step(dt, Sound.EffectsVolume, AudioBuses.Available);

            if (Metering)
                Meter();
        }

        /// <summary>
        /// Rebuilds the crowds, then counts shots whose recorded times fall after the previous
        /// scan. Each kind plays one combined cue at the average position of its shooters.
        /// </summary>
        private void StepTurrets(float dt)
        {
            // Crowds are rebuilt from scratch on each scan, so a kind absent now is treated as not
            // firing.
            fielded.Clear();
            ear = Earshot.Now();
            // Shots must be strictly later than since, so each recorded shot falls into one window
            // only.
            float since = lastCheckTime;
            lastCheckTime = Time.time;
            int autoGuns = 0, teslaShots = 0, laserShots = 0;
            Vector2 auto = Vector2.zero, tesla = Vector2.zero, laser = Vector2.zero;

            foreach (Buildable b in BuildableSystem.Active)
            {
                if (b == null || b.Definition == null)
                    continue;                      // a destroyed MonoBehaviour is not a turret to me

                BuildableKind kind = b.Definition.kind;
                Vector2 at = b.transform.position;

                // Only loop-backed kinds whose sprite state is firing join a crowd. Their
                // audibility comes from the Earshot captured above.
                if (TurretSpriteState.Anim(kind, b.WaterContact) == "firing" && TurretLoopFor(kind) != null)
                {
                    // Crowd is a struct: TryGetValue yields a default one for a new kind, and the
                    // edited copy must be written back.
                    fielded.TryGetValue(kind, out Crowd crowd);
                    crowd.Add(at, ear.Visibility(at));
                    fielded[kind] = crowd;
                }

                // Shots are only counted while the field runs and firing is on.
                if (FieldLive && BuildableSystem.FiringEnabled)
                {
                    if (kind == BuildableKind.Auto && b.RoundShotTime > since)
                    {
                        autoGuns++;
                        auto += at;
                    }
                    if (kind == BuildableKind.Tesla && b.TeslaShotTime > since)
                    {
                        teslaShots++;
                        tesla += at;
                    }
                    if (kind == BuildableKind.Laser && b.LaserShotTime > since)
                    {
                        laserShots++;
                        laser += at;
                    }
                }
            }

            DriveTurretLoops();

            // At 60 frames per second, dt ≈ 0.0167 adds about 0.37, so a volley plays roughly
            // every third frame however many auto turrets fire. The cap of 2 lets at most two play
            // on consecutive frames after a lull.
            shotBudget = Mathf.Min(shotBudget + AutoShotsPerSecond * dt, 2f);
            if (autoGuns > 0 && shotBudget >= 1f)
            {
                shotBudget--;
                // Plays at the mean position of the firing guns with ±6% pitch spread. Guns that
                // fire on a frame without budget are not carried over.
                World(AutoShot, auto / autoGuns, AutoVolleyGain(autoGuns), Random.Range(0.94f, 1.06f));
            }
            // Tesla pitch varies by up to ±2 semitones, since 2^(s/12) is the frequency ratio for
            // s semitones.
            if (teslaShots > 0)
                World(TeslaShot, tesla / teslaShots, CountGain(teslaShots, TeslaShotGain),
                      Mathf.Pow(2f, Random.Range(-2f, 2f) / 12f));
            if (laserShots > 0)
                World(LaserShot, laser / laserShots, CountGain(laserShots, LaserShotGain),
                      Random.Range(0.97f, 1.03f));
            // Throws play only while the field is live, but the batch is cleared every frame
            // either way, so throws during a stop are dropped.
            if (throws > 0 && FieldLive)
                World(MortarShot, throwAt / throws, CountGain(throws, MortarShotGain),
                      Random.Range(0.96f, 1.04f));
            throws = 0;
            throwAt = Vector2.zero;
        }

        /// <summary>
        /// Walks the roster's turret order. Each loop-backed kind gets its loop, created if needed,
        /// and that loop is either silenced or aimed at its crowd.
        /// </summary>
        private void DriveTurretLoops()
        {
            foreach (BuildableKind kind in Roster.TurretOrder)
            {
                string key = TurretLoopFor(kind);
                if (key == null)
                    continue;

                SoundLoop loop = Loop(key, true);
                if (!fielded.TryGetValue(kind, out Crowd crowd) || crowd.Firing <= 0)
                {
                    loop.TargetGain = 0f;
                    loop.TargetTwin = 0f;
                }
                else
                {
                    // Without a valid Earshot, no zoom factor applies.
                    float zoom = ear.Valid ? ear.Zoom : 1f;
                    // For example, four fully visible flames give 0.34·2 = 0.68 gain and twin 1;
                    // the same crowd of black holes gives 0.68·0.86 ≈ 0.58.
                    loop.TargetGain = Mathf.Clamp01(CountGain(crowd.Heard, TurretUnitGain) * TurretGainFor(kind) * zoom);
                    loop.TargetTwin = TwinAmount(crowd.Heard);
                    // Pan follows the visibility-weighted centre, so off-screen turrets pull it
                    // less.
                    loop.TargetPan = ear.Pan(crowd.Centre);
                    loop.TargetCutoff = TurretCutoff;
                    loop.TargetPitch = 1f;
                }
            }
        }

        /// <summary>
        /// Clicks when the armed index becomes a non-negative value different from last frame's.
        /// Negative values never click but are remembered, so arming the same slot again after one
        /// does click.
        /// </summary>
        private void StepAbilityArming()
        {
            if (abilities == null)
                return;
            int armed = abilities.ArmedIndex;
            if (armed >= 0 && armed != lastArmed)
                AbilityArmed();
            lastArmed = armed;
        }

        /// <summary>
        /// Plays the ready cue when any ability that is the same object as last frame has gained
        /// charges. Abilities that are new or replaced only seed the record.
        /// </summary>
        private void StepAbilityReady()
        {
            if (abilities == null)
                return;

            IReadOnlyList<AbilityRuntime> list = abilities.Abilities;
            // A change in the list's length resets the record, so nothing counts as ready on that
            // frame.
            if (seenAbilities.Length != list.Count)
            {
                seenAbilities = new AbilityRuntime[list.Count];
                seenCharges = new int[list.Count];
            }

            bool ready = false;
            for (int i = 0; i < list.Count; i++)
            {
                AbilityRuntime ability = list[i];
                int charges = ability is null ? 0 : ability.Charges;
                if (ReferenceEquals(ability, seenAbilities[i]) && !(ability is null) && charges > seenCharges[i])
                    ready = true;
                seenAbilities[i] = ability;
                seenCharges[i] = charges;
            }

            // The charge record keeps updating while the field is stopped, so charges gained then
            // are never announced later.
            if (ready && FieldLive)
                AbilityReady();
        }

        /// <summary>
        /// Running maximum since the last ResetMeter, updated only while Metering is on.
        /// </summary>
        public static float OutputPeak { get; private set; }

        public static float OutputRms { get; private set; }

        public static void ResetMeter()
        {
            OutputPeak = 0f;
            OutputRms = 0f;
        }

        /// <summary>
        /// Reads channel 0 of the listener's latest 1024 samples and keeps the largest peak and RMS
        /// seen. A steady full-scale square wave, for example, gives peak 1 and RMS 1.
        /// </summary>
        private static void Meter()
        {
            AudioListener.GetOutputData(meterBuffer, 0);
            float peak = 0f, sumSquares = 0f;
            for (int i = 0; i < meterBuffer.Length; i++)
            {
                float level = Mathf.Abs(meterBuffer[i]);
                if (level > peak)
                    peak = level;
                sumSquares += meterBuffer[i] * meterBuffer[i];
            }
            if (peak > OutputPeak)
                OutputPeak = peak;
            float rms = Mathf.Sqrt(sumSquares / meterBuffer.Length);
            if (rms > OutputRms)
                OutputRms = rms;
        }

        /// <summary>
        /// Combines pool statistics from Sound with the metered output; the peak is also shown in
        /// dBFS.
        /// </summary>
        public static string MixReport()
        {
            return string.Format("pool peak {0}/{1}, dropped {2}, ", Sound.PeakInUse, Sound.PoolSize, Sound.Dropped)
                 + string.Format("stolen {0}; output peak {1:0.000} ", Sound.Stolen, OutputPeak)
                 + string.Format("({0:0.0} dBFS), rms {1:0.000}", AudioBuses.LinearToDb(OutputPeak), OutputRms);
        }

        /// <summary>
        /// Loops live as long as the component does and are keyed by clip key.
        /// </summary>
        private readonly Dictionary<string, SoundLoop> loops = new Dictionary<string, SoundLoop>();
        /// <summary>
        /// Per-frame crowds, cleared at the start of each turret scan.
        /// </summary>
        private readonly Dictionary<BuildableKind, Crowd> fielded = new Dictionary<BuildableKind, Crowd>();

        /// <summary>
        /// When false, loops fade to silence, shots are not counted, mortar throws are dropped and
        /// the ready cue is withheld.
        /// </summary>
        public bool FieldLive = true;

        private int lastArmed = -1;
        /// <summary>
        /// Last frame's ability objects and charges, by index, for StepAbilityReady.
        /// </summary>
        private AbilityRuntime[] seenAbilities = new AbilityRuntime[0];
        private int[] seenCharges = new int[0];

        /// <summary>
        /// With the present constants this is ln 3 ≈ 1.099: solving −18·(1 − e^(−r)) = −12 gives
        /// e^(−r) = 1/3.
        /// </summary>
        private static readonly float OffscreenRate = Mathf.Log(1f / (1f - OffscreenDbAtOneView / OffscreenFloorDb));
        /// <summary>
        /// Shared by every instance, since Meter is static.
        /// </summary>
        private static readonly float[] meterBuffer = new float[1024];

        /// <summary>What the main orthographic camera sees this frame, for gain and pan.</summary>
        public readonly struct Earshot
        {
            /// <summary>
            /// False for default, which Now returns when there is no main camera or it is a
            /// perspective one. The methods then fall back to gain 1 and the camera-projection pan.
            /// </summary>
            public readonly bool Valid;
            public readonly Vector2 Centre;
            public readonly float HalfHeight;
            public readonly float Aspect;
            /// <summary>
            /// Linear zoom factor from ZoomGain, already limited to −6..+3 dB.
            /// </summary>
            public readonly float Zoom;

            /// <summary>
            /// Caches the last main camera and its CameraRig, so GetComponent runs only when the
            /// main camera changes.
            /// </summary>
            private static Camera rigCam;
            private static CameraRig rig;

            public Earshot(Vector2 centre, float halfHeight, float aspect, float zoom)
            {
                Valid = halfHeight > 0f && aspect > 0f;
                Centre = centre;
                HalfHeight = halfHeight;
                Aspect = aspect;
                Zoom = zoom;
            }

            /// <summary>
            /// View width is 2·HalfHeight·Aspect, the centre maps to (0.5, 0.5) and the edges to 0
            /// and 1. With half height 5 and aspect 2, a point 10 units right of centre gives 10/20
            /// + 0.5 = 1, the right edge.
            /// </summary>
            public Vector2 Viewport(Vector2 world)
            {
                return new Vector2((world.x - Centre.x) / (2f * HalfHeight * Aspect) + 0.5f,
                                   (world.y - Centre.y) / (2f * HalfHeight) + 0.5f);
            }

            /// <summary>
            /// Returns 1 anywhere inside the view and falls off with view widths outside it.
            /// </summary>
            public float Visibility(Vector2 world)
            {
                if (!Valid)
                    return 1f;
                return OffscreenGain(OffscreenDistance(Viewport(world), Aspect));
            }

            public float Gain(Vector2 world)
            {
                if (!Valid)
                    return 1f;
                return Visibility(world) * Zoom;
            }

            /// <summary>
            /// An invalid Earshot falls back to the main camera's own projection.
            /// </summary>
            public float Pan(Vector2 world)
            {
                if (!Valid)
                    return SoundKit.Pan(world);
                return PanFromViewport(Viewport(world).x);
            }

            public static Earshot Now()
            {
                Camera cam = Camera.main;
                if (cam == null || !cam.orthographic)
                    return default;
                if (cam != rigCam)
                {
                    rigCam = cam;
                    rig = cam.GetComponent<CameraRig>();
                }
                // Without a CameraRig on the camera, the zoom factor is 1.
                float zoom = rig != null ? ZoomGain(cam.orthographicSize, rig.FittedOrtho) : 1f;
                // The camera position is truncated to 2D, and the ortho size serves as half
                // height.
                return new Earshot(cam.transform.position, cam.orthographicSize, cam.aspect, zoom);
            }
        }

        /// <summary>Turrets of one kind firing this frame, weighted by how audible each is.</summary>
        public struct Crowd
        {
            /// <summary>
            /// Firing counts turrets. Heard sums squared visibilities, so a turret one view width
            /// off-screen (visibility about 0.25) adds about 0.063.
            /// </summary>
            public int Firing;
            public float Heard;
            private Vector2 weighted;
            private Vector2 plain;

            public void Add(Vector2 at, float visibility)
            {
                // Squaring makes off-screen turrets fall off faster, both in loudness and in their
                // weight on the pan.
                float weight = visibility * visibility;
                Firing++;
                Heard += weight;
                weighted += at * weight;
                plain += at;
            }

            /// <summary>
            /// Visibility-weighted centre. Falls back to the plain mean when every turret is
            /// effectively inaudible, and to zero for an empty crowd.
            /// </summary>
            public Vector2 Centre
            {
                get
                {
                    if (Heard > 1e-06f)
                        return weighted / Heard;
                    return Firing > 0 ? plain / Firing : Vector2.zero;
                }
            }
        }
    }
}
