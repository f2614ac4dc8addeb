using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Buildables;
using WaterTD.Fluid;
using WaterTD.Localization;
using Xunit;
using Object = UnityEngine.Object;

namespace WaterTD.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel; these share BuildableSystem's static
    /// registry and the engine.
    /// </summary>
    [Collection("engine")]
    public class BuildControllerTests : IDisposable
    {
        sealed class Policy : IBuildPolicy
        {
            public bool Editing = true;
            public int Cap = int.MaxValue;
            public int Stamps = 10;
            public bool EditingAllowed => Editing;
            public int KindCap(BuildableKind kind) => Cap;
            public bool SpecUnlocked(SpecKind spec) => true;
            public int ReinforceStampsLeft => Stamps;
            /// <summary>
            /// Refuses once none are left rather than going negative; RefundStamp gives one back
            /// unchecked.
            /// </summary>
            public bool TrySpendStamp() { if (Stamps <= 0) return false; Stamps--; return true; }
            public void RefundStamp() => Stamps++;
        }

        readonly Policy policy = new Policy();
        readonly BuildController controller;
        readonly List<string> refused = new List<string>();

        public BuildControllerTests()
        {
            // BuildableSystem is static, so each test starts and ends with no buildables and a
            // fresh registration count.
            Clear();
            controller = new GameObject("Build").AddComponent<BuildController>();
            controller.Refused += r => refused.Add(r);
        }

        public void Dispose()
        {
            Clear();
            Object.DestroyImmediate(controller.gameObject);
        }

        static void Clear()
        {
            // Iterates a copy because destroying a buildable takes it off Active. The bool check
            // skips ones Unity has already destroyed.
            foreach (var b in new List<Buildable>(BuildableSystem.Active))
                if (b) Object.DestroyImmediate(b.gameObject);
            BuildableSystem.ResetEverRegistered();
        }

        public static BuildableDefinition Def(BuildableKind kind, float footprint = 1f, float core = 0f)
        {
            var d = ScriptableObject.CreateInstance<BuildableDefinition>();
            d.kind = kind;
            d.footprintRadius = footprint;
            d.stats.coreRadius = core;
            d.stats.radius = 3f;
            return d;
        }

        // The bar drag is the public click path: SetPlace, then the flow's click at the drop point.
        bool Place(BuildableDefinition def, Vector2 at) => controller.BeginDragFrom(def) && controller.EndDrag(at, false);

        [Fact]
        public void PlacementIsRefusedWhereTheRulesSayNo()
        {
            var tesla = Def(BuildableKind.Tesla);
            var hole = Def(BuildableKind.BlackHole, 0.25f, 2f);
            controller.Configure(null, policy, new[] { tesla, hole });

            Assert.True(Place(tesla, Vector2.zero));
            // Two footprints of radius 1 need their centres at least 2 apart, and 1.5 is too
            // close.
            Assert.False(Place(tesla, new Vector2(1.5f, 0f)));                    // footprints overlap
            Assert.Equal(Loc.T("build.too_close.tesla"), refused[^1]);

            Assert.True(Place(hole, new Vector2(20f, 0f)));
            // The hole's footprint is 0.25 and the tesla's 1, so 1.6 apart clears the footprints
            // (1.6 > 1.25). The tesla's centre still sits inside the core radius of 2.
            Assert.False(Place(tesla, new Vector2(21.6f, 0f)));                   // clear of its footprint, inside its core
            Assert.Equal(Loc.T("build.too_close.blackhole"), refused[^1]);
            // 2.5 from the hole's centre is past the core radius of 2, so this placement goes
            // through.
            Assert.True(Place(tesla, new Vector2(22.5f, 0f)));                    // out of the core

            policy.Cap = 2;                                                       // two teslas stand: at the cap
            Assert.False(Place(tesla, new Vector2(40f, 0f)));
            // A refusal at the kind's cap still raises Refused, but with an empty reason.
            Assert.Equal("", refused[^1]);

            policy.Cap = int.MaxValue;
            controller.Specialist = true;                                         // another kind stands
            Assert.False(Place(Def(BuildableKind.Fan), new Vector2(40f, 0f)));
            // In specialist mode only the kind already standing may be built, so the fan is
            // refused with the tesla's message.
            Assert.Equal(BuildRules.SpecialistRefusal(BuildableKind.Tesla), refused[^1]);

            controller.Specialist = false;
            controller.Guide = new BuildGuide();                                  // the briefing allows one turret
            // CanPlaceAt only asks and places nothing, so the tesla count stays at 2.
            Assert.False(controller.CanPlaceAt(tesla, new Vector2(40f, 0f)));
            Assert.Equal(2, controller.PlacedOf(BuildableKind.Tesla));
        }

        [Fact]
        public void APlacedTurretTakesItsSlotAndSellingFreesIt()
        {
            var hole = Def(BuildableKind.BlackHole, 0.5f, 1f);
            controller.Configure(null, policy, new[] { hole });
            Buildable placed = null, sold = null;
            controller.Placed += b => placed = b;
            controller.Selling += b => sold = b;

            Assert.True(Place(hole, new Vector2(3f, 4f)));
            Assert.NotNull(placed);
            Assert.Same(hole, placed.Definition);
            Assert.Equal(new Vector3(3f, 4f, 0f), placed.transform.position);
            Assert.Equal(1, BuildableSystem.SlotsUsed);
            Assert.Equal(1, BuildableSystem.EverRegistered);
            // Every placed turret must carry a nonzero source id.
            Assert.NotEqual(0u, placed.SourceId);

            controller.Sell(placed);
            Engine.Frame();                                                       // Destroy lands at the frame's end
            Assert.Same(placed, sold);
            Assert.Equal(0, BuildableSystem.SlotsUsed);
            // Selling drops the turret from the registration count as well as freeing its slot.
            Assert.Equal(0, BuildableSystem.EverRegistered);
            Assert.Equal(0, controller.PlacedOf(BuildableKind.BlackHole));
        }

        [Fact]
        public void StampsLaidAfterAWaveCanStillBeRemoved()
        {
            controller.Configure(null, policy, new BuildableDefinition[0]);
            Assert.True(controller.StampAt(Vector2.zero, true));

            policy.Editing = false;                                               // a wave: the controller only inspects
            Engine.Frame();
            policy.Editing = true;

            Assert.True(controller.StampAt(new Vector2(5f, 0f), true));
            // Only stamps laid since the last wave can be taken back, and this one was laid before
            // it.
            Assert.False(controller.RemoveStampAt(Vector2.zero));                 // its undo went with the wave
            Assert.True(controller.RemoveStampAt(new Vector2(5f, 0f)));
            Assert.Equal(new List<Vector2> { Vector2.zero }, controller.StampSnapshot());
            // The policy starts with ten stamps. Each of the two stamps spends one (10 to 8), and
            // removing the second refunds one, leaving 9.
            Assert.Equal(9, policy.Stamps);
        }
    }

    [Collection("engine")]
    public class TurretRuleTests
    {
        [Fact]
        public void SpecialisationsTradeTheirStats()
        {
            var s = new BuildableDefinition.Stats { roundDamage = 10f, reach = 10f, emitRate = 3f, dps = 20f, blastDamage = 50f, radius = 4f };
            var shotgun = Buildable.SpecStats(s, SpecKind.Shotgun);
            // Shotgun halves round damage (10 to 5) and cuts reach to 0.6 of itself (10 to 6).
            Assert.Equal(5f, shotgun.roundDamage);
            Assert.Equal(6f, shotgun.reach, 4);
            var fork = Buildable.SpecStats(s, SpecKind.TeslaChain);
            // Tesla chain turns dps 20 into 7 and emit rate 3 into 2. Jolt halves the emit rate to
            // 1.5.
            Assert.Equal(7f, fork.dps, 4);
            Assert.Equal(2f, fork.emitRate, 4);
            Assert.Equal(1.5f, Buildable.SpecStats(s, SpecKind.TeslaJolt).emitRate);
            // Cluster keeps 0.7 of the blast damage (50 to 35). Barrage keeps 0.6 (50 to 30) and
            // halves the emit rate.
            Assert.Equal(35f, Buildable.SpecStats(s, SpecKind.MortarCluster).blastDamage, 4);
            Assert.Equal(30f, Buildable.SpecStats(s, SpecKind.MortarBarrage).blastDamage, 4);
            Assert.Equal(1.5f, Buildable.SpecStats(s, SpecKind.MortarBarrage).emitRate);
            Assert.Equal(s, Buildable.SpecStats(s, SpecKind.None));
            // A damage of 10 spread over 2.5 gives 4 per bolt.
            Assert.Equal(4f, Buildable.BoltDamage(10f, 2.5f));

            // The Event Horizon scales a hole's core by the rank; other kinds stand on no core.
            var hole = BuildControllerTests.Def(BuildableKind.BlackHole, 0.5f, 1.5f);
            Assert.Equal(1.5f, Buildable.CoreRadiusOf(hole, SpecKind.Supernova));
            Assert.Equal(1.5f * SpecRanks.Bare.horizonScale, Buildable.CoreRadiusOf(hole, SpecKind.EventHorizon));
            Assert.Equal(0f, Buildable.CoreRadiusOf(BuildControllerTests.Def(BuildableKind.Tesla, 1f, 1.5f), SpecKind.None));
        }

        [Fact]
        public void OverloadHeatsInWaterCoolsOutOfItAndVents()
        {
            float heat = 0f, vent = 0f, seconds = 5f;
            // Each half second in water adds half a second of heat, so fifteen steps give 7.5. A
            // second out of water takes a full second off.
            for (int i = 0; i < 15; i++) Assert.False(Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, true, 0.5f));
            Assert.Equal(7.5f, heat);
            Assert.False(Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, false, 1f));
            Assert.Equal(6.5f, heat);
            Assert.False(Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, true, 1f));
            // Reaching full heat returns true once and zeroes heat and seconds. It also starts a
            // vent of OverloadVentSeconds.
            Assert.True(Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, true, 0.5f));   // full heat
            Assert.Equal((0f, Buildable.OverloadVentSeconds, 0f), (heat, vent, seconds));
            // A vent step spends its time counting the vent down and adds no heat.
            Assert.False(Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, true, 2f));    // venting: no heat
            Assert.Equal((0f, 1f), (heat, vent));
            // The step that ends the vent adds no heat either; the next full second adds one.
            Assert.False(Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, true, 1f));
            Assert.False(Buildable.StepOverloadHeat(ref heat, ref vent, ref seconds, true, 1f));
            Assert.Equal((1f, 0f), (heat, vent));                                                   // heating again

            // The swell runs from 1 at no heat up to the given maximum at full heat, and never
            // goes past it.
            Assert.Equal(1f, Buildable.OverloadSwell(0f, 2f));
            Assert.Equal(1.5f, Buildable.OverloadSwell(Buildable.OverloadHeatSeconds / 2f, 2f));
            Assert.Equal(2f, Buildable.OverloadSwell(99f, 2f));
        }

        [Fact]
        public void MortarShellsLandInsideTheRingAndScatterWithRange()
        {
            // Sized to the most landings PullLandings may write, whatever the rank.
            var into = new (float, float)[SpecRanks.MaxBarrageShells];
            // The miss grows from 0 at the dead zone's edge to 1 at the reach: (6 − 2) / (10 − 2)
            // = 0.5.
            Assert.Equal(1, Buildable.PullLandings(6f, 2f, 10f, 1f, false, into));
            Assert.Equal((6f, 0.5f), into[0]);
            Buildable.PullLandings(0.5f, 2f, 10f, 1f, false, into);
            Assert.Equal((2f, 0f), into[0]);                                      // pulled out of the dead zone, no miss
            Buildable.PullLandings(40f, 2f, 10f, 1f, false, into);
            Assert.Equal((10f, 1f), into[0]);                                     // pulled in to the reach, full miss

            int n = Buildable.PullLandings(10f, 2f, 10f, 1f, true, into);
            Assert.Equal(SpecRanks.Bare.barrageShells, n);
            Assert.Equal(10f, into[0].Item1);
            for (int i = 1; i < n; i++)                                           // the barrage walks back toward the mortar
            {
                Assert.True(into[i].Item1 < into[i - 1].Item1 && into[i].Item1 > 2f);
                Assert.True(into[i].Item2 < into[i - 1].Item2);
            }
        }

        [Fact]
        public void AClusterShellOpensIntoCreditedBombletsAroundItsImpact()
        {
            var shells = new MortarShells();
            var landed = new List<(Vector2 at, float radius, float damage, uint credit)>();
            var rng = new System.Random(3);
            shells.Launch(new MortarShells.Shell { from = Vector2.zero, to = new Vector2(10f, 0f), flight = 1f, damage = 9f, radius = 2f, cluster = true, owner = 4, credit = 7 });
            shells.Launch(new MortarShells.Shell { from = Vector2.zero, to = new Vector2(8f, 0f), wait = 0.5f, flight = 1f, owner = 4 });
            shells.Step(0.2f, rng, (at, r, d, c) => landed.Add((at, r, d, c)));
            // DropUnthrown removes only the owner's shells still waiting to leave, and counts
            // them. The first shell is already in flight, so it stays.
            Assert.Equal(1, shells.DropUnthrown(4));                              // the waiting shell; the other flies on
            shells.Step(0.9f, rng, (at, r, d, c) => landed.Add((at, r, d, c)));
            shells.Step(1f, rng, (at, r, d, c) => landed.Add((at, r, d, c)));

            // The cluster shell lands after its 1 s flight and opens. Every bomblet carries the
            // shell's damage and credit, and no blast reaches past ClusterReach of the shell's
            // radius.
            Assert.Equal(BuildableSystem.Ranks.clusterBomblets, landed.Count);
            Assert.Equal(0, shells.Count);
            foreach (var b in landed)
            {
                Assert.Equal((9f, 7u), (b.damage, b.credit));
                Assert.True(Vector2.Distance(b.at, new Vector2(10f, 0f)) + b.radius <= Buildable.ClusterReach(2f) + 1e-4f);
            }
        }

        [Fact]
        public void ATeslaStrikesTheBiggestPoolThenBouncesToUnstruckCells()
        {
            var dims = new Vector2Int(12, 1);
            var counts = new uint[12];
            counts[1] = 1; counts[2] = 5; counts[3] = 2; counts[4] = 2; counts[5] = 9; counts[9] = 30;
            Vector2 coil = new Vector2(0.3f, 0.5f);                               // range 3: cells 0..2; a hop: 1.5

            // Range 3 from the coil takes in cells 0 to 2, so the strike lands on cell 2 (5). Each
            // hop then goes to the fullest unstruck cell within 1.5: cell 3, then 4, then 5. Cell
            // 9's 30 is never in reach.
            var chains = TeslaBolt.Plan(counts, dims, 1f, Vector2.zero, coil, 3f, 3, 1);
            Assert.Single(chains);                                                // the fullest cell of the pool, then the densest in a hop
            Assert.Equal(new[] { 2.5f, 3.5f, 4.5f, 5.5f }, chains[0].hits.ConvertAll(h => h.x));

            var forked = TeslaBolt.Plan(counts, dims, 1f, Vector2.zero, coil, 3f, 3, 2);
            Assert.Equal(2, forked.Count);
            // The second fork shares the strike at 2.5 and hops to cell 1. Cell 0 is dry and cell
            // 2 already struck, so the fork ends there.
            Assert.Equal(new[] { 2.5f, 1.5f }, forked[1].hits.ConvertAll(h => h.x));   // shares the first strike, takes what is left
            Assert.Equal(4, forked[0].hits.Count);

            // With no hops and base distance taken as x, the strike is the wet cell in range
            // lowest in x. Cell 0 is dry, so cell 1 is hit.
            var toBase = TeslaBolt.Plan(counts, dims, 1f, Vector2.zero, coil, 3f, 0, 1, TeslaTarget.NearestBase, p => p.x);
            Assert.Equal(new[] { 1.5f }, toBase[0].hits.ConvertAll(h => h.x));   // the water nearest the base, in range
            Assert.Empty(TeslaBolt.Plan(new uint[12], dims, 1f, Vector2.zero, coil, 3f, 3, 1));
            Assert.Equal(2.5f, TeslaBolt.Damage(10f, 2, 0.5f));
        }
    }

    [Collection("engine")]
    public class KillCreditTests
    {
        /// <summary>
        /// Stands in for the sim's per-seat counters; raising Generation says they started over
        /// from zero.
        /// </summary>
        sealed class Counters : ICreditCounters
        {
            public int Generation;
            public readonly uint[] Kills = new uint[64];
            public readonly ulong[] Units = new ulong[64];
            public int CounterGeneration => Generation;
            public uint CreditKillsRaw(uint id) => Kills[id];
            public ulong CreditDamageUnits(uint id) => Units[id];
        }

        [Fact]
        public void EachTurretIsCreditedFromItsSeatOnlyForWhatItsSeatCountedWhileItHeldIt()
        {
            var counters = new Counters();
            var seats = new CreditSeats { Counters = counters };
            var owners = new object[CreditSeats.SeatCount];
            for (int i = 0; i < owners.Length; i++) owners[i] = new object();
            uint first = seats.Seat(owners[0], BuildableKind.Auto, SpecKind.None);
            Assert.Equal(first, seats.Seat(owners[0], BuildableKind.Auto, SpecKind.None));
            // A kind that kills nothing gets seat 0 rather than a real seat.
            Assert.Equal(0u, seats.Seat(new object(), BuildableKind.Fan, SpecKind.None));   // a fan kills nothing
            // Fills every remaining seat, so the next owner must reuse a released one.
            for (int i = 1; i < owners.Length; i++) seats.Seat(owners[i], BuildableKind.Auto, SpecKind.Cannon);

            counters.Kills[first] = 5; counters.Units[first] = 2048;
            // Damage units read at 1024 to one, so 2048 units is 2.
            Assert.Equal((5L, 2d), seats.Of(owners[0]));
            seats.Release(owners[0]);
            var next = new object();
            Assert.Equal(first, seats.Seat(next, BuildableKind.Auto, SpecKind.None));        // the only free seat
            counters.Kills[first] = 8;
            Assert.Equal((3L, 0d), seats.Of(next));                               // counted from its own start
            Assert.Equal(8L, seats.OfKind(BuildableKind.Auto).Kills);              // the first owner's 5 stand
            var late = new object();                                              // no seat left: shares one of its kind
            Assert.Equal(first, seats.Seat(late, BuildableKind.Auto, SpecKind.None));
            Assert.Contains(("Auto", 8L, 2d), seats.ByKey());

            counters.Generation++;                                                // the sim's counters started over
            counters.Kills[first] = 2; counters.Units[first] = 0;
            // Once the generation changes, each seat reads its raw counter again: 2 kills and no
            // damage.
            Assert.Equal((2L, 0d), seats.Of(next));
            Assert.Equal(2L, seats.OfKind(BuildableKind.Auto).Kills);             // the gone owner's tally went with them
        }

        [Fact]
        public void ATurretKeepsItsSeatUntilItIsDestroyed()
        {
            var b = new GameObject("Auto").AddComponent<Buildable>();
            b.Init(BuildControllerTests.Def(BuildableKind.Auto));
            b.Specialisation = SpecKind.Cannon;
            // The seat is taken on the first ask, and the same one is returned after.
            uint seat = KillCredit.Of(b);
            Assert.NotEqual(KillCredit.Unknown, seat);
            Assert.Equal(seat, KillCredit.Of(b));
            Assert.Equal("Auto_Cannon", KillCredit.KeyOf(b));
            Assert.Contains(b, BuildableSystem.Active);
            // Destroying the turret takes it off Active and gives up its seat, so its tally reads
            // zero.
            Object.DestroyImmediate(b.gameObject);
            Assert.DoesNotContain(b, BuildableSystem.Active);
            Assert.Equal((0L, 0d), KillCredit.Seats.Of(b));
            Assert.Equal(KillCredit.Unknown, KillCredit.Of(null));
        }
    }
}
