/*
 * Turns a level's counters into one JSON-style text line for each wave end, finished attempt or
 * abandoned attempt, and appends it to attempts.log. The file lives in the folder that
 * SaveDirProvider supplies, or in persistentDataPath. Wave, Attempt and Abandon all go through
 * Append, which calls Gather to snapshot values into Fields and Line to serialize them. Lines with
 * a non-null won also go to Playtest.Attempt, but the disk write happens only in debug builds or
 * the editor. Before each write, Roll renames a file of 4 MiB or more to the ".1" path, and
 * WriteLine retries on IO errors. Any exception drops the line with a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    public static class AttemptLog
    {
        /// <summary>
        /// Called again on every read of Path or LogDir; a null provider, or one that returns null
        /// or an empty string, falls back to persistentDataPath.
        /// </summary>
        public static Func<string> SaveDirProvider;
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes; Roll renames the log once its length reaches this.
        /// </summary>
        public const long MaxBytes = 4L * 1024 * 1024;
        /// <summary>
        /// Total attempts, counting the first; with a 15 ms pause between tries, at most 30 ms is
        /// spent sleeping before the third IOException escapes.
        /// </summary>
        private const int WriteTries = 3;
        private const int WriteBackoffMs = 15;

        public static string Path =>
            SaveLogDir == null ? System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "attempts.log") : System.IO.Path.Combine(SaveLogDir, "attempts.log");

        private static string SaveLogDir
        {
            get
            {
                string d = SaveDirProvider == null ? null : SaveDirProvider();
                return string.IsNullOrEmpty(d) ? null : d;
            }
        }

        public static string RolledPath => Path + ".1";

        /// <summary>
        /// Gates only the disk write; Append still hands attempt and abandon lines to
        /// Playtest.Attempt in release builds.
        /// </summary>
        public static bool Enabled => UnityEngine.Debug.isDebugBuild || UnityEngine.Application.isEditor;

        public static void Wave(LevelController c, int waveEnded) => Append("wave", c, waveEnded, null, 0, 0, null);

        public static void Attempt(LevelController c, bool won, int basicPoints, int ranksOwned, string arms) =>
            Append("attempt", c, AttemptWave(c), won, basicPoints, ranksOwned, arms);

        public static void Abandon(LevelController c, int basicPoints, int ranksOwned, string arms) =>
            Append("abandon", c, AttemptWave(c), false, basicPoints, ranksOwned, arms);
        /// <summary>
        /// Attempt and abandon lines report the count of openings started, not a wave number passed
        /// in by the caller.
        /// </summary>
        private static int AttemptWave(LevelController c) => c.Flow.OpeningsStarted;

        public static string LogDir => SaveLogDir ?? UnityEngine.Application.persistentDataPath;

        /// <summary>
        /// Snapshot of one log line; the string fields from turrets to layout hold object bodies
        /// without braces, and null means the key is left out.
        /// </summary>
        public struct Fields
        {
            public string kind;
            public string when;
            public string level;
            public string challenge;
            public int wave;
            /// <summary>
            /// Null marks a wave line; Gather and Line use it to leave out the outcome, points and
            /// per-key breakdowns.
            /// </summary>
            public bool? won;
            public float time;
            public float waveTime;
            public int turret;
            public int swallow;
            public int ability;
            public int evaporated;
            public int baseHits;
            public int water;
            public float baseHp;
            public int stamps;
            public int basicPoints;
            public int ranksOwned;
            public string turrets;
            public string killsBy;
            public string placed;
            public string casts;
            public string arms;
            public string damageBy;
            public string layout;
        }

        public static Fields Gather(string kind, LevelController c, int wave, bool? won, int basic, int ranks, string arms)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var (turret, swallow, ability) = c.KillsBySource;
            // KillCredit.Seats.ByKey is read only for attempt and abandon lines; wave lines skip
            // it entirely.
            var (ks, ds) = won == null ? (null, null) : ByKeyFields(KillCredit.Seats.ByKey());
            Fields f = default;
            f.kind = kind;
            // Local wall-clock time with no zone, formatted with the invariant culture.
            f.when = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv);
            f.level = c.Level != null ? c.Level.name : "?";
            f.challenge = Challenges.TelemetryKey(c.Challenge);
            f.wave = wave;
            f.won = won;
            f.time = Time.timeSinceLevelLoad;
            f.waveTime = c.WaveSeconds;
            f.turret = turret;
            f.swallow = swallow;
            f.ability = ability;
            f.evaporated = c.EvaporatedWater;
            f.baseHits = c.BaseHitsSoFar;
            f.water = c.WaterOnMap;
            f.baseHp = c.BaseHp.Hp;
            f.stamps = c.StampsLeft;
            f.basicPoints = basic;
            f.ranksOwned = ranks;
            // Counted for every kind of line, wave lines included.
            f.turrets = Turrets(inv);
            f.killsBy = won == null ? null : ks;
            f.damageBy = won == null ? null : ds;
            f.placed = won == null ? null : c.Placed.Field();
            f.casts = won == null ? null : Casts(c.Abilities);
            // A null arms list becomes "", which Line writes as "arms":{} rather than leaving the
            // key out.
            f.arms = won == null ? null : arms ?? "";
            f.layout = won == null ? null : c.SetupLayoutField();
            return f;
        }

        /// <summary>
        /// Builds the object by hand in a fixed key order; float fields are rounded to whole
        /// numbers with the "0" format, so a time of 12.6 prints as 13.
        /// </summary>
        public static string Line(Fields f)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(256);
            sb.Append('{');
            sb.Append("\"kind\":\"").Append(f.kind).Append("\",");
            sb.Append("\"when\":\"").Append(f.when).Append("\",");
            sb.Append("\"level\":\"").Append(Escape(f.level)).Append("\",");
            sb.Append("\"challenge\":\"").Append(f.challenge).Append("\",");
            sb.Append("\"wave\":").Append(f.wave.ToString(inv)).Append(',');
            if (f.won.HasValue) sb.Append("\"won\":").Append(f.won.Value ? "true" : "false").Append(',');
            sb.Append("\"time\":").Append(f.time.ToString("0", inv)).Append(',');
            sb.Append("\"waveTime\":").Append(f.waveTime.ToString("0", inv)).Append(',');
            sb.Append("\"kills\":{")
                .Append("\"turret\":").Append(f.turret.ToString(inv)).Append(',')
                .Append("\"swallow\":").Append(f.swallow.ToString(inv)).Append(',')
                .Append("\"ability\":").Append(f.ability.ToString(inv))
                .Append("},");
            sb.Append("\"evaporated\":").Append(f.evaporated.ToString(inv)).Append(',');
            sb.Append("\"baseHits\":").Append(f.baseHits.ToString(inv)).Append(',');
            sb.Append("\"water\":").Append(f.water.ToString(inv)).Append(',');
            sb.Append("\"baseHp\":").Append(f.baseHp.ToString("0", inv)).Append(',');
            sb.Append("\"stamps\":").Append(f.stamps.ToString(inv)).Append(',');
            // Points and ranks appear only on lines that carry an outcome.
            if (f.won.HasValue)
                sb.Append("\"basicPoints\":").Append(f.basicPoints.ToString(inv)).Append(',')
                    .Append("\"ranksOwned\":").Append(f.ranksOwned.ToString(inv)).Append(',');
            // Always written, as {} when empty, and it must stay right before the optional objects
            // because AppendObject begins each one with a comma.
            sb.Append("\"turrets\":{").Append(f.turrets ?? "").Append('}');
            AppendObject(sb, "killsBy", f.killsBy);
            AppendObject(sb, "damageBy", f.damageBy);
            AppendObject(sb, "placed", f.placed);
            AppendObject(sb, "casts", f.casts);
            AppendObject(sb, "arms", f.arms);
            AppendObject(sb, "layout", f.layout);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns a fragment holding a turrets array and a walls array with no outer braces, so it
        /// can sit inside an enclosing object such as layout in Line.
        /// </summary>
        public static string LayoutField(List<BuildController.Placement> turrets, List<Vector2> walls)
        {
            var sb = new StringBuilder(64 + 64 * (turrets?.Count ?? 0));
            sb.Append("\"turrets\":[");
            if (turrets != null)
            {
                for (int i = 0; i < turrets.Count; i++)
                {
                    BuildController.Placement t = turrets[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"kind\":\"").Append(t.kind).Append("\",\"x\":").Append(Num(t.position.x))
                        .Append(",\"y\":").Append(Num(t.position.y));
                    if (t.spec != SpecKind.None) sb.Append(",\"spec\":\"").Append(t.spec).Append('"');
                    // The aim is stored as an angle in degrees from Atan2, so (0,1) gives 90;
                    // near-zero vectors are skipped because they carry no direction.
                    if (BuildRules.Aims(t.kind) && t.aim.sqrMagnitude > 1e-12f)
                        sb.Append(",\"aim\":").Append(Num(Mathf.Atan2(t.aim.y, t.aim.x) * Mathf.Rad2Deg));
                    if (BuildRules.Sweeps(t.kind)) sb.Append(",\"cone\":").Append(Num(t.cone));
                    if (BuildRules.PicksSpot(t.kind)) sb.Append(",\"range\":").Append(Num(t.range));
                    if (t.kind == BuildableKind.Tesla) sb.Append(",\"target\":\"").Append(t.teslaTarget).Append('"');
                    sb.Append('}');
                }
            }
            sb.Append("],\"walls\":[");
            if (walls != null)
            {
                for (int i = 0; i < walls.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('[').Append(Num(walls[i].x)).Append(',').Append(Num(walls[i].y)).Append(']');
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Keeps at most two decimals and drops trailing zeros: 3.456 gives "3.46" and 2.0 gives
        /// "2"; a small negative such as -0.001 formats as "-0" and becomes "0".
        /// </summary>
        private static string Num(float v)
        {
            string s = v.ToString("0.##", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }

        /// <summary>
        /// A null body leaves the key out; an empty string still writes the key with {}.
        /// </summary>
        private static void AppendObject(StringBuilder sb, string name, string inside)
        {
            if (inside == null) return;
            sb.Append(",\"").Append(name).Append("\":{").Append(inside).Append('}');
        }

        /// <summary>
        /// Sums duplicate keys, drops null keys and non-positive values, and sorts keys ordinally
        /// so equal tallies give identical text; ("b",2),("a",1),("b",3),("c",0) gives "a":1,"b":5.
        /// </summary>
        public static string ObjectField(IEnumerable<KeyValuePair<string, int>> counts)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var tally = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> r in counts)
            {
                if (r.Value <= 0 || r.Key == null) continue;
                tally[r.Key] = (tally.TryGetValue(r.Key, out int n) ? n : 0) + r.Value;
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, int> t in tally)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append('"').Append(Escape(t.Key)).Append("\":").Append(t.Value.ToString(inv));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits each row into a kill tally and a damage tally; damage is floored first, so 12.9
        /// counts as 12 and 0.5 becomes 0, which ObjectField then drops.
        /// </summary>
        public static (string Kills, string Damage) ByKeyFields(IEnumerable<(string, long Kills, double Damage)> rows)
        {
            var kills = new List<KeyValuePair<string, long>>();
            var dmg = new List<KeyValuePair<string, long>>();
            foreach ((string key, long k, double d) in rows)
            {
                kills.Add(new KeyValuePair<string, long>(key, k));
                dmg.Add(new KeyValuePair<string, long>(key, (long)Math.Floor(d)));
            }
            return (ObjectField(kills), ObjectField(dmg));
        }

        /// <summary>
        /// Same merging, filtering and ordering as the int overload, for long totals.
        /// </summary>
        public static string ObjectField(IEnumerable<KeyValuePair<string, long>> counts)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var tally = new SortedDictionary<string, long>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, long> r in counts)
            {
                if (r.Value <= 0 || r.Key == null) continue;
                tally[r.Key] = (tally.TryGetValue(r.Key, out long n) ? n : 0L) + r.Value;
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, long> t in tally)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append('"').Append(Escape(t.Key)).Append("\":").Append(t.Value.ToString(inv));
            }
            return sb.ToString();
        }

        /// <summary>
        /// One row per AbilityKind value; kinds with no casts are filtered out by ObjectField, and
        /// a null controller gives "".
        /// </summary>
        private static string Casts(AbilityController a)
        {
            var rows = new List<KeyValuePair<string, int>>();
            if (a != null)
                foreach (AbilityKind k in Enum.GetValues(typeof(AbilityKind)))
                    rows.Add(new KeyValuePair<string, int>(k.ToString(), a.CastsOf(k)));
            return ObjectField(rows);
        }

        /// <summary>
        /// Serializes first so Playtest receives the line even when disk logging is off; Roll runs
        /// before WriteLine so the new line lands in a file under the limit.
        /// </summary>
        private static void Append(string kind, LevelController c, int wave, bool? won, int basic, int ranks, string arms)
        {
            try
            {
                string line = Line(Gather(kind, c, wave, won, basic, ranks, arms));
                if (won != null) Playtest.Attempt(line);
                if (!Enabled) return;
                Roll();
                WriteLine(line);
            }
            catch (Exception e)
            {
                // Also catches failures from Gather, Playtest.Attempt, Roll, and a WriteLine that
                // has used up its retries.
                UnityEngine.Debug.LogWarning($"[attempt-log] dropped a line: {e.Message}");
            }
        }

        private static void WriteLine(string line)
        {
            // Leaves through break on success; the exception filter lets the final IOException and
            // any non-IO exception propagate to Append.
            for (int attempt = 1;; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets other handles read or write the log while this one
                    // is open.
                    using var stream = new FileStream(Path, System.IO.FileMode.Append, System.IO.FileAccess.Write, FileShare.ReadWrite);
                    // The encoding is set to write no byte-order mark, so a newly created file
                    // starts directly with the first line.
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.WriteLine(line);
                    break;
                }
                catch (IOException) when (attempt < WriteTries)
                {
                    Thread.Sleep(WriteBackoffMs);
                }
            }
        }

        private static void Roll()
        {
            // Size is checked before writing, so the live file can exceed MaxBytes by one line.
            var f = new FileInfo(Path);
            if (!f.Exists || f.Length < MaxBytes) return;
            // Any earlier rolled file is deleted because the two-argument File.Move throws when
            // the destination exists; only one older generation is kept.
            if (File.Exists(RolledPath)) File.Delete(RolledPath);
            File.Move(Path, RolledPath);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the added backslashes are not
        /// doubled again; a"b becomes a\"b.
        /// </summary>
        public static string Escape(string s) => s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        /// <summary>
        /// Counts active buildables per KillCredit key, skipping null entries and those without a
        /// definition; the dictionary uses the default string comparer, not the ordinal one used by
        /// ObjectField.
        /// </summary>
        private static string Turrets(CultureInfo inv)
        {
            var tally = new SortedDictionary<string, int>();
            foreach (Buildable b in BuildableSystem.Active)
            {
                if (b == null || b.Definition == null) continue;
                string key = KillCredit.KeyOf(b);
                tally[key] = tally.TryGetValue(key, out int n) ? n + 1 : 1;
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, int> t in tally)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append('"').Append(t.Key).Append("\":").Append(t.Value.ToString(inv));
            }
            return sb.ToString();
        }
    }
}
