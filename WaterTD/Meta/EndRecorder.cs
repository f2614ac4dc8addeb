using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>Holds the one record an attempt may bank: the end of the level (won or lost) or an
    /// abandon, whichever comes first; after that nothing more is banked for this attempt.</summary>
    public sealed class EndRecorder
    {
        bool claimed;

        /// <summary>True once, on the first won or lost phase seen while the record is unclaimed.</summary>
        public bool ShouldRecord(LevelPhase phase)
        {
            // Any other phase leaves the record unclaimed, so a later end or abandon can still
            // take it.
            if (phase != LevelPhase.Won && phase != LevelPhase.Lost) return false;
            return TryClaim();
        }

        /// <summary>Claims the record; false when it was already claimed.</summary>
        public bool TryClaim()
        {
            // Whichever path calls second, the level end or the abandon, gets false here.
            if (claimed) return false;
            claimed = true;
            return true;
        }
    }
}
