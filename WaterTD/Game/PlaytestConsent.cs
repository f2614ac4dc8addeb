namespace WaterTD.Game
{
    /// <summary>The tester's answer, kept as an int in PlaytestState; a fresh state is Off.</summary>
    public enum PlaytestConsent
    {
        /// <summary>
        /// Off is 0, the default of an unset int, so a fresh state reads Off.
        /// </summary>
        Off,
        On,
    }
}
