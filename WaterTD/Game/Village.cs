/*
 * Runs a level's village: Build, reached through Attach, lays out houses, props, a sandbag line
 * and villagers from a seed, then every Update compares each house, sandbag and prop against one
 * stain front taken from the base's lost health and swaps sprites as they flood. While a wave
 * runs, the fluid grid is requested in short bursts and landed in a spare water map that is
 * swapped in only when it holds water. Villagers are ticked nearest-to-a-death first, their moods
 * become chat lines in BubbleRules, and each is drawn right after its tick. Deaths passed to
 * ReportDeaths wait in a list that the next Update reads and clears. Until Build has run, ground
 * is null and Update does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Fluid;
using WaterTD.Localization;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    // The village, part of the fight rather than a backdrop. Houses flood and
    // cannot be rebuilt; one field - the StainFront - covers the level, so there
    // is no hard edge between "wet" and "dry".
    public sealed partial class Village : MonoBehaviour
    {
        /// <summary>
        /// When set, DrawBubbles hides every bubble view; villagers still say lines into the rules,
        /// so only the drawing stops.
        /// </summary>
        public bool Quiet;
        /// <summary>
        /// Houses, props and villagers share Order; BubbleOrder is higher so bubbles sort above
        /// them.
        /// </summary>
        private const int Order = 4, BubbleOrder = 12;
        private const float BubbleAboveFeet = 0.95f;
        /// <summary>
        /// FloodProps picks ScorchTint for the "_lava" sheet, PaintTint for "_swarm" and WetTint
        /// for any other sheet.
        /// </summary>
        private static readonly Color WetTint = new Color(0.78f, 0.84f, 0.95f);
        private static readonly Color ScorchTint = new Color(0.55f, 0.42f, 0.38f);
        private static readonly Color PaintTint = new Color(0.82f, 0.76f, 0.86f);
        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points here, so destroying an older
        /// village cannot null a newer one.
        /// </summary>
        public static Village Live { get; private set; }

        private LevelController game;
        private FluidSim sim;
        private TerrainRenderer terrainRenderer;
        private VillageGround ground;
        private VillageMap map;
        /// <summary>
        /// Shares its indexes with buildingViews and with VillagerBrain.Building, so index i names
        /// the same house everywhere.
        /// </summary>
        private List<PlacedBuilding> buildings;
        private VillageArt.Set art;
        private VillagePlan plan;
        private Texture2D roadTex;
        /// <summary>
        /// One per prop: -1 while the prop stands, then the time its sinking began.
        /// </summary>
        private float[] propGoneAt;
        /// <summary>
        /// Facing per villager: 0 when heading down, 1 up, 2 right, 3 left; it picks the frame row
        /// in DrawVillager.
        /// </summary>
        private int[] dirs;
        private float[] dirSince;
        private float[] animPhase;
        private SpriteLibrary library;
        private System.Random rng;
        /// <summary>
        /// Earliest time PairChats will look for a pair again.
        /// </summary>
        private float nextChat;
        /// <summary>
        /// The last reading that had water, kept with lastWaterAt so HoldWater can bridge gaps in
        /// the grid.
        /// </summary>
        private WaterReading lastWater;

        private const int PoseCount = 7;
        private const float FacingHold = 1.25f;
        private const float FacingMinTime = 0.25f;

        // Two people per house, whatever the biome, capped at MaxVillagers.
        public static int PopulationFor(int buildingCount) =>
            buildingCount <= 0 ? 0 : Mathf.Min(2 * buildingCount, MaxVillagers);

        // Chat bubbles ride the camera's zoom: hidden below 12 screen pixels per
        // unit, fully visible from 16.
        public static float BubbleAlpha(float screenPxPerUnit) =>
            Mathf.Clamp01(Mathf.InverseLerp(12f, 16f, screenPxPerUnit));

        // A quick pop in, a slower fade out. Outside its life a bubble is not
        // drawn at all.
        public static float BubbleLifeAlpha(float age, float life)
        {
            // With a life of 1.8: at age 0.06 pop is 0.5 and fade 1, so 0.5; at age 1.65 pop is 1
            // and fade 0.5, so 0.5.
            if (age < 0f || age > life) return 0f;
            float pop = Mathf.Clamp01(age / 0.12f);
            float fade = Mathf.Clamp01((life - age) / 0.3f);
            return Mathf.Min(pop, fade);
        }

        /// <summary>
        /// Orders indexes by squared distance to the closest hit; the comparison delegate is made
        /// once and the distance buffer only grows, so repeated calls allocate nothing once it is
        /// big enough.
        /// </summary>
        public sealed class NearestHitSorter
        {
            private readonly Comparison<int> byDistance;
            private float[] dist = Array.Empty<float>();

            public NearestHitSorter() =>
                byDistance = (a, b) => dist[a].CompareTo(dist[b]);

            /// <summary>
            /// order.Length sets how many positions are read, so positions must hold at least that
            /// many; with no hits the order stays 0..n-1.
            /// </summary>
            public void Order(IReadOnlyList<Vector2> positions, IReadOnlyList<Vector2> hits, int[] order)
            {
                int n = order.Length;
                for (int i = 0; i < n; i++) order[i] = i;
                if (hits == null || hits.Count == 0) return;
                // A larger buffer left from an earlier call is fine: Sort only compares indexes
                // below n.
                if (dist.Length < n) dist = new float[n];

                for (int i = 0; i < n; i++)
                {
                    float best = float.MaxValue;
                    for (int h = 0; h < hits.Count; h++)
                    {
                        // Squared lengths keep the same ordering as true distances without a
                        // square root.
                        float d = (positions[i] - hits[h]).sqrMagnitude;
                        if (d < best) best = d;
                    }
                    dist[i] = best;
                }
                // Positions (0,0) and (5,0) with one hit at (4,0) give distances 16 and 1, so the
                // order becomes [1, 0].
                Array.Sort(order, byDistance);
            }
        }

        /// <summary>
        /// Allocating form for one-off use; Update uses the shared sorter and its buffers instead.
        /// </summary>
        public static int[] OrderByNearestHit(IReadOnlyList<Vector2> positions, IReadOnlyList<Vector2> hits)
        {
            var order = new int[positions.Count];
            new NearestHitSorter().Order(positions, hits, order);
            return order;
        }

        // The water grid is asked for on a coarse cadence: the first few frames
        // of every period.
        public const int GridBurstPeriod = 30;
        public const int GridBurstFrames = 2;

        /// <summary>
        /// Frame 61 with period 30 and 2 burst frames gives 1, so true; frame 32 gives 2, so false.
        /// A negative frame is folded back, so -29 gives 1; a zero period throws on the integer
        /// remainder.
        /// </summary>
        public static bool GridBurst(int frame, int period, int burstFrames)
        {
            // C# keeps the dividend's sign in %, which is why the next line adds the period.
            int at = frame % period;
            if (at < 0) at += period;
            return at < burstFrames;
        }

        // A fresh reading wins; otherwise the last one is held for a while,
        // then nothing.
        public static WaterReading HoldWater(WaterReading fresh, WaterReading last, float lastAt, float now, float hold) =>
            fresh.Any ? fresh : now - lastAt <= hold ? last : default(WaterReading);

        /// <summary>
        /// Passed as the hold to HoldWater: a reading outlives its last sighting by up to a second.
        /// </summary>
        public const float WaterHoldSeconds = 1f;

        public const int MaxVillagers = 48;

        /// <summary>
        /// Given to UnderWater.Sink for every sandbag view.
        /// </summary>
        public const int WaterlineQueue = 2991;

        // A prop sinks once the front is a unit past its depth, fading out over
        // PropSinkSeconds.
        public const float PropSinkPast = 1f;
        public const float PropSinkSeconds = 0.6f;

        /// <summary>
        /// The level's flood sheet suffix, read once in Build; it picks prop tints and the wet
        /// sprite runs.
        /// </summary>
        private string sheet = "";
        private readonly List<SpriteRenderer> propViews = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> buildingViews = new List<SpriteRenderer>();
        private readonly List<VillagerBrain> brains = new List<VillagerBrain>();
        private readonly List<SpriteRenderer> villagerViews = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> bubbleViews = new List<SpriteRenderer>();
        /// <summary>
        /// Holds the live bubbles: who says what, where and until when.
        /// </summary>
        private readonly BubbleRules rules = new BubbleRules();
        /// <summary>
        /// Death positions from ReportDeaths; Update clears them after use, and on its early
        /// return, so they never pile up.
        /// </summary>
        private readonly List<Vector2> hits = new List<Vector2>();
        /// <summary>
        /// Keyed by speaker, line and end time, so a line said again gets its side chosen afresh;
        /// stale keys are pruned in DrawBubbles.
        /// </summary>
        private readonly Dictionary<(int id, string what, float at), bool> bubbleTailLeft = new Dictionary<(int id, string what, float at), bool>();

        // Double-buffered: the map villagers read stays untouched while the
        // spare is rebuilt.
        private WaterMap waterMap = new WaterMap(), waterSpare = new WaterMap();
        /// <summary>
        /// Far in the past, so nothing counts as held before the first real reading.
        /// </summary>
        private float lastWaterAt = -99f;

        // The water map is rebuilt when the grid version moves, at most every
        // WaterRebuildFrames frames, or at once when the crop changes.
        private int waterBuiltVersion = -1;
        /// <summary>
        /// Starts far back so the first rebuild passes the frame-gap check; the -1 version likewise
        /// differs from any grid version.
        /// </summary>
        private int waterBuiltFrame = -1000;
        private const int WaterRebuildFrames = 10;
        /// <summary>
        /// Starts as an empty rect, so the first crop also differs and forces a build.
        /// </summary>
        private Rect waterBuiltBounds;
        /// <summary>
        /// Reading returned by the latest build into waterSpare; it is reused on frames that do not
        /// rebuild.
        /// </summary>
        private WaterReading waterBuilt;

        /// <summary>
        /// One sandbag sprite: its stage keys, a variant frame, the depths of its near edge, middle
        /// and far edge, and the stage it now shows.
        /// </summary>
        private sealed class Piece
        {
            public SpriteRenderer View;
            public string[] Keys;
            public int Frame;
            public float Near, Mid, Far;
            public FloodStage Stage;
        }

        private readonly List<Piece> pieces = new List<Piece>();
        /// <summary>
        /// Sized to the villager count and reallocated only when that count changes.
        /// </summary>
        private int[] orderBuf = Array.Empty<int>();
        private Vector2[] positionsBuf = Array.Empty<Vector2>();
        private readonly NearestHitSorter sorter = new NearestHitSorter();
        /// <summary>
        /// Sized looks by poses.
        /// </summary>
        private readonly string[,] villagerKeys = new string[VillageArt.Looks, PoseCount];

        /// <summary>
        /// The two key arrays are built once and shared by every bag of that orientation.
        /// </summary>
        private void BuildWaterline(WaterlinePlan plan)
        {
            var ns = StageKeys("sandbag_ns", sheet);
            var ew = StageKeys("sandbag_ew", sheet);
            foreach (Bag b in plan.bags)
            {
                // Half the bag's extent across the depth: north-south bags use BagNS.x, east-west
                // ones BagEW.y. With depth 5 and half 0.25, near is 4.75 and far 5.25.
                float half = (b.ns ? Waterline.BagNS.x : Waterline.BagEW.y) * 0.5f;
                AddPiece("Sandbag", b.ns ? ns : ew, b.variant, b.at,
                    sortY: b.at.y - b.course * Waterline.Course,
                    near: b.depth - half, mid: b.depth, far: b.depth + half);
            }
        }

        /// <summary>
        /// Each sandbag reads the same front as the houses; only pieces whose stage changes get a
        /// new sprite.
        /// </summary>
        private void FloodWaterline(float front)
        {
            foreach (Piece p in pieces)
            {
                var here = BuildingFlood.Advance(
                    p.Stage, BuildingFlood.StageFor(p.Near, p.Mid, p.Far, front));
                // A sandbag has no rows past Flooded; stop it at the top row it has.
                if ((int)here > (int)FloodStage.Flooded) here = FloodStage.Flooded;
                // An unchanged stage skips the frame lookup.
                if (here == p.Stage) continue;
                p.Stage = here;
                SetPiece(p);
            }
        }

        /// <summary>
        /// Pieces get sorting order 0; their sprite is set before Snap because Snap needs the
        /// sprite's size to align it, and returns the point unchanged without one.
        /// </summary>
        private void AddPiece(string name, string[] keys, int frame, Vector2 at, float sortY, float near, float mid, float far)
        {
            var view = NewRenderer(name, 0);
            var p = new Piece { View = view, Keys = keys, Frame = frame, Near = near, Mid = mid, Far = far };
            SetPiece(p);
            UnderWater.Sink(view, WaterlineQueue);
            Place(view.transform, Snap(at, view.sprite), sortY);
            pieces.Add(p);
        }

        private void SetPiece(Piece p)
        {
            // The stage is clamped to the last key, so a stage beyond the array reuses its final
            // row.
            var frames = library.ResolveFrames(p.Keys[Mathf.Min((int)p.Stage, p.Keys.Length - 1)]);
            // The variant wraps around the frames the run has.
            p.View.sprite = frames[p.Frame % frames.Length];
        }

        /// <summary>
        /// Creates nothing and returns null when the game, the GPU field holder or its field is
        /// missing.
        /// </summary>
        public static Village Attach(Transform parent, LevelController game, TerrainFieldGpu gpu, TerrainRenderer renderer, FluidSim sim)
        {
            if (game == null || gpu == null || gpu.Field == null) return null;
            var go = new GameObject("Village");
            go.transform.SetParent(parent, false);
            var v = go.AddComponent<Village>();
            v.Build(game, gpu.Field, renderer, sim, gpu.BakedBaseDepthFor(gpu.Field), gpu.MaxBaseDepth);
            return v;
        }

        /// <summary>
        /// Order matters: ground feeds the plan, the waterline is planned from the buildings before
        /// the map because its blockers must be kept out of the map, and spots need the finished
        /// map.
        /// </summary>
        private void Build(LevelController g, TerrainField field, TerrainRenderer renderer, FluidSim fluid, byte[] bakedDepth, float bakedMax)
        {
            game = g; sim = fluid; terrainRenderer = renderer;
            sheet = g.FloodSheet;
            library = SpriteLibrary.Load();
            ground = new VillageGround(field, bakedDepth, bakedMax);
            // The seed comes from the level name, so the same name gives the same layout,
            // waterline and villager starts.
            int seed = LevelAsset.SeedFor(g.Level != null ? g.Level.name : "");
            rng = new System.Random(seed);

            // Look 0 is used when there is no level.
            art = VillageArt.For(g.Level != null ? (int)g.Level.Theme.look : 0);
            plan = VillageLayout.Plan(ground, seed, art);
            buildings = plan.Buildings;

            // The line that keeps the village dry.
            var line = Waterline.Plan(ground, field, buildings, seed);
            // Rects the map treats as taken: the waterline's blockers plus every blocking prop's
            // body.
            var taken = new List<Rect>(line.Blockers());
            foreach (PlacedProp prop in plan.Props) if (prop.Blocks) taken.Add(prop.Body);
            map = new VillageMap(ground, buildings, taken, plan.Roads);
            map.Spots = VillageSpots.Build(map, buildings, plan.Props);
            BuildWaterline(line);

            // Roads go to the renderer only when there are some; the texture is kept so OnDestroy
            // can release it.
            if (terrainRenderer != null && plan.Roads != null && plan.Roads.Count > 0)
            {
                roadTex = plan.Roads.Texture(seed);
                terrainRenderer.SetRoads(roadTex, plan.Roads.Rect);
            }

            foreach (PlacedBuilding b in buildings)
            {
                var view = NewRenderer("House " + b.Kind.Key, Order);
                // Houses start on their dry sprite; Update swaps it only when a house's stage
                // changes.
                view.sprite = library.Resolve(SpriteKeys.Village(b.Kind.Key + "_dry"));
                // Sorted at its feet, decided once rather than every frame.
                Place(view.transform, Snap(b.Centre, view.sprite), b.Footprint.yMin);
                buildingViews.Add(view);
            }

            foreach (PlacedProp prop in plan.Props)
            {
                var view = NewRenderer("Prop " + prop.Key, Order);
                view.sprite = library.Resolve(SpriteKeys.Village(prop.Key));
                Place(view.transform, Snap(prop.Centre, view.sprite), prop.Body.yMin);
                propViews.Add(view);
            }
            // Parallel to plan.Props and propViews.
            propGoneAt = new float[plan.Props.Count];
            for (int i = 0; i < propGoneAt.Length; i++) propGoneAt[i] = -1f;

            int pop = PopulationFor(buildings.Count);
            dirs = new int[pop];
            dirSince = new float[pop];
            animPhase = new float[pop];
            for (int i = 0; i < pop; i++)
            {
                // dirSince sits well in the past, so the first frame may pick a
                // facing at once; a phase offset keeps everyone from animating
                // in step.
                dirSince[i] = -99f; animPhase[i] = i * 3;
            }
            // Brain ids equal their index, matching dirs, animPhase and villagerViews; looks cycle
            // with i % Looks.
            for (int i = 0; i < pop; i++)
            {
                var at = map.RandomStand(rng);
                brains.Add(new VillagerBrain(i, i % VillageArt.Looks, at));
                villagerViews.Add(NewRenderer("Villager " + i, Order));
            }
            // A pool of four views: at most the first four live bubbles are ever drawn.
            for (int i = 0; i < 4; i++)
            {
                var view = NewRenderer("Bubble " + i, BubbleOrder);
                view.enabled = false;
                bubbleViews.Add(view);
            }
        }

        /// <summary>
        /// One key per waterline stage; the first stage takes no sheet suffix, every later one
        /// takes the level's sheet.
        /// </summary>
        private static string[] StageKeys(string piece, string sheet)
        {
            var keys = new string[SpriteKeys.WaterlineStages.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                string what = piece + "_" + SpriteKeys.WaterlineStages[i];
                keys[i] = SpriteKeys.VillageRun(what, i > 0 ? sheet : "");
            }
            return keys;
        }

        /// <summary>
        /// Aligns a sprite's edges to a 16-per-unit pixel grid. With x 1.03 and width 15: 16.48 -
        /// 7.5 = 8.98 rounds to 9, plus 7.5 is 16.5, over 16 gives 1.03125, so the left edge sits
        /// on pixel 9.
        /// </summary>
        private static Vector2 Snap(Vector2 at, Sprite s)
        {
            if (s == null) return at;
            Rect r = s.rect;
            return new Vector2(
                (Mathf.Round(at.x * 16f - r.width * 0.5f) + r.width * 0.5f) / 16f,
                (Mathf.Round(at.y * 16f - r.height * 0.5f) + r.height * 0.5f) / 16f);
        }

        private SpriteRenderer NewRenderer(string name, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sortingOrder = order;
            return r;
        }

        /// <summary>
        /// Depth comes from sortY: sortY 10 gives z -0.195, keeping everything in a narrow band
        /// just below zero.
        /// </summary>
        private static void Place(Transform t, Vector2 at, float sortY)
        {
            t.position = new Vector3(at.x, at.y, -0.2f + sortY * 0.0005f);
        }

        private void Awake() => Live = this;

        /// <summary>
        /// The road texture is taken off the renderer only if the renderer still shows it, then
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (Live == this) Live = null;
            if (roadTex != null)
            {
                if (terrainRenderer != null && terrainRenderer.Roads == roadTex)
                    terrainRenderer.SetRoads(null, default);
                Destroy(roadTex);
            }
        }

        // Front against each prop's depth: tinted as the water reaches it,
        // faded out once it is under.
        private void FloodProps(float front, float now)
        {
            // The tint is chosen by sheet, and alpha carries the sink fade.
            Color tint = sheet == "_lava" ? ScorchTint
                : sheet == "_swarm" ? PaintTint : WetTint;
            for (int i = 0; i < propViews.Count; i++)
            {
                PlacedProp p = plan.Props[i];
                SpriteRenderer view = propViews[i];
                // A prop is left alone until the front comes within 0.3 of its depth. With depth 4
                // it tints from 3.7, starts sinking at 5 and is gone 0.6 s later.
                if (front < p.Depth - 0.3f) continue;
                // The sink start is stored once; later frames keep fading from it.
                if (front >= p.Depth + PropSinkPast && propGoneAt[i] < 0f) propGoneAt[i] = now;
                float fade = propGoneAt[i] < 0f ? 1f
                    : 1f - Mathf.Clamp01((now - propGoneAt[i]) / PropSinkSeconds);
                view.color = new Color(tint.r, tint.g, tint.b, fade);
                // Disabled at zero alpha; nothing here enables it again.
                if (fade <= 0f) view.enabled = false;
            }
        }

        /// <summary>
        /// Ignored before Build. Only deaths whose z truncates to 0 are kept, and they wait for the
        /// next Update.
        /// </summary>
        public void ReportDeaths(List<Vector3> deaths)
        {
            if (ground == null) return;
            foreach (Vector3 d in deaths) if ((int)d.z == 0) hits.Add(d);
        }

        private void Update()
        {
            // Clearing here keeps reported deaths from piling up while the village cannot run.
            if (game == null || game.Flow == null || ground == null)
            {
                hits.Clear();
                return;
            }
            float now = Time.time;
            float dt = Time.deltaTime;
            LevelPhase phase = game.Flow.Phase;
            // Soak is the base's lost fraction: 30 of 120 hp left gives 0.75; a missing base or
            // zero max gives 0.
            float soak = game.BaseHp != null && game.BaseHp.MaxHp > 0f
                ? 1f - Mathf.Clamp01(game.BaseHp.Hp / game.BaseHp.MaxHp) : 0f;
            // The stain's reach follows the renderer's: one field, one boundary.
            float reach = terrainRenderer != null ? terrainRenderer.SoakReach : ground.MaxDepth + 2.7f;
            // Without a renderer, reach and fringe fall back to fixed values.
            float fringe = terrainRenderer != null ? terrainRenderer.SoakFringe : 2.2f;
            float front = StainFront.Depth(soak, reach);
            WaterReading water = default(WaterReading);
            // Water is read only during a wave with water on the map; otherwise it stays empty and
            // villagers see no water.
            if (phase == LevelPhase.Wave && sim != null && game.WaterOnMap > 0)
            {
                Rect crop = ground.Bounds;
                // The grid is requested on burst frames for the village rows plus a 10-unit
                // margin.
                if (GridBurst(Time.frameCount, GridBurstPeriod, GridBurstFrames))
                    sim.WantGrid(crop.yMin - 10f, crop.yMax + 10f);

                // && binds tighter than ||: rebuild when the version moved and ten frames have
                // passed, or at once when the crop differs.
                bool land = sim.GridVersion != waterBuiltVersion
                    && Time.frameCount - waterBuiltFrame >= WaterRebuildFrames
                    || crop != waterBuiltBounds;
                if (land)
                {
                    // Built into the spare, so waterMap, which villagers query below, stays whole.
                    waterBuilt = waterSpare.Build(sim.GridCounts, sim.GridDims,
                        sim.CellSize, sim.GridOrigin, crop, 10f);
                    waterBuiltVersion = sim.GridVersion;
                    waterBuiltBounds = crop;
                    waterBuiltFrame = Time.frameCount;
                }
                var fresh = waterBuilt;
                // With no fresh water, last seen at 10.2: at 11.0 the gap 0.8 is within the hold,
                // so last is used; at 11.3 the reading is empty.
                water = HoldWater(fresh, lastWater, lastWaterAt, now, WaterHoldSeconds);
                if (fresh.Any)
                {
                    lastWater = fresh; lastWaterAt = now;
                    // Swapped only when a new build has water; an empty build stays in the spare
                    // and waterMap keeps the old map.
                    if (land) (waterMap, waterSpare) = (waterSpare, waterMap);
                }
            }

            // Houses: three reads of the one front per house.
            for (int i = 0; i < buildings.Count; i++)
            {
                PlacedBuilding b = buildings[i];
                // Stage is advanced from the house's stored stage and the three depths read
                // against the front.
                FloodStage stage = BuildingFlood.Advance(b.Stage, BuildingFlood.StageFor(b.Near, b.Mid, b.Far, front));
                if (stage == b.Stage) continue;
                b.Stage = stage;
                string what = b.Kind.Key + "_" + SpriteKeys.FloodStageNames[(int)stage];
                // A dry house uses the plain run; wet stages use the level's sheet.
                buildingViews[i].sprite = library.Resolve(SpriteKeys.VillageRun(what, stage == FloodStage.Dry ? "" : sheet));

                // Whoever was inside a flooded house is driven out.
                if (stage >= FloodStage.Flooded)
                    foreach (VillagerBrain vb in brains)
                        if (vb.Hidden && vb.Building == i)
                        {
                            // A flooded-out villager gets time, front, fringe and phase; the
                            // per-villager fields are filled in the main loop.
                            var flood = new VillageInputs
                            {
                                Now = now, Front = front, Fringe = fringe, Phase = phase
                            };
                            vb.FloodedOut(map, rng, flood);
                        }
            }

            // Sandbags and props read the same front as the houses this frame.
            FloodWaterline(front);
            FloodProps(front, now);

            // Conversation first, so its triggers are there to be spoken.
            PairChats(now, phase, front);

            // Villagers are visited nearest-to-a-death first, through a buffer
            // allocated once, so the frame allocates nothing.
            rules.Expire(now);
            Camera cam = Camera.main;
            // Screen pixels per world unit for an orthographic camera, e.g. 1080 pixels at size 5
            // gives 108; 0 otherwise, which leaves ScreenSnap a no-op.
            screenPpu = cam != null && cam.orthographic && cam.orthographicSize > 0
                ? cam.pixelHeight / (2f * cam.orthographicSize) : 0f;

            // Separation runs before positions are copied, so the order uses this frame's
            // separated positions.
            VillagerBrain.Separate(brains, map, dt);

            int n = brains.Count;
            if (orderBuf.Length != n) { orderBuf = new int[n]; positionsBuf = new Vector2[n]; }
            for (int i = 0; i < n; i++) positionsBuf[i] = brains[i].Pos;
            int[] order = orderBuf;
            sorter.Order(positionsBuf, hits, order);

            for (int r = 0; r < n; r++)
            {
                int i = order[r];
                var v = brains[i];
                // Measured from the man, not from the writing.
                Vector2 hitAt = default;
                bool near = false;
                // The first hit within 4 units (16 squared) is taken, not the closest one.
                foreach (Vector2 h in hits)
                {
                    var d = h - v.Pos;
                    if (d.sqrMagnitude >= 16f) continue;
                    near = true; hitAt = h; break;
                }
                // Where the water stands nearest to him, if there is any water.
                WaterReading here = water.Any ? waterMap.Nearest(v.Pos, 10f) : default(WaterReading);
                var inputs = new VillageInputs
                {
                    Dt = dt, Now = now, Phase = phase, Water = here,
                    Front = front, Fringe = fringe, HitNear = near, HitAt = hitAt
                };
                v.Tick(inputs, map, rng, brains);

                // A mood is turned into a line once and cleared, so it is not repeated next frame.
                if (v.Say is Mood said)
                {
                    // Just above the head, anchored to the feet.
                    Vector2 head = v.Pos + Vector2.up * BubbleAboveFeet;
                    bool flood = v.FloodEvent;
                    // A flood event always says "my_house"; other moods pick from the lines, given
                    // what is already on screen.
                    string line = flood ? "my_house" : VillageLines.Pick(said, rng, rules.OnScreen,
                        game != null && game.LavaRun);
                    rules.TrySay(v.Id, line, head, now, flood);
                    v.Say = null; v.FloodEvent = false;
                }

                // Someone indoors has nothing to say; anyone else's bubble
                // follows him.
                if (v.Hidden) rules.Forget(v.Id);
                else rules.Move(v.Id, v.Pos + Vector2.up * BubbleAboveFeet);

                DrawVillager(i, now);
            }
            // Cleared only after every villager has checked them.
            hits.Clear();
            DrawBubbles(now);
        }

        private float screenPpu;

        private void PairChats(float now, LevelPhase phase, float front)
        {
            // No chats during a wave or after a loss, and not before the next slot.
            if (now < nextChat || phase == LevelPhase.Wave || phase == LevelPhase.Lost) return;
            // The next attempt is 3 to 6 s away, whether or not a pair is found.
            nextChat = now + 3f + (float)rng.NextDouble() * 3f;

            for (int i = 0; i < brains.Count; i++)
            {
                var a = brains[i];
                if (a.State != VillagerState.Wander || a.Hidden) continue;
                for (int j = i + 1; j < brains.Count; j++)
                {
                    var b = brains[j];
                    if (b.State != VillagerState.Wander || b.Hidden) continue;
                    // Only partners within 3 units.
                    if ((a.Pos - b.Pos).sqrMagnitude > 9f) continue;

                    var mid = (a.Pos + b.Pos) * 0.5f;
                    var left = mid + Vector2.left * 0.45f;
                    var right = mid + Vector2.right * 0.45f;
                    // Both standing spots must be walkable and the midpoint deeper than the front.
                    if (!map.Walkable(left) || !map.Walkable(right) || map.Depth(mid) <= front) continue;

                    // Each faces the other; the first of the pair starts talking.
                    bool aLeft = a.Pos.x <= b.Pos.x;
                    a.StartChat(aLeft ? left : right, face: aLeft ? 1 : -1, now: now, seconds: 2.5f, replyDelay: 0f);
                    b.StartChat(aLeft ? right : left, face: aLeft ? -1 : 1, now: now, seconds: 2.5f, replyDelay: .7f);
                    a.Say = Mood.Chat;
                    // At most one pair starts per attempt.
                    return;
                }
            }
        }

        private static string AnimFor(VillagerPose p) => p switch
        {
            VillagerPose.Walk => "walk",
            VillagerPose.Run => "run",
            VillagerPose.Chat => "talk",
            VillagerPose.Lost => "sad",
            VillagerPose.Float => "float",
            VillagerPose.FloatPanic => "floatpanic",
            _ => "idle",
        };

        private static float FpsFor(VillagerPose p) => p switch
        {
            VillagerPose.Walk => 6f,
            VillagerPose.Run => 10f,
            VillagerPose.Chat => 4f,
            VillagerPose.Float => 3f,
            VillagerPose.FloatPanic => 6f,
            _ => 1f, // idle: a slow breath, not a march
        };

        // A swimmer has one row, not one per facing.
        private static bool Swims(VillagerPose p) =>
            p == VillagerPose.Float || p == VillagerPose.FloatPanic;

        /// <summary>
        /// Returns the row index kept in dirs, changing it only under the hysteresis and hold rules
        /// below.
        /// </summary>
        private int Facing(int i, VillagerBrain v, float now)
        {
            // Moving heads the way he actually goes; otherwise the drawn facing
            // is kept unless his state says where to look.
            var want = v.Walking ? v.Want : Vector2.zero;
            int wanted = dirs[i];
            if (want != Vector2.zero)
            {
                // Hysteresis, not a coin flip at 45 degrees: against the held
                // facing, the other axis has to win by FacingHold to take over.
                bool horizHeld = dirs[i] >= 2;
                float ax = Mathf.Abs(want.x), ay = Mathf.Abs(want.y);
                // Held right with want (1, 1.2): 1 × 1.25 ≥ 1.2 keeps horizontal. Held down with
                // the same want: 1 > 1.2 × 1.25 fails, so vertical stays.
                bool horiz = horizHeld ? ax * FacingHold >= ay : ax > ay * FacingHold;
                wanted = horiz ? (want.x > 0 ? 2 : 3) : (want.y > 0 ? 1 : 0);
            }
            else if (v.State == VillagerState.Nervous || v.State == VillagerState.Chat)
            {
                // Nervous and chatting villagers look along x only, by the sign of Face.
                wanted = v.Face > 0 ? 2 : 3;
            }
            else if (v.SpotFace >= 0) wanted = v.SpotFace;

            // A facing is held at least FacingMinTime, so it doesn't spin in place.
            if (wanted != dirs[i] && (now - dirSince[i] >= FacingMinTime || now < dirSince[i]))
            {
                // The now < dirSince case lets a facing change if the clock reads earlier than the
                // last change.
                dirs[i] = wanted;
                dirSince[i] = now;
            }
            return dirs[i];
        }

        /// <summary>
        /// Hidden villagers are switched off and drawn no further.
        /// </summary>
        private void DrawVillager(int i, float now)
        {
            VillagerBrain v = brains[i];
            SpriteRenderer view = villagerViews[i];
            view.enabled = !v.Hidden;
            if (v.Hidden) return;

            Sprite[] frames = library.ResolveFrames(VillagerKey(v.Look, v.Pose));
            bool swimming = Swims(v.Pose);
            // Frames are laid out one row per facing; with 16 frames and 4 facings there are 4 per
            // row. Swimmers use the whole run.
            int per = swimming ? frames.Length : Mathf.Max(1, frames.Length / VillageArt.Facings.Length);
            // Walks and runs step on distance, so the legs keep pace with the ground.
            bool striding = v.Pose == VillagerPose.Walk || v.Pose == VillagerPose.Run;
            // Stride phase grows with distance walked, scaled by pose, so standing still freezes
            // the legs.
            if (striding) animPhase[i] += v.Walked * FpsFor(v.Pose) / (v.Pose == VillagerPose.Run ? 2.6f : 0.9f);
            // Other poses run on the clock, offset by i × 3 so villagers differ.
            int f = (int)(striding ? animPhase[i] : now * FpsFor(v.Pose) + i * 3) % per;

            // The index is clamped to the last frame in case a run is shorter than expected.
            view.sprite = frames[Mathf.Min(frames.Length - 1, (swimming ? 0 : Facing(i, v, now) * per) + f)];
            view.flipX = false;
            // Sorted at the feet, like houses and props.
            Place(view.transform, ScreenSnap(v.Pos, screenPpu), v.Pos.y);
        }

        /// <summary>
        /// With ppu 108, x 1.234 becomes 133.272, rounds to 133, back to about 1.2315.
        /// </summary>
        public static Vector2 ScreenSnap(Vector2 at, float ppu) =>
            ppu <= 0f ? at : new Vector2(Mathf.Round(at.x * ppu) / ppu, Mathf.Round(at.y * ppu) / ppu);

        private void DrawBubbles(float now)
        {
            // One camera decides the look of every bubble on screen at once.
            Camera cam = Camera.main;
            // Without an orthographic camera, 32 pixels per unit is assumed, which is fully
            // visible.
            float vis = BubbleAlpha(cam != null && cam.orthographic
                ? cam.pixelHeight / (2f * cam.orthographicSize) : 32f);

            // Bubble view i shows live line i.
            var said = rules.Live;
            var seen = bubblesSeen; seen.Clear();
            for (int i = 0; i < bubbleViews.Count; i++)
            {
                var view = bubbleViews[i];
                if (Quiet || vis <= 0f || i >= said.Count) { view.enabled = false; continue; }

                var s = said[i];
                seen.Add((s.Who, s.Id, s.Until));
                // Opens the side the bubble has room for, and keeps that side
                // for as long as the bubble lives.
                if (!bubbleTailLeft.TryGetValue((s.Who, s.Id, s.Until), out bool tailLeft))
                {
                    var sprite = BubbleSprite(s.Id, true);
                    // The tail goes left when the bubble fits to the right of the speaker within
                    // the ground's right edge plus one unit.
                    tailLeft = s.At.x + sprite.bounds.size.x <= ground.Bounds.xMax + 1f;
                    bubbleTailLeft[(s.Who, s.Id, s.Until)] = tailLeft;
                }

                var bubble = BubbleSprite(s.Id, tailLeft);
                float w = bubble.bounds.size.x, h = bubble.bounds.size.y;

                view.sprite = bubble;
                // Zoom and age together decide how visible the bubble is.
                float age = now - (s.Until - 1.8f);
                view.color = new Color(1f, 1f, 1f, vis * BubbleLifeAlpha(age, 1.8f));
                view.enabled = true;
                // Snap after halving, not before, so the bubble lands on whole pixels.
                Vector2 at = Snap(new Vector2(
                    tailLeft ? s.At.x - 0.125f + w * 0.5f : s.At.x + 0.125f - w * 0.5f,
                    s.At.y + h * 0.5f), bubble);
                view.transform.position = new Vector3(at.x, at.y, -0.7f);
            }

            // Forgetting ends a side with the bubble that used it.
            if (bubbleTailLeft.Count > seen.Count)
            {
                var stale = bubblesStale; stale.Clear();
                foreach (var key in bubbleTailLeft.Keys) if (!seen.Contains(key)) stale.Add(key);
                foreach (var key in stale) bubbleTailLeft.Remove(key);
            }
        }

        /// <summary>
        /// Reused sets so pruning allocates nothing each frame.
        /// </summary>
        private readonly HashSet<(int, string, float)> bubblesSeen = new HashSet<(int, string, float)>();
        private readonly List<(int, string, float)> bubblesStale = new List<(int, string, float)>();

        // Which bubble to draw: the language's own sheet, else the English one.
        // Built once per key.
        private static readonly Dictionary<(string id, bool tailLeft, Language lang), string> bubbleKeys =
            new Dictionary<(string, bool, Language), string>();

        /// <summary>
        /// Cached per line, side and current language, so a language switch produces new keys.
        /// </summary>
        private static string BubbleKey(string id, bool tailLeft)
        {
            var key = (id, tailLeft, Loc.Current);
            if (!bubbleKeys.TryGetValue(key, out string k))
            {
                string code = Loc.Code(Loc.Current);
                // Languages without bubble art fall back to "en".
                bool ours = Array.IndexOf(SpriteKeys.BubbleLangs, code) >= 0;
                bubbleKeys[key] = k = SpriteKeys.Bubble(id, tailLeft, ours ? code : "en");
            }
            return k;
        }

        /// <summary>
        /// A bubble sheet for the language wins; otherwise the library sprite by key.
        /// </summary>
        private Sprite BubbleSprite(string id, bool tailLeft) =>
            BubbleSheets.Get(id, tailLeft, Loc.Current) ?? library.Resolve(BubbleKey(id, tailLeft));
    }
}
