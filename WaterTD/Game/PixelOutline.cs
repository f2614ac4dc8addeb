/*
 * Adds an eight-way outline to a UI graphic by expanding its mesh. On reuses or attaches the
 * component and sets colour, unit distance and graphic alpha; ModifyMesh then copies the vertex
 * stream once per Offsets entry, scaled by effectDistance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WaterTD.Game
{
    /// <summary>An 8-way pixel outline: one copy of the mesh per neighbour
    /// pixel, drawn in the effect colour under the original.</summary>
    public sealed class PixelOutline : Shadow
    {
        /// <summary>
        /// Scratch list shared by every call; cleared first so nothing carries over between meshes.
        /// </summary>
        private static readonly List<UIVertex> verts = new List<UIVertex>();

        private static readonly Vector2[] Offsets =
        {
            new Vector2(-1, -1), new Vector2(0, -1), new Vector2(1, -1),
            new Vector2(-1, 0), new Vector2(1, 0),
            new Vector2(-1, 1), new Vector2(0, 1), new Vector2(1, 1),
        };

        public static PixelOutline On(Graphic g, Color32 colour)
        {
            var outline = g.GetComponent<PixelOutline>();
            if (outline == null)
            {
                outline = g.gameObject.AddComponent<PixelOutline>();
            }

            outline.effectColor = colour;
            outline.effectDistance = Vector2.one;
            outline.useGraphicAlpha = true;
            return outline;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive())
            {
                return;
            }

            verts.Clear();
            vh.GetUIVertexStream(verts);
            var count = verts.Count;
            if (count == 0)
            {
                return;
            }

            // The final stream holds nine copies, so a 6-vertex quad grows to 54; reserving that
            // up front avoids growth inside the loop.
            if (verts.Capacity < count * (Offsets.Length + 1))
            {
                verts.Capacity = count * (Offsets.Length + 1);
            }

            var start = 0;
            var end = count;
            var distance = effectDistance;
            foreach (var offset in Offsets)
            {
                // Each pass shifts and recolours the block start..end and appends an unshifted
                // copy, which the next pass shifts; the last copy stays put and draws on top.
                ApplyShadowZeroAlloc(verts, effectColor, start, end, offset.x * distance.x, offset.y * distance.y);
                start = end;
                end = verts.Count;
            }

            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
