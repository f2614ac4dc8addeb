using System.Collections.Generic;
using UnityEngine;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    // The sandbag line that keeps the village dry: a ring round the houses,
    // laid only where the ground is base and dry land, with a gate in each
    // side. The side lying shallowest, nearest the water, is two courses high.
    public static class Waterline
    {
        public static readonly Vector2 BagNS = new Vector2(6f, 12f) / 16f;
        public static readonly Vector2 BagEW = new Vector2(12f, 6f) / 16f;
        public const float Ring = 2f;             // out from the houses
        public const float Gate = 1.5f;
        public const float Course = 4f / 16f;     // a course sits this much above the one below
        public const float Shore = 0.25f;         // kept in from the water's edge
        public const int Variants = 4;

        /// <summary>
        /// The same buildings, ground, field and seed always give the same plan. Random draws run
        /// in a fixed order: a gate per side, a variant per bag, then one per top bag. Reordering
        /// them changes every seeded layout. No buildings gives an empty plan.
        /// </summary>
        public static WaterlinePlan Plan(VillageGround ground, TerrainField field, List<PlacedBuilding> buildings, int seed)
        {
            var plan = new WaterlinePlan();
            if (buildings.Count == 0) return plan;
            var rng = new System.Random(seed);
            Rect box = buildings[0].Footprint;
            foreach (PlacedBuilding b in buildings)
                box = Rect.MinMaxRect(Mathf.Min(box.xMin, b.Footprint.xMin), Mathf.Min(box.yMin, b.Footprint.yMin),
                    Mathf.Max(box.xMax, b.Footprint.xMax), Mathf.Max(box.yMax, b.Footprint.yMax));
            // The ring sits Ring units outside the box round every footprint. For example, houses
            // spanning x 0..10 put the bottom and top sides on x -2..12.
            box = Rect.MinMaxRect(box.xMin - Ring, box.yMin - Ring, box.xMax + Ring, box.yMax + Ring);

            int wettest = 0, wettestCount = 0;
            float shallowest = float.MaxValue;
            // Bottom, top, left, right.
            for (int side = 0; side < 4; side++)
            {
                bool ns = side >= 2;
                // Sides 0 and 1 run right from the left edge; sides 2 and 3 run up from the bottom
                // edge.
                Vector2 from = side == 1 ? new Vector2(box.xMin, box.yMax) : side == 3 ? new Vector2(box.xMax, box.yMin) : box.min;
                Vector2 along = ns ? Vector2.up : Vector2.right;
                float length = ns ? box.height : box.width, step = ns ? BagNS.y : BagEW.x;
                // The gate centre falls between 30% and 70% along the side, so a gate never opens
                // at a corner.
                float gate = length * (0.3f + 0.4f * (float)rng.NextDouble());
                int first = plan.bags.Count;
                float sum = 0f;
                // Bag centres start half a step in from the corner and sit a step apart: 12/16 =
                // 0.75 units on either run.
                for (float s = step * 0.5f; s < length; s += step)
                {
                    // Skipping centres within Gate/2 = 0.75 of the gate leaves an opening about
                    // 1.5 units wide.
                    if (Mathf.Abs(s - gate) < Gate * 0.5f) continue;
                    Vector2 at = from + along * s;
                    // A bag needs base ground and a field distance of -Shore or less, so a side
                    // may lay no bags at all.
                    if (!ground.OnBase(at) || field.SampleDistance(at) > -Shore) continue;
                    float depth = ground.Depth(at);
                    plan.bags.Add(new Bag { ns = ns, variant = rng.Next(Variants), at = at, course = 0, depth = depth });
                    sum += depth;
                }
                // Ties keep the earlier side, and a side with no bags can't be chosen. If no side
                // laid any, wettestCount stays 0 and no second course is added.
                int laid = plan.bags.Count - first;
                if (laid > 0 && sum / laid < shallowest)
                {
                    shallowest = sum / laid;
                    wettest = first;
                    wettestCount = laid;
                }
            }
            // The loop bound is fixed before appending, so the new bags aren't walked again. Bag
            // is a struct, so editing top leaves the lower bag as it was; the copied depth floods
            // both courses together.
            for (int i = wettest; i < wettest + wettestCount; i++)
            {
                Bag top = plan.bags[i];
                top.course = 1;
                top.at.y += Course;
                top.variant = rng.Next(Variants);
                plan.bags.Add(top);
            }
            return plan;
        }

        // Where a bag stands on the ground: an upper course stands on the one below.
        public static Rect BagRect(Bag b)
        {
            Vector2 size = b.ns ? BagNS : BagEW;
            // Subtracting course * Course undoes the lift given to an upper bag, so both courses
            // share one ground rect.
            return new Rect(b.at - Vector2.up * (b.course * Course) - size * 0.5f, size);
        }
    }

    // One sandbag: its run (north-south or east-west), its drawn variant, where
    // it is drawn, its course and the base depth it floods at.
    public struct Bag
    {
        public bool ns;
        public int variant;
        public Vector2 at;
        public int course;
        public float depth;
    }
}
