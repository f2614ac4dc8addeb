using System;
using UnityEngine;

namespace WaterTD.Terrain
{
    // A level's terrain captured as plain serialized data.
    [CreateAssetMenu(menuName = "WaterTD/Terrain Level")]
    public class TerrainLevelAsset : ScriptableObject
    {
        public int width;
        public int height;
        public Vector2 originWS;
        public float texelSize;

        [HideInInspector] public float[] distance;
        [HideInInspector] public byte[] material;

        public const float OnTheSurface = 0.0001f;

        public void CaptureFrom(TerrainField field)
        {
            width = field.Width;
            height = field.Height;
            originWS = field.OriginWS;
            texelSize = field.TexelSize;
            // Clone so later edits to the live field do not change the saved asset.
            distance = (float[])field.Distance.Clone();
            material = (byte[])field.Material.Clone();
        }

        public TerrainField CreateField()
        {
            var field = new TerrainField(width, height, originWS, texelSize);
            // CopyTo throws if the saved arrays are longer than the field's, so they must still
            // match the stored width and height.
            distance.CopyTo(field.Distance, 0);
            material.CopyTo(field.Material, 0);

            // Repair cells baked with zero distance and no material.
            for (int i = 0; i < field.Distance.Length; i++)
            {
                // Only material 0 cells change; zero distance with a material stays.
                if (field.Distance[i] == 0f && field.Material[i] == 0)
                {
                    field.Distance[i] = OnTheSurface;
                }
            }

            return field;
        }
    }
}
