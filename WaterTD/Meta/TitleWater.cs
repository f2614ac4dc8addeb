using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Terrain;
using WaterTD.Game;
using WaterTD.Fluid;

namespace WaterTD.Meta
{
    /// <summary>
    /// The menu's living fluid: the title logo erodes out of the water.
    ///
    /// The same GPU sim and erosion that a run uses run here. Rain falls from emitters along the
    /// top, and a drain under the gap in the floor band empties the pool. The terrain is a slab
    /// made of the letters, a floor band and side banks. The cursor pushes water through a
    /// buildable-strength volume (a fan).
    /// </summary>
    public class TitleWater : MonoBehaviour
    {
        /// <summary>
        /// Camera orthographic size, which is half the view height in world units.
        /// </summary>
        public static float Ortho = 12f;
        /// <summary>Height of the logo's centre in world units.</summary>
        public static float LogoCentreY = 4.5f;
        /// <summary>Metres the field reaches past the canvas top and bottom; the floor band is this deep.</summary>
        public const float Overscan = 6f;
        /// <summary>Metres the field reaches past each side of the canvas; also the width of the side banks.</summary>
        public const float SideOverscan = 0f;
        /// <summary>Height of the side banks above the floor band.</summary>
        public const float LipHeight = 5f;
        /// <summary>Width of the gap in the floor band that the pool drains through.</summary>
        public const float HoleWidth = 4f;
        public static bool ShowLogo = false;
        /// <summary>Whether the letters' own mesh is attached once the slab is built.</summary>
        public static bool Regrow = true;
        /// <summary>Stone kept around the letters; a rim is drawn when it is positive.</summary>
        public static readonly float SlabMargin = 0f;
        public const float Texel = 0.04375f;
        public const float SimScale = 0.7f;
        public const int TargetPopulation = 25000;
        public const int MaxPopulation = 50000;
        public const int EmitPerTick = 50;
        public const int EmitterCount = 3;
        public const float DrainRate = 4000f;
        public const float FanForce = 60f;
        /// <summary>Material the letters are stamped in.</summary>
        public static byte LetterMaterial = 1;
        public static Texture2D MaskOverride;
        /// <summary>Sprite shown in place of the logo sprite when set.</summary>
        public static Sprite LogoOverride;
        /// <summary>Seconds a changed aspect must hold before the menu is rebuilt.</summary>
        public const float ReshapeSettle = 0.5f;

        [SerializeField] private ComputeShader fluidCompute;
        [SerializeField] private FluidSettings fluidSettings;
        [SerializeField] private FluidRendering.WaterRenderSettings waterSettings;
        [SerializeField] private Shader splatShader;
        [SerializeField] private Shader surfaceShader;
        [SerializeField] private Shader terrainShader;
        [SerializeField] private ComputeShader erosionCompute;
        [SerializeField] private ErosionSettings erosionSettings;
        [SerializeField] private Sprite logoSprite;

        // --- run objects ----------------------------------------------------------
        private GameObject simGo;
        private FluidSim sim;
        private TerrainFieldGpu terrainGpu;
        private TerrainErosionGpu erosion;
        private TerrainRenderer terrainRenderer;
        private FluidRendering.FluidSurfaceRenderer surface;
        private FluidRendering.WaterRenderSettings titleWaterSettings;
        private ErosionSettings titleErosionSettings;
        private SpriteRenderer logo;
        /// <summary>The letters' own mesh.</summary>
        private TitleLetters titleLetters;
        private TitleBoot boot;
        private GameObject rimGo;
        private Texture2D rimTex;
        private Material rimMat;

        /// <summary>
        /// The fixed seed gives the same rain jitter sequence on every load.
        /// </summary>
        private readonly System.Random rng = new System.Random(7);
        private MenuRouter router;

        /// <summary>Hit points of a particle, from the fluid settings (1 when none are wired).</summary>
        public float ParticleHp => fluidSettings != null ? fluidSettings.particleHp : 1f;

        // --- geometry & emission ---------------------------------------------------
        private Vector2 boundsMin;
        private Vector2 boundsMax;
        private Vector2[] emitters;
        private int nextEmitter;
        private Vector2 lastMouseWorld;
        private Vector2 fanDir = Vector2.right;
        private float fanForce;
        private readonly FluidSim.BuildableVolume[] volumes = new FluidSim.BuildableVolume[4];
        private readonly int[] volumeKeys = new int[4];

        // --- aspect & fading --------------------------------------------------------
        private float builtAspect;
        private float reshapedFor;
        private bool rebuilding;
        private int fadeToken;
        private float shownFade = 1f;
        private float baseWaterAlpha = -1f;
        private bool running = true;

        /// <summary>
        /// Starts the scene wipe's reveal: a live reveal while the boot plays, otherwise through the
        /// logo sprite's rect on screen. Returns false when there is no logo or camera to reveal with.
        /// </summary>
        public bool RevealWithLogo()
        {
            var cam = Camera.main;
            if (TitleBoot.Stage != TitleBoot.Off)
            {
                SceneWipe.RevealLive(() => TitleBoot.Finished);
                return true;
            }
            if (logoSprite == null || cam == null) return false;

            Rect texRect = logoSprite.textureRect;
            var source = new RectInt(Mathf.RoundToInt(texRect.x), Mathf.RoundToInt(texRect.y),
                                     Mathf.RoundToInt(texRect.width), Mathf.RoundToInt(texRect.height));
            Vector3 half = logoSprite.rect.size * 0.5f / logoSprite.pixelsPerUnit;
            var centre = new Vector3(0f, LogoCentreY, 0f);
            SceneWipe.Reveal(logoSprite.texture, source, () =>
            {
                var current = Camera.main;
                if (current == null) return default(Rect);
                Vector2 lo = current.WorldToScreenPoint(centre - half);
                Vector2 hi = current.WorldToScreenPoint(centre + half);
                return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
            });
            return true;
        }

        // --- lifecycle -------------------------------------------------------------

        private void Awake()
        {
            // Set here so the first frame is already at the title's framing.
            var cam = Camera.main;
            if (cam != null) cam.orthographicSize = Ortho;
            TitleBoot.Finished = false;
        }

        private void Start()
        {
            if (fluidCompute == null || fluidSettings == null || erosionCompute == null || erosionSettings == null)
            {
                Debug.LogWarning("TitleWater: fluid/erosion assets not wired; the title stays dry.");
                enabled = false;
                return;
            }

            // --- shared with play ------------------------------------------------
            var cam = Camera.main;
            // Without a camera the field falls back to a 16:9 shape.
            float aspect = cam != null ? cam.aspect : 16f / 9f;
            builtAspect = aspect;
            // Example: Ortho 12 and aspect 16/9 give a 42.67 by 36 field, which is 976 by 823
            // texels at Texel 0.04375.
            Vector2 fieldSize = new Vector2(2f * (Ortho * aspect + SideOverscan), 2f * (Ortho + Overscan));
            boundsMin = -fieldSize * 0.5f;
            boundsMax = fieldSize * 0.5f;

            simGo = new GameObject("TitleSim");
            simGo.transform.SetParent(transform, false);
            simGo.SetActive(false);  // Start() runs before the sim's own Awake/Start; play it off until it's configured.
            sim = simGo.AddComponent<FluidSim>();
            sim.Configure(fluidCompute, fluidSettings);
            sim.ApplyLevelBounds(fieldSize);
            // Gravity always points straight down, at the run's magnitude scaled by SimScale.
            sim.Settings.gravity = new Vector2(0f, -fluidSettings.gravity.magnitude * SimScale);
            sim.Settings.gravityMode = GravityMode.Uniform;
            sim.Settings.maxParticles = MaxPopulation;
            // The interaction and particle radii shrink with the scale.
            sim.Settings.interactionRadius *= SimScale;
            sim.Settings.particleRadius *= SimScale;

            var field = new TerrainField(
                Mathf.CeilToInt((boundsMax.x - boundsMin.x) / Texel),
                Mathf.CeilToInt((boundsMax.y - boundsMin.y) / Texel),
                boundsMin, Texel);
            int w = field.Width, h = field.Height;

            // --- the logo's eroded footprint -------------------------------------
            bool[] letters = LogoMask(field);
            float[] letterDist = TerrainField.SquaredDistance(letters, w, h, true);
            // The margin is converted from metres to texels and squared, so it compares with
            // letterDist without a square root.
            float marginSq = SlabMargin / Texel * (SlabMargin / Texel);
            bool[] slab = new bool[w * h];
            bool[] banks = new bool[w * h];
            // Example: floorRows = 137, bankRows = 251 and holeHalf = 46. With SideOverscan 0,
            // sideCols is 0 and no column is a side bank.
            int floorRows = Mathf.RoundToInt(Overscan / Texel);
            int sideCols = Mathf.RoundToInt(SideOverscan / Texel);
            int bankRows = Mathf.RoundToInt((Overscan + LipHeight) / Texel);
            int holeHalf = Mathf.RoundToInt(HoleWidth * 0.5f / Texel);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int idx = y * w + x;
                    // The gap is centred on column w / 2. Offsets -45..45 pass, giving a gap 91
                    // columns wide.
                    bool inHole = Mathf.Abs(x - w / 2) < holeHalf;
                    bool floor = y < floorRows && !inHole;
                    bool side = y < bankRows && (x < sideCols || x >= w - sideCols);
                    if (floor | side) banks[idx] = true;
                    if (banks[idx] || letters[idx] || letterDist[idx] <= marginSq) slab[idx] = true;
                }
            }

            List<int> bootFeeders = null;
            List<RectInt> bootRects = null;
            // The boot plan reads the masks before they are stamped into the field.
            uint[] bootPlan = TitleBoot.Stage != TitleBoot.Off
                ? TitleBoot.Plan(TitleBoot.Stage, slab, letters, w, h, floorRows, holeHalf, out bootFeeders, out bootRects)
                : null;

            // Bank material 2 takes precedence over the letter material where a texel is both.
            field.FromMask(slab, 1);
            for (int i = 0; i < banks.Length; i++)
            {
                if (banks[i] && slab[i]) field.Material[i] = 2;
                else if (letters[i] && slab[i]) field.Material[i] = LetterMaterial;
            }

            bool[] rimMask = new bool[w * h];
            for (int i = 0; i < rimMask.Length; i++)
                rimMask[i] = letters[i] || letterDist[i] <= marginSq;
            // The rim is built only for a positive margin.
            if (SlabMargin > 0f) BuildRim(rimMask, w, h, field);

            terrainGpu = gameObject.AddComponent<TerrainFieldGpu>();
            terrainGpu.Init(field);
            sim.SetTerrainSdf(terrainGpu.Sdf, field.OriginWS, fieldSize, field.TexelSize);
            sim.SetTerrainMaterials(terrainGpu.Materials);
            // The run's erosion without wet wear, exposure or soak limits, and without kept banks.
            titleErosionSettings = Instantiate(erosionSettings);
            titleErosionSettings.wetWear = 0f;
            titleErosionSettings.exposureFloor = 1f;
            titleErosionSettings.soakFloor = 1f;
            titleErosionSettings.bankKeptTrue = false;
            erosion = gameObject.AddComponent<TerrainErosionGpu>();
            erosion.Init(terrainGpu, erosionCompute, titleErosionSettings);
            erosion.ReferenceTexel = 0f;
            sim.SetErosion(erosion.DamageBuffer, erosion.TileDamageBuffer, erosion.TileDims, new FluidSim.ErosionParams
            {
                impactScale = erosionSettings.impactScale,
                shearScale = erosionSettings.shearScale,
                pressureScale = erosionSettings.pressureScale,
                power = erosionSettings.erosionPower,
                contactBand = erosionSettings.contactBand * SimScale,
            });

            // Without a boot the letters are attached at once; otherwise the boot attaches them when it is done.
            if (bootPlan == null) AttachLetters();

            terrainRenderer = gameObject.AddComponent<TerrainRenderer>();
            terrainRenderer.SetShader(terrainShader);
            terrainRenderer.Init(terrainGpu);
            terrainRenderer.ScaleWorld(SimScale);
            terrainRenderer.OpenAlpha = 0f;
            terrainRenderer.SetErosion(erosion);

            // --- the surface -----------------------------------------------------
            surface = simGo.AddComponent<FluidRendering.FluidSurfaceRenderer>();
            titleWaterSettings = Instantiate(waterSettings);
            titleWaterSettings.dotSize      *= SimScale;
            titleWaterSettings.effectDotSize*= SimScale;
            titleWaterSettings.speedMax     *= SimScale;
            titleWaterSettings.statusUnit   *= SimScale;
            titleWaterSettings.arcLength    *= SimScale;
            surface.Configure(sim, titleWaterSettings, splatShader, surfaceShader);

            // The sim is turned on only after the terrain, erosion and surface are wired to it.
            simGo.SetActive(true);

            if (logoSprite != null && ShowLogo)
            {
                var logoGo = new GameObject("Logo");
                logoGo.transform.SetParent(transform, false);
                logoGo.transform.position = new Vector3(0f, LogoCentreY, -0.5f);
                logo = logoGo.AddComponent<SpriteRenderer>();
                logo.sprite = LogoOverride != null ? LogoOverride : logoSprite;
            }

            emitters = RainPlan.Emitters(boundsMin, boundsMax, EmitterCount);

            // --- the boot shape ---------------------------------------------------
            if (bootPlan != null)
            {
                boot = TitleBoot.Attach(transform, TitleBoot.Stage, bootPlan, bootFeeders, bootRects,
                                        field, erosion, sim, terrainRenderer,
                                        boundsMin, boundsMax, LetterMaterial, AttachLetters);
            }

            // --- the drain under the floor gap -----------------------------------
            volumes[0] = new FluidSim.BuildableVolume
            {
                center     = new Vector2(0f, -Ortho - 3f),
                dir        = Vector2.right,
                halfSize   = Vector2.zero,
                radius     = 3f,
                dps        = DrainRate,
                kind       = 2u,
                drainIndex = 0u,
            };

            // If the router does not exist yet, Update retries every frame.
            TryFollowRouter();

            void AttachLetters()
            {
                // Regrow is read when the letters are attached, which after a boot is when the
                // boot finishes.
                if (Regrow)
                    titleLetters = TitleLetters.Attach(transform, letters, field, erosion, sim, LetterMaterial);
            }
        }

        /// <summary>
        /// Draws the banded rim around the slab on a quad behind the terrain.
        /// </summary>
        private void BuildRim(bool[] slab, int w, int h, TerrainField field)
        {
            rimTex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            rimTex.SetPixels32(RimPlan.Paint(slab, w, h));
            rimTex.Apply(false, false);
            rimMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = rimTex, renderQueue = 2980 };

            rimGo = new GameObject("Rim");
            rimGo.transform.SetParent(transform, false);
            rimGo.transform.position = new Vector3(0f, 0f, 1f);
            rimGo.AddComponent<MeshFilter>().mesh = SeaSky.MakeQuad(field.OriginWS.x, field.OriginWS.y,
                                                                    w * field.TexelSize, h * field.TexelSize);
            var rimRenderer = rimGo.AddComponent<MeshRenderer>();
            rimRenderer.material = rimMat;
            rimRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rimRenderer.receiveShadows = false;
        }

        /// <summary>
        /// The logo's silhouette on the terrain grid, true where a letter is: the mask override's
        /// whole texture when there is one, else the logo sprite's rect, centred at LogoCentreY.
        /// </summary>
        private bool[] LogoMask(WaterTD.Terrain.TerrainField field)
        {
            var mask = new bool[field.Width * field.Height];
            if (logoSprite == null && MaskOverride == null) return mask;

            var tex = MaskOverride != null ? MaskOverride : logoSprite.texture;
            if (!tex.isReadable)
            {
                Debug.LogWarning("TitleWater: logo texture is not readable; letters will not be stone.");
                return mask;
            }

            // The override uses its whole texture. The sprite uses its rect within its texture.
            var rect = MaskOverride != null ? new Rect(0f, 0f, tex.width, tex.height) : logoSprite.textureRect;
            var px = tex.GetPixels32();
            int logoW = (int)rect.width, logoH = (int)rect.height;

            // World extent: the override is laid out at 16 pixels per unit, the sprite at its own.
            float ppu = MaskOverride != null ? 16f : logoSprite.pixelsPerUnit;
            var mid = new Vector2(0f, LogoCentreY);
            // Example: a 320 by 80 pixel logo at 16 pixels per unit spans 20 by 5 units.
            var half = new Vector2(logoW, logoH) * 0.5f / ppu;
            var min = mid - half;

            int minX = Mathf.RoundToInt((min.x - boundsMin.x) / Texel);
            int minY = Mathf.RoundToInt((min.y - boundsMin.y) / Texel);
            // Texels per logo pixel.
            float pxPerTexel = 1f / (ppu * Texel);
            int texRows = Mathf.RoundToInt(logoH * pxPerTexel);
            int texCols = Mathf.RoundToInt(logoW * pxPerTexel);
            for (int j = 0; j < texRows; j++)
            {
                for (int i = 0; i < texCols; i++)
                {
                    int gx = minX + i, gy = minY + j;
                    if (gx < 0 || gy < 0 || gx >= field.Width || gy >= field.Height) continue;
                    // The logo pixel the texel centre falls on (the -0.5 aligns centres).
                    float texU = (i + 0.5f) / pxPerTexel - 0.5f;
                    float texV = (j + 0.5f) / pxPerTexel - 0.5f;
                    if (AlphaAt(px, tex.width, rect, texU, texV) > 0.5f)
                        mask[gy * field.Width + gx] = true;
                }
            }

            return mask;
        }

        /// <summary>
        /// Bilinear alpha at a fractional texel inside the rect, clamped to the rect.
        /// </summary>
        static float AlphaAt(Color32[] px, int texW, Rect r, float u, float v)
        {
            // Pixels are indexed in the whole texture, so the rect's offset is added and rows are
            // texW wide.
            float A(int x, int y) => px[((int)r.y + y) * texW + (int)r.x + x].a / 255f;
            int W = (int)r.width, H = (int)r.height;
            u = Mathf.Clamp(u, 0f, W - 1f);
            v = Mathf.Clamp(v, 0f, H - 1f);
            int x0 = (int)u, y0 = (int)v;
            // On the last column or row the neighbour is clamped to itself, so the edge value is
            // not blended with anything outside the rect.
            int x1 = Mathf.Min(W - 1, x0 + 1), y1 = Mathf.Min(H - 1, y0 + 1);
            float fu = u - x0, fv = v - y0;
            return Mathf.Lerp(Mathf.Lerp(A(x0, y0), A(x1, y0), fu), Mathf.Lerp(A(x0, y1), A(x1, y1), fu), fv);
        }

        /// <summary>
        /// The pages the title water runs behind; a null page counts as the title.
        /// </summary>
        public static bool ShowsTitle(string page) =>
            page == null || page == "Title" || page == "Thanks" || page == "DemoCarry";

        private void TryFollowRouter()
        {
            if (router != null) return;
            var screen = FindAnyObjectByType<MenuScreen>();
            router = screen?.Router;
            if (router == null) return;   // the menu hasn't built its router yet this frame; retry next Update
            router.Shown += OnPageShown;
            SetRunning(ShowsTitle(router.Current));
        }

        private void Update()
        {
            TryFollowRouter();
            // Off the title pages the settle timer stays at zero. OnPageShown catches a changed
            // aspect when a title page returns.
            if (router != null && !ShowsTitle(router.Current)) { reshapedFor = 0f; return; }
            if (!Reshaped()) { reshapedFor = 0f; return; }
            reshapedFor += Time.unscaledDeltaTime;
            if (reshapedFor >= ReshapeSettle) Rebuild();
        }

        // --- the aspect settle: resizing the window reshapes the canvas ------------
        //
        // Once a changed aspect has held for ReshapeSettle seconds, the menu scene is reloaded so the
        // slab is built again at the new shape.

        private bool Reshaped()
        {
            var cam = Camera.main;
            // The tolerance is 1% of the built aspect. For example, at 1.778 the aspect must move
            // by more than 0.0178.
            return cam != null && builtAspect > 0f && Mathf.Abs(cam.aspect - builtAspect) > 0.01f * builtAspect;
        }

        private void Rebuild()
        {
            // rebuilding is never cleared here, so each instance asks for at most one load, even
            // though Update calls this every frame once settled.
            if (rebuilding || SceneWipe.Active) return;
            rebuilding = true;
            // Reopens the Thanks page after the reload.
            if (router != null && router.Current == "Thanks")
                MenuScreen.OpenThanksOnLoad = true;
            SceneWipe.LoadScene("Menu");
        }

        private void OnDestroy()
        {
            if (router != null) router.Shown -= OnPageShown;
            if (rimTex != null) Destroy(rimTex);
            if (rimMat != null) Destroy(rimMat);
            if (titleWaterSettings != null) Destroy(titleWaterSettings);
            if (titleErosionSettings != null) Destroy(titleErosionSettings);
        }

        // --- page fades --------------------------------------------------------------

        private void OnPageShown(string page)
        {
            // A null page hides here, even though ShowsTitle counts null as the title.
            bool show = page != null && ShowsTitle(page);
            if (simGo == null) return;
            if (show && Reshaped())
            {
                Rebuild();
                return;
            }

            // Every page change bumps the token, so tweens started by earlier changes stop
            // writing.
            int token = ++fadeToken;
            if (show)
            {
                bool wasStopped = !running;
                SetRunning(true);
                if (!wasStopped && shownFade >= 1f) return;
                // A stopped title fades in from invisible. One caught mid fade continues from
                // where it is.
                float from = wasStopped ? 0f : shownFade;
                SetFade(from);
                Tween.Run(0.15f, k =>
                {
                    if (token == fadeToken) SetFade(Mathf.Lerp(from, 1f, k));
                }, t => t, 0f, null, false);
                return;
            }

            if (running)
            {
                float from = shownFade;
                Tween.Run(0.12f, k =>
                {
                    if (token == fadeToken) SetFade(Mathf.Lerp(from, 0f, k));
                }, Ease.OutCubic, 0f, () =>
                {
                    // The component may be destroyed before the tween ends.
                    if (token == fadeToken && this != null)
                    {
                        SetRunning(false);
                        // While stopped the fade is reset to 1. The next show starts from 0
                        // anyway, because wasStopped is true.
                        SetFade(1f);
                    }
                }, false);
            }
        }

        private void SetFade(float k)
        {
            k = Mathf.Clamp01(k);
            shownFade = k;
            if (titleLetters != null) titleLetters.SetShown(running, k);
            if (titleWaterSettings != null)
            {
                // The unfaded alpha is captured once, -1 meaning not yet. Later fades then scale
                // from it and not from an already scaled value.
                if (baseWaterAlpha < 0f) baseWaterAlpha = titleWaterSettings.waterAlpha;
                titleWaterSettings.waterAlpha = baseWaterAlpha * k;
            }
            if (terrainRenderer != null) terrainRenderer.Fade = k;
            if (logo != null) logo.color = new Color(1f, 1f, 1f, k);
            if (rimMat != null) rimMat.color = new Color(1f, 1f, 1f, k);
        }

        private void SetRunning(bool on)
        {
            if (simGo == null) return;
            running = on;
            surface.enabled = on;
            terrainRenderer.enabled = on;
            if (logo != null) logo.enabled = on;
            if (rimGo != null) rimGo.SetActive(on);
            if (titleLetters != null) titleLetters.SetShown(on, shownFade);
        }

        // --- rain and the cursor fan -------------------------------------------------

        private void FixedUpdate()
        {
            if (simGo == null || !running) return;

            // While the boot rains, it owns the rain, and none is emitted here.
            int count = boot != null && boot.Rain()
                ? 0
                : RainPlan.EmitCount(sim.AliveCount, TargetPopulation, EmitPerTick);
            if (count > 0)
            {
                Vector2 at = emitters[nextEmitter];
                // Emitters take turns, one per tick.
                nextEmitter = (nextEmitter + 1) % emitters.Length;
                float jitter = (float)(rng.NextDouble() * 2d - 1d);
                // Jitter lies in [-1, 1). It shifts the spawn by up to 2 units sideways and tilts
                // the jet by the same amount. The downward speed is 6 × 0.7 = 4.2.
                sim.SpawnJet(count, at + new Vector2(jitter * 2f, 0f), new Vector2(jitter * 2f, -6f) * SimScale, 1f, WaterKind.Water);
            }

            var mouse = Mouse.current;
            var cam = Camera.main;
            int volumeCount = 1;
            // Over UI, lastMouseWorld is not updated, so the first delta after leaving the UI
            // spans the whole move. FanForce caps the force it gives.
            if (mouse != null && cam != null && !HudSkin.PointerOverUi(mouse.position.ReadValue()))
            {
                Vector2 world = cam.ScreenToWorldPoint(mouse.position.ReadValue());
                Vector2 delta = world - lastMouseWorld;
                lastMouseWorld = world;
                float speed = delta.magnitude / Time.fixedDeltaTime;
                // Moves under 0.01 units leave the direction unchanged.
                if (delta.sqrMagnitude > 0.0001f)
                    fanDir = Vector2.Lerp(fanDir, delta.normalized, 0.5f).normalized;
                // Example: 0.5 units in a 0.02 s step gives a speed of 25 and a target of min(50,
                // 60) × 0.7 = 35. fanForce moves 40% of the way there.
                fanForce = Mathf.Lerp(fanForce, Mathf.Min(speed * 2f, FanForce) * SimScale, 0.4f);
                if (fanForce > 1f)
                {
                    volumes[1] = new FluidSim.BuildableVolume
                    {
                        center   = world,
                        dir      = fanDir,
                        halfSize = new Vector2(1.5f, 1f),
                        force    = fanForce,
                        kind     = 0u,
                    };
                    // The fan takes slot 1 only while its force is above 1.
                    volumeCount = 2;
                }
            }
            sim.SetBuildables(volumes, volumeCount, volumeKeys);
        }

        /// <summary>Where the rain comes from and how much of it falls each tick.</summary>
        public static class RainPlan
        {
            public const float EdgeInset = 3f;
            public const float TopInset = 2f;

            /// <summary>n emitters spread evenly along the top, inset from the sides.</summary>
            public static Vector2[] Emitters(Vector2 boundsMin, Vector2 boundsMax, int n)
            {
                var result = new Vector2[n];
                // Example: for a 42.67 wide field, three emitters sit at x -12.22, 0 and 12.22, at
                // y 16.
                float span = boundsMax.x - boundsMin.x - 2f * EdgeInset;
                for (int i = 0; i < n; i++)
                    result[i] = new Vector2(boundsMin.x + EdgeInset + span * (i + 0.5f) / n, boundsMax.y - TopInset);
                return result;
            }

            /// <summary>Particles to emit this tick: up to perTick, never past the target.</summary>
            public static int EmitCount(int alive, int target, int perTick) =>
                Mathf.Clamp(target - alive, 0, perTick);
        }

        /// <summary>The rim drawn around the slab, banded by distance from it in texels.</summary>
        public static class RimPlan
        {
            public const float GlowReach = 26f;

            public static readonly Color32 Floor = new Color32(44, 35, 28, 255);
            private static readonly Color32 Seam = new Color32(20, 15, 13, 255);
            private static readonly Color32 Lip = new Color32(82, 66, 56, 255);
            private static readonly Color32 Earth = new Color32(56, 44, 38, 255);
            private static readonly Color32 Crag = new Color32(34, 26, 24, 255);
            private static readonly Color32 Outline = new Color32(8, 8, 12, 255);
            public static readonly Color32 GlowNear = new Color32(90, 110, 160, 44);
            public static readonly Color32 GlowFar = new Color32(90, 110, 160, 20);

            /// <summary>
            /// d is the distance from the slab in texels, with 0 on the slab. Past GlowReach the
            /// colour is fully transparent.
            /// </summary>
            public static Color32 Band(float d)
            {
                if (d <= 0f) return Floor;
                if (d <= 2f) return Seam;
                if (d <= 4f) return Lip;
                if (d <= 8f) return Earth;
                if (d <= 12f) return Crag;
                if (d <= 14f) return Outline;
                if (d <= 20f) return GlowNear;
                if (d <= GlowReach) return GlowFar;
                return new Color32(0, 0, 0, 0);
            }

            public static Color32[] Paint(bool[] slab, int w, int h)
            {
                float[] dist = TerrainField.SquaredDistance(slab, w, h, true);
                var colours = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int idx = y * w + x;
                        // Slab texels count as distance 0 whatever the distance field holds there.
                        float d = slab[idx] ? 0f : Mathf.Sqrt(dist[idx]);
                        colours[idx] = Band(d);
                    }
                }
                return colours;
            }
        }
    }
}
