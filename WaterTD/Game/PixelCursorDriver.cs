using System;
using System.Runtime.InteropServices;
using UnityEngine;
using WaterTD.ArtPipeline;

namespace WaterTD.Game
{
    /// <summary>The pixel-art cursor for the real player.
    ///
    /// It lives outside any Canvas because the HUD draws with ScaleWithScreen,
    /// whose pixel grid drifts under the unscaled hotspot. LateUpdate runs
    /// after UI and input.</summary>
    [DefaultExecutionOrder(10000)]
    public sealed class PixelCursorDriver : MonoBehaviour
    {
        public const float NominalEvery = 0.5f;

#if UNITY_STANDALONE_WIN
        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
#endif

        private static PixelCursorDriver runner;

        /// <summary>The cursor this runtime serves at its nominal: 32 inside a
        /// default window. Screen.resolutions is exclusive-fullscreen modes,
        /// so the OS DPI stands in for a windowed display.</summary>
        public static int Nominal { get; private set; } = 32;

        private float nominalAt = -1f;
        private readonly PixelCursor.Settle settle = new PixelCursor.Settle();

        [RuntimeInitializeOnLoadMethod]
        private static void Boot()
        {
            Ensure();
        }

        public static void Ensure()
        {
            // Edit Mode neither creates runners nor touches the system cursor.
            if (runner != null || !Application.isPlaying)
            {
                return;
            }

            // A prior domain keeps its runner; a second would fight it over
            // the same system slot.
            foreach (var old in Resources.FindObjectsOfTypeAll<PixelCursorDriver>())
            {
                if (old != null)
                {
                    Destroy(old.gameObject);
                }
            }

            var go = new GameObject("PixelCursor") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            runner = go.AddComponent<PixelCursorDriver>();
        }

        private void LateUpdate()
        {
            var now = Time.unscaledTime;
            if (nominalAt < 0f || now - nominalAt >= NominalEvery)
            {
                nominalAt = now;
                var dpi = WindowDpi();
                if (dpi > 0f)
                {
                    Nominal = PixelCursor.NominalForDpi(dpi);
                }
            }

            PixelCursor.Apply(settle.Step(PixelCursor.Current, now), Nominal);
        }

        private static float WindowDpi()
        {
#if UNITY_STANDALONE_WIN
            // Screen.dpi describes the monitor under maximized or fullscreen
            // windows and lied to the first build on that machine: the CRT
            // monitor reported dpi 96 with the game maximized.
            try
            {
                var hwnd = GetActiveWindow();
                if (hwnd == IntPtr.Zero)
                {
                    return 0f;
                }

                var dpi = GetDpiForWindow(hwnd);
                if (dpi > 0)
                {
                    return dpi;
                }
            }
            catch (Exception)
            {
                // Falls through to Screen.dpi.
            }
#endif
            return Screen.dpi > 0f ? Screen.dpi : 96f;
        }

        /// <summary>Alt+Tab and back: a stale UnityEngine.Cursor.SetCursor draw
        /// can keep the system arrow without OnDisable firing.</summary>
        private void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                return;
            }

            PixelCursor.Invalidate();
            nominalAt = -1f;
        }

        private void OnDisable()
        {
            PixelCursor.Release();
        }

        private void OnDestroy()
        {
            if (runner == this)
            {
                runner = null;
            }
        }
    }
}
