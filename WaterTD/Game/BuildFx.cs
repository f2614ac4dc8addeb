using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    /// <summary>
    /// Short-lived build transitions: each one plays once when its event fires and holds nothing
    /// for the rest of the run. Driven off <see cref="BuildController"/>'s events rather than polling.
    /// </summary>
    public class BuildFx : MonoBehaviour
    {
        // --- Dispatch --------------------------------------------------------------------------

        /// <summary>Parents the effects under <paramref name="parent"/> and subscribes them to the controller's events.</summary>
        public static BuildFx Attach(Transform parent, BuildController controller)
        {
            var go = new GameObject("BuildFx");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<BuildFx>();
            fx.controller = controller;
            if (controller != null)
            {
                controller.Placed += fx.OnPlaced;
                controller.Moved += fx.OnMoved;
                controller.Selling += fx.OnSelling;
                controller.Reinforced += fx.OnReinforced;
                controller.Specialised += fx.OnSpecialised;
                controller.SpecNamed += fx.OnSpecNamed;
                controller.Refused += fx.OnRefused;
                controller.GhostLost += fx.OnGhostLost;
            }
            // Static events are subscribed even when there is no controller, and are released in
            // OnDestroy.
            BuildableSystem.Undermined += fx.OnUndermined;
            BuildableSystem.Supernova += fx.OnSupernova;
            return fx;
        }

        private readonly List<SpriteRenderer> cells = new() { };            // dust and shimmer both
        private readonly List<Job> jobs = new();
        private BuildController controller;
        public KillFx Pixels;
        private PixelMesh turretCells;
        /// <summary>
        /// Negative, so the first refusal always sounds.
        /// </summary>
        private float deniedUntil = -1f;                                     // last denied sound; see OnRefused
        public const float DeniedGapSeconds = 0.2f;
        public const float CrumbleMinPerSecond = 2f;
        public const float CrumbleMaxPerSecond = 12f;

        private static readonly Color DustColor = new(0.86f, 0.78f, 0.6f, 0.9f);

        /// <summary>Fraction of a lost ghost's pixels gone at each key of its dissolve.</summary>
        public static readonly float[] LoseKeys = { 0.3f, 0.6f, 0.85f, 1f };
        public const int LoseFramesPerKey = 2;

        public static int LoseFrames => LoseKeys.Length * LoseFramesPerKey;

        private static readonly Color ShimmerColor = new(0.92f, 0.94f, 1f, 0.8f);
        private static readonly Color32 Dark = new(28, 33, 38, 255);               // ground scatter darkens toward this
        public const float LandFlashSeconds = 0.05f;                                // landing flash; also caps a frame's step
        public const float FallFromMin = 1.2f;
        public const float FallFromMax = 2.1f;
        public const float FallSeconds = 0.3f;                       // to the point of impact
        public const float RowSpread = 0.35f;
        public const float PixelSpread = 0.1f;
        public const float ScatterMin = 0.6f;
        public const float ScatterMax = 2f;
        public const float ScatterDrag = 3f;                         // /s
        public const float ScatterSeconds = 0.8f;                    // to fully Dark
        private const int AssembleWaitFrames = 30;

        public const float SmokeSeconds = 0.44f;
        public const float DismantleSeconds = 0.32f;
        public const float FlareSeconds = 0.47f;
        public const float SellSeconds = 0.22f;
        public const float DustSeconds = 0.4f;
        public const float ShimmerSeconds = 0.5f;
        public const int DustCount = 16;
        public const int ShimmerCount = 12;
        private const float SheetZ = -0.4f;

        private void OnPlaced(Buildable b)
        {
            // When the building's pixels drop in, the placed sound comes with the first landing,
            // and there is no squash and no smoke.
            if (Assemble(b)) return;
            SoundKit.Placed(b.transform.position);
            Squash(b.transform, SquashKeysFor(b));
            // Black holes skip the smoke sheet. The dust ring only plays when the sheet did not.
            if (b.Definition.kind != BuildableKind.BlackHole
                && FxSprites.Play(SpriteKeys.Fx("place"), b.transform.position,
                    SmokeSeconds, 8, 0f, 1f, false, z: SheetZ))
                return;
            Ring(b.transform.position, b.Definition.footprintRadius * 0.6f, b.Definition.footprintRadius * 1.5f,
                DustCount, DustColor, DustSeconds, 11);
        }

        private void OnReinforced(Vector2 world, float radius)
        {
            SoundKit.Reinforced(world);
            // Without a pixel field, a shimmer ring stands in for the stamp.
            if (Pixels != null) Pixels.StampAt(world, radius); else Ring(world, radius, radius * 0.7f, ShimmerCount, ShimmerColor, ShimmerSeconds, 11);
        }

        /// <summary>A specialised building gets one held squash key and a flare.</summary>
        private void OnSpecialised(Buildable b)
        {
            if (b == null || b.Carried) return;
            SoundKit.Specialised(b.transform.position);
            var keys = SquashKeysFor(b);
            // keys[1] twice holds the second squash key for two frames, 2/30 s.
            Squash(b.transform, new[] { keys[1], keys[1] });
            FxSprites.Play(SpriteKeys.Fx("flare"), b.transform.position,
                FlareSeconds, 12, 0f, 1f, false, z: SheetZ);
        }

        private void OnSpecNamed(Buildable b, Vector2 at, SpecKind spec)
        {
            // Only a spec named with no building plays its sound here, at the given point.
            if (b == null) SoundKit.Specialised(at);
        }

        private void OnRefused(string hint)
        {
            // Uses unscaled time so the limit also holds while paused: at most one denied sound
            // per DeniedGapSeconds.
            if (Time.unscaledTime < deniedUntil) return;
            deniedUntil = Time.unscaledTime + DeniedGapSeconds;
            SoundKit.Denied();
        }

        /// <summary>Selling plays the dismantle.</summary>
        private void OnSelling(Buildable b)
        {
            Dismantle(b);
        }

        private void OnMoved(Buildable b)
        {
            if (b == null) return;
            SoundKit.Placed(b.transform.position);
            Squash(b.transform, SquashKeysFor(b));
        }

        private void SoldSound(Buildable b)
        {
            if (b != null) SoundKit.Sold(b.transform.position);
        }

        private void OnUndermined(Buildable b)
        {
            Dismantle(b);
            // A building without a definition stamps a radius of 1.
            if (b != null && Pixels != null) Pixels.StampAt(b.transform.position, b.Definition != null ? b.Definition.footprintRadius : 1f);
        }

        private void OnSupernova(Buildable b, float ring)
        {
            if (b == null) return;
            if (Pixels != null) Pixels.NovaAt(b.transform.position, ring);
            SoundKit.Supernova(b.transform.position);
        }

        // --- sand loss: the tile warns first ------------------------------------------------

        /// <summary>
        /// Per-second crumble chance for a building at warning intensity 0..1; zero when there is no warning.
        /// </summary>
        public static float CrumbleRate(float warning)
            => warning > 0f ? Mathf.Lerp(CrumbleMinPerSecond, CrumbleMaxPerSecond, warning) : 0f;

        private void Update()
        {
            // The cap stops one long frame from raising the crumble chance. A zero dt, as when
            // paused, skips the roll.
            float dt = Mathf.Min(Time.deltaTime, LandFlashSeconds);
            if (Pixels == null || dt <= 0f) return;
            foreach (var b in BuildableSystem.Active)
            {
                // Only kinds that need ground can crumble.
                if (b == null || b.Definition == null || !BuildRules.NeedsGround(b.Definition.kind)) continue;
                float rate = CrumbleRate(BuildableSystem.GroundWarningNow(b));
                if (rate > 0f && UnityEngine.Random.value < rate * dt)
                    Pixels.CrumbleAt(b.transform.position, b.Definition.footprintRadius);
            }
        }

        private void Dismantle(Buildable b)
        {
            if (b == null) return;
            SoldSound(b);
            // The sprite-sheet and shrinking-copy fallback only runs when no pixels could be read.
            if (Scatter(b)) return;                               // real sprite pixels
            FxSprites.Play(SpriteKeys.Fx("dismantle"), b.transform.position,
                DismantleSeconds, 11, 0f, 1f, false, z: SheetZ);
            foreach (var sr in b.GetComponentsInChildren<SpriteRenderer>())
            {
                if (sr.sprite == null || !sr.enabled) continue;
                // Copies live under this object, not the building, so their tween does not depend
                // on the building.
                var copy = new GameObject("Sold");
                copy.transform.SetParent(transform, false);
                copy.transform.SetPositionAndRotation(sr.transform.position, sr.transform.rotation);
                copy.transform.localScale = sr.transform.lossyScale;
                var csr = copy.AddComponent<SpriteRenderer>();
                csr.sprite = sr.sprite;
                csr.sortingOrder = sr.sortingOrder;
                csr.sharedMaterial = sr.sharedMaterial;
                csr.color = sr.color;
                var t = copy.transform;
                var start = t.localScale;
                Tween.Run(SellSeconds, k =>
                {
                    if (t == null) return;
                    // With ease k², the copy narrows to 60% width and flattens to zero height by
                    // the end.
                    t.localScale = Vector3.Scale(start, new Vector3(1f - 0.4f * k, 1f - k, 1f));
                }, k => k * k, 0f, () => { if (copy != null) Destroy(copy); }, scaled: false);
            }
        }

        private void Ring(Vector3 centre, float fromRadius, float toRadius, int count, Color color, float seconds, int order)
        {
            for (int i = 0; i < count; i++)
            {
                // Jitter is ±0.15 rad around each even step.
                Vector2 dir = RingDirection(i, count, UnityEngine.Random.Range(-0.15f, 0.15f));
                // A random start delay of up to LandFlashSeconds staggers the cells.
                Cell(centre + (Vector3)(dir * fromRadius), centre + (Vector3)(dir * toRadius), color, seconds, order, UnityEngine.Random.Range(0f, LandFlashSeconds));
            }
        }

        /// <summary>Evenly spaced around the circle, with a little jitter so it does not read as a wheel.</summary>
        public static Vector2 RingDirection(int i, int n, float jitter)
        {
            // e.g. n = 16 gives 22.5° steps. Max(1, n) keeps n = 0 from dividing by zero.
            float a = i * Mathf.PI * 2f / Mathf.Max(1, n) + jitter;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        private void Cell(Vector3 from, Vector3 to, Color color, float seconds, int order, float delay)
        {
            // Reuses an inactive cell. The pool grows when every cell is busy and is never
            // trimmed.
            var sr = cells.Find(c => !c.gameObject.activeSelf);
            if (sr == null)
            {
                var go = new GameObject("Cell");
                go.transform.SetParent(transform, false);
                sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = ProceduralSprites.Pixel();
                cells.Add(sr);
            }
            sr.sortingOrder = order;
            sr.transform.localScale = Vector3.one * 1.5f;
            sr.color = color;
            sr.transform.position = new Vector3(from.x, from.y, -0.6f);
            sr.gameObject.SetActive(true);
            Tween.Run(seconds, k =>
            {
                if (sr == null) return;
                var p = Vector3.Lerp(from, to, k);
                sr.transform.position = new Vector3(p.x, p.y, -0.6f);
                // Alpha holds for the first half of the tween, then fades to zero.
                sr.color = new Color(color.r, color.g, color.b, color.a * FadeTail(k));
            }, Ease.OutCubic, delay, () => { if (sr != null) sr.gameObject.SetActive(false); }, scaled: false);
        }

        // --- the building made of its own pixels -----------------------------------------

        static readonly Dictionary<Texture2D, Color32[]> texels = new();    // pixels read back, cached per texture

        /// <summary>A pixel's start delay from its row (0 = bottom, 1 = top).</summary>
        public static float FallDelay(float row01) => Mathf.Clamp01(row01) * RowSpread;

        /// <summary>Where a falling pixel is at fraction <paramref name="u"/>: straight across, accelerating down.</summary>
        public static Vector2 FallAt(Vector2 from, Vector2 to, float u)
        {
            u = Mathf.Clamp01(u);
            // x moves linearly and y quadratically: at u = 0.5, y has covered only a quarter of
            // its drop.
            return new Vector2(Mathf.Lerp(from.x, to.x, u), from.y + (to.y - from.y) * u * u);
        }

        private PixelMesh TurretCells()
        {
            if (turretCells == null)
                turretCells = PixelMesh.Create(transform, "TurretPixels", 10, PixelMesh.ArtPixel, null, -0.5f);
            return turretCells;
        }

        /// <summary>
        /// Read a building's visible pixels back into world space: each renderer's own texture,
        /// mapped through its sprite rect, pivot and PPU. Colour keeps the renderer's tint; pixels
        /// below alpha 128 are dropped. False when a part has no sprite yet; parts whose texture is
        /// missing or not readable are skipped.
        /// </summary>
        private static bool Sample(Buildable b, List<SpriteRenderer> srs, List<TPx> into)
        {
            into.Clear();
            foreach (var sr in srs)
            {
                if (sr == null) continue;
                var s = sr.sprite;
                // One part without a sprite fails the whole sample, so callers can wait and retry.
                if (s == null) return false;                           // not assembled yet
                var tex = s.texture;
                // GetPixels32 needs a readable texture, so unreadable ones are skipped rather than
                // read.
                if (tex == null || !tex.isReadable) continue;
                // The static cache keeps one pixel array per texture and is never cleared.
                if (!texels.TryGetValue(tex, out var px)) texels[tex] = px = tex.GetPixels32();
                var rect = s.textureRect;
                float ppu = s.pixelsPerUnit;
                var pivot = s.pivot;
                int x0 = (int)rect.x, y0 = (int)rect.y, W = (int)rect.width, H = (int)rect.height;
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // Texture rows count from the bottom and are tex.width texels apart.
                        var px32 = px[(y0 + y) * tex.width + x0 + x];
                        if (px32.a < 128) continue;
                        // +0.5 puts the point at the texel's centre. The pivot is in pixels, so it
                        // is subtracted before dividing by PPU.
                        var local = new Vector3((x + 0.5f - pivot.x) / ppu, (y + 0.5f - pivot.y) / ppu, 0f);
                        var w = sr.transform.TransformPoint(local);
                        into.Add(new TPx
                        {
                            to = w,
                            c = px32 * sr.color,
                            delay = (float)y / Mathf.Max(1, H - 1),  // row within the part's texture
                        });
                    }
            }
            return true;
        }

        /// <summary>
        /// Hides a placed building's renderers so <see cref="LateUpdate"/> can drop its pixels into
        /// place; false when there is nothing to hide.
        /// </summary>
        private bool Assemble(Buildable b)
        {
            if (b == null) return false;
            var job = new Job { b = b };
            foreach (var sr in b.GetComponentsInChildren<SpriteRenderer>())
            {
                // Renderers already disabled are left alone, so only those hidden here are
                // switched back on.
                if (!sr.enabled) continue;
                sr.enabled = false;
                job.hidden.Add(sr);
            }
            if (job.hidden.Count == 0) return false;
            jobs.Add(job);
            return true;
        }

        /// <summary>
        /// Throws a building's pixels outward with drag, darkening toward Dark over
        /// <see cref="ScatterSeconds"/>; false when no pixels could be read.
        /// </summary>
        private bool Scatter(Buildable b)
        {
            var srs = new List<SpriteRenderer>();
            foreach (var sr in b.GetComponentsInChildren<SpriteRenderer>())
            {
                if (!sr.enabled || sr.sprite == null) continue;
                srs.Add(sr);
            }
            // Already marked sampled with a fixed end, so LateUpdate never resamples a scatter.
            var job = new Job { scatter = true, sampled = true, end = ScatterSeconds };
            if (!Sample(b, srs, job.px) || job.px.Count == 0) return false;
            var centre = (Vector2)b.transform.position;
            for (int i = 0; i < job.px.Count; i++)
            {
                var p = job.px[i];
                Vector2 r = p.to - centre;
                // Each pixel flies outward from the centre, ±0.5 rad off its own direction.
                float a = Mathf.Atan2(r.y, r.x) + UnityEngine.Random.Range(-0.5f, 0.5f);
                p.from = p.to;
                p.v = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(ScatterMin, ScatterMax);
                job.px[i] = p;
            }
            jobs.Add(job);
            return true;
        }

        /// <summary>Fraction gone at each frame of the lost-ghost dissolve, two frames per key.</summary>
        public static float LoseGone(int frame) => frame < 0 ? 0f : PixelMotion.Key(LoseKeys, frame / LoseFramesPerKey);

        /// <summary>
        /// A placement's ghost tore itself down (<see cref="BuildController.GhostLost"/>): snapshot its
        /// parts and dissolve them over <see cref="LoseFrames"/> frames, each pixel at a random rank
        /// against <see cref="LoseKeys"/>.
        /// </summary>
        private void OnGhostLost(IReadOnlyList<UnityEngine.SpriteRenderer> parts)
        {
            if (parts == null || parts.Count == 0) return;
            var job = new Job
            {
                lose = true, sampled = true,
                start = WaterTD.ArtPipeline.VisualClock.Now,
            };
            // Sample does not use the building, so a null one is fine here.
            if (!Sample(null, new List<UnityEngine.SpriteRenderer>(parts), job.px) || job.px.Count == 0)
                return;
            for (int i = 0; i < job.px.Count; i++)
            {     // cut: the pixel's rank in the dissolve
                var p = job.px[i];
                p.cut = UnityEngine.Random.value;
                job.px[i] = p;
            }
            jobs.Add(job);
        }

        private void LateUpdate()
        {
            // Once the mesh exists this keeps running with no jobs, so the Clear and Apply below
            // empty it after the last job.
            if (jobs.Count == 0 && turretCells == null) return;          // the common case: nothing building
            float dt = Mathf.Min(Time.deltaTime, LandFlashSeconds);      // a stalled frame must not jump a fall
            var cells = TurretCells();
            cells.Clear();
            // Walks backwards so RemoveAt does not skip the next job.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                var job = jobs[i];
                if (job.lose)
                {
                    int frame = PixelMotion.FrameAt(
                        WaterTD.ArtPipeline.VisualClock.Now - job.start);
                    float gone = LoseGone(frame);                  // the whole shape has gone: done
                    // A negative frame means the clock is before the start, and the job is
                    // dropped.
                    if (gone >= 1f || frame < 0) { jobs.RemoveAt(i); continue; }
                    foreach (var p in job.px)
                    {
                        // A pixel whose rank is below the gone fraction has dissolved.
                        if (p.cut < gone) continue;
                        cells.Quad(p.to, p.c, 1);
                    }
                    continue;
                }
                if (job.scatter)
                {
                    job.t += dt;
                    float u = job.t / job.end;
                    if (u >= 1f) { jobs.RemoveAt(i); continue; }     // fully Dark
                    float s = FieldPixels.Coast(1f, ScatterDrag, job.t);
                    foreach (var p in job.px)
                    {
                        var dark = ScatterTone(p.c, u);
                        if (dark.HasValue)
                            cells.Quad(p.from + p.v * s, dark.Value, 1);
                    }
                    continue;
                }
                // Without a building the job has nothing to rebuild or re-enable.
                if (job.b == null) { jobs.RemoveAt(i); continue; }   // nobody to rebuild

                if (!job.sampled)
                {
                    if (!Sample(job.b, job.hidden, job.px))
                    {
                        // A part without a sprite yet: wait a few frames, then sample only the parts that have one.
                        if (++job.tries < AssembleWaitFrames) continue;
                        if (!Sample(job.b, job.hidden.FindAll(sr => sr != null && sr.sprite != null), job.px))
                            continue;
                    }
                    job.sampled = true;
                    float longest = 0f;
                    float shortest = float.MaxValue;
                    for (int k = 0; k < job.px.Count; k++)
                    {
                        var p = job.px[k];
                        // Delay in seconds: row × 0.35 plus up to 0.1, e.g. the top row lands
                        // between 0.35 and 0.45 s.
                        p.delay = FallDelay(p.delay) + UnityEngine.Random.Range(0f, PixelSpread);
                        // Each pixel starts 1.2 to 2.1 units above its target, with up to ±0.19 of
                        // sideways drift.
                        p.from = p.to + new Vector2(UnityEngine.Random.Range(-0.19f, 0.19f),
                                                  UnityEngine.Random.Range(FallFromMin, FallFromMax));
                        longest = Mathf.Max(longest, p.delay);
                        shortest = Mathf.Min(shortest, p.delay);  // the first landing, which the sound is timed to
                        job.px[k] = p;
                    }
                    // e.g. longest delay 0.45 gives 0.45 + 0.3 + 0.05 = 0.8 s before the real
                    // renderers return.
                    job.end = longest + FallSeconds + LandFlashSeconds;
                    // With no pixels the sound falls at FallSeconds.
                    job.landsAt = (job.px.Count > 0 ? shortest : 0f) + FallSeconds;
                }

                job.t += dt;
                if (!job.thunked && job.t >= job.landsAt)
                {
                    job.thunked = true;
                    SoundKit.Placed(job.b.transform.position);   // with the first landing
                }
                if (job.t >= job.end)
                {
                    // Only the renderers hidden by Assemble are re-enabled.
                    foreach (var sr in job.hidden) if (sr != null) sr.enabled = true;
                    jobs.RemoveAt(i);
                    continue;
                }
                foreach (var p in job.px)
                {
                    float k = job.t - p.delay;
                    if (k < 0f) continue;
                    float u = k / FallSeconds;
                    // For LandFlashSeconds after a pixel lands it shows 60% toward white, then its
                    // own colour.
                    Color c = u >= 1f && k < FallSeconds + LandFlashSeconds
                        ? Color.Lerp(p.c, Color.white, 0.6f) : p.c;   // the cell's landing flash, then settles
                    // FallAt clamps u, so a landed pixel stays on its target.
                    cells.Quad(FallAt(p.from, p.to, u), c, 1);
                }
            }
            cells.Apply();
        }

        /// <summary>
        /// A scattered pixel's colour at elapsed fraction <paramref name="k"/>: darkening toward Dark
        /// in three steps; null once the scatter is over.
        /// </summary>
        public static System.Nullable<Color> ScatterTone(Color c, float k)
            => k >= 1f ? (System.Nullable<Color>)null : Color.Lerp(c, Dark, Mathf.Clamp((int)(k * 3f), 0, 2) / 3f);

        /// <summary>
        /// Mirrors Attach, so no event keeps calling into a destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            if (controller != null)
            {
                controller.Placed -= OnPlaced;
                controller.Moved -= OnMoved;
                controller.Selling -= OnSelling;
                controller.Reinforced -= OnReinforced;
                controller.Specialised -= OnSpecialised;
                controller.SpecNamed -= OnSpecNamed;
                controller.Refused -= OnRefused;
                controller.GhostLost -= OnGhostLost;
            }
            BuildableSystem.Undermined -= OnUndermined;
            BuildableSystem.Supernova -= OnSupernova;
        }

        /// <summary>The shape of every jump: stretch, then squash, then back to true.</summary>
        public static Vector2[] SquashKeys(int w, int h)
        {
            w = Mathf.Max(3, w); h = Mathf.Max(3, h);
            // e.g. 48×48 gives (50/48, 46/48), then (49/48, 47/48). The floor of 3 keeps the
            // heights positive.
            return new[] { new Vector2((w + 2f) / w, (h - 2f) / h), new Vector2((w + 1f) / w, (h - 1f) / h) };
        }

        /// <summary>Steps through the keys at 30 a second on the unscaled clock, then back to unit scale.</summary>
        public static void Squash(Transform t, Vector2[] keys)
        {
            if (t == null || keys == null || keys.Length == 0) return;
            t.localScale = new Vector3(keys[0].x, keys[0].y, 1f);
            // Each key lasts one frame at 30 fps: two keys take 1/15 s.
            Tween.Run(keys.Length / 30f, k =>
            {
                if (t == null) return;
                // The 0.001 guards against float rounding landing just under a key boundary.
                int i = Mathf.FloorToInt(k * keys.Length + 0.001f);
                t.localScale = i < keys.Length ? new Vector3(keys[i].x, keys[i].y, 1f) : Vector3.one;
            }, k => k, 0f, () => { if (t != null) t.localScale = Vector3.one; },
                scaled: false);
        }

        /// <summary>Squash keys sized to the building's first sprite; 48×48 when it has none.</summary>
        private static Vector2[] SquashKeysFor(Buildable b)
        {
            int w = 48, h = 48;
            var sr = b != null ? b.GetComponentInChildren<SpriteRenderer>() : null;
            if (sr != null && sr.sprite != null)
            {
                w = Mathf.RoundToInt(sr.sprite.rect.width);
                h = Mathf.RoundToInt(sr.sprite.rect.height);
            }
            return SquashKeys(w, h);
        }

        /// <summary>Holds full for the first half, then fades out linearly.</summary>
        public static float FadeTail(float k) => k < 0.5f ? 1f : 1f - (k - 0.5f) * 2f;

        /// <summary>
        /// Clamped to 0..count - 1; a count of zero or less gives 0.
        /// </summary>
        public static int Frame(float k, int count) => Mathf.Clamp((int)(k * count), 0, Mathf.Max(0, count - 1));

        private sealed class Job
        {
            public Buildable b;
            public float t;
            public float end;
            public float landsAt;
            public float start;
            public bool sampled;
            public bool scatter;
            public bool thunked;
            public bool lose;
            public int tries;
            public readonly List<SpriteRenderer> hidden = new();
            public readonly List<TPx> px = new();
        }

        private struct TPx
        {
            public Vector2 from;
            public Vector2 to;
            public Vector2 v;
            public float delay;
            public float cut;
            public Color c;
        }
    }
}
