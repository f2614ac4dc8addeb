using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Fluid;

namespace WaterTD.Abilities
{
    // Arms and casts the round's abilities: an ability key (or its bar slot) arms one, a
    // click on the map casts it, a targetless one casts on the key. A charge is spent on the
    // cast; the cooldown runs once the cast resolves (the fireball lands, the storm has
    // fallen, the ball has burnt out, the reverse has ended).
    public class AbilityController : MonoBehaviour
    {
        public const float FallSeconds = 0.6f;         // a fireball, sky to water
        public const float MeteorFallSeconds = 1.5f;
        public const float StormGapSeconds = 0.12f;    // between a storm's bolts
        public const float BallSpeed = 2f;             // world units a second, upstream

        // True when a screen point is over UI that owns the click.
        public Func<Vector2, bool> ScreenGuard;
        // The way back up the river at a point (zero where there is none).
        public Func<Vector2, Vector2> Upstream;
        public Func<Vector2, bool> OnWater;
        // The sim's field; a click outside it is refused.
        public Rect Field;
        // Paints the Tidal Wall's ice: (a, b, length, lifetime, halfWidth).
        public Action<Vector2, Vector2, float, float, float> IcePainter;
        public bool CastWhileStopped;
        public bool CastingAllowed;
        public bool Undertow;

        public event Action<int> Refused;
        // For the effects: a fireball thrown (target, seconds to fall) and landed, a bolt
        // struck (from, to; from == to is a bolt from the sky), ice painted (a, b, half
        // width, lifetime), and the reverse begun (seconds).
        public event Action<AbilityDefinition, Vector2, float> Thrown;
        public event Action<AbilityDefinition, Vector2> Landed;
        public event Action<Vector2, Vector2> Struck;
        public event Action<Vector2, Vector2, float, float> Iced;
        public event Action<float> Reversed;

        private FluidSim sim;
        private readonly List<AbilityRuntime> abilities = new List<AbilityRuntime>();
        private readonly HashSet<AbilityKind> lockedKinds = new HashSet<AbilityKind>();
        private readonly int[] casts = new int[Enum.GetValues(typeof(AbilityKind)).Length];
        private readonly List<Cast> running = new List<Cast>();
        private readonly TimedEffect reverse = new TimedEffect();
        private AbilityReticle reticle;
        private int armed = -1;
        private Vector2? pendingA;      // a two-click cast's first end
        private bool pausedLastFrame;
        private Vector2 reverseCentre;
        private float reverseReach;
        private float gravityBefore = 1f;

        public IReadOnlyList<AbilityRuntime> Abilities => abilities;
        public int ArmedIndex => armed;
        public bool Armed => armed >= 0;
        // The map click this frame went to an ability (cast or refused).
        public bool CastClickThisFrame { get; private set; }
        // The live lightning ball, if any.
        public Vector2? Ball { get; private set; }

        // A storm's bolts: the strike and each hop of the chain, fallen from the cloud.
        public static int StormBolts(int hops) => Mathf.Max(0, hops) + 1;

        // A ball's life: one zap per tick for the strike and each hop.
        public static float BallSeconds(int hops) => (Mathf.Max(0, hops) + 1) * FluidSim.ZapTickEvery;

        public void Configure(FluidSim fluidSim, List<AbilityDefinition> defs, Func<AbilityDefinition, int> charges)
        {
            sim = fluidSim;
            Arm(-1);
            abilities.Clear();
            if (defs != null)
                foreach (var d in defs)
                    if (d != null) abilities.Add(new AbilityRuntime(d, charges != null ? charges(d) : 1));
        }

        public void SetLockedKinds(List<AbilityKind> kinds)
        {
            lockedKinds.Clear();
            if (kinds != null) lockedKinds.UnionWith(kinds);
            if (Armed && Locked(armed)) Arm(-1);
        }

        public bool KindLocked(AbilityKind kind) => lockedKinds.Contains(kind);

        public bool Locked(int index) => index < 0 || index >= abilities.Count
                                         || KindLocked(abilities[index].Definition.kind);

        public int CastsOf(AbilityKind kind) => casts[(int)kind];

        // Whether the ability's last cast is still resolving.
        public bool Running(int index)
        {
            if (index < 0 || index >= abilities.Count) return false;
            foreach (var c in running) if (c.runtime == abilities[index]) return true;
            return false;
        }

        public void SetReverseField(Vector2 baseCentre, Vector2 mapHalf)
        {
            reverseCentre = baseCentre;
            reverseReach = ReverseFront.Reach(baseCentre, mapHalf);
        }

        // Arm an ability; -1 (or the one already armed) disarms. A locked one is refused, and
        // a targetless one casts at once.
        public void Arm(int index)
        {
            pendingA = null;
            if (index < 0 || index >= abilities.Count || index == armed) { armed = -1; return; }
            if (Locked(index)) { Refused?.Invoke(index); return; }
            if (abilities[index].Definition.targetless)
            {
                armed = -1;
                if (!TryCast(index, reverseCentre, reverseCentre)) Refused?.Invoke(index);
                return;
            }
            armed = index;
        }

        private void Awake()
        {
            reticle = AbilityReticle.Create(transform);
        }

        private void Update()
        {
            CastClickThisFrame = false;
            float dt = Time.deltaTime;
            foreach (var a in abilities) a.Tick(dt);
            Step(dt);

            if (!CastingAllowed) Arm(-1);
            if (!CastingAllowed || (Time.timeScale == 0f && !CastWhileStopped)) { reticle.Hide(); return; }

            var kb = InputGate.Typing ? null : Keyboard.current;
            for (int i = 0; i < abilities.Count && i < 4; i++)
                if (Keybinds.Pressed(kb, (KeyAction)((int)KeyAction.Ability1 + i))) { Arm(i); break; }

            var mouse = Mouse.current;
            var cam = Camera.main;
            if (Armed && mouse != null && (mouse.rightButton.wasPressedThisFrame
                || (kb != null && kb[Key.Escape].wasPressedThisFrame && !pausedLastFrame)))
                Arm(-1);
            if (!Armed || mouse == null || cam == null) { reticle.Hide(); return; }

            Vector2 screen = mouse.position.ReadValue();
            Vector2 world = cam.ScreenToWorldPoint(screen);
            var rt = abilities[armed];
            var d = rt.Definition;
            float reach = AbilityReticle.RingReach(d);
            reticle.SetIceHalfWidth(d.halfWidth);
            reticle.Show(d.kind, world, d.radius, rt.Ready, pendingA, d.length, reach);
            if (d.kind == AbilityKind.Lightning && sim != null) sim.WantGrid(world.y - reach, world.y + reach);

            if (ScreenGuard != null && ScreenGuard(screen)) return;
            if (!mouse.leftButton.wasPressedThisFrame) return;
            CastClickThisFrame = true;
            Click(world);
        }

        private void LateUpdate()
        {
            pausedLastFrame = Time.timeScale == 0f && !CastWhileStopped;
        }

        // A map click while armed: refused without a charge or off the field; a two-click
        // cast takes its first end, anything else casts and disarms.
        private void Click(Vector2 world)
        {
            int index = armed;
            bool onField = Field.width <= 0f || Field.Contains(world);
            if (!abilities[index].Ready || !onField) { Refused?.Invoke(index); return; }
            if (abilities[index].Definition.twoClick && pendingA == null) { pendingA = world; return; }
            Vector2 a = pendingA ?? world;
            Arm(-1);
            TryCast(index, a, world);
        }

        private bool TryCast(int index, Vector2 a, Vector2 b)
        {
            var rt = abilities[index];
            var d = rt.Definition;
            bool resolves = d.kind == AbilityKind.TidalWall || (d.kind == AbilityKind.Lightning && !d.cloud && !d.ball);
            if (!rt.TryCast(!resolves)) return false;
            casts[(int)d.kind]++;
            var c = new Cast { runtime = rt, at = a };
            switch (d.kind)
            {
                case AbilityKind.Fireball:
                    c.end = d.meteor ? MeteorFallSeconds : FallSeconds;
                    Thrown?.Invoke(d, a, c.end);
                    break;
                case AbilityKind.TidalWall:
                    Vector2 end = AbilityReticle.ClampEnd(a, b, d.length);
                    IcePainter?.Invoke(a, end, d.length, d.lifetime, d.halfWidth);
                    Iced?.Invoke(a, end, d.halfWidth, d.lifetime);
                    return true;
                case AbilityKind.Lightning:
                    if (d.cloud) { c.stops.Add(a); c.stops.AddRange(Hops(d, a, StormBolts(d.chainLinks) - 1)); break; }
                    if (d.ball) { c.end = BallSeconds(d.chainLinks); Ball = a; break; }
                    Chain(d, a);
                    return true;
                case AbilityKind.Reverse:
                    reverse.Begin(d.durationSeconds);
                    if (sim != null)
                    {
                        gravityBefore = sim.GravityScale;
                        sim.GravityScale = -d.gravityScale;
                        sim.ShockCentre = reverseCentre;
                        sim.ShockKick = d.pushKick;
                    }
                    Reversed?.Invoke(d.durationSeconds);
                    break;
            }
            running.Add(c);
            return true;
        }

        // Lightning: the strike, then each hop to the densest water in reach of the last,
        // each hitting for a share of the one before.
        private void Chain(AbilityDefinition d, Vector2 at)
        {
            float damage = d.damage;
            Strike(d, at, at, damage);
            Vector2 from = at;
            foreach (var hop in Hops(d, at, d.chainLinks))
            {
                damage *= d.hopDamageFalloff;
                Strike(d, from, hop, damage);
                from = hop;
            }
        }

        // The densest water in the reach ring of each stop in turn, off land (the storm's
        // bolts walk the cloud's smaller ring the same way).
        private List<Vector2> Hops(AbilityDefinition d, Vector2 at, int hops)
        {
            if (sim == null) return new List<Vector2>();
            return ChainTargeting.Hops(sim.GridCounts, sim.GridDims, sim.CellSize, sim.GridOrigin, at,
                                       AbilityReticle.RingReach(d), hops, 1u, Land);
        }

        private bool Land(Vector2 p) => OnWater != null && !OnWater(p);

        private void Strike(AbilityDefinition d, Vector2 from, Vector2 at, float damage)
        {
            Struck?.Invoke(from, at);
            Zap(d, at, damage);
        }

        private void Zap(AbilityDefinition d, Vector2 at, float damage)
        {
            if (sim == null) return;
            sim.Blast(new FluidSim.BlastCmd
            {
                center = at, radius = d.radius, damage = damage, impulse = d.impulse, falloff = d.falloff,
                lane = FluidSim.LaneAbility, source = FluidSim.HurtElectric, credit = FluidSim.CreditLightning,
                burnTicks = (uint)Mathf.Max(0, d.ticks - 1),
            });
        }

        // Steps the casts still resolving; a resolved one starts its ability's cooldown.
        private void Step(float dt)
        {
            for (int i = running.Count - 1; i >= 0; i--)
            {
                var c = running[i];
                var d = c.runtime.Definition;
                c.t += dt;
                bool done;
                switch (d.kind)
                {
                    case AbilityKind.Fireball:
                        done = c.t >= c.end;
                        if (done && sim != null)
                            sim.Blast(new FluidSim.BlastCmd
                            {
                                center = c.at, radius = d.radius, damage = d.damage, impulse = d.impulse,
                                falloff = d.falloff, lane = FluidSim.LaneAbility, source = FluidSim.HurtFire,
                                credit = FluidSim.CreditFireball,
                            });
                        if (done) Landed?.Invoke(d, c.at);
                        break;
                    case AbilityKind.Reverse:
                        reverse.Tick(dt);
                        done = !reverse.Active;
                        if (sim == null) break;
                        float r = ReverseFront.Radius(reverseReach, c.t);
                        sim.ShockBand = new Vector2(c.front, r);
                        c.front = r;
                        if (c.t >= ReverseFront.Seconds) sim.ShockKick = 0f;
                        if (done) sim.GravityScale = gravityBefore;
                        break;
                    case AbilityKind.Lightning when d.cloud:    // the storm's bolts fall one by one
                        for (; c.struck < c.stops.Count && c.t >= c.next; c.next += StormGapSeconds, c.struck++)
                            Strike(d, c.stops[c.struck], c.stops[c.struck], d.damage);
                        done = c.struck == c.stops.Count;
                        break;
                    default:    // the ball rolls upstream, zapping each tick, till it burns out or beaches
                        if (Upstream != null) c.at += Upstream(c.at) * (BallSpeed * dt);
                        for (; c.t >= c.next && c.next < c.end; c.next += FluidSim.ZapTickEvery) Zap(d, c.at, d.damage);
                        done = c.t >= c.end || Land(c.at) || (Field.width > 0f && !Field.Contains(c.at));
                        Ball = done ? null : c.at;
                        break;
                }
                if (!done) continue;
                running.RemoveAt(i);
                c.runtime.StartCooldown();
            }
        }

        private void OnDestroy()
        {
            if (sim != null && reverse.Active) sim.GravityScale = gravityBefore;
        }

        private sealed class Cast
        {
            public AbilityRuntime runtime;
            public Vector2 at;
            public float t, end, next, front;
            public int struck;
            public readonly List<Vector2> stops = new List<Vector2>();
        }
    }
}
