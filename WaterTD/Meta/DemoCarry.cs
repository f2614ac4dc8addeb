using System.IO;
using UnityEngine;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>
    /// Brings the demo's progress into the full game: asked once, on a full game whose slots are
    /// all empty while the demo left a save with progress behind. Either answer is kept.
    /// </summary>
    public static class DemoCarry
    {
        const string AnsweredKey = "watertd.demo.carry";

        /// <summary>The demo's active save, under the demo's own slot key and file stem.</summary>
        static string DemoPath
        {
            get
            {
                // Uses slot 1 when the demo never stored a slot, then clamps it into the slot
                // range.
                int slot = SaveSlots.Clamp(PlayerPrefs.GetInt(SaveSlots.PrefKeyFor(false, true), 1));
                return Path.Combine(Application.persistentDataPath, SaveSlots.FileName(slot, false, true));
            }
        }

        public static bool ShouldAsk(SaveSlots.Summary[] slots)
        {
            // The demo never asks. Once either answer is stored, the full game never asks again.
            if (Demo.On || PlayerPrefs.GetInt(AnsweredKey, 0) != 0) return false;
            if (slots == null || !SaveSlots.AllEmpty(slots)) return false;
            SaveData demo = SaveStore.Peek(DemoPath, out bool exists);
            return exists && demo != null && demo.HasProgress;
        }

        /// <summary>Copies the demo's save over the active slot; a copy that fails asks again next time.</summary>
        public static void Carry()
        {
            if (SaveStore.CopyFrom(DemoPath, SaveStore.DefaultPath)) Answer();
        }

        public static void Decline()
        {
            Answer();
        }

        static void Answer()
        {
            // Saved at once, so the answer is on disk without waiting for the game to quit.
            PlayerPrefs.SetInt(AnsweredKey, 1);
            PlayerPrefs.Save();
        }
    }
}
