namespace WaterTD.Fluid
{
    /// <summary>
    /// Named bits of a particle's flags word, where a spawn command sets them.
    /// </summary>
    public enum ParticleFlags : uint
    {
        // A drop laid by a runway prefill: it arrives like any inlet drop, and its spawn marks the
        // prefill landed.
        PrefillCarry = FluidSim.FlagArriving,
    }
}
