/*
 * Serializable description of one challenge: its display text and icon, the rule flags, the level
 * it applies from, and tuning values whose defaults are 1.5 for basicMult and 1 for hpScale.
 */
using UnityEngine;
using WaterTD.Fluid;

namespace WaterTD.Game
{
    [System.Serializable]
    public class ChallengeDef
    {
        public string id;
        public string title;
        public string[] rules;
        public bool[] ruleHelps;
        public string icon;
        public bool oneTurretKind;
        public int minTurrets;
        public WaterKind waterKind;
        public int fromLevel;
        /// <summary>
        /// Serialized data stored under either listed field name still loads into noPins.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("noWhirlpools")]
        [UnityEngine.Serialization.FormerlySerializedAs("noBosses")]
        public bool noPins;
        public float basicMult = 1.5f;
        public float hpScale = 1f;
    }
}
