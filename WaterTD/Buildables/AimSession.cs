using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Buildables {
    public class AimSession {
        public Buildable Target { get; }

        int slot;
        bool confined;
        Vector2 coneToward;
        float coneHalf;
        string coneReason;
        /// <summary>
        /// Sized for two slots: the constructor and Cancel always save and restore slots 0 and 1,
        /// whatever NozzleCount is.
        /// </summary>
        readonly Vector2[] savedAims = new Vector2[2];
        readonly float[] savedCones = new float[2];
        readonly float[] savedRanges = new float[2];

        // Both slots are remembered so a cancel can put everything back the
        // way it was found.
        public AimSession(Buildable target) {
            Target = target;
            for (int a = 0; a < 2; a++) {
                savedAims[a] = target.GetAim(a);
                savedCones[a] = target.GetCone(a);
                savedRanges[a] = target.GetRange(a);
            }
        }

        Vector2 Dir(Vector2 world) => world - (Vector2)Target.transform.position;
        public bool Alive => Target != null;

        // Every frame we're alive: the current slot follows the cursor.
        public void Tick(Vector2 mouseWorld) {
            if (!Alive) return;
            Aim(mouseWorld);
        }

        // Some kinds pick a spot with a range rather than an aim with a cone.
        bool PicksSpot => Target.Definition != null && BuildRules.PicksSpot(Target.Definition.kind);

        void Aim(Vector2 mouseWorld) {
            Vector2 dir = Dir(mouseWorld);
            // The same threshold Click uses to treat a click as on the tower, so Tick and Click
            // agree on where the cursor counts as centred.
            if (dir.sqrMagnitude <= 1e-6f) return; // keep the last aim; don't snap
            if (PicksSpot) {
                // For spot kinds the cursor's distance from the tower becomes the range.
                Target.SetSpot(slot, dir, dir.magnitude);
                return;
            }
            Target.SetAim(slot, dir, Target.ConeFor(dir.magnitude));
        }

        // Restricts clicks to a cone around towardWorld; Refusal reports the
        // reason while the cursor is outside it.
        public void Confine(Vector2 towardWorld, float halfDegrees, string reason) {
            confined = true;
            coneToward = towardWorld;
            coneHalf = halfDegrees;
            coneReason = reason;
        }

        // Lifts the confinement.
        public void Free() => confined = false;

        // The reason a click here would be refused, or null if it is allowed.
        public string Refusal(Vector2 mouseWorld) {
            if (!confined || !Alive) return null;
            if (!BuildGuide.InCone(Target.transform.position, coneToward, mouseWorld,
                    coneHalf)) {
                return coneReason;
            }
            return null;
        }

        // Returns true when that was the last slot -- the tool's cue to finish.
        public bool Click(Vector2 mouseWorld) {
            // A destroyed target counts as finished, so the tool can end.
            if (!Alive) return true;
            // A click on the tower itself keeps the current aim and recomputes
            // the cone or range against it.
            if (Dir(mouseWorld).sqrMagnitude <= 1e-6f) {
                // The saved aim direction is reused. A spot keeps its current range; a cone is
                // recomputed as if at distance zero.
                if (PicksSpot) Target.SetSpot(slot, Target.GetAim(slot), Target.GetRange(slot));
                else Target.SetAim(slot, Target.GetAim(slot), Target.ConeFor(0f));
            } else {
                Aim(mouseWorld);
            }
            // Advances on every click, including one on the tower itself.
            slot++;
            return slot >= Target.NozzleCount;
        }

        public void Cancel() {
            if (!Alive) return;
            for (int a = 0; a < 2; a++) {
                // PicksSpot is read now, so the saved aims are replayed as spots or aims by the
                // current kind.
                if (PicksSpot) Target.SetSpot(a, savedAims[a], savedRanges[a]);
                else Target.SetAim(a, savedAims[a], savedCones[a]);
            }
        }
    }

    // One MeshRenderer covering the whole map, holding every cone a tower draws.
    // Each segment is a quad; the chain points travel in a material property
    // block so the shader can draw the arcs.
    public sealed class ArcHazeQuads {
        static Material material;
        static bool materialTried;

        public static Material SharedMaterial() {
            // Shader.Find is tried once. If the shader is missing or unsupported, this returns
            // null from then on without trying again.
            if (materialTried) return material;
            materialTried = true;
            Shader s = Shader.Find("WaterTD/ArcHaze");
            if (s != null && s.isSupported) {
                material = new Material(s) { name = "ArcHaze" };
            }
            return material;
        }

        // Point budget for all chains together; points are packed two to a
        // Vector4.
        public const int MaxPoints = 1024;

        readonly Transform tf;
        readonly Mesh mesh;
        readonly MeshRenderer renderer;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        static readonly int PtsId = Shader.PropertyToID("_Pts");
        /// <summary>
        /// Holds MaxPoints / 2 entries because each Vector4 carries two points (1024 points, 512
        /// vectors). Change both together, or the budget check in AddChain lets the index run past
        /// the array.
        /// </summary>
        readonly Vector4[] pts = new Vector4[512];
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Color> colours = new List<Color>();
        readonly List<Vector4> seg = new List<Vector4>();
        readonly List<Vector4> band = new List<Vector4>();
        readonly List<int> tris = new List<int>();
        int pointCount;
        bool meshEmpty = true;
        readonly float z;

        public ArcHazeQuads(Transform parent, string name, Material shared, int sortingOrder,
                            float z) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            tf = go.transform;
            this.z = z;
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = shared;
            renderer.sortingOrder = sortingOrder;
        }

        public Mesh Mesh => mesh;
        public MaterialPropertyBlock Block => block;

        /// <summary>
        /// Leaves pts as it is; only the first pointCount points are referenced by the next build.
        /// Apply has to run afterwards for the mesh to empty.
        /// </summary>
        public void Clear() {
            pointCount = 0;
            verts.Clear(); colours.Clear(); seg.Clear(); band.Clear(); tris.Clear();
        }

        // Returns false once the budget is spent, so the caller can fall back
        // to that tower's own cone instead of half-drawing it here. Each
        // segment is added twice: outer pass, then inner pass.
        public bool AddChain(IList<Vector2> p, int count, float half, float innerHalf,
                             int salt, float gone, Color outer, Color inner) {
            // Points are packed two to a Vector4: an even index in xy, an odd
            // one in zw.
            if (count < 2) return true;
            // Checked before any point is written, so a refused chain leaves no stray points or
            // quads behind.
            if (pointCount + count > MaxPoints) return false;
            int b = pointCount;
            for (int i = 0; i < count; i++) {
                var q = p[i];
                int idx = b + i;
                // Read, modify and write back, because when the chain starts at an odd index its
                // first point shares a Vector4 with the last point of the previous chain.
                var pt = pts[idx >> 1];
                if ((idx & 1) == 0) { pt.x = q.x; pt.y = q.y; }
                else { pt.z = q.x; pt.w = q.y; }
                pts[idx >> 1] = pt;
            }
            pointCount += count;
            // One salt for the whole arc.
            var band = new Vector4(half, innerHalf, salt, gone);
            // All outer quads of the chain go into the index list before any inner quad.
            for (int pass = 0; pass < 2; pass++) {
                for (int j = 0; j + 1 < count; j++) {
                    var a = p[j];
                    var c = p[j + 1];
                    // Quad bounds are the segment's box padded by half and snapped outward to a
                    // 0.1 grid, plus one extra cell on the far side. For example, a.x = 0.25, c.x
                    // = 0.5 and half = 0.2 give x0 = 0 and x1 = 7, so the quad spans 0 to 0.8.
                    int x0 = Mathf.FloorToInt((Mathf.Min(a.x, c.x) - half) / 0.1f);
                    int x1 = Mathf.CeilToInt((Mathf.Max(a.x, c.x) + half) / 0.1f);
                    int y0 = Mathf.FloorToInt((Mathf.Min(a.y, c.y) - half) / 0.1f);
                    int y1 = Mathf.CeilToInt((Mathf.Max(a.y, c.y) + half) / 0.1f);
                    float ox0 = x0 * 0.1f, ox1 = (x1 + 1) * 0.1f;
                    float oy0 = y0 * 0.1f, oy1 = (y1 + 1) * 0.1f;
                    int v = verts.Count;
                    verts.Add(new Vector3(ox0, oy0, z));
                    verts.Add(new Vector3(ox0, oy1, z));
                    verts.Add(new Vector3(ox1, oy1, z));
                    verts.Add(new Vector3(ox1, oy0, z));
                    // uv0: the segment's first point, the chain's first point,
                    // the chain's point count, and the pass.
                    var endpoints = new Vector4(b + j, b, count, pass);
                    var tint = pass == 0 ? outer : inner;
                    for (int k = 0; k < 4; k++) {
                        colours.Add(tint);
                        seg.Add(endpoints);
                        this.band.Add(band);
                    }
                    tris.Add(v); tris.Add(v + 1); tris.Add(v + 2);
                    tris.Add(v); tris.Add(v + 2); tris.Add(v + 3);
                }
            }
            return true;
        }

        public void Apply() {
            // Identity + a local scale that cancels the parent's, so the mesh
            // (built in world coordinates) draws where it should.
            tf.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            var s = tf.parent != null ? tf.parent.lossyScale : Vector3.one;
            tf.localScale = new Vector3(1f / Mathf.Max(1e-4f, s.x),
                                        1f / Mathf.Max(1e-4f, s.y), 1f);
            // Nothing built and the mesh already empty: no rebuild needed.
            if (verts.Count == 0 && meshEmpty) return;

            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetColors(colours);
            mesh.SetUVs(0, seg);
            mesh.SetUVs(1, this.band);
            mesh.SetTriangles(tris, 0, calculateBounds: false);
            // Everywhere, so the renderer is never culled.
            mesh.bounds = PixelMesh.Everywhere;
            // The block is uploaded only when there is geometry; an emptied mesh keeps whatever
            // block was set before.
            meshEmpty = verts.Count == 0;
            if (!meshEmpty) {
                // The whole 512-entry array is sent every time, so the property's array length
                // stays the same from call to call.
                block.SetVectorArray(PtsId, pts);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Only the mesh is destroyed; the GameObject and its renderer stay.
        /// </summary>
        public void Free() { if (mesh != null) Object.Destroy(mesh); }
    }

    // The build tool's ghost: a dashed ring at the stamp's size, with a fill
    // and a centre dot, and a cross when the placement is refused.
    public class BrushGhost : MonoBehaviour {
        public const int Dashes = 32;

        SpriteRenderer fill;
        SpriteRenderer dot;
        LineRenderer crossA;
        LineRenderer crossB;

        public static BrushGhost Create(Transform parent) {
            var go = new GameObject("BrushGhost");
            go.transform.SetParent(parent, false);
            var g = go.AddComponent<BrushGhost>();
            g.fill = g.Sprite("Fill", ProceduralSprites.Disc(), sorting: 10);
            g.dot = g.Sprite("Dot", ProceduralSprites.Pixel(), sorting: 12);
            g.dot.transform.localScale = Vector3.one * 2f;
            for (int i = 0; i < Dashes; i++) {
                g.dashes[i] = g.Sprite("Dash" + i, ProceduralSprites.Pixel(), sorting: 12);
                // The same two-texel size as the centre dot.
                g.dashes[i].transform.localScale = Vector3.one * 2f;
            }
            g.crossA = g.Line("CrossA");
            g.crossB = g.Line("CrossB");
            // Hidden until Show is called.
            go.SetActive(false);
            return g;
        }

        SpriteRenderer Sprite(string name, Sprite sprite, int sorting) {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingOrder = sorting;
            return sr;
        }

        LineRenderer Line(string name) {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // The line width is 1/16, the same step the cross ends are rounded to.
            CoverageOutline.MakePixelPerfect(lr, 0.0625f);
            lr.useWorldSpace = false;
            lr.sortingOrder = 12;
            lr.positionCount = 0;
            return lr;
        }

        // How long a placement's flash runs (below).
        public const float FlashSeconds = 0.12f;

        // Called the frame a placement succeeds: for a short moment every dash
        // is drawn in the snap tone. Runs on unscaled time, so a paused game
        // doesn't freeze a half-finished flash.
        public void Flash() { flashUntil = Time.unscaledTime + FlashSeconds; }

        public void Show(Vector2 world, float stampRadius, bool refused) {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            radius = stampRadius;
            transform.position = new Vector3(world.x, world.y, -0.5f);
            bool flash = Time.unscaledTime < flashUntil;
            // A flash outranks the refused tone.
            var tone = flash ? Snap : refused ? Refused : Wall;
            // The ring slowly turns.
            float orbit = Time.unscaledTime * 0.4f;
            for (int i = 0; i < Dashes; i++) {
                // Every other dash is lit; during a flash, all of them.
                bool lit = flash || (i % 2 == 0);
                var r = dashes[i];
                r.enabled = lit;
                if (lit) {
                    // Dashes are spaced 2π/32 apart, about 0.196 radians, and the whole ring is
                    // offset by orbit.
                    float p = orbit + i * Mathf.PI * 2f / Dashes;
                    r.transform.localPosition =
                        new Vector3(Mathf.Cos(p) * radius, Mathf.Sin(p) * radius, 0f);
                    r.color = tone;
                }
            }
            // A refused drag shows no fill and no dot -- the cross is the notice.
            fill.enabled = !refused;
            fill.transform.localScale = Vector3.one * radius;
            // The fill keeps the wall colour whatever the tone and only gets brighter during a
            // flash.
            fill.color = new Color(Wall.r, Wall.g, Wall.b, flash ? 0.22f : 0.08f);
            dot.color = tone;
            dot.enabled = !refused;
            if (refused) {
                // An X through the ghost at the stamp's own size, snapped to
                // whole texels.
                float s = Mathf.Round(radius * 0.3f * 16f) / 16f;
                crossA.positionCount = crossB.positionCount = 2;
                crossA.SetPosition(0, new Vector3(-s, -s)); crossA.SetPosition(1, new Vector3(s, s));
                crossB.SetPosition(0, new Vector3(-s, s));  crossB.SetPosition(1, new Vector3(s, -s));
                crossA.startColor = crossA.endColor = crossB.startColor = crossB.endColor = Refused;
            } else {
                crossA.positionCount = crossB.positionCount = 0;
            }
        }

        public void Hide() { if (gameObject.activeSelf) gameObject.SetActive(false); }

        readonly SpriteRenderer[] dashes = new SpriteRenderer[Dashes];
        /// <summary>
        /// Starts below zero, so Show draws no flash until Flash is called.
        /// </summary>
        float flashUntil = -1f;
        float radius = 1f;

        static readonly Color Wall = new Color32(0xC8, 0xC0, 0xB4, 0xFF);
        static readonly Color Refused = new Color32(0xFF, 0x68, 0x58, 0xFF);
        static readonly Color Snap = new Color32(0xEB, 0xF0, 0xFF, 0xFF);
    }
}
