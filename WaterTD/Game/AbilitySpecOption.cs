namespace WaterTD.Game
{
    // One row of an ability's spec card: the node it picks, its 16 px icon, whether it is the
    // one in use, and whether it is the plain ability with no spec.
    public struct AbilitySpecOption
    {
        /// <summary>
        /// This is the id handed to the pick callback, and it names the spec's localised text.
        /// </summary>
        public string nodeId;
        public string icon16;
        public bool active;
        public bool plain;
    }
}
