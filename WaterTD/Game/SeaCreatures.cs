/*
 * Two parts are defined here: the sea-creature shadows that swim past a level and the fixed sea
 * props around it. Attach builds a SeaCreatures component with a CreatureSchedule, and Update
 * hands each new pass from the schedule to Begin. Begin creates the sprite renderers and a
 * material for the pass, and Step moves, animates, fades and sets the depth of that single live
 * pass each frame until End destroys it. SeaProps.Place uses one seeded generator to scatter
 * candidate spots around the level. From these it chooses a landmark far from the rifts, then a
 * few spaced small props, then gulls beside the first prop.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    // A creature's shadow passing under the water (WaterTD/SeaShadow): a cool
    // blue-slate tint, its strength and depth set on the material as the
    // pass runs.
    public sealed class SeaCreatures : MonoBehaviour
    {
        public static readonly Vector4 Tint = new Vector4(0.3f, 0.38f, 0.45f, 1f);

        // The queues for a creature's shadow and for the art drawn over it
        // (the leviathan's coil and ring).
        public const int ShadowQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry + 1; // 2001
        public const int OverQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry + 499; // 2499

        /// <summary>
        /// Seconds spent fading in at the start of a pass and out at its end.
        /// </summary>
        public const float FadeSeconds = 2f;
        public const float SmallAmount = 0.62f; // shadow strength of the shoal, ray and whale
        public const float GiantAmount = 0.55f; // shadow strength of the giants

        public const float ShoalDepth = 0.15f;
        public const float SmallDepth = 0.35f;
        public const float GiantDepth = 0.30f;
        public const float DeepDrift = 3f; // tiles the deep shape drifts across its pass

        /// <summary>
        /// Seconds the shoal, the whale and the ray each take to run once through their whole frame
        /// list.
        /// </summary>
        const float ShoalLoop = 6f;
        const float WhalePeriod = 3.926991f;
        const float RayPeriod = 2.8559933f;
        /// <summary>
        /// World units per art pixel at scale 1; texel sizes and renderer scales are both derived
        /// from it.
        /// </summary>
        const float Px = 0.0625f;
        /// <summary>
        /// Distance, in the same units as distTiles in Step, over which the leviathan runs through
        /// LevPhases frames.
        /// </summary>
        const float LevLambdaPx = 416f;
        /// <summary>
        /// Distance from the leviathan's position to its coil, measured along the direction of
        /// travel in texels.
        /// </summary>
        const float HumpXPx = 94.07999f;
        /// <summary>
        /// The number of frames in each coil pose block; humpFrames is indexed as pose × LevPhases
        /// + phase.
        /// </summary>
        const int LevPhases = 12;

        static class Ids
        {
            public static readonly int Amount = Shader.PropertyToID("_Amount");
            public static readonly int Depth = Shader.PropertyToID("_Depth");
            public static readonly int Mode = Shader.PropertyToID("_Mode");
            public static readonly int Tint = Shader.PropertyToID("_Tint");
        }

        /// <summary>
        /// State of the one running pass. It holds the elapsed time, the facing, the renderers and
        /// frames, the pass's own material and the spot where the ring shows. night scales the fade
        /// and drops to 0 once building stops.
        /// </summary>
        sealed class Live
        {
            public CreaturePass pass;
            public float t;
            public Vector2 dir, outward;
            public int quarter;
            public SpriteRenderer body, hump, ring;
            public Sprite[] frames, humpFrames, ringFrames;
            public Material mat;
            public Vector2 ringAt;
            public bool ringSet;
            public float night = 1f;
        }

        CreatureSchedule schedule;
        SpriteLibrary library;
        Rect level;
        Live live;
        static SeaCreatures current;
        bool building = true;

        // While not building, the live pass fades out.
        public bool Building
        {
            set => building = value;
        }

        /// <summary>
        /// The rifts are copied into a new list for the schedule. The schedule's generator is
        /// seeded from UnityEngine.Random, so each attach plays a different sequence.
        /// </summary>
        public static SeaCreatures Attach(Transform parent, Rect level, Vector2 seen, IReadOnlyList<(Vector2, Vector2, float)> rifts, bool menu,
            Vector4? openingSea = null)
        {
            GameObject go = new GameObject("Sea creatures");
            go.transform.SetParent(parent, false);
            SeaCreatures c = go.AddComponent<SeaCreatures>();
            List<(Vector2, Vector2, float)> r = new List<(Vector2, Vector2, float)>();
            if (rifts != null) foreach ((Vector2, Vector2, float) ri in rifts) r.Add(ri);
            c.level = level;
            c.schedule = new CreatureSchedule(new System.Random(Random.Range(int.MinValue, int.MaxValue)), level, seen, r, menu, openingSea);
            c.library = SpriteLibrary.Load();
            current = c;
            return c;
        }

        void OnDestroy()
        {
            // Destroys the live pass's objects and material along with the component.
            End();
            if (current == this) current = null;
        }

        void Update()
        {
            if (schedule == null) return;
            float dt = VisualClock.Delta;
            // Step runs first, so a pass that ends this frame is reported to Tick as no longer
            // live, and Tick may then start the next pass in the same frame.
            if (live != null) Step(dt);
            if (schedule.Tick(dt, building, live != null, out CreaturePass pass)) Begin(pass);
        }

        static bool Giant(CreatureKind k) => k == CreatureKind.Leviathan || k == CreatureKind.DeepShape;
        /// <summary>
        /// Any kind other than the four named ones maps to "deep".
        /// </summary>
        static string Key(CreatureKind k) => k == CreatureKind.Shoal ? "shoal"
            : k == CreatureKind.Whale ? "whale"
            : k == CreatureKind.Ray ? "ray"
            : k == CreatureKind.Leviathan ? "leviathan"
            : "deep";
        void Begin(CreaturePass pass)
        {
            Live l = new Live { pass = pass };
            Vector2 along = pass.to - pass.from;
            // A pass whose two ends are the same point faces right.
            l.dir = along.sqrMagnitude > 0f ? along.normalized : Vector2.right;
            Vector2 mid = (pass.from + pass.to) * 0.5f;
            // Tests top, bottom, right and left in that order. A midpoint inside the level counts
            // as left.
            l.outward = mid.y > level.yMax ? Vector2.up : mid.y < level.yMin ? Vector2.down
                : mid.x > level.xMax ? Vector2.right : Vector2.left;
            // The deep shape faces away from the level, while the other kinds face their direction
            // of travel.
            Vector2 toward = pass.kind == CreatureKind.DeepShape ? l.outward : l.dir;
            // Rounds the heading to the nearest quarter turn and wraps it into 0 to 3. A heading
            // of (0, −1) is −90°, which gives −1 and wraps to 3.
            l.quarter = ((Mathf.RoundToInt(Mathf.Atan2(toward.y, toward.x) * Mathf.Rad2Deg / 90f) % 4) + 4) % 4;
            l.frames = library.ResolveFrames(SpriteKeys.SeaCreature(Key(pass.kind)));
            // Each pass gets its own material, which End destroys.
            l.mat = new Material(Shader.Find("WaterTD/SeaShadow")) { renderQueue = ShadowQueue };
            l.mat.SetVector(Ids.Tint, Tint);
            l.mat.SetFloat(Ids.Amount, Giant(pass.kind) ? GiantAmount : SmallAmount);
            // Shader mode 1 is the shoal, 2 the deep shape and 0 every other kind.
            l.mat.SetFloat(Ids.Mode, pass.kind == CreatureKind.Shoal ? 1 : pass.kind == CreatureKind.DeepShape ? 2 : 0);
            l.body = Renderer("Creature " + pass.kind, l.frames[0], l.quarter);
            l.body.sharedMaterial = l.mat;
            if (pass.kind == CreatureKind.Leviathan)
            {
                l.humpFrames = library.ResolveFrames(SpriteKeys.SeaCreature("leviathan_hump"));
                l.ringFrames = library.ResolveFrames(SpriteKeys.SeaCreature("ring"));
                l.hump = Over("Leviathan coil", l.humpFrames[0], l.quarter);
                // The ring is never rotated; it always uses quarter 0.
                l.ring = Over("Leviathan ring", l.ringFrames[0], 0);
            }
            live = l;
            Step(0f);
        }

        /// <summary>
        /// Builds a child renderer turned to the pass's quarter. Step and LeviathanOver set its
        /// sprite, colour, scale and position.
        /// </summary>
        SpriteRenderer Renderer(string name, Sprite s, int quarter)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.rotation = Quaternion.Euler(0f, 0f, quarter * 90f);
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sprite = s;
            r.sortingOrder = 0;
            return r;
        }

        SpriteRenderer Over(string name, Sprite s, int quarter)
        {
            SpriteRenderer r = Renderer(name, s, quarter);
            UnderWater.Sink(r, OverQueue);
            // Starts hidden; LeviathanOver shows it only during its window of the pass.
            r.enabled = false;
            return r;
        }

        void End()
        {
            if (live == null) return;
            // The hump and ring are null except for the leviathan, so they are skipped.
            foreach (SpriteRenderer r in new[] { live.body, live.hump, live.ring })
                if (r != null) Destroy(r.gameObject);
            if (live.mat != null) Destroy(live.mat);
            live = null;
        }

        // Advances the live pass: position, frame, fade and depth.
        void Step(float dt)
        {
            Live l = live;
            l.t += dt;
            // With building off, night falls from 1 to 0 over three seconds and ends the pass
            // early.
            if (!building) l.night = Mathf.MoveTowards(l.night, 0f, dt / 3f);
            // The floor keeps the divisions below off zero for a zero-length pass.
            float seconds = Mathf.Max(l.pass.seconds, 0.01f);
            if (l.t >= seconds || l.night <= 0f) { End(); return; }
            float f = l.t / seconds;
            // For a 10-second pass, fade is 0.5 at t = 1, 1 at t = 5 and 0.25 at t = 9.5, each
            // multiplied by night.
            float fade = Mathf.Min(1f, l.t / FadeSeconds, (seconds - l.t) / FadeSeconds) * l.night;
            float sc = Mathf.Max(l.pass.scale, 1f);
            CreatureKind kind = l.pass.kind;
            // The deep shape hovers at the midpoint and drifts DeepDrift × scale along dir. With
            // scale 1, f = 0 puts it 1.5 behind the midpoint and f = 1 puts it 1.5 ahead.
            Vector2 at = kind == CreatureKind.DeepShape
                ? (l.pass.from + l.pass.to) * 0.5f + l.dir * (f - 0.5f) * DeepDrift * sc
                : Vector2.Lerp(l.pass.from, l.pass.to, f);
            // The deep shape's art is drawn on a doubled texel grid.
            float texel = Px * sc * (kind == CreatureKind.DeepShape ? 2f : 1f);
            // The distance travelled so far, divided by the creature's texel size.
            float distTiles = (l.pass.to - l.pass.from).magnitude * f / (Px * sc);

            float depth;
            int phase;
            switch (kind)
            {
                case CreatureKind.Shoal:
                    depth = ShoalDepth;
                    // A time-driven loop. With 8 frames at t = 3, the phase is floor(3 / 6 × 8) =
                    // 4.
                    phase = Mathf.FloorToInt(l.t / ShoalLoop * l.frames.Length);
                    break;
                case CreatureKind.Whale:
                    depth = WhaleDepth(f);
                    phase = Mathf.FloorToInt(l.t / WhalePeriod * l.frames.Length);
                    break;
                case CreatureKind.Ray:
                    depth = SmallDepth;
                    phase = Mathf.FloorToInt(l.t / RayPeriod * l.frames.Length);
                    break;
                case CreatureKind.Leviathan:
                    // The leviathan comes up to 0.12 between f = 0.36 and f = 0.68.
                    depth = f > 0.36f && f < 0.68f ? 0.12f : GiantDepth;
                    // The leviathan's frames follow the distance covered instead of the time.
                    phase = Mathf.FloorToInt(distTiles / LevLambdaPx * LevPhases);
                    break;
                default:
                    depth = DeepDepth(f);
                    // Steps once through the frames across the whole pass: f = 0 shows the first
                    // frame and f = 1 the last.
                    phase = Mathf.RoundToInt(f * (l.frames.Length - 1));
                    break;
            }

            // Wraps the phase into the frame range; a phase of −1 with 8 frames becomes 7.
            phase = ((phase % l.frames.Length) + l.frames.Length) % l.frames.Length;
            l.body.sprite = l.frames[phase];
            l.body.color = new Color(1f, 1f, 1f, fade);
            // The renderer scale equals the creature's scale, and twice that for the deep shape.
            l.body.transform.localScale = Vector3.one * texel / Px;
            l.body.transform.position = Snap(at, l.body.sprite, l.quarter, texel);
            // Depth is set on the pass's own material each frame, so the shader sees the current
            // stage.
            l.mat.SetFloat(Ids.Depth, depth);

            if (kind == CreatureKind.Leviathan) LeviathanOver(l, at, f, phase, fade, sc);
        }

        // The whale holds the ray's depth, rises to the surface, stays there,
        // dives to a quarter's depth, then sinks away.
        public static float WhaleDepth(float f) => f < 0.30f ? SmallDepth
            : f < 0.38f ? Mathf.Lerp(SmallDepth, 0f, (f - 0.30f) / 0.08f)
            : f < 0.58f ? 0f
            : f < 0.62f ? Mathf.Lerp(0f, 0.25f, (f - 0.58f) / 0.04f)
            : f < 0.80f ? 0.25f
            : Mathf.Lerp(0.25f, 0.6f, Mathf.Clamp01((f - 0.80f) / 0.15f));

        // Shallower mid-window.
        public static float DeepDepth(float f) =>
            Mathf.Max(1f - Mathf.Min(Mathf.Clamp01(f / 0.32f), Mathf.Clamp01((1f - f) / 0.30f)), 0.22f);

        /// <summary>
        /// Shows the coil between f = 0.42 and f = 0.62, then shows the ring between 0.62 and 0.74
        /// at the coil's last spot.
        /// </summary>
        void LeviathanOver(Live l, Vector2 at, float f, int phase, float fade, float sc)
        {
            float texel = Px * sc;
            Vector2 hump = at + l.dir * (HumpXPx * texel);
            l.hump.enabled = f >= 0.42f && f < 0.62f;
            if (l.hump.enabled)
            {
                float hf = (f - 0.42f) / (0.62f - 0.42f);
                // The coil pose rises 0, 1, 2 and falls back 1, 0 across its window. For example,
                // hf = 0.5 gives pose 2.
                int hp = hf < 0.2f ? 0 : hf < 0.4f ? 1 : hf < 0.6f ? 2 : hf < 0.8f ? 1 : 0;
                l.hump.sprite = l.humpFrames[hp * LevPhases + phase % LevPhases];
                l.hump.color = new Color(1f, 1f, 1f, fade);
                l.hump.transform.localScale = Vector3.one * sc;
                l.hump.transform.position = Snap(hump, l.hump.sprite, l.quarter, texel);
                // Remembers the coil's last position so the ring can appear there after the coil
                // hides.
                l.ringAt = hump;
                l.ringSet = true;
            }
            // ringSet stops the ring from showing when the coil was never drawn, for example when
            // the pass starts past f = 0.62.
            l.ring.enabled = l.ringSet && f >= 0.62f && f < 0.74f;
            if (l.ring.enabled)
            {
                // With 6 ring frames at f = 0.68, the frame is floor(0.5 × 6) = 3. The upper end
                // is clamped to the last frame.
                int rp = Mathf.Min(Mathf.FloorToInt((f - 0.62f) / (0.74f - 0.62f) * l.ringFrames.Length), l.ringFrames.Length - 1);
                l.ring.sprite = l.ringFrames[rp];
                l.ring.color = new Color(1f, 1f, 1f, fade);
                l.ring.transform.localScale = Vector3.one * sc;
                l.ring.transform.position = Snap(l.ringAt, l.ring.sprite, 0, texel);
            }
        }

        // Snaps the art's corner to the texel grid (pivot-centred on the
        // unrotated art): the renderer is rotated to the pass's quarter, so
        // an odd quarter's footprint is the art's height wide and its width tall.
        static Vector3 Snap(Vector2 at, Sprite s, int quarter, float texel)
        {
            float w = s.rect.width, h = s.rect.height;
            if ((quarter & 1) == 1) (w, h) = (h, w);
            // Rounds the lower-left corner, not the centre. With a texel of 0.0625, a width of 16
            // and x = 1.03, the corner 0.53 snaps to 0.5, so x becomes 1.0.
            float x = Mathf.Round((at.x - w * 0.5f * texel) / texel) * texel + w * 0.5f * texel;
            float y = Mathf.Round((at.y - h * 0.5f * texel) / texel) * texel + h * 0.5f * texel;
            return new Vector3(x, y, 0f);
        }
    }

    // The sea props around a level: one landmark (the level's own, or one of
    // its theme's) and a few small shapes, scattered from a seed.
    public static class SeaProps
    {
        public const float MarginFactor = 0.25f; // the candidate ring outside the level's own rectangle, of its size
        static readonly string[] MeadowLandmarks = { "lighthouse", "wreck" };
        static readonly string[] SandLandmarks = { "dhow", "arch", "palm_islet" };
        static readonly string[] RockLandmarks = { "watchtower" };
        static readonly string[] SnowLandmarks = { "pier_stub", "trapped_berg" };
        static readonly string[] SeaSmall = { "islet_1", "islet_2", "islet_3", "stack_1", "stack_2", "rock_1", "rock_2", "rock_3" };
        static readonly string[] IceSmall = { "berg_1", "berg_2", "floe_1", "floe_2", "floe_3" };

        /// <summary>
        /// Any look other than Meadow, Sand or Rock uses the snow landmarks.
        /// </summary>
        public static IReadOnlyList<string> Landmarks(Terrain.ThemeLook look) =>
            look == Terrain.ThemeLook.Meadow ? MeadowLandmarks
            : look == Terrain.ThemeLook.Sand ? SandLandmarks
            : look == Terrain.ThemeLook.Rock ? RockLandmarks
            : SnowLandmarks;

        // Tiles a prop's foot stands off the level.
        public const float CoastClear = 2f;

        // The clear radius around a prop's foot, by key.
        public static float PadOf(string key) =>
            key == Gull ? 0.5f
            : key.StartsWith("rock_") || key.StartsWith("floe") ? 0.75f
            : key.StartsWith("stack") ? 1f
            : key.StartsWith("islet") || key.StartsWith("berg") ? 1.5f
            : key == "dhow" ? 4.25f
            : key == "arch" || key == "palm_islet" ? 3.75f
            : key == "watchtower" ? 3.25f
            : key == "trapped_berg" ? 4.2f
            : 2.5f;

        public const float LandmarkBand = 6f; // tiles past the level a landmark prefers to sit
        /// <summary>
        /// The minimum distance from a small prop to every prop already placed, the landmark
        /// included.
        /// </summary>
        public const float SmallSpacing = 6f;
        public const int Candidates = 600;
        public const int MinSmall = 3;
        public const int MaxSmall = 6;
        public const string Gull = "gull";

        // Candidates are scattered over the level's rectangle widened by
        // MarginFactor of its size, kept CoastClear out from the level (its
        // bottom edge lowered by the cliff). The landmark takes the candidate
        // farthest from every rift: first within LandmarkBand of the level and
        // outside the opening view's rows, then anywhere outside those rows,
        // then anywhere. The small props follow, then a gull or two near the
        // first prop.
        public static List<SeaProp> Place(LevelAsset a, Vector2 levelMin, Vector2 levelMax, Terrain.ThemeLook look, int seed)
        {
            List<SeaProp> props = new List<SeaProp>();
            Vector2 size = levelMax - levelMin;
            List<(Vector2, Vector2, float)> rifts = RiftClearance.RiftsOf(a, size);
            // All draws below come from this generator in a fixed order, so changing their order
            // changes the layout a seed gives.
            System.Random rng = new System.Random(seed);
            // How far the level's bottom edge is pushed down when measuring clearance from the
            // coast.
            float cliff = 1.125f;
            Vector2 outerMin = levelMin - size * MarginFactor, outerMax = levelMax + size * MarginFactor;
            Vector4 open = CameraRig.OpeningSea(levelMin, levelMax, CameraRig.ReferenceScreen,
                70f, 12f, cliff, out float horizon);
            // The band of rows seen by the opening view, starting open.x above the level's top and
            // horizon high.
            float rowLo = levelMax.y + open.x, rowHi = rowLo + horizon;
            List<Vector2> spots = new List<Vector2>(Candidates);
            // The distance outside the level along the larger of the two axes; it is negative
            // inside. A point 3 to the right of the level, within its height, gives 3.
            float Gap(Vector2 c) => Mathf.Max(Mathf.Max(levelMin.x - c.x, c.x - levelMax.x),
                Mathf.Max(levelMin.y - cliff - c.y, c.y - levelMax.y));
            bool Candidate(Vector2 c)
            {
                return Gap(c) >= CoastClear && c.x >= outerMin.x && c.x <= outerMax.x
                    && c.y >= outerMin.y && c.y <= outerMax.y;
            }
            // True when a footprint of radius pad overlaps the band.
            bool InRows(Vector2 c, float pad) => c.y + pad > rowLo && c.y - pad < rowHi;
            // Draws that land too close to the level are dropped, so spots can hold fewer than
            // Candidates entries.
            for (int i = 0; i < Candidates; i++)
            {
                Vector2 c = new Vector2(outerMin.x + (float)rng.NextDouble() * (outerMax.x - outerMin.x),
                    outerMin.y + (float)rng.NextDouble() * (outerMax.y - outerMin.y));
                if (Candidate(c)) spots.Add(c);
            }

            LevelAsset.LandmarkOverride land = a != null ? a.seaLandmark : default;
            IReadOnlyList<string> landmarks = Landmarks(look);
            // A landmark kind set on the level wins. Otherwise one landmark of the theme is drawn
            // at random.
            string kind = !string.IsNullOrEmpty(land.kind) ? land.kind
                : landmarks.Count > 0 ? landmarks[rng.Next(landmarks.Count)] : null;
            if (kind != null)
            {
                // A placed landmark is kept at its set spot without any checks.
                if (land.placed) props.Add(new SeaProp { key = kind, at = land.at, landmark = true });
                else
                {
                    bool NearCoast(Vector2 c) => Gap(c) <= LandmarkBand && !InRows(c, PadOf(kind));
                    bool OutOfRows(Vector2 c) => !InRows(c, PadOf(kind));
                    // The three filters are tried in turn. If no spot is clear of the rifts, no
                    // landmark is added.
                    if (Farthest(spots, rifts, size, PadOf(kind), NearCoast, out Vector2 best)
                        || Farthest(spots, rifts, size, PadOf(kind), OutOfRows, out best)
                        || Farthest(spots, rifts, size, PadOf(kind), p => true, out best))
                        props.Add(new SeaProp { key = kind, at = best, landmark = true });
                }
            }

            // Seeded shuffle, then MinSmall to MaxSmall taken greedily, clear
            // of the rifts, outside the rows and spaced.
            List<string> smalls = new List<string>(IsIce(look) ? IceSmall : SeaSmall);
            // A Fisher–Yates shuffle, so each seed orders the keys in its own way.
            for (int i = smalls.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (smalls[i], smalls[j]) = (smalls[j], smalls[i]);
            }
            // Asks for 3 to 6 small props. The loop can stop short when the spots run out.
            int want = MinSmall + rng.Next(MaxSmall - MinSmall + 1), kept = 0;
            foreach (Vector2 c in spots)
            {
                if (kept == want) break;
                // The keys repeat in the shuffled order when more props are wanted than there are
                // keys.
                string key = smalls[kept % smalls.Count];
                float pad = PadOf(key);
                if (!RiftClearance.Clear(c, rifts, size, pad) || InRows(c, pad)) continue;
                bool far = true;
                foreach (SeaProp k in props)
                    if ((k.at - c).sqrMagnitude < SmallSpacing * SmallSpacing) { far = false; break; }
                if (far) { props.Add(new SeaProp { key = key, at = c }); kept++; }
            }
            // Up to two gulls, 1.5 to 3 tiles around the first prop.
            if (props.Count > 0)
            {
                Vector2 home = props[0].at;
                const float tile = 1f;
                // At most 64 tries; a gull is not checked for spacing against other props.
                for (int tries = 0, placed = 0; placed < 2 && tries < 64; tries++)
                {
                    float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // Each gull lands 1.5 to 3 tiles from the first prop.
                    float dist = tile * 1.5f + (float)rng.NextDouble() * tile * 1.5f;
                    Vector2 c = home + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;
                    if (!Candidate(c) || InRows(c, 0.5f)
                        || !RiftClearance.Clear(c, rifts, size, 0.5f)) continue;
                    props.Add(new SeaProp { key = Gull, at = c });
                    placed++;
                }
            }
            return props;
        }

        // The spot, kept by keep and clear of the rifts, that lies farthest
        // from the nearest rift band.
        static bool Farthest(List<Vector2> spots, List<(Vector2, Vector2, float)> rifts,
            Vector2 size, float pad, System.Func<Vector2, bool> keep, out Vector2 best)
        {
            best = default;
            float kept = -1f;
            foreach (Vector2 c in spots)
                if (keep(c) && RiftClearance.Clear(c, rifts, size, pad))
                {
                    float d = float.MaxValue;
                    foreach ((Vector2 centre, Vector2 plus, float half) in rifts)
                    {
                        Vector2 across = new Vector2(-plus.y, plus.x);
                        // A squared distance to each rift band: the sideways offset past half the
                        // band's width, with the full offset along the band. An offset of 3 across
                        // a band of half-width 1 gives 4.
                        float w = Mathf.Max(Mathf.Abs(Vector2.Dot(c - centre, across)) - half, 0f), l = Vector2.Dot(c - centre, plus);
                        d = Mathf.Min(d, w * w + l * l);
                    }
                    // With no rifts, d stays at float.MaxValue, so the first kept spot wins.
                    if (d > kept) { kept = d; best = c; }
                }
            // False only when no spot passed both keep and the rift check.
            return kept >= 0f;
        }

        /// <summary>
        /// Only the Snow look uses the ice set of small props.
        /// </summary>
        static bool IsIce(Terrain.ThemeLook look) => look == Terrain.ThemeLook.Snow;
    }
}
