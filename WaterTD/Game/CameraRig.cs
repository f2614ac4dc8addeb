using System;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Abilities;
using WaterTD.Fluid;
using WaterTD.Terrain;

namespace WaterTD.Game {
    // Scene camera onto the level: the wheel zooms around the cursor, the middle button drags
    // the view, the Pan Up/Down/Left/Right actions (read through Keybinds.Held, so rebinds
    // apply) pan it, and where the scene allows it and the player has it on, the mouse at a
    // screen edge pans too. Pan keys stand down while a text field has the keyboard
    // (InputGate) or KeysToUi says the UI owns it.
    //
    // The view opens framed on the level inside the area left by the HUD rows and side
    // strips, re-framed whenever the window size or HUD scale changes, and every move is
    // clamped to the level plus a margin.
    [RequireComponent(typeof(Camera))]
    public class CameraRig : MonoBehaviour {
        [Tooltip("This scene allows edge scrolling. GameSettings.EdgeScroll decides whether the player has it.")]
        [SerializeField] bool edgeScroll = false;

        // Whether a screen position is over UI; unset, HudSkin.PointerOverUi decides.
        public Func<Vector2, bool> ScreenGuard;
        // True while the UI owns the keyboard: the pan keys stand down.
        public Func<bool> KeysToUi;

        // Free pan: clamp only the camera centre to the level plus margin (ClampCentre)
        // instead of the view's extents (ClampPosition).
        public bool FreePan;

        Camera cam;
        TerrainFieldGpu fieldGpu;
        Vector2 levelMin, levelMax;
        float targetOrtho;
        Vector3 grabWorld;
        bool dragging;
        bool ready;
        bool framed;

        // HUD row height and side strip width in reference pixels, scaled by the HUD's
        // integer scale when the opening view is fitted.
        public const float HudRowPx = 70f;
        public const float HudSidePx = 12f;
        // Edge-scroll band, in screen pixels.
        public const float EdgePx = 2f;

        void Awake() {
            cam = GetComponent<Camera>();
            targetOrtho = cam.orthographicSize;
        }

        void Update() {
            TryInit();
            FollowConfine();
            if (!ready) return;
            float dt = Time.unscaledDeltaTime;

            var mouse = Mouse.current;
            // Recomputed every frame, so a window aspect change moves the zoom-out limit.
            float maxOrtho = MaxOrtho(levelMax - levelMin, cam.aspect) * maxZoomFactor;
            bool mouseOverUi = mouse != null && OverUi(mouse.position.ReadValue());

            // Wheel zoom, unless the cursor is over UI.
            if (mouse != null && !mouseOverUi) {
                float wheel = mouse.scroll.ReadValue().y;
                // Values above 3 are taken as raw deltas of 120 per notch: 120 → 1 notch, 240 → 2.
                if (Mathf.Abs(wheel) > 3f) wheel /= 120f; // raw pixel delta
                // Scroll up (positive) multiplies by 0.85 per notch; one notch down divides by
                // 0.85, about ×1.18.
                if (wheel != 0f) targetOrtho *= Mathf.Pow(zoomStep, wheel);
            }
            // Clamped every frame, so a shrinking maxOrtho also pulls the target in.
            targetOrtho = Mathf.Clamp(targetOrtho, minOrtho, maxOrtho);
            // Frame-rate independent: at 12/s and 60 fps each frame closes about 18% of the gap.
            var k = 1f - Mathf.Exp(-zoomSharpness * dt);
            float newOrtho = Mathf.Lerp(cam.orthographicSize, targetOrtho, k);
            // Skipped when the size barely changes, so the cursor anchor adds no drift while idle.
            if (mouse != null && !Mathf.Approximately(newOrtho, cam.orthographicSize)) {
                // The world point under the cursor stays under it through the zoom.
                var before = (Vector2)cam.ScreenToWorldPoint(mouse.position.ReadValue());
                cam.orthographicSize = newOrtho;
                var after = (Vector2)cam.ScreenToWorldPoint(mouse.position.ReadValue());
                // Shift by the difference so the point that was under the cursor is under it
                // again.
                transform.position += (Vector3)(before - after);
            } else {
                cam.orthographicSize = newOrtho;
            }

            // Middle-button drag pan: the grabbed world point follows the cursor.
            if (mouse != null) {
                // A drag starts only off UI but continues while the cursor passes over UI.
                if (mouse.middleButton.wasPressedThisFrame && !mouseOverUi) {
                    dragging = true;
                    grabWorld = cam.ScreenToWorldPoint(mouse.position.ReadValue());
                }
                // Any frame without the middle button held ends the drag.
                if (!mouse.middleButton.isPressed) dragging = false;
                if (dragging) transform.position += grabWorld - cam.ScreenToWorldPoint(mouse.position.ReadValue());
            }

            // Pan keys: the Pan actions via Keybinds.Held, never a hardcoded KeyCode.
            Keyboard keyboard = InputGate.Typing || (KeysToUi != null && KeysToUi()) ? null : Keyboard.current;
            Vector2 key = Vector2.zero;
            if (keyboard != null) {
                if (Keybinds.Held(keyboard, KeyAction.CameraLeft)) key.x -= 1;
                if (Keybinds.Held(keyboard, KeyAction.CameraRight)) key.x += 1;
                if (Keybinds.Held(keyboard, KeyAction.CameraDown)) key.y -= 1;
                if (Keybinds.Held(keyboard, KeyAction.CameraUp)) key.y += 1;
            }

            // Edge scroll: the mouse at a screen edge pans toward it.
            if (EdgeScrolling && mouse != null && Application.isFocused && !dragging && !InputGate.Typing) {
                // Edge direction is summed with the keys, so a corner pans diagonally.
                key += EdgeDir(mouse.position.ReadValue(), new Vector2(Screen.width, Screen.height), EdgePx);
            }

            if (key != Vector2.zero) {
                // Normalized so diagonals are not faster; speed scales with ortho, so 1.1 × 2 ×
                // ortho (one view height of 20 at ortho 10) gives 22 units/s.
                transform.position += (Vector3)(key.normalized * (keyPanSpeed * 2f * cam.orthographicSize * dt));
            }
            // Clamped after zoom anchoring, drag and pan, so no move leaves the allowed area.
            transform.position = FreePan
                ? ClampCentre(transform.position, levelMin, levelMax, marginFactor)
                : ClampPosition(transform.position, cam.orthographicSize, cam.aspect, levelMin, levelMax, marginFactor);
        }

        void TryInit() {
            if (fieldGpu == null) fieldGpu = FindAnyObjectByType<TerrainFieldGpu>();
            // Until a terrain field exists the rig stays not ready and Update handles no input.
            if (fieldGpu == null || fieldGpu.Field == null) { ready = false; return; }
            BoundsFrom(fieldGpu.Field, out levelMin, out levelMax);
            ready = true;
            int pw = cam.pixelWidth, ph = cam.pixelHeight;
            float scale = HudSkin.IntegerScaleFor(pw, ph);
            // Any change in pixel size or HUD scale re-frames, replacing the player's current zoom
            // and position.
            if (!framed || pw != framedW || ph != framedH || scale != framedScale) {
                var (vOrtho, centre) = OpeningView(levelMin, levelMax, new Vector2(pw, ph),
                                            HudRowPx * scale, HudSidePx * scale);
                // targetOrtho is set too, or the zoom ease would pull back to the old target.
                targetOrtho = cam.orthographicSize = vOrtho;
                FittedOrtho = vOrtho;
                // Keep the rig's own z.
                transform.position = new Vector3(centre.x, centre.y, transform.position.z);
                framed = true;
                framedW = pw; framedH = ph; framedScale = scale;
            }
        }

        // The ortho size the opening view was fitted at.
        public float FittedOrtho { get; private set; }

        // The opening view: the level centred, fitted inside the screen less two HUD rows
        // (top and bottom) and two side strips.
        public static (float ortho, Vector2 centre) OpeningView(
            Vector2 levelMin, Vector2 levelMax, Vector2 screenPx,
            float rowPx, float sidePx) {
            Vector2 size = levelMax - levelMin;
            // Floors of 1 px keep a zero-sized screen from dividing by zero.
            float w = Mathf.Max(1f, screenPx.x), h = Mathf.Max(1f, screenPx.y);
            float playW = Mathf.Max(1f, w - 2 * sidePx);
            float playH = Mathf.Max(1f, h - 2 * rowPx);
            // Half-height that fits the width into playW. Level 100×50 at 1920×1080, side 12, row
            // 70: vH = 54000/1896 ≈ 28.48, vV = 27000/940 ≈ 28.72, so 28.72 wins.
            float vH = size.x * 0.5f * h / playW;
            float vV = size.y * 0.5f * h / playH;
            Vector2 centre = (levelMin + levelMax) * 0.5f;
            return (Mathf.Max(vH, vV), centre);
        }

        // The world-unit borders between the level and the opening view's edges: (top, bottom
        // below the cliff, right, left), the top and bottom measured inside the HUD rows.
        // topRow is the HUD row's height in world units.
        public static UnityEngine.Vector4 OpeningSea(
            Vector2 levelMin, Vector2 levelMax, Vector2 screenPx,
            float rowPx, float sidePx, float cliff, out float topRow) {
            var (vOrtho, centre) = OpeningView(levelMin, levelMax, screenPx, rowPx, sidePx);
            float h = Mathf.Max(1f, screenPx.y);
            // Here vH is the view's half width in world units.
            float vH = vOrtho * Mathf.Max(1f, screenPx.x) / h;
            // World units per screen pixel are 2·vOrtho/h; times rowPx gives the row's height.
            topRow = rowPx * 2 * vOrtho / h;
            // Positive means a gap between level and view edge; the bottom also leaves out the
            // cliff.
            return new Vector4(
                centre.y + vOrtho - topRow - levelMax.y,
                levelMin.y - cliff - (centre.y - vOrtho + topRow),
                centre.x + vH - levelMax.x,
                levelMin.x - (centre.x - vH));
        }

        public static void BoundsFrom(TerrainField f, out Vector2 min, out Vector2 max) {
            min = f.OriginWS;
            // The far corner is the texel count times the texel size from the origin.
            max = f.OriginWS + new Vector2(f.Width, f.Height) * f.TexelSize;
        }

        // A direction for every mouse position: the signum of the three bands the pointer sits
        // in. Pure here so the band math is testable off a loaded scene.
        public static Vector2 EdgeDir(Vector2 m, Vector2 screen, float edgePx) {
            var d = Vector2.zero;
            // Outside the window returns zero, so a cursor that has left it does not keep panning.
            if (m.x < 0 || m.y < 0 || m.x > screen.x || m.y > screen.y) return d; // off-window: no dwell
            if (m.x < edgePx) d.x -= 1;
            // The last pixel is screen - 1: at 1920 wide with 2 px, x < 2 pans left and x > 1917
            // right.
            if (m.x > screen.x - 1 - edgePx) d.x += 1;
            if (m.y < edgePx) d.y -= 1;
            if (m.y > screen.y - 1 - edgePx) d.y += 1;
            return d;
        }

        // Edge scroll runs when the scene allows it and the player has it on.
        bool EdgeScrolling {
            get { return edgeScroll && GameSettings.EdgeScroll; }
        }

        // Confine the cursor to the window while edge scroll can use it, so the edge is
        // reachable. The editor is exempt: confining there would trap the cursor over the
        // whole editor.
        bool confined;
        void FollowConfine() {
            bool want = EdgeScrolling && !Application.isEditor;
            if (want == confined) return;
            confined = want;
            Cursor.lockState = want ? CursorLockMode.Confined : CursorLockMode.None;
        }
        /// <summary>
        /// Releases the confine on disable so the cursor is not left trapped.
        /// </summary>
        void OnDisable() { if (confined) { confined = false; Cursor.lockState = CursorLockMode.None; } }

        // Whether a screen position is over UI comes in from outside when set; default: the
        // shared HUD guard.
        bool OverUi(Vector2 screen) {
            return ScreenGuard != null ? ScreenGuard(screen) : HudSkin.PointerOverUi(screen);
        }

        // The farthest the view reaches from the level centre: the larger of the view's half
        // extents at full zoom-out and the level's half size plus margin.
        public static Vector2 FarthestSeen(Vector2 levelSize, float aspect, float zoomFactor,
                                           float marginFactor) {
            float ortho = MaxOrtho(levelSize, aspect) * zoomFactor;
            Vector2 reach = levelSize * (0.5f + marginFactor);
            return new Vector2(Mathf.Max(ortho * aspect, reach.x), Mathf.Max(ortho, reach.y));
        }
        public Vector2 FarthestSeen(Vector2 levelSize) {
            // Fetches the Camera itself, so this works before Awake has set cam.
            return FarthestSeen(levelSize, GetComponent<Camera>().aspect, maxZoomFactor, marginFactor);
        }

        // The ortho size that shows the whole level at once, with 2% slack: wide aspects
        // fit by height, narrow ones by width.
        public static float MaxOrtho(Vector2 levelSize, float aspect) {
            // Level 100×50 at 16:9: max(25, 50/1.778 ≈ 28.13) × 1.02 ≈ 28.69.
            return Mathf.Max(levelSize.y * 0.5f, levelSize.x * 0.5f / Mathf.Max(0.01f, aspect)) * 1.02f;
        }

        // Keeps the view's extents inside the level padded by marginFactor of its size on each
        // axis. On any axis where the view is bigger than the padded level, the camera snaps to
        // centre. Aspect-aware: X is clamped by the horizontal half-extent (ortho * aspect).
        // Static and pure so it's testable off a loaded scene.
        public static Vector3 ClampPosition(Vector3 pos, float ortho, float aspect, Vector2 levelMin, Vector2 levelMax,
                                    float marginFactor) {
            var levelMargin = (levelMax - levelMin) * marginFactor;
            var padMin = levelMin - levelMargin;
            var padMax = levelMax + levelMargin;
            float hy = ortho, hx = ortho * aspect;
            // The fallback centre is the padded band's middle, which is the level centre.
            pos.x = ClampAxis(pos.x, padMin.x + hx, padMax.x - hx, (padMin.x + padMax.x) * 0.5f);
            pos.y = ClampAxis(pos.y, padMin.y + hy, padMax.y - hy, (padMin.y + padMax.y) * 0.5f);
            return pos;
        }

        // Free pan: only the centre is clamped, to the level plus `marginFactor` of its size.
        public static Vector3 ClampCentre(Vector3 pos, Vector2 levelMin, Vector2 levelMax,
                                          float marginFactor) {
            Vector2 levelMargin = (levelMax - levelMin) * marginFactor;
            // Only the centre is held, so the view may show far past the padded level.
            pos.x = Mathf.Clamp(pos.x, levelMin.x - levelMargin.x, levelMax.x + levelMargin.x);
            pos.y = Mathf.Clamp(pos.y, levelMin.y - levelMargin.y, levelMax.y + levelMargin.y);
            return pos;
        }

        // An empty band (lo > hi) snaps to the centre.
        static float ClampAxis(float v, float lo, float hi, float centre) {
            // lo > hi happens when the view is wider than the padded level on this axis.
            return lo > hi ? centre : Mathf.Clamp(v, lo, hi);
        }

        [Tooltip("Closest zoom: half the visible world height, in units.")]
        [SerializeField] float minOrtho = 5f;
        [Tooltip("How far past the exact whole-level fit the player may zoom out - 1 is a tight fit, 2 showed the slab floating in the void. 1.3 from 2026-09-11 (at 2 the art fell to 0.6 screen px per art px on the big levels); 2 again since 2026-10-25, Zenlebex: \"allow the level to be zoomed out\".")]
        [SerializeField] float maxZoomFactor = 2f;
        [Tooltip("Ortho size multiplier per scroll notch (inward).")]
        [SerializeField] float zoomStep = 0.85f;
        [SerializeField] float zoomSharpness = 12f;
        [Tooltip("Arrow-key pan speed, in view-heights per second.")]
        [SerializeField] float keyPanSpeed = 1.1f;
        [Tooltip("How far past the level edge the view may wander, as a fraction of level size.")]
        [SerializeField] float marginFactor = 0.6f;

        // Framing state: re-centre once per window size, not once per frame.
        int framedW = -1, framedH = -1;
        float framedScale = -1f;

        public static readonly Vector2 ReferenceScreen = new Vector2(853.3333f, 480f); // 16:9 at 480 px tall
    }
}
