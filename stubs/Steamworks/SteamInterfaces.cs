// Stand-in for Steamworks.NET: achievements are kept in memory, the language is
// "english", and the overlay only logs the page it would open.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamApps
    {
        public static string GetCurrentGameLanguage() => "english";
    }

    public static class SteamUserStats
    {
        static readonly HashSet<string> achieved = new HashSet<string>();

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            lock (achieved) pbAchieved = pchName != null && achieved.Contains(pchName);
            return pchName != null;
        }

        public static bool SetAchievement(string pchName)
        {
            if (pchName == null) return false;
            bool added;
            lock (achieved) added = achieved.Add(pchName);
            if (added) SteamAPI.Log($"achievement unlocked: {pchName}");
            return true;
        }

        public static bool ClearAchievement(string pchName)
        {
            lock (achieved) achieved.Remove(pchName ?? "");
            return pchName != null;
        }

        /// <summary>
        /// Stores nothing and reports success, where Steamworks sends the changed stats and
        /// achievements to Steam.
        /// </summary>
        public static bool StoreStats() => true;
    }

    public static class SteamUtils
    {
        /// <summary>
        /// Always true here, where Steamworks reports whether the overlay is actually enabled.
        /// </summary>
        public static bool IsOverlayEnabled() => true;
    }

    public static class SteamFriends
    {
        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
            OpenOverlay($"https://store.steampowered.com/app/{nAppID}/");
        }

        public static void ActivateGameOverlayToWebPage(string pchURL,
            EActivateGameOverlayToWebPageMode eMode = EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default)
        {
            OpenOverlay(pchURL);
        }

        static void OpenOverlay(string url)
        {
            SteamAPI.Log($"overlay opens {url}");
            SteamAPI.Raise(new GameOverlayActivated_t { m_bActive = 1 });
        }
    }
}
