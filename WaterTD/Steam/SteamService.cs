using System;
using Steamworks;
using UnityEngine;

namespace WaterTD.Steam
{
    /// <summary>
    /// The whole Steamworks.NET surface this game uses, in one place:
    ///
    ///   * achievements (<see cref="Unlock"/>)
    ///   * the game language and the store and web overlays
    ///
    /// If Steam cannot be started everything here degrades to a silent no-op.
    /// </summary>
    public static class SteamService
    {
        const string Tag = "[steam]";

        /// <summary>
        /// Set once SteamAPI.Init succeeded, cleared when the game quits.
        /// </summary>
        public static bool Running { get; private set; }

        /// <summary>
        /// Raised when the Steam overlay opens (<c>true</c>) or closes
        /// (<c>false</c>), from the callback pump.
        /// </summary>
        public static event Action<bool> OverlayActivated;

        /// <summary>
        /// Kept in a static field so the registration stays referenced while Steam runs;
        /// ShutdownNow disposes it before SteamAPI.Shutdown.
        /// </summary>
        static Callback<GameOverlayActivated_t> overlayCallback;

        /// <summary>
        /// Start Steamworks early, before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Running = false;  // guard against a domain reload leaving a stale flag
            Initialize();
        }

        /// <summary>
        /// The language Steam says the game is played in, e.g. "english" or
        /// "german", or <c>null</c> when Steam is not running.
        /// </summary>
        public static string GameLanguage()
        {
            // Initialize returns at once once Running is set, so this works whichever startup code
            // asks first. While Running is false outside the editor, each call tries Init again.
            Initialize();
            return Running ? SteamApps.GetCurrentGameLanguage() : null;
        }

        // ----- init / shutdown ----------------------------------------------

        public static void Initialize()
        {
            if (Running)
            {
                return;
            }
            if (Application.isEditor)
            {
                return;  // Steam is not started in the editor
            }
            try
            {
                // Both checks run before SteamAPI.Init, so a mismatched Steamworks.NET build or
                // missing native library turns Steam off with a warning instead of calling into
                // native code that does not fit.
                if (!Packsize.Test())
                {
                    Debug.LogWarning($"{Tag} Packsize.Test failed — wrong Steamworks.NET build for this platform; achievements off.");
                    return;
                }
                if (!DllCheck.Test())
                {
                    Debug.LogWarning($"{Tag} DllCheck.Test failed — steam_api binaries missing or the wrong bitness; achievements off.");
                    return;
                }
                if (!SteamAPI.Init())
                {
                    // No client running, or no appid.
                    Debug.Log($"{Tag} SteamAPI.Init returned false (no client, or no App ID) — running without Steam.");
                    return;
                }
                Running = true;
                // Called only after Init succeeded, so the pump object exists only while Steam was
                // started; Ensure returns early once an instance exists.
                SteamCallbackRunner.Ensure();
                Debug.Log($"{Tag} initialised.");
                try
                {
                    // The overlay subscription has its own try so a failure here leaves Running
                    // true and achievements working; only OverlayActivated stops being raised. The
                    // handler runs inside SteamAPI.RunCallbacks, so listeners are called from
                    // Update on the main thread.
                    overlayCallback = Callback<GameOverlayActivated_t>.Create(evt =>
                        OverlayActivated?.Invoke(evt.m_bActive != 0));
                }
                catch (Exception overlayEx)
                {
                    Debug.LogWarning($"{Tag} no overlay callback — the level will not pause for it. {overlayEx.Message}");
                }
            }
            catch (DllNotFoundException dnfe)
            {
                Debug.LogWarning($"{Tag} steam_api64 not found — running without Steam. {dnfe.Message}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"{Tag} init failed — running without Steam. {ex}");
            }
        }

        // ----- achievements --------------------------------------------------

        /// <summary>
        /// Unlock an achievement by the API name entered in the Steamworks
        /// partner site. Idempotent and harmless when Steam is absent. Call
        /// freely — this checks, sets, and stores.
        /// </summary>
        public static void Unlock(string achievementId)
        {
            if (!Running || string.IsNullOrEmpty(achievementId))
            {
                return;
            }
            try
            {
                // A false result means the name is not known to Steam for this app, not that it is
                // locked.
                if (!SteamUserStats.GetAchievement(achievementId, out var already))
                {
                    Debug.Log($"{Tag} unknown achievement '{achievementId}' — not entered in Steamworks yet?");
                    return;
                }
                // Returning here keeps repeated calls for an unlocked achievement from setting and
                // storing it again.
                if (already)
                {
                    return;
                }
                SteamUserStats.SetAchievement(achievementId);
                // SetAchievement changes only the local state; StoreStats sends it to Steam.
                SteamUserStats.StoreStats();
                Debug.Log($"{Tag} unlocked '{achievementId}'.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"{Tag} could not unlock '{achievementId}': {ex.Message}");
            }
        }

        // ----- overlay -------------------------------------------------------

        /// <summary>
        /// Open the store page of a game — the overlay when Steam is running
        /// and its overlay is enabled, the browser at the fallback URL otherwise.
        /// </summary>
        public static void OpenStore(uint appId, string fallbackUrl)
        {
            if (Running)
            {
                try
                {
                    // An overlay that is switched off, or an exception from these calls, falls
                    // through to the browser below.
                    if (SteamUtils.IsOverlayEnabled())
                    {
                        SteamFriends.ActivateGameOverlayToStore(new AppId_t(appId),
                            EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"{Tag} no store overlay, opening the browser. {ex.Message}");
                }
            }
            // With no usable overlay and no fallback URL, nothing opens.
            if (!string.IsNullOrEmpty(fallbackUrl))
            {
                Application.OpenURL(fallbackUrl);
            }
        }

        /// <summary>
        /// Open a web page — the overlay when the game is running under Steam,
        /// the default browser otherwise. Without Steam (or with the overlay
        /// switched off in its settings) this falls back to Application.OpenURL,
        /// so a link always goes somewhere.
        /// </summary>
        public static void OpenWebPage(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            if (Running)
            {
                try
                {
                    if (SteamUtils.IsOverlayEnabled())
                    {
                        SteamFriends.ActivateGameOverlayToWebPage(url,
                            EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"{Tag} no web overlay, opening the browser. {ex.Message}");
                }
            }
            Application.OpenURL(url);
        }

        // ----- per-frame pump ------------------------------------------------

        /// <summary>
        /// A hidden, persistent object that pumps Steam callbacks once per
        /// frame and shuts the API down when the game quits.
        /// </summary>
        sealed class SteamCallbackRunner : MonoBehaviour
        {
            static SteamCallbackRunner instance;

            public static void Ensure()
            {
                if (instance != null)
                {
                    return;
                }
                // Hidden from the hierarchy and kept across scene loads, so callbacks keep being
                // pumped in every scene.
                var go = new GameObject("SteamCallbackRunner")
                {
                    hideFlags = HideFlags.HideInHierarchy,
                };
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SteamCallbackRunner>();
            }

            void Update()
            {
                if (!Running)
                {
                    return;
                }
                try
                {
                    SteamAPI.RunCallbacks();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"{Tag} callback pump failed, stopping Steam: {ex.Message}");
                    Running = false;
                }
            }

            void OnApplicationQuit() => ShutdownNow();

            void OnDestroy()
            {
                // Only the registered instance clears the field, so a later Ensure can create a
                // new one.
                if (instance == this)
                {
                    instance = null;
                }
            }

            static void ShutdownNow()
            {
                if (!Running)
                {
                    return;
                }
                // Cleared before the calls below, so Update and Unlock stop using the API even if
                // disposal or Shutdown throws, and a second quit call returns early.
                Running = false;
                try
                {
                    overlayCallback?.Dispose();
                    overlayCallback = null;
                    SteamAPI.Shutdown();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"{Tag} shutdown failed: {ex.Message}");
                }
            }
        }
    }
}
