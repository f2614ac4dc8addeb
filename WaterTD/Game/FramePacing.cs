using UnityEngine;

namespace WaterTD.Game
{
    // Who decides how fast the game runs — set here, once, for every scene that follows:
    //
    // idle — a low fixed rate; vSync on — the display decides; otherwise the chosen cap, or unlimited.

    public sealed class FramePacing : MonoBehaviour
    {
        static FramePacing runner;
        /// <summary>
        /// Zero stands for unlimited, and the order here is the order NextCap cycles through.
        /// </summary>
        public static readonly int[] Caps = { 0, 60, 120, 144 };

        public static string CapLabel(int cap) => cap > 0 ? cap.ToString() : Localization.Loc.T("settings.unlimited");
        public static int NextCap(int cap)
        {
            int i = System.Array.IndexOf(Caps, cap);
            // A cap not in the list gives index -1 and so lands on Caps[0]; 144 wraps back to 0.
            return Caps[(i + 1) % Caps.Length];
        }
        /// <summary>
        /// Any saved value outside the list falls back to unlimited.
        /// </summary>
        public static int Sanitise(int cap) => System.Array.IndexOf(Caps, cap) < 0 ? 0 : cap;

        public const int BackgroundFps = 15;   // the rate while idle

        // Idle wins, then vSync, then the cap.
        public static (int vsync, int fps) Decide(bool vsync, int cap, bool idle)
        {
            // vSync is forced off while idle, since a nonzero vSyncCount makes Unity ignore
            // targetFrameRate.
            if (idle) return (0, BackgroundFps);
            if (vsync) return (1, -1);
            // -1 is Unity's platform default rate, used here both for unlimited and under vSync.
            return (0, cap > 0 ? cap : -1);
        }

        // Editor off until a run asks for it.
        public static bool TryInEditor;
        /// <summary>
        /// Builds are always paced; the editor is paced only once TryInEditor is set.
        /// </summary>
        static bool Active => !Application.isEditor || TryInEditor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() { if (!Application.isEditor) Ensure(); }

        // Makes the one scene-proof runner, if there is none yet.
        public static void Ensure()
        {
            if (runner != null || !Application.isPlaying) return;
            var go = new GameObject("FramePacing");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            runner = go.AddComponent<FramePacing>();
            // Remember what the editor found, so quitting playmode hands them back.
            runner.vSyncFound = QualitySettings.vSyncCount;
            runner.targetFound = Application.targetFrameRate;
        }

        /// <summary>
        /// Both must hold, so an unfocused window with the level clock still running keeps its full
        /// rate.
        /// </summary>
        public static bool Idle(bool focused, bool clockRunning) => !focused && !clockRunning;

        // Also called straight off the settings, so a change takes hold now rather than next frame.
        public static void Apply()
        {
            if (!Active)
            {
                // Editor, not paced: only the vSync choice is applied
                QualitySettings.vSyncCount = GameSettings.VSync ? 1 : 0;
                return;
            }
            if (TryInEditor) Ensure();  // the toggle is armed: make sure a runner exists
            Push(IdleNow());
        }
        static bool IdleNow()
        {
            var c = LevelController.Live;
            // No live level counts as a stopped clock.
            return Idle(Application.isFocused, c != null && c.ClockRunning);
        }
        static void Push(bool idle)
        {
            var (vsync, fps) = Decide(GameSettings.VSync, GameSettings.FrameCap, idle);
            // Only on an actual change.
            if (QualitySettings.vSyncCount != vsync) QualitySettings.vSyncCount = vsync;
            if (Application.targetFrameRate != fps) Application.targetFrameRate = fps;
        }

        void Update()
        {
            if (runner != this) { Destroy(gameObject); return; }
            if (!Active) return;
            Push(IdleNow());
        }

        // Hands back what `Ensure` found when this runner was made, in the editor.
        void OnDestroy()
        {
            // A duplicate being destroyed leaves the runner and the settings alone.
            if (runner != this) return;
            runner = null;
            if (Application.isEditor)
            {
                // Pacing in the editor stays off until a run sets TryInEditor again.
                TryInEditor = false;
                Application.targetFrameRate = targetFound;
                QualitySettings.vSyncCount = vSyncFound;
            }
        }
        int vSyncFound, targetFound = -1;
    }
}
