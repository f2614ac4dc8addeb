/*
 * Draws four corner brackets around whatever UI selectable holds the EventSystem selection on a
 * root canvas, but only while the last input came from keyboard or pad; mouse movement or clicks
 * hide them. Ensure creates at most one instance per root canvas and registers it in a static map,
 * which KeyboardOn also reads. Each LateUpdate, ReadInput first updates the input mode and may
 * pick a selection through Navigated. Step then measures the selection in the canvas's pixel space
 * and either snaps the brackets there or glides them from their last place over the TravelKeys
 * frames.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace WaterTD.Game
{
    public class FocusBrackets : MonoBehaviour
    {
        public const int Gap = 3;   // clear air between the plank's edge and the brackets
        public const int Arm = 5;   // bracket length
        /// <summary>
        /// Eased fractions of the way from the old rect to the new, one per travel frame; the last
        /// is 1, so the final frame lands exactly on the target.
        /// </summary>
        public static readonly float[] TravelKeys = { 0.55f, 0.85f, 1f };

        /// <summary>
        /// Grows the plank by grow plus Gap on every side, e.g. plank (10,20,30,8) with grow (1,1)
        /// gives (6,16,38,16).
        /// </summary>
        public static RectInt BracketRect(RectInt plank, Vector2Int grow) =>
            new RectInt(plank.xMin - grow.x - Gap, plank.yMin - grow.y - Gap,
                         plank.width + 2 * (grow.x + Gap), plank.height + 2 * (grow.y + Gap));
        /// <summary>
        /// Interpolates the four edges rather than position and size, each rounded half up, so
        /// every edge lands on a whole pixel; with from.xMin 0, to.xMin 10 and k 0.55, x is
        /// floor(5.5 + 0.5) = 6.
        /// </summary>
        public static RectInt TravelAt(RectInt from, RectInt to, int frame)
        {
            float k = PixelMotion.Key(TravelKeys, frame);
            int Lerp(int a, int b) => Mathf.FloorToInt(a + (b - a) * k + 0.5f);
            int x = Lerp(from.xMin, to.xMin); int y = Lerp(from.yMin, to.yMin);
            int xe = Lerp(from.xMax, to.xMax); int ye = Lerp(from.yMax, to.yMax);
            return new RectInt(x, y, xe - x, ye - y);
        }

        /// <summary>
        /// Keyed by root canvas; an entry whose component was destroyed reads as null under Unity's
        /// comparison and is replaced by Ensure.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Canvas, FocusBrackets> perCanvas =
            new System.Collections.Generic.Dictionary<Canvas, FocusBrackets>();
        /// <summary>
        /// Nested canvases resolve to their root, so every caller on one screen shares one set of
        /// brackets; an existing instance keeps its mayPick unless a new one is passed.
        /// </summary>
        public static FocusBrackets Ensure(Canvas canvas, System.Func<bool> mayPick = null)
        {
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            if (perCanvas.TryGetValue(canvas, out var fb) && fb != null)
            {
                if (mayPick != null) fb.mayPick = mayPick;
                return fb;
            }
            var go = new GameObject("FocusBrackets", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            fb = go.AddComponent<FocusBrackets>();
            fb.canvas = canvas;
            fb.mayPick = mayPick;
            fb.Build();
            perCanvas[canvas] = fb;
            return fb;
        }

        Canvas canvas;
        System.Func<bool> mayPick;
        RectTransform root;
        RectTransform box;
        readonly RectTransform[] corners = new RectTransform[4];   // top-left, top-right, bottom-right, bottom-left

        bool keyboard;                 // last move was the keyboard's or the pad's
        GameObject target;             // what the brackets sit on
        RectInt shown;                 // where they are
        /// <summary>
        /// The rect a travel started from, which is wherever the brackets were shown at that
        /// moment, mid-travel or not.
        /// </summary>
        RectInt from;
        /// <summary>
        /// Seconds into the current travel, turned into a frame index by PixelMotion.FrameAt.
        /// </summary>
        float travelT;
        bool travelling;
        /// <summary>
        /// Whether the move input was past the threshold last frame, so a held direction counts as
        /// a single press.
        /// </summary>
        bool moveHeld;

        public bool Showing => box != null && box.gameObject.activeSelf;
        public RectInt Shown => shown;
        public GameObject Target => target;                // what the brackets sit on

        void Build()
        {
            root = (RectTransform)canvas.transform;
            var rt = (RectTransform)transform;
            // Centred anchors and zero size here and on the box put each corner's anchoredPosition
            // in the root canvas's local space, the space RectIn measures in, when the root canvas
            // pivot is centred.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;

            var boxGo = new GameObject("Box", typeof(RectTransform));
            boxGo.transform.SetParent(transform, false);
            box = (RectTransform)boxGo.transform;
            box.pivot = box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            box.sizeDelta = Vector2.zero;

            var sprite = HudSkin.IconSprite(WaterTD.ArtPipeline.SpriteKeys.Ui("focus_corner"));
            // One corner sprite serves all four, turned to match the order in corners: top-right a
            // quarter turn clockwise, bottom-right a half turn, bottom-left a quarter turn back.
            var spin = new[] { 0f, -90f, 180f, 90f };
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject("Corner", typeof(RectTransform));
                go.transform.SetParent(box, false);
                var img = go.AddComponent<Image>();
                img.sprite = sprite;
                // Brackets never take raycasts, so they neither block clicks nor become the first
                // hit that Reaches tests.
                img.raycastTarget = false;
                var c = (RectTransform)go.transform;
                c.pivot = c.anchorMin = c.anchorMax = new Vector2(0.5f, 0.5f);
                c.sizeDelta = new Vector2(Arm, Arm);
                c.localEulerAngles = new Vector3(0, 0, spin[i]);   // one 5×5 cell, turned a quarter a time
                corners[i] = c;
            }
            // Hidden until Step finds a live selection.
            box.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // Removes the entry only if it still points at this instance, so a newer one
            // registered for the same canvas stays.
            if (canvas != null && perCanvas.TryGetValue(canvas, out var fb) && fb == this)
                perCanvas.Remove(canvas);
        }

        // A move by keyboard or pad.  With nothing live selected, the topmost reachable selectable gets picked,
        // unless the owner forbids picking or a scene wipe is under way.
        public void Navigated()
        {
            keyboard = true;
            var es = UnityEngine.EventSystems.EventSystem.current;
            // A selection that is still live is left alone; only a missing or dead one leads to a
            // pick.
            if (es == null || Live(es.currentSelectedGameObject) != null) return;
            if (mayPick != null && !mayPick()) return;   // the owner does not allow a pick now
            if (SceneWipe.Active) return;                // leaving the scene; no pick
            var hit = Topmost(es);
            if (hit != null) es.SetSelectedGameObject(hit.gameObject);
        }

        // The mouse was used.
        public void Pointed() => keyboard = false;

        // Whether the brackets on this component's root canvas follow keyboard or pad input right now.
        public static bool KeyboardOn(Component c)
        {
            var canvas = c != null ? c.GetComponentInParent<Canvas>() : null;
            if (canvas == null) return false;
            return perCanvas.TryGetValue(canvas.rootCanvas, out var fb) && fb != null && fb.keyboard;
        }

        void LateUpdate()
        {
            // Input is read before Step so this frame's mode switch shows at once.
            ReadInput();
            // Capping the step at 0.05 s keeps one long frame from skipping most of a travel.
            Step(Mathf.Min(WaterTD.ArtPipeline.VisualClock.Delta, 0.05f));
        }

        void ReadInput()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Any mouse movement or click switches to pointer mode, which hides the brackets on
            // the next Step.
            if (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 0f || mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))
                Pointed();
            // While text is being typed, keys are not treated as navigation.
            if (WaterTD.Fluid.InputGate.Typing) return;
            var module = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentInputModule as InputSystemUIInputModule : null;
            if (module == null) return;
            var move = module.move != null ? module.move.action : null;
            var submit = module.submit != null ? module.submit.action : null;
            // A squared length over 0.25 means the move vector is longer than 0.5, so small stick
            // drift is ignored.
            bool now = move != null && move.enabled && move.ReadValue<Vector2>().sqrMagnitude > 0.25f;
            // A move counts only on the frame it crosses the threshold; submit counts on each
            // press.
            bool press = (now && !moveHeld) || (submit != null && submit.enabled && submit.WasPressedThisFrame());
            moveHeld = now;
            if (press) Navigated();
        }

        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, so measuring allocates nothing.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// World corner 0 is bottom-left and 2 is top-right; min and max keep the size non-negative
        /// under a flip, and each edge rounds half up, so bl.x 10.4 and tr.x 40.6 give x 10 and
        /// width 31.
        /// </summary>
        public static RectInt RectIn(RectTransform target, RectTransform root)
        {
            target.GetWorldCorners(Corners);
            var bl = (Vector2)root.InverseTransformPoint(Corners[0]);
            var tr = (Vector2)root.InverseTransformPoint(Corners[2]);
            int x = Mathf.FloorToInt(Mathf.Min(bl.x, tr.x) + 0.5f);
            int y = Mathf.FloorToInt(Mathf.Min(bl.y, tr.y) + 0.5f);
            int xe = Mathf.FloorToInt(Mathf.Max(bl.x, tr.x) + 0.5f);
            int ye = Mathf.FloorToInt(Mathf.Max(bl.y, tr.y) + 0.5f);
            return new RectInt(x, y, xe - x, ye - y);
        }

        public void Step(float dt)
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            // In pointer mode nothing counts as live, so the brackets hide even while a selection
            // exists.
            var live = keyboard && es != null ? Live(es.currentSelectedGameObject) : null;
            if (live == null)
            {
                if (box.gameObject.activeSelf) box.gameObject.SetActive(false);  // nothing held: no brackets
                target = null;
                travelling = false;
                return;
            }

            var feel = live.GetComponent<ButtonFeel>();
            var plank = RectIn((RectTransform)live.transform, root);
            // Buttons with sprite states get extra room from ButtonFeel.GrowPixels so the brackets
            // stay clear of the grown plank.
            var rect = BracketRect(plank, feel != null && feel.SpriteStates ? ButtonFeel.GrowPixels(((RectTransform)live.transform).rect.size) : Vector2Int.zero);

            if (live.gameObject != target)
            {
                // from starts at shown, so switching target mid-travel glides on from wherever the
                // brackets are now.
                travelling = target != null && box.gameObject.activeSelf;  // first one just appears; that is not a travel
                from = shown;
                travelT = 0f;
                target = live.gameObject;
            }
            else if (travelling) travelT += dt;
            // rect is remeasured each frame, so a travel follows a target that moves; the travel
            // ends once the frame reaches the last key.
            int f = PixelMotion.FrameAt(travelT);
            if (travelling && f >= TravelKeys.Length - 1) travelling = false;
            Place(travelling ? TravelAt(from, rect, f) : rect);

            if (!box.gameObject.activeSelf) box.gameObject.SetActive(true);
            // Moving to the last sibling draws the brackets over the other children of the root
            // canvas.
            if (transform.GetSiblingIndex() != root.childCount - 1) transform.SetAsLastSibling();
        }

        void Place(RectInt r)
        {
            shown = r;
            const float half = Arm / 2f;
            // Each corner is Arm wide and centred on its anchoredPosition, so offsetting by half
            // an arm puts its outer edges on the rect: xMin 6 gives a centre of 8.5 and a span of
            // 6 to 11.
            corners[0].anchoredPosition = new Vector2(r.xMin + half, r.yMax - half);   // top-left
            corners[1].anchoredPosition = new Vector2(r.xMax - half, r.yMax - half);   // top-right
            corners[2].anchoredPosition = new Vector2(r.xMax - half, r.yMin + half);   // bottom-right
            corners[3].anchoredPosition = new Vector2(r.xMin + half, r.yMin + half);   // bottom-left
        }

        /// <summary>
        /// Returns the selectable only if the object is active, under this root canvas and
        /// interactable; anything else gives null.
        /// </summary>
        Selectable Live(GameObject go)
        {
            if (go == null || !go.activeInHierarchy || !go.transform.IsChildOf(root)) return null;
            var s = go.GetComponent<Selectable>();
            return s != null && s.IsInteractable() ? s : null;
        }

        readonly System.Collections.Generic.List<RaycastResult> hits = new System.Collections.Generic.List<RaycastResult>();
        /// <summary>
        /// Picks the reachable live selectable whose centre is highest on screen, breaking ties
        /// within half a pixel by the leftmost; selectables with navigation None are skipped.
        /// </summary>
        Selectable Topmost(UnityEngine.EventSystems.EventSystem es)
        {
            Selectable best = null; Vector2 bPos = default;
            foreach (var s in root.GetComponentsInChildren<Selectable>())
            {
                if (Live(s.gameObject) == null || s.navigation.mode == Navigation.Mode.None) continue;
                var rt = (RectTransform)s.transform;
                var at = RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
                if (!Reaches(es, s, at)) continue;
                if (best == null || at.y > bPos.y + 0.5f || (Mathf.Abs(at.y - bPos.y) <= 0.5f && at.x < bPos.x))
                { best = s; bPos = at; }
            }
            return best;
        }
        /// <summary>
        /// A selectable is reachable only if the topmost raycast hit at its centre is itself or a
        /// child, so anything covered by a panel or another control is passed over; hits is reused
        /// between calls.
        /// </summary>
        bool Reaches(UnityEngine.EventSystems.EventSystem es, Selectable s, Vector2 at)
        {
            hits.Clear();
            es.RaycastAll(new PointerEventData(es) { position = at }, hits);
            return hits.Count > 0 && hits[0].gameObject != null && hits[0].gameObject.transform.IsChildOf(s.transform);
        }
    }
}
