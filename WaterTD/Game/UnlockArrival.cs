using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    /// <summary>
    /// The little ceremony when a turret or ability slot opens for the first time:
    /// the lock shakes, breaks into pieces that fall away behind a white flash and
    /// sparks, and the kind is marked as seen. It draws on its own overlay beside
    /// the slot.
    /// </summary>
    public static class UnlockArrival
    {
        // Wait before a slot's reveal starts, per family.
        public const float TurretBeat = 0.6f;
        public const float AbilityBeat = 0.4f;

        /// <summary>The frame where the lock breaks.</summary>
        public const int SnapFrame = 10;
        /// <summary>
        /// Frames from the snap to Finish. A reveal runs SnapFrame + 26 = 36 frames after its
        /// start.
        /// </summary>
        public const int AfterSnapFrames = 26;

        /// <summary>
        /// Gap between consecutive new slots (~0.27s): a sweep through several turrets
        /// reads as a ROLL, not as all of them snapping open on the same frame.
        /// </summary>
        public const int StaggerFrames = 8;

        /// <summary>
        /// How long a slot shows its still lock before the reveal starts, staggered by
        /// its order. Slot-relative, so a slot that is shown later still gets its wait.
        /// </summary>
        public static float StartDelay(bool turret, int order) =>
            (turret ? TurretBeat : AbilityBeat) + Mathf.Max(0, order) * StaggerFrames / PixelMotion.Fps;

        /// <summary>Whether a slot of this kind still owes its reveal.</summary>
        public static bool Owed(bool turret, int kind)
        {
            // Bits only cover kinds 0 to 31. Any other kind is never owed.
            if (kind < 0 || kind >= 32) return false;
            return ((turret ? MetaHooks.NewTurrets : MetaHooks.NewAbilities) & (1u << kind)) != 0;
        }

        /// <summary>
        /// One run per Button instance. A finished run stays here, so the same button never replays
        /// its reveal in a session.
        /// </summary>
        static readonly Dictionary<Button, Run> runs = new();
        static readonly Dictionary<Sprite, Sprite> whites = new();

        // Launch velocity of each broken-off lock piece (px/s); gravity pulls them down.
        static readonly Vector2[] Throw =
        {
            new(14f, 230f), new(-95f, 190f), new(95f, 190f), new(-125f, 110f), new(125f, 110f),
        };

        /// <summary>
        /// In px/s². Together with Throw and u (seconds), this gives each piece its arc.
        /// </summary>
        const float Gravity = 520f;

        /// <summary>Clears the static state between play sessions.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlaySession()
        {
            runs.Clear();
            whites.Clear();
            dips.Clear();
            live = 0;
        }

        /// <summary>
        /// How many reveals are not finished yet. <see cref="End"/> and
        /// <see cref="EndAll"/> skip the walk entirely at zero.
        /// </summary>
        static int live;

        /// <summary>True while any reveal is unfinished.</summary>
        public static bool Playing => live > 0;

        /// <summary>
        /// Cut every unfinished reveal of one family - the turrets or the abilities.
        /// </summary>
        public static void End(bool turrets)
        {
            if (live == 0) return;
            foreach (var r in runs.Values)
                if (!r.done && r.turret == turrets)
                    Cut(r);
        }

        /// <summary>
        /// Cut EVERY unfinished reveal, both families.
        /// </summary>
        public static void EndAll()
        {
            if (live == 0) return;
            foreach (var r in runs.Values)
                if (!r.done) Cut(r);
        }

        /// <summary>
        /// Cut one reveal to its finish; it only counts as shown if it had already started.
        /// </summary>
        static void Cut(Run r) => Finish(r, !float.IsNaN(r.startAt) && VisualClock.Now >= r.startAt);

        /// <summary>
        /// Draw one frame. <paramref name="touched"/> means the player already selected
        /// the slot, so the reveal finishes at once.
        /// </summary>
        public static void Tick(HudSkin.Slot slot, bool turret, int kind, int order, bool touched)
        {
            if (slot == null || slot.Button == null) return;
            if (!runs.TryGetValue(slot.Button, out var r))
            {
                // A destroyed Button leaves its Run behind.
                List<Button> stale = null;
                // A destroyed Button compares equal to null under Unity's equality, so its key
                // shows up here.
                foreach (var k in runs.Keys)
                    if (k == null) (stale ??= new List<Button>()).Add(k);
                if (stale != null)
                    foreach (var k in stale)
                    {
                        // Only unfinished runs are counted in live.
                        if (!runs[k].done) live--;
                        runs.Remove(k);
                    }
                if (live < 0) live = 0;
                // Order and kind are fixed when the run is made. Later ticks with different values
                // do not change them.
                r = new Run { slot = slot, rt = (RectTransform)slot.Button.transform, turret = turret, kind = kind, order = order };
                runs[slot.Button] = r;
                live++;
            }
            if (r.done) return;
            if (touched) { Finish(r, true); return; }

            float now = VisualClock.Now;
            // The delay counts from the first frame the slot is shown, not from the first tick.
            if (float.IsNaN(r.startAt) && Shown(r.rt)) r.startAt = now + StartDelay(turret, r.order);
            // -1 means still waiting. Step draws that as the still, locked look.
            int f = float.IsNaN(r.startAt) || now < r.startAt ? -1 : PixelMotion.FrameAt(now - r.startAt);
            // Keeps the overlay on the slot if the slot moves.
            if (r.layer != null) r.layer.position = r.rt.TransformPoint(r.rt.rect.center);
            Step(r, f);
        }

        static bool Shown(RectTransform rt)
        {
            // Any ancestor CanvasGroup below 0.99 alpha counts as hidden, so a panel that is
            // fading in does not start the clock.
            if (!rt.gameObject.activeInHierarchy) return false;
            for (Transform t = rt; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.alpha < 0.99f) return false;
            }
            return true;
        }

        static void LockedLook(HudSkin.Slot s)
        {
            if (!s.Lock.gameObject.activeSelf) s.Lock.gameObject.SetActive(true);
            s.Bg.sprite = s.Disabled;
            s.IconImage.color = HudSkin.IconLocked;
            if (s.Hotkey != null) s.Hotkey.color = HudSkin.InkSoft;
            if (s.Count != null) s.Count.enabled = false;
        }

        // ---- the reveal, frame by frame ----

        static void Step(Run r, int f)
        {
            var slot = r.slot;
            // Before the snap the lock shakes ±2 px, switching every two frames. f = -1 holds it
            // centred.
            if (f < SnapFrame)
            {
                LockedLook(slot);
                slot.Lock.rectTransform.anchoredPosition = f >= 0
                    ? new Vector2(f / 2 % 2 == 0 ? 2f : -2f, 0f) : Vector2.zero;
                return;
            }
            int t = f - SnapFrame;
            Layer(r);

            if (!r.snapped)
            {
                r.snapped = true;
                slot.Lock.rectTransform.anchoredPosition = Vector2.zero;
                // May add nothing if the art can't be read. Then there are no pieces, only the
                // flash and sparks.
                CutLock(slot.Lock.sprite, r.real, r.white);
                for (int i = 0; i < r.real.Count; i++)
                {
                    var piece = Px(r.layer, "LockPiece", Color.white, new Vector2(40f, 40f));
                    piece.sprite = r.white[i];
                    r.pieces.Add(piece);
                }
                r.flash = Px(r.layer, "Flash", Color.white, new Vector2(40f, 40f));
                r.flash.sprite = White(slot.Normal);
                // Drawn behind the pieces and sparks.
                r.flash.transform.SetAsFirstSibling();
                r.sparkH = Px(r.layer, "Spark", Color.white, new Vector2(17f, 1f));
                r.sparkV = Px(r.layer, "Spark", Color.white, new Vector2(1f, 17f));
                r.sparkBox = Px(r.layer, "Spark", Color.white, new Vector2(5f, 5f));
            }

            // The flash holds two frames; the spark cross shrinks over six.
            r.flash.enabled = t < 2;
            bool on = t < 6;
            // Spark arms are 17, 11 and then 5 px across frames 0-1, 2-3 and 4-5. The centre box
            // shrinks 5, 3, 1.
            float size = t < 2 ? 17f : (t < 4 ? 11f : 5f);
            float thick = t < 2 ? 5f : (t < 4 ? 3f : 1f);
            r.sparkH.enabled = r.sparkV.enabled = r.sparkBox.enabled = on;
            r.sparkH.rectTransform.sizeDelta = new Vector2(size, 1f);
            r.sparkV.rectTransform.sizeDelta = new Vector2(1f, size);
            r.sparkBox.rectTransform.sizeDelta = new Vector2(thick, thick);

            // Both frames of a hold share one time. t = 0 or 1 gives 1/Fps, and t = 2 or 3 gives
            // 3/Fps.
            float u = (t / 2 * 2 + 1) / PixelMotion.Fps;          // the arc sampled at the middle of each two-frame hold
            for (int i = 0; i < r.pieces.Count; i++)
            {
                var p = r.pieces[i];
                p.sprite = r.real[i];
                // At most five pieces exist, one per Throw entry. Rounding keeps them on whole
                // pixels.
                p.rectTransform.anchoredPosition = Whole(Throw[i % Throw.Length] * u + new Vector2(0f, -Gravity * u * u));
                // Solid for 18 frames, then blinking every two frames until frame 24.
                p.enabled = t < 18 || (t < 24 && t / 2 % 2 == 0);
            }
            // The pipeline burst fires once, as the flash ends.
            if (t >= 2 && !r.burst) { r.burst = true; Burst(r.layer); }

            // Whole pixels only: the slot's contents dip as the lock breaks.
            Offset(r.rt, t < 2 ? 0 : (t < 4 ? 1 : (t < 8 ? 2 : (t < SnapFrame ? 1 : 0))));
            if (slot.Count != null)
            {
                // The count stays hidden until t = 8 and is white for t 8-9.
                slot.Count.enabled = t >= 8;
                if (t >= 8 && t < SnapFrame) slot.Count.color = Color.white;
            }
            if (t >= AfterSnapFrames) Finish(r, true);
        }

        /// <summary>
        /// Break the lock sprite into up to five pieces: one fixed region near the top,
        /// then the rest split into four quadrants. Each piece gets a white twin of the
        /// same shape. Needs a readable texture.
        /// </summary>
        static void CutLock(Sprite art, List<Sprite> pieces, List<Sprite> twins)
        {
            if (art == null || art.texture == null || !art.texture.isReadable) return;
            var r = art.textureRect;                                // textures ride in an atlas: the rect is the slice
            int w = (int)r.width, h = (int)r.height;
            // The whole texture is read, so the slice is found at (ox + x, oy + y) with texW as
            // the stride.
            var src = art.texture.GetPixels32();
            int texW = art.texture.width, ox = (int)r.x, oy = (int)r.y;

            for (int p = 0; p < 5; p++)
            {
                var px = new Color32[w * h];
                var twin = new Color32[w * h];
                bool any = false;
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = src[(oy + y) * texW + ox + x];
                    if (c.a == 0) continue;
                    int dy = h - 1 - y;                             // texture rows count from the bottom: flip
                    // Piece 0's region is given in pixels measured from the top of the slice.
                    bool base_ = dy >= 17 && dy <= 28 && x >= 12 && x <= 31
                              || dy >= 11 && dy <= 16 && x >= 17 && x <= 28;
                    // Outside piece 0, top-left is 1, top-right 2, bottom-left 3 and bottom-right
                    // 4. dy counts from the top.
                    int owner = base_ ? 0 : 1 + (x >= w / 2 ? 1 : 0) + (dy < h / 2 ? 0 : 2);
                    if (owner != p) continue;
                    px[y * w + x] = c;
                    twin[y * w + x] = new Color32(255, 255, 255, 255);
                    any = true;
                }
                // Empty pieces are skipped, so real and white stay paired index for index but may
                // hold fewer than five.
                if (!any) continue;
                pieces.Add(Make(px, w, h));
                twins.Add(Make(twin, w, h));
            }
        }

        static void Finish(Run r, bool shown)
        {
            // Cut, End and touch can all reach here, but the flags, bits and callback only ever
            // run once per run.
            if (r.done) return;
            r.done = true;
            // Clamped because the destroyed-button walk in Tick can already have
            // decremented for this run.
            live = Mathf.Max(0, live - 1);
            var slot = r.slot;
            // dy 0 puts the children back at rest and restores the real plate.
            if (r.rt != null) Offset(r.rt, 0);
            if (slot.IconImage != null) slot.IconImage.enabled = true;
            if (slot.Count != null) slot.Count.enabled = true;
            if (slot.Lock != null) slot.Lock.rectTransform.anchoredPosition = Vector2.zero;
            Kill(r.layer);
            foreach (var s in r.real) Scrap(s);
            foreach (var s in r.white) Scrap(s);
            r.real.Clear(); r.white.Clear(); r.pieces.Clear();
            // Clearing the bit makes Owed false for this kind from now on.
            if (r.kind >= 0 && r.kind < 32)
            {
                if (r.turret) MetaHooks.NewTurrets &= ~(1u << r.kind);
                else MetaHooks.NewAbilities &= ~(1u << r.kind);
            }
            if (shown) MetaHooks.UnlockShown?.Invoke(r.turret, r.kind);
        }

        // ---- plumbing: an overlay that follows the real slot ----------------

        static void Layer(Run r)
        {
            if (r.layer != null) return;
            var go = new GameObject("UnlockArrival", typeof(RectTransform));
            // A sibling of the slot, drawn after it. ignoreLayout stops a layout group from moving
            // it.
            go.transform.SetParent(r.rt.parent, false);
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            go.transform.SetAsLastSibling();
            r.layer = (RectTransform)go.transform;
            r.layer.anchorMin = r.layer.anchorMax = r.layer.pivot = new Vector2(0.5f, 0.5f);
            r.layer.sizeDelta = Vector2.zero;
            // A zero-size layer at the slot's centre, so piece and spark positions are offsets
            // from that centre.
            r.layer.position = r.rt.TransformPoint(r.rt.rect.center);
        }

        /// <summary>
        /// Shift a slot's plate and children by <paramref name="dy"/> pixels. The real
        /// plate goes transparent while a twin carrying its sprite, painted as the slot's
        /// first child, shifts with the children. Children are pinned to their collected
        /// rests, so repeated calls do not compound; dy 0 restores everything.
        /// </summary>
        static void Offset(RectTransform slot, int dy)
        {
            if (slot == null) return;
            dips.TryGetValue(slot, out var d);
            var bg = slot.GetComponent<Image>();

            if (dy == 0)
            {
                if (d == null) return;
                for (int i = 0; i < d.kids.Count; i++)
                    if (d.kids[i] != null) d.kids[i].anchoredPosition = d.rests[i];
                Kill(d.twin);
                if (bg != null) bg.canvasRenderer.SetAlpha(1f);
                dips.Remove(slot);
                return;
            }

            if (d == null)
            {
                d = new Dip();
                // Children are collected before the twin is added, so the twin moves through its
                // own offsets rather than as a child. Rests are recorded once, at the first
                // non-zero call.
                foreach (Transform t in slot)
                {
                    d.kids.Add((RectTransform)t);
                    d.rests.Add(((RectTransform)t).anchoredPosition);
                }
                var go = new GameObject("PlateTwin", typeof(RectTransform));
                go.transform.SetParent(slot, false);
                go.AddComponent<LayoutElement>().ignoreLayout = true;
                go.transform.SetAsFirstSibling();
                d.twin = go.AddComponent<Image>();
                d.twin.raycastTarget = false;
                var trt = d.twin.rectTransform;
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                dips[slot] = d;
            }
            if (bg != null)
            {
                bg.canvasRenderer.SetAlpha(0f);                     // the twin IS the plate while the contents are shifted
                d.twin.sprite = bg.sprite;
            }
            var twin = d.twin.rectTransform;
            // With stretch anchors, equal offsetMin and offsetMax move the twin by dy in y without
            // changing its size.
            twin.offsetMin = twin.offsetMax = new Vector2(0f, dy);
            for (int i = 0; i < d.kids.Count; i++)
                if (d.kids[i] != null) d.kids[i].anchoredPosition = d.rests[i] + new Vector2(0f, dy);
        }

        /// <summary>
        /// The unlock FX animation from the art pipeline, played once over the slot in
        /// 0.32s and then destroyed. No pipeline sprite = no burst.
        /// </summary>
        static void Burst(Transform parent)
        {
            var lib = SpriteLibrary.Load();
            var key = SpriteKeys.Fx("unlock");
            if (!lib.HasReal(key)) return;
            var frames = lib.ResolveFrames(key);
            if (frames == null || frames.Length == 0) return;
            var img = Px(parent, "UnlockBurst", Color.white, new Vector2(48f, 48f));
            img.transform.SetAsLastSibling();
            img.sprite = frames[0];
            int last = frames.Length - 1;
            var go = img.gameObject;
            Tween.Run(0.32f, t =>
            {
                // t runs 0 to 1 across the frames. The clamp keeps t = 1 on the last frame.
                if (img != null) img.sprite = frames[Mathf.Clamp(Mathf.FloorToInt(t * frames.Length), 0, last)];
            }, t => t, 0f, () => { if (go != null) Object.Destroy(go); });
        }

        static Image Px(Transform parent, string name, Color colour, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = go.AddComponent<Image>();
            // A single-pixel sprite, stretched to sizeDelta and tinted with the given colour.
            img.sprite = ProceduralSprites.Pixel();
            img.color = colour;
            img.raycastTarget = false;
            return img;
        }

        static Sprite Make(Color32[] px, int w, int h)
        {
            // Each call owns a fresh texture, which Scrap destroys along with the sprite.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 16f);
        }

        /// <summary>A white silhouette of the art for the flash, cached per sprite.</summary>
        static Sprite White(Sprite art)
        {
            if (art == null || art.texture == null || !art.texture.isReadable) return ProceduralSprites.Pixel();
            // A cached twin that has since been destroyed compares equal to null and is rebuilt.
            if (whites.TryGetValue(art, out var s) && s != null) return s;
            var r = art.textureRect;
            int w = (int)r.width, h = (int)r.height;
            // This fetch is already cropped to the slice, so index y*w + x matches Make's layout.
            var src = art.texture.GetPixels((int)r.x, (int)r.y, w, h);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
                if (src[i].a > 0.01f) px[i] = new Color32(255, 255, 255, 255);
            return whites[art] = Make(px, w, h);
        }

        static void Scrap(Sprite s)
        {
            if (s != null) { Object.Destroy(s.texture); Object.Destroy(s); }
        }

        static void Kill(Object o)
        {
            if (o != null) Object.Destroy(o is Component c ? c.gameObject : o);
        }

        static Vector2 Whole(Vector2 v) => new(Mathf.Round(v.x), Mathf.Round(v.y));

        sealed class Run
        {
            public HudSkin.Slot slot;
            public RectTransform rt, layer;
            public bool turret, done;
            public int kind;
            public bool snapped, burst;
            public float startAt = float.NaN;   // on VisualClock; NaN = waiting for the slot to become shown
            public int order;                   // sets the stagger
            public Image flash, sparkH, sparkV, sparkBox;
            public readonly List<Image> pieces = new();
            public readonly List<Sprite> real = new(), white = new();
        }

        static readonly Dictionary<RectTransform, Dip> dips = new();

        sealed class Dip
        {
            public Image twin;
            public readonly List<RectTransform> kids = new();
            public readonly List<Vector2> rests = new();
        }
    }
}
