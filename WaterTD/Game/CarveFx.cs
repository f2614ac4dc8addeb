/*
 * Each Update drains the carve positions reported by the erosion pass into pending, lets KillFx
 * choose which of them to use with MaxPerFrame as its limit, and throws ChipsPerCarve chips at
 * each chosen carve. A chip's colour comes from a ramp picked by the carve's z, which is cast to a
 * material number. LateUpdate advances every flying chip, redraws the live ones into a single
 * PixelMesh, and pushes finished chips onto the free stack for ThrowChip to reuse. Attach has to
 * set erosion, because Update does nothing while it is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    /// Small chips of ground thrown where the erosion pass reports carves,
    /// drawn as pixel quads that arc out, settle darker and fade.
    public class CarveFx : MonoBehaviour
    {
        /// <summary>
        /// Passed as the limit to KillFx's sampling of one frame's drained carves.
        /// </summary>
        public const int MaxPerFrame = 12;

        /// Chips per drained carve.
        public const int ChipsPerCarve = 2;
        public const float ChipSeconds = 1.5f;
        public const float FlightSeconds = 0.3f;
        /// Chip size in pixels.
        public const float ChipPixels = 2f;
        private TerrainErosionGpu erosion;
        private PixelMesh chips;
        /// Exposed dirt's ramp, or null for the shared ramp. Set once at
        /// Attach.
        private Color[] dirtRamp;

        /// <summary>
        /// Buffer for one frame's drained carves; it is cleared before each drain and read only
        /// within that same Update.
        /// </summary>
        private readonly List<Vector3> pending = new List<Vector3>();
        /// <summary>
        /// Finished chips, which ThrowChip pops before it allocates a new one.
        /// </summary>
        private readonly Stack<Chip> free = new Stack<Chip>();

        public int Flying => flying.Count;

        /// <summary>
        /// Creates the mesh on first use and returns the same instance after that.
        /// </summary>
        private PixelMesh Chips()
        {
            if (chips != null) return chips;
            chips = PixelMesh.Create(transform, "CarveFxChips", 11, PixelMesh.ArtPixel, null, -0.6f);
            return chips;
        }

        private void LateUpdate()
        {
            // Caps the step at 0.05 s, so a long stalled frame moves chips forward by no more than
            // that.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            PixelMesh m = Chips();
            m.Clear();
            // Live chips are compacted in place: each survivor is copied to index write, which
            // never passes i.
            int write = 0;
            int w = Mathf.RoundToInt(ChipPixels);
            for (int i = 0; i < flying.Count; i++)
            {
                Chip c = flying[i];
                c.t += dt;
                float k = Mathf.Clamp01(c.t / ChipSeconds);
                c.Step(k);
                // An expired chip is recycled, so it is neither drawn nor kept.
                if (k >= 1f) { free.Push(c); continue; }
                m.Quad(c.at, c.shown, w);
                flying[write++] = c;
            }
            // Drops the stale tail; for example, 5 flying chips with 2 expiring leave write at 3,
            // and 2 entries are removed.
            flying.RemoveRange(write, flying.Count - write);
            m.Apply();
        }

        /// Creates the effect under parent, fed by erosion's carves.
        public static CarveFx Attach(Transform parent, TerrainErosionGpu erosion, Color[] wornDirt = null)
        {
            var go = new GameObject("CarveFx");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<CarveFx>();
            fx.erosion = erosion;
            fx.dirtRamp = wornDirt;
            return fx;
        }

        /// Chip colours for a terrain material.
        public static Color[] RampFor(int material)
        {
            switch (material)
            {
                case 2: return Stone;
                case 3: return Reinforced;
                case 5: return Ice;
                default: return Dirt;
            }
        }

        /// RampFor with dirt swapped for the worn copy when one is supplied.
        public static Color[] RampFor(int material, Color[] wornDirt)
        {
            Color[] ramp = RampFor(material);
            // Compares by reference, so the worn ramp replaces only the default Dirt case, and a
            // null or empty worn ramp leaves Dirt in place.
            return ramp == Dirt && wornDirt != null && wornDirt.Length > 0 ? wornDirt : ramp;
        }

        private void Update()
        {
            if (erosion == null) return;
            pending.Clear();
            erosion.DrainCarves(pending);
            int count = pending.Count;
            int take = KillFx.SampleCount(count, MaxPerFrame);
            for (int i = 0; i < take; i++)
            {
                int at = KillFx.SampleIndex(count, MaxPerFrame, i);
                ChipsAt(pending[at], RampFor((int)pending[at].z, dirtRamp));
            }
        }

        private void ChipsAt(Vector3 at, Color[] ramp)
        {
            for (int i = 0; i < ChipsPerCarve; i++)
            {
                // Picks a random direction and a distance between 0.12 and 0.3 from the carve.
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.12f, 0.3f);
                float lift = UnityEngine.Random.Range(0.1f, 0.25f);
                // The integer Random.Range excludes its maximum, so any entry of the ramp can be
                // picked; an empty ramp would throw here.
                Color color = ramp[UnityEngine.Random.Range(0, ramp.Length)];
                ThrowChip(at, at + (Vector3)off, color, ChipPixels, lift);
            }
        }

        private void ThrowChip(Vector3 from, Vector3 to, Color color, float size, float height)
        {
            Chip c = free.Count > 0 ? free.Pop() : new Chip();
            c.from = from;
            c.to = to;
            c.color = color;
            c.height = height;
            // The landed colour is the chip's colour moved 30% of the way toward black.
            c.settled = Color.Lerp(color, Color.black, 0.3f);
            c.t = 0f;
            flying.Add(c);
        }

        private static Color Hex(string h) => new Color32(
            byte.Parse(h.Substring(0, 2), NumberStyles.HexNumber),
            byte.Parse(h.Substring(2, 2), NumberStyles.HexNumber),
            byte.Parse(h.Substring(4, 2), NumberStyles.HexNumber), 255);

        private static readonly Color[] Dirt = { Hex("a9714a"), Hex("7d4e33"), Hex("573524") };
        private static readonly Color[] Stone = { Hex("615550"), Hex("85766f"), Hex("a8988f") };
        private static readonly Color[] Reinforced = { Hex("85766f"), Hex("a8988f"), Hex("ccbdb1") };
        private static readonly Color[] Ice = { Hex("cfeeff"), Hex("b6dff7"), Hex("9ccbec") };

        private sealed class Chip
        {
            public Vector3 from, to;
            public Color color, settled;
            public float height;
            public float t;
            /// Placed by Step from from/to/height/t.
            public Vector2 at;
            public Color shown;
            public void Step(float k)
            {
                float e = Mathf.Clamp01(k * 5f);
                // e reaches 1 at k = 0.2, which is 0.3 s of the 1.5 s life. The arc 4·h·e·(1−e) is
                // 0 at both ends and peaks at h when e = 0.5, so a lift of 0.2 rises 0.2 at its
                // highest point.
                Vector3 p = Vector3.Lerp(from, to, Ease.OutCubic(e)) + new Vector3(0, 4f * height * e * (1f - e));
                at = p;
                // The chip keeps its own colour in flight and switches to the darker settled
                // colour on landing; its alpha follows BuildFx.FadeTail over the whole life.
                Color c = e < 1f ? color : settled;
                shown = new Color(c.r, c.g, c.b, BuildFx.FadeTail(k));
            }
        }

        /// <summary>
        /// Live chips in throw order; ThrowChip appends to it and LateUpdate compacts it.
        /// </summary>
        private readonly List<Chip> flying = new List<Chip>();
    }
}
