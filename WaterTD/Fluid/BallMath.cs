using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

namespace WaterTD.Fluid
{
    /// <summary>
    /// Pure helpers for the enemies that arrive in droplets - testable with no Unity scene (MonoBehaviours stay thin).
    /// </summary>
    public static class BallMath
    {
        /// <summary>The number of ball size classes.</summary>
        public const int Sizes = 4;
        /// <summary>The biggest ball's size class.</summary>
        public const int Red = 1;
        /// <summary>The smallest.</summary>
        public const int Smallest = Sizes;
        /// <summary>The scale from a ball's weight and base health to its hp.</summary>
        public const float HpScale = 0.125f;

        /// <summary>Hue per class, ascending: [red, orange, yellow, green].</summary>
        public static readonly float[] Hue = { -0.020f, 0.110f, 0.300f, 0.530f };

        /// <summary>The hue the smallest class wears toward as it dies (violet).</summary>
        public const float HueDying = 0.74f;

        /// <summary>A class's hue as it wears: stepped toward the next class's hue, the smallest toward <see cref="HueDying"/>.</summary>
        public static float HueAt(int size, float worn)
        {
            // Sizes outside 1..4 are clamped, so c indexes Hue as 0..3.
            int c = Mathf.Clamp(size, Red, Smallest) - 1;
            float next = c + 1 < Sizes ? Hue[c + 1] : HueDying;   // the smallest dies violet
            return Mathf.Lerp(Hue[c], next, Mathf.Clamp01(worn));
        }

        /// <summary>The three colours a hue is painted in: dark edge ring, bright edge ring and fill.</summary>
        public static void Tones(float h, out Color dark, out Color light, out Color mid)
        {
            // The dark ring leans toward hue 0.70 by at most 0.05 and the light ring toward 0.15
            // by at most 0.03; the fill keeps the hue.
            dark = Dye(Toward(h, 0.70f, 0.05f), 0.75f, 0.50f);
            light = Dye(Toward(h, 0.15f, 0.03f), 0.38f, 1f);
            mid = Dye(h, 0.78f, 0.93f);
        }

        /// <summary>A colour at a hue, a saturation, and a value.</summary>
        public static Color Dye(float h, float s, float v)
        {
            // Per channel, a hue-saturation-value to RGB conversion: the offsets 0, 2/3 and 1/3
            // give red, green and blue, and s = 0 gives grey at v.
            float K(float o) { float c = h + o; return v * (1f + (Mathf.Clamp01(Mathf.Abs((c - Mathf.Floor(c)) * 6f - 3f) - 1f) - 1f) * s); }
            // Wraps the hue into 0..1 before K runs, so red's -0.020 and hues that Toward pushes
            // past 1 still land on the wheel.
            h -= Mathf.Floor(h);
            return new Color(K(0f), K(2f / 3f), K(1f / 3f), 1f);
        }

        /// <summary>Hue <paramref name="h"/> moved the short way round toward hue <paramref name="t"/> by at most <paramref name="amt"/>.</summary>
        public static float Toward(float h, float t, float amt)
        {
            float d = t - h;

            // Wraps the difference into -0.5..0.5 so the move takes the short way round: h 0.9
            // toward t 0.1 gives d = 0.2, not -0.8.
            d -= Mathf.Floor(d + .5f);
            // The result may leave 0..1; Dye wraps it.
            return h + Mathf.Sign(d) * Mathf.Min(Mathf.Abs(d), amt);
        }

        /// <summary>A ball's weight: 8, 4, 2 and 1 for classes 1..4; 1 below class 1.</summary>
        public static int Weight(int size) => size >= Red ? 16 >> size : 1;

        /// <summary>Radius scales as sqrt(weight), so mass scales with area.</summary>
        public static float RadiusScale(int size) => Mathf.Sqrt(Weight(size));

        /// <summary>A ball's hp at base health <paramref name="h"/>: its weight's share of its family's <see cref="FamilyTotal"/>.</summary>
        public static float Hp(int size, float h) => Weight(size) * h * HpScale;

        /// <summary>A whole family's health at base health <paramref name="h"/>.</summary>
        public static float FamilyTotal(float h) => 32f * h * HpScale;

        /// <summary>The rest spacing a water body is held at: found by bisection as the spacing at which a triangular grid's neighbour density falls to <paramref name="restDensity"/>.</summary>
        public static float PackedSpacing(float h, float restDensity)
        {
            // Density falls as spacing grows, so the answer lies between 0.05h and h. At spacing h
            // no neighbour is closer than h and the density is 0.
            float lo = 0.05f * h;
            float hi = h;

            // 40 halvings shrink the 0.95h bracket far below float precision.
            for (int i = 0; i < 40; i++)
            {
                float mid = 0.5f * (lo + hi);

                // Too dense means the spacing must grow. A rest density above the density at 0.05h
                // returns about 0.05h; one of 0 or less returns about h.
                if (HexDensity(h, mid) > restDensity) lo = mid; else hi = mid;
            }
            return 0.5f * (lo + hi);
        }

        /// <summary>The neighbour density at a point of a triangular grid of spacing <paramref name="s"/> for a kernel reaching <paramref name="h"/>, the point's own sample left out.</summary>
        static float HexDensity(float h, float s)
        {
            // Example: s = 0.4h gives reach 6. The margin covers each row's half-spacing shear,
            // which moves ox by up to reach × s / 2.
            int reach = (int)(1.6f * h / s) + 2;   // pairs out to bump range; rows sit a half-spacing to either side, rim included
            float neighbour = 0f;

            for (int i = -reach; i <= reach; i++)
                for (int j = -reach; j <= reach; j++)
                {
                    if (i == 0 && j == 0) continue;            // the origin's own sample
                    float ox = s * (i + 0.5f * j);
                    float oy = s * 0.8660254f * j;             // sin 60: the triangular packing's second-row rise
                    float d = Mathf.Sqrt(ox * ox + oy * oy);

                    // The weight is (1 - d/h)² inside h and zero at h and beyond, so the sum is
                    // finite for any spacing.
                    if (d < h) neighbour += (1f - d / h) * (1f - d / h);
                }
            return neighbour;
        }
    }

    /// <summary>
    /// Per cell of a material map, the nearest base texel's world centre, for aiming a pull or a landing at the base.
    /// </summary>
    public sealed class BasePull
    {
        /// <summary>The target cell size, world units.</summary>
        public const float TargetCell = 1f;

        /// <summary>A cell's world size: a whole number of texels, about one world unit unless a texel is larger.</summary>
        public float Cell { get; }
        /// <summary>The submap's world origin.</summary>
        public Vector2 Origin { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>True when the region holds any base texel at all.</summary>
        public bool HasBase { get; }

        /// <summary>Per cell, the nearest base texel's world centre.</summary>
        public Vector2[] Nearest
        {
            get;
        }

        /// <summary>Per cell, whether it holds a base texel itself.</summary>
        public bool[] IsBase { get; }

        public BasePull(byte[] material, int width, int height, Vector2 originWS, float texelSize, byte baseMaterial)
        {
            // Texels per cell side, so a cell is about one world unit: texel 0.25 gives 4 (cell
            // 1.0) and texel 0.3 gives 3 (cell 0.9). A texel of 1 or more gives 1, a cell of one
            // texel.
            int factor = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1f, texelSize) / texelSize));

            Cell = factor * texelSize;
            Origin = originWS;
            // Rounds up so the texels of a partial last row or column still get a cell.
            Width = Mathf.Max(1, (width + factor - 1) / factor);
            Height = Mathf.Max(1, (height + factor - 1) / factor);

            Nearest = new Vector2[Width * Height];
            bool[] has = new bool[Nearest.Length];

            for (int y = 0; y < height; y++)
            {
                int rowBase = y * width;

                for (int x = 0; x < width; x++)
                {
                    // material is read row-major and must hold at least width × height bytes.
                    if (material[rowBase + x] != baseMaterial) continue;

                    int i = y / factor * Width + x / factor;
                    Vector2 centre = originWS + new Vector2((x + 0.5f) * texelSize, (y + 0.5f) * texelSize);

                    // Keep the base texel nearest the cell's centre.
                    if (has[i] && (centre - Centre(i)).sqrMagnitude >= (Nearest[i] - Centre(i)).sqrMagnitude) continue;

                    Nearest[i] = centre;
                    has[i] = true;
                }
            }
            // Copied before the sweeps, so IsBase marks only cells with a base texel of their own
            // while has grows.
            IsBase = (bool[])has.Clone();

            for (int i = 0; i < has.Length; i++) if (has[i])
                {
                    HasBase = true;
                    break;
                }
            // Without any base texel every Nearest entry stays Vector2.zero, so HasBase is what
            // tells that apart from a real point.
            if (!HasBase) return;   // no base texel: nothing to spread

            // Two sweeps spread each cell's nearest base texel to its neighbours, diagonals included.
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    // Forward sweep: each cell takes from the neighbours before it in row-major
                    // order, which are already settled.
                    int i = y * Width + x;

                    if (x > 0) Take(i, i - 1, has);
                    if (y > 0)
                    {
                        Take(i, i - Width, has);
                        if (x > 0) Take(i, i - Width - 1, has);
                        if (x < Width - 1) Take(i, i - Width + 1, has);
                    }
                }
            // Backward sweep: carries candidates from the cells after each one, which the forward
            // sweep could not reach.
            for (int y = Height - 1; y >= 0; y--)
                for (int x = Width - 1; x >= 0; x--)
                {
                    int i = y * Width + x;

                    if (x < Width - 1) Take(i, i + 1, has);
                    if (y < Height - 1)
                    {
                        Take(i, i + Width, has);
                        if (x < Width - 1) Take(i, i + Width + 1, has);
                        if (x > 0) Take(i, i + Width - 1, has);
                    }
                }
        }

        Vector2 Centre(int i) => Origin + new Vector2((i % Width + 0.5f) * Cell, (i / Width + 0.5f) * Cell);
        void Take(int i, int j, bool[] has)
        {
            if (!has[j]) return;

            Vector2 centre = Centre(i);

            // A neighbour's candidate replaces the cell's own only when it is strictly closer to
            // this cell's centre. A cell with none takes any.
            if (!has[i] || (Nearest[j] - centre).sqrMagnitude < (Nearest[i] - centre).sqrMagnitude)
            {
                Nearest[i] = Nearest[j];
                has[i] = true;
            }
        }

        /// <summary>The nearest base texel's centre for the cell holding a world point, clamped to the map.</summary>
        public Vector2 NearestAt(Vector2 world)
        {
            // Points off the map clamp to the edge cell.
            int cx = Mathf.Clamp(Mathf.FloorToInt((world.x - Origin.x) / Cell), 0, Width - 1);
            int cy = Mathf.Clamp(Mathf.FloorToInt((world.y - Origin.y) / Cell), 0, Height - 1);

            return Nearest[cy * Width + cx];
        }
    }

    /// <summary>
    /// The burn's clock: tick counts, parts of a tick, and the half-precision time a burn keeps.
    /// </summary>
    public static class BurnClock
    {
        /// <summary>The tick-count snap radius: a count this close to a whole number is that number.</summary>
        public const float Snap = 0.001f;

        /// <summary>The part scale: a share of a tick in 255ths.</summary>
        public const uint PartMask = 255u;

        /// <summary>A rate's tick count: <paramref name="seconds"/> of it, as ticks of <paramref name="every"/>, with the straggler snap. 0 when either is non-positive.</summary>
        public static float Ticks(float seconds, float every)
        {
            if (seconds <= 0f || every <= 0f) return 0f;

            float n = seconds / every;
            float r = Mathf.Round(n);

            // Example: 3 s at 0.1 s ticks gives n just off 30 in float, which snaps to 30. The
            // floor keeps any positive input from counting 0 ticks.
            return Mathf.Max(Mathf.Abs(n - r) < Snap ? r : n, Snap);
        }

        /// <summary>The whole damage a burn does: <paramref name="tick"/> times its tick count.</summary>
        public static float Damage(float tick, float seconds, float every) => tick * Ticks(seconds, every);

        /// <summary>A tick count rounded up to whole lumps.</summary>
        public static int Lumps(float t) => Mathf.CeilToInt(t);

        /// <summary>A tick count's fractional part in 255ths, never 0 for a fraction; 0 when the count is whole.</summary>
        public static uint PartOf(float t)
        {
            // t minus (its ceiling less one) is the fraction in (0, 1], with 1 for a whole count.
            // So t = 2.5 gives round(127.5) = 128, and t = 3 gives 255, which means 0.
            uint p = (uint)Mathf.Round((t - (Mathf.Ceil(t) - 1f)) * PartMask);

            // A fraction that rounds to 0 is raised to 1 so it is not read as whole. One that
            // rounds to 255 is treated as whole.
            return p < PartMask ? Math.Max(p, 1u) : 0u;
        }

        /// <summary>The share of the lump's last tick a part burns (0 = the whole tick).</summary>
        public static float LastShare(uint part) => part != 0u ? part / (float)PartMask : 1f;

        /// <summary>The ticks a (left, partly-burnt) lump is worth: its full ticks plus the share its part burns.</summary>
        public static float Worth(float left, uint part, float every) => Mathf.Ceil(left / every) - 1f + LastShare(part);

        /// <summary>A float round-tripped through IEEE-754 half precision, as the save codec stores it.</summary>
        public static float Half(float x) => Mathf.HalfToFloat(Mathf.FloatToHalf(x));

        /// <summary>A time in half precision, stepped by one half step where rounding moved it off <paramref name="lumps"/> ticks.</summary>
        public static float LeftKeeping(float left, float lumps, float every)
        {
            ushort bits = Mathf.FloatToHalf(left);
            float crush = Mathf.Ceil(Mathf.HalfToFloat(bits) / every);

            // Half rounding can carry the time across a tick edge, and one half step back the
            // other way restores the lump count. bits > 0 keeps the step from wrapping below zero.
            if (crush > lumps && bits > 0) bits--;
            else if (crush < lumps) bits++;

            return Mathf.HalfToFloat(bits);
        }

        /// <summary>A burn's starting time and part for <paramref name="seconds"/> of it in ticks of <paramref name="every"/>, offset by <paramref name="phase"/>.</summary>
        public static float Light(float seconds, float every, float phase, out uint part)
        {
            float ticks = BurnClock.Ticks(seconds, every);
            // Example: 2.5 s at 1 s ticks gives 2.5 ticks, 3 lumps and part 128; with phase 0 the
            // burn starts at 3 s left.
            float lit = Mathf.Ceil(ticks);

            part = PartOf(ticks);

            // Lump time counts back from the tick, not up to it.
            return LeftKeeping((lit - phase) * every, lit, every);
        }

        /// <summary>A carried burn topped up toward <paramref name="seconds"/>: a burn already worth as much keeps its time and part; otherwise it takes the top-up's part.</summary>
        public static float TopUp(float left, ref uint part, float seconds, float every)
        {
            float ticks = BurnClock.Ticks(seconds, every);

            // Snap absorbs float error so an equal burn is not topped up again.
            if (BurnClock.Worth(left, part, every) + BurnClock.Snap >= ticks) return left;

            // Only whole ticks are added: the time left grows by the lumps missing up to the
            // top-up's count.
            float topped = Mathf.Ceil(ticks);

            part = BurnClock.PartOf(ticks);

            // Lump time counts back from the tick, not up to it.
            return LeftKeeping(left + every * Mathf.Max(0f, topped - Mathf.Ceil(left / every)), topped, every);
        }

        /// <summary>One clocked burn step: counts <paramref name="left"/> down by <paramref name="dt"/> in half precision and returns <paramref name="tick"/>'s damage when a tick edge is crossed, the part's <see cref="LastShare"/> on the last one.</summary>
        public static float Step(ref float left, uint part, float tick, float every, float dt)
        {
            float start = left;

            // Each step rounds the time through half precision, the same rounding Half applies for
            // the save codec.
            left = Half(Mathf.Max(left - dt, 0f));

            // Damage lands only when the remaining lump count drops. A dt that crosses several
            // edges still pays a single tick.
            if (Mathf.Ceil(left / every) >= Mathf.Ceil(start / every)) return 0f;

            // The final edge, at zero, pays the part's share: part 128 pays about half a tick.
            return tick * (left <= 0f ? LastShare(part) : 1f);
        }
    }

    /// <summary>
    /// Chain targeting: each successive strike goes to the densest cell of water in reach of the last one struck (FluidSim.DensestCell, chained).
    /// </summary>
    public static class ChainTargeting
    {
        /// <summary>The hops' target points, in strike order: hop i is the densest cell in <paramref name="reach"/> of the point before it, skipping cells already drawn, stopping short when none reaches <paramref name="minCount"/>. <paramref name="counts"/> is the density grid, <paramref name="dims"/>, <paramref name="cell"/> and <paramref name="origin"/> its layout.</summary>
        public static List<Vector2> Hops(uint[] counts, Vector2Int dims, float cell, Vector2 origin, Vector2 start, float reach, int hops, uint minCount = 1u, Func<Vector2, bool> avoid = null)
        {
            List<Vector2> stops = new List<Vector2>();

            if (counts == null || hops <= 0) return stops;

            HashSet<int> drawn = new HashSet<int> { CellOf(start, dims, cell, origin) };   // each cell chains once, like the target's own cell: a burst doesn't bounce
            Vector2 at = start;

            for (int i = 0; i < hops; i++)
            {
                if (!FluidSim.DensestCell(counts, dims, cell, origin, at, reach, drawn, avoid, minCount, out Vector2 point, out uint took)) break;
                if (took < minCount) break;

                // Marking the hop's cell keeps later hops from landing on it again.
                drawn.Add(CellOf(point, dims, cell, origin));
                stops.Add(point);
                at = point;
            }
            return stops;
        }

        /// <summary>A point's row-major cell index, clamped to the grid.</summary>
        static int CellOf(Vector2 p, Vector2Int dims, float cell, Vector2 origin)
        {
            // Points off the grid clamp to an edge cell, so the start is always marked, even
            // outside the grid.
            int cx = Mathf.Clamp(Mathf.FloorToInt((p.x - origin.x) / cell), 0, dims.x - 1);

            return Mathf.Clamp(Mathf.FloorToInt((p.y - origin.y) / cell), 0, dims.y - 1) * dims.x + cx;
        }
    }

    /// <summary>
    /// A background rebuild on a fixed tick: poll the finished build once per period slot, apply it, and start the next one off-thread.
    /// </summary>
    /// <typeparam name="T">The finished build's value; null when there is nothing to apply.</typeparam>
    public sealed class FixedTickRebuild<T> where T : class
    {
        Task<T> running;
        int slot;

        /// <summary>Inline waits the poll took.</summary>
        public int Waits { get; private set; }
        /// <summary>The slowest inline wait, ms.</summary>
        public float MaxWaitMs { get; private set; }
        /// <summary>Builds started.</summary>
        public int Started { get; private set; }
        /// <summary>Builds applied.</summary>
        public int Applied { get; private set; }
        /// <summary>The latest and the slowest build's off-thread time, ms.</summary>
        public float LastBuildMs { get; private set; }
        public float MaxBuildMs { get; private set; }

        /// <summary>Poll once per <paramref name="period"/>-aligned slot: returns the finished build when the slot is new and there is one to apply, else null, and starts the next build <paramref name="next"/> hands back. <paramref name="simTime"/> is simulated time.</summary>
        public T Tick(float simTime, float period, Func<Func<T>> next)
        {
            // Slots count whole periods, and the 1e-4 absorbs float error: with period 1, time
            // 2.99995 gives slot 3. slot starts at 0, so the first poll acts once time reaches one
            // period; period must be positive.
            int now = (int)Math.Floor(simTime / period + 1e-4);

            // Repeat polls in one slot do nothing, and a jump over several slots acts once.
            if (now <= slot) return null;
            slot = now;

            T applied = null;

            if (running != null)
            {
                // The build is due this slot, so an unfinished one is waited for on the calling
                // thread and the wait is counted.
                if (!running.IsCompleted)
                {
                    Stopwatch sw = Stopwatch.StartNew();

                    // Faults are swallowed here so the IsFaulted branch below can log them.
                    try { running.Wait(); } catch (AggregateException) { /* faults are read below */ }

                    Waits++;
                    MaxWaitMs = Math.Max(MaxWaitMs, (float)sw.Elapsed.TotalMilliseconds);
                }
                // A faulted build is logged and dropped. A null result counts as nothing to apply.
                if (running.IsFaulted)
                {
                    Exception error = running.Exception?.GetBaseException();
                    if (error != null) UnityEngine.Debug.LogException(error);
                }
                else if (running.Result != null) { applied = running.Result; Applied++; }
                // Cleared before the next start so a result is never applied twice.
                running = null;
            }

            // The next build starts here.
            Func<T> work = next != null ? next() : null;

            // A null next, or a null work, leaves no build running until a later slot.
            if (work != null)
            {
                Started++;
                // The timing sits in finally so a build that throws is still timed.
                running = Task.Run(() =>
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    try { return work(); }
                    finally
                    {
                        float ms = (float)sw.Elapsed.TotalMilliseconds;
                        LastBuildMs = ms;
                        if (ms > MaxBuildMs) MaxBuildMs = ms;
                    }
                });
            }
            return applied;
        }

        /// <summary>Waits out an in-flight build.</summary>
        public void Dispose()
        {
            if (running == null) return;
            try { running.Wait(); } catch (AggregateException) { }
            running = null;
        }
    }

    /// <summary>
    /// Tunables for the fluid prototype. Everything that is a judgement call
    /// lives here so it can be compared and saved as an asset.
    /// The base sim plus the game's valley-gravity, arena, and enemy-model constants.
    /// </summary>
    [CreateAssetMenu(fileName = "FluidSettings", menuName = "WaterTD/Fluid Settings")]
    public class FluidSettings : ScriptableObject
    {
        [Tooltip("Uniform = one slope for the whole map, so the base has to " +
                 "sit at the downstream end. Basin = the same pull aimed at " +
                 "FluidSim.GravityPoint, so the base can sit anywhere.")]
        public GravityMode gravityMode;

        [Tooltip("Top speed down the slope, u/s; 0 = none (2026-10-12). Water " +
                 "slower than this speeds up under gravity as before; faster eases back at " +
                 "topSpeedEase. A level writes its rift speed (LevelAsset.mapSpeed, else " +
                 "riftSpeed, as played since 2026-10-25) here on its settings clone, so its " +
                 "stream keeps its width instead of thinning as it speeds up. Off while " +
                 "Reverse flips the slope.")]
        public float topSpeed;

        [Tooltip("Runway push cap, u/s^2 (2026-10-25, water pressure): the most a rift's " +
                 "runway may speed its water up each second along the runway, toward the map, " +
                 "as it drives it toward the pour's throw speed. Only the speed-up past " +
                 "standstill: a drop moving back up the runway (a Reverse, a fan) is stopped " +
                 "by the full drive as before, and so is a drop over the throw speed; the " +
                 "sideways part and water outside every runway keep the full drive too. A " +
                 "drop pours already at that speed, so a clear runway is unchanged; it is " +
                 "water held up behind a full mouth that the drive used to shove at ~45 u/s^2 " +
                 "(six times the throw speed a second), packing the mouth past rest. About " +
                 "twice the map's slope lets a backed-up runway still drain. 0 = no cap (the " +
                 "old drive, and the default here, so bare test fixtures keep their numbers; " +
                 "the game's asset sets 3.2).")]
        public float runwayAccel;

        [Tooltip("0 = pure river, 1 = the old straight pull. Raise it where a fork's " +
                 "longer branch should carry water too.")]
        [Range(0f, 1f)] public float riverStraightShare;

        [Header("Fluid (Clavet double density relaxation)")]
        [Tooltip("Also sets rest spacing (via spawnSpacingFactor). The game " +
                 "runs 0.45 since 2026-10-08 (0.32 before); stiffness and " +
                 "nearStiffness scale with it, x 0.45/0.32, to hold the " +
                 "relaxation against the drop's size.")]
        public float interactionRadius = 0.35f;
        public float restDensity = 3f;
        public float stiffness = 200f;
        public float nearStiffness = 2000f;

        [Tooltip("Share of the far pressure's pull the relaxation applies where " +
                 "water is under rest density: Clavet's built-in cohesion, what holds " +
                 "a thinning jet together as a strand. 1 = the method as written (the " +
                 "default, and the game's); 0 = no pull. A research lever (PT-39, " +
                 "2026-09-30).")]
        [Range(0f, 1f)] public float cohesion = 1f;

        [Tooltip("Relaxation share (2026-10-25, water pressure): the share of each " +
                 "pair's displacement a drop takes in the relaxation pass. Each drop " +
                 "gathers its own move from every neighbour, so Clavet's method as " +
                 "written is 1; the solver shipped at 0.5 from the first commit, half " +
                 "the push back toward rest density, so a jam packed far past rest and " +
                 "sprang back as a pulse. It scales only the move, not the pressure, so " +
                 "erosion's push and the Tesla's crowd read the same numbers for the " +
                 "same density. 0.5 = the old solver (the default here, so bare test " +
                 "fixtures keep their numbers; the game's asset sets 1).")]
        [Range(0.25f, 1f)] public float relaxationShare = 0.5f;

        public float viscositySigma = 0.5f;
        public float viscosityBeta = 0.3f;

        [Header("Perf toggle (2026-11-17, off pending Morgan)")]
        [Tooltip("Perf pass 2026-11, P4, idea #5: viscosity taken in the density walk, two " +
                 "neighbour walks a substep instead of three. The same damping on the predicted " +
                 "positions, so the water may move a shade differently. OFF in every asset until " +
                 "Morgan has judged it on film; a bench player flips it with -perfviscfused 1. " +
                 "Never on a balls run.")]
        public bool fusedViscosity;

        [Tooltip("Water's collision radius against terrain; ~half the rest " +
                 "spacing (0.098 at 0.45). Turret lengths no longer read it: " +
                 "FluidSim.HitRadius.")]
        public float particleRadius = 0.07f;

        [Header("Effect particles")]
        [Tooltip("Flame/wind die on terrain once they've left their birth bank. " +
                 "Off = pass through (playtest toggle).")]
        public bool effectTerrainKill = true;

        [Header("Enemy model")]
        [Tooltip("Per-particle HP at 1x. The level scales it: each opening carries an " +
                 "hpMultiplier. Turret damage is NOT scaled to match (2026-09-21) - tougher " +
                 "water is genuinely tougher, and a turret that cannot cut it does not cut it.")]
        public float particleHp = 2f;

        [Header("Hit motion (2026-09-21)")]
        [Tooltip("Burning water boils: acceleration in a random direction, every tick a " +
                 "droplet is alight. u/s^2.")]
        public float burnBoil = 6f;
        [Tooltip("The extra kick on the tick the burn's lump of damage lands, so the burn " +
                 "clock is visible in the motion. u/s.")]
        public float burnShudder = 0.6f;
        [Tooltip("A round shoves what it pierces, along the round's own travel. The cannon " +
                 "shot gets none of this: it already blasts. u/s.")]
        public float roundShove = 3f;
        [Tooltip("A round parts what it pierces: a push out from its line, full on the line " +
                 "and nothing at the rim, so it cuts a channel the flood closes behind it. u/s.")]
        public float roundPart = 3f;
        [FormerlySerializedAs("zapStiffen")]
        [Tooltip("A zap takes this fraction of the velocity away, on the hit and again every " +
                 "tick it is held. 0..1. Lightning's alone since 2026-11-14: no Tesla coil's " +
                 "hit slows the water.")]
        [Range(0f, 1f)] public float stiffen = 0.85f;
        [FormerlySerializedAs("zapHoldSeconds")]
        [Tooltip("How long after a zap the stiffen keeps being paid: the water seizes for a " +
                 "beat, then flows on. Seconds, out of the 0.5 s hurt timer.")]
        public float stiffenHoldSeconds = 0.2f;
        [FormerlySerializedAs("zapTwitch")]
        [Tooltip("The jitter a stiffened droplet twitches with while it is held. u/s.")]
        public float stiffenTwitch = 0.3f;
        [FormerlySerializedAs("laserPart")]
        [Tooltip("The laser parts the water: acceleration across the beam, away from its axis, " +
                 "so the flood opens around it. u/s^2.")]
        public float beamPart = 4f;

        /// <summary>The sim bounds' corners, centred on the origin.</summary>
        public Vector2 BoundsMin => -boundsSize * 0.5f;
        /// <summary>
        /// With the default 64 × 36 bounds the corners are (-32, -18) and (32, 18).
        /// </summary>
        public Vector2 BoundsMax => boundsSize * 0.5f;

        [Header("Capacity (applied on restart)")]
        public int maxParticles = 400000;

        [Tooltip("Slots allocated at start; the pool grows on demand up to " +
                 "maxParticles. 0 = all at once.")]
        public int initialParticles = 1048576;

        [Header("Time")]
        public float simHz = 60f;
        [Range(1, 8)] public int substeps = 3;

        [Header("Forces")]
        [Tooltip("Valley slope: +X points toward the base. In Basin mode only " +
                 "its magnitude is used.")]
        public Vector2 gravity = new Vector2(4.0f, 0f);

        [Tooltip("Basin: within this distance of the point the pull eases off " +
                 "to nothing, so water sitting on the drain is not yanked back " +
                 "and forth across it every substep.")]
        public float gravitySoftening = 1.0f;

        [Tooltip("How fast water over topSpeed eases back to it: the share of " +
                 "the excess shed each second is 1 - e^-ease. Only the downhill " +
                 "part of the velocity; sideways motion is free.")]
        public float topSpeedEase = 4.0f;

        [Header("River pull (2026-10-05)")]
        [Tooltip("Basin: pull each drop down the riverbed (its path distance to " +
                 "the base) instead of straight at the base's nearest point " +
                 "(RiverPull). Off = the straight pull, for comparing on the " +
                 "same level.")]
        public bool riverPull = true;

        [Tooltip("0 = the shortest route alone; 1 = the potential flow (the " +
                 "game since 2026-11-08)'s direction (2026-11-08): water " +
                 "splits over every branch from a rift to a base by how wide " +
                 "and short it is, instead of all of it going down the " +
                 "shortest. Dead water keeps the shortest route's direction.")]
        [Range(0f, 1f)] public float riverPotentialShare = 1f;

        [Tooltip("How many cells out from the river a wall cell takes the " +
                 "river's direction (the bank spill).")]
        public int riverSpillCells = 3;

        [Tooltip("Path distance to the base, world units, under which the " +
                 "pull aims at the real nearest base point.")]
        public float riverNearBase = 2f;

        [Tooltip("How far down a cell's direction its target sits, world units; " +
                 "well past gravitySoftening.")]
        public float riverTargetReach = 6f;

        [Tooltip("Sim seconds between rebuilds while the terrain erodes; a build " +
                 "lands on whole multiples of this.")]
        public float riverRebuildSeconds = 1.0f;

        [Header("World")]
        [Tooltip("Sim bounds, centered on the origin.")]
        public Vector2 boundsSize = new Vector2(64f, 36f);

        [Header("Spawning")]
        [Range(0.2f, 1f)] public float spawnSpacingFactor = 0.4f;

        [Header("Debug dots")]
        public float dotSize = 0.1f;
        public float speedMax = 10f;
        public Color colorSlow = new Color(0.12f, 0.35f, 0.75f);
        public Color colorFast = new Color(0.55f, 0.95f, 1f);
    }
}
