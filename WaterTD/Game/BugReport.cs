using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WaterTD.Fluid;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>
    /// The in-game bug report: F8 anywhere, the pause menu's plank or the title's corner raises a modal
    /// on a canvas of its own. It writes what the game knows (version, system, scene and the tail of the
    /// attempts log) to a file in the log folder and says where that file is, for the player to send.
    /// While it shows it owns the keyboard (InputGate.Typing); Escape closes it.
    /// </summary>
    public static class BugReport
    {
        public const int LogLines = 100;

        static Host host;
        static GameObject wash, dialog, openFolder;
        static Button write;
        static Text body;
        static CanvasGroup under;
        static bool underInteractable, underBlocks;

        public static bool Showing => wash != null && wash.activeSelf;

        public static void Request() => Request(null);

        /// <summary>Opens the modal; <paramref name="behind"/> (a menu under it) takes no input until
        /// it closes.</summary>
        public static void Request(CanvasGroup behind)
        {
            // Request may run before Wake's AfterSceneLoad call, so the host and dialog are
            // created on demand, once each.
            if (Showing) return;
            if (host == null) Wake();
            if (wash == null) Build();
            under = behind;
            if (under != null)
            {
                // The menu's own flags are kept so Close puts back exactly what it had, not just
                // true.
                underInteractable = under.interactable;
                underBlocks = under.blocksRaycasts;
                under.interactable = under.blocksRaycasts = false;
            }
            // Resets the state that a previous successful write changed.
            body.text = Loc.T("bug.body");
            write.gameObject.SetActive(true);
            openFolder.SetActive(false);
            wash.SetActive(true);
            HudSkin.Settle(dialog);
            InputGate.Typing = true;
        }

        static void Close()
        {
            if (!Showing) return;
            wash.SetActive(false);
            InputGate.Typing = false;
            if (under != null)
            {
                under.interactable = underInteractable;
                under.blocksRaycasts = underBlocks;
            }
            under = null;
        }

        static void Write()
        {
            // Local time to the second. Reports within the same second get "-2", "-3" and so on
            // instead of overwriting.
            string name = "bug-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), path = Path.Combine(AttemptLog.LogDir, name + ".txt");
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(AttemptLog.LogDir, name + "-" + n + ".txt");   // one file a report
            try
            {
                File.WriteAllText(path, Compose(), new UTF8Encoding(false));
                body.text = Loc.F("bug.written", ("path", path));
                write.gameObject.SetActive(false);
                openFolder.SetActive(true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[bug] could not write the report: " + e.Message);
                body.text = Loc.T("bug.failed");
            }
        }

        /// <summary>The report's text: the build and the machine, then the last lines of the attempts log.</summary>
        public static string Compose()
        {
            var sb = new StringBuilder();
            sb.AppendLine(Application.productName + " bug report");
            sb.AppendLine("version: " + BuildInfo.Display);
            // UTC here, while the file name uses local time.
            sb.AppendLine("when: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            sb.AppendLine("scene: " + SceneManager.GetActiveScene().name);
            sb.AppendLine("os: " + SystemInfo.operatingSystem);
            sb.AppendLine("gpu: " + SystemInfo.graphicsDeviceName);
            sb.AppendLine("language: " + Loc.Code(Loc.Current));
            sb.AppendLine("--- " + Path.GetFileName(AttemptLog.Path));
            if (File.Exists(AttemptLog.Path))
            {
                string[] lines = File.ReadAllLines(AttemptLog.Path);
                // The last LogLines lines, or all of them when the log is shorter. The whole file,
                // up to about 4 MiB, is read first.
                for (int i = Math.Max(0, lines.Length - LogLines); i < lines.Length; i++) sb.AppendLine(lines[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs once per play session. DontDestroyOnLoad keeps F8 working across scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Wake()
        {
            if (host != null) return;
            var go = new GameObject("BugReport");
            UnityEngine.Object.DontDestroyOnLoad(go);
            host = go.AddComponent<Host>();
        }

        static void Build()
        {
            Canvas canvas = HudSkin.Canvas(host.transform);
            // Draws above every canvas with a lower sorting order.
            canvas.sortingOrder = 1000;
            wash = new GameObject("BugReport", typeof(RectTransform));
            wash.transform.SetParent(canvas.transform, false);
            var rt = (RectTransform)wash.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            wash.AddComponent<Image>().color = HudSkin.Wash;
            dialog = HudSkin.Dialog(wash.transform, "BugDialog", 300f);
            HudSkin.CornerClose(dialog.transform, Close);
            HudSkin.Title(dialog.transform, Loc.T("pause.report_bug"), 16);
            body = HudSkin.Label(dialog.transform, "");
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            write = HudSkin.MenuButton(dialog.transform, Loc.T("bug.write"), Write, "button_primary");
            openFolder = HudSkin.MenuButton(dialog.transform, Loc.T("bug.open_folder"),
                () => Application.OpenURL("file://" + AttemptLog.LogDir)).gameObject;
            HudSkin.MenuButton(dialog.transform, Loc.T("common.back"), Close, isBack: true);
            // Built hidden. Request shows it.
            wash.SetActive(false);
        }

        sealed class Host : MonoBehaviour
        {
            void Update()
            {
                Keyboard kb = Keyboard.current;
                if (kb != null && !Showing && kb[Key.F8].wasPressedThisFrame) Request();
            }

            // Late, so the screens under the modal still see it up (and the keyboard taken) this frame.
            void LateUpdate()
            {
                Keyboard kb = Keyboard.current;
                if (kb != null && Showing && kb.escapeKey.wasPressedThisFrame) Close();
            }
        }
    }
}
