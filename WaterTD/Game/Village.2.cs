namespace WaterTD.Game
{
    public sealed partial class Village
    {
        // A villager's sheet key, built once per look and pose. The swims are
        // painted in the run's own sheet (lava, swarm) too.
        private string VillagerKey(int look, VillagerPose pose)
        {
            // Null means this look and pose are not built yet. Poses that don't swim pass an empty
            // sheet.
            string key = villagerKeys[look, (int)pose];
            if (key == null)
                villagerKeys[look, (int)pose] = key = art.Villager(look, AnimFor(pose), Swims(pose) ? sheet : "");
            return key;
        }
    }
}
