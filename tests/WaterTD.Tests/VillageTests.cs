/*
 * Exercises the village on a synthetic oval island: the layout of houses, roads and props, the
 * ring of sandbags around houses, routing over walkable ground, the choice of dry places, doors
 * and spots, the villagers' mood and flight from water, their speech lines, the sea creatures'
 * schedule, and the speech bubble rules. Island builds a terrain field from an ellipse mask,
 * VillageGround and VillageMap wrap that field for depth and walkability, and most tests pass a
 * seeded System.Random so every run makes the same draws. Frame builds one tick of VillageInputs
 * for a villager and reports water only within 10 units of him.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Game;
using WaterTD.Localization;
using WaterTD.Terrain;
using Xunit;

namespace WaterTD.Tests
{
    public class VillageTests
    {
        // An oval base, rx by ry units, in the middle of a 24 x 16 field of water.
        static TerrainField Island(float rx, float ry)
        {
            // 96 x 64 texels of 0.25 units make 24 x 16 units from the origin (-12, -8), so the
            // island is centred on (0, 0).
            var f = new TerrainField(96, 64, new Vector2(-12f, -8f), 0.25f);
            var mask = new bool[f.Width * f.Height];
            for (int y = 0; y < f.Height; y++)
                for (int x = 0; x < f.Width; x++)
                {
                    Vector2 c = f.OriginWS + new Vector2(x + 0.5f, y + 0.5f) * f.TexelSize;
                    // A texel is inside when its centre satisfies x²/rx² + y²/ry² ≤ 1, so
                    // Island(9, 6) reaches x = ±9 and y = ±6.
                    mask[y * f.Width + x] = c.x * c.x / (rx * rx) + c.y * c.y / (ry * ry) <= 1f;
                }
            f.FromMask(mask, 4);
            return f;
        }

        /// <summary>
        /// Widens a rect by the given amount on every side.
        /// </summary>
        static Rect Grow(Rect r, float by) => new Rect(r.xMin - by, r.yMin - by, r.width + 2f * by, r.height + 2f * by);

        /// <summary>
        /// Samples each leg at 40 even steps from just past its start through its end, so the very
        /// first point is never checked; returns false at the first sample that is not walkable.
        /// </summary>
        static bool ClearPath(IVillageMap map, Vector2 from, List<Vector2> route)
        {
            foreach (Vector2 to in route)
            {
                for (int s = 1; s <= 40; s++)
                    if (!map.Walkable(Vector2.Lerp(from, to, s / 40f))) return false;
                from = to;
            }
            return true;
        }

        [Fact]
        public void LayoutPlacesHousesApartOnTheBaseWithARoadToEveryDoor()
        {
            var field = Island(9f, 6f);
            var ground = new VillageGround(field, null, 0f);
            int seed = 1234;
            VillagePlan plan = VillageLayout.Plan(ground, seed, VillageArt.For(0));

            Assert.True(plan.Buildings.Count >= 3);
            Assert.True(plan.Roads.Count > 0);
            // The map takes the planned buildings and roads, with no extra blockers.
            var map = new VillageMap(ground, plan.Buildings, new List<Rect>(), plan.Roads);
            var route = new List<Vector2>();
            for (int i = 0; i < plan.Buildings.Count; i++)
            {
                PlacedBuilding b = plan.Buildings[i];
                foreach (Vector2 corner in new[] { b.Footprint.min, b.Footprint.max, new Vector2(b.Footprint.xMin, b.Footprint.yMax), new Vector2(b.Footprint.xMax, b.Footprint.yMin) })
                    Assert.True(ground.OnBase(corner) && ground.Depth(corner) >= VillageLayout.InlandMin - 0.05f);
                Assert.True(b.Near <= b.Mid && b.Mid <= b.Far);
                Assert.True(map.OnRoad(b.Door));
                // Growing one footprint by just under HouseGap must still miss every other
                // footprint, so houses stand at least HouseGap apart.
                for (int j = i + 1; j < plan.Buildings.Count; j++)
                    Assert.False(Grow(b.Footprint, VillageLayout.HouseGap - 0.01f).Overlaps(plan.Buildings[j].Footprint));
                // Every door reaches every other.
                PlacedBuilding next = plan.Buildings[(i + 1) % plan.Buildings.Count];
                // The index wraps, so the last house routes back to the first; each route must end
                // exactly on the next door and stay walkable.
                Assert.True(map.Route(b.Door, next.Door, route));
                Assert.Equal(next.Door, route[route.Count - 1]);
                Assert.True(ClearPath(map, b.Door, route));
            }
            Assert.NotEmpty(plan.Props);
            foreach (PlacedProp p in plan.Props)
            {
                Assert.True(ground.OnBase(p.Body.center));
                foreach (PlacedBuilding b in plan.Buildings) Assert.False(b.Footprint.Overlaps(p.Body));
                // A blocking prop never sits on a road point.
                if (p.Blocks) Assert.False(map.OnRoad(p.Body.center));
            }

            // The same seed lays the same village.
            VillagePlan again = VillageLayout.Plan(new VillageGround(field, null, 0f), seed, VillageArt.For(0));
            // A second plan on fresh ground with the same seed must match the first in house count
            // and in every footprint.
            Assert.Equal(plan.Buildings.Count, again.Buildings.Count);
            for (int i = 0; i < plan.Buildings.Count; i++) Assert.Equal(plan.Buildings[i].Footprint, again.Buildings[i].Footprint);

            // A base too small for any house holds no village and no sandbags.
            var tiny = new VillageGround(Island(1.5f, 1.2f), null, 0f);
            // An island 1.5 by 1.2 units gets no houses, and with no houses the waterline lays no
            // bags.
            VillagePlan none = VillageLayout.Plan(tiny, seed, VillageArt.For(0));
            Assert.Empty(none.Buildings);
            Assert.Empty(Waterline.Plan(tiny, Island(1.5f, 1.2f), none.Buildings, seed).bags);
        }

        [Fact]
        public void WaterlineRingsTheHousesWithGatesAndDoublesItsWettestSide()
        {
            var field = Island(9f, 6f);
            var ground = new VillageGround(field, null, 0f);
            // One 3 x 2.4 house centred on the origin, with its door 0.3 below the bottom edge at
            // y = -1.2.
            var house = new PlacedBuilding { Footprint = new Rect(-1.5f, -1.2f, 3f, 2.4f), Door = new Vector2(0f, -1.5f) };
            var houses = new List<PlacedBuilding> { house };
            WaterlinePlan line = Waterline.Plan(ground, field, houses, 7);

            Assert.NotEmpty(line.bags);
            int upper = 0;
            foreach (Bag bag in line.bags)
            {
                // The centre of each bag's rect is on the base, samples a negative distance, and
                // never covers the house.
                Rect r = Waterline.BagRect(bag);
                Assert.True(ground.OnBase(r.center) && field.SampleDistance(r.center) < 0f);
                Assert.False(r.Overlaps(house.Footprint));
                // Course 1 is the doubled layer: each such bag sits on a course-0 bag with the
                // same rect, and there are more than zero of them but fewer than a third of all
                // bags.
                if (bag.course == 1)
                {
                    upper++;
                    Assert.False(bag.ns);                       // the top or bottom run lies nearest the rim
                    Assert.Contains(line.bags, below => below.course == 0 && Waterline.BagRect(below) == r);
                }
            }
            Assert.True(upper > 0 && upper < line.bags.Count / 3);
            // Near the rim the ring breaks off where the base ends.
            var rimHouse = new PlacedBuilding { Footprint = new Rect(4f, -1.2f, 3f, 2.4f) };
            foreach (Bag bag in Waterline.Plan(ground, field, new List<PlacedBuilding> { rimHouse }, 7).bags)
                Assert.True(ground.OnBase(bag.at) && field.SampleDistance(bag.at) < 0f);

            // The ring is whole but for its gates: a villager outside gets in to the door.
            var map = new VillageMap(ground, houses, new List<Rect>(line.Blockers()), null);
            var route = new List<Vector2>();
            // With no roads, the walk from (-6, 0) outside the ring must reach the door through a
            // gap among line.Blockers().
            Assert.True(map.Route(new Vector2(-6f, 0f), house.Door, route));
            Assert.Equal(house.Door, route[route.Count - 1]);
            Assert.True(ClearPath(map, new Vector2(-6f, 0f), route));
        }

        [Fact]
        public void RoutesGoRoundWhatIsTakenAndStopShortOfTheUnreachable()
        {
            var ground = new VillageGround(Island(9f, 6f), null, 0f);
            // A wall 1 unit wide and 8 tall across the middle, from x -0.5 to 0.5 and y -4 to 4.
            var wall = new Rect(-0.5f, -4f, 1f, 8f);
            var map = new VillageMap(ground, new List<PlacedBuilding>(), new List<Rect> { wall }, null);
            var route = new List<Vector2>();

            // The straight line from (-3, 0) to (3, 0) crosses the wall, so the route needs at
            // least one turn before the goal.
            Assert.True(map.Route(new Vector2(-3f, 0f), new Vector2(3f, 0f), route));
            Assert.True(route.Count >= 2);
            Assert.Equal(new Vector2(3f, 0f), route[route.Count - 1]);
            Assert.True(ClearPath(map, new Vector2(-3f, 0f), route));

            // Into the wall: the walk ends at the nearest open ground instead.
            Assert.True(map.Route(new Vector2(-3f, 0f), new Vector2(0f, 0f), route));
            Vector2 end = route[route.Count - 1];
            // The goal (0, 0) is inside the wall; the route ends on walkable ground within 1 unit
            // of x = 0.
            Assert.True(map.Walkable(end) && Mathf.Abs(end.x) < 1f);

            // A closed pocket is never reached: the route ends on his own side.
            var pocket = new VillageMap(ground, new List<PlacedBuilding>(), new List<Rect>
            {
                new Rect(2f, -2f, 0.3f, 4.3f), new Rect(4f, -2f, 0.3f, 4.3f), new Rect(2f, -2f, 2.3f, 0.3f), new Rect(2f, 2f, 2.3f, 0.3f),
            }, null);
            // Four walls close a box from x 2 to 4.3 and y -2 to 2.3 around the goal (3.1, 0); the
            // route stops west of x = 2.
            Assert.True(pocket.Route(new Vector2(-3f, 0f), new Vector2(3.1f, 0f), route));
            Assert.True(route[route.Count - 1].x < 2f);
            var rng = new System.Random(2);
            // Forty seeded draws of RandomDry around (1.5, 0) with radius 3 never land inside the
            // closed box.
            for (int i = 0; i < 40; i++) Assert.False(new Rect(2f, -2f, 2.3f, 4.3f).Contains(pocket.RandomDry(rng, new Vector2(1.5f, 0f), 3f, -0.6f)));
        }

        [Fact]
        public void DryPlacesDoorsAndSpotsKeepAboveTheFront()
        {
            var ground = new VillageGround(Island(9f, 6f), null, 0f);
            var house = new PlacedBuilding
            {
                Kind = VillageArt.For(0).Houses[0], Footprint = new Rect(-1.5f, 1f, 3f, 2f), Door = new Vector2(0f, 0.7f),
            };
            var map = new VillageMap(ground, new List<PlacedBuilding> { house }, new List<Rect>(), null);
            var rng = new System.Random(3);
            Vector2 rim = new Vector2(-7f, 0f);
            // The front is one unit above the rim's depth, so the rim point itself is under water.
            float front = ground.Depth(rim) + 1f;

            // NearestDry finds walkable ground deeper than front + DryMargin within 3 units of the
            // rim.
            Vector2 dry = map.NearestDry(rng, rim, front);
            Assert.True(map.Walkable(dry) && ground.Depth(dry) > front + VillageMap.DryMargin);
            Assert.True((dry - rim).magnitude < 3f);
            for (int i = 0; i < 20; i++)
            {
                // With front 0, each random point stays within radius 2 of (-2, -2) and deeper
                // than DryMargin, and fleeing water at (-5, -2) moves east of the start at x = -3.
                Vector2 p = map.RandomDry(rng, new Vector2(-2f, -2f), 2f, 0f);
                Assert.True((p - new Vector2(-2f, -2f)).magnitude <= 2f && ground.Depth(p) > VillageMap.DryMargin);
                Vector2 fled = map.FleeFrom(rng, new Vector2(-3f, -2f), new Vector2(-5f, -2f), -0.6f);
                Assert.True(fled.x > -3f && map.Walkable(fled));
            }
            // Under water everywhere: nowhere dry, so he stays.
            Assert.Equal(rim, map.NearestDry(rng, rim, 99f));

            // The house is building 0 and its door at (0, 0.7) stands above a front of -0.6; a
            // front at the door's own depth, or a flooded house, gives no door.
            Assert.True(map.TryDoor(rng, -0.6f, out Vector2 door, out int building));
            Assert.Equal((house.Door, 0), (door, building));
            Assert.False(map.TryDoor(rng, ground.Depth(house.Door), out _, out _));
            house.Stage = FloodStage.Flooded;
            Assert.False(map.TryDoor(rng, -0.6f, out _, out _));

            // One spot: whoever holds it keeps it until he leaves.
            map.Spots = new List<VillageSpots.Spot> { new VillageSpots.Spot { At = new Vector2(-3f, -2f), Face = 1, DwellMin = 1f, DwellMax = 2f } };
            // The spot at (-3, -2) is one unit from villager 1 and comes with its facing.
            Assert.True(map.TrySpot(rng, 1, new Vector2(-2f, -2f), -0.6f, out VillageSpots.Spot spot));
            Assert.Equal(1, spot.Face);
            Assert.False(map.TrySpot(rng, 2, new Vector2(-2f, -2f), -0.6f, out _));
            map.LeaveSpot(1);
            Assert.True(map.TrySpot(rng, 2, new Vector2(-2f, -2f), -0.6f, out _));
            // At this point villager 2 holds the spot, and villager 3 asks from (5, -2), eight
            // units away.
            Assert.False(map.TrySpot(rng, 3, new Vector2(5f, -2f), -0.6f, out _));
        }

        static VillageInputs Frame(float now, float front, VillagerBrain v, Vector2? water)
        {
            // Water counts only when it is closer than 10 units, and the reading carries its
            // distance and position; otherwise the default reading means no water. Each frame is
            // 1/60 s in the wave phase.
            WaterReading w = water is Vector2 at && (at - v.Pos).magnitude < 10f ? new WaterReading((at - v.Pos).magnitude, at) : default;
            return new VillageInputs { Dt = 1f / 60f, Now = now, Front = front, Fringe = 2.2f, Phase = LevelPhase.Wave, Water = w };
        }

        [Fact]
        public void VillagersGrowNervousThenFleeTheWaterAndCalmDown()
        {
            var ground = new VillageGround(Island(9f, 6f), null, 0f);
            var map = new VillageMap(ground, new List<PlacedBuilding>(), new List<Rect>(), null);
            var rng = new System.Random(5);
            // Villager 0 stands at (-2, 0); the water at (-8, 0) is six units west, so a facing of
            // -1 turns him towards it.
            var v = new VillagerBrain(0, 0, new Vector2(-2f, 0f));
            float now = 0f;

            // Water six units off: he stops and looks at it.
            v.Tick(Frame(now, -0.6f, v, new Vector2(-8f, 0f)), map, rng);
            Assert.Equal(VillagerState.Nervous, v.State);
            Assert.Equal(Mood.Nervous, v.Say);
            Assert.Equal(-1, v.Face);

            // Two units off: within the reaction spread he panics and runs away from it.
            Vector2 water = new Vector2(-4f, 0f);
            // 30 frames with water two units away bring panic; 15 more put him in the run pose,
            // and after 45 more he is over 3.5 units from it.
            for (int i = 0; i < 30; i++) v.Tick(Frame(now += 1f / 60f, -0.6f, v, water), map, rng);
            Assert.Equal(VillagerState.Panic, v.State);
            Assert.Equal(Mood.Panic, v.Say);
            for (int i = 0; i < 15; i++) v.Tick(Frame(now += 1f / 60f, -0.6f, v, water), map, rng);
            Assert.Equal(VillagerPose.Run, v.Pose);
            for (int i = 0; i < 45; i++) v.Tick(Frame(now += 1f / 60f, -0.6f, v, water), map, rng);
            Assert.True((v.Pos - water).magnitude > 3.5f);

            // Once the water is gone for CalmDelay, relief.
            v.Say = null;
            // Say is cleared first, so the Relief line checked below must be set during these 200
            // dry frames, about 3.3 s of Dt.
            for (int i = 0; i < 200; i++) v.Tick(Frame(now += 1f / 60f, -0.6f, v, null), map, rng);
            Assert.Equal(VillagerState.Relief, v.State);
            Assert.Equal(Mood.Relief, v.Say);
        }

        [Fact]
        public void FloodedVillagersFloatTowardsDryGround()
        {
            var ground = new VillageGround(Island(9f, 6f), null, 0f);
            var map = new VillageMap(ground, new List<PlacedBuilding>(), new List<Rect>(), null);
            var rng = new System.Random(9);
            Vector2 start = new Vector2(-6f, 0f);
            // The front is 1.5 above the start's depth, so he starts under water.
            float front = ground.Depth(start) + 1.5f;
            var v = new VillagerBrain(0, 0, start);
            float now = 0f;
            v.Tick(Frame(now, front, v, null), map, rng);
            Assert.Equal(VillagerPose.Float, v.Pose);
            // His target is ground at least 0.5 above the front, and after 240 frames, 4 s of Dt,
            // he stands where the ground is above the front.
            Assert.True(ground.Depth(v.Target) > front + 0.5f);
            for (int i = 0; i < 240; i++) v.Tick(Frame(now += 1f / 60f, front, v, null), map, rng);
            Assert.True(ground.Depth(v.Pos) > front);

            // Someone indoors when his house floods comes out panicking, his house on his lips.
            var inside = new VillagerBrain(1, 0, start) { Hidden = true, Building = 0 };
            // FloodedOut is called directly on a villager hidden in building 0.
            inside.FloodedOut(map, rng, Frame(now, front, inside, null));
            Assert.False(inside.Hidden);
            Assert.Equal(VillagerState.Panic, inside.State);
            Assert.True(inside.FloodEvent && inside.Say == Mood.Flooded);
        }

        [Fact]
        public void VillageLinesSayFreshLinesOfTheMoodAndNothingWetInLava()
        {
            var rng = new System.Random(1);
            // Two lines are already on screen, so Relief must pick other bubble ids.
            var onScreen = new HashSet<string> { "phew", "close_one" };
            for (int i = 0; i < 50; i++)
            {
                // Pick draws a line of the given mood from SpriteKeys.BubbleIds that is not on
                // screen; with the last flag set for lava, the flooded lines leave out the wet
                // ones.
                string said = VillageLines.Pick(Mood.Relief, rng, onScreen, false);
                Assert.Contains(said, SpriteKeys.BubbleIds);
                Assert.DoesNotContain(said, onScreen);
                string hot = VillageLines.Pick(Mood.Flooded, rng, null, true);
                Assert.DoesNotContain(hot, new[] { "swim", "glub", "blub", "cant_swim", "drop", "in_my_shoes" });
            }
            var all = new HashSet<string>();
            // In this seed, 100 panic picks gather the whole pool, so with all of them on screen
            // Pick returns null.
            for (int i = 0; i < 100; i++) all.Add(VillageLines.Pick(Mood.Panic, rng, null, false));
            Assert.Null(VillageLines.Pick(Mood.Panic, rng, all, false));
        }

        /// <summary>
        /// The level rect is width by 24 units, centred on the origin; seenX by 24 is passed as the
        /// seen size, and the rifts and sea vector are optional.
        /// </summary>
        static CreatureSchedule Schedule(int seed, Vector4? sea = null, List<(Vector2, Vector2, float)> rifts = null, bool menu = false,
            float width = 48f, float seenX = 40f) =>
            new CreatureSchedule(new System.Random(seed), new Rect(-width * 0.5f, -12f, width, 24f), new Vector2(seenX, 24f), rifts, menu, sea);

        [Fact]
        public void CreaturesWaitTheirGapAndNeverCrossTwoAtOnce()
        {
            CreatureSchedule s = Schedule(11);
            // No pass comes in 200 seconds with both flags false or with both true; only with the
            // first true and the second false does a pass arrive, between MinGap - 0.1 and MaxGap
            // seconds in.
            for (int i = 0; i < 60 * 200; i++) Assert.False(s.Tick(1f / 60f, false, false, out _));
            for (int i = 0; i < 60 * 200; i++) Assert.False(s.Tick(1f / 60f, true, true, out _));
            float t = 0f;
            while (!s.Tick(1f / 60f, true, false, out _)) t += 1f / 60f;
            Assert.InRange(t, CreatureSchedule.MinGap - 0.1f, CreatureSchedule.MaxGap);
        }

        [Fact]
        public void PassesRunAlongASideOutInTheSeenSeaBothWays()
        {
            var level = new Rect(-24f, -12f, 48f, 24f);
            CreatureSchedule s = Schedule(4);
            bool east = false, west = false;
            for (int i = 0; i < 200; i++)
            {
                // Cycles the first three kinds over 200 passes.
                var kind = (CreatureKind)(i % 3);
                Assert.True(s.TryPass(kind, out CreaturePass p));
                Vector2 mid = (p.from + p.to) * 0.5f;
                float reach = CreatureSchedule.SmallReach;
                // off is how far the pass's midpoint lies outside the level on its farther axis:
                // at least CoastClear + SmallReach, and at most 12 beyond the top or bottom or 16
                // beyond a side.
                float outX = Mathf.Max(level.xMin - mid.x, mid.x - level.xMax), outY = Mathf.Max(level.yMin - mid.y, mid.y - level.yMax);
                float off = Mathf.Max(outX, outY);
                Assert.InRange(off, CreatureSchedule.CoastClear + reach - 0.01f, outY > outX ? 12f : 16f);
                // The pass lasts its path length over SmallSpeed, and these kinds swim at scale 1.
                Assert.Equal((p.to - p.from).magnitude / CreatureSchedule.SmallSpeed, p.seconds, 3);
                Assert.Equal(1f, p.scale);
                if (p.to.x > p.from.x + 1f) east = true;
                if (p.to.x < p.from.x - 1f) west = true;
            }
            Assert.True(east && west);
        }

        [Fact]
        public void PassesKeepToTheOpeningSeaAndOffTheRifts()
        {
            // Only the top shows enough sea at the opening; a rift sits mid-top.
            var rift = (new Vector2(0f, 12f), Vector2.up, 6f);
            CreatureSchedule s = Schedule(8, new Vector4(12f, 1f, 1f, 1f), new List<(Vector2, Vector2, float)> { rift });
            for (int i = 0; i < 100; i++)
            {
                if (!s.TryPass(CreatureKind.Whale, out CreaturePass p)) continue;
                // Each whale runs level, with y between 12 and 24, and at least 6 + SmallReach
                // above the edge, clear of the rift.
                Assert.True(p.from.y > 12f && p.from.y == p.to.y && p.from.y <= 24f);
                Assert.True(p.from.y - 12f >= 6f + CreatureSchedule.SmallReach);
            }
            // No exposed sea: the farthest view rules, and where it shows too little sea, no pass.
            Assert.True(Schedule(8, new Vector4(1f, 1f, 1f, 1f)).TryPass(CreatureKind.Ray, out _));
            Assert.False(new CreatureSchedule(new System.Random(8), new Rect(-24f, -12f, 48f, 24f), new Vector2(25f, 13f), null, false)
                .TryPass(CreatureKind.Ray, out _));
        }

        [Fact]
        public void AGiantIsRolledRarelyNeverInTheMenuAndComesInItsWindow()
        {
            int seed = 0, rolled = 0;
            // Of 4000 seeds at width 96, between 40 and 200 must roll a giant, that is 1% to 5%;
            // seed keeps the last one that rolled.
            for (int i = 0; i < 4000; i++)
                if (Schedule(i, width: 96f).GiantRolled) { rolled++; seed = i; }
            Assert.InRange(rolled, 40, 200);
            // The same seed in the menu rolls no giant, and a leviathan taken through TryPass at
            // the default width is normal size.
            Assert.False(Schedule(seed, menu: true).GiantRolled);
            Assert.True(Schedule(seed).TryPass(CreatureKind.Leviathan, out CreaturePass small) && small.scale == 1f);

            CreatureSchedule s = Schedule(seed, width: 96f);
            float t = 0f;
            CreaturePass pass;
            while (!s.Tick(1f / 60f, true, false, out pass)) t += 1f / 60f;
            Assert.Equal(s.GiantKind, pass.kind);
            // t counts only the ticks that returned false, so the passing tick ends at t + 1/60,
            // which must fall between GiantAt and GiantLatest + 0.1.
            Assert.InRange(t + 1f / 60f, s.GiantAt, CreatureSchedule.GiantLatest + 0.1f);
            // The giant's scale is GiantLevelShare of the 96-unit width, divided by
            // GiantMinLength.
            Assert.Equal(CreatureSchedule.GiantLevelShare * 96f / CreatureSchedule.GiantMinLength, pass.scale, 3);
        }
    }

    [Collection("engine")]
    public class BubbleRuleTests
    {
        [Fact]
        public void ASpeakerWaitsHisCooldownAndBubblesNeitherRepeatOverlapNorCrowd()
        {
            Loc.Set(Language.English);
            var rules = new BubbleRules();
            // Speaker 1 says hi at time 0; Forget drops his bubble but not his cooldown, so he is
            // refused at time 1 and allowed again at Cooldown.
            Assert.True(rules.TrySay(1, "hi", new Vector2(0f, 0f), 0f));
            rules.Forget(1);
            Assert.False(rules.TrySay(1, "grin", new Vector2(20f, 0f), 1f));        // his cooldown
            Assert.True(rules.TrySay(1, "hi", new Vector2(0f, 0f), BubbleRules.Cooldown));
            Assert.False(rules.TrySay(2, "hi", new Vector2(20f, 0f), 1f));          // the same line
            Assert.False(rules.TrySay(2, "grin", new Vector2(3f, 1f), 1f));         // over his bubble
            Assert.True(rules.TrySay(2, "grin", new Vector2(10f, 0f), 1f));
            // Speakers 1 to 4 now hold four bubbles, the most allowed on screen.
            Assert.True(rules.TrySay(3, "q", new Vector2(20f, 0f), 1f));
            Assert.True(rules.TrySay(4, "um", new Vector2(30f, 0f), 1f));
            Assert.False(rules.TrySay(5, "hm", new Vector2(40f, 0f), 1f));          // four on screen
            Assert.Contains("um", rules.OnScreen);

            // Forced speech pushes out what it covers.
            Assert.True(rules.TrySay(6, "my_house", new Vector2(0.5f, 0f), 1f, true));
            // Speaker 6's forced bubble at (0.5, 0) covers speaker 1's bubble and removes it along
            // with its line, so the count stays at 4.
            Assert.DoesNotContain(rules.Live, s => s.Who == 1);
            Assert.DoesNotContain("hi", rules.OnScreen);
            Assert.Equal(4, rules.Live.Count);

            // Every remaining bubble was said at time 1, so all of them have expired at 1 + Life.
            rules.Expire(1f + BubbleRules.Life);
            Assert.Empty(rules.Live);
            Assert.Empty(rules.OnScreen);
        }

        [Fact]
        public void AMovingBubbleThatCoversAnotherIsDroppedUnlessForced()
        {
            Loc.Set(Language.English);
            var rules = new BubbleRules();
            rules.TrySay(1, "hi", new Vector2(0f, 0f), 0f);
            rules.TrySay(2, "grin", new Vector2(10f, 0f), 0f);
            // Moving speaker 2 to (2, 0) covers speaker 1's bubble, so the moved bubble is the one
            // dropped.
            rules.Move(2, new Vector2(2f, 0f));
            Assert.DoesNotContain(rules.Live, s => s.Who == 2);
            Assert.Contains(rules.Live, s => s.Who == 1);

            rules.TrySay(3, "my_house", new Vector2(20f, 0f), 0f, true);
            // Forced speaker 3, moved to (1, 0), drops speaker 1's bubble instead and is left as
            // the only bubble, at its new position.
            rules.Move(3, new Vector2(1f, 0f));
            Assert.DoesNotContain(rules.Live, s => s.Who == 1);
            Assert.Equal(new Vector2(1f, 0f), rules.Live[0].At);

            // Forget removes the last bubble.
            rules.Forget(3);
            Assert.Empty(rules.Live);
        }
    }
}
