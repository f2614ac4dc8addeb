using UnityEngine;
using UnityEngine.UI;
using WaterTD.Game;
using LocalizationLoc = WaterTD.Localization.Loc;

namespace WaterTD.Meta {
    // The strip shown when a save write fails: a canvas of its own, created on
    // demand so no scene needs wiring, kept across scene changes, ignoring the
    // mouse, and hidden again after ShowSeconds.
    public sealed class SaveWarning : MonoBehaviour {
        /// <summary>
        /// One per run; Wake checks it before creating another.
        /// </summary>
        static SaveWarning instance;
        GameObject plate;
        // When the strip hides again.
        float hideAt = -1f;
        public const float ShowSeconds = 6f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Wake() {
            if (instance != null) return;
            GameObject host = new GameObject("SaveWarning");
            // Kept across scene loads, so the handler stays subscribed for the whole run.
            Object.DontDestroyOnLoad(host);
            instance = host.AddComponent<SaveWarning>();
        }

        void OnEnable() { SaveStore.WriteFailed += Show; }
        void OnDisable() { SaveStore.WriteFailed -= Show; }

        void Show() {
            // Built on the first failure, so a run without one creates no canvas.
            if (plate == null) Build();
            plate.SetActive(true);
            // Unscaled time, so it still hides while the game is paused. A new failure pushes the
            // hide time back.
            hideAt = Time.unscaledTime + ShowSeconds;
        }

        void Update() {
            // A plate that was never built has nothing to hide.
            if (plate != null && plate.activeSelf && Time.unscaledTime >= hideAt) plate.SetActive(false);
        }

        void Build() {
            Canvas canvas = HudSkin.Canvas(transform);
            // Drawn above canvases with a lower sorting order.
            canvas.sortingOrder = 1001;
            plate = HudSkin.Panel(canvas.transform, "SaveWarning");
            // Expects HudSkin.Panel to give a child named Bg with an Image.
            plate.transform.Find("Bg").GetComponent<Image>().raycastTarget = false;
            // The text is fixed when the strip is built, so a later language change does not reach
            // it.
            Text label = HudSkin.Label(plate.transform, LocalizationLoc.T("save.notice.write_failed"), 16);
            label.color = HudSkin.RedInk;
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            ContentSizeFitter fit = plate.AddComponent<ContentSizeFitter>();
            // The plate follows the label's preferred size.
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            HudSkin.Anchor(plate, new Vector2(0.5f, 1f), new Vector2(0, -40));
        }
    }
}
