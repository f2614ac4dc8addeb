using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Buildables
{
    /// <summary>
    /// Sprite-only visual tell for the tesla's tool: its electric arcs, the
    /// wind-up crackle and the surge fronts. The laser hands off to LaserBeam.
    /// </summary>
    public class BuildableEffects : MonoBehaviour
    {
        /// <summary>
        /// Set only by Attach; LateUpdate draws nothing while it is null.
        /// </summary>
        Buildable buildable;

        // Core and haze stay apart: the haze is additive and must layer over the
        // water either way. 2026-10-09.
        PixelMesh core;   // additive, in front of the haze
        PixelMesh haze;   // additive, behind the core
        // The haze square's shape and fade in its vertex colours; foreground
        // mode only (see ArcHazeQuads: behind the water the immediate-mode mesh
        // stays, because SetPass lets nothing land beneath an earlier call).
        ArcHazeQuads hazeGpu;
        /// <summary>
        /// The current chain's bolt points, rebuilt by Points for each chain and read by the haze
        /// and core passes that follow it.
        /// </summary>
        readonly List<Vector2> pts = new List<Vector2>();
        /// <summary>
        /// Reused cell buffers: every user clears them first, so nothing carries over between
        /// chains or frames.
        /// </summary>
        readonly List<Vector2Int> scratch = new List<Vector2Int>();
        readonly Dictionary<Vector2Int, int> bandAt = new Dictionary<Vector2Int, int>();
        /// <summary>
        /// Runs parallel to scratch after Band2: entry i says whether scratch[i] also lies in the
        /// inner band.
        /// </summary>
        readonly List<bool> bandInner = new List<bool>();
        float arcJitterSeed;
        /// <summary>
        /// A shot only counts when TeslaShotTime &gt;= 0, so -1 never equals a real shot time and
        /// the first shot always rolls a fresh salt.
        /// </summary>
        float lastArcShot = -1f;
        int salt;
        /// <summary>
        /// Shared by every tesla. It stays null when the shader cannot be found, and the haze mesh
        /// is then created with a null material.
        /// </summary>
        static Material additive;

        static readonly Color ArcColor = new Color32(255, 246, 160, 255);
        static readonly Color ArcHaze = new Color32(240, 160, 32, 255);
        static readonly Color Electric = new Color32(255, 224, 64, 255);

        // The crackle flickers between electric yellow and full white while the
        // coil winds up. Hz, not a PixelMesh.Beat: the mesh rule keys to
        // (salt, gone) and these knots move on every 30 Hz flip. 2026-10-06.
        int crackleCount;
        // Tesla only: how many pixels the new step of a surge front still
        // carries at most (TurretArt.SurgePixels). The "methodical" surge for
        // the tesla: a jagged wedge, not a circle.
        public const int SurgePixelsMax = 3;
        /// <summary>
        /// Five slots hold the most knots Crackle rolls, since Random.Range(3, 6) on ints gives 3
        /// to 5.
        /// </summary>
        readonly Vector2[] crackle = new Vector2[5];
        readonly bool[] crackleWhite = new bool[5];
        /// <summary>
        /// -1 never equals a slot taken at a non-negative time, so the first wind-up frame always
        /// rolls new knots.
        /// </summary>
        int crackleSlot = -1;

        public const float HaloInnerScale = 0.55f;
        public const float HaloInnerAlpha = 0.45f;
        public const float HaloOuterAlpha = 0.18f;
        public const float ArcHazeWidth = 0.35f;
        public const float BoltFlashSeconds = 0.12f;
        public const float WindUpSeconds = 0.4f;
        public const float CrackleHz = 30f;
        public const float CrackleInner = 0.2f;
        public const float CrackleOuter = 0.7f;

        /// <summary>
        /// Raised once for every hit point of a tesla shot, when the shot
        /// begins. 2026-10-06.
        /// </summary>
        public static event System.Action<Vector2> ArcHit;

        void EnsureMeshes()
        {
            // core is created last-or-never together with haze and hazeGpu, so it alone marks the
            // meshes as built.
            if (core != null) return;
            if (additive == null)
            {
                // Shader.Find returns null when the shader is not in the build.
                var shader = Shader.Find("WaterTD/SpriteAdditive");
                if (shader != null) additive = new Material(shader);
            }
            // Behind everything sprite in the 11 cells the core claims: the
            // triple re-centre put details mid-tile and the anvil up in the
            // cell the arcs used to press. z -0.55, in front of the terrain
            // mesh; the draw order between TowerArt's bounding quads and the
            // arcs is unchecked, like every tower-on-sprite the stack already
            // has, and the look pass settles it.
            core = PixelMesh.Create(transform, "Arc", 11, 0.1f, null, -0.55f);
            haze = PixelMesh.Create(transform, "ArcHaze", 8, 0.1f, additive, -0.55f);

            // Foreground mode is live in the Unity build now: the haze squares
            // can layer over water again (ArcHazeQuads). Empty where the target
            // lacks the support, and the effect falls back to the mesh.
            var mat = ArcHazeQuads.SharedMaterial();
            if (mat != null)
                hazeGpu = new ArcHazeQuads(transform, "ArcHazeGpu", mat, 8, haze.Z);
        }

        /// <summary>
        /// hazeGpu is null when the shared material was missing, or when no arc was ever drawn.
        /// </summary>
        void OnDestroy() { hazeGpu?.Free(); }

        /// <summary>
        /// Only the tesla gets this component; the laser draws its own beam and other kinds get no
        /// effect.
        /// </summary>
        public static void Attach(Buildable b)
        {
            switch (b.Definition.kind)
            {
                case BuildableKind.Laser:   // the beam draws itself
                    LaserBeam.Attach(b);
                    return;
                case BuildableKind.Tesla:
                    var effects = b.gameObject.AddComponent<BuildableEffects>();
                    effects.buildable = b;
                    // Offsets the Perlin lookup per tower so two teslas do not jitter in lockstep.
                    effects.arcJitterSeed = Random.value * 100f;
                    return;
                default:
                    return;
            }
        }

        void LateUpdate()
        {
            if (buildable == null) return;
            // ForceFiring lets the sprite state show the effects while the water is stopped.
            DrawArcs(BuildableSystem.FiringEnabled || TurretSpriteState.ForceFiring);
        }

        /// <summary>
        /// How gone a bolt's picture is at this age: 0 solid for its first half,
        /// 1 gone at the flash's end (TeslaBolt 2026-10-08 holds the bolt's full
        /// life equal to BoltFlashSeconds whatever its length). 2026-10-06.
        /// </summary>
        public static float ArcGone(float age)
        {
            // With BoltFlashSeconds 0.12: age 0.06 gives 0, age 0.09 gives 0.5, age 0.12 or more
            // gives 1. A negative age clamps to 0.
            return Mathf.Clamp01((age / BoltFlashSeconds - 0.5f) * 2f);
        }

        /// <summary>
        /// Whether a running cooldown has entered its wind-up window: the last
        /// WindUpSeconds of it, or the last 0.6/rate seconds when the rate is
        /// high enough that this is shorter.
        /// </summary>
        public static bool WindingUp(float cooldown, float rate)
        {
            // A cooldown of 0 or less means ready or just fired, not winding up.
            if (cooldown <= 0f) return false;
            // rate 1 gives min(0.4, 0.6) = 0.4 s; rate 2 gives min(0.4, 0.3) = 0.3 s. A rate of 0
            // or less falls back to 0.4 s.
            float window = rate > 0f ? Mathf.Min(WindUpSeconds, 0.6f / rate) : WindUpSeconds;
            return cooldown <= window;
        }

        void Crackle(bool firing)
        {
            var definition = buildable.Definition;
            if (!firing || definition == null ||
                !WindingUp(buildable.TeslaCooldown, buildable.EffectiveStats.emitRate))
            {
                // Resetting the slot makes the next wind-up roll new knots on its first frame.
                crackleSlot = -1; // wind-up starts a fresh voltage
                return;
            }
            // A fresh voltage every slot while the wind winds up.
            var slot = Mathf.FloorToInt(Time.time * CrackleHz);
            if (slot != crackleSlot)
            {
                crackleSlot = slot;
                crackleCount = Random.Range(3, 6);
                for (int i = 0; i < crackleCount; i++)
                {
                    float angle = Random.Range(0f, (float)System.Math.PI * 2f);
                    // Each knot sits 0.2 to 0.7 world units from the coil.
                    float len = Random.Range(CrackleInner, CrackleOuter);
                    crackle[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * len;
                    crackleWhite[i] = Random.value < 0.5f;
                }
            }
            var coil = (Vector2)transform.position;
            for (int i = 0; i < crackleCount; i++)
                core.Quad(coil + crackle[i], crackleWhite[i] ? Color.white : Electric);
        }

        // The tesla's core and halo, one dynamic mesh each: the core re-met on
        // content change, the halo a single band ring under the shared miter
        // rule, the coil's cluster standing in until the core exists. Its 1.4 s
        // shot loop is the sim's TeslaCooldown, and each shot replaces the whole
        // cache; clear-and-block between shots. Brightness stays in the sim:
        // TeslaCooldown reads off at once. 2026-09-08 hollow-centre retune, 2026-10-06.
        void DrawArcs(bool firing)
        {
            // BuildableSystem plans each new shot into the idle list of TeslaShotA/B and then
            // swaps, so the list read here is not rewritten while it flashes.
            List<TeslaBolt.Chain> chains = buildable.TeslaShot;
            var age = Time.time - buildable.TeslaShotTime;
            bool shot = firing && buildable.TeslaShotTime >= 0f && age < BoltFlashSeconds;
            bool wind = firing && WindingUp(buildable.TeslaCooldown, buildable.EffectiveStats.emitRate);
            // A surge front is the methodical mode's whole frame, and the same
            // arcs' per-tile fresh lists say where to light. 2026-10-09.
            bool surge = firing && buildable.Surges.Count > 0;
            // Once the meshes exist, this never returns early. The frame still runs to clear them,
            // so a finished bolt does not linger.
            if (!shot && !wind && !surge && core == null) return;

            EnsureMeshes();
            // Clear before Crackle and SurgeEdges, because both append to the core.
            core.Clear();
            haze.Clear();
            hazeGpu?.Clear();

            Crackle(firing);
            if (surge) SurgeEdges();

            // shot stays true for every frame of the flash. Comparing the shot time makes the salt
            // roll and ArcHit fire once per shot.
            if (shot && buildable.TeslaShotTime != lastArcShot)
            {
                // The shot begins: roll a fresh jitter salt, and raise each
                // chain's hits once.
                lastArcShot = buildable.TeslaShotTime;
                // The outer haze uses salt, the inner haze salt + 1 and the core salt + 2, so each
                // fades through its own pixel pattern.
                salt = Random.Range(0, 65536);
                // Every hit of every chain is raised, including a forked chain's first hit, which
                // the damage pass in BuildableSystem.UpdateTesla skips.
                if (ArcHit != null)
                    for (int c = 0; c < chains.Count; c++)
                        foreach (Vector2 point in chains[c].hits) ArcHit(point);
            }
            if (shot)
            {
                float gone = ArcGone(age);
                Color outer = ArcHaze; outer.a = HaloOuterAlpha;
                Color inner = ArcHaze; inner.a = HaloInnerAlpha;
                for (int c = 0; c < chains.Count; c++)
                {
                    // Chain 0 runs from the coil; every later chain starts at its own first hit.
                    Points(c, chains[c].hits, fromCoil: c == 0);

                    // Core bolt and its halo: half widths, the 2026-09-08
                    // hollow-centre retune (inner core wbig/4, 0.09625; outer
                    // halo wbig/2, 0.175). A bolt standing in a halo's square
                    // can be in any of the three bands: pixels contend through
                    // the miter, each state its own salt and its own gone, so
                    // no two share a (salt, gone) window. 2026-10-06.
                    const float outerHalf = ArcHazeWidth * 0.5f;
                    const float innerHalf = 0.09625f;
                    // Gpu haze path (foreground, 2026-10-10). The chain's pixels are
                    // recentred above: every dynamic-mesh cell is its centre. The
                    // shared rule applies to gpu and software alike, so both draw the
                    // same picture; AddChain measures capacity up front and writes
                    // nothing when the four quads do not fit.
                    if (hazeGpu == null
                        || !hazeGpu.AddChain(pts, pts.Count, outerHalf, innerHalf, salt, gone,
                                             Shown(outer), Shown(inner)))
                    {
                        // Outer ring first, inner over it: painter order only,
                        // every state already has its own stable bit.
                        Bands(outerHalf, outer, salt, innerHalf, inner, gone);
                    }

                    scratch.Clear();
                    PixelMesh.Polyline(pts, pts.Count, core.Cell, scratch);
                    for (int j = 0; j < scratch.Count; j++)
                        if (PixelMesh.Stands(scratch[j], salt + 2, gone))
                            core.Quad(core.Centre(scratch[j]), ArcColor);
                }
            }

            // Apply runs even when nothing was added, so an empty frame uploads the cleared mesh.
            core.Apply();
            haze.Apply();
            hazeGpu?.Apply();
        }

        // The surge front's whole frame: each tile's fresh-step pixels while
        // the bound is advancing. The same FreshCount the Flame and Mortar
        // already press. 2026-10-09.
        void SurgeEdges()
        {
            // This is the same 30 Hz slot as the crackle, so the surge pixels reshuffle on the
            // same flips.
            int slot = Mathf.FloorToInt(Time.time * CrackleHz);
            float cell = core.Cell; // the ground side
            List<TeslaSurge.Front> fronts = buildable.Surges;
            for (int f = 0; f < fronts.Count; f++)
            {
                TeslaSurge.Front fr = fronts[f];
                // A tile of 0.4 over a cell of 0.1 gives 4 cells a side. Max(1) keeps the modulo
                // below from dividing by zero when a tile is smaller than a cell.
                int cellsPerTile = Mathf.Max(1, Mathf.RoundToInt(fr.CellSize / cell));
                for (int i = 0; i < fr.Fresh.Count; i++)
                {
                    int t = fr.Fresh[i];
                    // Sampling half a cell inside the tile's corner keeps the lookup off a cell
                    // boundary.
                    Vector2Int home = PixelMesh.CellOf(
                        fr.CellMin(t) + new Vector2(cell * 0.5f, cell * 0.5f), cell);
                    // The count truncates to an int and is held to 1..3 pixels per tile, so every
                    // fresh tile lights at least one pixel.
                    int pixels = Mathf.Clamp((int)fr.FreshCount[i], 1, SurgePixelsMax);
                    for (int n = 0; n < pixels; n++)
                    {
                        // The hash depends only on tile, slot and pixel index, so the pixels hold
                        // still within a slot. The int products wrap on overflow.
                        uint h = Hash((uint)(t * unchecked((int)0x9E3779B9)
                            ^ slot * unchecked((int)0x85EBCA6B)
                            ^ n * unchecked((int)0xC2B2AE35)));
                        // The low bits pick x and the bits from 16 up pick y, so a pixel stays
                        // inside its tile's cells. Two pixel indices can land on the same cell.
                        var at = new Vector2Int(home.x + (int)(h % (uint)cellsPerTile),
                            home.y + (int)((h >> 16) % (uint)cellsPerTile));
                        core.Quad(core.Centre(at), Color.white);
                    }
                }
            }
        }

        /// <summary>
        /// A fixed xor-and-multiply mix: the same input always gives the same output.
        /// </summary>
        static uint Hash(uint s)
        {
            s ^= 0xA3C59AC3u; s *= 0x9E3779B9u;
            s ^= s >> 16; s *= 0x9E3779B9u;
            s ^= s >> 16; s *= 0x9E3779B9u;
            return s;
        }

        // The bolt's points: the coil to the first hit, then hit to hit, four
        // points a hop with perpendicular jitter capped at 0.25 tiles, the last
        // point exact on the hit.
        void Points(int arc, List<Vector2> hits, bool fromCoil)
        {
            pts.Clear();
            // With no hits, pts holds only the coil's position.
            Vector2 a = fromCoil || hits.Count == 0 ? (Vector2)transform.position : hits[0];
            pts.Add(a);
            // From the coil, hop 0 is coil to hits[0]. Otherwise hits[0] is already the start, so
            // hops begin at hits[1].
            for (int i = fromCoil ? 0 : 1; i < hits.Count; i++)
            {
                // Repeated hits give a zero-length d; normalized then returns zero, and that hop
                // gets no jitter.
                Vector2 b = hits[i], d = (b - a).normalized, normal = new Vector2(-d.y, d.x);
                for (int j = 1; j <= 4; j++)
                {
                    float t = j / 4.0f;
                    // For noise in 0..1, (noise - 0.5) * 0.5 spans ±0.25. Adding the chain index
                    // to the time row keeps chains apart, and each point's seed step of 3.1 keeps
                    // points apart.
                    float off = j == 4 ? 0f : (Mathf.PerlinNoise(arcJitterSeed + (i * 4 + j) * 3.1f,
                                                                  Time.time * 17f + arc) - 0.5f) * 0.5f;
                    pts.Add(Vector2.Lerp(a, b, t) + normal * off);
                }
                a = b;
            }
        }

        static Color Shown(Color c)
        {
            // In linear colour space the rgb is converted from gamma with alpha forced to 1, then
            // the original alpha is put back. Gamma space passes the colour through.
            var v = QualitySettings.activeColorSpace == ColorSpace.Linear
                ? new Color(c.r, c.g, c.b, 1f).linear : c;
            v.a = c.a;
            return v;
        }

        // One cell (i, j)'s band state against a chain, in PixelVolume's own
        // metric: bit 0 true of the outer segment, bit 1 of the inner. A pure
        // port of PixelMesh.Band2, so the foreground gpu squares and the
        // background dynamic mesh draw the same picture.
        public static int HazeAt(int i, int j, IList<Vector2> pts, int count,
            float half, float innerHalf, int salt, float gone)
        {
            // Squared radii let the test skip a square root.
            float oh2 = half * half, ih2 = innerHalf * innerHalf;
            // The 0.1 cell matches the 0.1 cell size both meshes are created with; i and j index
            // that grid.
            const float c = 0.1f;
            float px = (i + 0.5f) * c, py = (j + 0.5f) * c; // the band's sample
            bool ov = false, iv = false;
            for (int k = 0; k + 1 < count; k++)
            {
                var a = pts[k]; var seg = pts[k + 1] - a;
                float d = seg.sqrMagnitude;
                // A segment of near-zero length (d <= 1e-8) measures from its start point.
                float t = d > 1e-8f ? Mathf.Clamp01(((px - a.x) * seg.x + (py - a.y) * seg.y) / d) : 0f;
                float dx = a.x + seg.x * t - px, dy = a.y + seg.y * t - py;
                // The inner test only runs inside the outer radius, so the inner band is always a
                // subset of the outer.
                if (dx * dx + dy * dy <= oh2) { ov = true; if (dx * dx + dy * dy <= ih2) iv = true; }
            }
            var cell = new Vector2Int(i, j);
            int mask = 0;
            // The salts match Bands (salt outer, salt + 1 inner), so both paths drop the same
            // pixels at the same gone.
            if (ov && PixelMesh.Stands(cell, salt, gone)) mask |= 1;
            if (iv && PixelMesh.Stands(cell, salt + 1, gone)) mask |= 2;
            return mask;
        }

        // Two disjoint band clouds for the bolt's range ring haze, the outer
        // ring under the inner: one Band2 call, one Stands each, no sample
        // shared between the bands. The interim 0.7*a radius-sample wealth
        // (PixelVolume.RingBand) is gone. 2026-10-06.
        void Bands(float half, Color outer, int bandSalt, float innerHalf, Color inner, float gone)
        {
            scratch.Clear(); bandAt.Clear(); bandInner.Clear();
            // Band2 fills scratch with the band's cells and bandInner with each cell's inner flag,
            // in the same order.
            PixelMesh.Band2(pts, pts.Count, half, innerHalf, haze.Cell, bandAt, scratch, bandInner);
            for (int i = 0; i < scratch.Count; i++)
                if (PixelMesh.Stands(scratch[i], bandSalt, gone))
                    haze.Quad(haze.Centre(scratch[i]), outer);
            // The inner pass runs after the whole outer pass, so inner quads draw over outer ones.
            for (int i = 0; i < scratch.Count; i++)
                if (bandInner[i] && PixelMesh.Stands(scratch[i], bandSalt + 1, gone))
                    haze.Quad(haze.Centre(scratch[i]), inner);
        }
    }
}
