using System;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>The model half of the challenge picker, free of widgets:
    /// which offer is highlighted, and whether it can be played.</summary>
    public class ChallengePick
    {
        readonly ChallengeDef[] defs;
        readonly Func<ChallengeDef, bool> open;

        public int Highlighted { get; private set; }
        /// <summary>
        /// With no offers, Highlighted stays 0, so return null rather than index an empty array.
        /// </summary>
        public ChallengeDef HighlightedDef => defs.Length == 0 ? null : defs[Highlighted];

        /// <summary>Play is available only on an open offer.</summary>
        public bool CanPlay => HighlightedDef != null && open(HighlightedDef);

        /// <summary>Highlights the current offer if it is open, otherwise
        /// the first one.</summary>
        public ChallengePick(ChallengeDef[] defs, Func<ChallengeDef, bool> open, ChallengeDef current)
        {
            this.defs = defs ?? Array.Empty<ChallengeDef>();
            // A missing predicate counts every offer as closed, so CanPlay stays false.
            this.open = open ?? (_ => false);
            int i = current != null ? Array.IndexOf(this.defs, current) : -1;
            // A current offer that is missing or closed falls back to index 0, even when that
            // first offer is closed too.
            Highlighted = i >= 0 && this.open(current) ? i : 0;
        }

        /// <summary>
        /// Out-of-range indexes are ignored, so Highlighted always stays within defs.
        /// </summary>
        public void Highlight(int i) { if (i >= 0 && i < defs.Length) Highlighted = i; }
    }
}
