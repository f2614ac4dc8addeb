/*
 * Draws the terrain as one world-sized quad with a single material, and each frame feeds that
 * material everything the surface shader reads. Init builds the material and the quad from the
 * field's size and origin, so it must run before Update can draw. SetErosion, SetTrails, SetRoads
 * and the theme setters only swap sources that Update reads on its next pass. Update sends
 * textures, theme ramps, band and soak settings and foliage tables through a slot-indexed cache,
 * so a property reaches the material only when its value changes, and a new material instance
 * clears that cache. Foliage, bank and understory atlases are scanned for prop rectangles on the
 * CPU and scanned again only when their atlas, slot size or slot table changes.
 */
using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// One full-screen-world draw of the unified terrain. Owns no texture:
    /// it only reads the field's Sdf/Materials targets and the erosion damage targets, and
    /// pushes the world shape (ramps, band/grass parameters, the damage texture) to the
    /// surface shader each frame. Erosion is what changes those textures, so the renderer
    /// never needs to be told it ate.
    /// </summary>
    public class TerrainRenderer : MonoBehaviour
    {
        /// <summary>
        /// Only read when Init creates the material, so a change made through SetShader takes
        /// effect on the next Init.
        /// </summary>
        [SerializeField] private Shader shader;
        [SerializeField] private TerrainTheme theme;
        /// <summary>
        /// baseSoakWobble, baseRimWidth and baseSoakFringe are world-unit lengths: ScaleWorld
        /// multiplies all three, and SoakReach and the soak pushes read the wobble and fringe.
        /// </summary>
        [SerializeField] private float baseSoakWobble = 0.5f;
        [SerializeField] private float baseRimWidth = 0.35f;
        [SerializeField] private float baseSoakFringe = 2.2f;

        /// <summary>
        /// The valley floor's texture: flat, a parallel braid, or sediment.
        /// </summary>
        [SerializeField] private RiverbedTexture riverbedTexture = RiverbedTexture.Sediment;

        /// <summary>
        /// World-unit spacing of the riverbed pattern; ScaleWorld multiplies it by the zoom factor.
        /// </summary>
        [SerializeField] private float riverbedBandSpacing = 0.9f;
        /// <summary>
        /// A frequency-like scale: ScaleWorld divides it where it multiplies lengths, so at a zoom
        /// of 2 the value 0.22 becomes 0.11.
        /// </summary>
        [SerializeField] private float grassPatchScale = 0.22f;

        /// <summary>
        /// Pushed unchanged as the four components of _TrailLevels; nothing in this class reads
        /// them.
        /// </summary>
        [SerializeField] private Vector4 trailLevels = new Vector4(0.15f, 0.6f, 1.6f, 4f);

        /// <summary>
        /// Edge width in world units, multiplied by ScaleWorld, so 0.125 becomes 0.25 at a zoom of
        /// 2.
        /// </summary>
        [SerializeField] private float edgeWidth = 0.125f;
        /// <summary>Fraction of open grass cells carrying a grass-shade variant.</summary>
        [SerializeField, Range(0f, 1f)] private float detailDensity = 0.4f;

        /// <summary>
        /// Spacing and wobble amplitude grow with ScaleWorld while wobble scale shrinks; all three
        /// are also settable through the properties below.
        /// </summary>
        [SerializeField] private float bandSpacing = 0.4f;
        [SerializeField] private float bandWobbleAmp = 0.25f;
        [SerializeField] private float bandWobbleScale = 1.8f;
        /// <summary>
        /// Not touched by ScaleWorld, unlike the other band settings.
        /// </summary>
        [SerializeField] private float bandBlendPx = 1.5f;
        /// <summary>
        /// Only pushed as _PhysRadius and _PhysBand, next to the PhysicsView flag.
        /// </summary>
        public float PhysicsRadius { get; set; } = 0.07f;
        public float PhysicsBand { get; set; } = 0.35f;

        /// <summary>How much the open water shows.</summary>
        public float OpenAlpha = 1f;

        /// <summary>Atmospheric fade toward black (see Atmosphere.FadeShade).</summary>
        [System.NonSerialized] public float Fade = 1f;
        /// <summary>
        /// Divided by the zoom in ScaleWorld: 16 becomes 8 at a zoom of 2, so each world unit
        /// covers fewer field pixels.
        /// </summary>
        [SerializeField] private float pixelsPerUnit = 16f;

        /// <summary>
        /// Null until SetRoads supplies a texture; until then Update pushes the black texture and a
        /// zero rect.
        /// </summary>
        public Texture Roads { get; private set; }
        public Rect RoadRect { get; private set; }

        /// <summary>The finished roads: one texture window over the world, drawn under
        /// everything else. Not a land type: a road is a surface on top (see surface.shader's
        /// road pass).</summary>
        public void SetRoads(Texture tex, Rect rect)
        {
            // Only stored here; Update picks both up on its next pass, and the cache sends them
            // when they differ from what the material holds.
            Roads = tex;
            RoadRect = rect;
        }

        public float GrassPatchScale => grassPatchScale;

        /// <summary>The field's sampling rate in pixels per unit. Turrets and enemy splats
        /// scale by this so a water source or a blast occupies the same world space at any rate.</summary>
        public float PixelsPerUnit => pixelsPerUnit;

        /// <summary>
        /// Reads and writes the serialized field directly; Update pushes it as its enum number.
        /// </summary>
        public RiverbedTexture BedTexture { get => riverbedTexture; set => riverbedTexture = value; }

        /// <summary>A riverbed ramp that replaces the theme's own when set.</summary>
        private Color[] riverbedOverride;
        /// <summary>
        /// Copies the ramp into a private buffer, reusing it when the length matches, so later
        /// edits to the caller's array do not reach the shader until the next call. A null or empty
        /// ramp returns early and leaves any earlier override in place.
        /// </summary>
        public void SetRiverbedRamp(Color[] ramp)
        {
            if (ramp == null || ramp.Length == 0) return;
            if (riverbedOverride == null || riverbedOverride.Length != ramp.Length)
                riverbedOverride = new Color[ramp.Length];
            System.Array.Copy(ramp, riverbedOverride, ramp.Length);
        }

        /// Zoom the WHOLE world on screen: the field's sampling rate drops, and every
        /// unit-based pattern (tile, grass, ripple, blend) stretches by the same factor.
        public void ScaleWorld(float s)
        {
            // Calls compound: ScaleWorld(2) called twice leaves pixelsPerUnit at a quarter of its
            // starting value. Nothing here runs Init again, and the quad's world size is
            // unchanged.
            pixelsPerUnit /= s;
            // Scales and frequencies are divided while lengths and widths are multiplied, so every
            // pattern stretches by the same factor s.
            grassPatchScale /= s;
            bandWobbleScale /= s;
            edgeWidth *= s;
            bandSpacing *= s;
            bandWobbleAmp *= s;
            riverbedBandSpacing *= s;
            baseRimWidth *= s;
            baseSoakFringe *= s;
            baseSoakWobble *= s;
        }

        public float BandSpacing { get => bandSpacing; set => bandSpacing = value; }
        public float BandWobbleAmp { get => bandWobbleAmp; set => bandWobbleAmp = value; }
        public float BandWobbleScale { get => bandWobbleScale; set => bandWobbleScale = value; }
        public bool DamageView { get; set; }
        public bool PhysicsView { get; set; }

        /// <summary>
        /// Set by Init; Update does nothing while it, or its Sdf, is null.
        /// </summary>
        private TerrainFieldGpu terrain;
        /// <summary>
        /// Optional sources: when either is null, Update pushes the black texture, and 16 trail
        /// pixels per unit, in their place.
        /// </summary>
        private TerrainErosionGpu erosion;
        private WaterTrails trails;
        /// <summary>
        /// Owned here: Init and OnDestroy destroy it, and the push cache compares against it to
        /// notice a new instance.
        /// </summary>
        private Material material;
        private Mesh quad;
        /// <summary>
        /// Copied from the field in Init and pushed as _WorldMin and _WorldSize, with zero z and w.
        /// </summary>
        private Vector2 worldMin;
        private Vector2 worldSize;
        /// <summary>
        /// Reusable linear-space buffers, one per ramp slot, filled by ToLinear, so a changed ramp
        /// allocates only when its length changes.
        /// </summary>
        private Color[] dirtLinear, stoneLinear, reinfLinear, wornDirtLinear, riverbedLinear, baseLinear;
        private Color[] iceLinear, faceLinear, detailLinear, soakLinear, frontLinear, roadLinear;
        public void SetShader(Shader s) => shader = s;
        /// <summary>The look and weather in effect: the live scenery when an applier drives
        /// it, otherwise the theme's own.</summary>
        public TerrainTheme Theme => TerrainTheme.Resolve(theme);
        /// <summary>
        /// Takes effect through Theme on the next Update; ramps are compared by value, so an equal
        /// theme sends no new ramp data.
        /// </summary>
        public void SetTheme(TerrainTheme t) => theme = t;

        /// <summary>Soak keyed to the WORLD: 0 dry, 1 saturated.</summary>
        public float BaseSoak { get; set; }
        /// <summary>Scorched: the soak ramp and front turn to embers and ash,
        /// so BaseSoak drives the wet reveal and this the burnt one.</summary>
        public bool Scorched { get; set; }
        /// <summary>The swarm age's veil: the soak ramp becomes the swarm ramp
        /// and the front is dropped.</summary>
        public bool Dyed { get; set; }

        /// <summary>The healthy front's whole cover (the shader pins a matching sliver for
        /// zero soak; the invariant lives there).</summary>
        public const float FoamCover = 0.6f;
        /// <summary>The burnt front's cover.</summary>
        public const float EmberCover = 0.8f;

        /// <summary>A fresh foam front whips on below this soak...</summary>
        public static readonly Color[] FoamFront = { C(220, 234, 240), C(220, 234, 240), C(255, 255, 255) };
        /// <summary>...and scorch's rises above it: the pair are each other's mirror.</summary>
        public static readonly Color[] EmberFront =
        {
            C(226, 101, 28), C(255, 176, 90), C(255, 240, 160),
        };
        /// <summary>
        /// Replaces the theme's soak ramp when Dyed is set and Scorched is not.
        /// </summary>
        public static readonly Color[] SwarmRamp =
        {
            C(210, 188, 142), C(190, 166, 122), C(166, 140, 100),
            C(138, 114, 82),  C(108, 88, 66),   C(78, 62, 48),
        };
        /// <summary>
        /// Used whenever Scorched is set, in place of both the swarm ramp and the theme's soak
        /// ramp.
        /// </summary>
        public static readonly Color[] ScorchRamp =
        {
            C(246, 194, 90), C(224, 104, 42), C(140, 58, 28),
            C(60, 44, 38),   C(44, 38, 36),   C(76, 70, 66),
        };
        /// <summary>
        /// Scorched takes precedence, then Dyed: Scorched gives 0.8 whether or not Dyed is set,
        /// Dyed alone gives 0, and neither gives 0.6.
        /// </summary>
        public float FrontCover => Scorched ? EmberCover : Dyed ? 0 : FoamCover;
        /// <summary>How far a SATURATED field's soak reaches: the frontier's own blob, its
        /// surface wobble (rest) past the deepest cell (fringe), and one short blend. The
        /// inspector's Marks rule reads the same three numbers, so held water sits inside the
        /// square it floods.</summary>
        public float SoakReach => terrain != null
            ? StainFront.Reach(terrain.MaxBaseDepth, baseSoakFringe, baseSoakWobble)
            : 0;
        /// <summary>
        /// SoakReach is 0 until Init sets the terrain; Update pushes the same reach as
        /// _BaseSoakReach.
        /// </summary>
        public float SoakFringe => baseSoakFringe;

        /// <summary>
        /// Can be called again: the earlier material and quad are destroyed first. The new material
        /// then clears the push cache on the next Update, so every property is sent again.
        /// </summary>
        public void Init(TerrainFieldGpu terrainFieldGpu)
        {
            terrain = terrainFieldGpu;
            if (material != null) Destroy(material);
            if (quad != null) Destroy(quad);
            material = new Material(shader);

            TerrainField field = terrain.Field;
            // World size is texel count times texel size, e.g. a 256 by 128 field at 0.0625 units
            // per texel gives a 16 by 8 quad.
            Vector2 size = new Vector2(field.Width, field.Height) * field.TexelSize;
            Vector2 origin = field.OriginWS;
            worldMin = origin;
            worldSize = size;
            // The UVs run from 0 to 1 across the corners, so the shader's UV spans the whole
            // field; triangles 0,1,2 and 0,2,3 split it along the diagonal from the origin to the
            // far corner.
            quad = new Mesh
            {
                vertices = new[]
                {
                    new Vector3(origin.x, origin.y, 0f),
                    new Vector3(origin.x, origin.y + size.y, 0f),
                    new Vector3(origin.x + size.x, origin.y + size.y, 0f),
                    new Vector3(origin.x + size.x, origin.y, 0f),
                },
                uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(0f, 1f),
                    new Vector2(1f, 1f),
                    new Vector2(1f, 0f),
                },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            // The bounds must cover the world rectangle at z 0, because DrawMesh culls by them.
            quad.RecalculateBounds();
        }

        /// <summary>
        /// Converts each sRGB colour to linear and returns the destination; dst is replaced only
        /// when it is missing or has a different length.
        /// </summary>
        private static Color[] ToLinear(Color[] src, ref Color[] dst)
        {
            if (dst == null || dst.Length != src.Length) dst = new Color[src.Length];
            for (int i = 0; i < src.Length; i++) dst[i] = src[i].linear;
            return dst;
        }

        // The material's batch cache (SRP Batcher): every property the shader reads is
        // cached and pushed only when its value actually changes, matched by bit pattern so
        // an identical value (even a repeated NaN) never counts as a change. The cache
        // resets when the material instance changes.
        private const int PushSlots = 75;
        /// <summary>
        /// Per-slot state: pushed says whether the slot has been sent to the current material,
        /// pushIds caches the shader property id, and the value, texture and ramp arrays hold what
        /// was last sent. Slots are fixed integers from 0 to 74, chosen in Update and the foliage
        /// pushers.
        /// </summary>
        private readonly bool[] pushed = new bool[PushSlots];
        private readonly int[] pushIds = new int[PushSlots];
        private readonly Vector4[] pushedValue = new Vector4[PushSlots];
        private readonly Texture[] pushedTexture = new Texture[PushSlots];
        private readonly Color[][] pushedRamp = new Color[PushSlots][];
        private Material pushedTo;
        /// <summary>
        /// Version of FoliageClearings last sent; -1 forces the first send.
        /// </summary>
        private int clearVersionPushed = -1;

        // The foliage atlas's prop rects (x, y, w, h in atlas pixels, slot = index) and
        // their placement rolls.
        private bool rectsDirty = true;
        /// <summary>
        /// Atlas and slot size the prop rects were built from; RefreshPropRects skips the scan
        /// while both are unchanged.
        /// </summary>
        private Texture2D rectsFor;
        private int rectsSlot;
        private int propCount;
        /// <summary>
        /// Holds at most FoliagePlacement.MaxProps entries; extra rectangles found in the atlas are
        /// dropped.
        /// </summary>
        private readonly Vector4[] propRects = new Vector4[FoliagePlacement.MaxProps];
        private readonly Vector4[] propSlots = new Vector4[FoliagePlacement.MaxProps];
        private FoliageSlot[] slotsFor;
        /// <summary>
        /// Reads the whole atlas on the CPU, so it has to stay behind the unchanged check.
        /// rectsDirty is set on any change, including a switch to no atlas or to an unreadable one,
        /// so an empty table is still sent and the old props disappear. The warning logs once per
        /// change, because rectsFor is updated before returning.
        /// </summary>
        private void RefreshPropRects(TerrainTheme th)
        {
            Texture2D atlas = th.foliageAtlas;
            if (atlas == rectsFor && rectsSlot == th.foliageSlotPx) return;
            rectsFor = atlas;
            rectsSlot = th.foliageSlotPx;
            // Cleared before the scan, so entries beyond a smaller new count hold zeros and not
            // the old rects.
            System.Array.Clear(propRects, 0, propRects.Length);
            propCount = 0;
            rectsDirty = true;
            if (atlas == null) return;
            if (!atlas.isReadable)
            {
                Debug.LogWarning($"[TerrainRenderer] foliage atlas {atlas.name} is not readable: no foliage");
                return;
            }
            RectInt[] found = FoliagePlacement.RectsOf(atlas.GetPixels32(),
                atlas.width, atlas.height, th.foliageSlotPx);
            int count = Mathf.Min(found.Length, propRects.Length);
            for (int i = 0; i < count; i++)
                propRects[i] = new Vector4(found[i].x, found[i].y, found[i].width, found[i].height);
            propCount = count;
        }
        /// <summary>
        /// Rebuilds the per-prop placement rolls when the slot table changes or when the slot 61
        /// flag is cleared. PushFoliage clears that flag after the rects change, because SlotTable
        /// is built for propCount. The array is sent at once, not through the value cache.
        /// </summary>
        private void RefreshPropSlots(TerrainTheme th)
        {
            if (th.foliageSlots == slotsFor && pushed[61]) return;
            slotsFor = th.foliageSlots;
            // Cleared first because SlotTable may return fewer entries than the array holds.
            System.Array.Clear(propSlots, 0, propSlots.Length);
            Vector4[] rolls = FoliagePlacement.SlotTable(th.foliageSlots, propCount);
            System.Array.Copy(rolls, propSlots, rolls.Length);
            material.SetVectorArray(Id(61, "_FoliageSlots"), propSlots);
            pushed[61] = true;
        }
        /// <summary>
        /// A zero entry means the id has not been looked up yet; the first call for a slot stores
        /// it.
        /// </summary>
        private int Id(int slot, string name)
            => pushIds[slot] != 0 ? pushIds[slot] : (pushIds[slot] = Shader.PropertyToID(name));
        /// <summary>
        /// Bitwise equality: a NaN equals itself here, while 0 and -0 count as different, so a sign
        /// flip on zero is sent again.
        /// </summary>
        private static bool SameBits(float a, float b)
            => System.BitConverter.SingleToInt32Bits(a) == System.BitConverter.SingleToInt32Bits(b);
        /// <summary>
        /// A slot not yet sent to this material always counts as changed.
        /// </summary>
        private bool Unchanged(int slot, Vector4 v)
        {
            if (!pushed[slot]) return false;
            Vector4 p = pushedValue[slot];
            return SameBits(p.x, v.x) && SameBits(p.y, v.y) && SameBits(p.z, v.z) && SameBits(p.w, v.w);
        }
        private void PushFloat(int slot, string name, float v)
        {
            // A float is stored in x of a Vector4, so scalar, colour and vector slots share one
            // cache array.
            var x = new Vector4(v, 0, 0, 0);
            if (Unchanged(slot, x)) return;
            material.SetFloat(Id(slot, name), v);
            pushedValue[slot] = x;
            pushed[slot] = true;
        }
        /// <summary>The theme's look behind a push gate: the value caches, and the
        /// material's keyword set only changes when the look's VALUE does (a keyword
        /// toggle makes Unity copy the whole property block, so no steady frame may).</summary>
        private static readonly string[] LookKeywords = { "_LOOK_1", "_LOOK_2", "_LOOK_3" };
        /// <summary>
        /// Keyword toggles run only when the look value changes. A look of 2 enables _LOOK_2 and
        /// disables the other two; a look of 0, or above 3, disables all three.
        /// </summary>
        private void PushLook(int slot, int look)
        {
            var x = new Vector4(look, 0, 0, 0);
            if (Unchanged(slot, x)) return;
            for (int i = 0; i < LookKeywords.Length; i++)
            {
                if (look == i + 1) material.EnableKeyword(LookKeywords[i]);
                else material.DisableKeyword(LookKeywords[i]);
            }
            pushedValue[slot] = x;
            pushed[slot] = true;
        }
        private void PushColor(int slot, string name, Color c)
        {
            var x = new Vector4(c.r, c.g, c.b, c.a);
            if (Unchanged(slot, x)) return;
            material.SetColor(Id(slot, name), c);
            pushedValue[slot] = x;
            pushed[slot] = true;
        }
        private void PushVector(int slot, string name, Vector4 v)
        {
            if (Unchanged(slot, v)) return;
            material.SetVector(Id(slot, name), v);
            pushedValue[slot] = v;
            pushed[slot] = true;
        }
        /// <summary>
        /// Textures are compared by reference, so a different texture object with the same contents
        /// is still sent again.
        /// </summary>
        private void PushTexture(int slot, string name, Texture t)
        {
            if (pushed[slot] && pushedTexture[slot] == t) return;
            material.SetTexture(Id(slot, name), t);
            pushedTexture[slot] = t;
            pushed[slot] = true;
        }
        /// <summary>
        /// Compares the incoming sRGB ramp colour by colour against a private copy of what was last
        /// sent, so in-place edits to the theme's array are still caught. Only on a difference or a
        /// length change does it convert to linear, set the array and refresh the copy.
        /// </summary>
        private void PushRamp(int slot, string name, Color[] src, ref Color[] dst)
        {
            Color[] p = pushedRamp[slot];
            if (pushed[slot] && p != null && p.Length == src.Length)
            {
                bool same = true;
                for (int i = 0; same && i < src.Length; i++)
                    same = SameBits(p[i].r, src[i].r) && SameBits(p[i].g, src[i].g)
                           && SameBits(p[i].b, src[i].b) && SameBits(p[i].a, src[i].a);
                if (same) return;
            }
            material.SetColorArray(Id(slot, name), ToLinear(src, ref dst));
            // The copy is reallocated on a length change, e.g. when a ramp grows from 4 to 6
            // colours.
            if (p == null || p.Length != src.Length) pushedRamp[slot] = p = new Color[src.Length];
            System.Array.Copy(src, p, src.Length);
            pushed[slot] = true;
        }

        /// <summary>
        /// Releases the flow texture and the material and quad that Init created.
        /// </summary>
        private void OnDestroy()
        {
            Flow.Dispose();
            if (material != null) Destroy(material);
            if (quad != null) Destroy(quad);
        }

        public FlowTexture Flow { get; } = new FlowTexture();

        public void SetErosion(TerrainErosionGpu erosionGpu) => erosion = erosionGpu;
        public void SetTrails(WaterTrails waterTrails) => trails = waterTrails;

        /// <summary>
        /// Runs every frame once Init has run. It pushes every property through the cache, then
        /// submits the quad with an identity matrix, because its vertices are already in world
        /// space.
        /// </summary>
        private void Update()
        {
            if (terrain == null || terrain.Sdf == null) return;
            using TerrainStage.Scope _ = TerrainStage.TerrainProps.Auto();
            // A material made by a later Init holds none of the cached values, so all pushed flags
            // are cleared to force a full send.
            if (pushedTo != material)
            {
                pushedTo = material;
                System.Array.Clear(pushed, 0, pushed.Length);
            }
            // Textures first: they are stable unless the field's size changed, and idempotent to
            // re-set. Then the theme's small parameter blocks. Then band parameters.
            PushTexture(10, "_Sdf", terrain.Sdf);
            PushTexture(11, "_Materials", terrain.Materials);

            // Resolved once per frame, so every push below reads the same theme.
            TerrainTheme th = Theme;
            PushRamp(0, "_DirtRamp", th.dirtRamp, ref dirtLinear);
            PushRamp(1, "_StoneRamp", th.stoneRamp, ref stoneLinear);
            PushRamp(2, "_ReinfRamp", th.reinforcedRamp, ref reinfLinear);
            PushRamp(3, "_BaseRamp", th.baseRamp, ref baseLinear);
            PushRamp(4, "_IceRamp", th.iceRamp, ref iceLinear);
            PushRamp(5, "_WornDirtRamp", th.wornDirtRamp, ref wornDirtLinear);
            // An override from SetRiverbedRamp replaces the theme's riverbed ramp.
            PushRamp(6, "_RiverbedRamp", riverbedOverride ?? th.riverbedRamp, ref riverbedLinear);
            PushRamp(7, "_FaceRamp", th.faceRamps, ref faceLinear);
            PushRamp(8, "_DetailCols", th.detailColours, ref detailLinear);
            PushFloat(12, "_RiverbedBandSpacing", riverbedBandSpacing);
            // Sent as the enum's number: Flat 0, Braided 1, Sediment 2.
            PushFloat(13, "_RiverbedTexture", (float)riverbedTexture);
            PushColor(14, "_GrassShade", th.grassShade);
            PushFloat(15, "_GrassPatchScale", grassPatchScale);
            PushColor(16, "_EdgeColor", th.edgeColor);
            PushFloat(17, "_EdgeWidth", edgeWidth);
            // The sand colours are converted to linear here, while the grass shade and edge colour
            // are sent as given.
            PushColor(18, "_BaseSand", th.baseSand.linear);
            PushColor(19, "_BaseSandPatch", th.baseSandPatch.linear);
            // Scorched beats Dyed here as in FrontCover, so the soak ramp and the front cover
            // always agree.
            PushRamp(9, "_SoakRamp", Scorched ? ScorchRamp : Dyed ? SwarmRamp : th.soakRamp, ref soakLinear);
            PushRamp(69, "_SoakFront", Scorched ? EmberFront : FoamFront, ref frontLinear);
            PushFloat(70, "_SoakFrontOn", FrontCover);
            // Without roads the black texture and a zero rect are sent, so the shader still has a
            // texture bound.
            PushTexture(71, "_RoadTex", Roads != null ? Roads : Texture2D.blackTexture);
            PushVector(72, "_RoadRect", Roads != null
                ? new Vector4(RoadRect.xMin, RoadRect.yMin, RoadRect.width, RoadRect.height) : Vector4.zero);
            PushRamp(73, "_RoadCols", th.roadTones, ref roadLinear);
            // The look goes out twice, as a float and as keywords through PushLook, each with its
            // own slot.
            PushFloat(53, "_ThemeLook", (float)th.look);
            PushLook(74, (int)th.look);
            PushRamp(54, "_BedDetail", th.BedDetail, ref bedDetailLinear);
            PushRamp(68, "_LandDetail", th.LandDetail, ref landDetailLinear);
            // When Flow has no texture yet, the black texture is bound in its place.
            PushTexture(55, "_FlowTex", Flow.Texture != null ? Flow.Texture : Texture2D.blackTexture);
            PushVector(56, "_FlowRect", Flow.Rect);
            // Foliage, bank and understory are pushed here, between the theme blocks and the band
            // parameters.
            PushFoliage(th);
            PushFloat(20, "_BandSpacing", bandSpacing);
            PushFloat(21, "_BandWobbleAmp", bandWobbleAmp);
            PushFloat(22, "_BandWobbleScale", bandWobbleScale);
            PushFloat(23, "_BandBlendPx", bandBlendPx);
            PushFloat(24, "_DetailDensity", detailDensity);
            PushFloat(25, "_PixelsPerUnit", pixelsPerUnit);
            // The Vector2 widens to a Vector4 with zero z and w.
            PushVector(26, "_WorldMin", worldMin);
            PushVector(27, "_WorldSize", worldSize);
            PushTexture(28, "_DamageTex",
                erosion != null && erosion.DamageTex != null ? erosion.DamageTex : Texture2D.blackTexture);
            // Base depth and bank band fall back to black when the field has none.
            PushTexture(29, "_BaseDepthTex", terrain.BaseDepth != null ? terrain.BaseDepth : Texture2D.blackTexture);
            PushFloat(30, "_BaseDepthScale", TerrainFieldGpu.BaseDepthScale);
            PushTexture(57, "_BankTex", terrain.BankBand != null ? terrain.BankBand : Texture2D.blackTexture);
            PushColor(31, "_BaseRim", th.baseRim.linear);
            PushFloat(32, "_BaseRimWidth", baseRimWidth);
            // BaseSoak and Fade are clamped to 0..1 on the way out, so out-of-range values set
            // from outside never reach the shader.
            PushFloat(33, "_BaseSoak", Mathf.Clamp01(BaseSoak));
            // The same reach that SoakReach reports; terrain is known to be non-null at this
            // point.
            PushFloat(34, "_BaseSoakReach", StainFront.Reach(terrain.MaxBaseDepth, baseSoakFringe, baseSoakWobble));
            PushFloat(35, "_BaseSoakWobble", baseSoakWobble);
            PushFloat(36, "_BaseSoakFringe", baseSoakFringe);
            PushFloat(37, "_DamageView", DamageView ? 1f : 0f);
            PushFloat(38, "_PhysicsView", PhysicsView ? 1f : 0f);
            PushFloat(39, "_PhysRadius", PhysicsRadius);
            PushFloat(40, "_PhysBand", PhysicsBand);
            PushFloat(41, "_OpenAlpha", OpenAlpha);
            PushFloat(42, "_Fade", Mathf.Clamp01(Fade));
            PushVector(43, "_TrailLevels", trailLevels);
            // Falls back to 16 when no trails are set.
            PushFloat(44, "_TrailPixelsPerUnit", trails != null ? trails.PixelsPerUnit : 16f);
            PushTexture(45, "_TrailTex", trails != null && trails.TrailTex != null ? trails.TrailTex : Texture2D.blackTexture);

            // Submitted on layer 0. DrawMesh draws for the current frame only, so a frame that
            // returns early leaves the terrain undrawn.
            Graphics.DrawMesh(quad, Matrix4x4.identity, material, 0);
        }
        // The understory slot 62 = _UnderAtlas, 63 = _Under (on, count), 64 = _UnderRects,
        // 65 = _UnderSlots.
        private readonly Vector4[] underRects = new Vector4[FoliagePlacement.MaxUnder];
        /// <summary>
        /// Holds at most FoliagePlacement.MaxUnder entries.
        /// </summary>
        private readonly Vector4[] underSlots = new Vector4[FoliagePlacement.MaxUnder];
        private int underCount;
        private Texture2D underRectsFor;
        private FoliageSlot[] underSlotsFor;
        /// <summary>
        /// Starts true, so the first PushUnder sends both arrays.
        /// </summary>
        private bool underDirty = true;
        // The bank's _BankAtlas/_Bank/_BankRects are slots 58-60, pushed before the understory's.
        private readonly Vector4[] bankRects = new Vector4[8];
        private int bankCount;
        private Texture2D bankRectsFor;
        private bool bankRectsDirty = true;
        private Color[] bedDetailLinear;
        private Color[] landDetailLinear;

        /// <summary>
        /// Scans again when the bank atlas changes or a send is still pending; bankSlotPx is only
        /// read during a scan.
        /// </summary>
        private void RefreshBankRects(TerrainTheme th)
        {
            Texture2D atlas = th.bankAtlas;
            if (atlas == bankRectsFor && !bankRectsDirty) return;
            bankRectsFor = atlas;
            bankRectsDirty = true;
            System.Array.Clear(bankRects, 0, bankRects.Length);
            bankCount = 0;
            if (atlas == null) return;
            if (!atlas.isReadable)
            {
                Debug.LogWarning($"[TerrainRenderer] bank atlas {atlas.name} is not readable: no bank plants");
                return;
            }
            RectInt[] r = FoliagePlacement.RectsOf(atlas.GetPixels32(),
                atlas.width, atlas.height, th.bankSlotPx);
            bankCount = Mathf.Min(r.Length, bankRects.Length);
            for (int i = 0; i < bankCount; i++)
                bankRects[i] = new Vector4(r[i].x, r[i].y, r[i].width, r[i].height);
        }
        /// <summary>
        /// Scans again when the atlas or the slot table changes, then builds the slot rolls from
        /// the capped count, so rects and slots describe the same props.
        /// </summary>
        private void RefreshUnder(TerrainTheme th)
        {
            Texture2D atlas = th.understoryAtlas;
            if (atlas == underRectsFor && th.understorySlots == underSlotsFor && !underDirty) return;
            underRectsFor = atlas;
            underSlotsFor = th.understorySlots;
            underDirty = true;
            System.Array.Clear(underRects, 0, underRects.Length);
            System.Array.Clear(underSlots, 0, underSlots.Length);
            underCount = 0;
            if (atlas == null) return;
            if (!atlas.isReadable)
            {
                Debug.LogWarning($"[TerrainRenderer] understory atlas {atlas.name} is not readable: no understory");
                return;
            }
            RectInt[] found = FoliagePlacement.RectsOf(atlas.GetPixels32(),
                atlas.width, atlas.height, th.underSlotPx);
            underCount = Mathf.Min(found.Length, underRects.Length);
            for (int i = 0; i < underCount; i++)
                underRects[i] = new Vector4(found[i].x, found[i].y, found[i].width, found[i].height);
            Vector4[] slots = FoliagePlacement.SlotTable(th.understorySlots, underCount);
            System.Array.Copy(slots, underSlots, slots.Length);
        }
        /// <summary>
        /// _Under carries the prop count in y; the two arrays go out together whenever RefreshUnder
        /// has marked them dirty.
        /// </summary>
        private void PushUnder(TerrainTheme th)
        {
            RefreshUnder(th);
            PushTexture(62, "_UnderAtlas", underCount > 0 ? th.understoryAtlas : Texture2D.blackTexture);
            PushVector(63, "_Under", new Vector4(1f, underCount, 0, 0));
            // Slot 64's flag gates both arrays; slot 65 is set alongside it.
            if (!pushed[64] || underDirty)
            {
                material.SetVectorArray(Id(64, "_UnderRects"), underRects);
                material.SetVectorArray(Id(65, "_UnderSlots"), underSlots);
                pushed[64] = pushed[65] = true;
                underDirty = false;
            }
        }
        /// <summary>
        /// Same pattern as PushUnder but with a rects array only; the count rides in y of _Bank.
        /// </summary>
        private void PushBank(TerrainTheme th)
        {
            RefreshBankRects(th);
            PushTexture(58, "_BankAtlas", bankCount > 0 ? th.bankAtlas : Texture2D.blackTexture);
            PushVector(59, "_Bank", new Vector4(0.75f, bankCount, 0, 0));
            if (!pushed[60] || bankRectsDirty)
            {
                material.SetVectorArray(Id(60, "_BankRects"), bankRects);
                pushed[60] = true;
                bankRectsDirty = false;
            }
        }
        /// <summary>
        /// Order matters: the prop rects refresh first, so the cleared slot-61 flag can force
        /// RefreshPropSlots to rebuild for the new propCount before the rects themselves are sent.
        /// </summary>
        private void PushFoliage(TerrainTheme th)
        {
            RefreshPropRects(th);
            if (rectsDirty) pushed[61] = false;
            RefreshPropSlots(th);
            PushBank(th);
            PushUnder(th);
            PushTexture(46, "_FoliageAtlas", propCount > 0 ? th.foliageAtlas : Texture2D.blackTexture);
            PushVector(47, "_Foliage", new Vector4(th.foliageCell, th.foliageDensity, th.foliageInland, propCount));
            PushVector(50, "_FoliageGrove", new Vector4(th.foliageGrove, 0, 0, 0));
            if (!pushed[48] || rectsDirty)
            {
                material.SetVectorArray(Id(48, "_FoliageRects"), propRects);
                pushed[48] = true;
                rectsDirty = false;
            }
            // Clearings are sent again whenever their version moves. The count goes out through an
            // id looked up once in Ids, not through a cache slot.
            if (!pushed[49] || clearVersionPushed != FoliageClearings.Version)
            {
                material.SetVectorArray(Id(49, "_FoliageClear"), FoliageClearings.Circles);
                material.SetFloat(Ids.FoliageClearCount, FoliageClearings.Count);
                pushed[49] = true;
                clearVersionPushed = FoliageClearings.Version;
            }
        }

        /// <summary>
        /// Holds a property id that lives outside the slot table.
        /// </summary>
        private static class Ids
        {
            public static readonly int FoliageClearCount = Shader.PropertyToID("_FoliageClearCount");
        }

        /// <summary>
        /// The order of these members sets the number pushed as _RiverbedTexture.
        /// </summary>
        public enum RiverbedTexture { Flat, Braided, Sediment }

        /// <summary>
        /// Builds an opaque colour from 0..255 channels; the static ramps above use it, and
        /// PushRamp converts them to linear.
        /// </summary>
        private static Color C(byte r, byte g, byte b)
            => new Color32(r, g, b, 255);
    }

    /// <summary>
    /// A named stage holding a profiler marker built from the same name; the static instances fix
    /// one name per stage, and Update uses TerrainProps.
    /// </summary>
    public sealed class TerrainStage
    {
        public readonly string Name;
        private Unity.Profiling.ProfilerMarker marker;

        public TerrainStage(string name)
        {
            Name = name;
            marker = new Unity.Profiling.ProfilerMarker(name);
        }

        /// <summary>
        /// Returns a Scope for a using statement, as in Update.
        /// </summary>
        public Scope Auto() => new Scope(this);

        public static readonly TerrainStage Erosion = new TerrainStage("WaterTD.Terrain.Erosion");
        public static readonly TerrainStage Recede = new TerrainStage("WaterTD.Terrain.Recede");
        public static readonly TerrainStage Melt = new TerrainStage("WaterTD.Terrain.Melt");
        public static readonly TerrainStage Carves = new TerrainStage("WaterTD.Terrain.Carves");
        public static readonly TerrainStage Mirror = new TerrainStage("WaterTD.Terrain.Mirror");
        public static readonly TerrainStage Redistance = new TerrainStage("WaterTD.Terrain.Redistance");
        public static readonly TerrainStage TileReadback = new TerrainStage("WaterTD.Terrain.TileReadback");
        public static readonly TerrainStage MirrorDone = new TerrainStage("WaterTD.Terrain.MirrorDone");
        public static readonly TerrainStage ReadbackDone = new TerrainStage("WaterTD.Terrain.ReadbackDone");
        public static readonly TerrainStage Trails = new TerrainStage("WaterTD.Render.Trails");
        public static readonly TerrainStage TerrainProps = new TerrainStage("WaterTD.Render.TerrainProps");

        /// <summary>
        /// Keeps the stage it was made from; Update disposes it at the end of the method through a
        /// using declaration.
        /// </summary>
        public readonly struct Scope : System.IDisposable
        {
            private readonly TerrainStage stage;
            public Scope(TerrainStage s) => stage = s;
            public void Dispose() { }
        }
    }
}
