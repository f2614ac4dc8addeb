namespace WaterTD.Buildables
{
    public enum BuildTool { Select, Reinforce, Place }

    /// <summary>The turret kinds a player can build.</summary>
    public enum BuildableKind { Fan, Flame, Auto, Laser, Tesla, Mortar, BlackHole }

    /// <summary>What the current mode lets the player build, reinforce and unlock.</summary>
    public interface IBuildPolicy
    {
        bool EditingAllowed { get; }
        int KindCap(BuildableKind kind);
        bool SpecUnlocked(SpecKind spec);
        int ReinforceStampsLeft { get; }
        bool TrySpendStamp();
        void RefundStamp();
    }

    /// <summary>
    /// Values follow declaration order, so inserting a member renumbers every member after it.
    /// </summary>
    public enum SpecKind
    {
        /// <summary>
        /// None comes first, so it is the value of a default or unset SpecKind.
        /// </summary>
        None,
        Napalm,
        Cannon,
        Shotgun,
        Slipstream,
        Intake,
        LaserBounce,
        LaserOverload,
        TeslaChain,
        TeslaJolt,
        MortarCluster,
        MortarBarrage,
        EventHorizon,
        Supernova,
        FlameWildfire,
    }

    /// <summary>Where a tesla's arc lands first: the densest water, or the water nearest a base.</summary>
    public enum TeslaTarget { Densest, NearestBase }
}
