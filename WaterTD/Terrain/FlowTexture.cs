using Unity.Collections;
using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// A river's surface flow for the terrain render: one unit direction per grid cell, biased into the red and
    /// green channels, with alpha marking cells that carry flow.
    /// </summary>
    public sealed class FlowTexture : System.IDisposable
    {
        public Texture2D Texture { get; private set; }
        // xy = grid origin, zw = 1 / (texture size in world units).
        public Vector4 Rect { get; private set; }

        public static Color32[] Pack(Vector2[] dir)
        {
            Color32[] pixels = new Color32[dir.Length];
            for (int i = 0; i < dir.Length; i++) pixels[i] = Texel(dir[i]);
            return pixels;
        }

        // Unit flow biased into 0..255 on both axes with alpha 255, or alpha 0 where there is no flow.
        static Color32 Texel(Vector2 d)
        {
            // A squared length under 1e-8, which is a length under 1e-4, counts as no flow.
            bool any = d.sqrMagnitude > 1e-8f;
            if (any) d.Normalize();
            // -1 maps to 0, 0 to 128 and 1 to 255. A cell with no flow also packs to (128, 128),
            // so only alpha tells it apart.
            return new Color32(
                (byte)Mathf.RoundToInt((d.x * 0.5f + 0.5f) * 255f),
                (byte)Mathf.RoundToInt((d.y * 0.5f + 0.5f) * 255f),
                0,
                (byte)(any ? 255 : 0));
        }

        // (Re)builds the texture when the size changes and refreshes its pixels. dir must be the map's own grid.
        public void Upload(Vector2[] dir, int width, int height, Vector2 origin, float cell)
        {
            // On bad input the method returns with the old texture and Rect left as they were.
            if (dir == null || width <= 0 || height <= 0 || dir.Length < width * height) return;
            if (Texture == null || Texture.width != width || Texture.height != height)
            {
                // The old texture is destroyed before the new one replaces it.
                Dispose();
                // linear = true keeps the biased bytes out of sRGB conversion, so they are read
                // exactly as packed.
                Texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true)
                {
                    name = "RiverFlow",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave,
                };
            }
            // The loop writes straight into the texture's pixel memory, and Apply(false) uploads
            // it without mipmaps. pix.Length is width * height, which dir was checked to cover.
            NativeArray<Color32> pix = Texture.GetPixelData<Color32>(0);
            for (int i = 0; i < pix.Length; i++) pix[i] = Texel(dir[i]);
            Texture.Apply(false);
            // Example: 64 cells of 0.5 units give zw = 1/32, so (world - xy) * zw is the 0..1
            // texture coordinate.
            Rect = new Vector4(origin.x, origin.y, 1f / (width * cell), 1f / (height * cell));
        }

        public void Dispose()
        {
            if (Texture == null) return;
            // Destroy is for play mode. In the editor DestroyImmediate is used instead.
            if (Application.isPlaying) Object.Destroy(Texture);
            else Object.DestroyImmediate(Texture);
            Texture = null;
        }
    }
}
