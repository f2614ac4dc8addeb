using UnityEngine;
using WaterTD.Localization;

namespace WaterTD.Buildables
{
    /// First-time guidance for placing towers. Pure: only rules and refusals here.
    public sealed class BuildGuide
    {
        /// Arc each way from centre.
        public const float ConeHalfDegrees = 30f;

        // ── Strings resolve fresh each read, so they follow the language. ───────
        /// Square (world space): where a placement may go.
        public System.Nullable<Rect> Square;

        public bool Waiting;

        /// The point the guided placement should face. World space.
        public System.Nullable<Vector2> Toward;

        // ── Refusals: one string each, every path names the same line. ──────────
        public static string SpotRefusal => Loc.T("guide.spot");
        public static string WaitRefusal => Loc.T("guide.wait");
        public static string OneRefusal => Loc.T("guide.one_turret");
        public static string AimRefusal => Loc.T("guide.aim");
        public static string SellRefusal => Loc.T("guide.sell");
        public static string WallRefusal => Loc.T("guide.wall");
        public static string MoveRefusal => Loc.T("guide.move");

        public string RefuseSpot(Vector2 world)
        {
            // Waiting is checked first, so its refusal wins even for a spot outside the square.
            if (Waiting) return WaitRefusal;
            // With no square set, any spot passes; null means allowed.
            if (Square is Rect r && !Inside(r, world)) return SpotRefusal;
            return null;
        }

        /// `standing` = turrets already there.
        public static string RefuseTurret(int standing) =>
            standing > 0 ? OneRefusal : null;

        /// <summary>
        /// The 0.001 margin keeps a point on the edge inside despite float rounding.
        /// </summary>
        public static bool Inside(Rect r, Vector2 p) =>
            p.x >= r.xMin - 0.001f && p.x <= r.xMax + 0.001f &&
            p.y >= r.yMin - 0.001f && p.y <= r.yMax + 0.001f;

        /// Is `world` within `half` degrees of the bearing from `from` to `toward`?
        /// A point on `from` itself is outside; with no bearing, everything is inside.
        public static bool InCone(Vector2 from, Vector2 toward, Vector2 world, float halfDegrees)
        {
            Vector2 a = world - from, b = toward - from;
            // A squared length under 1e-6 means within 0.001 units, too short to give a usable
            // angle.
            if (a.sqrMagnitude < 1e-6f) return false;
            if (b.sqrMagnitude < 1e-6f) return true;
            // Angle is unsigned (0 to 180), so 30 gives a 60 degree arc.
            return Vector2.Angle(b, a) <= halfDegrees + 0.001f;
        }
    }
}
