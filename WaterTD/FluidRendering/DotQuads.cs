using System;
using UnityEngine;

namespace WaterTD.FluidRendering
{
    /// <summary>
    /// Draws fluid dots as quads, PerInstance quads per instance, through
    /// RenderPrimitivesIndexed: each quad is four vertices and six indices
    /// (0, 1, 2, 0, 2, 3 — two triangles sharing vertices 0 and 2).
    /// </summary>
    public static class DotQuads
    {
        public const int PerInstance = 4096;

        /// <summary>
        /// The full index array, uploaded once: instances are contiguous
        /// windows of it, so no per-frame CPU rewrite is needed.
        /// </summary>
        public static int[] Indices(int quads)
        {
            // The array holds quads * 6 ints. Quad i uses vertices 4i to 4i+3.
            var indices = new int[quads * 6];
            for (var i = 0; i < quads; i++)
            {
                var v = 4 * i;
                var j = 6 * i;
                indices[j + 0] = v;
                indices[j + 1] = v + 1;
                indices[j + 2] = v + 2;
                indices[j + 3] = v;
                indices[j + 4] = v + 2;
                indices[j + 5] = v + 3;
            }
            return indices;
        }

        /// <summary>
        /// Uses ceiling division. Example: 4096 dots give 1 instance and 4097 give 2. Zero or
        /// negative gives 0.
        /// </summary>
        public static int Instances(int dots) =>
            dots <= 0 ? 0 : (dots + PerInstance - 1) / PerInstance;

        public static GraphicsBuffer MakeIndexBuffer()
        {
            // Holds a single PerInstance window of 24576 indices, and every instance reads that
            // same window.
            var indexBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.Index,
                PerInstance * 6,
                sizeof(int));
            indexBuffer.SetData(Indices(PerInstance));
            return indexBuffer;
        }

        /// <summary>
        /// Draws enough instances to cover upperBound dots.
        /// </summary>
        public static void Draw(in RenderParams rp, GraphicsBuffer index, int upperBound)
        {
            var instances = Instances(upperBound);
            if (instances > 0)
            {
                // The last instance can draw up to 4095 quads past upperBound.
                Graphics.RenderPrimitivesIndexed(
                    rp,
                    MeshTopology.Triangles,
                    index,
                    PerInstance * 6,
                    0,
                    instances);
            }
        }
    }
}
