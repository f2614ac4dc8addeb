/*
 * Paints each land feature into its own small point-filtered texture and shows it on a quad, then
 * hands foliage clearings for all features to FoliageClearings. Build makes the host object and
 * this component, then loops over the features: a track feature is drawn from its walked points by
 * PaintTrack, and any other feature copies its atlas cell through PaintSlot. Each texture goes to
 * Quad, which builds a mesh and material that also sample the SDF and material fields over the
 * world rect. Every texture, mesh and material is recorded in owned, and OnDestroy destroys them
 * and drops the fixed clearings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Terrain {
    /// <summary>
    /// Paints the land features: slot prints from the theme's atlas and the
    /// critters' track prints, each on its own quad, and frees the foliage
    /// around them.
    /// </summary>
    public class TerrainDecals : MonoBehaviour {
        /// <summary>
        /// Property IDs are looked up once here and reused by every Quad call.
        /// </summary>
        private static class Ids {
            public static readonly int Materials = Shader.PropertyToID("_Materials");
            public static readonly int PixelsPerUnit = Shader.PropertyToID("_PixelsPerUnit");
            public static readonly int Sdf = Shader.PropertyToID("_Sdf");
            public static readonly int WorldMin = Shader.PropertyToID("_WorldMin");
            public static readonly int WorldSize = Shader.PropertyToID("_WorldSize");
        }

        /// <summary>
        /// Holds every texture, mesh and material this component creates, so that OnDestroy can
        /// destroy them.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        /// <summary>The track print's two tones: its top-left edge and the rest.</summary>
        public static readonly Color32 Dent  = new Color32(157, 172, 187, 255);
        /// <summary>
        /// PaintTrack uses Dent for a texel with no neighbour above or to its left within the same
        /// print, and Dent2 for the rest.
        /// </summary>
        public static readonly Color32 Dent2 = new Color32(185, 197, 208, 255);
        /// <summary>The decals' render queue.</summary>
        public const int Queue = 2991;
        public const float SdfCut = -0.05F;
        public const int FaceRows = 8;
        public const byte ShadowAlpha = 96;
        /// <summary>
        /// Track clearings are placed after each TrackClearStep of walked length, with radius
        /// TrackClearRadius; at a Step of 0.03125 that is one clearing per about 64 points.
        /// </summary>
        public const float TrackClearStep = 2F;
        public const float TrackClearRadius = 0.75F;

        /// <summary>
        /// True only when liveSdf is strictly below SdfCut and the south sample is at or below
        /// zero; for example -0.1 and 0 gives true, while -0.05 gives false.
        /// </summary>
        public static bool Visible(float liveSdf, float sdfSouth8px)
            => liveSdf < SdfCut && sdfSouth8px <= 0F;

        /// <summary>Picks the tonal patch variant of a slot's texels.</summary>
        public static bool Tone(Vector2 w, float patchScale)
            => VNoise(w * patchScale + new Vector2(41.7F, 41.7F)) > 0.62F;

        /// <summary>
        /// A weighted blend of two octaves, the second at 2.7 times the frequency and offset, so
        /// the result never leaves the range spanned by the hash values.
        /// </summary>
        private static float VNoise(Vector2 p) {
            float low = Octave(p);
            float high = Octave(p * 2.7F + new Vector2(17.3F, 17.3F));
            return low * 0.7F + high * 0.3F;
        }

        /// <summary>
        /// Value noise: hashes at the four corners of the integer cell, blended with smoothstep
        /// weights; at p = (2.5, 0) the weights are 0.5 and 0, so the result is halfway between the
        /// hashes at (2,0) and (3,0).
        /// </summary>
        private static float Octave(Vector2 p) {
            var cell = new Vector2(Mathf.Floor(p.x), Mathf.Floor(p.y));
            var fr = p - cell;
            var u = new Vector2(fr.x * fr.x * (3F - 2F * fr.x), fr.y * fr.y * (3F - 2F * fr.y));
            float h00 = FoliagePlacement.Hash21(cell);
            float h10 = FoliagePlacement.Hash21(cell + Vector2.right);
            float h01 = FoliagePlacement.Hash21(cell + Vector2.up);
            float h11 = FoliagePlacement.Hash21(cell + Vector2.one);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, u.x), Mathf.Lerp(h01, h11, u.x), u.y);
        }

        /// <summary>
        /// Returns the component even when the shader is missing or feats is null; in that case no
        /// quads are made and FoliageClearings.SetFixed is not called.
        /// </summary>
        public static TerrainDecals Build(
            IReadOnlyList<LandFeature> feats, TerrainTheme theme, Texture sdf,
            Vector4 worldRect, float ppu, float patchScale, Transform parent,
            Texture materials = null
        ) {
            var go = new GameObject("Land features");
            go.transform.SetParent(parent, false);
            var decals = go.AddComponent<TerrainDecals>();
            var shader = Shader.Find("WaterTD/TerrainDecal");
            var atlas = theme != null ? theme.featureAtlas : null;
            if (shader == null || feats == null) return decals;
            Color32[] apx = null;
            int slotPx = theme != null ? theme.featureSlotPx : 0;
            // Atlas pixels are read only from a readable atlas with a positive slot size;
            // otherwise slot features are skipped, but tracks are still painted.
            if (atlas != null && atlas.isReadable && slotPx > 0) apx = atlas.GetPixels32();
            var clear = new List<Vector4>();
            foreach (var ft in feats) {
                Texture2D tex;
                Vector2Int lo;
                // A slot whose cell runs past the atlas width is skipped; with 32-pixel slots in a
                // 128-wide atlas, slots 0 to 3 fit and slot 4 does not.
                if (ft.track != null) tex = PaintTrack(ft, ppu, out lo);
                else if (apx == null || (ft.slot + 1) * slotPx > atlas.width) continue;
                else tex = PaintSlot(apx, atlas.width, slotPx, ft, ppu, patchScale,
                    out lo);
                // PaintTrack gives null when a track yields no prints, so that feature gets
                // neither a quad nor a clearing.
                if (tex == null) continue;
                decals.owned.Add(tex);
                decals.Quad(tex, lo, ppu, shader, sdf, worldRect, materials);
                // Free the foliage along the track, or around the slot print.
                if (ft.track != null) {
                    // The first clearing sits at the track's second point, and each later one sits
                    // where the accumulated length since the last clearing reaches TrackClearStep.
                    // A slot print instead gets one circle at its anchor, sized to its farthest
                    // opaque texel in world units plus FoliageClearings.Margin.
                    float acc = 0F;
                    for (int k = 1; k < ft.track.Length; k++) {
                        acc += (ft.track[k] - ft.track[k - 1]).magnitude;
                        if (k == 1 || acc >= TrackClearStep) {
                            clear.Add(new Vector4(ft.track[k].x, ft.track[k].y, TrackClearRadius, 0));
                            acc = 0F;
                        }
                    }
                } else clear.Add(new Vector4(ft.anchor.x, ft.anchor.y,
                    SlotRadius(apx, atlas.width, slotPx, ft.slot) / ppu + FoliageClearings.Margin, 0));
            }
            // Each clearing is passed as (x, y, radius, 0).
            FoliageClearings.SetFixed(clear);
            return decals;
        }
        /// <summary>A slot's farthest opaque texel from its cell center, in texels.</summary>
        private static float SlotRadius(Color32[] apx, int width, int slotPx, int slot) {
            // Scans both tone rows of the slot, and y % slotPx folds the second row onto the same
            // cell centre; with slotPx 16 the corner texel lies about 10.6 texels from the centre.
            float m = 0F, hf = slotPx * 0.5F;
            for (int y = 0; y < 2 * slotPx; y++) for (int x = 0; x < slotPx; x++)
                if (apx[y * width + slot * slotPx + x].a > 0)
                    m = Mathf.Max(m, new Vector2(x + 0.5F - hf, y % slotPx + 0.5F - hf).magnitude);
            return m;
        }

        /// The slot print, centred on the anchor snapped to 4 texels; each
        /// texel is taken from one of the slot's two tone rows.
        private static Texture2D PaintSlot(Color32[] apx, int width, int slotPx, LandFeature ft,
            float ppu, float patchScale, out Vector2Int lo) {
            // Snaps the anchor's pixel position to a multiple of 4: anchor.x 10.3 at ppu 16 gives
            // 164.8, which becomes 41.2, rounds to 41, and ends as 164.
            var c = new Vector2Int(Mathf.RoundToInt(ft.anchor.x * ppu / 4) * 4,
                                   Mathf.RoundToInt(ft.anchor.y * ppu / 4) * 4);
            lo = c - Vector2Int.one * (slotPx / 2);
            var px = new Color32[slotPx * slotPx];
            for (int y = 0; y < slotPx; y++) for (int x = 0; x < slotPx; x++) {
                var world = (new Vector2(lo.x + x, lo.y + y) + Vector2.one * 0.5F) / ppu;
                // Tone is evaluated per texel from its world position, so it picks the first
                // slotPx rows where the noise is above 0.62 and the second rows elsewhere.
                int fy = Tone(world, patchScale) ? 0 : slotPx;
                px[y * slotPx + x] = apx[(fy + y) * width + ft.slot * slotPx + x];
            }
            return Texture(px, slotPx, slotPx);
        }

        // The fox leaves alternating single prints every 12 track points;
        // the hare leaves hind and fore pairs every 30.
        private static Texture2D PaintTrack(LandFeature ft, float ppu, out Vector2Int lo) {
            // Prints are lists of pixel coordinates, with world points scaled by ppu.
            var prints = new List<List<Vector2Int>>();
            var wpts = ft.track;
            if (ft.slot == LandFeatures.Fox) {
                // Fox prints are 2x2 blocks every 12 points, pushed 0.7 pixels to the right or
                // left of the heading by turns, with the heading taken from the point 2 ahead.
                for (int i = 0; i < wpts.Length - 1; i += 12) {
                    var cur = wpts[i] * ppu;
                    var far = wpts[Mathf.Min(i + 2, wpts.Length - 1)] * ppu;
                    var fwd = (far - cur).sqrMagnitude > 1e-8F ? (far - cur).normalized : Vector2.right;
                    var rt = new Vector2(-fwd.y, fwd.x);
                    prints.Add(Print(cur + rt * ((i / 12 % 2 == 1) ? 0.7F : -0.7F), 2, 2));
                }
            } else {
                // Hare groups need the point 6 ahead, so a track of 6 points or fewer yields none;
                // each group has two 2x1 prints at 0 and 3.5 pixels forward and two 2x3 prints 8
                // pixels forward, 2.2 pixels to each side.
                for (int i = 0; i < wpts.Length - 6; i += 30) {
                    var cur = wpts[i] * ppu;
                    var far = wpts[i + 6] * ppu;
                    var fwd = (far - cur).sqrMagnitude > 1e-8F
                        ? (far - cur).normalized : Vector2.right;
                    var rt = new Vector2(-fwd.y, fwd.x);
                    prints.Add(Print(cur, 2, 1));
                    prints.Add(Print(cur + fwd * 3.5F, 2, 1));
                    prints.Add(Print(cur + fwd * 8F - rt * 2.2F, 2, 3));
                    prints.Add(Print(cur + fwd * 8F + rt * 2.2F, 2, 3));
                }
            }
            // The bounding box spans every print texel; texels outside all prints stay fully
            // transparent.
            var lo0 = new Vector2Int(int.MaxValue, int.MaxValue);
            var hi = new Vector2Int(int.MinValue, int.MinValue);
            foreach (var block in prints) foreach (var p in block) {
                lo0 = Vector2Int.Min(lo0, p);
                hi = Vector2Int.Max(hi, p);
            }
            lo = lo0;
            if (prints.Count == 0) return null;
            int w = hi.x - lo0.x + 1, h = hi.y - lo0.y + 1;
            var px = new Color32[w * h];
            // Blocks are written in order, so a later print overwrites an earlier one where they
            // overlap, and the edge test only sees texels of its own block.
            foreach (var block in prints) {
                var printset = new HashSet<Vector2Int>(block);
                foreach (var p in block) {
                    bool top = !printset.Contains(p + Vector2Int.up) && !printset.Contains(p + Vector2Int.left);
                    px[(p.y - lo0.y) * w + p.x - lo0.x] = top ? Dent : Dent2;
                }
            }
            return Texture(px, w, h);
        }

        /// <summary>
        /// The block starts at the rounded point and grows right along +x and down along -y.
        /// </summary>
        private static List<Vector2Int> Print(Vector2 p, int w, int h) {
            var c = new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y));
            var b = new List<Vector2Int>();
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) b.Add(c + new Vector2Int(x, -y));
            return b;
        }

        /// <summary>
        /// Point filtering and clamping keep the pixel edges hard; Apply uploads without mipmaps
        /// and makes the texture non-readable afterwards.
        /// </summary>
        private static Texture2D Texture(Color32[] px, int w, int h) {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        /// <summary>Quad over the print's own rectangle, in world units; the
        /// shader reads the SDF and material fields over the world rect.</summary>
        private void Quad(
            Texture2D tex, Vector2Int lo, float ppu, Shader shader,
            Texture sdf, Vector4 worldRect, Texture materials
        ) {
            var go = new GameObject("Feature");
            go.transform.SetParent(transform, false);
            // Corners are in the parent's local units, so one texel covers 1/ppu units and the
            // quad matches the print's pixel rectangle.
            var org = (Vector2)lo / ppu;
            var end = (Vector2)(lo + new Vector2Int(tex.width, tex.height)) / ppu;
            var mesh = new Mesh { name = "Feature" };
            mesh.vertices = new[] {
                new Vector3(org.x, org.y),
                new Vector3(end.x, org.y),
                new Vector3(org.x, end.y),
                new Vector3(end.x, end.y)
            };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            var mat = new Material(shader) { name = "Feature", renderQueue = Queue };
            mat.mainTexture = tex;
            mat.SetTexture(Ids.Sdf, sdf);
            if (materials != null) mat.SetTexture(Ids.Materials, materials);
            mat.SetVector(Ids.WorldMin, new Vector4(worldRect.x, worldRect.y, 0, 0));
            mat.SetVector(Ids.WorldSize, new Vector4(worldRect.z, worldRect.w, 0, 0));
            mat.SetFloat(Ids.PixelsPerUnit, ppu);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            owned.Add(mesh);
            owned.Add(mat);
        }

        /// <summary>
        /// Removes the fixed clearings set by Build and destroys every owned object, since these do
        /// not go away with the GameObject.
        /// </summary>
        private void OnDestroy() {
            FoliageClearings.ClearFixed();
            foreach (var o in owned) if (o != null) Destroy(o);
            owned.Clear();
        }
    }
}
