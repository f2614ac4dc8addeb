using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>Draws <see cref="SkillTreeRift"/> — the violet region where the skill tree lives.
    ///
    /// The texture is generated on the CPU: a signed distance field of the rift's outline, a
    /// dithered void ramp, twinkling stars and swaying seed plates. It is redrawn only when the
    /// 12 Hz frame key changes.
    ///
    /// Arriving is the opening: a crack runs along the spine, the rift splits into pieces that
    /// shrink away piece by piece, and the still image dissolves in behind them. Ripples are
    /// hexagonal rings that splash out from where a node landed and jolt the plates they pass.</summary>
    public sealed class SkillTreeRiftView : MonoBehaviour
    {
        // ---- opening timings ----
        public const float OpeningFrame = 1f / 30f;
        /// <summary>
        /// The opening in seconds: the crack grows from 0.5 to 0.9, and pieces part from 1.2 to 2.5
        /// along the spine, plus up to 0.25 for distance off it.
        /// </summary>
        public const float CrackAt = 0.5f;
        public const float CrackRun = 0.4f;
        public const float ZipAt = 1.2f;
        public const float ZipRun = 1.3f;
        /// <summary>
        /// Widen is used twice. It is the off-spine delay, and it is the shrink step, where scale
        /// 1/(1 - 0.25·round) leaves 1, 3/4, 1/2 and 1/4 of a piece.
        /// </summary>
        public const float Widen = 0.25f;
        public const float ShrinkSeconds = 0.26f;
        public const float JoltSeconds = 0.35f;
        public const float JoltPixels = 5f;
        public const float NodeGap = 0.3f;
        public const float PriceAfter = 0.45f;

        // Fully transparent, so the sea behind the canvas shows through.
        static readonly Color32 SeaClear = new(0, 0, 0, 0);

        // The opening's colours, all in the violet family.
        static readonly Color32 CrackWhite = new(255, 255, 255, 255);
        static readonly Color32 CrackRim = new(150, 90, 235, 255);
        static readonly Color32 CrackBright = new(240, 200, 255, 255);
        static readonly Color32 CrackDark = new(12, 6, 30, 255);
        static readonly Color32[] ShrinkTones = {
            new(200, 226, 250, 255), new(150, 150, 235, 255), new(150, 90, 235, 255), new(70, 50, 170, 255),
        };

        // The push a ring gives a plate on each key after it reaches it.
        static readonly int[] PlateJolt = { 4, 4, 3, 2, 1 };

        public const int RippleFramesPerKey = 2;
        public const float RippleKeySeconds = 1f / 15f;

        /// <summary>How many keys a ripple's ring travels outward before it stops.</summary>
        public const int RingKeys = 17;

        /// <summary>
        /// A ring's radius at key k is 20 + 8k, so key 16 reaches 148.
        /// </summary>
        public const int RingStart = 20;
        public const int RingStep = 8;

        static readonly Color32 RippleWhite = new(255, 255, 255, 255);
        static readonly Color32 RippleBright = new(240, 200, 255, 255);
        static readonly Color32 RippleRim = new(150, 90, 235, 255);

        static readonly Color32 Violet = new(70, 50, 170, 255);
        static readonly Color32 Lit = new(200, 226, 250, 255);

        static readonly Color32[] VoidStops = {
            new(18, 22, 62, 255), new(20, 10, 48, 255), new(12, 6, 30, 255), new(7, 3, 18, 255),
        };

        static readonly Color32[] StarTones = {
            new(255, 255, 255, 255), new(190, 150, 255, 255), new(110, 240, 255, 255), new(86, 58, 150, 255),
        };

        /// <summary>Per seed: 2 for the key a ring reaches it, 1 for the key after, else 0.</summary>
        byte[] plateHot;

        /// <summary>
        /// Shared by every view, like the field, and built once by RippleBuild.
        /// </summary>
        static int[] rimSd;
        static Vector2[] plateCentre;

        /// <summary>
        /// These must match SkillTreeRift.GridW and GridH, because the rect built from those maps
        /// onto this texture pixel for pixel.
        /// </summary>
        const int W = 668, H = 232;

        /// <summary>Upper bound on seed plates in the rift.</summary>
        const int SeedCount = 420;

        /// <summary>Upper bound on stars, so the twinkle stays a constant share of the frame.</summary>
        const int StarCount = 520;

        /// <summary>Clamp of the signed distance field, in pixels.</summary>
        const int Reach = 56;

        /// <summary>
        /// Built once with fixed seeds and shared by all views, so every rift looks alike.
        /// </summary>
        static Field field;

        Texture2D tex;
        Color32[] buf;
        bool[] solid;
        byte[] tint;
        int[] dx;
        int[] dy;
        float[] fade;
        float[] sink;

        /// <summary>
        /// -1 here, in rippleStep and in drawn means nothing is drawn yet, so the next Update
        /// repaints.
        /// </summary>
        int openStep = -1;
        readonly List<(Vector2 Centre, float Start)> ripples = new();
        int rippleStep = -1;
        int drawn = -1;

        /// <summary>
        /// 3.05 s is when the last piece can finish shrinking: the latest parting is 1.2 + 1.3 +
        /// 0.25 + 0.04 = 2.79, plus 0.26. Each node lands 0.3 s after the one before.
        /// </summary>
        public static float NodeArrivesAt(int k) => 3.05f + NodeGap * k;

        /// <summary>
        /// Half a second after the slot one more node would take. For 3 nodes: 3.05 + 0.9 + 0.5 =
        /// 4.45.
        /// </summary>
        public static float OpeningSeconds(int nodes) => NodeArrivesAt(nodes) + 0.5f;

        // ---- the opening ----

        Opening opening;
        float openT;

        public void BeginOpening()
        {
            if (field == null)
            {
                field = Make();
            }

            opening = BuildOpening(field);
            openT = 0;
            Paint(FrameAt(VisualClock.Now));
            // Set after painting, so the first Update at openT 0 does not paint the same step
            // again.
            openStep = 0;
        }

        /// <summary>Holds the opening at a chosen second.</summary>
        public void SetOpening(float seconds)
        {
            if (opening != null)
            {
                // openT moves only through here. Update never advances it.
                openT = seconds;
            }
        }

        /// <summary>Ends the opening and forces the next frame to repaint.</summary>
        public void EndOpening()
        {
            opening = null;
            // The next Update then paints a frame without the opening overlay.
            drawn = -1;
        }

        void OpeningUpdate()
        {
            // Steps are 1/30 s of opening time, while the background underneath still animates by
            // the visual clock.
            var beat = (int)(openT / OpeningFrame);

            // The opening repaints on whole steps only.
            if (beat == openStep)
            {
                return;
            }

            openStep = beat;
            Paint(FrameAt(VisualClock.Now));
        }

        static float Hash(int n) => Mathf.Repeat(Mathf.Sin((n * 12.9898f) + 4.1f) * 43758.5453f, 1);

        /// <summary>Per-pixel jitter in 0..1 for the dissolve and the ring keep.</summary>
        static float PixHash(int at) => (uint)((at * unchecked((int)0x9E3779B1u)) >> 16 & 255) / 255f;

        /// <summary>The spine's height at depth <paramref name="s"/> (0..1).</summary>
        static float SpineY(float s) => 6f + (34 * Mathf.Sin((s * 3.3f) + 0.2f)) - (52 * s);

        /// <summary>Splits the rift into pieces — the seeds' own band, and a 14px jittered lattice
        /// for the deep interior — and gives each piece the time it parts, from how far along the
        /// spine it sits and how far from the spine.</summary>
        static Opening BuildOpening(Field f)
        {
            var result = new Opening();
            const int pixelCount = W * H;
            int seedCount = f.seedSd.Length;
            var pieces = new int[W * H];
            result.piece = pieces;
            var edge = new int[W * H];

            for (int i = 0; i < pieces.Length; i++)
            {
                // -1 marks pixels in no piece. They keep the normal image throughout.
                pieces[i] = -1;
            }

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Despite its name, edge holds the signed distance flipped into texture rows.
                    edge[At(x, y)] = f.sdDown[(y * W) + x];
                }
            }

            // The seeds' own band first: each band pixel belongs to the seed it was painted for.
            for (int i = 0; i < f.band.Length; i++)
            {
                pieces[f.band[i]] = f.bandWho[i];
            }

            // The deep interior takes a 14x14 jittered lattice.
            int lx = 49, ly = 18;
            // The fixed seed makes the lattice and the jag below identical on every opening. The
            // jag continues from this generator, so extra draws here change it.
            var rng = new System.Random(94);
            var cx = new float[lx * ly];
            var cy = new float[lx * ly];
            for (int i = 0; i < lx * ly; i++)
            {
                // 49x18 cells of 14 px (686x252) cover the 668x232 texture. Each point jitters
                // only within its own cell.
                cx[i] = ((i % lx) + (float)rng.NextDouble()) * 14f;
                cy[i] = ((i / lx) + (float)rng.NextDouble()) * 14f;
            }

            for (int i = 0; i < pixelCount; i++)
            {
                // Only the deep interior takes lattice pieces. Band pixels already have a seed,
                // and outside the band anything under 40 lies at -26 or below.
                if (pieces[i] >= 0 || edge[i] < 40)
                {
                    continue;
                }

                int x = i % W, y = i / W;
                int cgX = x / 14, cgY = y / 14;
                int best = -1;
                float bd = float.MaxValue;
                // Because each point stays in its own cell, the 3x3 block around the pixel's cell
                // is searched for the nearest point.
                for (int gy = Mathf.Max(0, cgY - 1); gy <= Mathf.Min(ly - 1, cgY + 1); gy++)
                {
                    for (int gx = Mathf.Max(0, cgX - 1); gx <= Mathf.Min(lx - 1, cgX + 1); gx++)
                    {
                        int g = (gy * lx) + gx;
                        float ddx = cx[g] - x, ddy = cy[g] - y;
                        float d = (ddx * ddx) + (ddy * ddy);
                        if (d < bd)
                        {
                            bd = d;
                            best = g;
                        }
                    }
                }

                // Lattice ids follow the seed ids, so p < seedCount tells band pieces from lattice
                // ones.
                pieces[i] = seedCount + best;
            }

            int pieceCount = seedCount + lx * ly;

            // Centroid of each piece's own pixels, which the shrink scales about.
            var sum = new Vector2[pieceCount];
            var n = new int[pieceCount];
            var pix = new List<int>();
            for (int i = 0; i < pixelCount; i++)
            {
                int p = pieces[i];
                if (p < 0)
                {
                    continue;
                }

                pix.Add(i);
                sum[p] += new Vector2(i % W, i / W);
                n[p]++;
            }

            result.pix = pix.ToArray();
            result.pieceC = new Vector2[pieceCount];
            result.pieceT = new float[pieceCount];
            result.inner = new bool[pieceCount];
            result.whole = new bool[pieceCount];
            for (int p = 0; p < pieceCount; p++)
            {
                if (n[p] == 0)
                {
                    // A piece with no pixels never parts.
                    result.pieceT[p] = 1e9f;
                    continue;
                }

                var c = sum[p] / n[p];
                result.pieceC[p] = c;

                // Lattice pieces count as 44 deep, so they always shrink.
                var raw = p < seedCount ? f.seedSd[p] : 44f;
                float grain = Hash(p);

                // Deep pieces shrink away; pieces well outside the outline never part.
                result.inner[p] = raw >= 10;
                // -18 is the same cut Make uses to paint such seeds' band solid in the still
                // image. These pieces never move.
                result.whole[p] = raw <= -18;
                if (result.whole[p])
                {
                    result.pieceT[p] = 1e9f;
                    continue;
                }

                // The centroid's position along the spine and its distance from it, scaled by
                // the rift's half-height there.
                float tt = Mathf.Clamp01((c.x + 0.5f - SkillTreeRift.StartX) / SkillTreeRift.Length);
                // This redoes SkillTreeRift.Spine and HalfHeight in continuous t, with the row
                // mapped back to spine y. Change them together.
                float pyDown = SkillTreeRift.GridY + ((H - 1) - c.y) + 0.5f;
                float frac = Mathf.Max(0, (tt - 0.12f) / 0.88f);
                float amp = 1.5f + (60 * Mathf.Pow(Mathf.Sin(Mathf.PI * frac), 0.7f));
                // The floor of 8 keeps the thin ends from inflating the ratio, which is capped at
                // 1.4 half-heights.
                float offSpine = Mathf.Min(1.4f, Mathf.Abs(pyDown - SpineY(tt)) / Mathf.Max(amp, 8f));

                // A piece on the spine at t = 0.5 parts near 1.2 + 0.65 = 1.85 s.
                result.pieceT[p] = ZipAt + (ZipRun * tt) + (Widen * offSpine / 1.4f) + 0.04f * grain;
            }

            result.edge = new bool[pixelCount];
            foreach (int i in result.pix)
            {
                int p = pieces[i], x = i % W, y = i / W;
                int right = x < W - 1 ? pieces[i + 1] : -1;
                int up = y < H - 1 ? pieces[i + W] : -1;
                // Only borders between two band pieces or two lattice pieces count, so the seam
                // between band and lattice gets no rim.
                bool across = (right >= 0 && right != p && (right >= seedCount) == (p >= seedCount))
                   || (up >= 0 && up != p && (up >= seedCount) == (p >= seedCount));
                result.edge[i] = across;
            }

            // The spine's texture row at every column, with a random stepped jag for the crack.
            result.spineRow = new int[W];
            result.jag = new int[W];
            int jagT = 0, jagHold = 0;
            for (int x = 0; x < W; x++)
            {
                float tt = (x + 0.5f - SkillTreeRift.StartX) / SkillTreeRift.Length;
                // -1 marks columns off the spine's run, which starts 0.02 early.
                result.spineRow[x] = (tt is < -0.02f or > 1) ? -1
                    : (H - 1) - Mathf.RoundToInt(SpineY(Mathf.Clamp01(tt)) - SkillTreeRift.GridY - 0.5f);

                if (--jagHold <= 0)
                {
                    // Each jag level holds for 4 to 10 columns, then steps 1 or 2 rows either way,
                    // staying within ±3.
                    jagHold = 4 + rng.Next(7);
                    jagT = Mathf.Clamp(jagT + ((rng.Next(2) == 0 ? -1 : 1) * (1 + rng.Next(2))), -3, 3);
                }

                result.jag[x] = jagT;
            }

            return result;
        }

        /// <summary>Seeds whose piece has not parted yet are hidden; a seed that just parted
        /// leans inward for a moment.</summary>
        void OpeningSeeds(Field f)
        {
            var o = opening;
            for (int i = 0; i < f.seedSd.Length; i++)
            {
                float t = openT - o.pieceT[i];
                if (t < 0)
                {
                    // A fade of zero hides every plate pixel, since dither thresholds never fall
                    // below 1/32.
                    fade[i] = 0;
                    continue;
                }

                if (t < JoltSeconds)
                {
                    // The push along -inward starts at 5 px and falls to 0 over JoltSeconds.
                    float lean = 5 * (1 - (t / JoltSeconds));
                    dx[i] -= Mathf.RoundToInt(f.inward[i].x * lean);
                    dy[i] -= Mathf.RoundToInt(f.inward[i].y * lean);
                }
            }
        }

        /// <summary>Pieces not yet parted show the sea (with a white rim just before they go),
        /// inner pieces shrink away in four steps, and the still image dissolves back in; then
        /// the crack line is drawn.</summary>
        void OpeningPost(Field f)
        {
            var d = opening;
            float t = openT;
            for (int k = 0; k < d.pix.Length; k++)
            {
                int i = d.pix[k];
                int p = d.piece[i];
                float age = t - d.pieceT[p];

                if (age < 0)
                {
                    // Edge pixels flash white in the last 0.1 s before their piece parts. Whole
                    // pieces never flash, and everything else shows the sea.
                    buf[i] = d.edge[i] && !d.whole[p] && age > -0.1f ? CrackWhite : SeaClear;
                    continue;
                }

                // Inner pieces narrow about their own centroid, one tone per step.
                if (d.inner[p] && age < ShrinkSeconds)
                {
                    int x = i % W, y = i / W;
                    // Four steps over ShrinkSeconds, each with its own tone. A pixel stays
                    // coloured only if the point it scales out to still lies in the same piece.
                    int round = Mathf.Min(3, (int)(age / ShrinkSeconds * 4f));
                    float s = 1 / (1 - (Widen * round));
                    var pc = d.pieceC[p];
                    int sx = Mathf.RoundToInt(pc.x + ((x - pc.x) * s)), sy = Mathf.RoundToInt(pc.y + ((y - pc.y) * s));
                    if (sx >= 0 && sy >= 0 && sx < W && sy < H && d.piece[(sy * W) + sx] == p)
                    {
                        buf[i] = ShrinkTones[round];
                        continue;
                    }
                }

                // Dissolving pixels wash back in, each at its own jittered moment.
                if (age < 0.5f && !solid[i] && age < 0.5f * PixHash(i))
                {
                    // Until its jittered moment, 0 to 0.5 s after parting, a pixel shows only the
                    // still image. Stars and plates therefore come back pixel by pixel.
                    buf[i] = f.still[i];
                }
            }

            // Drawn last, so the crack lies above the pieces.
            CrackLine(d, t);
        }

        void CrackLine(Opening d, float t)
        {
            // 2.85 is just past the latest parting at 2.79 s. Put also drops crack pixels over
            // pieces that have parted.
            if (t < CrackAt || t > 2.85f)
            {
                return;
            }

            // The crack grows from the left end of the spine to the right.
            float eased = Mathf.Clamp01((t - CrackAt) / CrackRun);
            int left = Mathf.Max(0, 26);
            int right = Mathf.Min(W - 1, 636);
            // Linear over CrackRun: at t = 0.7 the crack is halfway, at column 331.
            int reach = Mathf.RoundToInt(Mathf.Lerp(left, right, eased));

            // While growing, the last 60px flicker by one row.
            bool moving = eased < 1;
            int frame = (int)(t / OpeningFrame);
            // Cycles -1, 0, +1 on successive 1/30 s steps.
            int flick = moving ? ((frame % 3) - 1) : 0;

            // The zip erases the line from the left once it starts.
            float zipX = t < ZipAt ? -1 : Mathf.Lerp(left, right, (t - ZipAt) / ZipRun);

            int frontRow = -1;
            for (int x = left; x <= reach; x++)
            {
                int baseRow = d.spineRow[x];
                if (baseRow < 0 || x < zipX)
                {
                    continue;
                }

                int row = baseRow + d.jag[x] + (moving && x > reach - 60 ? flick : 0);
                frontRow = row;
                bool tip = moving && x > reach - 10, bright = moving && x > reach - 50;
                Put(d, t, x, row, tip ? CrackWhite : bright ? CrackBright : CrackRim);
                // Row - 1 is one texture row lower and carries the dark shadow, or white at the
                // tip.
                Put(d, t, x, row - 1, tip ? CrackWhite : CrackDark);
            }

            if (!moving || frontRow < 0)
            {
                return;
            }

            // A small cross and a few sparks at the advancing tip.
            for (int i = -3; i <= 3; i++)
            {
                Put(d, t, reach + i, frontRow, CrackWhite);
                Put(d, t, reach, frontRow + i, CrackWhite);
            }

            for (int i = 0; i < 6; i++)
            {
                // Seeded by the step number, so redrawing a step gives the same sparks.
                float dx = Hash((frame * 7) + i), dy = Hash((frame * 13) + (i * 5));
                Put(d,
                    t,
                    reach - Mathf.RoundToInt(dx * 14),
                    frontRow + Mathf.RoundToInt((dy - 0.5f) * 14),
                    (i % 2) == 0 ? CrackWhite : CrackBright);
            }
        }

        /// <summary>A crack pixel, stamped only if this pixel's piece has not parted by then.</summary>
        void Put(Opening d, float t, int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= W || y >= H)
            {
                return;
            }

            int i = (y * W) + x;
            int p = d.piece[i];
            if (p >= 0 && t >= d.pieceT[p])
            {
                return;
            }

            buf[i] = c;
        }

        // ---- ripples ----

        /// <summary>Keys a ripple lives: the ring's travel plus the last plate's jolt.</summary>
        public static int RippleKeyCount => RingKeys + PlateJolt.Length;

        /// <summary>Hexagonal distance used by the rings.</summary>
        public static float HexMeasure(float dx, float dy) =>
            Mathf.Max(Mathf.Abs(dy) * 16f / 15f, Mathf.Abs(dx) + (0.5f * Mathf.Abs(dy)));

        /// <summary>The ring key that reaches a given hex measure.</summary>
        public static int RingKeyAt(float measure) =>
            Mathf.Max(0, Mathf.CeilToInt((measure - RingStart) / RingStep));

        static void RippleBuild()
        {
            if (field == null)
            {
                field = Make();
            }

            // field is built first because rimSd is copied from it.
            if (rimSd != null)
            {
                return;
            }

            var f = field;
            rimSd = new int[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Flipped into texture rows so it indexes like the frame buffer.
                    rimSd[At(x, y)] = f.sdDown[(y * W) + x];
                }
            }

            // Each seed's plate centre, from its painted pixels.
            int seedCount = f.seedSd.Length;
            var com = new Vector2[seedCount];
            var sn = new int[seedCount];
            for (int i = 0; i < f.px.Length; i++)
            {
                // Plate pixels are already in texture rows, so the centres need no flip.
                com[f.pWho[i]] += new Vector2(f.px[i], f.py[i]);
                sn[f.pWho[i]]++;
            }

            plateCentre = new Vector2[seedCount];
            for (int i = 0; i < seedCount; i++)
            {
                // (-1, -1) marks a seed with no plate. RippleSeeds skips it by x < 0.
                plateCentre[i] = sn[i] > 0
                    ? com[i] / sn[i]
                    : new Vector2(-1, -1);
            }
        }

        /// <summary>Tree-relative position to this rift's texture pixels.</summary>
        Vector2 ToTexture(Vector2 treePos)
        {
            var rt = (RectTransform)transform;
            // With the centred pivot Build leaves in place, this corner is texture pixel (0, 0).
            return treePos - (rt.anchoredPosition - (rt.sizeDelta * 0.5f));
        }

        /// <summary>Starts a splash where a node landed.</summary>
        public void Ripple(Vector2 treePos)
        {
            RippleBuild();
            ripples.Add((ToTexture(treePos), VisualClock.Now));
            // Forces a repaint even within the same clock frame.
            rippleStep = -1;
        }

        /// <summary>True when the rift's rim lies within reach straight above or below
        /// <paramref name="treePos"/>; gives the distance and the seconds until a ring from there
        /// would reach it.</summary>
        public bool RimAt(Vector2 treePos, out float distance, out float seconds)
        {
            RippleBuild();
            var at = ToTexture(treePos);
            distance = float.MaxValue;
            seconds = 0;

            for (int side = 0; side < 2; side++)
            {
                // The scan starts 16 px away, so a nearer rim is not found.
                for (float i = 16; i < 150; i++)
                {
                    int x = Mathf.FloorToInt(at.x);
                    int y = Mathf.FloorToInt(at.y + (side == 0 ? i : -i));
                    if (x < 0 || y < 0 || x >= W || y >= H)
                    {
                        break;
                    }

                    // An sd of zero or below lies on or outside the outline.
                    if (rimSd[(y * W) + x] <= 0)
                    {
                        distance = Mathf.Min(distance, i);
                        break;
                    }
                }
            }

            if (distance > 140)
            {
                return false;
            }

            // A rim 60 px away measures 64 and is reached on key 6, giving seconds = 8/15 ≈ 0.53.
            // Beyond about 138.75 px the key reaches RingKeys, and the ring stops before it gets
            // there.
            int key = RingKeyAt(HexMeasure(0, distance));
            seconds = (key + 2) * RippleKeySeconds;
            return key < RingKeys;
        }

        /// <summary>The key a ripple started at <paramref name="start"/> is at now.</summary>
        static int RippleKey(float start, float now) => PixelMotion.FrameAt(Mathf.Max(0, now - start)) / RippleFramesPerKey;

        /// <summary>Repaints only when the pixel clock's frame turns over.</summary>
        void RippleUpdate()
        {
            var now = VisualClock.Now;
            var frame = PixelMotion.FrameAt(now);
            if (frame == rippleStep)
            {
                return;
            }

            rippleStep = frame;
            Paint(FrameAt(now));
        }

        void OnDisable()
        {
            ripples.Clear();
            drawn = -1;
        }

        /// <summary>Drops finished ripples, then pushes each plate a ring has just reached and
        /// marks it hot for the two keys after.</summary>
        void RippleSeeds(Field f)
        {
            float now = VisualClock.Now;
            for (int i = ripples.Count - 1; i >= 0; i--)
            {
                // Drops ripples that start more than 1 s ahead of the clock, as well as finished
                // ones.
                if (now < ripples[i].Start - 1f || RippleKey(ripples[i].Start, now) >= RippleKeyCount)
                {
                    ripples.RemoveAt(i);
                }
            }

            int seedCount = f.seedSd.Length;
            if (plateHot == null)
            {
                plateHot = new byte[seedCount];
            }

            // Cleared on every paint, so a plate is hot only for the two keys right after a ring
            // passes it.
            Array.Clear(plateHot, 0, seedCount);
            for (int r = 0; r < ripples.Count; r++)
            {
                var centre = ripples[r].Centre;
                int key = RippleKey(ripples[r].Start, now);
                for (int s = 0; s < seedCount; s++)
                {
                    var pc = plateCentre[s];
                    if (pc.x < 0)
                    {
                        continue;
                    }

                    int ring = RingKeyAt(HexMeasure(pc.x - centre.x, pc.y - centre.y));
                    int lag = key - ring;
                    // Pushes of 4, 4, 3, 2 and 1 px along -inward on the keys after the ring
                    // arrives. Pushes from several ripples add up, while heat takes the larger
                    // value.
                    if (ring < RingKeys && lag >= 0 && lag < PlateJolt.Length)
                    {
                        dx[s] -= Mathf.RoundToInt(f.inward[s].x * PlateJolt[lag]);
                        dy[s] -= Mathf.RoundToInt(f.inward[s].y * PlateJolt[lag]);
                        if (lag < 2)
                        {
                            plateHot[s] = (byte)Mathf.Max(plateHot[s], 2 - lag);
                        }
                    }
                }
            }
        }

        /// <summary>One hexagonal ring of the given width, found row by row as one or two
        /// horizontal spans instead of walking the whole texture.</summary>
        void HexRing(Field f, Vector2 c, float r, float width, Color32 colour, float keep)
        {
            // Pixel centres with a hex measure in [r - width + 0.5, r + 0.5) belong to the ring.
            // Width 2 makes it two pixels thick.
            float outer = r + 0.5f, inner = r - width + 0.5f;
            int yLo = Mathf.Max(0, Mathf.FloorToInt(c.y - r - 2)),
                yHi = Mathf.Min(H - 1, Mathf.CeilToInt(c.y + r + 2));
            for (int y = yLo; y <= yHi; y++)
            {
                float am = Mathf.Abs(y + 0.5f - c.y);
                float vertical = am * 16f / 15f;
                // The flat top and bottom sit at 15/16 of the radius.
                if (vertical >= outer)
                {
                    continue;
                }

                float reachOut = outer - (0.5f * am);
                if (vertical >= inner)
                {
                    // Spans are padded one pixel each way, and HexRingSpan's exact test trims
                    // them.
                    HexRingSpan(f, c, y, Mathf.FloorToInt(c.x - reachOut) - 1, Mathf.CeilToInt(c.x + reachOut) + 1, outer, inner, (int)r, colour, keep);
                }
                else
                {
                    // Inside the ring's hole: a span on each side.
                    float reachIn = inner - (0.5f * am);
                    HexRingSpan(f, c, y, Mathf.FloorToInt(c.x - reachOut) - 1, Mathf.CeilToInt(c.x - reachIn) + 1, outer, inner, (int)r, colour, keep);
                    HexRingSpan(f, c, y, Mathf.FloorToInt(c.x + reachIn) - 1, Mathf.CeilToInt(c.x + reachOut) + 1, outer, inner, (int)r, colour, keep);
                }
            }
        }

        /// <summary>A horizontal run of a ring: only void pixels of the still image, and only a
        /// <paramref name="keep"/> share of them.</summary>
        void HexRingSpan(Field f, Vector2 c, int y, int fromX, int toX, float outer, float inner, int salt, Color32 colour, float keep)
        {
            for (int x = Mathf.Max(0, fromX); x <= Mathf.Min(W - 1, toX); x++)
            {
                float m = HexMeasure(x + 0.5f - c.x, y + 0.5f - c.y);
                if (m >= outer || m < inner)
                {
                    continue;
                }

                int k = (y * W) + x;
                // Only void pixels: solid ones and the clear sea are skipped.
                if (solid[k] || f.still[k].a == 0)
                {
                    continue;
                }

                // The radius salts the hash, so each key thins different pixels.
                if (keep < 1 && PixHash((k * 7) + salt) >= keep)
                {
                    continue;
                }

                buf[k] = colour;
            }
        }

        /// <summary>Draws every live ripple's ring, thinning it over its last keys, then lights
        /// the exposed edge of every hot plate.</summary>
        void RipplePost(Field f)
        {
            float now = VisualClock.Now;
            for (int i = 0; i < ripples.Count; i++)
            {
                int key = RippleKey(ripples[i].Start, now);
                if (key >= RingKeys)
                {
                    continue;
                }

                int d = RingStart + (RingStep * key);
                // Rings are full for keys 0 to 9, then keep 60% and then 30% of their pixels until
                // key 16.
                float keep = key < 10 ? 1f : key < 13 ? 0.6f : 0.3f;
                // Radii d - 2 and d, each 2 px wide, meet at d - 1.5, so the rim tone lies just
                // inside the bright one.
                HexRing(f, ripples[i].Centre, d - 2, 2, RippleRim, keep);
                HexRing(f, ripples[i].Centre, d, 2, RippleBright, keep);
            }

            bool any = false;
            foreach (byte h in plateHot)
            {
                if (h != 0)
                {
                    any = true;
                    break;
                }
            }

            if (!any)
            {
                return;
            }

            for (int k = 0; k < f.px.Length; k++)
            {
                int i = f.pWho[k];
                // Plates hidden by their fade stay unlit.
                if (plateHot[i] == 0 || fade[i] <= f.pBay[k])
                {
                    continue;
                }

                int mx = f.px[k] + dx[i], my = f.py[k] + dy[i];
                // The one-pixel margin keeps the four neighbour reads in bounds.
                if (mx < 1 || my < 1 || mx >= W - 1 || my >= H - 1)
                {
                    continue;
                }

                int j = (my * W) + mx;
                // Only plate pixels touching a non-solid neighbour light up.
                if (solid[j + 1] && solid[j - 1] && solid[j + W] && solid[j - W])
                {
                    continue;
                }

                buf[j] = plateHot[i] == 2 ? RippleWhite : RippleBright;
            }
        }

        // ---- per-rift construction ----

        /// <summary>Builds the rift view under <paramref name="content"/>. Null when the asset has
        /// no rift, so the caller builds nothing.</summary>
        public static SkillTreeRiftView Build(Transform content, SkillTreeAsset tree)
        {
            var rect = SkillTreeRift.RectIn(tree);
            if (!rect.HasValue)
            {
                return null;
            }

            var host = new GameObject("Rift", typeof(RectTransform), typeof(CanvasRenderer));
            host.transform.SetParent(content, false);
            var rt = (RectTransform)host.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = rect.Value.size;
            // sizeDelta is GridW x GridH, which must equal the texture's W x H.
            rt.anchoredPosition = rect.Value.center;

            var view = host.AddComponent<SkillTreeRiftView>();
            view.tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Rift",
            };
            var image = host.AddComponent<RawImage>();
            image.texture = view.tex;
            // The rift catches no pointer events.
            image.raycastTarget = false;
            // Painting here keeps the texture from staying blank until the first Update.
            view.Paint(0);
            return view;
        }

        void OnDestroy()
        {
            if (tex == null)
            {
                return;
            }

            // Destroy cannot be used outside play mode.
            if (Application.isPlaying)
            {
                Destroy(tex);
            }
            else
            {
                DestroyImmediate(tex);
            }
        }

        /// <summary>The 12 Hz frame key, looping every 240 frames.</summary>
        public static int FrameAt(float seconds)
        {
            int frames = 240;
            // 240 frames at 12 Hz is the 20 s loop. For example, 25 s gives frame 300, which wraps
            // to 60.
            return (int)Mathf.Repeat(Mathf.Floor(seconds * 12f), frames);
        }

        /// <summary>Redraws only when the frame key changes.</summary>
        void Update()
        {
            // The opening takes precedence over ripples, and ripples over the idle loop. Each
            // repaints on its own step.
            if (opening != null)
            {
                OpeningUpdate();
                return;
            }

            if (ripples.Count > 0)
            {
                RippleUpdate();
                return;
            }

            int frame = FrameAt(VisualClock.Now);
            if (frame != drawn)
            {
                Paint(frame);
            }
        }

        /// <summary>
        /// Maps a field row to texture row H - 1 - y. sdDown stays in field rows, while everything
        /// indexed into buf goes through this.
        /// </summary>
        static int At(int x, int yDown) => ((H - 1 - yDown) * W) + x;

        // ---- hidden field (built once) ----

        static Field Make()
        {
            // The outline, seeds, plates, phases and stars all draw from this one generator in
            // order. Adding or reordering a draw changes the whole rift.
            var rng = new System.Random(12);

            // Outline: top and bottom edges along the spine, jittered past the gap.
            const int steps = SkillTreeRift.Samples;
            var yTop = new float[steps + 1];
            var yBot = new float[steps + 1];
            var spX = new float[steps + 1];
            var spY = new float[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                var s = SkillTreeRift.Spine(i);
                float a = Mathf.Max(0, (((float)i / steps) - 0.12f) / 0.88f);
                float half = SkillTreeRift.HalfHeight(i);
                // Jitter grows from 0 at the thin start to 7 px once a reaches 0.25. It lands on
                // the top edge at odd samples and the bottom edge at even ones.
                float wob = 7f * Mathf.Min(1, a * 4);
                float jt = (float)((rng.NextDouble() * 2) - 1) * wob, jb = (float)((rng.NextDouble() * 2) - 1) * wob;
                spX[i] = s.x;
                spY[i] = s.y;
                yTop[i] = s.y - half + (jt * (i % 2));
                yBot[i] = s.y + half + (jb * ((i + 1) % 2));
            }

            // Inside = between the two edges at that x.
            var inside = new bool[W * H];
            for (int x = 0; x < W; x++)
            {
                float cx = x + 0.5f;
                if (cx < spX[0] || cx > spX[steps])
                {
                    continue;
                }

                // Spine x is linear in the sample index, so the segment follows from x alone.
                int seg = Mathf.Clamp((int)((cx - spX[0]) / (spX[steps] - spX[0]) * steps), 0, steps - 1);
                float u = (cx - spX[seg]) / Mathf.Max(0.001f, spX[seg + 1] - spX[seg]);
                float t0 = Mathf.Lerp(yTop[seg], yTop[seg + 1], u), t1 = Mathf.Lerp(yBot[seg], yBot[seg + 1], u);
                for (int y = 0; y < H; y++)
                {
                    // Field row y sits at spine y = -116 + y + 0.5.
                    float yy = SkillTreeRift.GridY + y + 0.5f;
                    if (yy >= t0 && yy <= t1)
                    {
                        inside[(y * W) + x] = true;
                    }
                }
            }

            var sd = Signed(inside);

            // The band around the outline, and seeds picked from it deterministically.
            var pool = new List<int>();
            for (int p = 0; p < W * H; p++)
            {
                // The band runs from sd -25 to 39.
                if (sd[p] > -26 && sd[p] < 40)
                {
                    pool.Add(p);
                }
            }

            var cand = pool.ToArray();
            // cand keeps band order for bandWho and band. Only the copy is shuffled.
            var picks = (int[])cand.Clone();
            int count = Mathf.Min(SeedCount, picks.Length);
            for (int i = 0; i < count; i++)
            {
                // A partial shuffle: the first count entries become a random pick of up to
                // SeedCount band pixels.
                int j = i + rng.Next(picks.Length - i);
                (picks[i], picks[j]) = (picks[j], picks[i]);
            }

            var seedX = new float[count];
            var seedY = new float[count];
            var seedSd = new float[count];
            for (int i = 0; i < count; i++)
            {
                seedX[i] = picks[i] % W;
                seedY[i] = picks[i] / W;
                seedSd[i] = sd[picks[i]];
            }

            // Seeds bucketed in 16px cells so each band pixel searches only nearby ones.
            int cols = 42, rows = 15;
            var cellsList = new List<int>[cols * rows];
            for (int i = 0; i < count; i++)
            {
                // 42x15 cells of 16 px cover 672x240, more than the texture.
                int c = ((int)seedY[i] / 16 * cols) + ((int)seedX[i] / 16);
                cellsList[c] ??= new List<int>();
                cellsList[c].Add(i);
            }

            var bandWho = new int[cand.Length];
            var stepBias = new float[cand.Length];
            for (int i = 0; i < cand.Length; i++)
            {
                int x = cand[i] % W, y = cand[i] / W;
                float bd1 = float.MaxValue, bd2 = float.MaxValue;
                int bw = -1;
                int cx = x / 16, cy = y / 16;
                for (int gy = Mathf.Max(0, cy - 3); gy <= Mathf.Min(rows - 1, cy + 3); gy++)
                {
                    for (int gx = Mathf.Max(0, cx - 3); gx <= Mathf.Min(cols - 1, cx + 3); gx++)
                    {
                        var cell = cellsList[(gy * cols) + gx];
                        if (cell != null)
                        {
                            foreach (int s in cell)
                            {
                                Consider(s);
                            }
                        }
                    }
                }

                // When the nearby cells hold fewer than two close seeds, search them all.
                const float reach = 3 * 16f;
                // The 7x7 block reaches at least 48 px in every direction. Two seeds found within
                // 48 px are therefore the true nearest pair; otherwise every seed is tested.
                if (bd2 > reach * reach)
                {
                    bd1 = bd2 = float.MaxValue;
                    bw = -1;
                    for (int s = 0; s < count; s++)
                    {
                        Consider(s);
                    }
                }

                bandWho[i] = bw;
                // The gap between the nearest and second-nearest seed is 0 on the border between
                // two seeds and grows toward the owner.
                stepBias[i] = Mathf.Sqrt(bd2) - Mathf.Sqrt(bd1);

                void Consider(int s)
                {
                    float ddx = seedX[s] - x, ddy = seedY[s] - y;
                    float dd = (ddx * ddx) + (ddy * ddy);
                    if (dd < bd1)
                    {
                        bd2 = bd1;
                        bd1 = dd;
                        bw = s;
                    }
                    else if (dd < bd2)
                    {
                        bd2 = dd;
                    }
                }
            }

            // Which seeds carry a plate; fewer the deeper they sit.
            var plated = new bool[count];
            for (int i = 0; i < count; i++)
            {
                // Plating is certain up to sd ≈ -0.9, has odds of 0.59 at sd 13, and stops near sd
                // 33.
                plated[i] = rng.NextDouble() < Mathf.Clamp01(1.15f - ((seedSd[i] + 6f) / 34f));
            }

            // The still layer: band pixels first, then the rest of the texture.
            var still = new Color32[W * H];
            var stillSolid = new bool[W * H];
            var inBand = new bool[W * H];
            var plateX = new List<int>();
            var plateY = new List<int>();
            var plateWho = new List<int>();
            var plateBay = new List<float>();
            var band = new int[cand.Length];
            for (int i = 0; i < cand.Length; i++)
            {
                int p = cand[i], x = p % W, y = p / W;
                int q = At(x, y);
                inBand[p] = true;
                band[i] = q;
                float owner = seedSd[bandWho[i]];
                // Owners at sd -18 or below leave their band solid and clear. BuildOpening makes
                // the same cut.
                if (owner <= -18)
                {
                    stillSolid[q] = true;
                    continue;
                }

                still[q] = VoidAt(sd[p], x, y);
                // Plates keep clear of cell borders by 0.6 px for owners at sd -14, up to 5.1 px
                // from sd 26, which leaves gaps between plates.
                float need = 0.6f + (4.5f * Mathf.Clamp01((owner + 14) / 40f));
                if (plated[bandWho[i]] && stepBias[i] > need)
                {
                    plateX.Add(x);
                    plateY.Add((H - 1) - y);
                    plateWho.Add(bandWho[i]);
                    plateBay.Add(BayerAt(x, y));
                }
            }

            for (int p = 0; p < W * H; p++)
            {
                if (inBand[p])
                {
                    continue;
                }

                int bq = At(p % W, p / W);
                // Outside the band sd is either 40 or more (deep void) or -26 or less (solid,
                // beyond the outline).
                if (sd[p] >= 40)
                {
                    still[bq] = VoidAt(sd[p], p % W, p / W);
                }
                else if (sd[p] <= 0)
                {
                    stillSolid[bq] = true;
                }
            }

            var px = plateX.ToArray();
            var py = plateY.ToArray();
            var pWho = plateWho.ToArray();
            var pBay = plateBay.ToArray();

            // Per seed: the direction toward the spine, sway phases, and whether it drifts loose.
            var inward = new Vector2[count];
            var phase = new float[count];
            var phase2 = new float[count];
            var loose = new bool[count];
            var speed = new int[count];
            for (int i = 0; i < count; i++)
            {
                float ox = seedX[i], oy = SkillTreeRift.GridY + seedY[i];
                int seg = Mathf.Clamp(Mathf.RoundToInt((ox - spX[0]) / (spX[steps] - spX[0]) * steps), 0, steps);
                // Nearest spine sample by x, with y flipped so inward points in texture rows.
                var toSpine = new Vector2(spX[seg] - ox, -(spY[seg] - oy));
                // A seed exactly on its sample gets no direction, so it never leans, drifts or
                // jolts.
                inward[i] = toSpine.sqrMagnitude > 1e-6f ? toSpine.normalized : Vector2.zero;
                phase[i] = (float)rng.NextDouble();
                phase2[i] = (float)rng.NextDouble();
                // Only deep seeds (sd > 12) can drift loose, about 60% of them.
                loose[i] = seedSd[i] > 12 && rng.NextDouble() < 0.6;
                speed[i] = 1 + rng.Next(2);
            }

            // Stars, scattered over the deep void.
            var starPool = new List<int>();
            for (int p = 0; p < W * H; p++)
            {
                if (sd[p] > 10)
                {
                    starPool.Add(At(p % W, p / W));
                }
            }

            int stars = Mathf.Min(StarCount, starPool.Count);
            var starAt = new int[stars];
            var starTone = new int[stars];
            var starFast = new int[stars];
            var starPhase = new float[stars];
            for (int i = 0; i < stars; i++)
            {
                int j = i + rng.Next(starPool.Count - i);
                (starPool[i], starPool[j]) = (starPool[j], starPool[i]);

                starAt[i] = starPool[i];
                starPhase[i] = (float)rng.NextDouble();
                starTone[i] = rng.Next(4);
                starFast[i] = 1 + rng.Next(3);
            }

            return new Field
            {
                still = still,
                solid0 = stillSolid,
                band = band,
                px = px,
                py = py,
                pWho = pWho,
                pBay = pBay,
                seedSd = seedSd,
                inward = inward,
                phase = phase,
                phase2 = phase2,
                loose = loose,
                speed = speed,
                starAt = starAt,
                starTone = starTone,
                starFast = starFast,
                starPhase = starPhase,
                sdDown = sd,
                bandWho = bandWho,
            };
        }

        /// <summary>Ordered 4x4 dither threshold.</summary>
        static float BayerAt(int x, int yDown) => Bayer[((yDown & 3) * 4) + (x & 3)] / 16f + (1f / 32);

        // Four tones across the void's depth, dithered between neighbours.
        static Color32 VoidAt(int sd, int x, int yDown)
        {
            int last = VoidStops.Length - 1;
            // t runs from 0 to 3 as sd goes from 4 to 48. At sd 26, t = 1.5, and the dither gives
            // half the pixels stop 2 and the rest stop 1.
            float t = Mathf.Clamp01((sd - 4f) / 44f) * last;
            int rung = Mathf.Min((int)t, last - 1);
            return VoidStops[Mathf.Clamp(rung + ((t - rung) > BayerAt(x, yDown) ? 1 : 0), 0, last)];
        }

        /// <summary>
        /// Signed chamfer distance to the outline, clamped to <see cref="Reach"/>: positive
        /// inside, negative outside.
        /// </summary>
        static int[] Signed(bool[] inside)
        {
            // Chessboard distance: the passes give diagonal neighbours the same cost of 1.
            var d0 = Pass(inside, true);
            var d1 = Pass(inside, false);
            var s = new int[W * H];
            for (int i = 0; i < s.Length; i++)
            {
                s[i] = inside[i] ? Mathf.Min(d0[i], Reach) : -Mathf.Min(d1[i], Reach);
            }

            return s;
        }

        /// <summary>Two raster passes of distance to the nearest pixel outside the
        /// <paramref name="forInside"/> region.</summary>
        static int[] Pass(bool[] inside, bool forInside)
        {
            var d = new int[W * H];

            for (int i = 0; i < d.Length; i++)
            {
                // 1048576 means not reached yet. Adding 1 to it cannot overflow.
                d[i] = inside[i] == forInside ? 1048576 : 0;
            }

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    int i = (y * W) + x;
                    if (d[i] == 0)
                    {
                        continue;
                    }

                    int m = Mathf.Min(Mathf.Min(Edge(x - 1, y), Edge(x, y - 1)),
                        Mathf.Min(Edge(x - 1, y - 1), Edge(x + 1, y - 1)));
                    d[i] = Mathf.Min(d[i], m + 1);
                }
            }

            for (int y = H - 1; y >= 0; y--)
            {
                for (int x = W - 1; x >= 0; x--)
                {
                    int i = (y * W) + x;
                    if (d[i] == 0)
                    {
                        continue;
                    }

                    int m = Mathf.Min(Mathf.Min(Edge(x + 1, y), Edge(x, y + 1)),
                        Mathf.Min(Edge(x + 1, y + 1), Edge(x - 1, y + 1)));
                    d[i] = Mathf.Min(d[i], m + 1);
                }
            }

            return d;

            int Edge(int x, int y)
            {
                if (x >= 0 && y >= 0 && x < W && y < H)
                {
                    return d[(y * W) + x];
                }

                // Beyond the texture counts as outside, so the border bounds the inside distance
                // but adds no outside source.
                return forInside ? 0 : 1048576;
            }
        }

        /// <summary>Draws one frame: still layer, stars, swaying plates with lit and shaded
        /// edges, then the opening and ripples on top.</summary>
        void Paint(int frame)
        {
            if (field == null)
            {
                field = Make();
            }

            var f = field;
            int frames = 240;
            float cycleT = (float)frame / frames;

            buf ??= new Color32[W * H];
            solid ??= new bool[W * H];
            tint ??= new byte[W * H];

            // Each frame restarts from the still copy, so nothing from the previous frame remains.
            Array.Copy(f.still, buf, buf.Length);
            Array.Copy(f.solid0, solid, solid.Length);
            Array.Clear(tint, 0, tint.Length);

            for (int i = 0; i < f.starAt.Length; i++)
            {
                // Whole-number speeds of 1 to 3 cycles per loop keep the twinkle seamless across
                // the 240-frame wrap.
                float glow = 0.5f + (0.5f * Mathf.Sin(2 * Mathf.PI * ((cycleT * f.starFast[i]) + f.starPhase[i])));
                // A star is off at glow 0.25 or below, dimmed to 55% up to 0.7, and full above.
                if (glow <= 0.25f)
                {
                    continue;
                }

                var colour = StarTones[f.starTone[i]];
                if (glow <= 0.7f)
                {
                    colour = new Color32((byte)(colour.r * 0.55f), (byte)(colour.g * 0.55f), (byte)(colour.b * 0.55f), 255);
                }

                buf[f.starAt[i]] = colour;
            }

            int seedCount = f.seedSd.Length;
            dx ??= new int[seedCount];
            dy ??= new int[seedCount];
            fade ??= new float[seedCount];
            sink ??= new float[seedCount];

            for (int i = 0; i < seedCount; i++)
            {
                // Sway is 0 at sd -8 and rises to 2.6 px from sd 22.
                float sway = Mathf.Clamp01((f.seedSd[i] + 8f) / 30f) * 2.6f;
                float wx = sway * Mathf.Sin(2 * Mathf.PI * ((cycleT * f.speed[i]) + f.phase[i]));
                float wy = sway * 0.8f * Mathf.Sin(2 * Mathf.PI * (cycleT + f.phase2[i]));
                float cycle = Mathf.Repeat(cycleT + f.phase[i], 1f);
                // Loose plates slide from -5.6 to +10.4 px along inward each loop. They fade in
                // over the first 18% and out over the last 30%, so the jump back at the wrap is
                // not seen.
                float drift = f.loose[i] ? (cycle - 0.35f) * 16f : 0f;
                dx[i] = Mathf.RoundToInt(wx + (f.inward[i].x * drift));
                dy[i] = Mathf.RoundToInt(-wy + (f.inward[i].y * drift));
                fade[i] = f.loose[i] ? Mathf.Clamp01(Mathf.Min(cycle / 0.18f, (1f - cycle) / 0.3f)) : 1f;
                // Alpha is at most 0.6 and rises with depth and with positive drift.
                sink[i] = Mathf.Clamp01((f.seedSd[i] + 10f + (Mathf.Max(drift, 0f) * 1.5f)) / 46f) * 0.6f;
            }

            // These run after the sway so they add to it, and before the plates are drawn so the
            // plates move.
            if (opening != null)
            {
                OpeningSeeds(f);
            }

            if (ripples.Count > 0)
            {
                RippleSeeds(f);
            }

            for (int k = 0; k < f.px.Length; k++)
            {
                int i = f.pWho[k];
                if (fade[i] <= f.pBay[k])
                {
                    continue;
                }

                int x = f.px[k] + dx[i], y = f.py[k] + dy[i];
                if (x < 0 || y < 0 || x >= W || y >= H)
                {
                    continue;
                }

                int j = (y * W) + x;
                byte a = (byte)(sink[i] * 255f);
                buf[j] = new Color32(Violet.r, Violet.g, Violet.b, a);
                solid[j] = true;
                tint[j] = a;
            }

            // Edges of the solid band: lit on the top and left, shaded on the bottom and right.
            foreach (int v in f.band)
            {
                if (!solid[v])
                {
                    continue;
                }

                int x = v % W, y = v / W;
                bool top = y >= H - 1 || solid[v + W];
                bool left = x <= 0 || solid[v - 1];
                float a = tint[v] / 255f;
                if (!top || !left)
                {
                    // Lit at 65% composited over the plate's violet at alpha a. With a = 0 this is
                    // Lit at alpha 0.65.
                    float alpha = 1f - (0.35f * (1f - a));
                    float va = a * 0.35f;
                    buf[v] = new Color32(
                        (byte)(((Violet.r * va) + (Lit.r * 0.65f)) / alpha),
                        (byte)(((Violet.g * va) + (Lit.g * 0.65f)) / alpha),
                        (byte)(((Violet.b * va) + (Lit.b * 0.65f)) / alpha),
                        (byte)(alpha * 255f));
                }
                else
                {
                    // Exposed top or left wins; only pixels covered above and to the left get
                    // shading.
                    bool bottom = y <= 0 || solid[v - W];
                    bool right = x >= W - 1 || solid[v + 1];
                    if (!(bottom && right))
                    {
                        // Black at 45% over the plate: alpha 0.45 + 0.55a.
                        float alpha = 1f - (0.55f * (1f - a));
                        float va = a * 0.55f;
                        buf[v] = new Color32(
                            (byte)(Violet.r * va / alpha),
                            (byte)(Violet.g * va / alpha),
                            (byte)(Violet.b * va / alpha),
                            (byte)(alpha * 255f));
                    }
                }
            }

            // Overlays go last so they cover the lit and shaded edges.
            if (opening != null)
            {
                OpeningPost(f);
            }

            if (ripples.Count > 0)
            {
                RipplePost(f);
            }

            tex.SetPixelData(buf, 0, 0);
            tex.Apply(false);
            drawn = frame;
        }

        /// <summary>Everything about the rift that never changes, built once.</summary>
        sealed class Field
        {
            public Color32[] still;
            public bool[] solid0;
            public int[] band;
            public int[] px, py;
            public int[] pWho;
            public float[] pBay;
            public float[] seedSd;
            public Vector2[] inward;
            public float[] phase, phase2;
            public bool[] loose;
            public int[] speed;
            public int[] starAt;
            public int[] starTone;
            public int[] starFast;
            public float[] starPhase;
            public int[] sdDown;
            public int[] bandWho;
        }

        /// <summary>The opening's pieces and crack line, built on arrival.</summary>
        sealed class Opening
        {
            public int[] piece;
            public int[] pix;
            public bool[] edge;
            public float[] pieceT;
            public Vector2[] pieceC;
            public bool[] inner;
            public bool[] whole;
            public int[] spineRow;
            public int[] jag;
        }

        /// <summary>
        /// Through BayerAt these become thresholds from 1/32 to 31/32, never 0 or 1. A fade of 0
        /// hides every plate pixel, and a fade of 1 shows them all.
        /// </summary>
        static readonly float[] Bayer =
        {
            0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5,
        };
    }
}
