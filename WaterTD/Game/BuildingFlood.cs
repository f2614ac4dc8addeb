namespace WaterTD.Game
{
    public static class BuildingFlood
    {
        // How far past the far line the water's front must be before
        // the building collapses.
        public const float CollapseMargin = 1f;

        // From where the water's front sits relative to the near, mid
        // and far lines.
        public static FloodStage StageFor(float near, float mid, float far, float front)
        {
            // Checked from the top down; with far 10, a front of 10.5 is still Flooded and only 11
            // collapses.
            if (front >= far + CollapseMargin) return FloodStage.Collapsed;
            if (front >= mid)  return FloodStage.Flooded;
            if (front >= near) return FloodStage.Wet;
            return FloodStage.Dry;
        }

        // The stage never steps back.
        public static FloodStage Advance(FloodStage current, FloodStage computed)
        {
            // Compares the enum's underlying values.
            return computed <= current ? current : computed;
        }
    }
}
