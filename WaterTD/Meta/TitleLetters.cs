using System.Collections.Generic;
using UnityEngine;
using WaterTD.Fluid;
using WaterTD.Terrain;

namespace WaterTD.Meta
{
    /// <summary>
    /// The logo's letters as connected pieces, and their own mesh.
    ///
    /// The letters are stamped in the slab's own material, so the terrain alone does not tell them
    /// apart: the mesh draws the face of every letter texel that is still land. While the title
    /// runs, a letter the rain has worn below RegrowBelow of its stone is cleared of water and
    /// grown back.
    /// </summary>
    public class TitleLetters : MonoBehaviour
    {
        /// <summary>Pieces smaller than this many texels are specks, not letters.</summary>
        private const int MinTexels = 64;
        /// <summary>Share of a letter's stone below which it grows back.</summary>
        private const float RegrowBelow = 0.6f;
        /// <summary>Seconds between looks at the letters' stone.</summary>
        private const float CheckSeconds = 0.5f;
        private static readonly Color Face = new Color32(232, 220, 192, 255);

        /// <summary>One connected piece of the logo: its box (yMax exclusive) and its texel indices.</summary>
        public sealed class Letter
        {
            public RectInt Bounds;
            public int[] Texels;
            /// <summary>
            /// Parallel to Texels: Land[i] belongs to Texels[i]. BuildMesh draws only the texels
            /// whose flag is true.
            /// </summary>
            internal bool[] Land;
        }

        private List<Letter> letters;
        private TerrainField field;
        private TerrainErosionGpu erosion;
        private FluidSim sim;
        private byte material;
        private GraphicsBuffer ids;
        private Mesh mesh;
        private Material faceMat;
        private MeshRenderer face;
        private bool running = true;
        private float nextCheck;
        // Scratch: the texels the mesh draws this rebuild.
        private bool[] faceOn;

        /// <summary>
        /// The connected pieces of the mask (four-neighbour), left to right; pieces under minSize are
        /// dropped. component gets each texel's piece number, from 1, and 0 off the pieces.
        /// </summary>
        public static List<Letter> Segment(bool[] mask, int W, int H, int minSize, uint[] component)
        {
            var pieces = new List<Letter>();
            // A texel is marked seen when it is pushed, not when it is popped, so each texel
            // enters the stack at most once.
            var seen = new bool[W * H];
            var stack = new Stack<int>();
            var texels = new List<int>();
            for (int start = 0; start < W * H; start++)
            {
                if (!mask[start] || seen[start]) continue;
                texels.Clear();
                // The box starts inverted so that the first texel popped sets all four bounds. A
                // piece always has at least one texel, so the box is never empty.
                int x0 = W, y0 = H, x1 = -1, y1 = -1;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    texels.Add(i);
                    int x = i % W, y = i / W;
                    x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x);
                    y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y);
                    if (x > 0) Visit(i - 1);
                    if (x < W - 1) Visit(i + 1);
                    if (y > 0) Visit(i - W);
                    if (y < H - 1) Visit(i + W);
                }
                // Specks stay marked seen, so they are not walked again, and their texels keep
                // component 0.
                if (texels.Count >= minSize)
                    pieces.Add(new Letter { Bounds = new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1), Texels = texels.ToArray() });
            }
            // Piece numbers follow this order: the piece at index k gets id k + 1. Update relies
            // on that when it passes k + 1 for letters[k].
            pieces.Sort((a, b) => a.Bounds.xMin != b.Bounds.xMin ? a.Bounds.xMin.CompareTo(b.Bounds.xMin) : a.Bounds.yMin.CompareTo(b.Bounds.yMin));
            if (component != null)
            {
                // Clearing first leaves 0 on specks and off the mask, because only kept pieces
                // write ids below.
                System.Array.Clear(component, 0, component.Length);
                for (int k = 0; k < pieces.Count; k++)
                    foreach (int i in pieces[k].Texels) component[i] = (uint)(k + 1);
            }
            return pieces;

            void Visit(int j)
            {
                if (!mask[j] || seen[j]) return;
                seen[j] = true;
                stack.Push(j);
            }
        }

        public static TitleLetters Attach(Transform parent, bool[] mask, TerrainField field,
            TerrainErosionGpu erosion, FluidSim sim, byte material)
        {
            var go = new GameObject("TitleLetters");
            go.transform.SetParent(parent, false);
            // Sits between the logo sprite at z -0.5 and the terrain plane at z 0.
            go.transform.position = new Vector3(0f, 0f, -0.4f);
            var t = go.AddComponent<TitleLetters>();
            t.field = field;
            t.erosion = erosion;
            t.sim = sim;
            t.material = material;

            var component = new uint[field.Width * field.Height];
            t.letters = Segment(mask, field.Width, field.Height, MinTexels, component);
            foreach (var l in t.letters)
            {
                l.Land = new bool[l.Texels.Length];
                for (int i = 0; i < l.Land.Length; i++) l.Land[i] = true;
            }
            // One uint per field texel, so the stride is 4 bytes.
            t.ids = new GraphicsBuffer(GraphicsBuffer.Target.Structured, component.Length, 4);
            t.ids.SetData(component);

            t.mesh = new Mesh { name = "TitleLetters" };
            go.AddComponent<MeshFilter>().mesh = t.mesh;
            t.face = go.AddComponent<MeshRenderer>();
            // Queue 3001 is one past Unity's transparent queue, so the face draws after ordinary
            // transparent objects.
            t.faceMat = new Material(Shader.Find("Sprites/Default")) { color = Face, renderQueue = 3001 };
            t.face.material = t.faceMat;
            t.face.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.face.receiveShadows = false;
            t.BuildMesh();
            return t;
        }

        /// <summary>Shows the letters while the title runs, at the page's fade.</summary>
        public void SetShown(bool running, float fade)
        {
            this.running = running;
            if (face != null) face.enabled = running;
            if (faceMat != null) faceMat.color = new Color(Face.r, Face.g, Face.b, Mathf.Clamp01(fade));
        }

        private void Update()
        {
            // Unscaled time keeps the checks going even when the time scale is zero.
            if (!running || letters == null || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + CheckSeconds;
            for (int k = 0; k < letters.Count; k++)
            {
                Letter l = letters[k];
                int land = erosion.CountLand(l.Texels, l.Land);
                // Returning skips BuildMesh and the remaining letters. nextCheck is already set,
                // so the whole pass is tried again after CheckSeconds.
                if (land < 0) return;   // the mirror is not ready yet
                // For example, a letter of 1000 texels grows back once fewer than 600 of them are
                // land.
                if (land < RegrowBelow * l.Texels.Length)
                {
                    sim.KillInRegion(ids, (uint)(k + 1));
                    erosion.RestoreRegion(ids, k + 1, material);
                    // All flags are reset so the regrown letter is drawn whole in the BuildMesh
                    // call below.
                    for (int i = 0; i < l.Land.Length; i++) l.Land[i] = true;
                }
            }
            BuildMesh();
        }

        // One quad per row run of letter texels that are still land.
        private void BuildMesh()
        {
            int W = field.Width;
            // faceOn is allocated once at field size. Each letter sets its own texels and clears
            // them after, so it is all false between letters. Otherwise a neighbouring letter's
            // texels inside this letter's box would be drawn twice.
            if (faceOn == null) faceOn = new bool[W * field.Height];
            var verts = new List<Vector3>();
            var tris = new List<int>();
            float s = field.TexelSize;
            Vector2 o = field.OriginWS;
            foreach (Letter l in letters)
            {
                for (int i = 0; i < l.Texels.Length; i++) faceOn[l.Texels[i]] = l.Land[i];
                for (int y = l.Bounds.yMin; y < l.Bounds.yMax; y++)
                {
                    for (int x = l.Bounds.xMin; x < l.Bounds.xMax; x++)
                    {
                        if (!faceOn[y * W + x]) continue;
                        int end = x + 1;
                        while (end < l.Bounds.xMax && faceOn[y * W + end]) end++;
                        int v = verts.Count;
                        // The quad corners are bottom-left, top-left, top-right, bottom-right, and
                        // the two triangles share the first and third corners.
                        verts.Add(new Vector3(o.x + x * s, o.y + y * s, 0f));
                        verts.Add(new Vector3(o.x + x * s, o.y + (y + 1) * s, 0f));
                        verts.Add(new Vector3(o.x + end * s, o.y + (y + 1) * s, 0f));
                        verts.Add(new Vector3(o.x + end * s, o.y + y * s, 0f));
                        tris.Add(v); tris.Add(v + 1); tris.Add(v + 2);
                        tris.Add(v); tris.Add(v + 2); tris.Add(v + 3);
                        // Texel end is off or past the box, so the loop's increment skips it. For
                        // example, a run over x 3..5 gives end 6, a quad from 3s to 6s, and the
                        // scan resumes at 7.
                        x = end;
                    }
                }
                for (int i = 0; i < l.Texels.Length; i++) faceOn[l.Texels[i]] = false;
            }
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // GraphicsBuffers hold GPU memory that must be released by hand.
            ids?.Release();
            ids = null;
            if (faceMat != null) Destroy(faceMat);
            if (mesh != null) Destroy(mesh);
        }
    }
}
