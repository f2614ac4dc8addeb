using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    // The base as the village sees it: where the base lies, and how far inland
    // each point is (the baked base depth in world units, read bilinear as the
    // soak shader reads the same bytes).
    public sealed class VillageGround
    {
        public readonly Rect Bounds;
        public readonly float MaxDepth;
        private readonly byte[] depth;
        private readonly bool[] onBase;
        private readonly int w, h;
        private readonly Vector2 origin;
        private readonly float texel;

        public VillageGround(TerrainField field, byte[] bakedDepth, float bakedMax)
        {
            w = field.Width; h = field.Height;
            origin = field.OriginWS; texel = field.TexelSize;
            // No bake for this field's version: bake it here, as the GPU side does.
            if (bakedDepth == null) bakedDepth = TerrainFieldGpu.BakeBaseDepthBytes(field, out bakedMax);
            depth = bakedDepth;
            MaxDepth = bakedMax;
            onBase = new bool[w * h];
            int x0 = w, y0 = h, x1 = -1, y1 = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Only material values of 4 and up count as base; every other texel stays off
                    // the base and outside Bounds.
                    if (field.Material[y * w + x] < 4) continue;
                    onBase[y * w + x] = true;
                    x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x);
                    // Rows are scanned upward, so the last base row seen is the highest and y1
                    // needs no Max.
                    y0 = Mathf.Min(y0, y); y1 = y;
                }
            // With no base texel at all, Bounds is an empty rect at the field origin rather than
            // an inverted one.
            Bounds = x1 < 0 ? new Rect(origin, Vector2.zero)
                : new Rect(origin + new Vector2(x0, y0) * texel, new Vector2(x1 - x0 + 1, y1 - y0 + 1) * texel);
        }

        public bool OnBase(Vector2 p)
        {
            int x = Mathf.FloorToInt((p.x - origin.x) / texel), y = Mathf.FloorToInt((p.y - origin.y) / texel);
            return x >= 0 && y >= 0 && x < w && y < h && onBase[y * w + x];
        }

        public float Depth(Vector2 p)
        {
            // The half-texel shift puts texel centres on whole numbers, so the lerp runs between
            // centres as a bilinear sampler does. A point half a texel past the origin gives u = 0
            // and reads texel 0 unblended.
            float u = (p.x - origin.x) / texel - 0.5f, v = (p.y - origin.y) / texel - 0.5f;
            int x = Mathf.FloorToInt(u), y = Mathf.FloorToInt(v);
            float fx = u - x, fy = v - y;
            return Mathf.Lerp(Mathf.Lerp(At(x, y), At(x + 1, y), fx), Mathf.Lerp(At(x, y + 1), At(x + 1, y + 1), fx), fy);
        }

        /// <summary>
        /// Clamping repeats the edge texels outside the field. Each byte maps linearly onto
        /// 0..BaseDepthScale, so 255 reads as BaseDepthScale.
        /// </summary>
        private float At(int x, int y) =>
            depth[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)] * (TerrainFieldGpu.BaseDepthScale / 255f);
    }

    public sealed class VillagePlan
    {
        public readonly List<PlacedBuilding> Buildings = new List<PlacedBuilding>();
        public readonly List<PlacedProp> Props = new List<PlacedProp>();
        public VillageRoads Roads;
    }

    // A house as placed: its art, where it stands, its door step, the three
    // depths its flood stage is read at (its wettest point, its middle, its
    // driest point) and the stage it has reached.
    public sealed class PlacedBuilding
    {
        public VillageArt.House Kind;
        public Vector2 Centre;
        public Rect Footprint;
        public Vector2 Door;
        public float Near, Mid, Far;
        public FloodStage Stage;
    }

    // A prop as placed: Body is the part that stands on the ground (sorted at,
    // and walked round when it Blocks); Depth is read at the body.
    public sealed class PlacedProp
    {
        public string Key;
        public VillageArt.Role Role;
        public Vector2 Centre;
        public Rect Body;
        public bool Blocks;
        public float Depth;
    }

    // The roads, one mask over the village's walk grid. The terrain draws them
    // from Texture: red marks road, green picks one of the theme's three tones.
    public sealed class VillageRoads
    {
        public const int PixelsPerCell = 4;
        public readonly Rect Rect;
        private readonly bool[] on;
        private readonly int w, h;

        public int Count { get; private set; }

        public VillageRoads(VillageGround ground)
        {
            w = VillageMap.Cols(ground); h = VillageMap.Rows(ground);
            on = new bool[w * h];
            Rect = new Rect(ground.Bounds.min, new Vector2(w, h) * VillageMap.Cell);
        }

        public bool On(int cell) => on[cell];

        public void Paint(int cell)
        {
            // Painting a cell twice changes nothing, so Count is the number of distinct road
            // cells.
            if (on[cell]) return;
            on[cell] = true;
            Count++;
        }

        public Texture2D Texture(int seed)
        {
            int pw = w * PixelsPerCell, ph = h * PixelsPerCell;
            var tex = new Texture2D(pw, ph, TextureFormat.RGBA32, false)
            {
                name = "Village roads", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            };
            var px = new Color32[pw * ph];
            var rng = new System.Random(seed);
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; x++)
                {
                    // A tone is drawn for every pixel, road or not, so the same seed and size give
                    // each pixel the same tone whatever is paved.
                    int tone = rng.Next(3);
                    // Each cell covers a 4x4 block: pixel (5, 9) reads cell (1, 2). Green is 0,
                    // 127 or 254. Pixels off the road keep the default all-zero colour.
                    if (on[y / PixelsPerCell * w + x / PixelsPerCell]) px[y * pw + x] = new Color32(255, (byte)(tone * 127), 0, 255);
                }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }
    }

    // Lays the village out on the base from the level's seed: houses clustered
    // round an open square at the base's deepest point, a road from every door
    // to the square, then the set's props by role.
    public static class VillageLayout
    {
        public const float Px = 1f / 16f;
        public const float HouseGap = 0.75f;      // the lane between two houses
        public const float InlandMin = 0.5f;      // no wall nearer the rim than this
        public const float SquareClear = 1f;      // the open square
        public const float DoorStep = 0.3f;       // where a visitor stands, below the door
        public const float AreaPerHouse = 12f;
        public const float AreaPerTree = 20f, AreaPerShrub = 10f;
        public const int MaxHouses = 24;
        public const int Tries = 48;

        public static VillagePlan Plan(VillageGround ground, int seed, VillageArt.Set art)
        {
            var rng = new System.Random(seed);
            var plan = new VillagePlan { Roads = new VillageRoads(ground) };
            var land = new List<Vector2>();
            Vector2 square = ground.Bounds.center;
            float deepest = float.MinValue;
            int cols = VillageMap.Cols(ground), rows = VillageMap.Rows(ground);
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                {
                    Vector2 c = ground.Bounds.min + new Vector2(x + 0.5f, y + 0.5f) * VillageMap.Cell;
                    if (!ground.OnBase(c)) continue;
                    land.Add(c);
                    float d = ground.Depth(c);
                    // Strict > keeps the first of equally deep cells, in row order.
                    if (d > deepest) { deepest = d; square = c; }
                }
            // Every later pick draws from land, so it must not be empty.
            if (land.Count == 0) return plan;
            float area = land.Count * VillageMap.Cell * VillageMap.Cell;

            // Houses: each kind in turn, at the fitting spot nearest the square.
            var kinds = (VillageArt.House[])art.Houses.Clone();
            Shuffle(kinds, rng);
            // For example, 150 square units of base gives 12 houses; never more than MaxHouses.
            int want = Mathf.Min(MaxHouses, Mathf.FloorToInt(area / AreaPerHouse));
            // The loop stops once enough houses stand, or after every kind in a row has failed. A
            // success resets the count. With no house kinds it never runs, so n % 0 is never
            // reached.
            for (int n = 0, misses = 0; plan.Buildings.Count < want && misses < kinds.Length; n++)
            {
                VillageArt.House kind = kinds[n % kinds.Length];
                Vector2 size = new Vector2(kind.W, kind.H) * Px;
                float best = float.MaxValue;
                Rect at = default;
                for (int t = 0; t < Tries; t++)
                {
                    // The rect is centred on a random base cell, with its corner snapped to the
                    // pixel grid.
                    Rect r = new Rect(Snap(land[rng.Next(land.Count)] - size * 0.5f), size);
                    float far = Far(r, square);
                    // The cheap distance test comes first, so HouseFits only runs for a spot that
                    // would beat the best so far.
                    if (far < best && HouseFits(ground, plan.Buildings, kind, r, far)) { best = far; at = r; }
                }
                if (best == float.MaxValue) { misses++; continue; }
                misses = 0;
                plan.Buildings.Add(Building(ground, kind, at));
            }

            // Roads, nearest door first, so the later ones join the earlier.
            plan.Buildings.Sort((a, b) => (a.Door - square).sqrMagnitude.CompareTo((b.Door - square).sqrMagnitude));
            var map = new VillageMap(ground, plan.Buildings, new List<Rect>(), plan.Roads);
            var cells = new List<int>();
            var cut = new List<PlacedBuilding>();
            foreach (PlacedBuilding b in plan.Buildings)
                if (map.Path(b.Door, square, cells)) map.Pave(cells);
                else cut.Add(b);
            foreach (PlacedBuilding b in cut) plan.Buildings.Remove(b);

            // The square's things ring its middle; each house gets a thing at
            // its side, maybe one by the door and one in the yard.
            foreach (VillageArt.Prop p in art.With(VillageArt.Role.Square))
                for (int t = 0; t < Tries; t++)
                {
                    // The radius falls in [0.8, 1.8), just inside the square's clearance and out
                    // past it.
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f, r = SquareClear * 0.8f + (float)rng.NextDouble();
                    if (Put(plan, ground, map, square, p, square + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r)) break;
                }
            VillageArt.Prop[] side = Of(art, VillageArt.Role.Side), door = Of(art, VillageArt.Role.Door), yard = Of(art, VillageArt.Role.Yard);
            foreach (PlacedBuilding b in plan.Buildings)
            {
                Rect f = b.Footprint;
                if (side.Length > 0)
                {
                    VillageArt.Prop p = side[rng.Next(side.Length)];
                    // The prop's base lines up with the house's lower edge, two pixels clear of
                    // the wall.
                    float half = p.W * Px * 0.5f + 2f * Px, y = f.yMin + p.H * Px * 0.5f;
                    bool left = rng.NextDouble() < 0.5;
                    // If the chosen side is taken, the other side is tried once.
                    if (!Put(plan, ground, map, square, p, new Vector2(left ? f.xMin - half : f.xMax + half, y)))
                        Put(plan, ground, map, square, p, new Vector2(left ? f.xMax + half : f.xMin - half, y));
                }
                if (door.Length > 0 && rng.NextDouble() < 0.6)
                {
                    VillageArt.Prop p = door[rng.Next(door.Length)];
                    float off = (0.45f + p.W * Px * 0.5f) * (rng.NextDouble() < 0.5 ? -1f : 1f);
                    // The prop's top sits two pixels below the footprint, beside the door by its
                    // half width plus 0.45.
                    float y = f.yMin - p.H * Px * 0.5f - 2f * Px;
                    if (!Put(plan, ground, map, square, p, new Vector2(b.Door.x + off, y)))
                        Put(plan, ground, map, square, p, new Vector2(b.Door.x - off, y));
                }
                if (yard.Length > 0 && rng.NextDouble() < 0.5)
                {
                    VillageArt.Prop p = yard[rng.Next(yard.Length)];
                    for (int t = 0; t < Tries / 4; t++)
                    {
                        // The yard reaches one unit past each side and below the house, but only
                        // half a unit above it.
                        Vector2 at = new Vector2(Mathf.Lerp(f.xMin - 1f, f.xMax + 1f, (float)rng.NextDouble()),
                            Mathf.Lerp(f.yMin - 1f, f.yMax + 0.5f, (float)rng.NextDouble()));
                        if (Put(plan, ground, map, square, p, at)) break;
                    }
                }
            }
            // For example, 200 square units of base asks for 10 trees and 20 shrubs. A prop that
            // finds no spot in its tries is skipped.
            Scatter(plan, ground, map, square, Of(art, VillageArt.Role.Tree), Mathf.RoundToInt(area / AreaPerTree), land, rng);
            Scatter(plan, ground, map, square, Of(art, VillageArt.Role.Shrub), Mathf.RoundToInt(area / AreaPerShrub), land, rng);
            return plan;
        }

        private static void Scatter(VillagePlan plan, VillageGround ground, VillageMap map, Vector2 square,
            VillageArt.Prop[] props, int count, List<Vector2> land, System.Random rng)
        {
            if (props.Length == 0) return;
            for (int n = 0; n < count; n++)
            {
                VillageArt.Prop p = props[rng.Next(props.Length)];
                for (int t = 0; t < Tries / 4; t++)
                    if (Put(plan, ground, map, square, p, land[rng.Next(land.Count)])) break;
            }
        }

        // A house fits on base ground InlandMin deep, its door step on the
        // base, clear of the square and a lane's width from every other house.
        private static bool HouseFits(VillageGround ground, List<PlacedBuilding> placed, VillageArt.House kind, Rect r, float far)
        {
            // The cheap single-point tests run before the loops.
            if (far < SquareClear || !ground.OnBase(DoorOf(kind, r))) return false;
            foreach (PlacedBuilding b in placed)
                if (Grow(b.Footprint, HouseGap).Overlaps(r)) return false;
            foreach (Vector2 p in Over(r))
                if (!ground.OnBase(p) || ground.Depth(p) < InlandMin) return false;
            return true;
        }

        private static PlacedBuilding Building(VillageGround ground, VillageArt.House kind, Rect r)
        {
            var b = new PlacedBuilding
            {
                Kind = kind, Centre = r.center, Footprint = r, Door = DoorOf(kind, r),
                Mid = ground.Depth(r.center),
            };
            // Near and Far start at the middle depth and widen to the smallest and largest depth
            // sampled over the footprint.
            b.Near = b.Far = b.Mid;
            foreach (Vector2 p in Over(r))
            {
                float d = ground.Depth(p);
                b.Near = Mathf.Min(b.Near, d);
                b.Far = Mathf.Max(b.Far, d);
            }
            return b;
        }

        // A prop stands on the base, off the houses, the door steps and every
        // other prop; one that blocks also keeps off the roads and the square.
        private static bool Put(VillagePlan plan, VillageGround ground, VillageMap map, Vector2 square, VillageArt.Prop art, Vector2 at)
        {
            Vector2 size = new Vector2(art.W, art.H) * Px;
            Vector2 centre = Snap(at - size * 0.5f) + size * 0.5f;
            bool tree = art.Role == VillageArt.Role.Tree;
            // Shrubs, and keys containing "_rug", never block.
            bool blocks = art.Role != VillageArt.Role.Shrub && !art.Key.Contains("_rug");
            // A tree's body is its trunk: 40% of the sprite's width and 25% of its height. Other
            // props use their full width and half their height, never under 3 pixels. A 32x48 px
            // tree gives a 0.8 x 0.75 body at the sprite's foot.
            float bw = size.x * (tree ? 0.4f : 1f), bh = Mathf.Max(size.y * (tree ? 0.25f : 0.5f), 3f * Px);
            var body = new Rect(centre.x - bw * 0.5f, centre.y - size.y * 0.5f, bw, bh);
            // A blocking body grown by half the clearance may not cover the square's centre.
            if (blocks && Grow(body, SquareClear * 0.5f).Contains(square)) return false;
            foreach (Vector2 p in Over(body))
                if (!ground.OnBase(p) || blocks && map.OnRoad(p)) return false;
            foreach (PlacedBuilding b in plan.Buildings)
                if (Grow(b.Footprint, 0.1f).Overlaps(body) || Grow(body, 0.4f).Contains(b.Door)) return false;
            foreach (PlacedProp q in plan.Props)
                if (Grow(q.Body, 2f * Px).Overlaps(body)) return false;
            plan.Props.Add(new PlacedProp
            {
                Key = art.Key, Role = art.Role, Centre = centre, Body = body, Blocks = blocks, Depth = ground.Depth(body.center),
            });
            return true;
        }

        private static Vector2 DoorOf(VillageArt.House kind, Rect r) =>
            new Vector2(r.xMin + (kind.Door + 0.5f) * Px, r.yMin - DoorStep);

        // How far the square lies from a rect.
        private static float Far(Rect r, Vector2 p) =>
            new Vector2(Mathf.Max(r.xMin - p.x, 0f, p.x - r.xMax), Mathf.Max(r.yMin - p.y, 0f, p.y - r.yMax)).magnitude;

        private static Rect Grow(Rect r, float by) => new Rect(r.xMin - by, r.yMin - by, r.width + 2f * by, r.height + 2f * by);

        private static Vector2 Snap(Vector2 p) => new Vector2(Mathf.Round(p.x / Px) * Px, Mathf.Round(p.y / Px) * Px);

        // Points a walk cell apart over a rect, its edges included.
        private static IEnumerable<Vector2> Over(Rect r)
        {
            // Both edges are included, so an (nx+1) by (ny+1) set of points is sampled, no more
            // than a cell apart. Even a rect thinner than a cell gets both of its edges tested.
            int nx = Mathf.Max(1, Mathf.CeilToInt(r.width / VillageMap.Cell)), ny = Mathf.Max(1, Mathf.CeilToInt(r.height / VillageMap.Cell));
            for (int y = 0; y <= ny; y++)
                for (int x = 0; x <= nx; x++)
                    yield return new Vector2(r.xMin + r.width * x / nx, r.yMin + r.height * y / ny);
        }

        private static VillageArt.Prop[] Of(VillageArt.Set art, VillageArt.Role role) =>
            new List<VillageArt.Prop>(art.With(role)).ToArray();

        private static void Shuffle<T>(T[] a, System.Random rng)
        {
            for (int i = a.Length - 1; i > 0; i--)
            {
                // This is a Fisher–Yates shuffle: j falls in [0, i], so every order is equally
                // likely.
                int j = rng.Next(i + 1);
                (a[i], a[j]) = (a[j], a[i]);
            }
        }
    }
}
