using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    /// The HP bar under each whirlpool that is out. The ring and the eye are drawn in the water
    /// itself (FluidSurfaceRenderer); this is only what is left of the whirlpool's HP.
    public class WhirlpoolVisuals : MonoBehaviour
    {
        public const int BarPixels = 16;
        public const int SortingOrder = 12;
        /// Gap between the ring and the bar, world units.
        public const float BarGap = 0.4f;

        static readonly Color Back = new Color32(14, 15, 28, 255);
        static readonly Color Fill = new Color32(222, 228, 238, 255);

        private WhirlpoolDirector director;
        private PixelMesh pixels;

        public static WhirlpoolVisuals Attach(Transform parent, WhirlpoolDirector director)
        {
            var go = new GameObject("WhirlpoolVisuals");
            go.transform.SetParent(parent, false);
            var v = go.AddComponent<WhirlpoolVisuals>();
            v.director = director;
            v.pixels = PixelMesh.Create(go.transform, "WhirlpoolBars", SortingOrder, PixelMesh.ArtPixel);
            return v;
        }

        private void LateUpdate()
        {
            // The bars are rebuilt from nothing each frame, and only Live whirlpools get one.
            pixels.Clear();
            foreach (WhirlpoolDirector.Trap t in director.Traps)
            {
                if (t.State != WhirlpoolDirector.State.Live) continue;
                // The half-pixel offset centres the 16 quads on the whirlpool, from -7.5 to +7.5
                // art pixels. The bar hangs BarGap below the ring.
                Vector2 left = t.At + new Vector2(-BarPixels * 0.5f + 0.5f, 0f) * PixelMesh.ArtPixel
                    - new Vector2(0f, t.Entry.ring + BarGap);
                // Rounding up means any HP left lights at least one pixel: 1% of HP still shows
                // one.
                int lit = Mathf.CeilToInt(t.HpLeft * BarPixels);
                for (int i = 0; i < BarPixels; i++)
                    pixels.Quad(left + new Vector2(i * PixelMesh.ArtPixel, 0f), i < lit ? Fill : Back);
            }
            pixels.Apply();
        }
    }
}
