/*
 * Holds plain facts about one finished attempt as public fields. Nothing here computes, checks or
 * fills them.
 */
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Game;

namespace WaterTD.Meta
{
    public struct AttemptFacts
    {
        public bool  won;
        public bool  perfect;
        public int   turretsPlaced;
        public int   totalLevels;
        public string challengeId;
        public bool  closeCall;
        public bool  noAbilityCast;
        public int   turretsUndermined;
    }
}
