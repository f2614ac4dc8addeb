using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Meta
{
    [Serializable]
    public class SkillNode
    {
        public string id;
        public string displayName;
        public SkillArm arm;
        public NodeRole role;

        // Lattice cell position.
        public Vector2 pos;

        // Which hub this node moves with, or null for the core.
        public string hubId;

        // Zero, one or two regular edges.
        public string prereqId;
        public string prereq2Id;

        // A third regular edge.
        public string prereq3Id;

        // An edge that is satisfied only by this node being maxed, not merely owned.
        public bool prereqMaxed;

        public RankCost[] rankCosts;

        // A formula-driven ladder instead of an authored `rankCosts` array. `curveRanks` 0 means
        // off, so old assets keep the array reading path. `curveKind` is the currency every rank
        // draws from; `curveBase` the c0 of c0 * growth^rank.
        public CostKind curveKind;
        public float curveBase;
        public float curveGrowth;
        public int curveRanks;

        // Endless: the curve is genuine and `curveRanks` carries no ceiling.
        public const int EndlessRanks = 9999;
        public bool Endless { get { return curveRanks >= EndlessRanks; } }

        public SkillEffectKind effect;
        public float perRank;

        public string icon;

        // Hover text.
        [TextArea]
        public string tooltip;

        // Whether the cost is computed rather than read off an array.
        public bool OnCurve { get { return curveRanks > 0; } }

        public int MaxRanks
        {
            get
            {
                // A curve takes precedence, so an asset with both a curve and an array ignores the
                // array.
                return OnCurve ? curveRanks : (rankCosts == null ? 0 : rankCosts.Length);
            }
        }

        // The cost of reaching `rank`, whether that comes from the array or the curve.
        public RankCost CostAt(int rank)
        {
            return OnCurve
                ? new RankCost { kind = curveKind, amount = CurveCost(curveBase, curveGrowth, rank) }
                : rankCosts[rank];
        }

        /// <summary>
        /// This is a shallow copy, so the clone shares the same rankCosts array.
        /// </summary>
        public SkillNode Clone() { return (SkillNode)MemberwiseClone(); }

        // The formula: round to an integer and raise it to at least one. A ladder that buys
        // at zero would be free.
        //
        // Out-of-range results are clamped to int.MaxValue rather than left to the int
        // conversion, which is unspecified past int.MaxValue.
        public static int CurveCost(float baseCost, float growth, int rank)
        {
            // Adding 0.5 before flooring rounds half up. For base 10, growth 1.5 and rank 2: 10 *
            // 2.25 = 22.5, plus 0.5 gives 23.
            float raw = baseCost * Mathf.Pow(growth, rank) + 0.5f;
            // NaN and anything at or above the largest float below int.MaxValue return
            // int.MaxValue, so a broken curve never reads as cheap.
            if (float.IsNaN(raw) || raw >= 2.147483e+09f) return int.MaxValue;
            return Mathf.Max(1, Mathf.FloorToInt(raw));
        }
    }

    [CreateAssetMenu(menuName = "WaterTD/Skill Tree")]
    public class SkillTreeAsset : ScriptableObject
    {
        public int treeVersion = 1;
        public SkillNode[] nodes;

        [Serializable]
        public class HubDef
        {
            public string id;
            public string name;
            public Vector2 pos;
        }
        public HubDef[] hubs;

        public HubDef FindHub(string id)
        {
            if (hubs == null) return null;
            foreach (var h in hubs) if (h.id == id) return h;
            return null;
        }

        // Id->node map, built on first lookup. The cached array reference goes stale when the
        // node array is replaced, so that case rebuilds instead of answering from old data.
        [NonSerialized] private Dictionary<string, SkillNode> byId;
        [NonSerialized] private SkillNode[] byIdOf;

        public SkillNode Find(string id)
        {
            if (nodes == null || id == null) return null;
            SkillNode hit;
            // A cached hit must still carry the asked id, because a node's id can be edited after
            // indexing.
            if (byId != null && byIdOf == nodes && byId.TryGetValue(id, out hit) && hit != null && hit.id == id)
                return hit;
            foreach (var n in nodes)
                if (n != null && n.id == id) { Index(); return n; }
            return null;
        }

        private void Index()
        {
            byId = new Dictionary<string, SkillNode>(nodes.Length);
            foreach (var n in nodes)
                if (n != null && n.id != null && !byId.ContainsKey(n.id)) byId[n.id] = n;
            byIdOf = nodes;
        }
    }
}
