using System.Collections.Generic;
using UnityEngine;
using WaterTD.Fluid;

namespace WaterTD.Buildables
{
    /// <summary>
    /// One placed turret: its definition and specialisation, its aim, its ground and water
    /// readings, and the weapon state it keeps between frames. BuildableSystem steps it; it
    /// writes its volumes into the sim and emits its rounds, embers, wind and shells.
    /// </summary>
    public class Buildable : MonoBehaviour
    {
        // ─────────────────────── Tuning ───────────────────────

        /// <summary>The widest sweep, set by a click on the turret itself; it closes to nothing at full reach.</summary>
        public const float MaxSweepDegrees = 90f;
        /// <summary>
        /// At this rate a full 90° sweep takes 1.5 s to cross each way.
        /// </summary>
        public const float SweepDegreesPerSecond = 60f;
        /// <summary>The mortar's dead zone, as a share of its reach.</summary>
        public const float MinReachShare = 0.25f;
        /// <summary>
        /// Shell i of a barrage waits i × 0.15 s, so four shells land over 0.45 s.
        /// </summary>
        public const float BarrageGapSeconds = 0.15f;
        /// <summary>
        /// Bomblets land between half and all of this distance, 0.6 to 1.2 blast radii out, each
        /// with a 0.6-radius blast. That makes ClusterReach 1.8 radii.
        /// </summary>
        public const float BombletSpread = 1.2f;    // of the shell's blast radius
        public const float BombletRadius = 0.6f;    // of the shell's blast radius
        public const float BombletGapSeconds = 0.05f;
        public const float PrismFanShare = 0.5f;     // a fan leg's reach and bolt length, of the main bolt's
        /// <summary>A bolt flies its path and its own length in at most this long.</summary>
        public const float BoltFlightSeconds = 0.45f;
        /// <summary>
        /// A beam held wet for 8 s vents and stays dark for 3 s. The warning ramps over the last 2
        /// s, from 6 s of heat.
        /// </summary>
        public const float OverloadHeatSeconds = 8f;
        public const float OverloadVentSeconds = 3f;
        public const float OverloadWarnSeconds = 2f;
        /// <summary>
        /// Half-angle in radians of the shotgun's pellet spread, passed as spreadRad.
        /// </summary>
        const float ShotgunHalfAngle = 0.6632251f;

        // ─────────────────────── Identity ───────────────────────

        static uint lastSourceId;

        /// <summary>Roster ids start over for a fresh level.</summary>
        public static void ResetSourceIds() { lastSourceId = 0; }

        /// <summary>
        /// Null until Init. Stats then falls back to default, and WriteVolumes must not run.
        /// </summary>
        public BuildableDefinition Definition { get; private set; }
        public SpecKind Specialisation { get; set; }
        /// <summary>Never 0: 0 is the key of "no owner" in the sim's contact and beam readbacks.</summary>
        public uint SourceId { get; private set; }

        /// <summary>
        /// None never counts as held, even on a turret with no specialisation.
        /// </summary>
        public bool Has(SpecKind spec) => spec != SpecKind.None && Specialisation == spec;

        /// <summary>
        /// Ids are pre-incremented, so after ResetSourceIds the first turret gets 1 and 0 stays
        /// free for "no owner".
        /// </summary>
        public void Init(BuildableDefinition definition)
        {
            Definition = definition;
            SourceId = ++lastSourceId;
        }

        void OnEnable() { BuildableSystem.Register(this); }
        void OnDestroy() { BuildableSystem.Unregister(this); }

        // ─────────────────────── Stats ───────────────────────

        public BuildableDefinition.Stats Stats => Definition != null ? Definition.stats : default;
        /// <summary>
        /// Rebuilt from the definition on every read, so a change of specialisation shows at once.
        /// </summary>
        public BuildableDefinition.Stats EffectiveStats => SpecStats(Stats, Specialisation);

        /// <summary>The stats a specialisation fights with: what it trades for what it gains.</summary>
        public static BuildableDefinition.Stats SpecStats(BuildableDefinition.Stats s, SpecKind spec)
        {
            // Kinds not listed here come back unchanged.
            switch (spec)
            {
                case SpecKind.Shotgun: s.roundDamage *= 0.5f; s.reach *= 0.6f; break;
                case SpecKind.Napalm: s.reach *= 0.7f; break;
                // Dividing emitRate by 1.5 leaves two thirds of the rate: 3 bolts a second become
                // 2.
                case SpecKind.TeslaChain: s.dps *= 0.35f; s.emitRate /= 1.5f; break;
                case SpecKind.TeslaJolt: s.emitRate *= 0.5f; break;
                case SpecKind.MortarBarrage: s.blastDamage *= 0.6f; s.emitRate /= 2f; break;
                case SpecKind.MortarCluster: s.blastDamage *= 0.7f; s.emitRate /= 2f; break;
            }
            return s;
        }

        /// <summary>HP one laser bolt lands: the turret's damage a second over its bolts a second.</summary>
        public static float BoltDamage(float dps, float emitRate) => emitRate > 0f ? dps / emitRate : 0f;

        // ─────────────────────── Ground and state ───────────────────────

        public float GroundFraction { get; set; } = 1f;
        public float FixedGroundFraction { get; set; } = 1f;
        public bool WaterContact { get; set; }
        public bool Carried { get; set; }

        // ─────────────────────── Aim ───────────────────────

        readonly Vector2[] aims = { Vector2.right, Vector2.right };
        readonly float[] cones = new float[2];
        readonly float[] ranges = new float[2];

        public int NozzleCount => 1;
        public Vector2 GetAim(int nozzle) => aims[nozzle];
        public float GetCone(int nozzle) => cones[nozzle];
        public float GetRange(int nozzle) => ranges[nozzle];

        public void SetAim(int nozzle, Vector2 dir, float cone)
        {
            // A near-zero direction keeps the previous bearing rather than normalising noise. The
            // cone is clamped to 0–90° either way.
            if (dir.sqrMagnitude > 1e-8f) aims[nozzle] = dir.normalized;
            cones[nozzle] = Mathf.Clamp(cone, 0f, MaxSweepDegrees);
        }

        /// <summary>A spot-picker's target: the bearing and how far along it.</summary>
        public void SetSpot(int nozzle, Vector2 dir, float range)
        {
            if (dir.sqrMagnitude > 1e-8f) aims[nozzle] = dir.normalized;
            // A negative range becomes 0, a spot on the turret itself.
            ranges[nozzle] = Mathf.Max(0f, range);
        }

        /// <summary>
        /// The floor keeps ConeFor's division finite when reach is 0.
        /// </summary>
        float SweepSpan => Mathf.Max(0.01f, EffectiveStats.reach);

        /// <summary>The sweep a sweeper takes from a click this far out; others never sweep.</summary>
        public float ConeFor(float distance)
        {
            if (Definition == null || !BuildRules.Sweeps(Definition.kind)) return 0f;
            // Lerp clamps, so a click on the turret gives 90° and any click at or past reach gives
            // 0. With reach 10, a click 5 out gives 45°.
            return Mathf.Lerp(MaxSweepDegrees, 0f, distance / SweepSpan);
        }

        /// <summary>Where the nozzle points now: a sweeper swings across its cone, the rest hold the aim.</summary>
        public Vector2 CurrentDir(int nozzle)
        {
            float cone = cones[nozzle];
            if (Definition == null || !BuildRules.Sweeps(Definition.kind) || cone <= 0f) return aims[nozzle];
            // PingPong runs 0 → cone → 0. Subtracting half centres the swing on the aim, so a 90°
            // cone swings from −45° to +45°.
            float off = (Mathf.PingPong(Time.time * SweepDegreesPerSecond, cone) - cone * 0.5f) * Mathf.Deg2Rad;
            Vector2 a = aims[nozzle];
            float c = Mathf.Cos(off), s = Mathf.Sin(off);
            // A plain 2D rotation of the aim by the offset.
            return new Vector2(a.x * c - a.y * s, a.x * s + a.y * c);
        }

        /// <summary>The re-aim handle: on the spot, or where a click would give the current sweep.</summary>
        public Vector2 HandlePoint(int nozzle)
        {
            float along = Definition != null && BuildRules.PicksSpot(Definition.kind)
                ? ranges[nozzle] : SweepSpan * (1f - cones[nozzle] / MaxSweepDegrees);
            return (Vector2)transform.position + aims[nozzle] * along;
        }

        /// <summary>
        /// Shots start at the footprint's edge, not the centre.
        /// </summary>
        Vector2 Muzzle(Vector2 dir) => (Vector2)transform.position + dir * (Definition != null ? Definition.footprintRadius : 0f);

        // ─────────────────────── Black hole ───────────────────────

        public int Fuel { get; set; }

        /// <summary>The Event Horizon grows the hole's rings; nothing else scales them.</summary>
        public static float HoleScaleOf(BuildableKind kind, SpecKind spec)
            => kind == BuildableKind.BlackHole && spec == SpecKind.EventHorizon ? BuildableSystem.Ranks.horizonScale : 1f;

        /// <summary>The kill ring a black hole of this definition and spec stands on; 0 for every other kind.</summary>
        public static float CoreRadiusOf(BuildableDefinition def, SpecKind spec)
            => def != null && def.kind == BuildableKind.BlackHole ? def.stats.coreRadius * HoleScaleOf(def.kind, spec) : 0f;

        public float CoreRadius => CoreRadiusOf(Definition, Specialisation);
        public float PullRadius => Definition != null ? EffectiveStats.radius * HoleScaleOf(Definition.kind, Specialisation) : 0f;
        /// <summary>A hole's disc is drawn at its core radius; everything else at its own size.</summary>
        public float HoleSpriteScale => Definition != null && Definition.kind == BuildableKind.BlackHole ? CoreRadius : 1f;

        // ─────────────────────── Tesla ───────────────────────

        public TeslaTarget Targeting { get; set; }
        public float TeslaRange => EffectiveStats.radius;
        public float TeslaCooldown { get; set; }
        /// <summary>The shot shown now: one of the two lists, the other being planned into.</summary>
        public List<TeslaBolt.Chain> TeslaShot { get => teslaShot ?? TeslaShotA; set => teslaShot = value; }
        List<TeslaBolt.Chain> teslaShot;
        public readonly List<TeslaBolt.Chain> TeslaShotA = new List<TeslaBolt.Chain>();
        public readonly List<TeslaBolt.Chain> TeslaShotB = new List<TeslaBolt.Chain>();
        public readonly Stack<TeslaBolt.Chain> TeslaSpare = new Stack<TeslaBolt.Chain>();
        public float TeslaShotTime { get; set; } = -1f;
        public readonly List<TeslaSurge.Front> Surges = new List<TeslaSurge.Front>();

        // ─────────────────────── Laser ───────────────────────

        public Vector2 FieldMin { get; set; }
        public Vector2 FieldMax { get; set; }
        public bool HasField { get; set; }
        public float LaserFlightReach => EffectiveStats.reach;
        /// <summary>Overload turns the bolts into one standing beam.</summary>
        public bool LaserBeamMode => Has(SpecKind.LaserOverload);
        /// <summary>
        /// False while venting: no beam volume is written then.
        /// </summary>
        public bool LaserBeamLive => LaserBeamMode && OverloadVent <= 0f;
        /// <summary>The sim's traced segments for this laser's beam: the main path, then the prism legs.</summary>
        public List<Vector4> BeamSegments { get; set; }
        /// <summary>
        /// These are snapshots taken at launch, so a bolt in flight keeps its route while
        /// BeamSegments changes under it.
        /// </summary>
        public List<Vector4> BoltPath { get; } = new List<Vector4>();
        public List<Vector4> BoltFan { get; } = new List<Vector4>();
        /// <summary>How far along its path the bolt's head is; below 0 while no bolt flies.</summary>
        public float BoltHead { get; private set; } = -1f;
        public float BoltPrevHead { get; private set; } = -1f;
        public float BoltLength => EffectiveStats.boltLength;
        public bool boltMetWater;
        public float LaserHitTime { get; set; } = -1f;
        public float LaserShotTime { get; private set; } = -1f;

        /// <summary>
        /// Reused buffers. LaserPath's result is overwritten by the next call, so keep a copy, as
        /// StepBolt does.
        /// </summary>
        readonly List<Vector4> path = new List<Vector4>();
        readonly List<Vector4> fan = new List<Vector4>();
        float boltCooldown, boltSpeed, boltSpan;

        /// <summary>Where the next segment of a chain does not start at the last one's end.</summary>
        public static int ChainEnd(List<Vector4> segs, int from)
        {
            int i = from + 1;
            while (i < segs.Count && (new Vector2(segs[i].x - segs[i - 1].z, segs[i].y - segs[i - 1].w)).sqrMagnitude < 1e-6f) i++;
            return i;
        }

        public static float PrismFanReachOf(float reach) => reach * PrismFanShare;
        public static float PrismFanLengthOf(float boltLength) => boltLength * PrismFanShare;

        /// <summary>The main path of the traced beam, cut where it leaves the field.</summary>
        public List<Vector4> LaserPath()
        {
            path.Clear();
            fan.Clear();
            var segs = BeamSegments;
            if (segs == null || segs.Count == 0) return path;
            // The prism legs all start where the main path ends: the second chain's start marks the fork.
            int end = ChainEnd(segs, 0);
            // If the first chain runs on past the fork, it is cut at the vertex where the second
            // chain starts. Its tail then counts as one more prism leg.
            if (end < segs.Count)
                for (int i = 1; i < end; i++)
                    if (new Vector2(segs[i].x - segs[end].x, segs[i].y - segs[end].y).sqrMagnitude < 1e-6f) { end = i; break; }
            for (int i = 0; i < end; i++)
            {
                Vector4 s = segs[i];
                if (!HasField) { path.Add(s); continue; }
                Vector2 a = new Vector2(s.x, s.y), d = new Vector2(s.z, s.w) - a;
                // A segment starting outside the field ends the main path.
                if (a.x < FieldMin.x || a.y < FieldMin.y || a.x > FieldMax.x || a.y > FieldMax.y) break;
                float t = 1f;
                // t is the smallest share of the segment that reaches a field edge. With a.x = 8,
                // d.x = 4 and FieldMax.x = 10, t = 0.5 and b.x = 10.
                if (d.x > 0f) t = Mathf.Min(t, (FieldMax.x - a.x) / d.x); else if (d.x < 0f) t = Mathf.Min(t, (FieldMin.x - a.x) / d.x);
                if (d.y > 0f) t = Mathf.Min(t, (FieldMax.y - a.y) / d.y); else if (d.y < 0f) t = Mathf.Min(t, (FieldMin.y - a.y) / d.y);
                Vector2 b = a + d * t;
                path.Add(new Vector4(a.x, a.y, b.x, b.y));
                // A clipped segment has left the field, so nothing after it can count.
                if (t < 1f) break;
            }
            // Prism legs are kept whole, without clipping to the field.
            for (int i = end; i < segs.Count; i++) fan.Add(segs[i]);
            return path;
        }

        static float Length(List<Vector4> segs, int from, int to)
        {
            float total = 0f;
            for (int i = from; i < to; i++) total += Vector2.Distance(new Vector2(segs[i].x, segs[i].y), new Vector2(segs[i].z, segs[i].w));
            return total;
        }

        /// <summary>Flies the bolt in the air and looses the next one once it is gone and the cooldown is up.</summary>
        public void StepBolt(float dt, bool firing)
        {
            // Saved before any change, so this frame's swept stretch runs from BoltPrevHead to
            // BoltHead.
            BoltPrevHead = BoltHead;
            // The cooldown keeps running down even while not firing.
            boltCooldown = Mathf.Max(0f, boltCooldown - dt);
            // Ceasing fire, or beam mode, drops any bolt in flight.
            if (!firing || LaserBeamMode) { BoltHead = -1f; return; }
            if (BoltHead >= 0f)
            {
                BoltHead += boltSpeed * dt;
                // The bolt retires once its tail passes the end of the longest route.
                if (BoltHead - BoltLength >= boltSpan) BoltHead = -1f;
            }
            if (BoltHead >= 0f || boltCooldown > 0f) return;
            LaserPath();
            if (path.Count == 0) return;
            BoltPath.Clear(); BoltPath.AddRange(path);
            BoltFan.Clear(); BoltFan.AddRange(fan);
            float main = Length(path, 0, path.Count), leg = 0f;
            // The legs fly together after the fork, so only the longest one adds to the span.
            for (int i = 0; i < fan.Count; i = ChainEnd(fan, i)) leg = Mathf.Max(leg, Length(fan, i, ChainEnd(fan, i)));
            boltSpan = main + leg;
            var st = EffectiveStats;
            // With emitRate 0 the interval is infinite: the bolt flies at the 0.45 s pace, and the
            // infinite cooldown lets no further bolt follow.
            float interval = st.emitRate > 0f ? 1f / st.emitRate : float.PositiveInfinity;
            // The bolt clears its span plus its own length before the next one is due. With span
            // 9, length 1 and 4 bolts a second: 10 / 0.25 = speed 40.
            boltSpeed = (boltSpan + BoltLength) / Mathf.Min(BoltFlightSeconds, interval);
            boltCooldown = interval;
            // Both heads start at 0, so the first swept stretch begins at the path's start.
            BoltHead = BoltPrevHead = 0f;
            boltMetWater = false;
            LaserShotTime = Time.time;
        }

        // ─────────────────────── Overload ───────────────────────

        /// <summary>Seconds the beam has held water; the swell grows with it.</summary>
        public float OverloadSeconds { get; set; }
        public float OverloadHeat { get; set; }
        public float OverloadVent { get; set; }
        public float OverloadVentTime { get; set; } = -1f;
        /// <summary>0 until the last seconds before a vent, then up to 1.</summary>
        public float OverloadWarning => LaserBeamMode && OverloadVent <= 0f
            ? Mathf.InverseLerp(OverloadHeatSeconds - OverloadWarnSeconds, OverloadHeatSeconds, OverloadHeat) : 0f;

        /// <summary>
        /// The Overload's heat: it builds while the beam holds water and cools as fast while it does
        /// not; at full heat the beam vents, dark, and its swell starts over. True on the frame a vent begins.
        /// </summary>
        public static bool StepOverloadHeat(ref float heat, ref float vent, ref float seconds, bool wet, float dt)
        {
            // While venting, heat and seconds stay put. The call returns false, even on the frame
            // the vent ends.
            if (vent > 0f)
            {
                vent = Mathf.Max(0f, vent - dt);
                return false;
            }
            // Cooling runs at the same rate as heating: 5 s wet then 2 s dry leaves 3 s of heat.
            heat = Mathf.Max(0f, heat + (wet ? dt : -dt));
            if (heat < OverloadHeatSeconds) return false;
            heat = 0f;
            seconds = 0f;
            vent = OverloadVentSeconds;
            return true;
        }

        /// <summary>The beam's width multiplier: 1 on first contact, the rank's ramp at full heat.</summary>
        public static float OverloadSwell(float seconds, float ramp)
            => Mathf.Lerp(1f, ramp, seconds / OverloadHeatSeconds);

        // ─────────────────────── Writing into the sim ───────────────────────

        /// <summary>
        /// This frame's volumes from <paramref name="start"/>: a laser's lit stretch, a tesla's reach,
        /// a black hole's rings in its slot. Returns how many; <paramref name="beamIndex"/> is the
        /// first, or -1 for none.
        /// </summary>
        public int WriteVolumes(FluidSim.BuildableVolume[] into, int start, int slot, out int beamIndex)
        {
            int n = 0;
            var st = EffectiveStats;
            Vector2 at = transform.position;
            // Needs Init first: a null Definition throws here.
            switch (Definition.kind)
            {
                case BuildableKind.Laser:
                    if (LaserBeamMode)
                    {
                        // A venting beam writes nothing, so n stays 0 and beamIndex is −1.
                        if (!LaserBeamLive) break;
                        float half = st.width * 0.5f * OverloadSwell(OverloadSeconds, BuildableSystem.Ranks.overloadRamp);
                        var beam = LaserPath();
                        n = Lit(beam, 0f, float.MaxValue, half, st.dps, into, start, 0);
                    }
                    else if (BoltHead >= 0f)
                    {
                        // A bolt passes a point in BoltLength / speed: that long it must land its damage.
                        float dps = BoltDamage(st.dps, st.emitRate) * boltSpeed / Mathf.Max(0.01f, BoltLength);
                        // from is the bolt's tail. main offsets the head so each leg is measured
                        // from the fork.
                        float from = BoltHead - BoltLength, main = Length(BoltPath, 0, BoltPath.Count);
                        n = Lit(BoltPath, from, BoltHead, st.width * 0.5f, dps, into, start, 0);
                        float legLength = PrismFanLengthOf(BoltLength);
                        // Each leg is lit between the head's distance past the fork and that less
                        // the leg length. With head 12, main 10 and BoltLength 2, each leg is lit
                        // from 1 to 2.
                        for (int i = 0; i < BoltFan.Count; i = ChainEnd(BoltFan, i))
                            n = Lit(BoltFan, BoltHead - main - legLength, BoltHead - main, st.width * 0.5f, dps, into, start, n, i, ChainEnd(BoltFan, i));
                    }
                    break;
                case BuildableKind.Tesla:
                    // A tesla always writes one volume, firing or not.
                    into[start] = new FluidSim.BuildableVolume { center = at, radius = TeslaRange, kind = FluidSim.BuildableVolume.KindTesla };
                    n = 1;
                    break;
                case BuildableKind.BlackHole:
                    // Pull reach in radius, core in halfSize.x, the look in halfSize.y (see FluidSim.CollectBlackHoles).
                    float look = Has(SpecKind.Supernova) ? FluidSim.HoleLookSupernova : Has(SpecKind.EventHorizon) ? FluidSim.HoleLookHorizon : FluidSim.HoleLookPlain;
                    into[start] = new FluidSim.BuildableVolume
                    {
                        center = at, radius = PullRadius, halfSize = new Vector2(CoreRadius, look),
                        dps = st.tickSeconds > 0f ? st.tickDamage / st.tickSeconds : 0f,
                        drainIndex = (uint)slot, kind = FluidSim.BuildableVolume.KindBlackHole
                    };
                    n = 1;
                    break;
            }
            // All volumes from one call are contiguous from start.
            beamIndex = n > 0 ? start : -1;
            return n;
        }

        /// <summary>One laser volume per segment piece between <paramref name="from"/> and <paramref name="to"/> along the chain.</summary>
        static int Lit(List<Vector4> segs, float from, float to, float half, float dps,
                       FluidSim.BuildableVolume[] into, int start, int n, int first = 0, int last = -1)
        {
            // n carries across the main path and every leg, so the whole laser shares one cap.
            int cap = BuildableSystem.MaxVolumesFor(BuildableKind.Laser);
            float along = 0f;
            for (int i = first, end = last < 0 ? segs.Count : last; i < end && n < cap; i++)
            {
                Vector2 a = new Vector2(segs[i].x, segs[i].y), b = new Vector2(segs[i].z, segs[i].w);
                float len = Vector2.Distance(a, b);
                // s0..s1 is where the lit span overlaps this segment, in distance along the chain.
                float s0 = Mathf.Max(from, along), s1 = Mathf.Min(to, along + len);
                along += len;
                // along has already advanced, so skipped and zero-length segments still count
                // toward later positions.
                if (len < 1e-4f || s1 <= s0) continue;
                Vector2 dir = (b - a) / len;
                into[start + n++] = new FluidSim.BuildableVolume
                {
                    center = a + dir * ((s0 + s1) * 0.5f - (along - len)), dir = dir,
                    halfSize = new Vector2((s1 - s0) * 0.5f, half), radius = half, dps = dps,
                    kind = FluidSim.BuildableVolume.KindLaser
                };
            }
            return n;
        }

        // ─────────────────────── Auto and mortar ───────────────────────

        public float RoundShotTime { get; private set; } = -1f;
        /// <summary>Seconds between rounds: the cannon keeps its own rate.</summary>
        public float RoundInterval
        {
            get
            {
                var st = EffectiveStats;
                float rate = Has(SpecKind.Cannon) ? st.cannonRate : st.emitRate;
                // A rate of 0 gives an infinite interval, and the auto stands down.
                return rate > 0f ? 1f / rate : float.PositiveInfinity;
            }
        }
        public float MortarShotTime { get; private set; } = -1f;

        /// <summary>
        /// shotClock serves both the auto and the mortar. emitDebt carries fractional particles
        /// between frames.
        /// </summary>
        float shotClock, emitDebt;
        readonly (float, float)[] landings = new (float, float)[SpecRanks.MaxBarrageShells];

        /// <summary>
        /// Fires what this kind fires on its own clock: the auto's rounds, the flame's embers, the
        /// fan's wind and the mortar's shells. Everything stands down while firing is off.
        /// </summary>
        public void TickEmission(FluidSim sim, float dt)
        {
            if (Definition == null || sim == null) return;
            // Zeroed clocks let the first round go out on the first frame firing is back.
            if (!BuildableSystem.FiringEnabled) { shotClock = 0f; emitDebt = 0f; return; }
            var st = EffectiveStats;
            var kind = Definition.kind;
            Vector2 dir = CurrentDir(0);
            uint credit = KillCredit.Of(this);
            switch (kind)
            {
                case BuildableKind.Auto:
                    float interval = RoundInterval;
                    // Without this, a zero rate would fire one round and then park the clock at
                    // infinity.
                    if (float.IsInfinity(interval)) break;
                    // Catches up on long frames. With interval 0.1 and dt 0.25, two or three
                    // rounds go out in one tick.
                    for (shotClock -= dt; shotClock <= 0f; shotClock += interval)
                    {
                        bool cannon = Has(SpecKind.Cannon), shotgun = Has(SpecKind.Shotgun);
                        sim.Emit(new FluidSim.EmitCmd
                        {
                            count = shotgun ? Mathf.Max(1, BuildableSystem.Ranks.shotgunPellets) : 1,
                            origin = Muzzle(dir), dir = dir, spreadRad = shotgun ? ShotgunHalfAngle : 0f,
                            speed = st.particleSpeed, hp = 1f, budget = st.reach, param = st.penetration,
                            contactDamage = cannon ? st.cannonDamage : st.roundDamage, radius = cannon ? st.cannonRadius : 0f,
                            type = FluidSim.TypeFlame, flags = FluidSim.FlagRound | (cannon ? FluidSim.FlagCannon : 0u),
                            source = FluidSim.HurtImpact, credit = credit
                        });
                        RoundShotTime = Time.time;
                    }
                    break;
                case BuildableKind.Flame:
                case BuildableKind.Fan:
                    // Fractions carry over. At 25 per second and dt 0.016, that is 0.4 a frame,
                    // about one particle every two or three frames.
                    emitDebt += st.emitRate * dt;
                    int count = Mathf.FloorToInt(emitDebt);
                    if (count <= 0) break;
                    emitDebt -= count;
                    bool flame = kind == BuildableKind.Flame;
                    sim.Emit(new FluidSim.EmitCmd
                    {
                        count = count, origin = Muzzle(dir), dir = dir,
                        spreadRad = flame ? CoverageOutline.FlameHalfAngle(st) : 0f,
                        lateralHalfWidth = flame ? 0f : st.width * 0.5f,
                        speed = st.particleSpeed, hp = 1f, budget = st.reach,
                        param = flame ? st.penetration : st.force,
                        burnSeconds = flame ? st.burnSeconds : 0f, contactDamage = flame ? st.tickDamage : 0f,
                        type = flame ? FluidSim.TypeFlame : FluidSim.TypeWind,
                        flags = Has(SpecKind.Napalm) ? FluidSim.FlagNapalm : Has(SpecKind.FlameWildfire) ? FluidSim.FlagWildfireEmber
                              : Has(SpecKind.Slipstream) ? FluidSim.FlagSlipstream : Has(SpecKind.Intake) ? FluidSim.FlagIntake : 0u,
                        source = flame ? FluidSim.HurtFire : 0u, credit = credit
                    });
                    break;
                case BuildableKind.Mortar:
                    shotClock -= dt;
                    if (shotClock > 0f || st.emitRate <= 0f) break;
                    // The clock is reset, not accumulated, so a long frame drops its remainder.
                    // This differs from the auto.
                    shotClock = 1f / st.emitRate;
                    int shells = PullLandings(GetRange(0), MinReachOf(st.reach), st.reach, st.maxScatter, Has(SpecKind.MortarBarrage), landings);
                    for (int i = 0; i < shells; i++)
                    {
                        // Each shell lands on the aim line at its range, then shifts by a random
                        // point within its miss radius.
                        Vector2 to = (Vector2)transform.position + aims[0] * landings[i].Item1 + Random.insideUnitCircle * landings[i].Item2;
                        float far = Vector2.Distance(transform.position, to);
                        // Flight and arc grow with distance: a shell going 10 flies 1 s and peaks
                        // at 3.
                        BuildableSystem.Shells.Launch(new MortarShells.Shell
                        {
                            from = transform.position, to = to, wait = i * BarrageGapSeconds,
                            flight = 0.5f + 0.05f * far, peak = 0.3f * far,
                            damage = st.blastDamage, radius = st.blastRadius, cluster = Has(SpecKind.MortarCluster),
                            owner = SourceId, credit = credit
                        });
                    }
                    if (shells > 0) MortarShotTime = Time.time;
                    break;
            }
        }

        /// <summary>The mortar's dead zone: nothing lands closer than this.</summary>
        public static float MinReachOf(float reach) => reach * MinReachShare;

        /// <summary>
        /// Where the shells of one salvo land, as (range along the aim, how far they may miss), into
        /// <paramref name="into"/>; returns how many. The spot is pulled inside the ring between the
        /// dead zone and the reach; a barrage walks its shells from the spot back to the dead zone.
        /// The miss grows from nothing at the dead zone's edge to the full scatter at full reach.
        /// </summary>
        public static int PullLandings(float range, float minReach, float reach, float maxScatter, bool barrage,
                                       (float, float)[] into)
        {
            // An empty or missing buffer gives no shells.
            if (into == null || into.Length == 0) return 0;
            // Max keeps Clamp valid when reach is below the dead zone. With reach 10 the dead zone
            // is 2.5: a click at 1 lands at 2.5, one at 15 at 10.
            float spot = Mathf.Clamp(range, minReach, Mathf.Max(minReach, reach));
            // The barrage can never hold more shells than the buffer.
            int n = barrage ? Mathf.Clamp(BuildableSystem.Ranks.barrageShells, 1, into.Length) : 1;
            for (int i = 0; i < n; i++)
            {
                // Stepping by i/n stops the last shell short of the dead zone. Spot 10, dead zone
                // 2.5 and 3 shells land at 10, 7.5 and 5.
                float at = Mathf.Lerp(spot, minReach, (float)i / n);
                // With scatter 2, those shells may miss by 2, 1.33 and 0.67.
                into[i] = (at, maxScatter * Mathf.InverseLerp(minReach, reach, at));
            }
            return n;
        }

        /// <summary>A cluster shell's submunitions: <paramref name="count"/> around the impact, one after another.</summary>
        public static void ClusterBomblets(Vector2 at, float damage, float radius, System.Random rng,
                                           List<MortarShells.Bomblet> into, int count)
        {
            // At least one bomblet, whatever count says.
            count = Mathf.Max(1, count);
            // A random starting turn keeps the ring from sitting at the same angles every time.
            float turn = (float)rng.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < count; i++)
            {
                float a = turn + i * Mathf.PI * 2f / count;
                float d = radius * BombletSpread * (0.5f + 0.5f * (float)rng.NextDouble());
                // Bomblets are evenly spaced around the ring. The first waits 0.05 s after impact,
                // and each next one 0.05 s more.
                into.Add(new MortarShells.Bomblet
                {
                    at = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d, wait = (i + 1) * BombletGapSeconds,
                    damage = damage, radius = radius * BombletRadius
                });
            }
        }

        /// <summary>How far from the impact a cluster shell can still hurt.</summary>
        public static float ClusterReach(float blastRadius) => blastRadius * (BombletSpread + BombletRadius);

        /// <summary>A shell's blast: full damage at the centre, falling off linearly to the edge.</summary>
        public static FluidSim.BlastCmd ShellBlast(Vector2 at, float radius, float damage, uint credit)
        {
            // falloff 1 gives the linear drop to the edge.
            return new FluidSim.BlastCmd
            {
                lane = FluidSim.LaneTurret, source = FluidSim.HurtImpact,
                center = at, radius = radius, damage = damage, impulse = 4f, falloff = 1f,
                credit = credit
            };
        }
    }
}
