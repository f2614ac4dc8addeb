/*
 * Paints a pixel-art border around the terrain field and draws it every frame. Coast samples the
 * field's ground just inside its four edges and turns short bed runs into mouths. It then computes
 * each border pixel from noise: a 16-row face and 2-row foot below the field's bottom edge, thin
 * rims on the other three sides, and a drop shadow cast right and down. TryBuild runs from Update
 * until a camera and a field exist, sets up the sea sky, props and creatures, and bakes each strip
 * into chunked texture quads. Update then retints the foam when night changes and redraws every
 * quad, and OnDestroy releases them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    public class VoidBackdrop : MonoBehaviour
    {
        /// <summary>
        /// Mouth is never sampled from the field; Coast.Mouths assigns it to bed runs shorter than
        /// MouthMaxPx.
        /// </summary>
        public enum Ground : byte { Grass, Stone, Sand, Bed, Mouth }

        /// <summary>
        /// Start falls back to the LevelController on this object. When it is null, the night
        /// target, creature build mode, props and creatures are all skipped.
        /// </summary>
        [SerializeField] private LevelController game;

        /// <summary>
        /// Pixels per world unit: every Coast coordinate is a world position times 16, and Piece
        /// divides back by it.
        /// </summary>
        public const int    Ppu        = 16;
        /// <summary>
        /// Rows of cliff face below the field. The FootRows after it hold the foam band.
        /// </summary>
        public const int    FaceRows   = 16;
        public const int    FootRows   = 2;
        /// <summary>
        /// Pixel width of the rim outside the west and east edges, also added to the width of the
        /// face and lip.
        /// </summary>
        public const int    SideRim    = 3;
        /// <summary>
        /// Rows of lip above the field's top edge. FoamAt and FoamStrip also use it as the height
        /// of the foam band under the face.
        /// </summary>
        public const int    NorthLip   = 2;
        /// <summary>
        /// Offset of the drop shadow, right and down, in pixels.
        /// </summary>
        public const int    ShadowPx   = 7;
        public const int    MouthMaxPx = 192;
        /// <summary>
        /// Largest texture side; Split cuts strips into chunks no wider or taller than this.
        /// </summary>
        public const int    Chunk      = 2048;
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        public static readonly Color32 ShadowC = new Color32(0, 0, 0, 72);
        public static readonly Color32 Edge    = Hex(0x30221E);
        public static readonly Color32[] Dirt  = { Hex(0x314C2C), Hex(0x4E7340), Hex(0x658C4F), Hex(0x7D5F41), Hex(0x9E8059) };
        public static readonly Color32[] FaceDirt = { Hex(0x1F170F), Hex(0x5E4631), Hex(0x6A4F37), Hex(0x7D5F41), Hex(0x7D5F41), Hex(0x8C6C4A), Hex(0x9E8059), Hex(0xAE9066) };
        public static readonly Color32[] FaceSand = { Hex(0x2A241C), Hex(0x574A33), Hex(0x6D5D40), Hex(0x85724F), Hex(0x9C8660), Hex(0xB39A6C), Hex(0xC2A878), Hex(0xC9B07E) };
        public static readonly Color32[] FaceBed = { Hex(0x140E09), Hex(0x2B2016), Hex(0x35291C), Hex(0x3E3020), Hex(0x3E3020), Hex(0x483825), Hex(0x54422C), Hex(0x604C33) };
        public static readonly Color32[] BedStones = { Hex(0x3E403E), Hex(0x535654) };
        public static readonly Color32[] BedRim    = { Hex(0x4E3E2C), Hex(0x3A2D1F) };

        // ===== The coast, as data =====

        /// <summary>The ground along each side of the field's world rect, in 16 px/unit pixel space.</summary>
        public sealed class Coast
        {
            public Coast(int x0, int y0, int x1, int y1,
                         Ground[] north, Ground[] south, Ground[] west, Ground[] east)
            {
                X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
                North = north; South = south; West = west; East = east;
            }

            /// <summary>
            /// Pixel bounds of the field, with X1 and Y1 exclusive.
            /// </summary>
            public readonly int X0, Y0, X1, Y1;
            public readonly Ground[] North, South, West, East;
            /// <summary>
            /// Per-column caches for strata and grass noise, created on first use and filled with
            /// NaN to mean not yet computed. strataCache holds one face-wide block for each of
            /// three seeds.
            /// </summary>
            double[] strataCache;
            double[] grassCache;

            /// <summary>
            /// Rounds the field's world rect to pixel bounds and samples one line just inside each
            /// edge. North reads the top row y1-1, South reads y0, West reads x0 and East reads
            /// x1-1. Each side is indexed from its low end, which matches Along's ax - X0 or ay -
            /// Y0.
            /// </summary>
            public static Coast FromField(TerrainField f)
            {
                int x0 = Mathf.RoundToInt(f.OriginWS.x * Ppu);
                int y0 = Mathf.RoundToInt(f.OriginWS.y * Ppu);
                int x1 = x0 + Mathf.RoundToInt(f.Width * f.TexelSize * Ppu);
                int y1 = y0 + Mathf.RoundToInt(f.Height * f.TexelSize * Ppu);

                Ground GroundAt(int ax, int ay)
                {
                    // Samples the pixel centre. A non-negative SampleDistance counts as bed before
                    // any material is read, and material codes other than 1 and 4 fall back to
                    // Stone.
                    var ws = new Vector2((ax + 0.5f) / Ppu, (ay + 0.5f) / Ppu);
                    if (f.SampleDistance(ws) >= 0f) return Ground.Bed;
                    switch (f.MaterialAtWorld(ws))
                    {
                        case 1: return Ground.Grass;
                        case 4: return Ground.Sand;
                        default: return Ground.Stone;
                    }
                }

                Ground[] Side(int n, Func<int, Ground> at)
                {
                    var s = new Ground[n];
                    for (int i = 0; i < n; i++) s[i] = at(i);
                    return Mouths(s, MouthMaxPx);
                }

                return new Coast(x0, y0, x1, y1,
                    Side(x1 - x0, i => GroundAt(x0 + i, y1 - 1)),
                    Side(x1 - x0, i => GroundAt(x0 + i, y0)),
                    Side(y1 - y0, i => GroundAt(x0, y0 + i)),
                    Side(y1 - y0, i => GroundAt(x1 - 1, y0 + i)));
            }

            /// <summary>Pixels with >= 5 bed pixels within 4 either side form runs; runs shorter than
            /// maxRun become mouths, longer ones stay as they are.</summary>
            public static Ground[] Mouths(Ground[] side, int maxRun)
            {
                // The first pass is a majority filter: a pixel counts as bed when at least 5
                // pixels in its window of up to 9 are Bed. Windows are cut off at the ends, so
                // pixel 0 needs all of indices 0 to 4 to be Bed.
                int n = side.Length;
                bool[] bed = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    int b = 0;
                    for (int j = i - 4; j <= i + 4; j++)
                        if (j >= 0 && j < n && side[j] == Ground.Bed) b++;
                    bed[i] = b >= 5;
                }
                // The second pass works on a copy, so the input is left unchanged. Pixels not
                // turned into Mouth keep their sampled ground, even where the filter called them
                // bed. With maxRun 192, a filtered run of 40 becomes Mouth, while a run of 300
                // stays as sampled.
                var outSide = (Ground[])side.Clone();
                for (int i = 0; i < n; )
                {
                    if (!bed[i]) { i++; continue; }
                    int j = i;
                    while (j < n && bed[j]) j++;
                    if (j - i < maxRun)
                        for (int t = i; t < j; t++) outSide[t] = Ground.Mouth;
                    i = j;
                }
                return outSide;
            }

            /// <summary>The rects to paint around the field, in 16 px/unit pixel space; the east strip
            /// also carries the drop shadow.</summary>
            public IEnumerable<RectInt> Strips()
            {
                // The south strip covers the 18 face and foot rows plus 7 shadow rows, and runs 10
                // px past X1 for the shadow. The east strip is 10 px wide for the same reason: a 3
                // px rim plus 7 px of shadow. The north strip is the 2-row lip including both
                // rims, and the west strip is the rim alone.
                const int rim = VoidBackdrop.SideRim;
                const int east = 10;
                const int southRows = VoidBackdrop.FaceRows + VoidBackdrop.FootRows + VoidBackdrop.ShadowPx;   // 25
                yield return new RectInt(X0 - rim, Y0 - southRows, (X1 - X0) + rim + east, southRows);
                yield return new RectInt(X0 - rim, Y1, (X1 - X0) + 2 * rim, VoidBackdrop.FootRows);
                yield return new RectInt(X0 - rim, Y0, rim, Y1 - Y0);
                yield return new RectInt(X1, Y0, east, Y1 - Y0);
            }

            /// <summary>
            /// The two foot rows under the face, spanning the field plus both rims; only here can
            /// FoamAt return a non-zero tone.
            /// </summary>
            public RectInt FoamStrip()
                => new(X0 - VoidBackdrop.SideRim, Y0 - VoidBackdrop.FaceRows - VoidBackdrop.NorthLip, (X1 - X0) + 2 * VoidBackdrop.SideRim, VoidBackdrop.NorthLip);

            /// <summary>Foam in the two rows below the face under Y0.
            /// Returns tone 0 none / 1 bright / 2 mid; outside the band, 0.</summary>
            public int FoamAt(int ax, int ay)
            {
                // oy counts rows below Y0 starting at 1. The band is oy 17 and 18, which Foam
                // receives as depth 1 and 2.
                int oy = Y0 - ay;
                if (oy <= VoidBackdrop.FaceRows || oy > VoidBackdrop.FaceRows + VoidBackdrop.NorthLip
                    || ax < X0 - VoidBackdrop.SideRim || ax >= X1 + VoidBackdrop.SideRim) return 0;
                // Seed 0 matches the call in FacePixel, so the foam overlay lines up with the
                // clear gaps left in the foot.
                Foam(oy - VoidBackdrop.FaceRows, ax, 0.0, out bool hi, out bool mid);
                return hi ? 1 : mid ? 2 : 0;
            }

            /// <summary>White where the foam has the given tone, Clear elsewhere.</summary>
            public Color32[] PaintFoam(RectInt r, int tone)
            {
                // Tones 1 and 2 are painted into separate textures so Update can tint each with
                // its own colour.
                var px = new Color32[r.width * r.height];
                var w = new Color32(255, 255, 255, 255);
                for (int y = 0; y < r.height; y++)
                    for (int x = 0; x < r.width; x++)
                        px[y * r.width + x] = FoamAt(r.x + x, r.y + y) == tone ? w : Clear;
                return px;
            }

            /// <summary>The pixels of one rect, row by row.</summary>
            public Color32[] Paint(RectInt r)
            {
                // Row y of the array holds pixel row r.y + y, bottom row first, which is the order
                // SetPixels32 takes.
                var px = new Color32[r.width * r.height];
                for (int y = 0; y < r.height; y++)
                    for (int x = 0; x < r.width; x++)
                        px[y * r.width + x] = Pixel(r.x + x, r.y + y);
                return px;
            }

            /// <summary>
            /// Clamps t into the side, so rim and corner pixels beyond either end reuse the nearest
            /// sample. An empty side reads as Grass.
            /// </summary>
            Ground Along(Ground[] side, int t)
                => side.Length == 0 ? Ground.Grass : side[Mathf.Clamp(t, 0, side.Length - 1)];

            public Color32 Pixel(int ax, int ay)
            {
                // over and out_ are 1-based distances outside the field horizontally and
                // vertically, and 0 inside. When both are 0 the pixel is on the field and stays
                // clear.
                int over = ax < X0 ? X0 - ax : ax >= X1 ? ax - X1 + 1 : 0;
                int out_ = ay < Y0 ? Y0 - ay : ay >= Y1 ? ay - Y1 + 1 : 0;
                if (over == 0 && out_ == 0) return Clear;

                // The larger distance picks the side, which splits corners along the diagonal.
                // Ties go to North or South.
                Ground g = out_ >= over ? Along(ay >= Y1 ? North : South, ax - X0)
                                        : Along(ax < X0 ? West : East, ay - Y0);
                bool mouth = g == Ground.Mouth;

                const int face = FaceRows + FootRows;            // 18
                // The regions are tested in the order front, sides, back, so the corners above the
                // field take lip colours. A pixel in none of the four falls through to the shadow.
                bool front  = ay >= Y1 && ax >= X0 - SideRim && ax < X1 + SideRim && out_ <= NorthLip;
                bool left   = ax < X0 && over <= SideRim && ay >= Y0 && ay < Y1 + NorthLip;
                bool right  = ax >= X1 && over <= SideRim && ay >= Y0 && ay < Y1 + NorthLip;
                bool back   = ay < Y0 && ax >= X0 - SideRim && ax < X1 + SideRim && out_ <= face;

                // The first row above Y1 is the lit surface and the second is a lit edge.
                if (front)
                    return Lit(out_ == 1 ? (mouth ? BedRim[0] : Dirt[4]) : Edge);
                if (left || right)
                {
                    // Rim columns go from surface colour at distance 1 to Edge at distance 3.
                    // Mouths use BedRim, whose two entries cover distances 1 and 2. The west rim
                    // is lit and the east rim dimmed.
                    Color32 col = over == SideRim ? Edge : mouth ? BedRim[over - 1]
                                : over == 1 ? Dirt[3] : Dirt[4];
                    return left ? Lit(col) : Dim(col);
                }
                if (back)
                    return FacePixel(ax, out_, g);
                return ShadowAt(ax, ay);
            }

            Color32 FacePixel(int ax, int oy, Ground g)
            {
                bool mouth = g == Ground.Mouth;
                if (oy > FaceRows)   // the foot, left clear where foam lies
                {
                    // Depth 1 always yields hi or mid, so the first foot row is always clear and
                    // shows only foam. The second row is dark ground unless foam reaches it.
                    Foam(oy - FaceRows, ax, 0.0, out bool hi, out bool mid);
                    return hi || mid
                        ? Clear
                        : Shade(mouth ? FaceBed[0] : FaceDirt[0], 0.75f, 1f, 1f, 1f);
                }
                // The outermost face columns get a lit edge on the west and a dimmed edge on the
                // east.
                if (ax == X0 - SideRim) return Lit(Edge);
                if (ax == X1 + SideRim - 1) return Dim(Edge);

                // k counts face rows up from the bottom: oy 16 gives k 1 and oy 1 gives k 16, so
                // the top face row takes the ramp's last entry.
                int k = FaceRows + FootRows - 1 - oy;
                if (mouth) return FaceColourWith(k, FaceRows, ax, 5.0, FaceBed, BedStones, ColumnStrata(ax, 5.0));
                bool sand = g == Ground.Sand;
                // The seed picks both the noise pattern and the strata cache block: 0 for dirt, 3
                // for sand, 5 for mouths.
                double seed = sand ? 3.0 : 0.0;
                Color32 col = FaceColourWith(k, FaceRows, ax, seed, sand ? FaceSand : FaceDirt, null,
                                             ColumnStrata(ax, seed));
                // Columns whose grass noise is above 0.62 get grass on the top face row, and a
                // broken second row where the hash is below 0.5.
                if (g == Ground.Grass && ColumnGrass(ax) > 0.62)
                {
                    if (oy == 1) return Dirt[1];
                    if (oy == 2 && Hash(ax, 2, 8.1) < 0.5) return Shade(Dirt[2], 0.8f, 1f, 1f, 1f);
                }
                return col;
            }

            /// <summary>
            /// Counts from the west outer rim. It is valid for ax from X0-SideRim to X1+SideRim-1,
            /// the width both caches are sized to.
            /// </summary>
            int FaceColumn(int ax) => ax - (X0 - SideRim);

            double ColumnStrata(int ax, double seed)
            {
                int W = X1 - X0 + 2 * SideRim;
                // Seeds other than 0 and 3 share the third block; here only the mouth seed 5 uses
                // it.
                int s = seed == 0.0 ? 0 : seed == 3.0 ? 1 : 2;
                if (strataCache == null)
                {
                    strataCache = new double[3 * W];
                    Array.Fill(strataCache, double.NaN);
                }
                int k = s * W + FaceColumn(ax);
                double v = strataCache[k];
                // The assignment inside the conditional stores the value, so later pixels in the
                // same column reuse it.
                return double.IsNaN(v) ? strataCache[k] = Strata(ax, seed) : v;
            }

            double ColumnGrass(int ax)
            {
                if (grassCache == null)
                {
                    grassCache = new double[X1 - X0 + 2 * SideRim];
                    Array.Fill(grassCache, double.NaN);
                }
                int k = FaceColumn(ax);
                double v = grassCache[k];
                return double.IsNaN(v) ? grassCache[k] = VNoise(ax, 0, 5, 91.0) : v;
            }

            Color32 ShadowAt(int ax, int ay)
            {
                // InCoast spans the rims, the lip and the face down to the foam band. A pixel is
                // shadowed when it lies outside that box but the point 7 px left and 7 px up from
                // it lies inside.
                bool InCoast(int x, int y) => x >= X0 - SideRim && x < X1 + SideRim
                    && y >= Y0 - FaceRows - NorthLip && y < Y1 + NorthLip;
                if (InCoast(ax, ay) || !InCoast(ax - ShadowPx, ay + ShadowPx)) return Clear;
                return ShadowC;
            }

            /// <summary>
            /// Same colour as the cached path, but it computes Strata on every call.
            /// </summary>
            public static Color32 FaceColour(int k, int rows, int t, double seed, Color32[] ramp, Color32[] stones = null)
                => FaceColourWith(k, rows, t, seed, ramp, stones, Strata(t, seed));

            /// <summary>
            /// Maps noise from 0.2..0.8 onto 0..1 and clamps the result: noise 0.5 gives 0.5, and
            /// anything at or below 0.2 gives 0.
            /// </summary>
            public static double Strata(int t, double seed)
                => Math.Min(1.0, Math.Max(0.0, (VNoise(t, seed, 7, 5.3 + seed) - 0.2) / 0.6));

            static Color32 FaceColourWith(int k, int rows, int t, double seed,
                                          Color32[] ramp, Color32[] stones, double strata)
            {
                // Rows k 0 and 1 use ramp entry 0, and higher rows spread over entries 1 to 7.
                // With rows 16, k 2 gives 1, k 9 gives 1+floor(49/15)=4, and k 16 gives
                // 1+floor(98/15)=7.
                int block = k <= 1 ? 0 : 1 + Mathf.FloorToInt((k - 2) * 7f / Mathf.Max(rows - 1, 1));
                Color32 c = ramp[Mathf.Clamp(block, 0, 7)];
                // Every third row is shaded to 0.82. The band is offset per column by strata
                // scaled to 0, 1 or 2; the factor 2.999 keeps a strata of 1.0 from giving 3.
                if (k > 1 && k < rows && (k + (int)Math.Floor(strata * 2.999)) % 3 == 0)
                    c = Shade(c, 0.82f);
                // Rows away from the top and bottom become stones on 2x2 blocks whose hash is
                // below 0.05. Stones alternate between two tones by row parity.
                if (k > 2 && k < rows - 1 && Hash(Math.Floor(t / 2.0), Math.Floor(k / 2.0), 11.0 + seed) < 0.05)
                    c = stones != null ? stones[k % 2] : (k % 2 == 0 ? Hex(0x5A5F5C) : Hex(0x7C827D));
                // Every row is dimmed except k 0 and 1.
                return k <= 1 ? c : Dim(c);
            }

            /// <summary>
            /// dd is the depth into the foam band. Row 1 is always foam, bright where noise is
            /// above 0.3 and mid otherwise. Row 2 is mid foam only where noise exceeds 0.55.
            /// </summary>
            static void Foam(int dd, int t, double seed, out bool hi, out bool mid)
            {
                double fn = VNoise(t, dd * 2.0, 3, 43.0 + seed);
                hi  = dd == 1 && fn > 0.3;
                mid = (dd == 1 && fn <= 0.3) || (dd == 2 && fn > 0.55);
            }
        }

        void Update()
        {
            // Building is retried each frame until TryBuild succeeds, and nothing is drawn before
            // that.
            if (!built)
            {
                TryBuild(Camera.main);
                if (!built) return;
            }
            if (sea != null && game != null && game.Flow != null)
                sea.NightTarget = SeaSky.NightFor(game.Flow.Phase);
            float night = sea != null ? sea.Night : 0f;
            // The foam materials are retinted only when the night value changes.
            if (night != tintedNight)
            {
                Color hi = SeaSky.Mix(SeaSky.DayFoam, SeaSky.Foam, night);
                Color soft = SeaSky.Mix(SeaSky.DayFoamSoft, SeaSky.FoamSoft, night);
                foreach (Material m in foamHi) m.color = hi;
                foreach (Material m in foamSoft) m.color = soft;
                tintedNight = night;
            }
            if (creatures != null && game != null && game.Flow != null)
                creatures.Building = game.Flow.Phase == LevelPhase.Build;
            // Graphics.DrawMesh draws for the current frame only, so every piece is submitted
            // again each Update, shifted one unit along z.
            Matrix4x4 shift = Matrix4x4.Translate(new Vector3(0f, 0f, 1f));
            foreach ((Mesh mesh, Material mat, Texture2D _) in pieces)
                Graphics.DrawMesh(mesh, shift, mat, 0);
        }

        void OnDestroy()
        {
            // Destroys the textures, materials and meshes that Piece created, which the list owns.
            foreach ((Mesh mesh, Material mat, Texture2D tex) in pieces)
            {
                if (tex != null) Destroy(tex);
                if (mat != null) Destroy(mat);
                if (mesh != null) Destroy(mesh);
            }
            pieces.Clear();
        }

        readonly List<(Mesh, Material, Texture2D)> pieces = new();
        readonly List<Material> foamHi = new(), foamSoft = new();
        /// <summary>
        /// Starts at -1 so the first Update after a build sets the foam colours, unless Night is
        /// exactly -1.
        /// </summary>
        float tintedNight = -1f;
        SeaSky sea;
        SeaCreatures creatures;

        void Start()
        {
            if (game == null) game = GetComponent<LevelController>();
        }

        /// <summary>
        /// Returns without setting built when the field or camera is missing, so Update calls it
        /// again. Once past that check it finishes in one call and adds a single SeaSky.
        /// </summary>
        void TryBuild(Camera cam)
        {
            var f = FindAnyObjectByType<TerrainFieldGpu>();
            if (f == null || f.Field == null || cam == null) return;
            TerrainField field = f.Field;

            var box = new Vector2(field.Width, field.Height) * field.TexelSize;
            var origin = field.OriginWS;
            // The shelf is the rim width and the face-plus-foot height in world units. The sky's
            // area therefore reaches past the field by the painted border on every side.
            var shelf = new Vector2(SideRim, FaceRows + FootRows) / Ppu;
            sea = gameObject.AddComponent<SeaSky>();
            sea.SetSeed(game != null && game.Level != null ? game.Level.name : "level");
            sea.SetLevel(origin - shelf, origin + box + new Vector2(SideRim, NorthLip) / Ppu);
            if (game != null && game.Level != null)
            {
                LevelAsset level = game.Level;
                ThemeLook look = level.Theme.look;
                var props = SeaProps.Place(level, origin, origin + box, look,
                    LevelAsset.SeedFor(level.name));
                SeaPropsView.Build(props, ArtPipeline.SpriteLibrary.Load(), look, sea, transform);

                var rig = cam.GetComponent<CameraRig>();
                // Without a CameraRig, the camera's orthographic half-width and half-height are
                // used.
                Vector2 farthest = rig != null ? rig.FarthestSeen(box)
                    : new Vector2(cam.orthographicSize * cam.aspect, cam.orthographicSize);
                int sw = cam.pixelWidth, sh = cam.pixelHeight;
                float scale = HudSkin.IntegerScaleFor(sw, sh);
                Vector4 opening = CameraRig.OpeningSea(origin, origin + box,
                    new Vector2(sw, sh), 70f * scale, 12f * scale, 0f, out _);
                creatures = SeaCreatures.Attach(transform, new Rect(origin, box), farthest,
                    RiftClearance.RiftsOf(level, box), false, opening);
            }

            var coast = Coast.FromField(field);
            var groundShader = Shader.Find("Unlit/Transparent");
            // Each strip is split into chunks, and each chunk is painted into its own texture and
            // quad.
            foreach (var strip in coast.Strips())
                foreach (var chunk in Split(strip, Chunk))
                    Piece(chunk, coast.Paint(chunk), groundShader);

            var foamShader = Shader.Find("Sprites/Default");
            foreach (var chunk in Split(coast.FoamStrip(), Chunk))
            {
                // Each foam chunk gets two pieces, one per tone, and their materials are kept for
                // tinting in Update.
                foamHi.Add(Piece(chunk, coast.PaintFoam(chunk, 1), foamShader));
                foamSoft.Add(Piece(chunk, coast.PaintFoam(chunk, 2), foamShader));
            }
            tintedNight = -1f;
            built = true;
        }
        bool built;

        /// <summary>
        /// Bakes the pixels into a point-filtered texture without mipmaps and makes a quad at the
        /// chunk's world position, pixels divided by Ppu. makeNoLongerReadable drops the CPU copy
        /// once the pixels are uploaded. The mesh, material and texture are stored for drawing and
        /// cleanup, and the material is returned so callers can tint it.
        /// </summary>
        Material Piece(RectInt c, Color32[] px, Shader shader)
        {
            var tex = new Texture2D(c.width, c.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.SetPixels32(px);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            var mat = new Material(shader)
            {
                mainTexture = tex,
                renderQueue = 2980,
            };
            pieces.Add((SeaSky.MakeQuad(c.x / (float)Ppu, c.y / (float)Ppu, c.width / (float)Ppu, c.height / (float)Ppu),
                        mat, tex));
            return mat;
        }

        /// <summary>Splits r into row-major chunks of at most max px a side.</summary>
        public static IEnumerable<RectInt> Split(RectInt r, int max)
        {
            // A strip 5000 px wide with max 2048 gives chunks 2048, 2048 and 904 px wide in each
            // row band.
            for (int y = r.yMin; y < r.yMax; y += max)
                for (int x = r.xMin; x < r.xMax; x += max)
                    yield return new RectInt(x, y, Mathf.Min(max, r.xMax - x), Mathf.Min(max, r.yMax - y));
        }

        public static Color32 Hex(int rgb)
            => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// <summary>Scales each channel by v and its tint, rounded and clamped; alpha stays.</summary>
        public static Color32 Shade(Color32 c, float v, float tr = 1f, float tg = 1f, float tb = 1f)
            => new((byte)Mathf.Clamp(Mathf.RoundToInt(c.r * v * tr), 0, 255),
                   (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * v * tg), 0, 255),
                   (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * v * tb), 0, 255), c.a);

        /// <summary>
        /// Lit brightens and warms, scaling red by about 1.19; Dim darkens and cools, scaling blue
        /// by about 0.89.
        /// </summary>
        public static Color32 Lit(Color32 c) => Shade(c, 1.14f, 1.04f, 1.02f, 0.96f);
        public static Color32 Dim(Color32 c) => Shade(c, 0.84f, 0.95f, 0.97f, 1.06f);

        /// <summary>The fractional part of a scaled sine of the coordinates: a value in [0, 1).</summary>
        public static double Hash(double x, double y, double seed)
        {
            // Only the fractional part is kept, so results lie in [0, 1), and the same inputs
            // always give the same value.
            double v = Math.Sin(x * 127.1 + y * 311.7 + seed * 74.7) * 43758.5453;
            return v - Math.Floor(v);
        }

        public static double VNoise(double x, double y, double scale, double seed)
        {
            // Value noise: hashes the four lattice corners of cells scale units wide and blends
            // them with smoothstep weights. With x 3.5 and scale 7, gx is 0.5 and the weight 0.5,
            // an even mix of two corners; x 0 returns corner a exactly.
            double gx = x / scale, gy = y / scale;
            double ix = Math.Floor(gx), iy = Math.Floor(gy);
            double fx = gx - ix, fy = gy - iy;
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            double a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed);
            double c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            return (a + (b - a) * fx) * (1 - fy) + (c + (d - c) * fx) * fy;
        }
    }
}
