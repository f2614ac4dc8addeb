/*
 * Picks a speech bubble id for a villager. The mood selects one of five fixed id lists. The ids
 * that pass the filters are copied into a shared scratch pool, and one is drawn uniformly with the
 * caller's random source.
 */
using System.Collections.Generic;

namespace WaterTD.Game
{
    // What a villager says, by mood (bubble ids from SpriteKeys.BubbleIds).
    // Never a line already on screen; in a lava run, nothing about getting wet.
    public static class VillageLines
    {
        private static readonly string[] Chat =
            { "hi", "nice_day", "dots", "heart", "note", "laugh", "grin", "q", "zzz", "um", "hm" };
        private static readonly string[] Nervous =
            { "is_that_water", "uh_oh", "sweat", "q", "dots", "lot_of_water", "should_move", "um", "hm", "tap" };
        private static readonly string[] Panic =
            { "bang", "run", "not_again", "bangbang", "scared", "aaa", "help", "my_socks", "skull" };
        private static readonly string[] Flooded =
            { "my_house", "swim", "cry", "glub", "drop", "cant_swim", "blub", "my_stuff", "in_my_shoes", "help" };
        private static readonly string[] Relief =
            { "phew", "is_it_over", "close_one", "socks_ok", "heart", "grin", "laugh" };

        /// <summary>
        /// Only consulted when lava is true; several of these ids sit in more than one mood list,
        /// such as my_socks in Panic and socks_ok in Relief.
        /// </summary>
        private static readonly HashSet<string> Wet = new HashSet<string>
        {
            "is_that_water", "lot_of_water", "my_socks", "swim", "glub", "drop", "cant_swim", "blub", "in_my_shoes", "socks_ok",
        };

        /// <summary>
        /// One static scratch list that every call clears and refills, so calls share it.
        /// </summary>
        private static readonly List<string> pool = new List<string>();

        public static string Pick(Mood mood, System.Random rng, ICollection<string> onScreen, bool lava)
        {
            // Any mood other than the four named falls through to Relief.
            string[] lines = mood == Mood.Chat ? Chat
                : mood == Mood.Nervous ? Nervous
                : mood == Mood.Panic ? Panic
                : mood == Mood.Flooded ? Flooded
                : Relief;
            pool.Clear();
            foreach (string id in lines)
                if ((onScreen == null || !onScreen.Contains(id)) && !(lava && Wet.Contains(id))) pool.Add(id);
            // Null when every id was filtered: for example, in lava Relief loses socks_ok, so it
            // yields null once its other six ids are all on screen.
            return pool.Count == 0 ? null : pool[rng.Next(pool.Count)];
        }
    }
}
