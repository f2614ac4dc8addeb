using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WaterTD.ArtPipeline;

namespace WaterTD.Game {
    // Press feel for HUD text buttons: while the pointer is down over the button (or while it
    // is latched) the whole button shifts DOWN by one canvas pixel, then back up on release.
    // Hover or keyboard/gamepad focus swaps in the hover sprite and grows the Bg child a few
    // pixels; a press shows the pressed sprite. Hover and click play the UI sounds.
    public class ButtonFeel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
                              IPointerDownHandler, IPointerUpHandler {
        // Canvas pixels the button travels DOWN while pressed.
        public const float PressDrop = -1f;

        // Hover grow: the background stretches a share of its width per side and one canvas
        // pixel vertically, eased in/out - not a whole-button scale.
        public const float GrowShare = 0.03f;   // of the button's width, per side
        public const float ScaleRate = 20f;     // 1/s exponential ease

        // Width cap and fixed height of the grow, in canvas pixels.
        public const int GrowMaxX = 5;
        public const int GrowY = 1;

        public static Vector2Int GrowPixels(Vector2 size) {
            // Width share rounded, then held to 1..GrowMaxX; height is always GrowY. A 120 px
            // button gives 3.6 → 4, a 300 px one 9 → 5, a 20 px one 0.6 → 1.
            return new Vector2Int(Mathf.Clamp(Mathf.RoundToInt(size.x * GrowShare), 1, GrowMaxX), GrowY);
        }

        // The pressed-state sprite key for a chrome: "<chrome>_pressed", falling back to the
        // generic button's when that one is not drawn.
        public static string PressedKey(string chrome, System.Func<string, bool> drawn) {
            // A null chrome falls back to the generic "button" key.
            string pressed = SpriteKeys.Ui((chrome ?? "button") + "_pressed");
            // With no predicate the chrome's own pressed key is kept unchecked.
            return drawn != null && !drawn(pressed) ? SpriteKeys.Ui("button_pressed") : pressed;
        }

        // Applied every frame in LateUpdate: target = last layout position + (0, lift), and the
        // base is re-taken whenever layout moved the rect since the last write.
        public float Lift { get { return lift; } }
        public string Chrome = "button";
        public bool SpriteStates = true;

        public float Grow { get { return grow; } }
        public Vector2Int Grown { get { return grown; } }

        bool hover, down, focused, inited;
        float lift;
        public bool Latched; // stays pressed-down while set (the active list item)
        float grow;              // eased hover mix, 0..1
        Vector2Int grown;        // last applied grow offsets (min/max symmetric)
        Text label;
        Selectable selectable;
        Image bg;
        Sprite normal, pressed, hoverSprite;
        RectTransform rt, bgRt;
        Vector2 basePos, lastApplied;

        void Awake() { Init(); }

        public bool Back; // this button leaves the current panel: it plays the back sound instead of the click
        public bool IsBack { get { return Back; } }

        public void Init() {
            // Step also calls Init, so it must be idempotent; a second run would re-take basePos
            // mid-lift.
            if (inited) return;
            inited = true;
            rt = (RectTransform)transform;
            label = GetComponentInChildren<Text>();
            selectable = GetComponent<Selectable>();
            var bgChild = transform.Find("Bg");
            bg = bgChild != null ? bgChild.GetComponent<Image>() : GetComponent<Image>();
            bgRt = bgChild != null ? (RectTransform)bgChild : null;
            // lastApplied starts at basePos, so the first ApplyLift does not read the start
            // position as a layout move.
            lastApplied = basePos = rt.anchoredPosition;
        }
        public void OnPointerEnter(PointerEventData e) {
            hover = true;
            if (selectable == null || selectable.interactable) SoundKit.UiHover();
        }
        /// <summary>
        /// Leaving also clears down: pressing, dragging off and releasing elsewhere plays no click.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { hover = false; down = false; }
        public void OnPointerDown(PointerEventData e) { down = true; }
        public void OnPointerUp(PointerEventData e) {
            // The sound needs both a press that is still held and the pointer still over the
            // button.
            if (down && hover && (selectable == null || selectable.interactable)) {
                if (IsBack) SoundKit.UiBack(); else SoundKit.UiClick();
            }
            down = false;
            // Release drops selection: the highlight is keyboard/gamepad state, and the key
            // handlers re-acquire it through their own SetSelectedGameObject.
            DropSelection(EventSystem.current);
        }
        public void DropSelection(EventSystem es) {
            if (es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
        }

        // Keyboard or gamepad selection counts as focus too, not only the pointer. Panels that
        // drive the selection can set it; otherwise Update reads the EventSystem's selection.
        public void SetFocused(bool on) { focused = on; }

        public void Release() {
            hover = false; down = false;
            // The grow resets to zero at once rather than easing, so a re-enabled button starts
            // unhovered.
            grow = 0; ApplyGrow(Vector2Int.zero);
        }
        void OnDisable() { Release(); }

        void Update() {
            var es = EventSystem.current;
            // With an EventSystem present this overwrites SetFocused every frame; a SetFocused
            // value only lasts without one.
            if (es != null) focused = es.currentSelectedGameObject == gameObject;
            Step(VisualClock.Delta);
        }

        public void Step(float dt) {
            if (!inited) Init();
            bool interactable = selectable == null || selectable.interactable;
            // A non-interactable button never drops, even when latched.
            lift = interactable && (down || Latched) ? PressDrop : 0;

            // Sprite states: pressed while down or latched, hover while selected, else normal.
            if (bg != null && SpriteStates) {
                // Re-caches the sprites when something outside set bg.sprite to none of the three,
                // so an external re-skin becomes the new normal.
                if (normal == null || (bg.sprite != normal && bg.sprite != pressed && bg.sprite != hoverSprite)) {
                    normal = bg.sprite;
                    pressed = HudSkin.NineSlice(PressedKey(Chrome, HudSkin.HasRealIcon), 5f);
                    hoverSprite = HudSkin.NineSlice(SpriteKeys.Ui(Chrome + "_hover"), 5f);
                }
                // Selected means mouse hover or keyboard/gamepad focus while interactable and
                // not pressed.
                bool selected = interactable && (hover || focused) && !down;
                // Latched shows the pressed sprite whether or not the button is interactable.
                bg.sprite = (down && interactable || Latched) && pressed != null ? pressed
                    : selected && hoverSprite != null ? hoverSprite : normal;
                float targetGrow = selected ? 1f : 0f;
                // Frame-rate independent ease: at 60 fps each frame covers about 28% of the
                // remaining distance.
                grow = Mathf.Lerp(grow, targetGrow, 1f - Mathf.Exp(-ScaleRate * dt));
                // Snap, so grow lands exactly on 0 or 1 and ApplyGrow stops writing.
                if (Mathf.Abs(grow - targetGrow) < 0.001f) grow = targetGrow;
                Vector2Int ep = GrowPixels(rt.rect.size);
                // Rounded to whole pixels; ApplyGrow writes only when those pixel values change.
                ApplyGrow(new Vector2Int(Mathf.RoundToInt(ep.x * grow), Mathf.RoundToInt(ep.y * grow)));
            }
        }

        // Symmetric stretch: mirror offsets on the Bg child, so a sliced sprite keeps its
        // borders and the middle stretches.
        void ApplyGrow(Vector2Int px) {
            // No Bg child means no grow; unchanged offsets are not rewritten every frame.
            if (bgRt == null || px == grown) return;
            grown = px;
            bgRt.offsetMin = new Vector2(-px.x, -px.y);
            bgRt.offsetMax = new Vector2(px.x, px.y);
        }

        // After layout: override only this element's position.
        void LateUpdate() { ApplyLift(); }

        // A move larger than this since the last write counts as a layout move and re-bases.
        public const float RebaseThreshold = 0.05f;
        public void ApplyLift() {
            if (rt == null) return;
            Vector2 layout = rt.anchoredPosition;
            // Compared squared: any move over 0.05 units (0.0025 squared) since our last write is
            // taken as layout.
            bool moved = (layout - lastApplied).sqrMagnitude > RebaseThreshold * RebaseThreshold;
            if (moved) basePos = layout;
            Vector2 target = basePos + new Vector2(0, lift);
            // Nothing to write when layout held still and the lift is unchanged.
            if (!moved && target == lastApplied) return;
            rt.anchoredPosition = target;
            lastApplied = target;
        }
    }
}
