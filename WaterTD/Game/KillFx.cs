/*
 * Turns the deaths that the fluid simulation reports each frame into short-lived pixel effects,
 * and also offers public one-off effects (hop, stamp, nova, crumble) for other game code to call.
 * Update drains the deaths, decodes them, notifies listeners, sorts them into buckets and caps how
 * many each bucket draws in one frame. Every effect goes through Pixel, which takes a pooled Cell
 * and adds it to the flying list. LateUpdate then advances every flying cell, draws the live ones
 * into one lazily created PixelMesh and returns finished cells to the pool.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Fluid;
using WaterTD.FluidRendering;

namespace WaterTD.Game
{
    public class KillFx : MonoBehaviour
    {
        /// <summary>
        /// Per-frame caps, one for each bucket that Update builds; deaths above a cap are thinned
        /// out evenly by SampleIndex, not dropped from the end.
        /// </summary>
        public const int MaxPerFrame = 24;
        public const int MaxSplashPerFrame = 12;
        public const int MaxImpactPerFrame = 16;
        public const int MaxStrikePerFrame = 16;
        public const int MaxTrailPerFrame = 24;

        /// <summary>
        /// Bucket ids returned by Bucket and switched on in Update; each maps to one of the
        /// Max*PerFrame caps.
        /// </summary>
        public const int GeneralBucket = 0;
        public const int SplashBucket = 1;
        public const int ImpactBucket = 2;
        public const int StrikeBucket = 3;
        public const int TrailBucket = 4;

        /// <summary>
        /// Sear and Zap share the strike cap, and Burn falls to the general bucket. Land never
        /// reaches this method from Update, because Update takes it out first for dirt sprays.
        /// </summary>
        public static int Bucket(FluidSim.DeathKind kind)
        {
            switch (kind)
            {
                case FluidSim.DeathKind.BaseHit: return SplashBucket;
                case FluidSim.DeathKind.Impact: return ImpactBucket;
                case FluidSim.DeathKind.Sear:
                case FluidSim.DeathKind.Zap: return StrikeBucket;
                case FluidSim.DeathKind.Trail: return TrailBucket;
                default: return GeneralBucket;
            }
        }

        public const float SteamSeconds = 0.45f;
        public const float SplashSeconds = 0.45f;
        public const float SparkSeconds = 0.26f;
        public const float GunSeconds = 0.2f;
        public const float SearSeconds = 0.24f;
        public const float ZapSeconds = 0.17f;

        public const float GunSplatSeconds = 0.13f;

        public const float FlickersPerSecond = 15f;
        public const int SteamPixels = 1;
        public const int SplashPixels = 5;
        public const int GunPixels = 3;
        public const int SearPixels = 3;
        public const int ZapRays = 4;
        public const int ZapRayPixels = 2;

        public const float TrailSeconds = 0.36f;
        public const float HopSeconds = 0.3f;
        public const int HopPixels = 5;
        private const float HopJitter = 0.3f;
        public const float StampSeconds = 0.4f;
        public const int StampPixels = 16;
        private const int WornSteps = 16;
        /// <summary>
        /// Lazily filled cache of splash ramps, 5 ball sizes times 17 wear steps, indexed size * 17
        /// + wearStep; ballPop holds one ramp per size.
        /// </summary>
        private readonly Color[][] ballSplash = new Color[5 * (WornSteps + 1)][];
        private readonly Color[][] ballPop = new Color[5][];

        private FluidSim sim;
        /// <summary>
        /// World size factor for the effect pixels: each pixel is dot / 16 across. Attach replaces
        /// it with the water settings' CellScale when one is given.
        /// </summary>
        private float dot = 2.24f;
        /// <summary>
        /// Called every Update with the decoded death list, even when it is empty. The list is
        /// cleared and refilled next frame, so a listener that keeps it must copy it.
        /// </summary>
        public static System.Action<List<Vector3>> DeathsSeen;
        public const float RingShare = 0.15f;
        public const float RingRadius = 0.6f;
        public const float RingBallRadius = 0.9f;
        public const float RingSeconds = 0.4f;
        public const int RingPixels = 10;
        public const int EmberPixels = 2;
        public const int MaxLandPerFrame = 8;
        public const int NovaPixels = 240;
        public const int NovaFlashPixels = 24;
        public const float NovaSeconds = 0.8f;
        /// <summary>
        /// Chance from 0 to 1 that a splash or gun death uses the lava ramps instead of the water
        /// ones; at 0 or below LavaDeath never rolls.
        /// </summary>
        public float LavaShare { get; set; }

        private bool LavaDeath()
        {
            return LavaShare > 0f && Random.value < LavaShare;
        }

        public bool Balls { get; set; }

        /// <summary>
        /// Wear is clamped and snapped to one of 17 steps, so 0.5 gives step 8 and size 2 reads
        /// slot 2 * 17 + 8 = 42. The ramp is built once per slot from BallMath tones and then
        /// reused.
        /// </summary>
        private Color[] BallSplashRamp(int size, float worn)
        {
            int wornStep = Mathf.RoundToInt(Mathf.Clamp01(worn) * WornSteps);
            int index = size * (WornSteps + 1) + wornStep;
            if (ballSplash[index] == null)
            {
                BallMath.Tones(BallMath.HueAt(size, wornStep / (float)WornSteps), out Color t1, out Color t2, out Color t3);
                ballSplash[index] = new[] { t2, t3, t1, Color.Lerp(t1, Color.black, 0.3f) };
            }
            return ballSplash[index];
        }

        /// <summary>
        /// Uses the hue at full wear (1f) for the given size: two white entries and then that
        /// size's first tone.
        /// </summary>
        private Color[] BallPopRamp(int size)
        {
            if (ballPop[size] == null)
            {
                BallMath.Tones(BallMath.HueAt(size, 1f), out Color t1, out _, out _);
                ballPop[size] = new[] { Color.white, Color.white, t1 };
            }
            return ballPop[size];
        }

        private static readonly Color[] SteamRamp =
        {
            new Color32(246, 248, 250, 255),
            new Color32(210, 218, 228, 255)
        };

        private static readonly Color[] WaterRamp =
        {
            new Color32(234, 248, 255, 255),
            new Color32(143, 211, 255, 255),
            new Color32(77, 155, 230, 255),
            new Color32(51, 94, 180, 255)
        };

        private static readonly Color[] GunRamp =
        {
            new Color32(255, 255, 255, 255),
            new Color32(234, 248, 255, 255),
            new Color32(143, 211, 255, 255)
        };

        private static readonly Color[] ZapRamp =
        {
            new Color32(255, 255, 255, 255),
            new Color32(255, 224, 64, 255),
            new Color32(255, 224, 64, 255)
        };

        private static readonly Color[] SearRamp =
        {
            new Color32(255, 255, 255, 255),
            new Color32(255, 92, 134, 255),
            new Color32(200, 52, 30, 255)
        };

        private static readonly Color[] SparkRamp =
        {
            new Color32(255, 248, 224, 255),
            new Color32(238, 204, 120, 255),
            new Color32(208, 154, 60, 255)
        };

        private static readonly Color[] TrailRamp =
        {
            new Color32(255, 215, 90, 255),
            new Color32(255, 138, 42, 255),
            new Color32(200, 52, 30, 255)
        };

        private static readonly Color[] HopRamp =
        {
            new Color32(255, 255, 255, 255),
            new Color32(224, 255, 255, 255),
            new Color32(127, 227, 255, 255)
        };

        private static readonly Color[] LavaSplashRamp =
        {
            new Color32(255, 176, 90, 255),
            new Color32(226, 101, 28, 255),
            new Color32(168, 41, 15, 255),
            new Color32(90, 20, 12, 255)
        };

        private static readonly Color[] LavaGunRamp =
        {
            new Color32(255, 255, 255, 255),
            new Color32(255, 215, 90, 255),
            new Color32(226, 101, 28, 255)
        };

        /// <summary>
        /// Indexed by ball size 0 to 4; SplashAt and GunAt only pass sizes inside that range,
        /// because they map size 0 to 4 or route it elsewhere.
        /// </summary>
        public static readonly int[] BallSplashPixels = { 5, 9, 7, 6, 5 };
        public static readonly int[] BallPopPixels = { 2, 6, 4, 3, 2 };

        private static readonly Color[] StampRamp =
        {
            new Color32(200, 210, 216, 255),
            new Color32(139, 151, 158, 255),
            new Color32(101, 113, 121, 255)
        };

        private static readonly Color[] EmberRamp =
        {
            new Color32(255, 240, 160, 255),
            new Color32(255, 176, 90, 255),
            new Color32(226, 101, 28, 255),
            new Color32(106, 100, 96, 255),
            new Color32(138, 133, 128, 255)
        };

        private static readonly Color32[] DirtRamp =
        {
            new Color32(158, 136, 96, 255),
            new Color32(102, 84, 60, 255),
            new Color32(54, 44, 34, 255)
        };

        private static readonly Color[] NovaRamp =
        {
            new Color32(255, 255, 255, 255),
            new Color32(255, 240, 192, 255),
            new Color32(255, 192, 80, 255),
            new Color32(240, 112, 48, 255),
            new Color32(192, 54, 96, 255),
            new Color32(138, 30, 142, 255)
        };

        private static readonly System.Func<float, float> Linear = t => t;
        private static readonly System.Func<float, float> OutCubicEase = Ease.OutCubic;

        /// <summary>
        /// One moving effect pixel. Pixel sets its start, end, ramp and timing, LateUpdate advances
        /// t, and Step turns the eased progress into a position and colour.
        /// </summary>
        private sealed class Cell
        {
            public Vector3 from, to;
            public float t, seconds;
            public System.Func<float, float> ease;
            public Vector2 at;
            public Color colour;
            public float arc;
            public Color[] ramp;
            public float jitter;
            public int flickers;
            public int lastFlicker;
            Vector3 hop;

            public void Step(float k)
            {
                // k is the already eased progress, so both the motion and the ramp frame follow
                // the easing curve.
                var at = Vector3.Lerp(from, to, k);
                // Parabolic lift that is zero at both ends and peaks at k = 0.5 with a height of
                // arc, since 4 * 0.5 * 0.5 = 1.
                if (arc != 0f) at.y += 4f * arc * k * (1f - k);
                if (jitter > 0f)
                {
                    // Splits the lifetime into flickers equal slots, so with 6 flickers k = 0.55
                    // gives slot 3. The Min keeps k = 1 in the last slot instead of slot 6. A new
                    // random offset is drawn only when the slot changes, so the pixel holds still
                    // between flickers.
                    int held = Mathf.Min(flickers - 1, (int)(k * flickers));
                    if (held != lastFlicker)
                    {
                        lastFlicker = held;
                        hop = new Vector3(Random.Range(-jitter, jitter), Random.Range(-jitter, jitter), 0f);
                    }
                    at += hop;
                }
                this.at = at;
                // The colour frame is picked by BuildFx.Frame from the eased progress and the ramp
                // length, so a ramp runs from its first entry toward its last over the cell's
                // life.
                colour = ramp[BuildFx.Frame(k, ramp.Length)];
            }
        }

        /// <summary>
        /// Finished cells are pushed here by LateUpdate and popped by Pixel, so cells are reused
        /// and not allocated for every effect.
        /// </summary>
        private readonly Stack<Cell> free = new Stack<Cell>();
        private readonly List<Cell> flying = new List<Cell>();
        private PixelMesh cells;

        public int Flying => flying.Count;

        // How many to keep out of n when only cap may be drawn: every n/cap.
        public static int SampleCount(int count, int cap) => Mathf.Min(count, cap);

        /// <summary>
        /// Spreads cap picks evenly over count items. For count 30 and cap 12 the stride is 2.5,
        /// which gives indices 0, 2, 5, 7, 10, 12 and so on up to 27. When count fits under the
        /// cap, the index comes back unchanged. The Min guards the last index against float
        /// rounding.
        /// </summary>
        public static int SampleIndex(int count, int cap, int k)
        {
            if (count <= cap) return k;
            float stride = count / (float)cap;
            return Mathf.Min(count - 1, (int)(k * stride));
        }

        public static IEnumerable<int> Sample(int count, int cap)
        {
            int n = SampleCount(count, cap);
            for (int k = 0; k < n; k++) yield return SampleIndex(count, cap, k);
        }

        /// <summary>
        /// Creates a child object carrying the component. Without a simulation Update does nothing,
        /// though the public effect methods still draw.
        /// </summary>
        public static KillFx Attach(Transform parent, FluidSim sim,
                                    WaterRenderSettings water = null)
        {
            var go = new GameObject("KillFx");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<KillFx>();
            fx.sim = sim;
            if (water != null) fx.dot = water.CellScale;
            return fx;
        }

        private readonly List<Vector3> pending = new List<Vector3>();
        private readonly List<int> general = new List<int>();
        private readonly List<int> splashes = new List<int>();
        private readonly List<int> impacts = new List<int>();
        private readonly List<int> strikes = new List<int>();
        private readonly List<int> trails = new List<int>();

        /// <summary>
        /// The order matters: words must record each raw z before z is overwritten with the decoded
        /// kind, because Draw later reads ball size and wear from words by the same index.
        /// </summary>
        private void Update()
        {
            if (sim == null) return;
            pending.Clear();
            sim.DrainDeaths(pending);
            words.Clear();
            for (int i = 0; i < pending.Count; i++)
            {
                var f = pending[i];
                words.Add((int)f.z);
                pending[i] = new Vector3(f.x, f.y, (int)FluidSim.KindOf(f.z));
            }
            // Listeners and the village see positions with z already set to the kind, not the raw
            // word.
            DeathsSeen?.Invoke(pending);
            Village.Live?.ReportDeaths(pending);
            general.Clear(); splashes.Clear(); impacts.Clear(); strikes.Clear(); trails.Clear();
            int landed = 0;
            // Land deaths skip the buckets entirely; only the first eight in a frame spray dirt
            // and the rest are ignored.
            for (int i = 0; i < pending.Count; i++)
            {
                if ((int)pending[i].z == (int)FluidSim.DeathKind.Land)
                {
                    if (landed++ < MaxLandPerFrame) DirtAt(pending[i]);
                    continue;
                }
                switch (Bucket((FluidSim.DeathKind)(int)pending[i].z))
                {
                    case SplashBucket: splashes.Add(i); break;
                    case ImpactBucket: impacts.Add(i); break;
                    case StrikeBucket: strikes.Add(i); break;
                    case TrailBucket: trails.Add(i); break;
                    default: general.Add(i); break;
                }
            }
            // Each bucket is capped on its own, so a flood of one kind cannot use up another
            // kind's share; splashes are queued first.
            Draw(splashes, MaxSplashPerFrame);
            Draw(impacts, MaxImpactPerFrame);
            Draw(strikes, MaxStrikePerFrame);
            Draw(trails, MaxTrailPerFrame);
            Draw(general, MaxPerFrame);
        }

        private readonly List<int> words = new List<int>();

        /// <summary>
        /// bucket holds indices into pending, which keeps each sampled death paired with its entry
        /// in words. The switch then picks the effect by exact kind, so Burn, which shares the
        /// general bucket, still gets sparks.
        /// </summary>
        private void Draw(List<int> bucket, int cap)
        {
            int n = bucket.Count;
            for (int k = SampleCount(n, cap), j = 0; j < k; j++)
            {
                int index = bucket[SampleIndex(n, cap, j)];
                var f = pending[index];
                switch ((FluidSim.DeathKind)(int)f.z)
                {
                    case FluidSim.DeathKind.BaseHit: SplashAt(f, words[index]); break;
                    case FluidSim.DeathKind.Impact: GunAt(f, words[index]); break;
                    case FluidSim.DeathKind.Zap: ZapAt(f); break;
                    case FluidSim.DeathKind.Sear: SearAt(f); break;
                    case FluidSim.DeathKind.Burn: SparkAt(f); break;
                    case FluidSim.DeathKind.Trail: TrailAt(f); break;
                    default: SteamAt(f); break;
                }
            }
        }

        private void SteamAt(Vector3 at)
        {
            // Each steam pixel starts at a small sideways offset and rises 0.35 to 0.6 units.
            for (int copy = 0; copy < SteamPixels; copy++)
            {
                Vector3 start = at + new Vector3(Random.Range(-0.1f, 0.1f), 0f, 0f);
                Vector3 end = start + new Vector3(0f, Random.Range(0.35f, 0.6f), 0f);
                Pixel(start, end, SteamRamp, Random.Range(SteamSeconds * 0.62f, SteamSeconds), OutCubicEase);
            }
        }

        /// <summary>
        /// Draws a short-lived centre pixel, then pixels - 1 droplets. The droplets alternate right
        /// and left, each with a random arc height passed as reach. In ball mode, size 0 is treated
        /// as size 4, the ramp comes from the size and wear, and the droplet count comes from
        /// BallSplashPixels.
        /// </summary>
        private void SplashAt(Vector3 at, int word = 0)
        {
            bool lava = LavaDeath();
            Color[] ramp = lava ? LavaSplashRamp : WaterRamp;
            int pixels = SplashPixels;
            int size = 0;
            float worn = 0f;
            if (Balls)
            {
                size = FluidSim.BallSizeOf(word);
                if (size == 0) size = 4;
                worn = FluidSim.BallWornOf(word);
                ramp = BallSplashRamp(size, worn);
                pixels = BallSplashPixels[size];
            }
            Pixel(at, at, ramp, SplashSeconds * 0.4f, Linear);
            for (int copy = 0; copy < pixels - 1; copy++)
            {
                float across = Random.Range(0.18f, 0.55f) * (copy % 2 == 0 ? 1f : -1f);
                float reach = Random.Range(0.25f, 0.6f);
                Pixel(at, at + new Vector3(across, Random.Range(-0.05f, 0.1f), 0f), ramp,
                    Random.Range(SplashSeconds * 0.7f, SplashSeconds), Linear, reach);
            }
            // Small balls (size 2 or less) always get a ring; without balls a ring appears with
            // probability RingShare. The ball ring shrinks with size, so size 2 gives 0.9 - 0.24 =
            // 0.66.
            bool small = Balls && size <= 2;
            if (small || (!Balls && Random.value < RingShare)) Ring(at, ramp, Balls ? RingBallRadius - size * 0.12f : RingRadius);
            if (lava) Embers(at);
            BasePaint.Live?.Hit(at, size, worn, small);
        }

        /// <summary>
        /// RingPixels pixels evenly spaced from a random start angle. Each travels out along an
        /// ellipse squashed vertically to 0.75 of r.
        /// </summary>
        private void Ring(Vector3 at, Color[] ramp, float r)
        {
            float turn = Random.value * Mathf.PI * 2f;
            for (int copy = 0; copy < RingPixels; copy++)
            {
                float a = turn + copy * Mathf.PI * 2f / RingPixels;
                Vector3 to = at + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r * 0.75f, 0f);
                Pixel(at, to, ramp, RingSeconds * Random.Range(0.85f, 1f), OutCubicEase);
            }
        }

        private void Embers(Vector3 at)
        {
            // Each ember pixel is skipped half the time, so a lava splash shows zero to two embers
            // that rise slowly for 0.7 to 1.3 seconds.
            for (int copy = 0; copy < EmberPixels; copy++)
            {
                if (Random.value < 0.5f) continue;
                Vector3 start = at + (Vector3)Random.insideUnitCircle * 0.25f;
                Vector3 end = start + new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(0.6f, 1.3f), 0f);
                Pixel(start, end, EmberRamp, Random.Range(0.7f, 1.3f), OutCubicEase);
            }
        }

        /// <summary>
        /// In ball mode, sizes 1 to 3 are drawn as a ball pop instead and return early. Size 0 and
        /// size 4 keep the normal gun splat but take the size 4 pop ramp.
        /// </summary>
        private void GunAt(Vector3 at, int word = 0)
        {
            Color[] ramp = LavaDeath() ? LavaGunRamp : GunRamp;
            if (Balls)
            {
                int size = FluidSim.BallSizeOf(word);
                if (size > 0 && size < 4)
                {
                    PopAt(at, size);
                    return;
                }
                ramp = BallPopRamp(4);
            }
            Pixel(at, at, ramp, GunSplatSeconds, Linear);
            for (int copy = 0; copy < GunPixels - 1; copy++)
            {
                float across = Random.Range(0.18f, 0.34f) * (copy % 2 == 0 ? 1f : -1f);
                Pixel(at, at + new Vector3(across, Random.Range(-0.06f, 0.06f), 0f), ramp,
                    Random.Range(GunSeconds * 0.7f, GunSeconds), OutCubicEase);
            }
        }

        private void PopAt(Vector3 at, int size)
        {
            Color[] ramp = BallPopRamp(size);
            // Fragments fly past the ball's own radius, which is the simulation particle radius
            // scaled for this size, falling back to 0.098 without a simulation.
            float r = (sim != null ? sim.Settings.particleRadius : 0.098f) * BallMath.RadiusScale(size);
            int pixels = BallPopPixels[size];
            Pixel(at, at, ramp, GunSplatSeconds, Linear);
            float turn = Random.value * Mathf.PI * 2f;
            for (int copy = 0; copy < pixels; copy++)
            {
                // Angles are evenly spaced from a random turn and each is nudged by up to 0.3
                // radians, so the burst is round but not regular.
                float a = turn + copy * Mathf.PI * 2f / pixels + Random.Range(-0.3f, 0.3f);
                float reach = r + Random.Range(0.12f, 0.3f);
                Pixel(at, at + new Vector3(Mathf.Cos(a) * reach, Mathf.Sin(a) * reach, 0f), ramp,
                    Random.Range(GunSeconds * 0.8f, GunSeconds * 1.2f), OutCubicEase);
            }
        }

        private void ZapAt(Vector3 at)
        {
            // One pixel's world size; ray pixels start one and two pixel widths out from the
            // centre.
            float cell = dot / 16f;
            Pixel(at, at, ZapRamp, ZapSeconds * 0.82f, Linear);
            // A quarter turn of random start is enough, because the four rays repeat every quarter
            // turn.
            float turn = Random.Range(0f, Mathf.PI / 2f);
            for (int ray = 0; ray < ZapRays; ray++)
            {
                float a = turn + ray * Mathf.PI * 2f / ZapRays + Random.Range(-0.25f, 0.25f);
                var direction = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                // Both pixels of a ray share one reach, so they move out together as a short line
                // segment.
                float reach = Random.Range(0.2f, 0.4f * 0.8f);
                for (int copy = 1; copy <= ZapRayPixels; copy++)
                {
                    Vector3 from = at + direction * (cell * copy);
                    Pixel(from, from + direction * reach, ZapRamp, Random.Range(ZapSeconds * 0.76f, ZapSeconds), OutCubicEase);
                }
            }
        }

        private void SearAt(Vector3 at)
        {
            for (int copy = 0; copy < SearPixels; copy++)
            {
                Vector3 start = at + new Vector3(Random.Range(-0.1f, 0.1f), 0f, 0f);
                Vector3 end = start + new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0.25f, 0.45f), 0f);
                Pixel(start, end, SearRamp, SearSeconds * Random.Range(0.66f, 1f), OutCubicEase);
            }
        }

        /// <summary>
        /// Does nothing until a FieldPixels instance is current. The integer Random.Range excludes
        /// its upper bound, so 4 to 6 sprays are thrown, with the vertical speed flattened to 0.7
        /// of the horizontal.
        /// </summary>
        private void DirtAt(Vector3 at)
        {
            var field = FieldPixels.Current;
            if (field == null) return;
            int sprays = Random.Range(4, 7);
            for (int copy = 0; copy < sprays; copy++)
            {
                float turn = Random.Range(0f, Mathf.PI * 2f);
                float reach = Random.Range(0.9f, 2.2f);
                field.Bounce(at, new Vector2(Mathf.Cos(turn) * reach, Mathf.Sin(turn) * reach * 0.7f),
                             0.08f, Random.Range(3.3f, 5f), Random.Range(0.8f, 1.3f), DirtRamp);
            }
        }

        private void SparkAt(Vector3 at)
        {
            Pixel(at, at, SparkRamp, SparkSeconds * Random.Range(0.7f, 1f), Linear);
        }

        private void TrailAt(Vector3 at)
        {
            Pixel(at, at, TrailRamp, TrailSeconds * Random.Range(0.78f, 1f), Linear);
        }

        /// <summary>
        /// Five pixels stacked on the point that stay in place and flicker through HopJitter
        /// offsets at FlickersPerSecond.
        /// </summary>
        public void HopAt(Vector2 at)
        {
            for (int copy = 0; copy < HopPixels; copy++)
                Pixel(at, at, HopRamp, HopSeconds * Random.Range(0.73f, 1f), Linear, 0f, HopJitter);
        }

        /// <summary>
        /// Sixteen pixels spaced around a ring of the given radius, each moving outward by 0.3 to
        /// 0.55 units.
        /// </summary>
        public void StampAt(Vector2 at, float radius)
        {
            for (int copy = 0; copy < StampPixels; copy++)
            {
                var direction = BuildFx.RingDirection(copy, StampPixels, Random.Range(-0.1f, 0.1f));
                Pixel(at + direction * radius, at + direction * (radius + Random.Range(0.3f, 0.55f)),
                      StampRamp, StampSeconds * Random.Range(0.7f, 1f), OutCubicEase);
            }
        }

        /// <summary>
        /// The rays start 0.4 to 1 unit out. Every third ray (copy % 3 == 0, 80 of 240) stops at
        /// 0.45 to 0.7 of radius and the others go to 0.85 to 1.05 of it. Afterwards 24 jittering
        /// flash pixels sit at the centre for about half the ray lifetime.
        /// </summary>
        public void NovaAt(Vector2 at, float radius)
        {
            for (int copy = 0; copy < NovaPixels; copy++)
            {
                var direction = BuildFx.RingDirection(copy, NovaPixels, Random.Range(-0.05f, 0.05f));
                float from = Random.Range(0.4f, 1f);
                bool longOne = copy % 3 == 0;
                float reach = longOne ? Random.Range(radius * 0.45f, radius * 0.7f)
                                      : Random.Range(radius * 0.85f, radius * 1.05f);
                Pixel(at + direction * from, at + direction * reach, NovaRamp,
                      Random.Range(NovaSeconds * 0.8f, NovaSeconds), OutCubicEase);
            }
            for (int flash = 0; flash < NovaFlashPixels; flash++)
                Pixel(at, at, NovaRamp, Random.Range(NovaSeconds * 0.4f, NovaSeconds * 0.6f), Linear, 0f, 0.6f);
        }

        /// <summary>
        /// A single grey fragment placed just inside the radius and moving outward by 0.2 to 0.4
        /// units; the random full-turn value is passed to BuildFx.RingDirection as its offset.
        /// </summary>
        public void CrumbleAt(Vector2 at, float radius)
        {
            var direction = BuildFx.RingDirection(0, 1, Random.Range(0f, Mathf.PI * 2f));
            float from = radius * Random.Range(0.7f, 0.95f);
            Pixel(at + direction * from, at + direction * (from + Random.Range(0.2f, 0.4f)),
                  StampRamp, Random.Range(0.32f, 0.5f), OutCubicEase);
        }

        private void Pixel(Vector3 from, Vector3 to, Color[] ramp, float seconds,
                           System.Func<float, float> ease, float arc = 0f, float jitter = 0f)
        {
            // Reused cells carry old values, so every field that Step and LateUpdate read is set
            // again here, including t and lastFlicker.
            var cell = free.Count > 0 ? free.Pop() : new Cell();
            cell.from = from; cell.to = to; cell.arc = arc; cell.ramp = ramp;
            cell.jitter = jitter;
            // Number of jitter slots over the lifetime, at least one; 0.4 seconds at 15 per second
            // gives 6.
            cell.flickers = Mathf.Max(1, Mathf.RoundToInt(seconds * FlickersPerSecond));
            // -1 never matches a real slot, so the first Step always draws a jitter offset.
            cell.lastFlicker = -1;
            cell.t = 0f;
            // The floor keeps the division in LateUpdate away from zero when seconds is zero or
            // negative.
            cell.seconds = Mathf.Max(0.0001f, seconds);
            cell.ease = ease ?? OutCubicEase;
            flying.Add(cell);
        }

        private void LateUpdate()
        {
            // The step is capped at 0.05 seconds, so one long frame advances effects by at most
            // that much instead of ending most of them at once.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            var cells = Cells();
            cells.Clear();
            int write = 0;
            // Compacts the list in place: survivors are copied down to write in their original
            // order, and the tail is cut after the loop.
            for (int i = 0; i < flying.Count; i++)
            {
                var cell = flying[i];
                cell.t += dt;
                float k = Mathf.Clamp01(cell.t / cell.seconds);
                cell.Step(cell.ease(k));
                // A finished cell is stepped once more but not drawn on its last frame, then
                // handed back to the pool.
                if (k >= 1f)
                {
                    free.Push(cell);
                    continue;
                }
                cells.Quad(cell.at, cell.colour, 1);
                flying[write++] = cell;
            }
            flying.RemoveRange(write, flying.Count - write);
            // The mesh is cleared and rebuilt every frame, so with nothing flying an empty mesh is
            // applied.
            cells.Apply();
        }

        /// <summary>
        /// Created on first use as a child mesh with pixel size dot / 16, the same unit ZapAt uses,
        /// at z -0.6.
        /// </summary>
        private PixelMesh Cells()
        {
            if (cells != null) return cells;
            cells = PixelMesh.Create(transform, "KillFxCells", 11, dot / 16f, z: -0.6f);
            return cells;
        }
    }
}
