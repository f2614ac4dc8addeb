/*
 * Holds the village layout as static tables: four climate sets of seven houses and a pinned prop
 * list each, plus the villager animation names. A Set turns a look number and animation into a
 * villager key, For picks a set by index, and Keys expands every house stage, prop and villager
 * animation into sprite keys through SpriteKeys. Keys walks the same tables a caller reads, so the
 * key list and the layout cannot disagree.
 */
using System.Collections.Generic;

namespace WaterTD.ArtPipeline
{
    /// <summary>
    /// The village art's layout, shared by the bakers and the tests. Sets and
    /// coordinates live in one place so there is no second copy to drift out of step.
    /// </summary>
    public static class VillageArt
    {
        /// <summary>
        /// Number of villager looks per set; Keys emits looks v0 to v7 for every set.
        /// </summary>
        public const int Looks = 8;

        /// <summary>The pivot band each mechanism's subject fits into.</summary>
        public const int Margin = 14;

        /// <summary>Swim frames.</summary>
        public const int SwimFrames = 4;

        /// <summary>A house: its key, size and door offset.</summary>
        public readonly struct House
        {
            public readonly string Key;
            /// <summary>
            /// Door is not always half the width: sand_h2 is 38 wide with its door at 29.
            /// </summary>
            public readonly int W, H, Door;
            public House(string key, int w, int h, int door)
            { Key = key; W = w; H = h; Door = door; }
        }

        /// <summary>Where a prop stands around a house.</summary>
        public enum Role { Side, Door, Yard, Square, Tree, Shrub }

        /// <summary>
        /// The same prop key may be pinned under several roles, e.g. meadow_haystack as both Side
        /// and Yard.
        /// </summary>
        public readonly struct Prop
        {
            public readonly string Key;
            public readonly Role Role;
            public readonly int W, H;
            public Prop(string key, Role role, int w, int h)
            { Key = key; Role = role; W = w; H = h; }
        }

        public sealed class Set
        {
            public readonly string Name;
            public readonly House[] Houses;
            public readonly Prop[] Props;
            public Set(string name, House[] houses, Prop[] props)
            { Name = name; Houses = houses; Props = props; }

            /// <summary>The set's props in one role, in the order they were pinned.</summary>
            public IEnumerable<Prop> With(Role role)
            {
                // Lazy iterator: filtering runs on enumeration, keeps Props order, and yields
                // nothing for a role the set lacks.
                foreach (var p in Props) if (p.Role == role) yield return p;
            }

            /// <summary>
            /// Example: set "meadow", look 3, "float", sheet "_lava" gives
            /// "village.meadow_v3_float_lava"; with the default empty sheet it is
            /// "village.meadow_v3_float".
            /// </summary>
            public string Villager(int look, string anim, string sheet = "") =>
                SpriteKeys.Village($"{Name}_v{look}_{anim}{sheet}");
        }

        // One set per climate: its houses and its props.
        static readonly Set[] sets =
        {
            new Set("meadow", new[] {
                new House("meadow_h0", 51, 39, 25),
                new House("meadow_h1", 40, 34, 20),
                new House("meadow_h2", 70, 39, 35),
                new House("meadow_h3", 32, 44, 16),
                new House("meadow_h4", 40, 44, 20),
                new House("meadow_h5", 40, 34, 20),
                new House("meadow_h6", 51, 39, 25),
            }, MeadowProps),
            new Set("sand", new[] {
                new House("sand_h0", 43, 36, 21),
                new House("sand_h1", 51, 44, 25),
                new House("sand_h2", 38, 34, 29),
                new House("sand_h3", 59, 39, 29),
                new House("sand_h4", 40, 44, 31),
                new House("sand_h5", 35, 34, 17),
                new House("sand_h6", 32, 44, 16),
            }, SandProps),
            new Set("rock", new[] {
                new House("rock_h0", 51, 39, 25),
                new House("rock_h1", 40, 34, 20),
                new House("rock_h2", 70, 39, 35),
                new House("rock_h3", 32, 44, 16),
                new House("rock_h4", 40, 44, 20),
                new House("rock_h5", 59, 36, 29),
                new House("rock_h6", 38, 34, 19),
            }, RockProps),
            new Set("snow", new[] {
                new House("snow_h0", 51, 39, 25),
                new House("snow_h1", 40, 34, 20),
                new House("snow_h2", 70, 39, 35),
                new House("snow_h3", 32, 44, 16),
                new House("snow_h4", 40, 44, 20),
                new House("snow_h5", 40, 34, 20),
                new House("snow_h6", 59, 36, 29),
            }, SnowProps),
        };

        /// <summary>
        /// Four sets: meadow, sand, rock, snow, in that index order.
        /// </summary>
        public static int Count => sets.Length;

        /// <summary>A look outside the sets falls back to the first set.</summary>
        public static Set For(int look) =>
            look >= 0 && look < sets.Length ? sets[look] : sets[0];

        /// <summary>
        /// A property, not a field, so each read builds a fresh array; a set keeps the array built
        /// while the static table was initialised, and being a getter it is safe to reference from
        /// the earlier field initialiser.
        /// </summary>
        static Prop[] MeadowProps => new[] {
            new Prop("meadow_woodpile", Role.Side, 16, 9),
            new Prop("meadow_haystack", Role.Side, 13, 13),
            new Prop("meadow_barrel", Role.Door, 7, 7),
            new Prop("meadow_crate", Role.Door, 7, 7),
            new Prop("meadow_washing", Role.Yard, 22, 6),
            new Prop("meadow_fence", Role.Yard, 16, 3),
            new Prop("meadow_haystack", Role.Yard, 13, 13),
            new Prop("meadow_well", Role.Square, 15, 15),
            new Prop("meadow_bench", Role.Square, 13, 5),
            new Prop("meadow_tree0", Role.Tree, 29, 29),
            new Prop("meadow_tree1", Role.Tree, 26, 27),
            new Prop("meadow_tree2", Role.Tree, 23, 23),
            new Prop("meadow_tree3", Role.Tree, 24, 23),
            new Prop("meadow_tree4", Role.Tree, 11, 12),
            new Prop("meadow_tree5", Role.Tree, 15, 15),
            new Prop("meadow_shrub0", Role.Shrub, 13, 11),
            new Prop("meadow_shrub1", Role.Shrub, 15, 14),
            new Prop("meadow_shrub2", Role.Shrub, 10, 12),
            new Prop("meadow_shrub3", Role.Shrub, 12, 11),
        };

        /// <summary>
        /// Sand pins sand_rug_a under both Yard and Square and has only one Side prop.
        /// </summary>
        static Prop[] SandProps => new[] {
            new Prop("sand_pots", Role.Side, 12, 9),
            new Prop("sand_barrel", Role.Door, 7, 7),
            new Prop("sand_crate", Role.Door, 7, 7),
            new Prop("sand_rug_a", Role.Yard, 14, 9),
            new Prop("sand_rug_b", Role.Yard, 14, 9),
            new Prop("sand_well", Role.Square, 15, 15),
            new Prop("sand_stall", Role.Square, 18, 12),
            new Prop("sand_rug_a", Role.Square, 14, 9),
            new Prop("sand_tree0", Role.Tree, 24, 27),
            new Prop("sand_tree1", Role.Tree, 21, 19),
            new Prop("sand_tree2", Role.Tree, 28, 21),
            new Prop("sand_tree3", Role.Tree, 18, 19),
            new Prop("sand_tree4", Role.Tree, 15, 19),
            new Prop("sand_tree5", Role.Tree, 14, 14),
            new Prop("sand_shrub0", Role.Shrub, 12, 11),
            new Prop("sand_shrub1", Role.Shrub, 10, 10),
            new Prop("sand_shrub2", Role.Shrub, 15, 13),
            new Prop("sand_shrub3", Role.Shrub, 13, 12),
        };

        /// <summary>
        /// rock_minecart stands under both Yard and Square.
        /// </summary>
        static Prop[] RockProps => new[] {
            new Prop("rock_woodpile", Role.Side, 16, 9),
            new Prop("rock_rockpile", Role.Side, 13, 10),
            new Prop("rock_barrel", Role.Door, 7, 7),
            new Prop("rock_crate", Role.Door, 7, 7),
            new Prop("rock_drystone", Role.Yard, 18, 5),
            new Prop("rock_minecart", Role.Yard, 11, 9),
            new Prop("rock_well", Role.Square, 15, 15),
            new Prop("rock_minecart", Role.Square, 11, 9),
            new Prop("rock_bench", Role.Square, 13, 5),
            new Prop("rock_tree0", Role.Tree, 19, 19),
            new Prop("rock_tree1", Role.Tree, 16, 17),
            new Prop("rock_tree2", Role.Tree, 21, 22),
            new Prop("rock_tree3", Role.Tree, 19, 16),
            new Prop("rock_tree4", Role.Tree, 17, 13),
            new Prop("rock_tree5", Role.Tree, 17, 14),
            new Prop("rock_shrub0", Role.Shrub, 12, 11),
            new Prop("rock_shrub1", Role.Shrub, 13, 12),
            new Prop("rock_shrub2", Role.Shrub, 10, 9),
            new Prop("rock_shrub3", Role.Shrub, 17, 13),
        };

        /// <summary>
        /// snow_snowman stands under both Yard and Square.
        /// </summary>
        static Prop[] SnowProps => new[] {
            new Prop("snow_woodpile", Role.Side, 16, 9),
            new Prop("snow_barrel", Role.Door, 7, 7),
            new Prop("snow_crate", Role.Door, 7, 7),
            new Prop("snow_sled", Role.Yard, 6, 11),
            new Prop("snow_snowman", Role.Yard, 9, 9),
            new Prop("snow_fence", Role.Yard, 16, 3),
            new Prop("snow_well", Role.Square, 15, 15),
            new Prop("snow_snowman", Role.Square, 9, 9),
            new Prop("snow_bench", Role.Square, 13, 5),
            new Prop("snow_tree0", Role.Tree, 27, 27),
            new Prop("snow_tree1", Role.Tree, 23, 24),
            new Prop("snow_tree2", Role.Tree, 20, 19),
            new Prop("snow_tree3", Role.Tree, 26, 26),
            new Prop("snow_tree4", Role.Tree, 14, 9),
            new Prop("snow_tree5", Role.Tree, 12, 9),
            new Prop("snow_shrub0", Role.Shrub, 15, 10),
            new Prop("snow_shrub1", Role.Shrub, 16, 14),
            new Prop("snow_shrub2", Role.Shrub, 14, 9),
            new Prop("snow_shrub3", Role.Shrub, 19, 24),
        };

        /// <summary>ANIM_FRAMES (Village.cs) — frame counts per villager animation.</summary>
        public static readonly string[] Anims = { "idle", "walk", "run", "talk", "sad" };
        /// <summary>
        /// Parallel to Anims by index: walk and run have 4 frames, talk 2, idle and sad 1. Keys
        /// emits one key per animation, not per frame.
        /// </summary>
        public static readonly int[] AnimFrames = { 1, 4, 4, 2, 1 };
        public static readonly string[] Facings = { "down", "up", "right", "left" };
        /// <summary>
        /// Unlike Anims, each swim animation also gets a lava and a swarm variant in Keys.
        /// </summary>
        public static readonly string[] SwimAnims = { "float", "floatpanic" };

        /// <summary>Every village key a sweep touches, in layout order — the same
        /// expansion the bakers use.</summary>
        public static IEnumerable<string> Keys()
        {
            // Lazy iterator; per set the order is houses, then props, then villagers.
            foreach (var set in sets)
            {
                foreach (var h in set.Houses)
                    for (int st = 0; st < SpriteKeys.FloodStageNames.Length; st++)
                    {
                        // Example: meadow_h0 at stage "wet" gives "village.meadow_h0_wet", then
                        // its "_lava" and "_swarm" variants.
                        string name = $"{h.Key}_{SpriteKeys.FloodStageNames[st]}";
                        yield return SpriteKeys.Village(name);
                        // The dry stage yields one key and the other three stages yield three, so
                        // each house gives 10 keys and each set's seven houses give 70.
                        if (st == 0) continue;           // the switch sheets carry no dry house
                        yield return SpriteKeys.VillageLava(name);
                        yield return SpriteKeys.VillageSwarm(name);
                    }
                // Made fresh for each set so duplicates are dropped within a set only; meadow's 19
                // props yield 18 keys because the haystack appears twice.
                var seen = new HashSet<string>();
                foreach (var p in set.Props)
                    if (seen.Add(p.Key)) yield return SpriteKeys.Village(p.Key);
                // Each look yields 5 animation keys plus 2 swim animations × 3 sheets, so 11 keys;
                // 8 looks give 88, and meadow totals 70 + 18 + 88 = 176 keys.
                for (int look = 0; look < Looks; look++)
                {
                    foreach (var anim in Anims)
                        yield return set.Villager(look, anim);
                    foreach (var anim in SwimAnims)
                    {
                        yield return set.Villager(look, anim);
                        yield return set.Villager(look, anim, SpriteKeys.LavaSheet);
                        yield return set.Villager(look, anim, SpriteKeys.SwarmSheet);
                    }
                }
            }
        }
    }
}
