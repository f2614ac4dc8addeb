using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>
    /// Unity serializes these public fields by name, so renaming one loses its value in existing
    /// saves.
    /// </summary>
    [Serializable]
    public class SavedTurret
    {
        public string kind;
        public Vector2 position;

        public string spec;
        public Vector2 aim;
        public float cone;
        public float range;
        public bool sweeping;
        public Vector2 sweepFrom, sweepTo;
        public string teslaTarget;
    }

    // A finished defence: the level it was built on and what was built there.
    [Serializable]
    public class SavedLayout
    {
        public string levelName;
        /// <summary>
        /// Initialised so a new layout starts with empty lists, not null.
        /// </summary>
        public List<SavedTurret> turrets = new List<SavedTurret>();
        public List<Vector2> stamps = new List<Vector2>();
    }
}
