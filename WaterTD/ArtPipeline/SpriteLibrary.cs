using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.ArtPipeline
{
    /// <summary>
    /// The import surface: maps sprite keys to <see cref="Sprite"/> objects.
    /// Its entries live in a ScriptableObject asset and are replaced through SetEntries;
    /// unknown keys come back as category-coloured placeholders so the game runs with
    /// zero art present.
    /// </summary>
    [CreateAssetMenu(menuName = "WaterTD/Sprite Library")]
    public class SpriteLibrary : ScriptableObject
    {
        [Serializable]
        public struct Entry
        {
            public string key;
            public Sprite[] frames;   // animation frames; single sprite = static
        }

        [SerializeField] Entry[] entries = Array.Empty<Entry>();

        Dictionary<string, Sprite[]> map;
        static SpriteLibrary instance;

        /// <summary>Bumped on every import; fx bakes key their caches on it so a fresh
        /// library re-resolves instead of serving the art it just replaced.</summary>
        [NonSerialized] public int Version;

        public static SpriteLibrary Load()
        {
            // The asset is cached statically, so later calls skip Resources.Load.
            if (instance == null)
                instance = Resources.Load<SpriteLibrary>("Library");
            // A blank instance has no entries, so every key resolves to a placeholder.
            if (instance == null)
                instance = CreateInstance<SpriteLibrary>(); // all-placeholder fallback
            return instance;
        }

        public void SetEntries(Entry[] newEntries)
        {
            // Null becomes an empty array, so the map build never iterates null.
            entries = newEntries ?? Array.Empty<Entry>();
            // The next lookup rebuilds the map from the new entries.
            map = null;
            Version++;
        }

        Dictionary<string, Sprite[]> Map
        {
            get
            {
                if (map == null)
                {
                    map = new Dictionary<string, Sprite[]>();
                    // Entries with an empty key or no frames are skipped and resolve as
                    // placeholders. For duplicate keys the later entry wins.
                    foreach (var e in entries)
                        if (!string.IsNullOrEmpty(e.key) && e.frames != null && e.frames.Length > 0)
                            map[e.key] = e.frames;
                }
                return map;
            }
        }

        /// <summary>True if <paramref name="key"/> has real art; rendering layers may use this
        /// to skip procedural scaffolding around a painting, but must never branch gameplay.</summary>
        public bool HasReal(string key) => Map.ContainsKey(key);

        /// <summary>First frame of the key's sprite, or a placeholder.</summary>
        public Sprite Resolve(string key) => ResolveFrames(key)[0];

        /// <summary>All frames for animation, or a single-element array (placeholder if missing).</summary>
        public Sprite[] ResolveFrames(string key)
        {
            // The map holds only non-empty arrays and a miss returns one element, so Resolve's
            // index 0 always exists. A miss builds a new placeholder on each call and never enters
            // the map.
            if (Map.TryGetValue(key, out Sprite[] frames)) return frames;
            WarnMissing(key);
            var (w, h) = SpriteKeys.CanvasFor(key);
            return new[] { PlaceholderSprites.Make(key, w, h) };
        }

        /// <summary>Missing keys fall back to their placeholder silently.</summary>
        void WarnMissing(string key)
        {
        }
    }
}
