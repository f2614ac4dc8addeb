/*
 * Create makes one SpriteRenderer for each spawn zone and lays them all out at a scale guessed
 * from the map size. Afterwards, LateUpdate lays them out again whenever the camera rig's fitted
 * size changes the integer scale. A caller drives each zone through Step with the seconds until it
 * opens, a building flag and the level-ended flag. Step moves the zone from waiting, through
 * opened (a flash and then a fade), or into ending (a fade from the current alpha), until it is
 * done and stops changing. Paint turns that state into visibility, alpha and scale, multiplying
 * the flash bump by the idle pulse from the zone's own clock.
 */
using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    /// Caution signs behind each spawn zone. A sign waits at reduced alpha,
    /// flashes once when its zone opens, then fades out and is done; when
    /// the level ends, any sign still showing fades out as well.
    public class CautionSigns : MonoBehaviour
    {
        public const string SignKey = "fx.caution";
        public const int SortingOrder = 5;
        /// Share of the fitted orthographic height that sets the sign scale.
        public const float SignShare = 0.0320f;
        /// Damping exponent on that share.
        public const float SizeDamping = 0.8f;
        /// Alpha of a sign whose zone is not about to open.
        public const float LaterAlpha = 0.45f;
        public const float FlashSeconds = 0.2f;
        public const float FlashGrow = 0.3f;
        public const float FadeSeconds = 0.6f;
        /// The idle breath, peaking at 1 + PulseGrow once per PulseSeconds.
        public const float PulseGrow = 0.1f;
        public const float PulseSeconds = 1.2f;
        /// Gap between the zone's back rim and the sign, in sign pixels.
        public const float Inset = 0.75f;
        private Sprite signSprite;
        private int scale;
        private Camera rigCamera;
        private CameraRig rig;

        /// The pixel scale of a sign at a fitted orthographic size.
        public static int ScaleFor(float fittedOrtho)
        {
            // Example: fittedOrtho 50 gives 2·50·0.032 = 3.2, and 3.2^0.8 ≈ 2.54, which rounds to
            // 3. Small or negative sizes come out at 1.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Pow(
                2f * Mathf.Max(0f, fittedOrtho) * SignShare, SizeDamping)));
        }

        /// An estimate of the fitted orthographic size for before a live
        /// camera exists.
        public static float GuessOrtho(Vector2 mapHalf)
        {
            // Takes the larger of the half-height and the half-width scaled by 9/16, plus 15%. For
            // example, mapHalf (16, 8) gives max(8, 9) · 1.15 = 10.35.
            return Mathf.Max(mapHalf.y, mapHalf.x * 9f / 16f) * 1.15f;
        }

        public static Vector2 BackCentre(Vector2 centre, Vector2 size, Vector2 face)
        {
            // Steps back from the centre against face by half the size on each axis, so face (1,
            // 0) with size (4, 2) gives centre − (2, 0).
            return centre - Vector2.Scale(face, size * 0.5f);
        }

        /// Where a sign sits: behind the zone's back rim, pushed out by the
        /// sign art's own margin and Inset.
        public static UnityEngine.Vector2 SignAt(UnityEngine.Vector2 centre,
            UnityEngine.Vector2 size, UnityEngine.Vector2 face, float unit)
        {
            // A zero-length face falls back to pointing right.
            UnityEngine.Vector2 outward = face.sqrMagnitude > 1e-8f ? face.normalized : UnityEngine.Vector2.right;
            // Starts at the back rim and pushes further out by the art margin on the side facing
            // the zone, plus Inset scaled by the sign's pixel scale.
            return BackCentre(centre, size, outward) - outward * (RimOutside(-outward) + Inset * unit);
        }

        public static float Pulse(float t)
        {
            // Swings between 1 and 1 + PulseGrow over PulseSeconds.
            return 1f + 0.05f * (1f - Mathf.Cos(2f * Mathf.PI * t / PulseSeconds));
        }

        public static float WaitingAlpha(bool building, float secondsUntilOpen)
        {
            // A negative time hides the sign. While building, full alpha appears only at exactly
            // zero. Otherwise the sign goes full in the last second: 0.5 s gives 1 and 3 s gives
            // 0.45.
            if (secondsUntilOpen < 0f) return 0f;
            if (building) return secondsUntilOpen > 0f ? LaterAlpha : 1f;
            return secondsUntilOpen <= 1f ? 1f : LaterAlpha;
        }

        /// The sign's bounds, or false for a zone without a sign.
        public bool SignBounds(int i, out Bounds b)
        {
            b = default(Bounds);
            if (i < 0 || i >= zones.Count || zones[i].sign == null) return false;
            b = zones[i].sign.bounds;
            return true;
        }

        /// The sign art's margin on the given side, in sixteenths of a unit.
        public static float RimOutside(Vector2 outward)
        {
            // When the horizontal part dominates (ties included), the margin is 3/16; otherwise it
            // is 2/16 pointing up and 18/16 pointing down.
            return (Mathf.Abs(outward.x) >= Mathf.Abs(outward.y)
                ? 3 : (outward.y > 0f ? 2 : 18)) / 16f;
        }
        public SpriteRenderer SignOf(int i) { return zones[i].sign; }
        public int Scale { get { return scale; } }
        public int ZoneCount { get { return zones.Count; } }

        public static CautionSigns Create(Transform parent, LevelAsset.SpawnZone[] spawnZones, Vector2[] faces, Vector2 mapHalf)
        {
            var go = new GameObject("CautionSigns");
            go.transform.SetParent(parent, false);
            var signs = go.AddComponent<CautionSigns>();
            SpriteLibrary lib = SpriteLibrary.Load();
            // Uses the sprite only when the library holds real art for the key; otherwise the
            // renderers are still made, just without a sprite.
            if (lib != null && lib.HasReal(SignKey)) signs.signSprite = lib.Resolve(SignKey);
            int n = spawnZones != null ? spawnZones.Length : 0;
            for (int i = 0; i < n; i++)
            {
                var z = new Zone
                {
                    centre = spawnZones[i].center,
                    size = spawnZones[i].Size,
                    face = faces != null && i < faces.Length ? faces[i] : Vector2.right
                };
                z.sign = signs.NewRenderer("Caution " + i, signs.signSprite);
                signs.zones.Add(z);
            }
            // No live camera exists yet, so the first layout uses the guessed orthographic size.
            signs.Relayout(ScaleFor(GuessOrtho(mapHalf)));
            return signs;
        }

        private SpriteRenderer NewRenderer(string name, Sprite sprite)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingOrder = SortingOrder;
            return sr;
        }

        public void Relayout(int newScale)
        {
            // The scale is clamped to at least 1, and it is the value Place and Set use for
            // localScale.
            scale = Mathf.Max(1, newScale);
            for (int i = 0; i < zones.Count; i++)
            {
                Zone z = zones[i];
                z.signAt = SignAt(z.centre, z.size, z.face, scale);
                Place(z.sign.transform, z.signAt);
                Paint(z);
            }
        }

        private void Place(Transform t, Vector2 at)
        {
            t.position = new Vector3(at.x, at.y, -0.3f);
            t.localScale = new Vector3(scale, scale, 1f);
        }

        /// Advances zone i's sign: waiting, flashing open, fading out.
        public void Step(int i, float secondsUntilOpen, bool building, bool ended, float dt)
        {
            if (i < 0 || i >= zones.Count) return;
            Zone z = zones[i];
            if (z.done) return;
            z.clock += dt;
            // The end is caught once: the fade starts from whatever alpha is showing, and opened
            // is cleared so Paint adds no flash.
            if (ended && !z.ending)
            {
                z.ending = true;
                z.opened = false;
                z.since = 0f;
                z.fadeFrom = z.alpha;
            }
            if (z.ending)
            {
                z.since += dt;
                z.alpha = z.fadeFrom * (1f - Mathf.Clamp01(z.since / FadeSeconds));
                if (z.since >= FadeSeconds) z.done = true;
                Paint(z);
                return;
            }
            if (!z.opened)
            {
                // A building zone with a negative time finishes at once and is hidden, without
                // flashing.
                if (building && secondsUntilOpen < 0f)
                {
                    z.done = true;
                    Paint(z);
                    return;
                }
                // Opening needs both not building and a time that has reached zero; every other
                // case keeps the sign waiting.
                if (!building && secondsUntilOpen <= 0f)
                {
                    z.opened = true;
                    z.since = 0f;
                }
                else
                {
                    z.alpha = WaitingAlpha(building, secondsUntilOpen);
                    Paint(z);
                    return;
                }
            }
            z.since += dt;
            // The sign holds full alpha for FlashSeconds, then fades linearly over FadeSeconds and
            // is done 0.8 s after opening. For example, since = 0.5 gives fade 0.3 and alpha 0.5.
            float fade = z.since - FlashSeconds;
            z.alpha = fade <= 0f ? 1f : 1f - Mathf.Clamp01(fade / FadeSeconds);
            if (fade >= FadeSeconds) z.done = true;
            Paint(z);
        }

        private void Paint(Zone z)
        {
            // A sign is shown only while the zone is not done and its alpha is above about zero.
            bool on = !z.done && z.alpha > 0.001f;
            // For FlashSeconds after opening, the scale rises along a sine from 1 to 1.3 and back
            // to 1.
            float flash = z.opened && z.since < FlashSeconds
                ? 1f + FlashGrow * Mathf.Sin(Mathf.PI * z.since / FlashSeconds)
                : 1f;
            Color col = new Color(1f, 1f, 1f, Mathf.Clamp01(z.alpha));
            Set(z.sign, on, col, flash * Pulse(z.clock));
        }

        private void Set(SpriteRenderer sr, bool on, Color col, float scaleBy)
        {
            if (sr == null) return;
            sr.enabled = on;
            if (!on) return;
            sr.color = col;
            // Overwrites the localScale set by Place, so the pulse and flash apply on top of the
            // base scale.
            sr.transform.localScale = new Vector3(scale * scaleBy, scale * scaleBy, 1f);
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            if (cam != rigCamera)
            {
                rigCamera = cam;
                rig = cam.GetComponent<CameraRig>();
            }
            // Returns early when there is no rig, no fitted size yet, or the same size as last
            // time; lastOrtho starts at −1, so the first positive size is always checked.
            if (rig == null || rig.FittedOrtho <= 0f || Mathf.Approximately(rig.FittedOrtho, lastOrtho)) return;
            lastOrtho = rig.FittedOrtho;
            int s = ScaleFor(lastOrtho);
            // Lays out again only when the rounded pixel scale actually changes.
            if (s != scale) Relayout(s);
        }

        public bool Showing(int i)
        {
            return zones[i].sign != null && zones[i].sign.enabled;
        }

        private readonly List<Zone> zones = new List<Zone>();
        private float lastOrtho = -1f;

        /// <summary>
        /// Per-zone state: since times the current phase, clock runs from the first Step and drives
        /// the pulse, and fadeFrom holds the alpha captured when the level ended.
        /// </summary>
        private sealed class Zone
        {
            public Vector2 centre;
            public Vector2 size;
            public Vector2 face;
            public SpriteRenderer sign;
            public Vector2 signAt;
            public bool opened;
            public bool ending;
            public bool done;
            public float since;
            public float clock;
            public float alpha = 1f;
            public float fadeFrom = 1f;
        }
    }
}
