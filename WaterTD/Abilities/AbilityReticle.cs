using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Abilities
{
    // The aiming marks for each ability, drawn as pixel art: Fireball's ring,
    // Lightning's ring and strikes, and Freeze's hexes and band.
    public class AbilityReticle : MonoBehaviour
    {
        public const float IceHalfWidth = 0.75f;  // the default, and where the hex is sized

        // The hex sprite's drawn size in world units; the hex is scaled to
        // HexRadius of it and grows with a wider wall.
        public const float HexUnits = 1.25f;
        public const float HexRadius = 0.6f;
        public const float IceFps = 4f;
        public const int CrystalCells = 32;

        // The size of one pixel-art cell, in world units.
        private const float GridCell = 0.0625f;
        // The centre cell of the cross and its four neighbours.
        private const int CrossCore = 5;

        // Fireball's ring, drawn through FireRingQuads from one FireRingLook.
        private FireRingQuads fireRingQuads;
        public const float HazeFrom = 0.35f;
        public static readonly Color FireCream = new Color32(0xFF, 0xF6, 0xD8, 0xFF);
        public static readonly Color FireYellow = new Color32(0xFF, 0xD7, 0x5A, 0xFF);
        public static readonly Color FireOrange = new Color32(0xFF, 0x8A, 0x2A, 0xFF);
        public static readonly Color FireRed = new Color32(0xC8, 0x34, 0x1E, 0xFF);
        public static readonly Color FireMaroon = new Color32(0x5A, 0x14, 0x12, 0xFF);

        // The tone indices of the fire ring, read through RingTone.
        public const int RingCream = 0;
        public const int RingYellow = 1;
        public const int RingOrange = 2;
        public const int RingRed = 3;
        public const int RingMaroon = 4;
        public const int RingTones = 5;
        // The haze reaches at most this many cells inside the ring; on a small
        // ring it is a share of the radius, so the fade tracks the size.
        public const float HazeBand = 32f;

        private PixelMesh band;
        private PixelMesh centreLine;
        private PixelMesh fireRing;
        private float iceHalf;
        private float seed;                            // desyncs the pulses
        public AbilityReticle() => iceHalf = IceHalfWidth;
        private readonly List<Vector2> seg = new List<Vector2>(2) { Vector2.zero, Vector2.zero };
        private readonly List<Vector2Int> scratch = new List<Vector2Int>();
        private readonly HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
        private readonly List<SpriteRenderer> cells = new List<SpriteRenderer>();
        private SpriteRenderer hexA;
        private SpriteRenderer hexB;
        private Sprite[] iceFrames;

        private static readonly Color Ice = new Color32(168, 230, 255, 255);
        private static readonly Color IceBright = new Color32(224, 246, 255, 255);
        private static readonly Color Cooling = new Color(0.6f, 0.6f, 0.65f, 1f);

        // Lightning's reach dashes and rim sparks.
        public const int ReachArcs = 48;
        public const float ReachTurn = 0.4f;
        public const int RimSparks = 3;
        public const int SparkPixels = 3;
        public const float SparkHz = 12f;
        private static readonly Rect Everywhere        // every cell of a ring's scan
            = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        private static readonly int[] Bayer4 =
            { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };     // Bayer4[y*4+x]

        // Lightning's tones: cream, pale and gold for the ring and cross, bronze
        // for the reach dashes, brown for the outline.
        public static readonly Color BoltCream = new Color32(0xFF, 0xF8, 0xE0, 0xFF);
        public static readonly Color BoltPale = new Color32(0xFF, 0xE0, 0x90, 0xFF);
        public static readonly Color BoltGold = new Color32(0xEE, 0xB4, 0x48, 0xFF);
        public static readonly Color BoltBronze = new Color32(0xB0, 0x74, 0x24, 0xFF);
        public static readonly Color BoltBrown = new Color32(0x5A, 0x34, 0x10, 0xFF);
        private static readonly ReplayRandom SparkDraws
            = new ReplayRandom();

        // The centre cross: a filled cell with four arms of two, and the
        // one-cell contour around it.
        private static readonly Vector2Int[] CrossCells
            = { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(-1, 0),
                new Vector2Int(0, 1), new Vector2Int(0, -1),
                new Vector2Int(2, 0), new Vector2Int(-2, 0),
                new Vector2Int(0, 2), new Vector2Int(0, -2) };
        private static readonly Vector2Int[] CrossEdge = ContourOf(CrossCells);

        // One fire ring's look, shared by the aim reticle and whoever draws the
        // same ring.
        public struct FireRingLook
        {
            public Vector2 centre;
            public float radius;
            // The shared visual clock plus the reticle's desync.
            public float t;
            // This frame's boost from the hot zone.
            public float hot;
            public bool ready;          // a cast is queued this frame
        }

        // Keeps the second end of a two-click cast within length of the first.
        public static Vector2 ClampEnd(Vector2 a, Vector2 b, float length)
        {
            Vector2 d = b - a;
            if (!(d.magnitude > length)) return b;
            return a + d.normalized * length;
        }

        public static AbilityReticle Create(Transform parent)
        {
            var go = new GameObject("AbilityReticle");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<AbilityReticle>();
            r.seed = Random.value * 100f;
            r.band = PixelMesh.Create(go.transform, "Band", 11, GridCell, null, -0.5f);
            r.centreLine = PixelMesh.Create(go.transform, "Centre", 11, GridCell, null, -0.52f);
            r.fireRing = PixelMesh.Create(go.transform, "FireRing", 11, GridCell, null, -0.5f);
            r.fireRingQuads = new FireRingQuads(go.transform, "FireRingQuads", 11, -0.5f);
            var lib = SpriteLibrary.Load();
            r.iceFrames = lib.ResolveFrames(SpriteKeys.Fx("reticle_ice"));
            r.hexA = r.Face("HexA");
            r.hexB = r.Face("HexB");
            for (int i = 0; i < CrystalCells; i++)
            {
                var cellGo = new GameObject("Cell");
                cellGo.transform.SetParent(go.transform, false);
                var sr = cellGo.AddComponent<SpriteRenderer>();
                sr.sprite = ProceduralSprites.Pixel();
                sr.sortingOrder = 12;
                sr.transform.localScale = Vector3.one * 2f;
                r.cells.Add(sr);
            }
            r.HideAll();
            return r;
        }

        private SpriteRenderer Face(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sortingOrder = 11;
            sr.enabled = false;
            return sr;
        }

        public void SetIceHalfWidth(float halfWidth) => iceHalf = Mathf.Max(0.1f, halfWidth);

        private void HideAll()
        {
            ClearAll();
            ApplyAll();
        }

        private void ClearAll()
        {
            fireRingQuads.Clear();
            band.Clear();
            centreLine.Clear();
            fireRing.Clear();
            hexA.enabled = hexB.enabled = false;
            foreach (var sr in cells) sr.enabled = false;
        }

        private void ApplyAll()
        {
            fireRingQuads.Apply();
            band.Apply();
            centreLine.Apply();
            fireRing.Apply();
        }

        public void Hide()
        {
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        // The 4x4 Bayer threshold at a cell, between 0 and 1.
        public static float Bayer(int x, int y)
            => (Bayer4[(((y % 4) + 4) % 4) * 4 + (((x % 4) + 4) % 4)] + 0.5f) / 16f;

        // The ring's bands by distance in cells from the centre: red on the
        // outer edge, then yellow, orange and red inward, cream inside; -1 past
        // the ring.
        public static int FireRingBand(float dp, float rr)
        {
            if (dp >= rr + 1f) return -1;
            if (dp >= rr) return RingRed;
            if (dp >= rr - 1f) return RingYellow;
            if (dp >= rr - 2f) return RingOrange;
            if (dp >= rr - 3f) return RingRed;
            return RingCream;
        }

        // The haze's dither threshold at a share dn of the haze band: zero up to
        // HazeFrom, growing quadratically past it, pulsing with time and raised
        // by the hot-zone boost.
        public static float HazeCover(float dn, float t, float hot)
        {
            float h = Mathf.Max(0f, (dn - HazeFrom) / (1f - HazeFrom));
            return (2f + Mathf.Sin(t * 5f) + hot * 2f) / 16f * h * h;
        }

        public static Color RingTone(int k) => k switch
        {
            RingRed => FireRed,
            RingOrange => FireOrange,
            RingYellow => FireYellow,
            RingCream => FireCream,
            _ => FireMaroon,
        };

        // The tone index (for RingTone) of one cell of the fire ring, or -1 for
        // none: the cross and its outline at the centre, the ring's bands, and
        // the dithered haze inside the ring.
        public static int FireRingTone(int i, int j, in FireRingLook p)
        {
            var c0 = PixelMesh.CellOf(p.centre, GridCell);
            int i2 = i - c0.x, j2 = j - c0.y;
            for (int k = 0; k < CrossCells.Length; k++)
                if (CrossCells[k].x == i2 && CrossCells[k].y == j2)
                    return k < CrossCore ? RingCream : RingOrange;
            for (int k = 0; k < CrossEdge.Length; k++)
                if (CrossEdge[k].x == i2 && CrossEdge[k].y == j2)
                    return RingMaroon;
            var centre = PixelMesh.CellCentre(c0, GridCell);
            float rr = Mathf.Max(6f, p.radius / GridCell);     // the ring, in cells
            float dp = (PixelMesh.CellCentre(new Vector2Int(i, j),
                                             GridCell) - centre).magnitude
                        / GridCell;
            switch (FireRingBand(dp, rr))
            {
                case RingYellow: return RingOrange;
                case RingOrange: return p.hot > 0.5f ? RingCream : RingYellow;
                case RingRed: return RingMaroon;
                case RingCream:
                    return Bayer(i, j) < HazeCover(HazeShare(dp, rr), p.t, p.hot)
                        ? RingRed : -1;
                default: return -1;
            }
        }

        // Whether a reach-rim cell at this angle falls on one of the ReachArcs
        // dashes, which turn with the clock.
        public static bool ReachDot(float angle, float t)
        {
            const float gap = 2f * Mathf.PI / ReachArcs;
            return Mathf.Repeat(angle + t * ReachTurn, gap) < gap / 3f;
        }

        // How far across the haze band a cell lies: HazeFrom at the band's inner
        // edge, 1 at the ring.
        public static float HazeShare(float dp, float rr)
        {
            float inner = HazeInner(rr);
            float band = rr - inner;
            if (band <= 0f) return 1f;
            return HazeFrom + (1f - HazeFrom) * (1f - (rr - dp) / band);
        }

        // Where the haze begins, in cells from the centre: at most HazeBand
        // inside the ring, and no nearer the centre than HazeFrom of the radius.
        public static float HazeInner(float rr) => Mathf.Max(rr * HazeFrom, rr - HazeBand);

        public static Rect FireRingRect(in FireRingLook p)
        {
            var c = PixelMesh.CellCentre(PixelMesh.CellOf(p.centre, GridCell),
                                         GridCell);
            float r = (Mathf.Max(6f, p.radius / GridCell) + 3f)
                      * GridCell;
            return Rect.MinMaxRect(c.x - r, c.y - r, c.x + r, c.y + r);
        }

        // The lightning ball's ring: the same bands as fire's, in gold, with the
        // reach dashes, the rim sparks and the centre cross.
        public static void BoltRing(PixelMesh m, Vector2 centre, float radius,
                                    float reach, float t, bool ready,
                                    List<Vector2Int> scratch)
        {
            float cell = m.Cell;
            var c0 = PixelMesh.CellOf(centre, cell);
            var c = PixelMesh.CellCentre(c0, cell);
            float rr = Mathf.Max(6f, radius / cell);
            Color warm = Tone(BoltGold, ready);
            Color pale = Tone(BoltPale, ready);
            Color brown = Tone(BoltBrown, ready);
            Color cream = Tone(BoltCream, ready);
            Color bronze = Tone(BoltBronze, ready);
            scratch.Clear();
            PixelMesh.Ring(c, (rr - 3f) * cell, (rr + 1f) * cell, cell, Everywhere, scratch);
            for (int k = 0; k < scratch.Count; k++)
            {
                var cc = scratch[k];
                float dp = (PixelMesh.CellCentre(cc, cell) - c).magnitude / cell;
                switch (FireRingBand(dp, rr))
                {
                    case RingYellow: m.Quad(m.Centre(cc), warm, 1); break;
                    case RingOrange: m.Quad(m.Centre(cc), pale, 1); break;
                    case RingRed: m.Quad(m.Centre(cc), brown, 1); break;
                }
            }
            // Past the radius, bronze dashes turn round the reach's rim (see
            // ReachDot); reach <= 0 shows none.
            if (reach > 0f)
            {
                float rim = Mathf.Max(rr + 4f, reach / cell);
                scratch.Clear();
                PixelMesh.Ring(c, (rim - 1f) * cell, rim * cell, cell, Everywhere, scratch);
                for (int k = 0; k < scratch.Count; k++)
                {
                    var off = PixelMesh.CellCentre(scratch[k], cell) - c;
                    if (ReachDot(Mathf.Atan2(off.y, off.x), t))
                        m.Quad(m.Centre(scratch[k]), bronze, 1);
                }
            }
            // The sparks leaping off the ring, redrawn SparkHz times a second
            // from a replayed random sequence.
            var rng = SparkDraws;
            rng.Begin(Mathf.FloorToInt(t * SparkHz));
            for (int arc = 0; arc < RimSparks; arc++)
            {
                float a = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var sp = c + dir * (rr * cell);
                for (int k = 0; k < SparkPixels; k++)
                {
                    sp += dir * (cell * 1.5f) + new Vector2((float)(rng.NextDouble() * 2.0 - 1.0),
                                                             (float)(rng.NextDouble() * 2.0 - 1.0))
                                                 * cell;
                    m.Quad(m.Centre(PixelMesh.CellOf(sp, cell)),
                           k == 0 ? cream : pale, 1);
                }
            }
            // The centre cross: a cream core, gold arm tips, brown outline.
            Cross(m, c0, cream, warm, brown);
        }

        // The empty cells bordering a pixel shape: each one cell out from the
        // shape along the four axes.
        private static Vector2Int[] ContourOf(Vector2Int[] cells)
        {
            var set = new HashSet<Vector2Int>(cells);
            var edge = new List<Vector2Int>();
            var seen = new HashSet<Vector2Int>();
            var offsets = new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
            foreach (var c in cells)
                foreach (var o in offsets)
                {
                    var n = c + o;
                    if (!set.Contains(n) && seen.Add(n)) edge.Add(n);
                }
            return edge.ToArray();
        }

        // Draws the cross on any mesh: the core cells in one colour, the arm
        // tips in another, and the contour around it.
        private static void Cross(PixelMesh m, Vector2Int c0, Color centre, Color tip,
                                  Color edge)
        {
            for (int i = 0; i < CrossCells.Length; i++)
                m.Quad(m.Centre(c0 + CrossCells[i]), i < CrossCore ? centre : tip, 1);
            for (int i = 0; i < CrossEdge.Length; i++)
                m.Quad(m.Centre(c0 + CrossEdge[i]), edge, 1);
        }

        // A colour as shown while the ability is ready, or greyed and faded
        // while it is not.
        private static Color Tone(Color c, bool ready, float alpha = 1f)
        {
            if (!ready) c = Color.Lerp(c, Cooling, 0.8f);
            c.a = (ready ? 1f : 0.5f) * alpha;
            return c;
        }

        public static Color ToneOf(Color c, bool ready) => Tone(c, ready);

        private void Place(SpriteRenderer sr, Sprite[] frames, float fps, Vector2 c,
                           float scale, Color col, float t)
        {
            if (frames == null || frames.Length == 0) return;
            int f = Mathf.FloorToInt(t * fps);
            sr.sprite = frames[((f % frames.Length) + frames.Length) % frames.Length];
            sr.transform.position = new Vector3(c.x, c.y, -0.5f);
            sr.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
            sr.color = col;
            sr.enabled = true;
        }

        private void Band(Vector2 a, Vector2 b, Color bandCol, Color lineCol)
        {
            seg[0] = a;
            seg[1] = b;
            scratch.Clear();
            seen.Clear();
            band.Clear();
            PixelMesh.Band(seg, 2, iceHalf, band.Cell, seen, scratch);
            for (int i = 0; i < scratch.Count; i++)
                band.Quad(band.Centre(scratch[i]), bandCol, 1);
            scratch.Clear();
            centreLine.Clear();
            PixelMesh.Line(a, b, centreLine.Cell, scratch);
            for (int i = 0; i < scratch.Count; i++)
                centreLine.Quad(centreLine.Centre(scratch[i]), lineCol, 1);
        }

        private void Cell(int i, Vector2 p, Color col, float scale = 2f)
        {
            var sr = cells[i];
            sr.enabled = true;
            sr.transform.position = new Vector3(p.x, p.y, -0.5f);
            sr.transform.localScale = Vector3.one * scale;
            sr.color = col;
        }

        private void DrawFreeze(Vector2 cursor, bool ready, Vector2? pendingA,
                                float length, float t)
        {
            // The hex grows with the capsule's half-width past the default, so
            // wide casts see a bigger silhouette.
            float hexSize = HexRadius * Mathf.Max(1f, iceHalf / IceHalfWidth) / HexUnits;
            if (pendingA == null)
            {
                Place(hexA, iceFrames, IceFps, cursor, hexSize, Tone(Color.white, ready), t);
                return;
            }
            Vector2 a = pendingA.Value, end = ClampEnd(a, cursor, length);
            Place(hexA, iceFrames, IceFps, a, hexSize, Tone(Color.white, ready), t);
            Place(hexB, iceFrames, IceFps, end, hexSize, Tone(Color.white, ready, 0.8f), t + 0.5f);
            Band(a, end, Tone(Ice, ready, 0.28f), Tone(IceBright, ready, 0.9f));
            float dist = Vector2.Distance(a, end);
            int cell = Mathf.Min(cells.Count, Mathf.FloorToInt(dist));
            for (int i = 0, k = 1; k <= cell && i < cells.Count; k++)
            {
                Vector2 p = Vector2.Lerp(a, end, k / (dist + 0.001f));
                float pulse = 0.6f + 0.4f * Mathf.Sin(t * 5f - k * 0.9f);
                Cell(i++, p, Tone(IceBright, ready, pulse), 2.5f);
            }
        }

        private void OnDestroy() => fireRingQuads?.Free();

        public static float RingReach(AbilityDefinition d)
        {
            // The reach ring: four blast radii, or 1.7 when clouds fan it.
            return d.radius * (d.cloud ? 1.7f : 4f);
        }

        // The icon's look, cast by cast, at the cursor or the queued origin — the
        // view's reticle call.
        public void Show(AbilityKind kind, Vector2 world, float radius, bool ready,
                         Vector2? pendingA, float length, float reach = -1f)
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            ClearAll();
            float now = VisualClock.Now + seed;
            switch (kind)
            {
                case AbilityKind.Fireball:
                    fireRingQuads.Add(new FireRingLook
                    {
                        centre = world, radius = radius, t = now,
                        hot = 0f, ready = ready
                    });
                    break;
                case AbilityKind.Lightning:
                    BoltRing(fireRing, world, radius,
                             reach < 0f ? radius * 4f : reach, now, ready, scratch);
                    break;
                case AbilityKind.TidalWall:
                    DrawFreeze(world, ready, pendingA, length, now);
                    break;
            }
            ApplyAll();
        }
    }

}
