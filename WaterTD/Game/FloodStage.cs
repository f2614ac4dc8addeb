namespace WaterTD.Game
{
    // In the order of SpriteKeys.FloodStageNames; a building only ever steps forward.
    public enum FloodStage
    {
        /// <summary>
        /// The values index FloodStageNames, so reorder them only together.
        /// </summary>
        Dry,
        Wet,
        Flooded,
        Collapsed,
    }
}
