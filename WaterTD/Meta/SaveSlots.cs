using System;
using System.IO;
using UnityEngine;
using WaterTD.Game;
using LocalizationLoc = WaterTD.Localization.Loc;

namespace WaterTD.Meta {
    // Three player slots, each its own save file. The active one is remembered
    // in PlayerPrefs, so on start the last slot played is the one continued.
    public static class SaveSlots {
        /// <summary>
        /// Slot numbers run from 1 to Count; slot 0 does not exist.
        /// </summary>
        public const int Count = 3;

        public static string PrefKeyFor(bool playtest) {
            // The playtest build keeps its own active slot, so picking a slot there leaves the
            // normal build's choice alone.
            return playtest ? "watertd.slot.playtest" : "watertd.slot";
        }

        public static string PrefKeyFor(bool playtest, bool demo) {
            // Demo wins over playtest, so a demo playtest shares the demo key.
            if (demo) return "watertd.slot.demo";
            return PrefKeyFor(playtest);
        }

        public static string PrefKey => PrefKeyFor(false, Demo.On);

        /// <summary>
        /// An out-of-range slot falls back to 1, not to the nearest bound: 0 gives 1, and 4 also
        /// gives 1.
        /// </summary>
        public static int Clamp(int slot) {
            return slot < 1 || slot > Count ? 1 : slot;
        }

        // Which slot this profile uses, from 1 to Count. Read this with
        // PlayerPrefs directly, never through SaveStore: the store asks for it,
        // so going through one would be recursion.
        public static int Active {
            // An unset key reads as slot 1, and so does a stored value out of range.
            get => Clamp(PlayerPrefs.GetInt(PrefKey, 1));
            set {
                PlayerPrefs.SetInt(PrefKey, Clamp(value));
                // Saved at once, so the choice survives a crash before PlayerPrefs would flush.
                PlayerPrefs.Save();
            }
        }

        // save.json for slot 1, save-2.json and so on for the others; the playtest
        // and demo builds use their own stems.
        public static string FileName(int slot, bool playtest) => FileName(slot, playtest, false);

        public static string FileName(int slot, bool playtest, bool demo) {
            slot = Clamp(slot);
            // Demo wins over playtest. Slot 2 in playtest gives save-playtest-2.json; slot 9
            // clamps to 1 and gives save.json.
            string stem = demo ? "save-demo" : playtest ? "save-playtest" : "save";
            return slot == 1 ? stem + ".json" : $"{stem}-{slot}.json";
        }

        public static string PathFor(int slot) {
            // Always the non-playtest name.
            return Path.Combine(Application.persistentDataPath, FileName(slot, false, Demo.On));
        }

        public enum State { Empty, Filled, Damaged }

        public struct Summary {
            public int slot;
            public State state;
            public int cleared;
            public int basicPoints;
            public DateTime? written;       // when the file changed last
        }

        // One slot's summary for its menu line: no data shows as Damaged when a
        // file is there, and as Empty when not.
        public static Summary Summarize(int slot, SaveData data, bool fileExists, DateTime? written) {
            Summary s = new Summary { slot = slot, written = written };
            if (data == null) { s.state = fileExists ? State.Damaged : State.Empty; return s; }
            // A file that parses but holds no progress shows as Empty, so BootSlot passes it over.
            if (!data.HasProgress) { s.state = State.Empty; return s; }
            s.state = State.Filled;
            // Null level lists and null records are skipped, not counted.
            if (data.levels != null) foreach (LevelRecord r in data.levels) if (r != null && r.cleared) s.cleared++;
            s.basicPoints = data.basicPoints;
            return s;
        }

        // The menu's line for a slot.
        public static string Line(Summary s, int campaignLevels) {
            switch (s.state) {
                case State.Empty: return LocalizationLoc.F("slots.empty", ("slot", s.slot));
                case State.Damaged: return LocalizationLoc.F("slots.damaged", ("slot", s.slot));
            }
            string points = LocalizationLoc.Number(s.basicPoints);
            string line = LocalizationLoc.F("slots.filled",
                ("slot", s.slot), ("cleared", s.cleared), ("levels", campaignLevels), ("points", points));
            if (s.written.HasValue) line += "   " + LocalizationLoc.ShortDate(s.written.Value);
            return line;
        }

        public static Summary[] ReadAll() {
            Summary[] all = new Summary[Count];
            for (int i = 0; i < Count; i++) {
                string path = PathFor(i + 1);
                SaveData data = SaveStore.Peek(path, out bool exists);
                DateTime? written = null;
                // The time is the main file's only: when just the backup exists, or the lookup
                // fails, it stays null.
                try { if (File.Exists(path)) written = File.GetLastWriteTime(path); } catch (Exception) { }
                all[i] = Summarize(i + 1, data, exists, written);
            }
            return all;
        }

        // True when no slot has any progress and no damaged file: the boot question.
        public static bool AllEmpty(Summary[] all) {
            foreach (Summary s in all) if (s.state != State.Empty) return false;
            return true;
        }

        // The boot picker: the active slot when it has progress or a damaged
        // file, otherwise the most recently written filled slot, otherwise
        // the active one (an empty game).
        public static int BootSlot(int active, Summary[] all) {
            active = Clamp(active);
            // Keeps the active slot when it is Filled or Damaged, and also when the array is
            // missing or too short to check it.
            if (all == null || all.Length < active || all[active - 1].state != State.Empty) return active;
            int best = active;
            DateTime bestWritten = DateTime.MinValue;
            foreach (Summary s in all) {
                if (s.state == State.Filled) {
                    DateTime w = s.written ?? DateTime.MinValue;
                    // The first filled slot always replaces the empty active one; later slots win
                    // only when strictly newer, so on a tie the lower slot stays. A missing time
                    // counts as the oldest.
                    if (best == active || w > bestWritten) { best = s.slot; bestWritten = w; }
                }
            }
            return best;
        }

        public static bool AnyFilled(Summary[] all) {
            foreach (Summary s in all) if (s.state == State.Filled) return true;
            return false;
        }

        /// <summary>
        /// Before the first scene, so the hooks are set before any scene code asks for them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook() {
            // Lambdas, so each call reads the slot as it is at that moment.
            MetaHooks.ActiveSlot = () => Active;
            MetaHooks.ActiveSavePath = () => SaveStore.DefaultPath;
        }
    }
}
