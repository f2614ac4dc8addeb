/*
 * Draws the firing effect for one buildable from a child object that Attach creates. Each
 * LateUpdate polls the buildable's RoundShotTime. A new non-negative value fires one burst of
 * sprite pixels and, if CasingDue allows it, a brass casing. Step then moves and recolours every
 * live pixel by Time.time. Finished pixels are hidden and pushed onto a free stack, and Spawn pops
 * from that stack before it creates new ones.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Buildables {
    /// <summary>One burst at the firing barrel: a tip dot, a forward pixel and side pixels,
    /// each stepping down the ramp over its own life, plus a brass casing thrown sideways at
    /// most <see cref="CasingsPerSecond"/> times a second.</summary>
    public class MuzzleFlash : MonoBehaviour {
        public const float BarrelLength = 0.97f; // along the nozzle's right axis
        static readonly Color32[] Brass = { new Color32(208, 154, 60, 255),
                                   new Color32(142, 94, 34, 255), new Color32(70, 44, 20, 255) };

        public const float DotScale = 1.6f;
        /// <summary>Side pixels are drawn only when shots come at least this far apart.</summary>
        public const float SideCutoff = 1f / 60f;
        /// <summary>
        /// Cannon-spec bursts multiply the reach and the life of every pixel by this.
        /// </summary>
        public const float HeavyScale = 1.7f;
        static readonly Color[] Ramp = { new Color32(255, 246, 216, 255), new Color32(255, 215, 90, 255),
                                         new Color32(255, 138, 42, 255) };
        public const float TipSeconds = 0.06f;
        const int TipTones = 2;
        /// <summary>
        /// -1 means no shot seen yet. A burst fires only when RoundShotTime changes, so a shot time
        /// that stays the same over many frames gives exactly one burst.
        /// </summary>
        float lastShot = -1;
        /// <summary>
        /// -1 lets CasingDue pass the first shot unconditionally.
        /// </summary>
        float lastCasing = -1;
        public const float ForwardSeconds = 0.11f; // a forward pixel's flight
        public const float SideSeconds = 0.1f;     // each side pixel's flight

        public const float CasingsPerSecond = 12f;
        public const float CasingHoldMin = 1.2f;
        public const float CasingHoldMax = 1.8f;

        Buildable buildable;
        Transform nozzle;
        readonly List<Px> live = new List<Px>();
        readonly Stack<Px> free = new Stack<Px>();

        /// <summary>
        /// A null buildable or nozzle makes this do nothing. The effect object is a child of the
        /// buildable, not of the nozzle, so its pixels are placed in world space from nozzle
        /// readings.
        /// </summary>
        public static void Attach(Buildable b, Transform nozzle) {
            if (b == null || nozzle == null) return;
            var go = new GameObject("Muzzle");
            go.transform.SetParent(b.transform, false);
            var fx = go.AddComponent<MuzzleFlash>();
            fx.buildable = b;
            fx.nozzle = nozzle;
        }

        void LateUpdate() {
            if (buildable == null || nozzle == null) return;
            float shotAt = buildable.RoundShotTime;
            if (shotAt >= 0 && shotAt != lastShot) {
                lastShot = shotAt;
                Burst(buildable.Has(SpecKind.Cannon), buildable.RoundInterval);
                if (CasingDue(shotAt, lastCasing)) {
                    lastCasing = shotAt;
                    Casing();
                }
            }
            Step(Time.time);
        }

        /// <summary>
        /// At 12 per second the gap is 1/12 ≈ 0.0833 s. With shots at 0, 0.05 and 0.10, only the
        /// shots at 0 and 0.10 throw casings. The 1e-4 slack lets a gap of exactly 1/12 count when
        /// the float subtraction lands just under it.
        /// </summary>
        public static bool CasingDue(float shot, float last) => last < 0 || shot - last >= 1f / CasingsPerSecond - 1e-4f;

        void Casing() {
            var ring = FieldPixels.Current;
            // Without a shared pixel field, no casing is thrown, but lastCasing has already moved
            // on.
            if (ring == null) return;
            Vector2 align = nozzle.right;            // the barrel's own axis
            // The axis turned a quarter turn clockwise, (x, y) to (y, -x), so casings leave from
            // one fixed side of the barrel.
            Vector2 side = new Vector2(align.y, -align.x);
            Vector2 at = (Vector2)transform.position + side * 0.3f;
            Vector2 v = side * Random.Range(1.1f, 1.9f) + align * Random.Range(-0.45f, 0.45f);
            ring.Bounce(at, v, 0.3f, Random.Range(2.4f, 3.4f), Random.Range(CasingHoldMin, CasingHoldMax), Brass);
        }

        void Burst(bool heavy, float interval) {
            float scale = heavy ? HeavyScale : 1f;
            // The barrel tip in world space, measured along the nozzle's local x axis.
            Vector3 tip = nozzle.TransformPoint(new Vector3(BarrelLength, 0f, -0.1f));
            var right = (Vector2)nozzle.right;
            float aim = Mathf.Atan2(right.y, right.x);
            Spawn(tip, tip, TipSeconds * scale, TipTones, false);
            Throw(tip, aim, 0f, Random.Range(0.45f, 0.6f) * scale, ForwardSeconds * scale);
            for (int i = 0, n = SidePixels(interval, heavy); i < n; i++) {
                // In radians from the aim: i = 0 gives +0.9, 1 gives -0.9, 2 gives +0.45 and 3
                // gives -0.45. Two-pixel bursts use only the wide pair.
                float angle = (i < 2 ? 0.9f : 0.45f) * ((i & 1) == 0 ? 1f : -1f);
                Throw(tip, aim, angle + Random.Range(-0.15f, 0.15f), Random.Range(0.2f, 0.3f) * scale,
                      Random.Range(0.8f, 1f) * SideSeconds * scale);
            }
        }

        void Throw(Vector3 tip, float aim, float angle, float reach, float life) {
            float a = aim + angle;
            Vector3 to = tip + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * reach;
            Spawn(tip, to, life, Ramp.Length, true);
        }

        void Spawn(Vector3 from, Vector3 to, float life, int tones, bool eased) {
            // Reuses a pooled pixel when one is free. Every field is overwritten below, so nothing
            // from its last use carries over.
            Px p = free.Count > 0 ? free.Pop() : NewPx();
            p.from = from;
            p.to = to;
            p.start = Time.time;
            p.life = life;
            p.tones = tones;
            p.eased = eased;
            var t = p.sr.transform;
            t.position = from;
            t.rotation = Quaternion.identity;
            Vector3 ls = transform.lossyScale;
            // Dividing by the parent's world scale gives each spark the world size DotScale
            // whatever the turret's scale. The 1e-4 floor keeps a zero scale from dividing by
            // zero.
            t.localScale = new Vector3(DotScale / Mathf.Max(1e-4f, ls.x), DotScale / Mathf.Max(1e-4f, ls.y), 1f);
            // A reused pixel may still show its last tone.
            p.sr.color = Ramp[0];
            p.sr.gameObject.SetActive(true);
            live.Add(p);
        }

        void Step(float now) {
            for (int i = live.Count - 1; i >= 0; i--) {
                var p = live[i];
                float u = (now - p.start) / p.life;
                // A renderer destroyed from outside ends the pixel here instead of throwing on the
                // next access.
                if (u >= 1f || p.sr == null) {
                    if (p.sr != null) p.sr.gameObject.SetActive(false);
                    live.RemoveAt(i);
                    free.Push(p);
                    continue;
                }
                u = Mathf.Max(0f, u);
                // An ease-out cubic: at u = 0.5, d = 0.875, so thrown pixels dart out and settle.
                float d = p.eased ? 1f - (1f - u) * (1f - u) * (1f - u) : u;
                p.sr.transform.position = Vector3.Lerp(p.from, p.to, d);
                // The tip dot passes 2 tones, so it uses only the first two ramp colours. Thrown
                // pixels use all 3, and at u = 0.5 they show (int)1.5 = 1.
                p.sr.color = Ramp[ToneAt(u, p.tones)];
            }
        }

        Px NewPx() {
            var go = new GameObject("Spark");
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = ProceduralSprites.Pixel();
            sr.sortingOrder = 11;
            return new Px { sr = sr };
        }

        /// <summary>Heavy bursts throw four side pixels; others two, or none when shots come
        /// closer than <see cref="SideCutoff"/>.</summary>
        public static int SidePixels(float interval, bool heavy) => heavy ? 4 : (interval >= SideCutoff ? 2 : 0);

        /// <summary>The ramp tone at life fraction <paramref name="k01"/>: each tone holds an
        /// equal share of the life.</summary>
        public static int ToneAt(float k01, int tones)
            => Mathf.Clamp((int)(k01 * tones), 0, tones - 1);

        /// <summary>
        /// A class rather than a struct, so live and free hold the same record and Step's changes
        /// persist.
        /// </summary>
        sealed class Px {
            public SpriteRenderer sr;
            public Vector3 from, to;
            public float start, life;
            public int tones;
            public bool eased;
        }
    }
}
