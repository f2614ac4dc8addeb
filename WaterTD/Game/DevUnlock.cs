using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>
    /// Developer-unlock switch. In this build it is always locked: On reads false
    /// and ignores writes.
    /// </summary>
    public static class DevUnlock
    {
        public const string Key = "devunlock";

        public static bool On
        {
            // Always false, whatever is assigned, so anything gated on On stays off.
            get => false;
            set { }
        }

        /// <summary>Does nothing; there is no stored choice to clear.</summary>
        public static void Forget() { }
    }
}
