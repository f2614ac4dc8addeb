/*
 * Seats are numbered ids 1 to 60 that tie owner objects to per-id kill and damage counters read
 * from an ICreditCounters source. Seat records baseline counts on assignment, Of/OfKind/ByKey
 * report counts above that baseline, and Release returns the id to a FIFO queue for reuse. When
 * every seat is taken, a new owner shares an open record of the same kind instead. Sync must run
 * before reads: when the counter source's generation changes, released records are dropped and all
 * baselines reset to zero.
 */
using System.Collections.Generic;
using WaterTD.Fluid;

namespace WaterTD.Buildables
{    public sealed class CreditSeats
    {
        public const int SeatCount = 60;
        private ICreditCounters counters;
        private int seenGeneration;
        /// <summary>
        /// Owners currently holding their own seat; sharing maps seatless owners to the record they
        /// borrow.
        /// </summary>
        private readonly Dictionary<object, Record> open = new Dictionary<object, Record>();
        private readonly Dictionary<object, Record> sharing = new Dictionary<object, Record>();
        /// <summary>
        /// Every record still reported, including released and frozen ones, so totals keep past
        /// owners' credit.
        /// </summary>
        private readonly List<Record> all = new List<Record>();
        /// <summary>
        /// Indexed directly by seat id; slot 0 is never used because ids start at 1.
        /// </summary>
        private readonly Record[] bySeat = new Record[SeatCount + 1];
        private readonly Queue<uint> free = new Queue<uint>();

        public CreditSeats()
        {
            Clear();
        }

        public ICreditCounters Counters
        {
            get { return counters; }
            set
            {
                counters = value;
                // Adopting the new source's current generation stops the next Sync from wiping
                // baselines just taken against it.
                seenGeneration = value != null ? value.CounterGeneration : 0;
            }
        }

        public static bool CountsKind(BuildableKind k)
        {
            return k != BuildableKind.Fan;
        }

        public void Clear()
        {
            open.Clear();
            sharing.Clear();
            all.Clear();
            System.Array.Clear(bySeat, 0, bySeat.Length);
            free.Clear();
            for (uint i = 1; i <= SeatCount; i++) free.Enqueue(i);
            seenGeneration = counters != null ? counters.CounterGeneration : 0;
        }

        public uint Seat(object owner, BuildableKind kind, SpecKind spec)
        {
            // Seat 0 means no credit: null owners, Fan and owners that found nothing to share.
            if (owner == null || !CountsKind(kind)) return 0;
            Sync();
            Record r;
            if (open.TryGetValue(owner, out r))
            {
                r.kind = kind;
                r.spec = spec;
                return r.seat;
            }

            if (free.Count == 0)
            {
                Record proxy;
                if (sharing.TryGetValue(owner, out proxy) && proxy.owner != null && proxy.kind == kind)
                    return proxy.seat;
                proxy = null;
                foreach (Record candidate in open.Values)
                {
                    if (candidate.kind != kind) continue;
                    // Takes the first record of the same kind, then switches to one whose spec
                    // also matches and stops there.
                    if (proxy == null || (candidate.spec == spec && proxy.spec != spec)) proxy = candidate;
                    if (proxy.spec == spec) break;
                }
                if (proxy == null)
                {
                    sharing.Remove(owner);
                    return 0;
                }
                sharing[owner] = proxy;
                return proxy.seat;
            }
            // The owner has a seat of its own again, so any borrowed record is dropped.
            sharing.Remove(owner);

            uint id = free.Dequeue();
            Record old = bySeat[id];
            // The seat's previous holder is frozen at the counts reached so far, so the new
            // holder's counting does not add to its total.
            if (old != null && !old.frozen)
            {
                old.frozen = true;
                old.endKills = Kills(id);
                old.endUnits = Units(id);
            }
            // Baselines are the id's current counts: with kills at 40 now, a later reading of 43
            // credits the new owner with 3.
            r = new Record { seat = id, kind = kind, spec = spec, owner = owner,
                baseKills = Kills(id), baseUnits = Units(id) };
            bySeat[id] = r;
            open[owner] = r;
            all.Add(r);
            return r.seat;
        }

        public void Release(object owner)
        {
            if (owner == null) return;
            sharing.Remove(owner);
            Record r;
            if (!open.TryGetValue(owner, out r)) return;
            open.Remove(owner);
            // The record stays in all, so its credit still appears in totals until the next
            // generation change.
            r.owner = null;
            free.Enqueue(r.seat);
        }

        public (long, double) Of(object owner)
        {
            Sync();
            Record r;
            if (owner == null) return (0L, 0d);
            if (open.TryGetValue(owner, out r)) return Value(r);
            Record donor;
            // A borrower reads its donor's full value, and reads nothing once the donor is
            // released.
            return sharing.TryGetValue(owner, out donor) && donor.owner != null
                ? Value(donor) : (0L, 0d);
        }

        public (long Kills, double Damage) OfKind(BuildableKind kind)
        {
            Sync();
            long kills = 0;
            double damage = 0;
            foreach (Record r in all)
            {
                if (r.kind != kind) continue;
                (long k, double d) = Value(r);
                kills += k;
                damage += d;
            }
            return (kills, damage);
        }

        public (long Kills, double Damage) OfAbility(uint creditId)
        {
            // Ability ids are read raw, with no baseline; damage units are 1024 per point.
            return ((long)Kills(creditId), Units(creditId) / 1024d);
        }

        public IEnumerable<(string Key, long Kills, double Damage)> ByKey()
        {
            Sync();
            var keys = new List<string>();
            var sums = new Dictionary<string, (long, double)>();
            foreach (Record r in all)
            {
                string key = KillCredit.KeyOf(r.kind, r.spec);
                (long k, double d) = Value(r);
                if (!sums.TryGetValue(key, out (long, double) s))
                {
                    keys.Add(key);
                    s = (0L, 0d);
                }
                sums[key] = (s.Item1 + k, s.Item2 + d);
            }
            foreach (string key in keys)
            {
                var value = sums[key];
                // Keys whose summed kills and damage are both zero are left out.
                if (value.Item1 > 0 || value.Item2 > 0) yield return (key, value.Item1, value.Item2);
            }
            foreach (uint id in new uint[] { FluidSim.CreditFireball, FluidSim.CreditLightning, FluidSim.CreditUndertow })
            {
                var value = OfAbility(id);
                if (value.Kills > 0 || value.Damage > 0)
                    yield return (KillCredit.Name(id), value.Kills, value.Damage);
            }
        }

        private (long, double) Value(Record r)
        {
            uint kills = r.frozen ? r.endKills : Kills(r.seat);
            ulong units = r.frozen ? r.endUnits : Units(r.seat);
            // A counter below its baseline yields 0 rather than wrapping; damage 5120 units over a
            // 3072 base gives 2048 / 1024 = 2.0.
            ulong fired = kills >= r.baseKills ? kills - r.baseKills : 0;
            double damage = units >= r.baseUnits ? (units - r.baseUnits) / 1024d : 0;
            return ((long)fired, damage);
        }

        private uint Kills(uint id)
        {
            return counters != null ? counters.CreditKillsRaw(id) : 0;
        }

        private ulong Units(uint id)
        {
            return counters != null ? counters.CreditDamageUnits(id) : 0;
        }

        private void Sync()
        {
            if (counters == null) return;
            int generation = counters.CounterGeneration;
            if (generation == seenGeneration) return;
            seenGeneration = generation;
            // New generation means counters restarted, so released records go and the rest count
            // from zero.
            all.RemoveAll(r => r.owner == null);
            System.Array.Clear(bySeat, 0, bySeat.Length);
            foreach (Record r in all)
            {
                r.baseKills = 0;
                r.baseUnits = 0;
                r.frozen = false;
                bySeat[r.seat] = r;
            }
        }

        /// <summary>
        /// Per-holding state: baselines from seat assignment, and end values once frozen by seat
        /// reuse.
        /// </summary>
        private sealed class Record
        {
            public uint seat;
            public BuildableKind kind;
            public SpecKind spec;
            public object owner;
            public bool frozen;
            public uint baseKills;
            public uint endKills;
            public ulong baseUnits;
            public ulong endUnits;
        }
    }
}
