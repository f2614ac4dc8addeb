using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using WaterTD.Game;
using LocalizationLoc = WaterTD.Localization.Loc;

namespace WaterTD.Meta {
    // Reads and writes the progress as one JSON document in persistentDataPath.
    // A write goes to a temp file first and then replaces the main file, which
    // keeps the previous one as the backup (save.json.bak).
    //
    // A damaged file is never destroyed: it is set aside under an unused name,
    // so a later write cannot erase the only copy. If the main file is damaged
    // and the backup is not, the backup is what loads.
    public static class SaveStore {
        // Used by tests; leave null to use the live persistent data path.
        public static string PathOverride;

        // The company folder an older build kept its save under, with the same file names.
        public const string LegacyCompany = "DefaultCompany";
        /// <summary>
        /// Static, so migration runs at most once per domain load, whatever path asks.
        /// </summary>
        static bool migrationTried;

        public static string DefaultPath => PathOverride ?? PersistentPath;

        // Where the live save is, whenever PathOverride is not in the way: the
        // slot the profile has active. Other slots, the playtest and the demo
        // are other files.
        public static string PersistentPath => SaveSlots.PathFor(SaveSlots.Active);

        /// <summary>
        /// Always slot 1's name.
        /// </summary>
        public static string FileNameFor(bool playtest) => SaveSlots.FileName(1, playtest);

        public static string BackupPath(string path) {
            return path + ".bak";
        }

        static string TempPath(string path) {
            return path + ".tmp";
        }

        // The most serious save notice raised since it was last taken.
        public static Notice PendingNotice { get; private set; }

        public static Notice TakeNotice() {
            Notice n = PendingNotice;
            PendingNotice = Notice.None;
            return n;
        }

        static void Raise(Notice n) {
            // Enum order is severity: a later member replaces an earlier one, never the reverse.
            if (n > PendingNotice) PendingNotice = n;
        }

        public static string NoticeLine(Notice n) {
            switch (n) {
                case Notice.NewerVersion: return LocalizationLoc.T("save.notice.newer");
                case Notice.RestoredBackup: return LocalizationLoc.T("save.notice.restored");
                case Notice.CouldNotOpen: return LocalizationLoc.T("save.notice.could_not_open");
                case Notice.StartedFresh: return LocalizationLoc.T("save.notice.started_fresh");
                // None gives an empty string.
                default: return "";
            }
        }

        // A save from a newer build is kept as it is: it is neither wiped nor
        // rewritten, nothing is written over the file.
        public static void MarkNewer(SaveData data) {
            // Locked stays false, so a newer file can be told apart from one that could not be
            // opened.
            data.readOnly = true;
            data.locked = false;
            Raise(Notice.NewerVersion);
        }

        /// <summary>
        /// Keep these in severity order; Raise compares them as numbers.
        /// </summary>
        public enum Notice { None, NewerVersion, RestoredBackup, CouldNotOpen, StartedFresh }

        public static string CorruptPrefix(string path) {
            return path + ".corrupt-";
        }

        //   1. main file reads and parses       -> use it
        //   2. main file damaged, backup is not -> use the backup; the damaged file is set aside
        //   3. both damaged                     -> start fresh; both are set aside
        // A file that could not be opened moves nothing: this run comes up read-only,
        // so nothing writes over it.
        public static SaveData Load(string path) {
            // Only the slot-1 path triggers migration, because it copies slot 1's file names.
            if (path == SaveSlots.PathFor(1)) MigrateLegacyFolder();
            bool mainLocked;
            bool mainDamaged;
            SaveData data = ReadOrSetAside(path, out mainLocked, out mainDamaged);
            bool restored = false;
            bool backupLocked = false;
            bool backupDamaged = false;
            if (data == null) {
                // The backup is tried whenever the main gave nothing: missing, locked or damaged.
                // A missing main with a good backup restores it without any notice, since
                // mainDamaged is false.
                data = ReadOrSetAside(BackupPath(path), out backupLocked, out backupDamaged);
                restored = data != null;
            }
            if (data == null) data = new SaveData();
            // A locked backup only matters when it was needed, that is when nothing was restored.
            if (mainLocked || (!restored && backupLocked)) {
                // What is on disk could not be read, so nothing overwrites it.
                data.readOnly = true;
                data.locked = true;
                Raise(Notice.CouldNotOpen);
            } else if (mainDamaged) {
                Raise(restored ? Notice.RestoredBackup : Notice.StartedFresh);
            } else if (backupDamaged && !restored) {
                // The backup was damaged and the main file here is a fresh one.
                Raise(Notice.StartedFresh);
            }
            // A save with progress from before version 3 is the old game: it
            // does not get the tutorial again.
            bool oldGame = data.version < 3 && data.HasProgress;
            if (oldGame) {
                data.tutorialDone = true;
            }
            if (data.version > SaveData.CurrentVersion) MarkNewer(data);
            else if (data.lastTreeVersion > 47) MarkNewer(data);
            // Copies the file at the main path only; after a restore from the backup the main file
            // has been moved aside, so nothing is copied.
            KeepNewerAside(path, data);
            // Runs last, on every path, fresh data included.
            data.ClampPools();
            return data;
        }

        // Load one candidate file:
        //   null, locked  -> the file could not be opened now; write nothing over it
        //   null, damaged -> the file did not parse and was moved aside
        // A file written before a list existed lacks its key, so that list's
        // baseline is marked as still to be taken.
        static SaveData ReadOrSetAside(string path, out bool locked, out bool damaged) {
            // Cleared first, so every early return reports neither flag.
            locked = damaged = false;
            string text;
            try {
                // A missing file is neither locked nor damaged.
                if (!File.Exists(path)) return null;
                text = File.ReadAllText(path);
            } catch (Exception e) {
                Debug.LogWarning($"SaveStore: could not open {path}: {e.Message}");
                locked = true;
                return null;
            }
            SaveData data = Parse(text);
            if (data != null) {
                // Every list is non-null after a load, so callers need no null checks.
                if (data.unlocksSeen == null) data.unlocksSeen = new List<string>();
                if (data.layouts == null) data.layouts = new List<SavedLayout>();
                if (data.abilitySpecPicks == null) data.abilitySpecPicks = new List<string>();
                if (data.hintsSeen == null) data.hintsSeen = new List<string>();
                // The test is on the raw text, because after parsing a missing list and an empty
                // one look the same.
                if (!text.Contains("\"unlocksSeen\"")) data.unlocksBaselinePending = true;
                if (data.challengeUnlocksSeen == null) data.challengeUnlocksSeen = new List<string>();
                if (!text.Contains("\"challengeUnlocksSeen\"")) data.challengeUnlocksBaselinePending = true;
                if (data.kindUnlocksSeen == null) data.kindUnlocksSeen = new List<string>();
                if (!text.Contains("\"kindUnlocksSeen\"")) data.kindUnlocksBaselinePending = true;
                return data;
            }
            damaged = true;
            // Damaged is reported only once the file is really gone from the live path.
            if (!SetAside(path)) {
                // Could not be moved aside, so the bytes are still at the live path:
                // treat it as locked so nothing writes over them.
                locked = true;
                damaged = false;
            }
            return null;
        }

        // Rename the damaged file to a name that is not in use. False when the
        // move itself failed: the caller must treat that as locked, or the game
        // could overwrite the save with an empty one.
        static bool SetAside(string path) {
            try {
                // Local time to the second. Two files set aside in the same second get stamp-2,
                // stamp-3 and so on.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string dest = CorruptPrefix(path) + stamp;
                for (int n = 2; File.Exists(dest); n++) dest = CorruptPrefix(path) + stamp + "-" + n;
                File.Move(path, dest);
                Debug.LogWarning($"SaveStore: {path} could not be read; it is kept as {dest}.");
                return true;
            } catch (Exception e) {
                Debug.LogError($"SaveStore: {path} could not be read and could not be moved aside: {e.Message}");
                return false;
            }
        }

        // A save from a newer build gets a copy beside it, named after its
        // version; a copy already there is left as it is.
        static void KeepNewerAside(string path, SaveData data) {
            // Only strictly newer versions; an equal version is ours.
            if (data == null || data.version <= SaveData.CurrentVersion) return;
            string copy = path + ".v" + data.version;
            try {
                // An existing copy is kept, so the first newer file seen stays preserved.
                if (!File.Exists(path) || File.Exists(copy)) return;
                File.Copy(path, copy);
                Debug.LogWarning($"[save] this file was written by a newer build (v{data.version}); "
                    + $"a copy is at {copy}, and this build will not write over it.");
            } catch (IOException e) {
                Debug.LogWarning($"[save] could not keep the newer save aside: {e.Message}");
            }
        }

        // Copies the save from the old company folder when this one has none yet.
        // Tried once per run; files already here are never replaced.
        public static void MigrateLegacyFolder() {
            if (migrationTried) return;
            migrationTried = true;
            try {
                string persistent = Application.persistentDataPath;
                // Any save.json already here stops the migration, so a player's own save is never
                // mixed with old files.
                if (File.Exists(Path.Combine(persistent, "save.json"))) return;
                string old = SiblingCompanyDir(persistent, LegacyCompany);
                if (old == null) return;
                // Comparing the full paths: when the company is the legacy one,
                // the old folder is this folder.
                if (string.Equals(Path.GetFullPath(old), Path.GetFullPath(persistent), StringComparison.OrdinalIgnoreCase)) return;

                string oldSave = Path.Combine(old, "save.json");
                // The old folder needs a main save.json; a backup alone is not brought across.
                if (!File.Exists(oldSave)) return;

                Directory.CreateDirectory(persistent);
                foreach (string name in new[] { "save.json", "save.json.bak", "attempts.log" }) {
                    string from = Path.Combine(old, name);
                    string to = Path.Combine(persistent, name);
                    // Each file is copied only when its name is free here.
                    if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
                }
                Debug.Log($"SaveStore: brought the save across from {old}");
            } catch (Exception e) {
                Debug.LogWarning($"SaveStore: could not read the old save folder: {e.Message}");
            }
        }

        // The same product folder under another company: a persistent data path
        // ends in <company>/<product>.
        public static string SiblingCompanyDir(string persistent, string company) {
            if (string.IsNullOrEmpty(persistent) || string.IsNullOrEmpty(company)) return null;
            // Trimmed first, or a trailing separator would make GetFileName empty. For example
            // A/Org/Prod/ with company Old gives A/Old/Prod.
            string trimmed = persistent.TrimEnd('/', '\\');
            string product = Path.GetFileName(trimmed);
            string orgDir = Path.GetDirectoryName(trimmed);
            if (string.IsNullOrEmpty(product) || string.IsNullOrEmpty(orgDir)) return null;
            string parent = Path.GetDirectoryName(orgDir);
            // The path needs at least three levels; a shorter one gives null.
            if (string.IsNullOrEmpty(parent)) return null;
            return Path.Combine(parent, company, product);
        }

        // Null for an empty or unparseable text.
        static SaveData Parse(string text) {
            try {
                if (string.IsNullOrWhiteSpace(text)) return null;
                // JsonUtility throws on malformed text; any exception becomes null.
                return JsonUtility.FromJson<SaveData>(text);
            } catch { return null; }
        }

        /// <summary>
        /// Reads only: unlike Load it never moves, flags or raises anything. It falls back to the
        /// backup, and exists is true when either file is there, even when neither parses.
        /// </summary>
        public static SaveData Peek(string path, out bool exists) {
            exists = false;
            foreach (string candidate in new[] { path, BackupPath(path) }) {
                try {
                    if (!File.Exists(candidate)) continue;
                    exists = true;
                    SaveData parsed = Parse(File.ReadAllText(candidate));
                    if (parsed != null) return parsed;
                } catch (Exception) { exists = true; }
            }
            return null;
        }

        // Copies the save at one path (or its backup, when the main file does not
        // parse) to another, through a temp file. The destination's own backup is
        // removed, so it can never stand in for the copied save later.
        public static bool CopyFrom(string from, string to) {
            string json = null;
            foreach (string candidate in new[] { from, BackupPath(from) }) {
                try {
                    if (!File.Exists(candidate)) continue;
                    string text = File.ReadAllText(candidate);
                    // The text is copied as it is; its version is not restamped here.
                    if (Parse(text) != null) { json = text; break; }
                } catch (Exception) { }
            }
            if (json == null) return false;
            string temp = TempPath(to);
            try {
                File.WriteAllText(temp, json);
                // Deleted first because File.Move refuses an existing destination.
                if (File.Exists(to)) File.Delete(to);
                File.Move(temp, to);
                // Not fatal: the main file is already in place.
                try {
                    // Otherwise Load could fall back to this path's older backup and bring back
                    // the save that was replaced.
                    if (File.Exists(BackupPath(to))) File.Delete(BackupPath(to));
                } catch (Exception) { }
                return true;
            } catch (Exception e) {
                Debug.LogError($"SaveStore: could not copy {from} to {to}: {e.Message}");
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return false;
            }
        }

        // Starts the file over: a damaged main or backup file is set aside first,
        // then the files are removed and an empty save is written.
        public static bool Reset(string path) {
            foreach (string candidate in new[] { path, BackupPath(path) }) {
                try {
                    // Damaged files are kept aside; readable ones are deleted below.
                    if (File.Exists(candidate) && Parse(File.ReadAllText(candidate)) == null) SetAside(candidate);
                } catch (Exception) { }
            }
            foreach (string candidate in new[] { path, BackupPath(path), TempPath(path) }) {
                try { if (File.Exists(candidate)) File.Delete(candidate); }
                catch (Exception e) { Debug.LogWarning($"SaveStore: could not remove {candidate}: {e.Message}"); }
            }
            bool ok = Save(path, new SaveData());
            // Save has already fired WriteFailed; this also queues a notice for the menu.
            if (!ok) Raise(Notice.CouldNotOpen);
            return ok;
        }

        // Raised when a write did not reach the disk, so no caller reports it as saved.
        public static event Action WriteFailed;

        // Writes a temp file, then replaces the main file and keeps the previous
        // one as the backup. A failure removes the temp file and leaves the
        // existing save alone.
        public static bool Save(string path, SaveData data) {
            // Load sets readOnly for a newer or unopenable file. This refusal fires no
            // WriteFailed.
            if (data.readOnly) {
                Debug.LogWarning($"SaveStore: not writing {path}: the file on disk is from a newer build or could not be opened.");
                return false;
            }
            // Stamps the in-memory data too, not only the file.
            data.version = SaveData.CurrentVersion;
            string temp = TempPath(path);
            string backup = BackupPath(path);

            try {
                File.WriteAllText(temp, JsonUtility.ToJson(data, true));
                // Replace needs an existing file; the first write just moves the temp file in.
                if (File.Exists(path)) File.Replace(temp, path, backup, true);
                else File.Move(temp, path);
                return true;
            } catch (Exception e) {
                Debug.LogError($"SaveStore: could not write {path}: {e.Message}");
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                // Fired only for a failed write, so the strip never shows for a read-only refusal.
                WriteFailed?.Invoke();
                return false;
            }
        }
    }
}
