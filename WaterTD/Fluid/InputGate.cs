using UnityEngine;

namespace WaterTD.Fluid
{
    /// <summary>
    /// Static, so the flag is shared by every caller and outlives scene loads.
    /// </summary>
    public static class InputGate
    {
        // True while text is being typed.
        public static bool Typing;

        // Cleared at the start of every play session, so a value left over from an earlier
        // run does not survive.
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlaySession() { Typing = false; }
    }
}
