using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    /// Splash marks painted on the base where the water lands on it: art pixels inside the
    /// base's box that fade out over MarkSeconds. Water stains blue, lava scorches orange, a
    /// swarm leaves each ball's own hue.
    public class BasePaint : MonoBehaviour
    {
        public enum Mark { Base, OrangeBase, Chaos }

        public const float MarkSeconds = 6f;
        public const float MarkAlpha = 0.6f;
        /// <summary>
        /// Cap on stored dots. Past it, the list becomes a ring and each new dot overwrites the
        /// oldest.
        /// </summary>
        public const int MaxMarks = 512;
        public const int SortingOrder = 4;

        public static BasePaint Live { get; private set; }

        static readonly Color Stain = new Color32(51, 94, 180, 255);
        static readonly Color Scorch = new Color32(168, 41, 15, 255);

        struct Dot { public Vector2 at; public Color color; public float age; }

        private readonly List<Dot> dots = new List<Dot>();
        private int oldest;
        private Vector2 min, max;
        private Mark mark;
        private PixelMesh pixels;

        public static BasePaint Attach(Transform parent, Vector2 min, Vector2 max, Mark mark)
        {
            var go = new GameObject("BasePaint");
            go.transform.SetParent(parent, false);
            var paint = go.AddComponent<BasePaint>();
            paint.min = min;
            paint.max = max;
            paint.mark = mark;
            paint.pixels = PixelMesh.Create(go.transform, "BasePaintPixels", SortingOrder, PixelMesh.ArtPixel);
            // Live points at the most recently attached paint.
            Live = paint;
            return paint;
        }

        /// One splash: a pixel for a small one, three for the rest; nothing off the base's box.
        public void Hit(Vector3 at, int size, float worn, bool small)
        {
            // The box edges count as inside.
            if (at.x < min.x || at.y < min.y || at.x > max.x || at.y > max.y) return;
            Color c = Stain;
            if (mark == Mark.OrangeBase) c = Scorch;
            else if (mark == Mark.Chaos) BallMath.Tones(BallMath.HueAt(size, worn), out c, out _, out _);
            Vector2 centre = PixelMesh.CellCentre(PixelMesh.CellOf(at, PixelMesh.ArtPixel), PixelMesh.ArtPixel);
            Add(centre, c);
            if (small) return;
            // Two extra pixels, each shifted by -1, 0 or 1 cells per axis. They may land on the
            // centre or on each other, and may fall outside the box.
            for (int k = 0; k < 2; k++)
                Add(centre + new Vector2(Random.Range(-1, 2), Random.Range(-1, 2)) * PixelMesh.ArtPixel, c);
        }

        void Add(Vector2 at, Color c)
        {
            var d = new Dot { at = at, color = c };
            if (dots.Count < MaxMarks) { dots.Add(d); return; }
            dots[oldest] = d;   // full: the oldest mark gives way
            oldest = (oldest + 1) % MaxMarks;
        }

        private void LateUpdate()
        {
            // The mesh is rebuilt every frame. Expired dots stay in the list and are only skipped
            // until a new dot takes their slot.
            pixels.Clear();
            for (int i = 0; i < dots.Count; i++)
            {
                Dot d = dots[i];
                d.age += Time.deltaTime;
                dots[i] = d;
                if (d.age >= MarkSeconds) continue;
                Color c = d.color;
                // Linear fade: 3 seconds into 6 gives 0.6 * 0.5 = 0.3.
                c.a = MarkAlpha * (1f - d.age / MarkSeconds);
                pixels.Quad(d.at, c);
            }
            pixels.Apply();
        }

        private void OnDestroy()
        {
            if (Live == this) Live = null;
        }
    }
}
