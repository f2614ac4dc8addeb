namespace WaterTD.Buildables
{
    /// An unlimited policy for editor/freeplay: no caps, every specialisation unlocked, no stamp economy.
    public class FreeBuildPolicy : IBuildPolicy
    {
        public bool EditingAllowed => true;
        public int KindCap(BuildableKind kind) => int.MaxValue;
        public bool SpecUnlocked(SpecKind spec) => true;
        public int ReinforceStampsLeft => int.MaxValue;
        /// <summary>
        /// Spending always succeeds and nothing is counted, so a refund has nothing to restore.
        /// </summary>
        public bool TrySpendStamp() => true;
        public void RefundStamp() { }
    }
}
