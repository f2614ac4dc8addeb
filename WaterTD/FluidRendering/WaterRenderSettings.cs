/*
 * Holds the fluid renderer's tunable values in one ScriptableObject asset. Its serialized fields
 * are filled by Unity from the asset, shown in the inspector and grouped by Header into splat,
 * surface, colour, depth, hurt, status and effect sections. The class does no work of its own:
 * CellScale is the only computed member, and it rescales dotSize into art-pixel units. Four
 * constants fix the default dot sizing and the colour lookup's size. Field initializers set the
 * values of a freshly created asset only, because an existing asset keeps whatever it has
 * serialized.
 */
using UnityEngine;

namespace WaterTD.FluidRendering
{
    /// All the art knobs of the fluid renderer. Changed from Assets → Create → WaterTD → Water
    /// Render Settings.
    [CreateAssetMenu(fileName = "WaterRenderSettings", menuName = "WaterTD/Water Render Settings")]
    public class WaterRenderSettings : ScriptableObject
    {
        /// <summary>
        /// Unity serializes an enum field by its underlying number, so inserting or reordering
        /// members changes which shape already saved assets load as: Round is 0, Square 1,
        /// PixelSquare 2.
        /// </summary>
        public enum DotShape { Round, Square, PixelSquare }

        [Tooltip("Dot silhouette. Round is the soft blob. Square is a hard axis-aligned quad — " +
                 "chunkier, more granular. PixelSquare additionally snaps each dot to the " +
                 "pixelsPerUnit art grid, so water is made of the same size blocks as the terrain.")]
        public DotShape dotShape = DotShape.Round;

        /// <summary>
        /// Read together, at the default 16 texels per unit the 0.35 splat radius covers 0.35 × 16
        /// = 5.6 texels.
        /// </summary>
        [Header("Splat pass")]
        [Tooltip("World-space radius of one particle's splat. ~interactionRadius merges neighbors into one surface.")]
        public float splatRadius = 0.35f;
        /// <summary>
        /// The tooltip's rule ties two fields: with the defaults, splatPeak 1 sits at twice
        /// threshold 0.5. Nothing in this class enforces it, so an asset can set threshold above
        /// the peak.
        /// </summary>
        [Tooltip("Kernel peak: a lone particle's center density. Keep above threshold so spray stays visible.")]
        public float splatPeak = 1f;
        /// <summary>
        /// The Range attribute only limits the inspector slider to 4 through 32. A value assigned
        /// from code or written into the asset file is not clamped.
        /// </summary>
        [Range(4, 32)] public int texelsPerUnit = 16;

        /// <summary>
        /// At 16, one art pixel is 1/16 = 0.0625 world units, the same step CellScale divides
        /// dotSize by. The field is a float, so a non-integer grid is accepted.
        /// </summary>
        [Header("Surface")]
        [Tooltip("Art pixel grid the surface snaps to. Match the sprite PPU (16) so water pixels are the same size as terrain pixels.")]
        public float pixelsPerUnit = 16f;
        [Tooltip("Density at which water becomes surface. Lone-droplet peak is splatPeak; keep threshold below it.")]
        public float threshold = 0.5f;
        /// <summary>
        /// Read as a ratio over threshold per its tooltip: with threshold 0.5 and 1.35, the foam
        /// band runs from 0.5 up to 0.675.
        /// </summary>
        [Tooltip("Foam rim: density band just above threshold drawn as foam. 1.35 = 35% band.")]
        public float foamBand = 1.35f;
        public Color foamColor = Color.white;

        /// <summary>
        /// speedMax, default 8, is the speed dotColorFast's tooltip names as the fast end, so a
        /// speed of 4 sits halfway along the slow-to-fast two-colour lerp.
        /// </summary>
        [Header("Color mapping")]
        public float speedMax = 8f;
        /// <summary>
        /// The default window spans 500 units, from −450 to 50, so zero sits 450 units in, 90% of
        /// the way toward crowded. pressureMin has to stay below pressureMax for the window to run
        /// from calm to crowded.
        /// </summary>
        [Tooltip("Clavet pressure mapped onto calm→crowded. Settled water in this sim sits well below zero, so the window is negative: min = lone spray, max = packed/compressed.")]
        public float pressureMin = -450f;
        public float pressureMax = 50f;
        /// <summary>
        /// Three Color32 stops converted to Color on assignment, each channel divided by 255, so
        /// the slow stop (58, 76, 135) becomes about (0.23, 0.30, 0.53). The same three values
        /// reappear in palette, but the arrays are separate, so editing one leaves the other as it
        /// was.
        /// </summary>
        [Tooltip("Water color ramp, slow to fast; the fast end is also the shoreline's light tone. Palette (a) " +
                 "since 2026-09-26 (Mara's pick off the water-look-6 and compare-7 mock-ups): the old " +
                 "#4D65B4 / #4D9BE6 / #8FD3FF at 75%, so the water is darker overall.")]
        public Color[] speedRamp = {
            new Color32(58, 76, 135, 255),
            new Color32(58, 116, 173, 255),
            new Color32(107, 158, 191, 255),
        };
        /// <summary>
        /// Worked at the default 0.25: a quarter of the way from (58, 116, 173) to (107, 158, 191)
        /// gives about (70, 127, 178), well short of the light tone. At 0 the fastest water stays
        /// at speedRamp[1].
        /// </summary>
        [Tooltip("How far the fastest water goes from the ramp's mid step (speedRamp[1]) toward its light one " +
                 "(speedRamp[2]). 1 = all the way, as until 2026-09-26; since then (S4-S, Mara: \"soften how " +
                 "speed colours the water\") only part of the way, so a thin fast stream reads mid-blue and the " +
                 "light tone is left to the shoreline. 0.25 tops out at about #467EB1.")]
        [Range(0f, 1f)] public float speedLightReach = 0.25f;
        /// <summary>
        /// Equal to palette[0] by default, so the deep tone is also a snap target. depthDarken,
        /// dotPressureDarken and edgeShade all name it as the tone they lean toward.
        /// </summary>
        [Tooltip("The deep tone: crowded water darkens toward this (depth, and pressure when that is on). " +
                 "Round 44's D1, #2A3A5E (2026-10-02): off the black hole's violet and lifted off the dark " +
                 "riverbed; palette (a)'s #262644 until then (the old #32335B at 75%). Kept off near-black: " +
                 "that matches the empty background and would make threatened water read as holes.")]
        public Color pressureDark = new Color32(42, 58, 94, 255);
        [Range(0f, 1f)] public float maxDarken = 0.9f;

        /// <summary>
        /// A reference field, so Unity leaves it null on a new asset until the texture is assigned;
        /// that null is the case the tooltip's roundColor fallback covers.
        /// </summary>
        [Tooltip("Assets/Art/fx/round.png. Without it a round falls back to a flat square in roundColor.")]
        public Texture2D roundSprite;

        /// <summary>
        /// Five opaque defaults: palette[0] matches pressureDark and palette[2..4] match speedRamp,
        /// while palette[1] (54, 56, 89) is the only entry no other field repeats.
        /// </summary>
        [Tooltip("Snap targets: the legal water colors.")]
        public Color[] palette = {
            new Color32(42, 58, 94, 255), new Color32(54, 56, 89, 255),
            new Color32(58, 76, 135, 255), new Color32(58, 116, 173, 255), new Color32(107, 158, 191, 255),
        };

        /// <summary>
        /// Consts are compile-time values that Unity does not serialize, so they are the same in
        /// every asset and cannot be tuned per asset.
        /// </summary>
        public const float DefaultDotSize = 0.14f;
        /// <summary>
        /// 0.14 / 0.0625 = 2.24, which is what CellScale returns when dotSize equals
        /// DefaultDotSize. Changing one constant does not update the other.
        /// </summary>
        public const float DefaultCellScale = 2.24f;   // DefaultDotSize / 0.0625, one art dot (1/16) wide

        /// <summary>
        /// CellScale reads this field, so the initializer 0.1 yields a CellScale of 1.6.
        /// </summary>
        [Header("Water dots (the water look)")]
        [Tooltip("World-space radius of one water dot. Overlapping soft dots blend into the flow-field look.")]
        public float dotSize = 0.1f;
        /// <summary>
        /// Built with the three-argument Color constructor, so alpha is 1. Per the dotUseSpeedRamp
        /// tooltip, this pair gives way to speedRamp while that flag is on.
        /// </summary>
        [Tooltip("Speed 0 dot color.")]
        public Color dotColorSlow = new Color(0.12f, 0.35f, 0.75f);
        [Tooltip("speedMax dot color.")]
        public Color dotColorFast = new Color(0.55f, 0.95f, 1f);
        [Tooltip("Opacity of one water dot. Below 1 the riverbed shows through thin water; deep water still stacks to solid. Water only — flame and wind keep their own alpha.")]
        [Range(0f, 1f)] public float waterAlpha = 0.85f;                     // water only — flame/wind keep their own alpha

        [Header("Dot ramp & shimmer")]
        [Tooltip("Dots color from the 3-stop speedRamp (slow/mid/fast) instead of the two-color dot lerp, so mid-speed water gets its own hue.")]
        public bool dotUseSpeedRamp = true;
        /// <summary>
        /// At the default 0.15 strength and a shimmerSpeed of 1.2, one twinkle cycle lasts 1 / 1.2
        /// ≈ 0.83 s.
        /// </summary>
        [Tooltip("Per-particle brightness twinkle — moonlight sparkle. 0 = off.")]
        [Range(0f, 1f)] public float shimmerStrength = 0.15f;
        [Tooltip("Twinkle rate in cycles per second.")]
        public float shimmerSpeed = 1.2f;

        /// <summary>
        /// The slider stops at 1, the linear setting, so in the inspector the curve can only bend
        /// toward slow water, never the other way.
        /// </summary>
        [Header("Slow-water variety (all off = the shipped flat blue)")]
        [Tooltip("Bends the speed ramp so the tiny speed differences inside slow water spread over more of it. " +
                 "1 = linear (the shipped look); lower = eddies and drift become visible.")]
        [Range(0.25f, 1f)] public float speedCurve = 1f;
        /// <summary>
        /// No initializer, so a new asset gets 0, the off setting. It reuses the
        /// pressureMin..pressureMax window above.
        /// </summary>
        [Tooltip("Darken dots toward pressureDark as local pressure rises (the pressureMin..Max window). 0 = off, " +
                 "and off in the shipped asset since depth replaced it (2026-09-26): the sim holds a flood's " +
                 "inside at rest density, so pressure only found the surface, and noisily.")]
        [Range(0f, 1f)] public float dotPressureDarken;

        /// <summary>
        /// The depth fields form windows over two crowd counts: crowdShallow..crowdDeep and
        /// shoreWideFrom..shoreWideFull on the 5x5 sum, and shoreBelow ± shoreBand on the 3x3 sum.
        /// Each window needs its lower end below its upper end.
        /// </summary>
        [Header("Depth and shoreline (2026-09-26)")]
        [Tooltip("Read the water's depth and shoreline off the crowd around each drop: the sim's own per-cell " +
                 "counts (0.32 u cells) summed over the 3x3 block round it for the shoreline and the 5x5 for " +
                 "depth, sampled smoothly at the drop.")]
        public bool showDepth = true;
        [Tooltip("How far toward pressureDark (the deep tone) the most crowded water goes. The mock-up Mara picked used 0.55.")]
        [Range(0f, 1f)] public float depthDarken = 0.55f;
        /// <summary>
        /// The default window is 70 to 125, 55 crowd units wide, so a drop at 97.5 sits midway. By
        /// the quoted measurements, roughly the densest tenth lands past the deep end.
        /// </summary>
        [Tooltip("Crowd in the 5x5 cells round a drop at which depth starts to darken it. Measured on Level 1 " +
                 "(2026-09-26): a tenth of the water sits under 69, the middle at 107, the densest tenth over 126.")]
        public float crowdShallow = 70f;
        [Tooltip("Crowd in the 5x5 cells at which the water is fully deep.")]
        public float crowdDeep = 125f;
        /// <summary>
        /// With shoreBand 3, the blend spans 3x3 crowds of 27 to 33 around this 30. The quoted
        /// outer row of about 25 is fully edge, and the inside at about 45 is untouched.
        /// </summary>
        [Tooltip("Below this crowd in the 3x3 cells round it a drop is on the flood's edge and takes the light " +
                 "tone (speedRamp's fast end), so the flood has a readable outline against the ground. Measured " +
                 "on Level 1: inside a flood about 45, on its outer row about 25.")]
        public float shoreBelow = 30f;
        [Tooltip("Half-width of the crowd band the shoreline blends across, so a drop sitting on the line does " +
                 "not flicker between two tones.")]
        public float shoreBand = 3f;
        /// <summary>
        /// Default window 40 to 60 on the 5x5 count: at 40 or less a drop takes none of the
        /// shoreline, at 60 or more all of it, and at 50 it sits midway.
        /// </summary>
        [Tooltip("Only the edge of wide water takes the shoreline (2026-09-26, S4-T: a thin stream is all edge " +
                 "in the 3x3 and read wholly as the light tone). Crowd in the 5x5 cells round a drop at or under " +
                 "which it takes none of it: a stream a few drops wide.")]
        public float shoreWideFrom = 40f;
        [Tooltip("Crowd in the 5x5 cells at which a drop under shoreBelow takes all of the shoreline: the rim of a broad flood.")]
        public float shoreWideFull = 60f;
        /// <summary>
        /// Its units are drops times cells, unlike the plain crowd counts beside it, so it is not
        /// on the same scale as shoreBelow or crowdDeep.
        /// </summary>
        [Tooltip("The crowd window's first moment (drops x cells) at which an edge counts in full. A flood's rim at rest reads about 75.")]
        public float edgeFull = 60f;
        /// <summary>
        /// Neither this nor edgeShade has an initializer, so both start at 0 in a new asset, the
        /// off value their tooltips name.
        /// </summary>
        [Tooltip("Edge light (2026-10-02, round 44): how far an edge facing the top-left light steps toward " +
                 "the light tone. 0 = off, today's look.")]
        [Range(0f, 1f)] public float edgeLight;
        [Tooltip("How far an edge facing away from the light (down-right) steps toward the deep tone. 0 = off.")]
        [Range(0f, 1f)] public float edgeShade;
        /// <summary>
        /// At 0 the all-round shoreline is gone, so if edgeLight and edgeShade are also 0, none of
        /// these three marks the edge.
        /// </summary>
        [Tooltip("Share of the all-round shoreline (shoreBelow etc.) still drawn. 1 = today; 0 lets the edge " +
                 "light replace it (round 44 option B).")]
        [Range(0f, 1f)] public float shoreStrength = 1f;

        /// <summary>
        /// FormerlySerializedAs lets data stored under the key hurtElectric load into this field.
        /// Without it, an asset carrying only that key would fall back to this initializer.
        /// </summary>
        [Header("Hurt tint (2026-09-10; holds flat and drops since 2026-09-21)")]
        [Tooltip("Water hit by electricity (tesla bolt, Static, lightning). Drawn at full, not shaded by " +
                 "speed, each drop flicking to white on its own beat (2026-10-02, round 45 B).")]
        [UnityEngine.Serialization.FormerlySerializedAs("hurtElectric")]
        public Color hurtFlash = new Color32(255, 224, 64, 255);
        [Tooltip("Water a gun's round has just burst (2026-09-18). White, and the sim gives it a 0.15 s " +
                 "timer rather than the half second the rest get, so it reads as a strike rather than as a burn.")]
        public Color hurtImpact = new Color32(255, 255, 255, 255);
        [Tooltip("How far toward the hurt colour a hit goes. 1 since 2026-09-21: " +
                 "the tint replaces the blue outright. There is no fade — the tint sits at full for the sim's " +
                 "half-second timer (0.15 s for a round's impact) and leaves in one step, and water that is " +
                 "alight holds it for the whole burn. A tint that ebbed back made a struck mass a soft smear; " +
                 "the hard edge reads as territory.")]
        [Range(0f, 1f)] public float hurtStrength = 1f;
        /// <summary>
        /// Four multipliers in the x, y, z and w slots of one Vector4, stepping down by 0.12 from
        /// 1.16 to 0.8. The first two are above 1, so they brighten rather than darken the hurt
        /// colour.
        /// </summary>
        [Tooltip("Four flat multipliers on the hurt colour, hot end first (2026-09-21). At full strength " +
                 "the tint replaces the speed shading the droplet carried and a struck mass went flat; these " +
                 "put the variation back, stepped off the droplet's speed and — for a burn — how much of it " +
                 "is left to run.")]
        public Vector4 hurtVary = new Vector4(1.16f, 1.04f, 0.92f, 0.8f);
        /// <summary>
        /// Inspector range 0.25 to 8 s. With the default 1.5 and a 2.5 s burn, the first 2.5 − 1.5
        /// = 1 s counts as full heat.
        /// </summary>
        [Tooltip("Seconds of burn left that count as full heat. (The Buoy lit water for 1.5 s until " +
                 "2026-10-08, when the Mortar replaced it; nothing else burns for that long now.) The Flame " +
                 "lights it for 2.5 s since the 2026-09-26 balancing pass, so a fresh flame burn holds the hot " +
                 "end for its first second before it cools.")]
        [Range(0.25f, 8f)] public float burnHeatSeconds = 1.5f;

        /// <summary>
        /// Seven stops, whose first three equal flameRamp's first three. They are held separately,
        /// so editing the ember ramp does not move the burning water's top tones, or the reverse.
        /// </summary>
        [Header("Burning and lasered water (2026-10-19)")]
        [Tooltip("Burning water's tones, hottest first: a field of heat that rides the water and " +
                 "rises through it, so a burning mass licks with flames instead of every drop " +
                 "flickering on its own (Mara's pick A off the water FX lab). The last two are the " +
                 "embers it cools into over the last half of the burn. A Fireball's touch, which sets " +
                 "nothing burning, draws the same off its hit timer.")]
        public Color[] burnRamp = {
            new Color32(255, 246, 216, 255), new Color32(255, 215, 90, 255), new Color32(255, 138, 42, 255),
            new Color32(224, 70, 30, 255), new Color32(158, 36, 20, 255), new Color32(122, 30, 20, 255),
            new Color32(58, 18, 14, 255),
        };
        /// <summary>
        /// FormerlySerializedAs keeps values stored under laserWaterRamp loading here. The ramp has
        /// four stops against burnRamp's seven, so one index range cannot serve both.
        /// </summary>
        [Tooltip("Water under the laser, or set burning by it, hottest first: pale, red, deep red, " +
                 "crimson, as a slow field riding the water (\"hot red\", Mara's pick, 2026-10-19).")]
        [UnityEngine.Serialization.FormerlySerializedAs("laserWaterRamp")]
        public Color[] beamRamp = {
            new Color32(255, 210, 204, 255), new Color32(255, 58, 42, 255),
            new Color32(208, 30, 40, 255), new Color32(122, 14, 30, 255),
        };
        /// <summary>
        /// chargeRamp[2] (255, 224, 64) equals the hurtFlash default, so the charge field's yellow
        /// and the flat electric tint start as the same colour but are stored apart.
        /// </summary>
        [Tooltip("Charged water's tones, hottest first: white-hot, the pale of the line that crawls the shore " +
                 "and of the arcs in the water, yellow, amber and the dark the field breaks up through " +
                 "(2026-11-10, round 94, Mara: \"for electric I like C but I want it in yellow\"). A moving " +
                 "field stepped 14 times a second, densest where the charge is freshest and gone in a second.")]
        public Color[] chargeRamp = {
            new Color32(255, 255, 255, 255), new Color32(255, 246, 160, 255), new Color32(255, 224, 64, 255),
            new Color32(255, 204, 48, 255), new Color32(224, 168, 40, 255),
        };

        [Header("Health (2026-09-21; a smooth fade since 2026-09-26)")]
        [Tooltip("Draw a droplet's missing HP under the hurt tint, so a front's thinning is legible before " +
                 "anything dies. Water only; embers, gusts and rounds keep their own colours.")]
        public bool showWear = true;
        [Tooltip("The pale ice a hurt drop fades toward (Mara's 'LETS TRY ICE' pick, 2026-09-21). Since " +
                 "2026-09-26 the fade is continuous from the drop's water colour (spec section 4b, 'a smooth " +
                 "fade to pale'); it was two flat steps, teal #3E8FA8 under 60% and this under 30%. Pale reads " +
                 "against the riverbed (contrast 9.95 on the mock-up; a fade to dark was 1.8).")]
        public Color failColor = new Color32(143, 217, 232, 255);
        /// <summary>
        /// The defaults of 1 here and 0 in wearFadeTo stretch the fade over the whole HP range.
        /// Both sliders run 0 to 1 independently, so nothing here keeps From above To.
        /// </summary>
        [Tooltip("The share of its spawn HP at which a drop starts to pale. 1 since 2026-10-27 (Mara: " +
                 "\"i want the water color to change for each hp% it loses\"): every point of HP lost moves " +
                 "it toward failColor. 0.7 from 2026-09-26 (S4-T: 'drops only begin paling under about 70%', " +
                 "after a laser's first touch at 1 speckled the whole body).")]
        [Range(0f, 1f)] public float wearFadeFrom = 1f;
        [Tooltip("The share of its spawn HP at which a drop is failColor outright. 0 since 2026-09-26 (full " +
                 "pale at death); 0.15 before, the mock-up's number.")]
        [Range(0f, 1f)] public float wearFadeTo;

        [Header("A whirlpool's ring (2026-10-27)")]
        [Tooltip("A whirlpool's ring is drawn in its own water, as the black hole's pull is (2026-10-27, Mara: " +
                 "the first look, a drawn eye sprite over the flood, \"doesnt fit at all, it doesnt look like it " +
                 "is swirling the water like black hole is\"): spiral streaks turning clockwise through the " +
                 "water's own colour and this deep tone, sinking to a near-black eye at the centre. Its wear " +
                 "reads against 1.5x its spawn HP there, so it looks as hurt in the ring as out of it.")]
        public Color caughtColor = new Color32(36, 38, 74, 255);
        /// <summary>
        /// At 0 the ring's water draws as plain water per this tooltip, and caughtColor then shows
        /// nowhere.
        /// </summary>
        [Tooltip("How strongly the ring's whirl is drawn: 0 draws its water as any other.")]
        [Range(0f, 1f)] public float caughtAmount = 1f;
        /// <summary>
        /// FormerlySerializedAs keeps data stored under whirlEyeColor loading into this field. The
        /// default (14, 15, 28) is darker than caughtColor's (36, 38, 74).
        /// </summary>
        [Tooltip("The whirlpool's eye: its few drops, held together and jostling at the ring's centre, drawn as " +
                 "water pixels in this tone (2026-10-27, Mara: \"the eye of the whirpool is made of a couple " +
                 "water pixels that cant seperate but can move around a bit\").")]
        [UnityEngine.Serialization.FormerlySerializedAs("whirlEyeColor")]
        public Color eyeColor = new Color32(14, 15, 28, 255);

        /// <summary>
        /// Five stops read by position, not in light-to-dark order: index 2 (226, 101, 28) is the
        /// brightest and index 4 is the grey worn tone. Reordering entries therefore swaps roles
        /// rather than reversing a ramp.
        /// </summary>
        [Header("Water kinds (2026-10-18)")]
        [Tooltip("Lava's tones (2026-10-23, Mara: the fire's look \"but use " +
                 "deeper colors and darker ones\"), read by LavaBody as crust, dark red, hot, red, " +
                 "and worn, a cooled basalt grey the wear fade takes a hurt drop to, so it goes cold. " +
                 "Its first look that day was a red-to-orange ramp, A3301A D9541E FF9A2E 5E1A12 4A4441.")]
        public Color[] lavaRamp = {
            new Color32(36, 16, 14, 255), new Color32(90, 20, 12, 255),
            new Color32(226, 101, 28, 255), new Color32(168, 41, 15, 255),
            new Color32(94, 87, 83, 255),
        };
        [Tooltip("The speed, world units a second, at which running lava gets its most heat (LavaBody): " +
                 "up to a quarter of the way up its tones on top of the field (2026-10-23).")]
        public float lavaHotSpeed = 7f;
        /// <summary>
        /// No initializer, so a new asset gets 0; the slider tops out at 0.5.
        /// </summary>
        [Tooltip("How much each lava drop's brightness steps up or down on its own beat (foam's bubbles until " +
                 "2026-10-23). 0: a per-drop step read as static.")]
        [Range(0f, 0.5f)] public float lavaFlicker;
        /// <summary>
        /// FormerlySerializedAs keeps data under heavyRamp loading here. The five stops run slow,
        /// mid, fast, deep, worn, so index 3 is darker than index 0.
        /// </summary>
        [Tooltip("Heavy water's tones, slow, mid, fast, deep, worn: a deep royal blue (2026-10-23, " +
                 "Mara: \"heavy water sdhould now be a deeeper blue/royal blue rather than grey\"; " +
                 "lead grey 333840 4C535D 727B87 23272D A9B0B9, his pick B on the 2026-10-18 mock-up, " +
                 "until then). Deeper and more saturated than water's own blues; the worn tone a pale " +
                 "periwinkle so a hurt heavy drop never reads as normal water.")]
        [UnityEngine.Serialization.FormerlySerializedAs("heavyRamp")]
        public Color[] denseRamp = {
            new Color32(30, 42, 140, 255), new Color32(39, 58, 180, 255),
            new Color32(69, 99, 220, 255), new Color32(18, 24, 90, 255),
            new Color32(156, 172, 236, 255),
        };

        [Header("Slowed by a fan (2026-10-12)")]
        [Tooltip("A fanned drop's turquoise, deep, mid, light: streaks stretched along the way the " +
                 "water goes, riding it (\"gusts\", Mara's pick, 2026-10-19). Drawn while a gust touched " +
                 "the drop in the last half second or it is on a Slipstream timer (Mara, 2026-10-12: " +
                 "\"water that is slowed by fans ... just slightly turquoise\"; a lean of 0.35 toward one " +
                 "flat #5CE0A4, windTint, until 2026-10-19).")]
        public Color[] fanRamp = {
            new Color32(22, 137, 126, 255), new Color32(46, 200, 180, 255), new Color32(180, 255, 240, 255),
        };

        [Header("Status pixels (2026-09-26)")]
        [Tooltip("Draw the extra pixels hurt water gives off: electric arcs, laser cinders, the black " +
                 "hole's ring flaring where a drop goes in and splash on a round's hit. Burning water " +
                 "throws none (2026-10-08, round 46): its body flickers and ticks. One " +
                 "indirect draw from a list the GPU builds each frame; nothing is read back.")]
        public bool showStatus = true;
        /// <summary>
        /// Worked: since an arc counts twice, a frame of nothing but arcs tops out at 32768 / 2 =
        /// 16384 of them. The int has no Range, so the inspector accepts 0 or a negative value.
        /// </summary>
        [Tooltip("Most status drops listed a frame (an arc counts twice). Past it every kind is thinned " +
                 "by the same share, stably, so a late wave cannot flood the screen or the frame budget.")]
        public int statusCap = 32768;
        /// <summary>
        /// At 0.15 world units per mock-up pixel, a flight of 4 such pixels covers 0.6 world units.
        /// </summary>
        [Tooltip("World units of one mock-up pixel: how far the steam rises and the cinders and the spray fly.")]
        public float statusUnit = 0.15f;

        /// <summary>
        /// Eight stops, pale to near-black. The last four entries equal emberRamp's last four, held
        /// in a separate array.
        /// </summary>
        [Tooltip("Black hole pull, tools/art/blackhole_sim.py RAMP[1..8] (pink, magenta, violet, indigo). A " +
                 "plain hole's water runs down [1..7] the longer each drop is held (2026-10-28; by depth until " +
                 "then), and the flare reads it too.")]
        public Color[] pullRamp = {
            new Color32(255, 220, 246, 255), new Color32(255, 176, 240, 255),
            new Color32(236, 104, 208, 255), new Color32(192, 54, 168, 255),
            new Color32(138, 30, 142, 255), new Color32(98, 32, 132, 255),
            new Color32(60, 18, 98, 255), new Color32(28, 6, 58, 255),
        };

        // Black hole pull: how far a drop sits stretched back along its motion while it is being pulled in.
        [Tooltip("Black hole pull (2026-09-27, Mara's pick T2): a drop in a hole's pull, outside its " +
                 "core, is drawn stretched back along its motion by this many seconds of its travel, in " +
                 "its own colour. It replaced the dark violet trail pixels.")]
        public float pullStretchSeconds = 0.06f;
        /// <summary>
        /// Worked: at 5 units a second, 0.06 s of travel stretches a drop by 0.3, under this cap;
        /// at 10 units a second it would be 0.6, so the 0.4 cap applies.
        /// </summary>
        [Tooltip("The pull's stretch at most, world units.")]
        public float pullStretchMax = 0.4f;

        /// <summary>
        /// The two FormerlySerializedAs attributes load data from either older key, supernovaRamp
        /// or singularityRamp, into this field. Dropping one would return assets that store only
        /// that key to this initializer.
        /// </summary>
        [Tooltip("Supernova's ring (Singularity's until 2026-10-03), derive_turrets BH4_EMBER[1..8] (gold, " +
                 "orange, magenta, violet, indigo): its flare is one tone up from the ring on this ramp, as " +
                 "the other holes' is on pullRamp.")]
        [UnityEngine.Serialization.FormerlySerializedAs("supernovaRamp")]
        [UnityEngine.Serialization.FormerlySerializedAs("singularityRamp")]
        public Color[] emberRamp = {
            new Color32(255, 240, 192, 255), new Color32(255, 192, 80, 255),
            new Color32(240, 112, 48, 255), new Color32(192, 54, 96, 255),
            new Color32(138, 30, 142, 255), new Color32(98, 32, 132, 255),
            new Color32(60, 18, 98, 255), new Color32(28, 6, 58, 255),
        };

        /// <summary>
        /// Eight stops, brightest first, ending at (9, 2, 6), the darkest colour in this class.
        /// </summary>
        [Tooltip("Event Horizon's water (2026-10-28, Mara's palette pick off the black hole look round, 'the " +
                 "orange one'): hottest first, peach through orange and red to black. Just-caught water starts " +
                 "near the top and sinks down it the longer it is held; [0..2] are the ring at the core's edge.")]
        public Color[] horizonRamp = {
            new Color32(255, 227, 204, 255), new Color32(255, 158, 107, 255),
            new Color32(224, 87, 63, 255), new Color32(168, 40, 56, 255),
            new Color32(110, 20, 48, 255), new Color32(61, 10, 34, 255),
            new Color32(28, 5, 18, 255), new Color32(9, 2, 6, 255),
        };

        // Shock: the short lit paths a shocked drop throws now and then, along the water.
        [Tooltip("Arc flash slots a second: a spark shows for one slot.")]
        public float arcRate = 15f;
        /// <summary>
        /// With arcRate 15, each slot lasts 1/15 ≈ 0.067 s, and a 0.1 chance per slot gives a
        /// shocked drop about 1.5 sparks a second on average.
        /// </summary>
        [Tooltip("The chance a shocked drop sparks in a slot.")]
        [Range(0f, 1f)] public float arcChance = 0.1f;
        /// <summary>
        /// x is the shortest spark and y the longest; a Vector2 does not keep x below y, so the
        /// asset has to hold that order.
        /// </summary>
        [Tooltip("Shortest and longest spark, world units. 0.5-1.2 until 2026-09-26 (S4-T); 0.6-2 from then, " +
                 "so a spark reached along a thin stream to drops further off; 0.18-0.6 since 2026-10-02 " +
                 "(round 45 E), a crackle on the drop that stays in the water.")]
        public Vector2 arcLength = new Vector2(0.18f, 0.6f);
        [Tooltip("Directions a shocked drop tries in a flash slot, keeping the first whose far end " +
                 "lands in water (2026-09-26, S4-T). 1 = the one hashed direction it had before, which in a " +
                 "thin stream mostly pointed into the air. Costs nothing past the cap: an arc is still one listing.")]
        [Range(1, 8)] public int arcTries = 4;
        /// <summary>
        /// Set against shoreBelow's 30, a 3x3 crowd of 20 is thin enough to count as shoreline yet
        /// still crowded enough for a spark's far end.
        /// </summary>
        [Tooltip("A spark only fires where its far end lands on water at least this crowded (particles in " +
                 "the 3x3 cells there), so it runs between drops and never into the air. Low on purpose: " +
                 "the shoreline's 30 kept every thin shocked stream from sparking at all.")]
        public float arcMinCrowd = 12f;

        [Header("Effect particles (flame/wind dots)")]
        [Tooltip("The FIRE ramp (tools/art/vfx_common.py), bright to dark. An ember steps FLAT between these " +
                 "four by how much penetration budget it has left (2026-09-18) — a smooth two-colour lerp made " +
                 "a cloud of one orange that read as confetti.")]
        public Color[] flameRamp = {
            new Color32(255, 246, 216, 255), new Color32(255, 215, 90, 255),
            new Color32(255, 138, 42, 255), new Color32(200, 52, 30, 255),
        };
        /// <summary>
        /// With flameTongue 0.2, the tongue band covers the top 20% of this 2-unit budget: embers
        /// with between 2 and 1.6 units left.
        /// </summary>
        [Tooltip("Penetration distance left (world units) at which an ember renders at the top of the ramp (2026-09-11); embers below step down the ramp as they spend it.")]
        public float flameBudgetFull = 2f;
        [Tooltip("The fraction of budget, measured from full, over which an ember draws at the tongue " +
                 "size (2026-09-18). The freshest embers at the nozzle swell into one bright tongue instead " +
                 "of a scatter of equal squares.")]
        [Range(0f, 1f)] public float flameTongue = 0.2f;
        /// <summary>
        /// Across the 0.4-unit tongue band at the defaults, the size multiplier goes from 1.5 at
        /// the nozzle back down to 1.
        /// </summary>
        [Tooltip("Dot-size multiplier at the nozzle end of the tongue, falling back to 1 by the end of " +
                 "the tongue band.")]
        public float flameTongueScale = 1.5f;
        /// <summary>
        /// At 0.4, an ember's drawn life falls between 60% and 100% of its full lifetime. The
        /// slider stops at 0.9, so at least a tenth of the lifetime remains.
        /// </summary>
        [Tooltip("How far below its full lifetime a single ember's life may be drawn (2026-09-18, " +
                 "Mara: the embers \"fill the cone too well\"). 0.4 scatters them over the last 40% of " +
                 "the reach instead of ending the cone on one clean line. This one is NOT colour: the sim " +
                 "applies it at emit, so it shortens those embers for real.")]
        [Range(0f, 0.9f)] public float flameLifeJitter = 0.4f;
        [Tooltip("Per-ember offset on the ramp step, full width (2026-09-18): 0.3 shifts heat by " +
                 "+/-0.15, so neighbouring embers sit on different tones and the four steps read as a " +
                 "flicker rather than as bands. Colour only.")]
        [Range(0f, 1f)] public float flameHeatJitter = 0.3f;
        /// <summary>
        /// The only initializer in this class with alpha below 1, at 0.45.
        /// </summary>
        public Color windColor = new Color(0.92f, 0.96f, 1f, 0.45f);

        /// <summary>
        /// A half-length of 0.25 gives a full length of 0.5 world units, 8 pixels at 16 per unit.
        /// Times roundAspect 0.375, the width is 0.1875, which is 3 pixels.
        /// </summary>
        [Tooltip("Half-LENGTH of an auto turret's round along its travel. 0.25 draws " +
                 "Assets/Art/fx/round.png at its native 8x3 at 16 PPU, the only pixel-exact size.")]
        public float roundDotSize = 0.25f;           // half-LENGTH along the travel
        [Tooltip("The round quad's width as a fraction of its length. 3/8 matches the sprite.")]
        public float roundAspect = 0.375f;           // width / length: 3/8 matches the sprite
        [Tooltip("Fallback colour when there is no round sprite: warm white to cold steel, neither " +
                 "the ember's orange nor the fan's pale blue.")]
        public Color roundColor = new Color32(255, 248, 238, 255); // warm white to cold steel
        [Tooltip("Wind dots fade out over their last N seconds of lifetime.")]
        public float windFadeSeconds = 0.4f;

        /// <summary>
        /// A plain float with no tooltip or Range. CellScale reads dotSize only, so this value does
        /// not enter it.
        /// </summary>
        public float effectDotSize = 0.09f;

        /// <summary>
        /// No initializer, so a new asset gets false: the pure-dots look.
        /// </summary>
        [Header("Underlay (optional fill between dots)")]
        [Tooltip("Off = pure dots, the debug-view look. On draws the metaball surface beneath the dots so gaps in sparse water show water color instead of riverbed — at the cost of a rim around the dot mass.")]
        public bool drawUnderlay;
        /// <summary>
        /// Only matters with drawUnderlay on. The flat colour is underlayColor, (38, 38, 68), which
        /// is not one of palette's entries.
        /// </summary>
        [Tooltip("With drawUnderlay on: one flat color instead of the LUT.")]
        public bool flatUnderlay = true;
        public Color underlayColor = new Color32(38, 38, 68, 255);

        [Header("Dither (the anti-shimmer fix)")]
        [Range(0f, 1f)] public float ditherStrength = 0.5f;

        /// <summary>
        /// The lookup size is fixed at compile time at 32 × 16 = 512 entries; as consts these are
        /// not serialized and cannot differ between assets.
        /// </summary>
        public const int LutWidth = 32;
        public const int LutHeight = 16;

        /// <summary>
        /// Expression-bodied, so it is recomputed on each read from the current dotSize and is not
        /// serialized. It measures dotSize in 1/16-unit art pixels: 0.1 gives 1.6, and 0.14 gives
        /// DefaultCellScale's 2.24. A zero or negative dotSize passes straight through.
        /// </summary>
        public float CellScale => dotSize / 0.0625f;
    }
}
