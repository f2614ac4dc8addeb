using System.Collections.Generic;
using UnityEngine;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    /// <summary>
    /// Per-level memory of the turret layout a level was ended on, keyed by the level's name
    /// (or by the level and its challenge, see KeyFor). A later deploy of that level can put
    /// those turrets back down, each at its saved spot, spec, aim, cone and range, together
    /// with the stamp pads that were open at the end.
    /// </summary>
    public static class LayoutMemory
    {
        /// <summary>
        /// What one level was ended on: the turrets, and the stamp pads open at the end.
        /// </summary>
        public sealed class Layout
        {
            public List<BuildController.Placement> turrets = new();
            public List<Vector2> stamps = new();
            public int Count { get { return turrets.Count + stamps.Count; } }
        }

        /// <summary>What the level memory holds for this level, or null when it holds nothing.
        ///  Tutorial deploys never carry anything.</summary>
        public static Layout Take(string levelName, bool tutorial)
        {
            if (tutorial || string.IsNullOrEmpty(levelName) || MetaHooks.LoadLayout == null) return null;
            Layout layout = FromSaved(MetaHooks.LoadLayout(levelName));
            // An empty layout counts as nothing, so callers only ever get null or a layout with at
            // least one turret or stamp.
            return layout is { Count: > 0 } ? layout : null;
        }

        /// <summary>The layout-memory key for a level and its challenge contract: the level name
        ///  alone on a campaign deploy, and levelName#challengeKey on a challenge deploy of the same
        ///  level, so a campaign layout and a challenge layout never overwrite each other.</summary>
        public static string KeyFor(string levelName, ChallengeDef c)
        {
            // Without a challenge, or with an empty name, the key is just the level name. A null
            // or empty name therefore stays as it is, and Take and Keep treat it as nothing.
            return c != null && !string.IsNullOrEmpty(levelName)
                ? levelName + "#" + Challenges.TelemetryKey(c)
                : levelName;
        }

        /// <summary>TakeFor: this contract's own memory first, then — for a challenge deploy that is
        ///  not limited to a single turret kind (Challenges.OneTurretKind) — the matching campaign
        ///  memory.</summary>
        public static Layout TakeFor(string levelName, ChallengeDef c, bool tutorial)
        {
            Layout own = Take(KeyFor(levelName, c), tutorial);
            // Falls back to the campaign layout only when the contract has nothing of its own,
            // this is a challenge deploy, and the contract is not one-turret-kind. A one-kind
            // contract therefore never inherits a mixed campaign board.
            if (own != null || c == null || Challenges.OneTurretKind(c)) return own;
            return Take(levelName, tutorial);
        }


        /// <summary>
        /// Files the layout under the level's key (a no-op when nothing is hooked up to keep it).
        /// Returns whether anything was filed.
        /// </summary>
        public static bool Keep(string levelName, List<BuildController.Placement> turrets, List<Vector2> stamps)
        {
            // An empty key or no hook files nothing and reports false, so the caller keeps its
            // previous snapshot.
            if (string.IsNullOrEmpty(levelName) || MetaHooks.KeepLayout == null) return false;
            return MetaHooks.KeepLayout(ToSaved(levelName, turrets, stamps));
        }


        // ---- the file shape: flat primitives and enum NAMES only, so a change in either
        // ---- enum can never make an old layout file fail to read — a name that no longer exists
        // ---- simply drops that turret on the next deploy


        /// <summary>Live layout -> the file shape (names, not enum numbers).</summary>
        public static SavedLayout ToSaved(string levelName, List<BuildController.Placement> turrets, List<Vector2> stamps)
        {
            var s = new SavedLayout { levelName = levelName };
            // Null turret or stamp lists file as empty lists, never as null.
            if (turrets != null)
                foreach (BuildController.Placement t in turrets)
                    s.turrets.Add(new SavedTurret
                    {
                        kind = t.kind.ToString(), position = t.position, spec = t.spec.ToString(),
                        aim = t.aim, cone = t.cone, range = t.range, teslaTarget = t.teslaTarget.ToString(),
                    });
            if (stamps != null) s.stamps.AddRange(stamps);
            return s;
        }


        /// <summary>The file shape -> live layout, by name. Unknown kinds are dropped, an unknown or
        /// missing spec reads as the default spec, and only kinds that pick a spot keep a range.</summary>
        public static Layout FromSaved(SavedLayout s)
        {
            if (s == null) return null;
            Layout layout = new();
            if (s.turrets != null)
                foreach (SavedTurret t in s.turrets)
                {
                    if (t == null || !TryName(t.kind, out BuildableKind kind)) continue;
                    // A spec name that is empty or fails Specs.TryParse restores as SpecKind.None,
                    // not as a dropped turret.
                    SpecKind spec = string.IsNullOrEmpty(t.spec) || !Specs.TryParse(t.spec, out SpecKind parsedSpec)
                        ? SpecKind.None : parsedSpec;
                    // An unknown or missing tesla target leaves the default TeslaTarget, because
                    // TryName resets value before it checks; the turret itself is kept.
                    TryName(t.teslaTarget, out TeslaTarget target);
                    AimOf(t, kind, out Vector2 aim, out float cone);
                    layout.turrets.Add(new BuildController.Placement
                    {
                        kind = kind, position = t.position, spec = spec,
                        aim = aim, cone = cone,
                        range = BuildRules.PicksSpot(kind) ? Mathf.Max(0f, t.range) : 0f,
                        teslaTarget = target,
                    });
                }
            if (s.stamps != null) layout.stamps.AddRange(s.stamps);
            return layout;
        }


        //  A saved sweep restores as one direction and one width: when the file carries its two
        //  sweep edges, the direction is the sweep's bisector and the width its arc; otherwise the
        //  saved aim and cone are used. The width clamps into 10–150°, and a turret that does not
        //  sweep restores none.
        private static void AimOf(SavedTurret t, BuildableKind kind, out Vector2 aim, out float cone)
        {
            aim = t.aim;
            cone = t.cone;
            // Both edges must have non-zero length; a zero vector has no direction, so SignedAngle
            // and Atan2 would give a meaningless arc.
            if (t.sweeping && t.sweepFrom.sqrMagnitude > 1e-12f && t.sweepTo.sqrMagnitude > 1e-12f)
            {
                float arc = Vector2.SignedAngle(t.sweepFrom, t.sweepTo);
                // Example: from (1,0) to (0,1) the arc is +90°, so the bisector is at 0° + 45°.
                // That gives aim (0.707, 0.707) and cone 90.
                float bisector = (Mathf.Atan2(t.sweepFrom.y, t.sweepFrom.x) * Mathf.Rad2Deg + arc * 0.5f) * Mathf.Deg2Rad;
                aim = new Vector2(Mathf.Cos(bisector), Mathf.Sin(bisector));
                cone = Mathf.Abs(arc);
            }
            // Applies to both paths, so a saved cone of 170 restores as 150 and a cone of 0 as 10;
            // non-sweeping kinds get 0.
            cone = BuildRules.Sweeps(kind) ? Mathf.Clamp(cone, 10f, 150f) : 0f;
        }


        private static bool TryName<T>(string name, out T value) where T : struct, System.Enum
        {
            value = default;
            // IsDefined with a string needs an exact, case-sensitive member name. Without it,
            // TryParse would also accept numeric text such as "3" or comma lists and turn them
            // into values. Any rejected name leaves value at default.
            return !string.IsNullOrEmpty(name) && System.Enum.IsDefined(typeof(T), name) && System.Enum.TryParse(name, out value);
        }


        // ---- whether two layouts are identical, turret by turret and stamp by stamp, in order


        public static bool Same(List<BuildController.Placement> a, List<Vector2> aStamps,
                                List<BuildController.Placement> b, List<Vector2> bStamps)
        {
            // A null list counts as empty, so null and an empty list compare as the same layout.
            int ta = a?.Count ?? 0, tb = b?.Count ?? 0;
            if (ta != tb) return false;
            for (int i = 0; i < ta; i++)
            {
                BuildController.Placement x = a[i], y = b[i];
                // Floats such as cone and range are compared exactly, so any change, however
                // small, counts as a different layout. The Vector2 operators use Unity's
                // approximate equality.
                if (x.kind != y.kind || x.position != y.position || x.spec != y.spec
                    || x.aim != y.aim || x.cone != y.cone || x.range != y.range
                    || x.teslaTarget != y.teslaTarget) return false;
            }

            int sa = aStamps?.Count ?? 0, sb = bStamps?.Count ?? 0;
            if (sa != sb) return false;
            // Order matters: the same stamps in another order count as a change.
            for (int i = 0; i < sa; i++) if (aStamps[i] != bStamps[i]) return false;
            return true;
        }
    }
}
