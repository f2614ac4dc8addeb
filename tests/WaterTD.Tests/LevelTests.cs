/*
 * Builds small terrain maps from character rows and checks the level code against them:
 * BasePlacer's base geometry, RiverPull's passable cells, distances, directions, targets and
 * potential, the Whirlpool sizing rules, WhirlpoolDirector driven through a recording fake sim,
 * BaseHealth's hit accounting and the Points formulas. Terrain fills a TerrainLevelAsset, and
 * Build hands its distance field to RiverPull.Builder together with a BasePull made from its
 * material bytes and the Settings from Rules. The director tests reuse the River map and check
 * what the director asks of the sim on each tick.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Game;
using WaterTD.Terrain;
using Xunit;

namespace WaterTD.Tests
{
    public class LevelTests
    {
        // Rows top to bottom: L land, . water, B base, b base material on the water side.
        static TerrainLevelAsset Terrain(Vector2 origin, float texel, params string[] rows)
        {
            // The width is taken from the first row, so every row must be at least that long.
            var t = ScriptableObject.CreateInstance<TerrainLevelAsset>();
            t.width = rows[0].Length;
            t.height = rows.Length;
            t.originWS = origin;
            t.texelSize = texel;
            t.distance = new float[t.width * t.height];
            t.material = new byte[t.width * t.height];
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                {
                    // Rows are written top to bottom but stored bottom to top, so the last string
                    // becomes y = 0; the index is row-major, y * width + x.
                    char c = rows[t.height - 1 - y][x];
                    int i = y * t.width + x;
                    // Water and base-on-water texels get a positive distance of half a texel,
                    // while land and solid base get a negative one; the Land test in the bank test
                    // reads the same sign.
                    t.distance[i] = c == '.' || c == 'b' ? 0.5f * texel : -0.5f * texel;
                    // 'b' shares the base byte with 'B' but counts as water through its distance,
                    // so BasePlacer has to leave it out of the base.
                    t.material[i] = (byte)(c == 'L' ? 1 : c == 'B' || c == 'b' ? 4 : 0);
                }
            return t;
        }

        // A river along y = 2 from the rift at x = 0 to the base at x = 7, a dead-end pocket at
        // (3, 3) and a pond at (0, 0) that reaches nothing.
        static TerrainLevelAsset River() => Terrain(Vector2.zero, 1f,
            "LLLLLLLL",
            "LLL.LLLL",
            ".......B",
            "LLLLLLLB",
            ".LLLLLLL");

        /// <summary>
        /// With texel 1 and origin zero, the single source rect lies inside cell (0, 2), the
        /// river's upstream end on the maps used here.
        /// </summary>
        static RiverPull.Settings Rules(float straight = 0f, float potential = 1f) => new RiverPull.Settings
        {
            straightShare = straight, potentialShare = potential, nearBase = 2f, targetReach = 6f,
            spillCells = 1, potentialSweeps = 400, sources = new[] { new Rect(0.2f, 2.2f, 0.6f, 0.6f) },
        };

        /// <summary>
        /// BasePull is told which material byte marks the base through BasePlacer.BaseMaterial; the
        /// first argument to Build is null.
        /// </summary>
        static RiverPull Build(TerrainLevelAsset t, RiverPull.Settings s) =>
            new RiverPull.Builder().Build(null, t.distance, t.width, t.height, t.texelSize,
                new WaterTD.Fluid.BasePull(t.material, t.width, t.height, t.originWS, t.texelSize, BasePlacer.BaseMaterial), s);

        /// <summary>
        /// The vectors must agree to within 0.001 in length, and a failure message shows both.
        /// </summary>
        static void Near(Vector2 want, Vector2 got) => Assert.True((want - got).magnitude < 1e-3f, $"want {want}, got {got}");

        [Fact]
        public void TheBaseIsTheSolidBaseTexelsAndNothingElse()
        {
            // Solid base texels here are (1,1), (2,1) and (3,0); the 'b' at (0,0) is base paint on
            // water.
            var t = Terrain(new Vector2(10f, 20f), 0.5f,
                "LLLL",
                "LBBL",
                "bLLB");
            // The centroid is the mean of the solid base texel centres, scaled and offset:
            // (1.5,1.5), (2.5,1.5) and (3.5,0.5) average (2.5, 3.5/3), times texel 0.5 plus origin
            // (10, 20).
            Near(new Vector2(10f + 2.5f * 0.5f, 20f + 3.5f / 3f * 0.5f), BasePlacer.BaseCentroid(t));
            // The bounds span texel corners, x from 1 to 4 and y from 0 to 2, which in world space
            // is (10.5, 20) to (12, 21).
            Assert.True(BasePlacer.TryBaseBounds(t, out Vector2 min, out Vector2 max));
            Near(new Vector2(10.5f, 20f), min);
            Near(new Vector2(12f, 21f), max);
            // (10.8, 20.6) lies at (1.6, 1.2) in texels, inside texel (1,1), a solid B.
            Assert.True(BasePlacer.IsBase(t, new Vector2(10.8f, 20.6f)));
            Assert.False(BasePlacer.IsBase(t, new Vector2(10.2f, 20.2f)));   // base paint on water
            Assert.False(BasePlacer.IsBase(t, new Vector2(12.2f, 20.2f)));   // off the map's right edge

            var none = Terrain(new Vector2(-2f, -1f), 1f, "L.", "..");
            Assert.False(BasePlacer.TryBaseBounds(none, out _, out _));
            // Origin (-2,-1) plus half of the 2 by 2 map at texel size 1 gives (-1, 0).
            Near(new Vector2(-1f, 0f), BasePlacer.BaseCentroid(none));   // the map's centre
        }

        [Fact]
        public void TheRiverFlowsDownItsWaterToTheBase()
        {
            var t = River();
            var pull = Build(t, Rules());
            int At(int x, int y) => y * pull.Width + x;

            // The pocket, the pond and row 2 up to x = 6 are water; the base column at x = 7 is
            // not passable.
            var water = new HashSet<int> { At(3, 3), At(0, 0) };
            for (int x = 0; x < 7; x++) water.Add(At(x, 2));
            for (int i = 0; i < pull.Passable.Length; i++) Assert.Equal(water.Contains(i), pull.Passable[i]);
            // PassableCells on its own must give the same mask that Build produced.
            Assert.Equal(pull.Passable, new RiverPull.Builder().PassableCells(t.distance, t.width, t.height, t.texelSize, pull.Grid));

            // Distances count cell steps to the base: (6,2) is one, (0,2) seven, and the pocket
            // (3,3) is one step down to (3,2) plus four, so 5; the pond has no path and stays
            // infinite.
            Assert.Equal(0f, pull.Distance[At(7, 2)]);
            Assert.Equal(1f, pull.Distance[At(6, 2)], 4);
            Assert.Equal(7f, pull.Distance[At(0, 2)], 4);
            Assert.Equal(5f, pull.Distance[At(3, 3)], 4);
            Assert.True(float.IsInfinity(pull.Distance[At(0, 0)]));

            foreach (int x in new[] { 0, 2, 3, 6 }) Near(Vector2.right, pull.Direction[At(x, 2)]);
            Near(Vector2.down, pull.Direction[At(3, 3)]);        // dead water keeps the shortest route
            Near(Vector2.right, pull.Direction[At(2, 1)]);       // the bank spill, one cell out
            // (2,0) is two cells from the river, beyond spillCells = 1, so it gets no direction.
            Assert.Equal(Vector2.zero, pull.Direction[At(2, 0)]);
            // The base cell and the unreachable pond have no direction.
            Assert.Equal(Vector2.zero, pull.Direction[At(7, 2)]);
            Assert.Equal(Vector2.zero, pull.Direction[At(0, 0)]);

            // (6,2) is at distance 1, within nearBase 2, so it aims at the base texel centre
            // rather than a point ahead.
            Near(new Vector2(7.5f, 2.5f), pull.Target[At(6, 2)]);   // near the base: the base itself
            // Further from the base the target is the cell centre plus targetReach along the
            // direction: (2.5,2.5) + 6 × (1,0) = (8.5,2.5).
            Near(new Vector2(8.5f, 2.5f), pull.Target[At(2, 2)]);
            // (7.5,1.5) is the centre of base texel (7,1), the base texel nearest the pond.
            Near(new Vector2(7.5f, 1.5f), pull.Target[At(0, 0)]);   // the straight pull where no river runs
            // A world point maps to the cell it falls in: (2.9,2.1) is in (2,2).
            Assert.Equal(At(2, 2), pull.CellOf(new Vector2(2.9f, 2.1f)));
            // A point off the map clamps to the nearest edge cell, here the top-right cell (7,4).
            Assert.Equal(At(7, 4), pull.CellOf(new Vector2(40f, 40f)));

            // The potential is 1 at the source cell and 0 at the base, and it must fall at every
            // step down row 2.
            Assert.True(pull.PotentialSettled);
            Assert.Equal(1f, pull.Potential[At(0, 2)]);
            Assert.Equal(0f, pull.Potential[At(7, 2)]);
            for (int x = 1; x < 7; x++) Assert.True(pull.Potential[At(x, 2)] < pull.Potential[At(x - 1, 2)]);
        }

        [Fact]
        public void ThePotentialSendsWaterDownTheLongerBranchTooWhereTheShortestRouteTurnsBack()
        {
            // A loop over rows 3 to 5, from x = 1 to x = 8, leaves the main river on row 2 and
            // rejoins it; the base is at x = 10.
            var t = Terrain(Vector2.zero, 1f,
                "LLLLLLLLLLL",
                "L........LL",
                "L.LLLLLL.LL",
                "L.LLLLLL.LL",
                "..........B",
                "LLLLLLLLLLB",
                "LLLLLLLLLLL");
            var split = Build(t, Rules());
            var shortest = Build(t, Rules(potential: 0f));
            // loop is cell (1,4) on the loop's left arm, and river is (4,2) on the main row.
            int loop = 4 * split.Width + 1, river = 2 * split.Width + 4;
            // From (1,4) the shortest route is 11 steps, back down to row 2, against 13 around the
            // loop; only with the potential on does the cell point up the loop.
            Near(Vector2.up, split.Direction[loop]);
            Near(Vector2.down, shortest.Direction[loop]);
            Near(Vector2.right, split.Direction[river]);
            Near(Vector2.right, shortest.Direction[river]);
        }

        [Fact]
        public void TheRulesSteerTheTargetsAndARebuild()
        {
            // With the straight share at 1 and no potential share, no potential array is built and
            // every target is the grid's Nearest entry.
            var straight = Build(River(), Rules(straight: 1f, potential: 0f));
            Assert.Null(straight.Potential);
            for (int i = 0; i < straight.Target.Length; i++) Assert.Equal(straight.Grid.Nearest[i], straight.Target[i]);

            // Same compares the rules: the sources and straightShare count, potentialSweeps does
            // not.
            RiverPull.Settings a = Rules(), b = Rules();
            b.potentialSweeps = 150;
            Assert.True(a.Same(b));                        // effort is not a rule
            b.sources = new[] { new Rect(0f, 0f, 1f, 1f) };
            Assert.False(a.Same(b));
            Assert.False(a.Same(Rules(straight: 0.5f)));
        }

        static LevelAsset Pinned()
        {
            var level = ScriptableObject.CreateInstance<LevelAsset>();
            level.spawnZones = new LevelAsset.SpawnZone[2];
            level.waves = new[]
            {
                new LevelAsset.WaveDef { entryZones = new[] { 0 }, hpMultiplier = 2f },
                new LevelAsset.WaveDef { entryZones = new[] { 0, 1 }, hpMultiplier = 3f },
                new LevelAsset.WaveDef { entryZones = new[] { 1 }, hpMultiplier = 0f },
            };
            // Two pins share zone 0, one of them with an authored hp, and one pin sits on zone 1.
            level.pins = new[]
            {
                new LevelAsset.PinDef { zone = 0 },
                new LevelAsset.PinDef { zone = 0, hp = 500f },
                new LevelAsset.PinDef { zone = 1 },
            };
            return level;
        }

        [Fact]
        public void PinsOnOneRiftSplitItsSeedAndAnAuthoredHpStands()
        {
            var level = Pinned();
            // Share takes a pin index: the two pins on zone 0 get half each, and the lone pin on
            // zone 1 gets all of it.
            Assert.Equal(0.5f, Whirlpool.Share(level, 0));
            Assert.Equal(0.5f, Whirlpool.Share(level, 1));
            Assert.Equal(1f, Whirlpool.Share(level, 2));

            // OpeningDropHp takes a wave index and a base drop hp: wave 0 scales 2 by its
            // hpMultiplier 2 to give 4, wave 2's multiplier of 0 is raised to
            // FluidSim.MinRateMultiplier, and index -1 returns the base unchanged.
            Assert.Equal(4f, Whirlpool.OpeningDropHp(level, 0, 2f));
            Assert.Equal(2f * WaterTD.Fluid.FluidSim.MinRateMultiplier, Whirlpool.OpeningDropHp(level, 2, 2f));
            Assert.Equal(2f, Whirlpool.OpeningDropHp(level, -1, 2f));

            // A pin without an authored hp gets its share of SeedHp(6); the authored 500 is
            // returned as is, whatever the share.
            Assert.Equal(Whirlpool.SeedHp(6f) * 0.5f, Whirlpool.HpFor(level, level.pins[0], 2f, 0.5f));
            Assert.Equal(500f, Whirlpool.HpFor(level, level.pins[1], 2f, 0.5f));
            Assert.Equal(Whirlpool.SeedHp(6f), Whirlpool.HpFor(level, level.pins[2], 2f, 1f));
            Assert.Equal(4f, Whirlpool.RadiusFor(new Vector2(2f, 8f)));
        }

        /// <summary>
        /// The double records what the director asks for: one clock for every strip, one spent flag
        /// for every zone, a Spawn that refuses while full, per-slot damage from a 16-entry array,
        /// and positions kept in at.
        /// </summary>
        sealed class FakeSim : WhirlpoolDirector.ISim
        {
            public float clock, dropHp = 2f, pace = 1f;
            public bool spent, full;
            public readonly float[] damage = new float[16];
            public readonly List<int> spawned = new List<int>(), released = new List<int>();
            public readonly Dictionary<int, Vector2> at = new Dictionary<int, Vector2>();
            public float StripClock(int strip) => clock;
            public bool ZoneSpent(int zone) => spent;
            public float DropHp(int zone) => dropHp;
            public bool Spawn(int slot, Vector2 p, float realHp) { if (full) return false; spawned.Add(slot); at[slot] = p; return true; }
            public void Set(int slot, Vector2 p, Vector2 vel, float r) => at[slot] = p;
            public void Release(int slot) => released.Add(slot);
            public float Damage(int slot) => damage[slot];
            public float WaterPace(int zone) => pace;
        }

        /// <summary>
        /// Each entry has 100 hp, so 100 damage in its slot shoots it down.
        /// </summary>
        static WhirlpoolDirector.Entry Trap(float atSecond, Vector2 at, float ring = 0.5f) =>
            new WhirlpoolDirector.Entry { atSecond = atSecond, hp = 100f, at = at, ring = ring };

        static readonly WhirlpoolDirector.Pace Pace = new WhirlpoolDirector.Pace { gravity = 10f, topSpeed = 0.5f, topEase = 1000f };

        [Fact]
        public void AWhirlpoolOpensOnItsRiftsClockAndGoesWhenShotDownOrItsRiftRunsDry()
        {
            var river = Build(River(), Rules());
            // The clock, at 4 s, is short of both traps' 5 s opening.
            var sim = new FakeSim { clock = 4f, full = true };
            var d = new WhirlpoolDirector(sim, new List<WhirlpoolDirector.Entry> { Trap(5f, new Vector2(0.5f, 2.5f)), Trap(5f, new Vector2(1.5f, 2.5f)) });
            d.Tick(0.1f, river, Pace, null);
            Assert.Empty(sim.spawned);
            sim.clock = 5f;
            d.Tick(0.1f, river, Pace, null);
            Assert.Empty(sim.spawned);                 // the sim had no room: tried again
            sim.full = false;
            d.Tick(0.1f, river, Pace, null);
            // Both entries spawn in the order listed, in slots 0 and 1.
            Assert.Equal(new[] { 0, 1 }, sim.spawned);
            Assert.True(d.Holding);

            // Slot 0's damage reaches its entry's 100 hp, so only that slot is released and slot 1
            // still holds.
            sim.damage[0] = 100f;
            d.Tick(0.1f, river, Pace, null);
            Assert.Equal(new[] { 0 }, sim.released);
            Assert.True(d.Holding);
            // Clear releases the remaining slot and counts no base hit.
            d.Clear();
            Assert.Equal(new[] { 0, 1 }, sim.released);
            Assert.False(d.Holding);
            Assert.Equal(0, d.BaseHits);

            // With the rift spent, the director stops holding the entry before its 5 s opening, so
            // it never spawns.
            var dry = new FakeSim { clock = 4f, spent = true };
            var late = new WhirlpoolDirector(dry, new List<WhirlpoolDirector.Entry> { Trap(5f, Vector2.zero) });
            late.Tick(0.1f, river, Pace, null);
            Assert.False(late.Holding);
            Assert.Empty(dry.spawned);
        }

        [Fact]
        public void AWhirlpoolDriftsDownTheRiverAndItsDropsHitTheBase()
        {
            var river = Build(River(), Rules());
            var sim = new FakeSim { clock = 1f, pace = 0.5f };
            var d = new WhirlpoolDirector(sim, new List<WhirlpoolDirector.Entry> { Trap(0f, new Vector2(2.5f, 2.5f)) });
            // A zero-length tick spawns the whirlpool, then ten ticks of 0.1 give one second of
            // drift.
            d.Tick(0f, river, Pace, null);
            for (int i = 0; i < 10; i++) d.Tick(0.1f, river, Pace, null);
            Vector2 p = sim.at[0];
            // x has to advance at least 0.1 and no more than 0.25 plus 0.01 of slack, and y stays
            // on the river's middle line at 2.5.
            Assert.InRange(p.x, 2.6f, 2.5f + 0.25f + 0.01f);   // down the river, no faster than its pace
            Assert.Equal(2.5f, p.y, 4);

            // Land now calls every point dry, so the position must not change.
            d.Land = q => true;
            d.Tick(0.1f, river, Pace, null);
            Assert.Equal(p, sim.at[0]);                     // never onto dry ground

            // Each drop costs 0.5 hp, doubled by DamageMult.
            var hp = new BaseHealth(100f, 0.5f) { DamageMult = 2f };
            var near = new FakeSim { clock = 1f };
            var hit = new WhirlpoolDirector(near, new List<WhirlpoolDirector.Entry> { Trap(0f, new Vector2(6.5f, 2.5f), ring: 1f) });
            hit.Tick(0f, river, Pace, hp);
            near.damage[0] = 40f;
            // 40 damage off 100 leaves 60 hp, which at a drop hp of 2 is 30 drops; 30 × 0.5 × 2
            // takes 30 off the base's 100. The whirlpool then counts as one base hit and is
            // released.
            hit.Tick(0.1f, river, Pace, hp);
            Assert.Equal(100f - 60f / 2f * 0.5f * 2f, hp.Hp, 3);   // 30 drops' worth
            Assert.Equal(1, hit.BaseHits);
            Assert.Equal(new[] { 0 }, near.released);
            Assert.False(hit.Holding);
        }

        [Fact]
        public void AWhirlpoolAimedAcrossABankGoesOnAroundItToTheBase()
        {
            // Row 3 is water from x = 0 to 5, column 5 runs down to row 1, and (6,1) leads to the
            // base at (7,1).
            var t = Terrain(Vector2.zero, 1f,
                "LLLLLLLL",
                "......LL",
                "LLLLL.LL",
                "LLLLL..B",
                "LLLLLLLL");
            var rules = Rules(straight: 1f);                // the aim is the base, straight across the land
            rules.sources = new[] { new Rect(0.2f, 3.2f, 0.6f, 0.6f) };
            var river = Build(t, rules);
            var sim = new FakeSim { clock = 1f };
            var d = new WhirlpoolDirector(sim, new List<WhirlpoolDirector.Entry> { Trap(0f, new Vector2(1.5f, 3.5f), ring: 1f) })
            {
                // Any cell with a negative distance counts as land, matching the Terrain helper's
                // sign.
                Land = q => t.distance[river.CellOf(q)] < 0f,
            };
            // The loop runs at most 600 ticks, or 60 s, and stops once the director no longer
            // holds the whirlpool.
            for (int i = 0; i < 600 && d.Holding; i++) d.Tick(0.1f, river, Pace, null);
            Assert.Equal(1, d.BaseHits);
            Assert.False(d.Holding);
        }

        [Fact]
        public void TheBaseTakesEachNewHitOnceAndNeverHeals()
        {
            var hp = new BaseHealth(100f, 0.5f) { DamageMult = 2f };
            // Each hit costs 0.5 × 2 = 1 hp, so a first total of 10 takes 10.
            hp.ReportTotalBaseHits(10);
            Assert.Equal(90f, hp.Hp, 4);
            hp.ReportTotalBaseHits(10);
            Assert.Equal(90f, hp.Hp, 4);
            hp.ReportTotalBaseHits(4);                      // the count restarted: a new baseline
            Assert.Equal(90f, hp.Hp, 4);
            // From the baseline of 4, a total of 6 is two new hits.
            hp.ReportTotalBaseHits(6);
            Assert.Equal(88f, hp.Hp, 4);
            Assert.False(hp.Dead);
            // Damage beyond the remaining hp stops at 0 and marks the base dead.
            hp.TakeHit(1000f);
            Assert.Equal(0f, hp.Hp);
            Assert.True(hp.Dead);
        }

        [Fact]
        public void PointsPayKillsBonusesAndDeliveryAndAnAbandonForfeitsThem()
        {
            // Only the first argument differs between this call and the one two lines below, and
            // dropping it from 2500 to 0 lowers the result from 5 to 3.
            Assert.Equal(5, Points.BasicFor(2500f, 1f, 3, 1000f));
            Assert.Equal(1, Points.BasicFor(10f, 1f, 0, 1000f));               // floored at one
            // The trailing false turns off the floor of one.
            Assert.Equal(0, Points.BasicFor(10f, 1f, 0, 1000f, false));
            Assert.Equal(3, Points.BasicFor(0f, 1f, 3, 1000f));
            Assert.Equal(3, Points.BasicFor(3000f, 1f, 0, 0f));    // no soak of its own: the reference level's

            // The share is 0.5 at 30 of 100, capped at 1 by 80, and 0 when the count is 0.
            Assert.Equal(0.5f, Points.StoppedShare(30f, 100), 4);
            Assert.Equal(1f, Points.StoppedShare(80f, 100));
            Assert.Equal(0f, Points.StoppedShare(30f, 0));
            // 100 × 1.5 × 0.5 = 75, while a share of 2 gives 150, the same as a share of 1.
            Assert.Equal(75, Points.LevelBonusFor(100, 1.5f, 0.5f));
            Assert.Equal(150, Points.LevelBonusFor(100, 1.5f, 2f));
            // 10 × 0.44 = 4.4 comes out as 4.
            Assert.Equal(4, Points.DeliveryFor(10f, 0.44f));

            // Without an abandon the three parts add up; an abandon keeps only the first part, 2
            // here, and with 500 that part is 0.
            Assert.Equal(2 + 50 + 5, Points.AttemptBasic(2500f, 1f, 1000f, 100, 10f, 0.5f, false));
            Assert.Equal(2, Points.AttemptBasic(2500f, 1f, 1000f, 100, 10f, 0.5f, true));
            Assert.Equal(0, Points.AttemptBasic(500f, 1f, 1000f, 100, 10f, 0.5f, true));
            // Only an abandon during a wave with the flag set pays like a loss.
            Assert.True(Points.AbandonPaysLikeALoss(LevelPhase.Wave, true));
            Assert.False(Points.AbandonPaysLikeALoss(LevelPhase.Wave, false));
            Assert.False(Points.AbandonPaysLikeALoss(LevelPhase.Build, true));
        }
    }
}
