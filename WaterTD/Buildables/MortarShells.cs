using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Buildables {
    /// <summary>The rounds in the air and the submunitions they open into. <see cref="Step"/>
    /// lands whatever has come. A shell with no wait is one already in flight.</summary>
    public sealed class MortarShells {
        public readonly List<Shell> Flying = new List<Shell>();
        public readonly List<Bomblet> Pending = new List<Bomblet>();

        public int Count => Flying.Count + Pending.Count;

        public void Launch(Shell s) {
            Flying.Add(s);
            // A shell placed with no wait reports its throw here; one with a wait reports it from
            // Step when the wait runs out, so each shell raises Thrown once.
            if (s.InTheAir) Thrown?.Invoke(s.from);
        }

        /// <summary>Drop the rounds this owner has placed but not yet thrown. Rounds already in
        /// the air stand.</summary>
        public int DropUnthrown(uint owner) {
            // Owner 0 drops nothing and leaves every shell in place.
            if (owner == 0) return 0;
            int dropped = 0;
            // Walking backwards lets RemoveAt run without skipping the shell that slides into the
            // freed slot.
            for (int i = Flying.Count - 1; i >= 0; i--)
                if (Flying[i].owner == owner && !Flying[i].InTheAir) { Flying.RemoveAt(i); dropped++; }
            return dropped;
        }

        public void Clear() { Flying.Clear(); Pending.Clear(); }

        /// <summary>Advance the waits and land whatever is due: pending submunitions first, then
        /// the shells. <see cref="MortarShells.Shell.credit"/> rides along to land.</summary>
        // land carries (impact, blast radius, damage, credit).
        public void Step(float dt, System.Random rng,
                         Action<Vector2, float, float, uint> land) {
            // A negative step is treated as zero, so waits and ages never run backwards.
            if (dt < 0) dt = 0;
            // Pending goes first, so bomblets that a landing shell adds to Pending later in this
            // call are not advanced a second time. Their lateness has already been taken off in
            // Land.
            for (int i = Pending.Count - 1; i >= 0; i--) {
                // Bomblet is a struct, so the changed copy must be written back or the new wait is
                // lost.
                var b = Pending[i];
                b.wait -= dt;
                if (b.wait <= 0) {
                    Pending.RemoveAt(i);
                    land?.Invoke(b.at, b.radius, b.damage, b.credit);
                } else Pending[i] = b;
            }
            for (int i = Flying.Count - 1; i >= 0; i--) {
                var s = Flying[i];
                // The step is split: the wait spends its share first and only the rest ages the
                // flight. With wait 0.1 and dt 0.25, the shell is thrown and ages 0.15.
                float left = dt;
                if (s.wait > 0) {
                    float spent = Mathf.Min(s.wait, left);
                    s.wait -= spent;
                    left -= spent;
                    // This fires only in the step where the wait reaches zero, never again for the
                    // same shell.
                    if (s.wait <= 0) Thrown?.Invoke(s.from);
                }
                if (s.wait <= 0) s.age += left;
                if (s.wait <= 0 && s.age >= s.flight) {
                    Flying.RemoveAt(i);
                    // The overshoot past the flight time is passed on as lateness. With flight 2
                    // and age 2.1, a bomblet with wait 0.05 lands now, and one with wait 0.3 pends
                    // with 0.2 left.
                    Land(s, s.age - s.flight, rng, land);
                } else Flying[i] = s;
            }
        }

        /// <summary>
        /// This overload passes the same landings but drops the credit.
        /// </summary>
        public void Step(float dt, System.Random rng, Action<Vector2, float, float> land)
            => Step(dt, rng,
                    land == null ? null : new Action<Vector2, float, float, uint>((at, r, d, o) => land(at, r, d)));

        /// <summary>
        /// This buffer is reused by every cluster landing and cleared before each fill.
        /// </summary>
        readonly List<Bomblet> burst = new List<Bomblet>(5);
        /// <summary>A plain shell lands whole; a cluster shell opens into submunitions, and those
        /// whose wait <paramref name="late"/> has already spent land at once.</summary>
        void Land(Shell s, float late, System.Random rng, Action<Vector2, float, float, uint> land) {
            if (!s.cluster) {
                land?.Invoke(s.to, s.radius, s.damage, s.credit);
                return;
            }
            burst.Clear();
            Buildable.ClusterBomblets(s.to, s.damage, s.radius, rng, burst,
                                      BuildableSystem.Ranks.clusterBomblets);
            for (int i = 0; i < burst.Count; i++) {
                // Every bomblet carries the shell's credit.
                var b = burst[i];
                b.credit = s.credit;
                b.wait -= late;
                if (b.wait <= 0) land?.Invoke(b.at, b.radius, b.damage, b.credit);
                else Pending.Add(b);
            }
        }

        public struct Shell {
            public Vector2 from, to;
            public float wait;    // still waiting to be thrown
            public float age;     // time in the air since the throw
            public float flight;
            public float peak;
            public float damage, radius;
            public bool cluster;
            public uint owner;
            public uint credit;
            /// <summary>
            /// U is flight progress from 0 to 1. A zero or negative flight time reads as already
            /// landed.
            /// </summary>
            public float U => flight <= 0 ? 1 : Mathf.Clamp01(age / flight);
            public bool InTheAir => wait <= 0;
        }

        /// <summary>Raised with a shell's launch point when it is thrown.</summary>
        public Action<Vector2> Thrown;
        public struct Bomblet {
            public Vector2 at;
            public float wait;
            public float damage, radius;
            public uint credit;
        }
    }
}
