using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    /// <summary>
    /// Runs a level's pinned whirlpools against the sim: each opens on its rift once the rift has
    /// poured for its atSecond, drifts down the river as the water does, and is gone when its HP
    /// is shot away or it reaches the base, where the drops it still holds hit all at once.
    /// </summary>
    public sealed class WhirlpoolDirector
    {
        public struct Entry
        {
            public int zone, strip;
            public float atSecond, hp;
            public Vector2 at;
            public float ring;
        }

        /// <summary>The water's own motion: the pull, the top speed down it and how fast an excess eases off.</summary>
        public struct Pace
        {
            public float gravity, topSpeed, topEase;
        }

        public interface ISim
        {
            float StripClock(int strip);
            bool ZoneSpent(int zone);
            float DropHp(int zone);
            bool Spawn(int slot, Vector2 at, float realHp);
            void Set(int slot, Vector2 at, Vector2 vel, float r);
            void Release(int slot);
            float Damage(int slot);
            float WaterPace(int zone);
        }

        public enum State { Waiting, Live, Gone }

        /// <summary>
        /// State only moves forward, from Waiting to Live to Gone. Slot is -1 whenever the trap
        /// isn't Live.
        /// </summary>
        public sealed class Trap
        {
            public Entry Entry { get; internal set; }
            public State State { get; internal set; }
            public int Slot { get; internal set; } = -1;
            public Vector2 At { get; internal set; }
            public Vector2 Velocity { get; internal set; }
            public float Damage { get; internal set; }
            /// <summary>
            /// An entry with no HP shows as empty rather than dividing by zero.
            /// </summary>
            public float HpLeft => Entry.hp > 0f ? Mathf.Clamp01(1f - Damage / Entry.hp) : 0f;
        }

        readonly ISim sim;
        readonly List<Trap> traps = new List<Trap>();

        /// <summary>True where a point is dry ground, which a whirlpool never drifts onto.</summary>
        public Func<Vector2, bool> Land { get; set; }
        public IReadOnlyList<Trap> Traps => traps;
        /// <summary>Whirlpools that reached the base.</summary>
        public int BaseHits { get; private set; }

        /// <summary>True while any whirlpool is out or still to open.</summary>
        public bool Holding
        {
            get
            {
                foreach (Trap t in traps) if (t.State != State.Gone) return true;
                return false;
            }
        }

        public WhirlpoolDirector(ISim sim, List<Entry> entries)
        {
            this.sim = sim;
            foreach (Entry e in entries) traps.Add(new Trap { Entry = e, At = e.at });
        }

        /// <summary>
        /// Open and Step are exclusive per trap per tick, so a whirlpool that opens this tick first
        /// moves on the next.
        /// </summary>
        public void Tick(float dt, RiverPull river, Pace pace, BaseHealth baseHp)
        {
            foreach (Trap t in traps)
            {
                if (t.State == State.Waiting) Open(t);
                else if (t.State == State.Live) Step(t, dt, river, pace, baseHp);
            }
        }

        void Open(Trap t)
        {
            // Before its time comes, a spent rift ends the wait. Once the time is reached, only a
            // free slot matters.
            if (sim.StripClock(t.Entry.strip) < t.Entry.atSecond)
            {
                if (sim.ZoneSpent(t.Entry.zone)) t.State = State.Gone;   // its rift ran dry first
                return;
            }
            int slot = FreeSlot();
            if (slot < 0 || !sim.Spawn(slot, t.At, t.Entry.hp)) return;   // no slot yet: again next tick
            t.Slot = slot;
            t.State = State.Live;
            sim.Set(slot, t.At, t.Velocity, t.Entry.ring);
        }

        void Step(Trap t, float dt, RiverPull river, Pace pace, BaseHealth baseHp)
        {
            // The sim's figure is the slot's running total, not a per-tick amount.
            t.Damage = sim.Damage(t.Slot);
            if (t.Damage >= t.Entry.hp) { Drop(t); return; }
            if (river != null)
            {
                int cell = river.CellOf(t.At);
                // The base check comes before any move: being within its own ring of the base
                // counts as arriving.
                if (river.Distance[cell] <= t.Entry.ring) { Hit(t, baseHp); return; }
                Vector2 aim = river.Target[cell] - t.At, vel = t.Velocity;
                if (aim.sqrMagnitude > 1e-6f)
                {
                    // As a drop: the pull speeds it up; over the top speed, the downhill part eases back.
                    Vector2 dir = aim.normalized;
                    vel += dir * pace.gravity * dt;
                    float top = pace.topSpeed * sim.WaterPace(t.Entry.zone), down = Vector2.Dot(vel, dir);
                    // Only the excess along the heading eases, by 1 - e^(-topEase*dt) of it, so
                    // the result doesn't depend on frame rate. For example, topEase 2 with dt 0.5
                    // removes about 63%. Sideways speed is kept, and a top of 0 or less applies no
                    // cap.
                    if (top > 0f && down > top) vel -= dir * (down - top) * (1f - Mathf.Exp(-pace.topEase * dt));
                }
                Vector2 next = t.At + vel * dt;
                // With no Land set, nothing blocks the move.
                if (Land != null && Land(next))
                {
                    // A bank in the way: it goes on down the river's own heading, sliding along what it can't cross.
                    vel = river.Direction[cell] * vel.magnitude;
                    if (Land(next = t.At + vel * dt))
                    {
                        // This tries dropping one axis at a time, keeping x motion first. If every
                        // try lands on dry ground, it stays put with no velocity.
                        if (!Land(next = t.At + new Vector2(vel.x, 0f) * dt)) vel.y = 0f;
                        else if (!Land(next = t.At + new Vector2(0f, vel.y) * dt)) vel.x = 0f;
                        else { vel = Vector2.zero; next = t.At; }
                    }
                }
                t.At = next;
                t.Velocity = vel;
            }
            // This still runs with no river, so the slot keeps its place and ring.
            sim.Set(t.Slot, t.At, t.Velocity, t.Entry.ring);
        }

        // The drops it still holds hit the base together.
        void Hit(Trap t, BaseHealth baseHp)
        {
            float dropHp = sim.DropHp(t.Entry.zone);
            if (baseHp != null && dropHp > 0f)
                baseHp.TakeHit(Mathf.Max(0f, t.Entry.hp - t.Damage) / dropHp * baseHp.DamagePerParticle);
            // This is counted even with no BaseHealth or drop HP to hit with.
            BaseHits++;
            Drop(t);
        }

        void Drop(Trap t)
        {
            sim.Release(t.Slot);
            t.Slot = -1;
            t.State = State.Gone;
        }

        int FreeSlot()
        {
            // Returns the lowest slot below FluidSim.MaxWhirlpools that no Live trap holds, or -1
            // when all are taken.
            for (int s = 0; s < FluidSim.MaxWhirlpools; s++)
            {
                bool taken = false;
                foreach (Trap t in traps) taken |= t.State == State.Live && t.Slot == s;
                if (!taken) return s;
            }
            return -1;
        }

        /// <summary>Releases every whirlpool and opens no more.</summary>
        public void Clear()
        {
            foreach (Trap t in traps)
            {
                if (t.State == State.Live) Drop(t);
                // Gone keeps Tick from opening any still-waiting whirlpool later.
                t.State = State.Gone;
            }
        }
    }
}
