using UnityEngine;

namespace WaterTD.Buildables
{
    /// Who killed a creature: the seat id of the buildable that dropped it, a tally key per kind and
    /// specialisation, and the display name for the spell seats. A null source is Unknown.
    public static class KillCredit
    {
        /// The seat of the buildable that dropped them, or Unknown for none.
        public static uint Of(Buildable b) => !b || !b.Definition ? Unknown : Seats.Seat(b, b.Definition.kind, b.Specialisation);

        /// The tally key: a specialised building under `"{kind}_{spec}"`, everything else under the kind.
        public static string KeyOf(BuildableKind kind, SpecKind spec) =>
            spec == SpecKind.None ? kind.ToString() : $"{kind}_{spec}";

        /// `KeyOf` of the building that dropped them, or `"?"`.
        public static string KeyOf(Buildable b) => b && b.Definition
            ? KeyOf(b.Definition.kind, b.Specialisation) : "?";

        /// The player's name for the spell seats; `"?"` for Unknown, null for everything else.
        public static string Name(uint id) => id switch
        {
            61 => "Fireball", 62 => "Lightning", 63 => "Undertow", Unknown => "?",
            _ => null
        };

        /// No source - such a creature is credited to nobody.
        public const uint Unknown = 0;

        /// The seat mapping used by `Of`.
        public static readonly CreditSeats Seats = new CreditSeats();
    }
}
