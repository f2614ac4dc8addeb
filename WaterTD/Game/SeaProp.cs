using UnityEngine;

namespace WaterTD.Game
{
    // One prop in the sea around a level: its art key, where it stands, and whether it is the landmark.
    public struct SeaProp
    {
        public string key;
        public Vector2 at;
        /// <summary>
        /// False when left unset, as for any bool field of a struct.
        /// </summary>
        public bool landmark;
    }
}
