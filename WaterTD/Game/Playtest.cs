using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>The entry points the game calls to queue playtest reports.
    ///
    /// IsBuild is what the Options line reads, not Debug.isDebugBuild.</summary>
    public static class Playtest
    {
        /// <summary>
        /// Being const, every read is fixed when compiled; changing it needs a rebuild.
        /// </summary>
        public const bool IsBuild = false;

        /// <summary>The one consent decision behind every queueing method. Held
        /// outside Sender so the contract is testable without a fixture.</summary>
        public static bool ShouldQueue(PlaytestConsent c, bool always)
        {
            // always overrides consent. Otherwise only an explicit On queues, and a fresh state's
            // Off never does.
            return always || c == PlaytestConsent.On;
        }

        /// <summary>
        /// Every entry point goes through PlaytestSender.Instance.
        /// </summary>
        public static PlaytestConsent Consent => PlaytestSender.Instance.State.Consent;

        public static void SetConsent(bool yes)
        {
            PlaytestSender.Instance.SetConsent(yes);
        }

        public static void Attempt(string attemptLine)
        {
            PlaytestSender.Instance.QueueAttempt(attemptLine);
        }

        public static void Buy(string node, int rank, int basicLeft, int clearLeft, int perfectLeft)
        {
            PlaytestSender.Instance.QueueBuy(node, rank, basicLeft, clearLeft, perfectLeft);
        }

        public static void Session(int cleared, int ranks)
        {
            PlaytestSender.Instance.QueueSession(cleared, ranks);
        }
    }
}
