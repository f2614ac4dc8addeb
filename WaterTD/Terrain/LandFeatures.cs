using System;
using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Terrain {
    /// <summary>
    /// Places the map's land features: 2-4 prints painted on the land,
    /// fixed once generated. On snow maps one of them may be a critter
    /// track that walks inland with a slight sway.
    /// </summary>
    public static class LandFeatures {
        /// <summary>The number of land features per map.</summary>
        public const int Min = 2;
        public const int Max = 4;
        /// <summary>Clearances: ≥ this from any bank.</summary>
        public const float BankClear = 4F;
        /// <summary>From any pad.</summary>
        public const float BaseClear = 6F;
        /// <summary>Between two features.</summary>
        public const float Apart = 12F;
        /// <summary>How far inland a feature's anchor must sit.</summary>
        public const float Reach = 3F;
        /// <summary>The slot tags of the two critter tracks.</summary>
        public const int Fox = -1;
        public const int Hare = -2;
        /// <summary>Track length, world units.</summary>
        public const float TrackMin = 14F;
        public const float TrackMax = 26F;
        /// <summary>How far inland the track must stay.</summary>
        public const float TrackInland = 1F;
        public const float Spacing = 0.5F;
        /// <summary>Distance between two walked track points.</summary>
        public const float Step = 0.03125F;
        /// <summary>How fast the track's heading wander advances per point.</summary>
        public const float DriftRate = 0.014F;

        public static List<LandFeature> Place(TerrainField f, int seed, int slotCount, ThemeLook look) {
            var list = new List<LandFeature>();
            // Snow maps still get a critter track without slots; other maps without slots get
            // nothing.
            if (slotCount <= 0 && look != ThemeLook.Snow) return list;  // no features
            var rng = new System.Random(seed);
            // Next(3) yields 0 to 2, so target is 2 to 4.
            int target = Min + rng.Next(Max - Min + 1);
            int start = slotCount > 0 ? rng.Next(slotCount) : 0;
            // Grid points of land at least Reach inland, on a Spacing lattice,
            // shuffled.
            var points = new List<Vector2>();
            // Lattice step in texels. For example, a TexelSize of 0.25 gives a stride of 2.
            int stride = Mathf.Max(1, Mathf.RoundToInt(Spacing / f.TexelSize));
            for (int j = stride / 2; j < f.Height; j += stride)
                for (int i = stride / 2; i < f.Width; i += stride) {
                    int n = j * f.Width + i;
                    if (f.Material[n] != 1) continue;
                    // Land has negative Distance. This keeps cells about Reach (3) or more inland.
                    if (f.Distance[n] > -2.999F) continue;
                    points.Add(f.OriginWS + new Vector2(i + 0.5F, j + 0.5F) * f.TexelSize);
                }
            // Fisher-Yates, drawing from the seed.
            for (int k = points.Count - 1; k > 0; k--) {
                // Draws come from one Random in a fixed order (target, start, shuffle, then
                // per-feature draws), so reordering them changes every map for a seed.
                int s = rng.Next(k + 1);
                (points[k], points[s]) = (points[s], points[k]);
            }
            foreach (var p in points) {
                if (list.Count >= target) break;
                if (!Clear(f, p, list)) continue;
                var ft = new LandFeature { anchor = p };
                // With slots, only the first snow feature tries to be a track. Without slots,
                // every candidate tries, and the check below stops after one track.
                bool critter = look == ThemeLook.Snow && (list.Count == 0 || slotCount <= 0);
                if (critter) {
                    if (list.Exists(x => x.track != null)) break;  // one track per map
                    ft.slot = rng.NextDouble() < 0.5 ? Fox : Hare;
                    ft.track = Walk(f, p, (float)rng.NextDouble() * Mathf.PI * 2,
                        Mathf.Lerp(TrackMin, TrackMax, (float)rng.NextDouble()),
                        (float)rng.NextDouble() * 50);
                    // A walk cut short (shore, pad or map edge) is dropped;
                    // the next passing point gets a try.
                    if (ft.track.Length * Step < 7F) continue;
                } else 
                    ft.slot = (start + list.Count) % slotCount;
                list.Add(ft);
            }
            return list;
        }

        /// <summary>A point is clear when it lies inside the map by the larger
        /// margin, Apart from every other feature, deep enough inland, and
        /// at least BankClear from any bank and BaseClear from any pad.</summary>
        private static bool Clear(TerrainField f, Vector2 p, List<LandFeature> feats) {
            // The larger margin is 4, which also keeps the floored cell below inside the grid.
            float margin = Mathf.Max(Reach, BankClear);
            Vector2 lo = f.OriginWS + Vector2.one * margin;
            Vector2 hi = f.OriginWS + new Vector2(f.Width, f.Height) * f.TexelSize - Vector2.one * margin;
            if (p.x < lo.x || p.y < lo.y || p.x > hi.x || p.y > hi.y) return false;
            foreach (var ft in feats)
                if ((ft.anchor - p).sqrMagnitude < Apart * Apart) return false;
            int ci = Mathf.FloorToInt((p.x - f.OriginWS.x) / f.TexelSize);
            int cj = Mathf.FloorToInt((p.y - f.OriginWS.y) / f.TexelSize);
            int c = cj * f.Width + ci;
            if (f.Material[c] != 1 || f.Distance[c] > -2.999F) return false;
            // Search radius in texels. A TexelSize of 0.25 gives 24.
            int r = Mathf.CeilToInt(Mathf.Max(BankClear, BaseClear) / f.TexelSize);
            for (int j = Mathf.Max(0, cj - r); j <= Mathf.Min(f.Height - 1, cj + r); j++)
                for (int i = Mathf.Max(0, ci - r); i <= Mathf.Min(f.Width - 1, ci + r); i++) {
                    int n = j * f.Width + i;
                    // Any cell at Distance 0 or more counts as bank.
                    bool bank = f.Distance[n] >= 0F;
                    bool pad = f.Material[n] == 4;
                    if (!bank && !pad) continue;
                    float d = (f.OriginWS + new Vector2(i + 0.5F, j + 0.5F) * f.TexelSize - p).magnitude;
                    if (bank && d < BankClear) return false;
                    if (pad && d < BaseClear) return false;
                }
            return true;
        }

        /// <summary>Walks from <paramref name="from"/> along a wandering heading,
        /// one Step at a time, until the length is reached or the walk nears
        /// the shore, a pad or the map edge.</summary>
        private static Vector2[] Walk(TerrainField f, Vector2 from, float heading, float length, float salt) {
            var pts = new List<Vector2>();
            var p = from;
            Vector2 lo = f.OriginWS + Vector2.one;
            Vector2 hi = f.OriginWS + new Vector2(f.Width, f.Height) * f.TexelSize - Vector2.one;
            // Tracks of 14 to 26 units take 448 to 832 steps.
            int steps = Mathf.RoundToInt(length / Step);
            for (int k = 0; k < steps; k++) {
                // The upper bound uses >= so the floored index below stays in range.
                if (p.x < lo.x || p.y < lo.y || p.x >= hi.x || p.y >= hi.y
                    || f.SampleDistance(p) > -TrackInland) break;
                int i = Mathf.FloorToInt((p.x - f.OriginWS.x) / f.TexelSize);
                int j = Mathf.FloorToInt((p.y - f.OriginWS.y) / f.TexelSize);
                if (f.Material[j * f.Width + i] == 4) break;
                pts.Add(p);
                // At 0.014 per point, the wander reaches a new hash cell about every 72 points,
                // roughly 2.2 units.
                float t = k * DriftRate;
                float cell = Mathf.Floor(t);
                float u = t - cell;
                // Smoothstep makes the heading ease between hash values instead of turning sharply
                // at each cell.
                u = u * u * (3F - 2F * u);
                float wander = Mathf.Lerp(FoliagePlacement.Hash21(new Vector2(cell, salt)),
                    FoliagePlacement.Hash21(new Vector2(cell + 1F, salt)), u);
                // A wander from 0 to 1 becomes a turn of up to ±1.1 radians about the base
                // heading.
                float dir = heading + (wander - 0.5F) * 2F * 1.1F;
                p += new Vector2(Mathf.Cos(dir), Mathf.Sin(dir)) * Step;
            }
            return pts.ToArray();
        }
    }
}
