/*
 * Loads the catalog asset from Resources/Definitions once and caches it in a static field, then
 * looks up turret and ability definitions by kind with a linear scan. Later Load calls return the
 * cached instance. If the asset is missing, the cache stays null and the next call tries again.
 */
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    // Finds content definitions without scene wiring: turrets and abilities each keep
    // exactly one instance under Resources/Definitions, filed by kind.
    public sealed class DefinitionCatalog : ScriptableObject
    {
        public const string ResourcePath = "Definitions";
        public BuildableDefinition[] turrets;
        public AbilityDefinition[] abilities;
        static DefinitionCatalog loaded;

        public static DefinitionCatalog Load()
        {
            if (loaded == null)
                loaded = Resources.Load<DefinitionCatalog>(ResourcePath);
            return loaded;
        }
        public BuildableDefinition Turret(BuildableKind kind)
        {
            if (turrets != null)
                foreach (var d in turrets)
                    if (d != null && d.kind == kind)
                        return d;
            return null;
        }

        public AbilityDefinition Ability(AbilityKind kind)
        {
            if (abilities != null)
                foreach (var d in abilities)
                    if (d != null && d.kind == kind)
                        return d;
            return null;
        }
    }
}
