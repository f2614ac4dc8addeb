using UnityEngine;
using UnityEngine.UI;
using WaterTD.Localization;

namespace WaterTD.Game
{
    // The frame rate, near the top-left corner in the font everything else wears. A plain number.
    public sealed class FpsOverlay : MonoBehaviour
    {
        public const float LowWindow = 2f;   // the window the worst frame rate is held over

        static FpsOverlay runner;
        Canvas canvas;
        Text text;

        public static float Fps { get; private set; }
        public static float LowFps { get; private set; }

        float smoothed;
        float windowWorst;
        float windowClock;
        float prevWorst;   // the window just closed — two read at once, so the low never blinks at a turn

        // Before the first scene loads, so the overlay is there before the first frame draws.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() => Follow();

        // Switches the overlay with the setting: builds a scene-proof runner when it is on and none exists,
        // destroys and forgets it when it is off.  Called at boot and when the setting flips.
        public static void Follow()
        {
            // DontDestroyOnLoad and the hidden runner only belong in play mode, so edit-time calls
            // do nothing.
            if (!Application.isPlaying) return;
            if (GameSettings.ShowFps && runner == null)
            {
                var go = new GameObject("FpsOverlay");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                runner = go.AddComponent<FpsOverlay>();
            }
            else if (!GameSettings.ShowFps && runner != null)
            {
                Object.Destroy(runner.gameObject);
                runner = null;
                Fps = LowFps = 0f;   // readers see zero, not the last reading
            }
        }

        void Awake()
        {
            canvas = HudSkin.Canvas(transform);
            canvas.sortingOrder = 1001;   // above every scene's HUD

            var cg = canvas.gameObject.AddComponent<CanvasGroup>();
            // The overlay never takes clicks or focus from the HUD beneath it.
            cg.blocksRaycasts = false;
            cg.interactable = false;

            text = HudSkin.Label(canvas.transform, "", 16);
            text.raycastTarget = false;
            var rt = HudSkin.Anchor(text.gameObject, new Vector2(0, 1), new Vector2(6, -40));
            rt.sizeDelta = new Vector2(120f, text.GetComponent<LayoutElement>().preferredHeight);
            PixelOutline.On(text, HudSkin.Recess);
        }

        void OnDestroy()
        {
            if (runner == this) runner = null;
        }

        public const float TextInterval = 0.25f;   // four readings a second: steady to look at
        float textClock;

        void Update()
        {
            // This also catches a runner that Follow has already forgotten but whose deferred
            // destruction has not happened yet.
            if (runner != this) { Destroy(gameObject); return; }   // don't keep a duplicate

            float dt = Time.unscaledDeltaTime;
            // A zero step would make 1/dt infinite, so such frames are skipped entirely.
            if (dt <= 0f) return;
            float inst = 1f / dt;
            // Zero means no reading yet, so the first frame seeds the average. After that, each
            // frame moves 5% toward the instant rate: from 60, a 30 fps frame gives 58.5.
            smoothed = smoothed <= 0f ? inst : Mathf.Lerp(smoothed, inst, 0.05f);
            Fps = smoothed;

            // Zero marks an empty window, so the first frame in it becomes its worst.
            windowWorst = windowWorst <= 0f ? inst : Mathf.Min(windowWorst, inst);
            windowClock += dt;
            if (windowClock >= LowWindow) { prevWorst = windowWorst; windowWorst = 0f; windowClock = 0f; }
            // This takes the worst of the last closed window and the open one. Before any window
            // closes, the open one stands alone. For example, closed 40 and open 50 give 40; just
            // after a turn the open one is empty and the closed one stands.
            LowFps = prevWorst > 0f ? Mathf.Min(prevWorst, windowWorst > 0f ? windowWorst : prevWorst) : windowWorst;

            // textClock starts at zero, so the first frame writes the text at once.
            textClock -= dt;
            if (textClock > 0f) return;
            textClock = TextInterval;
            text.text = Line(Fps);
        }

        public static string Line(float fps) => Loc.F("fps.line", ("fps", Mathf.RoundToInt(fps)));
    }
}
