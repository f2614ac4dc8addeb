using System.Collections.Generic;

namespace WaterTD.Game
{
    /// <summary>Which kind each placed thing is, counted per kind for a
    /// receipt field. One entry per object, so a thing counts once however
    /// often it is reported.</summary>
    public sealed class PlacedTally
    {
        /// <summary>
        /// Keyed by the object itself, so sameness follows that object's Equals.
        /// </summary>
        private readonly Dictionary<object, string> keys = new Dictionary<object, string>();

        /// <summary>Records an object under its kind; one already tallied
        /// keeps the kind it has.</summary>
        public void Add(object who, string key)
        {
            if (who != null && !keys.ContainsKey(who))
            {
                keys[who] = key;
            }
        }

        /// <summary>Changes the kind of an object already tallied; an unknown
        /// one stays out.</summary>
        public void SetKey(object who, string key)
        {
            if (who != null && keys.ContainsKey(who))
            {
                keys[who] = key;
            }
        }

        public string Field()
        {
            // An empty tally hands an empty count map to ObjectField.
            var counts = new Dictionary<string, int>();
            foreach (var key in keys.Values)
            {
                // Kinds tower, tower and wall count as tower 2, wall 1.
                counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
            }

            return AttemptLog.ObjectField(counts);
        }
    }
}
