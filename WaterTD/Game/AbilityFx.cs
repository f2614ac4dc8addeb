/*
 * Plays the ability casts' effects. Attach builds one pixel mesh and one fire-ring layer and
 * subscribes to the controller's five events. Each handler plays a sound and queues a Fall, Bolt
 * or Ice record, or starts the reverse's front timer. Every LateUpdate clears both layers, ages
 * each record by the frame time, drops or melts the expired ones, redraws the rest and applies the
 * layers. SetField has to be called before a reverse, or the front grows from the origin with zero
 * reach.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.ArtPipeline;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    /// <summary>
    /// The casts' effects: the fireball's fall and burst, the lightning's bolts and ball, the ice's
    /// sweep and melt, and the reverse's front. Driven off <see cref="AbilityController"/>'s events,
    /// as <see cref="BuildFx"/> is off the build controller's.
    /// </summary>
    public class AbilityFx : MonoBehaviour
    {
        /// <summary>Parents the effects under <paramref name="parent"/> and subscribes them to the controller's events.</summary>
        public static AbilityFx Attach(Transform parent, AbilityController controller)
        {
            var go = new GameObject("AbilityFx");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<AbilityFx>();
            fx.controller = controller;
            fx.cells = PixelMesh.Create(go.transform, "AbilityCells", 11, PixelMesh.ArtPixel, null, -0.5f);
            fx.rings = new FireRingQuads(go.transform, "FireballRings", 11, -0.5f);
            // With no controller the effects never hear a cast, draw no ball, and OnDestroy has
            // nothing to unsubscribe.
            if (controller != null)
            {
                controller.Thrown += fx.OnThrown;
                controller.Landed += fx.OnLanded;
                controller.Struck += fx.OnStruck;
                controller.Iced += fx.OnIced;
                controller.Reversed += fx.OnReversed;
            }
            return fx;
        }

        /// <summary>
        /// Pixels, IceAt, SdfAt and Sim are filled in after Attach. Each is null-checked where it
        /// is used, so one left unset silences only its own part.
        /// </summary>
        public KillFx Pixels;
        /// <summary>Whether ice stands at a point; null while the ground is not yet read back.</summary>
        public Func<Vector2, bool?> IceAt;
        /// <summary>The terrain's signed distance at a point, below 0 on land.</summary>
        public Func<Vector2, float> SdfAt;
        public FluidSim Sim;

        /// <summary>
        /// The ball's height above its target is FallHeight * (1 - k*k), so it speeds up as it
        /// falls. Halfway through, at k = 0.5, it is 6 * 0.75 = 4.5 above.
        /// </summary>
        public const float FallHeight = 6f;          // a fireball starts this far above its target
        public const float BoltSeconds = 0.15f;
        public const float BoltHeight = 5f;
        /// <summary>
        /// A bolt has BoltKinks + 1 = 6 points; the 4 inner ones are jittered by up to 0.3 on each
        /// axis.
        /// </summary>
        public const int BoltKinks = 5;
        public const float IceSweepSeconds = 0.3f;   // the painter's sweep, end to end
        /// <summary>
        /// A 2-unit wall gives ceil(2 / 0.5) = 4 steps, which is 5 sample points in Melt.
        /// </summary>
        public const float ShardSpacing = 0.5f;
        public const float BallRadius = 0.4f;

        private static readonly Color32[] EmberRamp = { new(255, 246, 216, 255), new(255, 215, 90, 255), new(255, 138, 42, 255), new(200, 52, 30, 255) };
        private static readonly Color32[] DirtRamp = { new(158, 136, 96, 255), new(102, 84, 60, 255), new(54, 44, 34, 255) };
        private static readonly Color32[] IceRamp = { new(224, 246, 255, 255), new(168, 230, 255, 255), new(120, 180, 220, 255) };
        private static readonly Color BoltCore = new Color32(255, 248, 224, 255);
        private static readonly Color FrontTone = new Color32(168, 230, 255, 255);

        private AbilityController controller;
        private PixelMesh cells;
        private FireRingQuads rings;
        private readonly List<Fall> falls = new();
        private readonly List<Bolt> bolts = new();
        private readonly List<Ice> ices = new();
        private readonly List<Vector2Int> scratch = new();
        private Vector2 baseCentre;
        private float reach;
        private float baseRadius;
        private float front = -1f;                   // seconds into the reverse's front; -1 when none

        /// <summary>The reverse's front runs from the base's rim out to the map's farthest corner.</summary>
        public void SetField(Vector2 baseCentre, Vector2 mapHalf, Vector2 baseHalf)
        {
            this.baseCentre = baseCentre;
            reach = ReverseFront.Reach(baseCentre, mapHalf);
            // The length of the half-size is the distance from the base's centre to its corner.
            // DrawFront never lets the ring shrink below it.
            baseRadius = baseHalf.magnitude;
        }

        /// <summary>A blast landing: the fire ring thrown out, then dirt off land or smoking embers off water.</summary>
        public void Burst(Vector2 at, float radius)
        {
            if (Pixels != null) Pixels.NovaAt(at, radius);
            var field = FieldPixels.Current;
            if (field == null) return;
            // Without SdfAt every burst counts as water and throws embers.
            bool land = SdfAt != null && SdfAt(at) < 0f;
            // Twelve particles, each sent along direction i of 12 from BuildFx.RingDirection with
            // a random offset of up to 0.3.
            for (int i = 0; i < 12; i++)
            {
                Vector2 dir = BuildFx.RingDirection(i, 12, UnityEngine.Random.Range(-0.3f, 0.3f));
                if (land) field.Bounce(at, dir * UnityEngine.Random.Range(1f, 2.5f), 0.1f, UnityEngine.Random.Range(2f, 4f), 0.3f, DirtRamp);
                else field.Fly(at + dir * radius * 0.5f, dir * 0.5f, 0.4f, EmberRamp, 2f, 0.6f, 0.5f);
            }
        }

        private void OnThrown(AbilityDefinition d, Vector2 at, float seconds)
        {
            SoundKit.Fireball(at, seconds);
            falls.Add(new Fall { at = at, radius = d.radius, seconds = seconds });
        }

        /// <summary>
        /// Landed only bursts. The fall's record ends on its own timer in LateUpdate, not on this
        /// event.
        /// </summary>
        private void OnLanded(AbilityDefinition d, Vector2 at) => Burst(at, d.radius);

        private void OnStruck(Vector2 from, Vector2 to)
        {
            // Equal ends mean a strike with no source. The bolt then starts BoltHeight above the
            // target with up to 1 unit of sideways jitter, and only this case plays the thunder.
            if (from == to)
            {
                from = to + new Vector2(UnityEngine.Random.Range(-1f, 1f), BoltHeight);
                SoundKit.Lightning(to);
            }
            var bolt = new Bolt();
            // The end points are kept exact, so the bolt always touches both from and to.
            for (int i = 0; i <= BoltKinks; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)BoltKinks);
                if (i > 0 && i < BoltKinks) p += new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(-0.3f, 0.3f));
                bolt.points.Add(p);
            }
            bolts.Add(bolt);
            if (Pixels != null) Pixels.HopAt(to);
        }

        private void OnIced(Vector2 a, Vector2 b, float halfWidth, float lifetime)
        {
            // halfWidth goes unused here; the sound plays at the wall's midpoint.
            SoundKit.TidalWall((a + b) * 0.5f, IceSweepSeconds);
            // melt holds the wall's lifetime. The record draws nothing until its age reaches it.
            ices.Add(new Ice { a = a, b = b, melt = lifetime });
        }

        private void OnReversed(float seconds)
        {
            SoundKit.Reverse();
            front = 0f;
        }

        /// <summary>The ice melts: shards fly where it still stands, and the melt is heard if any does.</summary>
        private void Melt(Ice ice)
        {
            var field = FieldPixels.Current;
            // At least one step, so a zero-length wall still samples its point (twice).
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(ice.a, ice.b) / ShardSpacing));
            bool any = false;
            for (int k = 0; k <= steps; k++)
            {
                Vector2 p = Vector2.Lerp(ice.a, ice.b, k / (float)steps);
                // A null answer, ground not yet read, counts as standing ice. Only a definite
                // false skips a point.
                if (IceAt != null && IceAt(p) == false) continue;
                any = true;
                if (field != null) field.Fly(p, UnityEngine.Random.insideUnitCircle * 0.8f, 0.5f, IceRamp, 3f);
            }
            // The melt sound plays whenever a point stands, even with no field to throw shards
            // into.
            if (any) SoundKit.FreezeMelt((ice.a + ice.b) * 0.5f);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            float now = VisualClock.Now;
            // Both layers are rebuilt from the lists every frame, so anything not re-added this
            // frame disappears.
            cells.Clear();
            rings.Clear();
            // Walking backwards lets RemoveAt drop an entry without skipping the next one.
            for (int i = falls.Count - 1; i >= 0; i--)
            {
                var f = falls[i];
                f.t += dt;
                // A fall is removed on the frame its time runs out, so it is never drawn at k = 1.
                if (f.t >= f.seconds) { falls.RemoveAt(i); continue; }
                float k = f.t / f.seconds;
                rings.Add(new AbilityReticle.FireRingLook { centre = f.at, radius = f.radius, t = now, hot = k, ready = true });
                Vector2 ball = f.at + new Vector2(0f, FallHeight * (1f - k * k));
                // Four quads stacked upward, two cells apart, make a trail above the ball. The
                // tone index is capped at RingMaroon, and only the lead quad is size 3.
                for (int j = 0; j < 4; j++)
                    cells.Quad(ball + new Vector2(0f, j * cells.Cell * 2f), AbilityReticle.RingTone(Mathf.Min(j, AbilityReticle.RingMaroon)), j == 0 ? 3 : 2);
            }
            for (int i = bolts.Count - 1; i >= 0; i--)
            {
                var b = bolts[i];
                b.t += dt;
                if (b.t >= BoltSeconds) { bolts.RemoveAt(i); continue; }
                scratch.Clear();
                PixelMesh.Polyline(b.points, b.points.Count, cells.Cell, scratch);
                // The bolt's colour shifts from BoltCore to BoltGold over its 0.15 s life.
                var c = Color.Lerp(BoltCore, AbilityReticle.BoltGold, b.t / BoltSeconds);
                foreach (var cell in scratch) cells.Quad(cells.Centre(cell), c, 1);
            }
            for (int i = ices.Count - 1; i >= 0; i--)
            {
                // Ice, Fall and Bolt are classes, so ageing through the list or a local variable
                // changes the stored record. Structs would need writing back.
                ices[i].t += dt;
                if (ices[i].t < ices[i].melt) continue;
                Melt(ices[i]);
                ices.RemoveAt(i);
            }
            // The lightning ball is redrawn each frame for as long as the controller reports one.
            if (controller != null && controller.Ball.HasValue)
                AbilityReticle.BoltRing(cells, controller.Ball.Value, BallRadius, 0f, now, true, scratch);
            if (front >= 0f) DrawFront(dt);
            cells.Apply();
            rings.Apply();
        }

        /// <summary>The reverse's front, a ring two pixels wide, fading as it sweeps the sim's field.</summary>
        private void DrawFront(float dt)
        {
            front += dt;
            // Once ReverseFront.Seconds pass, the front returns to -1 and the ring stops drawing.
            if (front >= ReverseFront.Seconds) { front = -1f; return; }
            // Clamped to baseRadius, so the ring starts at the base's rim instead of inside it.
            float r = Mathf.Max(baseRadius, ReverseFront.Radius(reach, front));
            float cell = cells.Cell * 2f;
            // The ring is clipped to the sim's bounds. Without settings, the huge rect leaves it
            // effectively unclipped.
            var clip = Sim != null && Sim.Settings != null
                ? Rect.MinMaxRect(Sim.Settings.BoundsMin.x, Sim.Settings.BoundsMin.y, Sim.Settings.BoundsMax.x, Sim.Settings.BoundsMax.y)
                : new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
            var c = FrontTone;
            // Alpha falls linearly from 1 to 0 over the front's life; halfway through it is 0.5.
            c.a = 1f - front / ReverseFront.Seconds;
            scratch.Clear();
            // The ring runs from r - cell to r. Its cell is twice the mesh's cell, so the ring is
            // one of these cells wide.
            PixelMesh.Ring(baseCentre, r - cell, r, cell, clip, scratch);
            foreach (var p in scratch) cells.Quad(PixelMesh.CellCentre(p, cell), c, 2);
        }

        private void OnDestroy()
        {
            rings?.Free();
            // Handlers are only removed when a controller was subscribed in Attach.
            if (controller == null) return;
            controller.Thrown -= OnThrown;
            controller.Landed -= OnLanded;
            controller.Struck -= OnStruck;
            controller.Iced -= OnIced;
            controller.Reversed -= OnReversed;
        }

        /// <summary>
        /// Classes rather than structs, so LateUpdate can age a record in place through a local
        /// reference.
        /// </summary>
        private sealed class Fall
        {
            public Vector2 at;
            public float radius, seconds, t;
        }

        private sealed class Bolt
        {
            public readonly List<Vector2> points = new();
            public float t;
        }

        private sealed class Ice
        {
            public Vector2 a, b;
            public float melt, t;
        }
    }
}
