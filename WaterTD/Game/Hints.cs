using System.Collections.Generic;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>
    /// The inline screen hints, see Assets/Resources/Text/hints.csv:
    /// a card for what one screen teaches.
    /// The screens only ask Seen and See;
    /// without the hooks every hint counts as seen.
    /// </summary>
    public static class Hints
    {
        /// <summary>The challenge picker's strip (ChallengePicker).</summary>
        public const string Challenges = "challenges";

        /// <summary>The Performance menu hint (GameController).</summary>
        public const string SlowPc = "slow_pc";

        /// <summary>
        /// The specialiser how-to.
        /// </summary>
        public const string SpecHowTo = "spec_howto";

        /// <summary>The Reinforce node's how-to.</summary>
        public const string ReinforceHowTo = "reinforce_howto";

        /// <summary>The hints whose seen state <see cref="SeenReplays"/> reports.</summary>
        public static readonly string[] Replays = new string[]
            { SpecHowTo, ReinforceHowTo };

        /// <summary>
        /// The hints of <see cref="Replays"/> already seen,
        /// asked through the given question.
        /// </summary>
        public static List<string> SeenReplays(System.Func<string, bool> seen)
        {
            List<string> found = new List<string>();
            // A null question yields an empty list rather than throwing.
            if (seen == null)
                return found;
            foreach (string id in Replays)
                if (seen(id))
                    found.Add(id);
            return found;
        }

        /// <summary>
        /// Without a HintSeen hook every id counts as seen.
        /// </summary>
        public static bool Seen(string id) => MetaHooks.HintSeen == null || MetaHooks.HintSeen(id);

        /// <summary>
        /// Without a SeeHint hook, marking a hint does nothing.
        /// </summary>
        public static void See(string id) => MetaHooks.SeeHint?.Invoke(id);

        /// <summary>The id's card title.</summary>
        public static string Title(string id)
        {
            // Only the two how-to replays have their own keys. Every other id uses
            // hint.<id>.title.
            return id == SpecHowTo ? Loc.T("tree.spec_howto.title")
                : id == ReinforceHowTo ? Loc.T("hint.reinforce.title")
                : Loc.T("hint." + id + ".title");
        }

        /// <summary>The id's card prose;
        ///  the challenge strip's body carries the clear and perfect glyphs.</summary>
        public static string Body(string id)
        {
            // Only the challenges body fills the clear and perfect glyph slots, and the other
            // bodies are plain text.
            return id == Challenges
                ? Loc.F("hint." + id + ".body",
                    ("clear", CardIcons.ClearPoint), ("perfect", CardIcons.PerfectPoint))
                : Loc.T("hint." + id + ".body");
        }
    }
}
