/*
 * Unit tests for the helpers behind the water and terrain. They cover texel-sampled distance
 * fields, exact distance transforms, inlet runway and prefill geometry, pour slot counters, the
 * seeded orb spawner, base pull, cell targeting and particle pool sizing. Each fact uses a grid or
 * list small enough that every expected number can be traced by hand from the arguments. Nothing
 * is shared between facts, and the one native buffer is Temp-allocated inside its own fact.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using WaterTD.Fluid;
using WaterTD.Terrain;
using Xunit;

namespace WaterTD.Tests
{
    public class FluidTerrainTests
    {
        [Fact]
        public void TheFieldSamplesDistanceBilinearlyAndMaterialByTexelClampedAtTheEdges()
        {
            // A 4 by 3 grid of 0.5-unit texels cornered at (-2, 1), so texel (x, y) has its centre
            // at (-2 + 0.5(x + 0.5), 1 + 0.5(y + 0.5)); Distance and Material are row-major, index
            // y*4 + x.
            var f = new TerrainField(4, 3, new Vector2(-2f, 1f), 0.5f);
            // Each texel's distance equals its own index, so a bilinear sample can be checked as a
            // weighted mean of indices.
            for (int i = 0; i < f.Distance.Length; i++) f.Distance[i] = i;
            f.Material[1 * 4 + 2] = 4;
            f.Material[2] = 5;
            Assert.Equal(5f, f.SampleDistance(new Vector2(-1.25f, 1.75f)), 4);     // texel (1,1)'s centre
            // x = -1 lies halfway between the column centres -1.25 and -0.75, giving (5 + 6) / 2.
            Assert.Equal(5.5f, f.SampleDistance(new Vector2(-1f, 1.75f)), 4);      // between (1,1) and (2,1)
            // y = 2 is also halfway between the row centres 1.75 and 2.25, so the result is (5 + 6
            // + 9 + 10) / 4.
            Assert.Equal(7.5f, f.SampleDistance(new Vector2(-1f, 2f)), 4);         // four texels' mean
            // Far points clamp to the corner texels, (0,0) holding 0 and (3,2) holding 11, with no
            // extrapolation.
            Assert.Equal(0f, f.SampleDistance(new Vector2(-50f, -50f)), 4);
            Assert.Equal(11f, f.SampleDistance(new Vector2(50f, 50f)), 4);
            // Material is not blended: x = -0.99 gives floor(1.01 / 0.5) = column 2 and y = 1.51
            // gives row 1, so index 6 holds 4, while x = -1.01 falls into column 1, index 5, which
            // holds 0.
            Assert.Equal(4, f.MaterialAtWorld(new Vector2(-0.99f, 1.51f)));
            Assert.Equal(0, f.MaterialAtWorld(new Vector2(-1.01f, 1.51f)));
            Assert.Equal(5, f.MaterialAtWorld(new Vector2(-0.99f, -9f)));   // below the field: row 0
        }

        [Fact]
        public void SquaredDistanceIsExactToTheNearestSeedOfTheAskedKind()
        {
            // A 5 by 4 mask with true seeds at (1,2) and (4,0); results are squared texel
            // distances.
            var mask = new bool[5 * 4];
            mask[2 * 5 + 1] = true;
            mask[0 * 5 + 4] = true;
            float[] toTrue = TerrainField.SquaredDistance(mask, 5, 4, true);
            float[] toFalse = TerrainField.SquaredDistance(mask, 5, 4, false);
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 5; x++)
                {
                    // a and b are the squared distances to the two seeds, and the transform must
                    // equal their minimum with no tolerance.
                    float a = (x - 1) * (x - 1) + (y - 2) * (y - 2), b = (x - 4) * (x - 4) + y * y;
                    Assert.Equal(Mathf.Min(a, b), toTrue[y * 5 + x]);
                    // Toward false, every false texel gets 0 and each seed gets 1, because each
                    // seed has a false neighbour one texel away.
                    Assert.Equal(mask[y * 5 + x] ? 1f : 0f, toFalse[y * 5 + x]);
                }
            // Index 5 is the last texel of a 3 by 2 grid; the missing seed yields a huge value,
            // not an exception.
            Assert.True(TerrainField.SquaredDistance(new bool[6], 3, 2, true)[5] > 1e18f);   // no seed at all
        }

        [Fact]
        public void FromMaskSignsTheDistanceNegativeOnLandWithTheSurfaceOnTheTexelEdge()
        {
            // Six texels of width 2 put the centres at 1, 3, 5, 7, 9 and 11, and the land edge
            // after FromMask at x = 6.
            var f = new TerrainField(6, 1, Vector2.zero, 2f);
            // Read first so that the bump caused by FromMask alone is checked.
            int version = f.Version;
            f.FromMask(new[] { true, true, true, false, false, false }, 2);
            // Each entry is the distance from a texel centre to x = 6, negated on land: centre 1
            // gives -5 and centre 7 gives 1.
            Assert.Equal(new[] { -5f, -3f, -1f, 1f, 3f, 5f }, f.Distance);
            Assert.Equal(new byte[] { 2, 2, 2, 0, 0, 0 }, f.Material);
            // Sampling on the edge blends -1 and 1 to zero, so the surface lies on the texel
            // border.
            Assert.Equal(0f, f.SampleDistance(new Vector2(6f, 1f)), 4);
            Assert.Equal(version + 1, f.Version);
        }

        [Fact]
        public void ARunwayOpensOnlyBehindAFootprintOnTheMapBorder()
        {
            var map = new Rect(0f, 0f, 20f, 10f);
            // The footprint at (0.5, 5) sized 1 by 4 spans x 0..1, y 3..7 and touches the west
            // border, so flowing right, its runway runs 4 units outward: x -4..0 over the same y
            // range.
            Assert.True(InletMath.TryRunway(new Vector2(0.5f, 5f), new Vector2(1f, 4f), Vector2.right, map, 4f, out Rect west));
            Assert.Equal(Rect.MinMaxRect(-4f, 3f, 0f, 7f), west);
            // The 4 by 1 footprint at (10, 9.5) touches y = 10; flowing down, its runway is x
            // 8..12 reaching 3 above the map, to y 13.
            Assert.True(InletMath.TryRunway(new Vector2(10f, 9.5f), new Vector2(4f, 1f), Vector2.down, map, 3f, out Rect north));
            Assert.Equal(Rect.MinMaxRect(8f, 10f, 12f, 13f), north);
            // An interior footprint has no border behind it, and a zero length opens nothing
            // either.
            Assert.False(InletMath.TryRunway(new Vector2(5f, 5f), new Vector2(1f, 4f), Vector2.right, map, 4f, out _));
            Assert.False(InletMath.TryRunway(new Vector2(0.5f, 5f), new Vector2(1f, 4f), Vector2.right, map, 0f, out _));
        }

        [Fact]
        public void APrefillPacksWholeLayersAgainstTheRunwaysMapEnd()
        {
            var runway = Rect.MinMaxRect(-4f, 3f, 0f, 7f);
            // The runway is 4 units across in y, so spacing 1 gives 4 slots per layer; a request
            // for 6 fills one whole layer at the column nearest x = 0, starting at (-0.5, 3.5).
            Assert.Equal(4, InletMath.PrefillBlock(runway, Vector2.right, 1f, 6, out Vector2 origin, out int rows));
            Assert.Equal(new Vector2(-0.5f, 3.5f), origin);
            Assert.Equal(4, rows);
            // A request for 100 is capped at 4 layers of 4, and the origin moves to the deepest
            // column, x = -3.5.
            Assert.Equal(16, InletMath.PrefillBlock(runway, Vector2.right, 1f, 100, out origin, out rows));
            Assert.Equal(new Vector2(-3.5f, 3.5f), origin);
            // Two slots centred on the middle y = 5 start at y 4.5.
            Assert.Equal(2, InletMath.PrefillBlock(runway, Vector2.right, 1f, 2, out origin, out rows));
            Assert.Equal(new Vector2(-0.5f, 4.5f), origin);                  // a short layer sits centred
            Assert.Equal(0, InletMath.PrefillBlock(runway, Vector2.right, 1f, 0, out _, out rows));
            Assert.Equal(4, InletMath.PrefillBlock(runway, Vector2.left, 1f, 6, out origin, out _));
            Assert.Equal(new Vector2(-3.5f, 3.5f), origin);                  // the other face packs at xMin
        }

        [Fact]
        public void SlotsRankWithinTheirCellAndTheCounterTrueUpStaysInBounds()
        {
            var slots = new[] { new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.2f), new Vector2(1.5f, 0.5f), new Vector2(0.5f, 0.5f) };
            // Slots 0, 1 and 3 are in cell (0,0) and slot 2 is in (1,0); each rank counts the
            // earlier slots in its cell.
            Assert.Equal(new[] { 0, 1, 0, 2 }, InletMath.RanksInCell(slots, Vector2.zero, 1f, new Vector2Int(4, 4)));
            var state = new NativeArray<int>(new int[16], Allocator.Temp);
            // CounterAfterGrant(state, 2) reads the fields at offset 8 plus these constants, so
            // base 30 plus grant 12 gives 42.
            state[8 + InletMath.PourStateBase] = 30;
            state[8 + InletMath.PourStateGrant] = 12;
            Assert.Equal(42, InletMath.CounterAfterGrant(state, 2));
            // The cases fit 42 + (60 − 55) = 47 capped by the first argument, so 47 under 100 and
            // 45 under 45, with a negative result held at 0.
            Assert.Equal(47, InletMath.TrueUpBound(100, 42, 60, 55));
            Assert.Equal(45, InletMath.TrueUpBound(45, 42, 60, 55));
            Assert.Equal(0, InletMath.TrueUpBound(45, -10, 0, 0));
        }

        [Fact]
        public void OrbsAreSeededSizedToTheStripAndNeverCrowdEachOther()
        {
            // Two spawners with the same seed 7 on a strip 20 wide must stay identical step for
            // step.
            var a = new PourOrbs(7u, 20f);
            var b = new PourOrbs(7u, 20f);
            float lo = PourOrbs.RMin * a.Scale, hi = PourOrbs.RMax * a.Scale;
            for (int step = 0; step < 600; step++)
            {
                a.Step(1f / 60f, 6f, true);
                b.Step(1f / 60f, 6f, true);
                Assert.Equal(a.Live.Count, b.Live.Count);
                for (int i = 0; i < a.Live.Count; i++)
                {
                    PourOrbs.Orb o = a.Live[i];
                    Assert.Equal(o.a, b.Live[i].a);
                    Assert.InRange(o.r, lo - 1e-4f, hi + 1e-4f);
                    // a is measured from the strip's middle, so |a| + r ≤ 10 keeps each orb inside
                    // the 20-wide strip.
                    Assert.True(Mathf.Abs(o.a) + o.r <= 10f + 1e-4f);
                    for (int j = 0; j < i; j++)
                    {
                        PourOrbs.Orb p = a.Live[j];
                        float need = o.r + p.r + PourOrbs.Gap;
                        float dx = o.a - p.a, dy = o.Centre - p.Centre;
                        // Every pair of live orbs stays at least their radii plus Gap apart,
                        // within float tolerance.
                        Assert.True(dx * dx + dy * dy >= need * need - 1e-3f);
                    }
                }
            }
            Assert.True(a.Launched > 0);
            // The bound is 0.3 × 20 × 60 = 360, where 60 is the Step argument 6 over the ten
            // simulated seconds, plus the area of one orb of the largest radius.
            Assert.True(a.LaunchedArea <= 0.3f * 20f * 60f + Mathf.PI * hi * hi);
            // A width of 15 maps to scale 0.5, and narrow strips are floored at MinScale.
            Assert.Equal(0.5f, PourOrbs.ScaleFor(15f));
            Assert.Equal(PourOrbs.MinScale, PourOrbs.ScaleFor(3f));

            int launched = a.Launched;
            // With launching off, ten more seconds add no launches and let every live orb leave.
            for (int step = 0; step < 600; step++) a.Step(1f / 60f, 6f, false);
            Assert.Equal(launched, a.Launched);                             // no launch while not launching
            Assert.Empty(a.Live);                                           // every orb has passed
        }

        [Fact]
        public void BasePullKeepsEachCellsNearestBaseTexelAndSpreadsItToEveryCell()
        {
            const float third = 1f / 3f;
            var mat = new byte[6 * 6];
            mat[0] = mat[1 * 6 + 1] = mat[2 * 6 + 2] = 4;       // three base texels in cell 0
            mat[5 * 6 + 5] = 4;                                  // one in cell 3
            // A 6 by 6 grid of 1/3-unit texels with base material 4 yields 1-unit pull cells of 3
            // by 3 texels, a 2 by 2 grid.
            var pull = new BasePull(mat, 6, 6, Vector2.zero, third, 4);
            Assert.Equal(1f, pull.Cell, 4);
            Assert.Equal(2, pull.Width);
            Assert.True(pull.HasBase);
            // Only cells 0 and 3 contain base texels.
            Assert.Equal(new[] { true, false, false, true }, pull.IsBase);
            var inCell0 = new Vector2(0.5f, 0.5f);
            var inCell3 = new Vector2(5.5f * third, 5.5f * third);
            Assert.True((pull.Nearest[0] - inCell0).sqrMagnitude < 1e-8f);  // the texel at the cell's centre
            Assert.True((pull.Nearest[3] - inCell3).sqrMagnitude < 1e-8f);
            // Cell 1's centre (1.5, 0.5) is 1 from cell 0's point but about 1.37 from cell 3's
            // point (11/6, 11/6).
            Assert.True((pull.Nearest[1] - inCell0).sqrMagnitude < 1e-8f);  // (1.5, 0.5) is nearer cell 0's
            // A point outside the grid still resolves to the nearest base point, cell 3's.
            Assert.True((pull.NearestAt(new Vector2(9f, 9f)) - inCell3).sqrMagnitude < 1e-8f);
            Assert.False(new BasePull(new byte[36], 6, 6, Vector2.zero, third, 4).HasBase);
        }

        [Fact]
        public void AChainHopsToTheDensestUndrawnCellInReachUntilNoneIsFullEnough()
        {
            // Unit cells in one row; hops start at x 0.5 with reach 2 and at most 3 hops.
            uint[] counts = { 0, 5, 2, 9, 0, 4 };
            var dims = new Vector2Int(6, 1);
            var start = new Vector2(0.5f, 0.5f);
            // From 0.5 the cells within reach are 0..2 and cell 1 (5) wins; from 1.5 cell 3 (9)
            // wins; from 3.5 the undrawn cells 2, 4 and 5 leave cell 5 (4).
            Assert.Equal(new[] { 1.5f, 3.5f, 5.5f }, Xs(ChainTargeting.Hops(counts, dims, 1f, Vector2.zero, start, 2f, 3)));
            // A minimum of 5 stops at 3.5, since the undrawn cells left hold 2, 0 and 4.
            Assert.Equal(new[] { 1.5f, 3.5f }, Xs(ChainTargeting.Hops(counts, dims, 1f, Vector2.zero, start, 2f, 3, 5u)));
            // Avoiding x > 3 sends the second hop to cell 2 (2); from 2.5 the only cell neither
            // drawn nor avoided is cell 0, which is empty.
            Assert.Equal(new[] { 1.5f, 2.5f }, Xs(ChainTargeting.Hops(counts, dims, 1f, Vector2.zero, start, 2f, 3, 1u, p => p.x > 3f)));
            // Null counts give an empty list.
            Assert.Empty(ChainTargeting.Hops(null, dims, 1f, Vector2.zero, start, 2f, 3));
        }

        [Fact]
        public void TheDensestCellIsTheFullestInReachNotSkippedTiesGoingToTheNearer()
        {
            uint[] counts = { 9, 2, 2, 0, 8 };
            var dims = new Vector2Int(5, 1);
            var at = new Vector2(2.5f, 0.5f);
            var none = new HashSet<int>();
            // Reach 1.5 from x 2.5 covers cells 1..3; cells 1 and 2 tie at 2, and cell 2, at
            // distance 0, is nearer.
            Assert.True(FluidSim.DensestCell(counts, dims, 1f, Vector2.zero, at, 1.5f, none, out Vector2 p, out uint n));
            Assert.Equal((new Vector2(2.5f, 0.5f), 2u), (p, n));
            // Reach 2 takes in cells 0 and 4 at exactly distance 2, so cell 0's 9 wins.
            Assert.True(FluidSim.DensestCell(counts, dims, 1f, Vector2.zero, at, 2f, none, out p, out n));
            Assert.Equal((new Vector2(0.5f, 0.5f), 9u), (p, n));
            Assert.True(FluidSim.DensestCell(counts, dims, 1f, Vector2.zero, at, 2f, new HashSet<int> { 0 }, out p, out n));
            Assert.Equal(8u, n);
            // No cell reaches 10.
            Assert.False(FluidSim.DensestCell(counts, dims, 1f, Vector2.zero, at, 2f, none, null, 10u, out _, out _));
            // Reach 0.5 from 3.5 covers only the empty cell 3.
            Assert.False(FluidSim.DensestCell(counts, dims, 1f, Vector2.zero, new Vector2(3.5f, 0.5f), 0.5f, none, out _, out _));
        }

        [Fact]
        public void TheNearestCellIsNearestTheBaseAmongCellsFullEnough()
        {
            uint[] counts = { 3, 0, 1, 7, 2 };
            var dims = new Vector2Int(5, 1);
            var at = new Vector2(2.5f, 0.5f);
            var none = new HashSet<int>();
            System.Func<Vector2, float> left = q => q.x;
            // The base-distance function is the cell's x, so among cells holding at least 1, cell
            // 0 (3) is nearest.
            Assert.True(FluidSim.NearestCell(counts, dims, 1f, Vector2.zero, at, 2f, none, left, 1u, out Vector2 p, out uint n));
            Assert.Equal((0.5f, 3u), (p.x, n));
            // Skipping cell 0 passes the empty cell 1 to reach cell 2 (1).
            FluidSim.NearestCell(counts, dims, 1f, Vector2.zero, at, 2f, new HashSet<int> { 0 }, left, 1u, out p, out n);
            Assert.Equal((2.5f, 1u), (p.x, n));
            // A minimum of 4 leaves only cell 3 (7).
            FluidSim.NearestCell(counts, dims, 1f, Vector2.zero, at, 2f, new HashSet<int> { 0 }, left, 4u, out p, out n);
            Assert.Equal((3.5f, 7u), (p.x, n));
            FluidSim.NearestCell(counts, dims, 1f, Vector2.zero, at, 2f, none, q => 0f, 1u, out p, out n);
            Assert.Equal(7u, n);                                            // a tie goes to the fuller
            // No cell holds 8.
            Assert.False(FluidSim.NearestCell(counts, dims, 1f, Vector2.zero, at, 2f, none, left, 8u, out _, out _));
        }

        [Fact]
        public void TheBiggestGroupWinsOverTheDensestSingleCell()
        {
            var dims = new Vector2Int(7, 1);
            var at = new Vector2(3.5f, 0.5f);
            var none = new HashSet<int>();
            // Groups are runs of touching non-empty cells: {0,1} totals 10, {3} 9 and {5,6} 6.
            uint[] counts = { 5, 5, 0, 9, 0, 3, 3 };
            // The call returns one cell of the winning group with that cell's own count, 5, not
            // the group's 10.
            Assert.True(FluidSim.BiggestGroupCell(counts, dims, 1f, Vector2.zero, at, 10f, none, null, out Vector2 p, out uint n));
            Assert.Equal((0.5f, 5u), (p.x, n));                             // the 10 beside each other beat the 9
            FluidSim.BiggestGroupCell(counts, dims, 1f, Vector2.zero, at, 10f, none, q => q.x < 1f, out p, out n);
            Assert.Equal((3.5f, 9u), (p.x, n));                             // avoided cells split the group
            // Reach 2.5 from 3.5 ends at cells 1 and 5, leaving groups of 5, 9 and 3.
            FluidSim.BiggestGroupCell(counts, dims, 1f, Vector2.zero, at, 2.5f, none, null, out p, out n);
            Assert.Equal((3.5f, 9u), (p.x, n));                             // only the reach counts
            uint[] diagonal = { 5, 0, 0, 0, 5, 0, 0, 0, 6 };
            FluidSim.BiggestGroupCell(diagonal, new Vector2Int(3, 3), 1f, Vector2.zero, new Vector2(1.5f, 1.5f), 3f, none, null, out p, out n);
            Assert.Equal((new Vector2(2.5f, 2.5f), 6u), (p, n));           // corners do not join cells
            // All-empty counts form no group.
            Assert.False(FluidSim.BiggestGroupCell(new uint[7], dims, 1f, Vector2.zero, at, 10f, none, null, out _, out _));
        }

        [Fact]
        public void ThePoolStartsAtTheLevelsPourAndGrowsByHalfInWholeBlocks()
        {
            // The first argument caps the start. A pour of 5000 rounds up to five 1024 blocks, a
            // pour of 10 to one block, and a pour of 0 gives the full cap.
            Assert.Equal(400000, FluidSim.InitialCapacityFor(400000, 1048576));
            Assert.Equal(5120, FluidSim.InitialCapacityFor(400000, 5000));
            Assert.Equal(1024, FluidSim.InitialCapacityFor(400000, 10));
            Assert.Equal(400000, FluidSim.InitialCapacityFor(400000, 0));
            // Growth is by half, 2048 to 3072, when that covers the need. A need of 5000 rounds up
            // to whole blocks, 5120, and the cap turns 4500 into 4000.
            Assert.Equal(3072, FluidSim.NextCapacityFor(2048, 2100, 400000));
            Assert.Equal(5120, FluidSim.NextCapacityFor(2048, 5000, 400000));
            Assert.Equal(4000, FluidSim.NextCapacityFor(3000, 3001, 4000));
            // The values fit a thirty-second of the maximum, 400000 / 32 = 12500, held between 256
            // and 16384.
            Assert.Equal(12500, FluidSim.OrdnanceReserveFor(400000));
            Assert.Equal(256, FluidSim.OrdnanceReserveFor(1024));
            Assert.Equal(16384, FluidSim.OrdnanceReserveFor(4000000));
        }

        /// <summary>
        /// Extracts the x coordinates so that single-row hop lists compare as plain arrays.
        /// </summary>
        static float[] Xs(List<Vector2> points)
        {
            var xs = new float[points.Count];
            for (int i = 0; i < xs.Length; i++) xs[i] = points[i].x;
            return xs;
        }
    }
}
