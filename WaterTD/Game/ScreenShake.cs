using System.Collections.Generic;
using UnityEngine;
using WaterTD.ArtPipeline;
using UnityEngine.SceneManagement;

namespace WaterTD.Game {
    /// <summary>
    /// A belly blow on the one camera (or one canvas). Art-pixel amplitude at the game's
    /// 1/16 unit means five pixels is 0.31 units. Offsets are whole multiples of 0.0625,
    /// linearly ramped out, and quantised to a 30 Hz tick so the shake is stepped the way
    /// the rest of the game's motion is, not a per-frame drift.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class ScreenShake : MonoBehaviour {
        public const float ArtPixel = 0.0625f;
        public const float StepsPerSecond = 30f;

        private struct Jolt { public float amp; public float seconds; public float age; public float hold; public bool onUi; public RectTransform ui; }
        private readonly List<Jolt> jolts = new List<Jolt>();
        private readonly Dictionary<RectTransform, Vector2> uiOffsets = new Dictionary<RectTransform, Vector2>();
        private readonly List<RectTransform> uiKeys = new List<RectTransform>();

        private static ScreenShake live;
        private float clock;
        private int step = -1;

        private static ScreenShake Runner() {
            if (live != null) return live;
            if (!Application.isPlaying) return null;
            var go = new GameObject("ScreenShake");
            DontDestroyOnLoad(go);
            return live = go.AddComponent<ScreenShake>();
        }

        /// <summary>Shake the main camera: amplitude in art pixels, duration in seconds.</summary>
        public static void Kick(float artPixels, float seconds) => Add(artPixels, seconds, 0f, false, null);

        /// <summary>Shake a UI element: amplitude in canvas pixels, duration in seconds.</summary>
        public static void KickUi(RectTransform root, float pixels, float seconds) => Add(pixels, seconds, 0f, true, root);

        /// <summary>
        /// Hold the full amplitude for the first 0.67 of the duration, then decay, so the
        /// whole rumble reads as pressure building rather than a single jolt.
        /// </summary>
        public static void RumbleUi(RectTransform root, float pixels, float seconds) => Add(pixels, seconds, 0.67f, true, root);

        /// <summary>Stop every jolt playing on a UI element.</summary>
        public static void StopUi(RectTransform root) {
            if (live != null) live.jolts.RemoveAll(j => j.onUi && j.ui == root);
        }

        /// <summary>How many jolts are playing; zero when there is no runner.</summary>
        public static int Running => live != null ? live.jolts.Count : 0;

        private static void Add(float amp, float seconds, float hold, bool onUi, RectTransform ui) {
            if (amp <= 0f || seconds <= 0f || !GameSettings.ScreenShake) return;
            if (onUi && ui == null) return;
            var r = Runner();
            if (r == null) return;
            r.jolts.Add(new Jolt { amp = amp, seconds = seconds, hold = hold, onUi = onUi, ui = ui });
        }

        /// <summary>Jolt size at a given age: the full amplitude through hold of the run, then a linear ramp out.</summary>
        public static float Size(float amp, float seconds, float hold, float age) {
            if (age >= seconds) return 0f;
            float k = age / seconds;
            // Example: seconds 1, hold 0.67, age 0.835 gives k 0.835 and (0.835 - 0.67) / 0.33 =
            // 0.5, so half the amplitude. The Max guard keeps a hold of 1 from dividing by zero.
            return k <= hold ? amp : amp * (1f - (k - hold) / Mathf.Max(0.0001f, 1f - hold));
        }

        /// <summary>A point on a circle in art pixels, snapped to the nearest art pixel so the shake moves in the same stepped way the rest of the game does.</summary>
        public static Vector2 Offset(float size, int n, int salt) {
            // The angle falls in [0, PI), the upper half circle. The sign flip on odd steps puts
            // alternate steps on the opposite side, so the shake swings back and forth.
            float angle = Mathf.Repeat(Mathf.Sin((n + salt * 13) * 12.9898f) * 43758.5453f, 1f) * Mathf.PI;
            float sign = (n & 1) == 0 ? 1f : -1f;
            // The rounding gives whole art pixels. At size 5, a point at 30 degrees becomes (4, 3)
            // rather than (4.33, 2.5).
            return new Vector2(Mathf.Round(Mathf.Cos(angle) * size * sign), Mathf.Round(Mathf.Sin(angle) * size * sign));
        }

        private Camera shaken;
        private Vector3 camOffset;

        private void OnEnable() => SceneManager.sceneUnloaded += OnSceneUnloaded;
        private void OnDisable() => SceneManager.sceneUnloaded -= OnSceneUnloaded;

        // The runner is a DontDestroyOnLoad singleton, so camera jolts are dropped when a
        // scene unloads rather than carried onto the next scene's camera. UI jolts whose
        // root is gone drop themselves in LateUpdate.
        private void OnSceneUnloaded(Scene scene) => jolts.RemoveAll(j => !j.onUi);

        /// <summary>
        /// Runs before other scripts (execution order -10000), so the offset added last LateUpdate
        /// comes off before anything else reads or moves the camera or UI; every script then sees
        /// unshaken positions until LateUpdate adds the new offset.
        /// </summary>
        private void Update() {
            if (shaken != null && camOffset != Vector3.zero) shaken.transform.position -= camOffset;
            camOffset = Vector3.zero;
            if (uiOffsets.Count == 0) return;
            foreach (var kv in uiOffsets)
                if (kv.Key != null) kv.Key.anchoredPosition -= kv.Value;
            uiOffsets.Clear();
        }

        private void LateUpdate() {
            if (jolts.Count == 0) return;
            // Off at runtime means the shake this was kicked for is turned off, so it
            // leaves nothing behind to play after the setting changes.
            if (!GameSettings.ScreenShake) { jolts.Clear(); return; }

            // One clock for the whole run, so jolts that are still mid flight stay in step with each other.
            float dt = Mathf.Min(VisualClock.Delta, 0.1f);
            clock += dt;
            // Step only changes 30 times a second, so frames within one tick get the same point.
            step = Mathf.FloorToInt(clock * StepsPerSecond);

            // Write straight onto the transform, and remember exactly what was added so Update can take it off.
            float camera = 0f;
            uiKeys.Clear();
            for (int i = jolts.Count - 1; i >= 0; i--) {
                var j = jolts[i];
                // Size is sampled before age advances, so the first frame plays at full amplitude
                // and the last sample is taken before removal.
                float s = Size(j.amp, j.seconds, j.hold, j.age);
                j.age += dt;
                if (j.age >= j.seconds || (j.onUi && j.ui == null)) jolts.RemoveAt(i);
                else jolts[i] = j;

                // The camera takes the largest jolt rather than the sum.
                if (!j.onUi) { camera = Mathf.Max(camera, s); continue; }
                if (s <= 0f || j.ui == null) continue;
                // Largest bite per canvas, so two simultaneous kicks do not sum.
                uiOffsets.TryGetValue(j.ui, out var prev);
                // Salt 7 keeps UI offsets on a different path from the camera's salt 0 at the same
                // step.
                var o = Offset(s, step, 7);
                if (o.sqrMagnitude > prev.sqrMagnitude) uiOffsets[j.ui] = o;
                if (!uiKeys.Contains(j.ui)) uiKeys.Add(j.ui);
            }
            foreach (var ui in uiKeys)
                if (uiOffsets.TryGetValue(ui, out var o)) ui.anchoredPosition += o;
            if (camera > 0f) {
                shaken = Camera.main;
                if (shaken != null) {
                    // Art pixels become world units here, so 5 becomes 0.3125.
                    var o = Offset(camera, step, 0) * ArtPixel;
                    camOffset = new Vector3(o.x, o.y, 0f);
                    shaken.transform.position += camOffset;
                }
            }
        }

        /// <summary>
        /// The static live reference must not outlive this instance: a cached dead runner
        /// would swallow any later Kick.
        /// </summary>
        private void OnDestroy() {
            if (live == this) live = null;
        }
    }
}
