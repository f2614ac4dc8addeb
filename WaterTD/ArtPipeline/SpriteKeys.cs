namespace WaterTD.ArtPipeline
{
    /// <summary>
    /// Stable sprite keys. Enemy and terrain rows join as
    /// the critters and the district stages get painted; a key with no painted sprite
    /// falls back to a placeholder, so the dictionary can name keys nobody has drawn yet.
    /// </summary>
    public static class SpriteKeys
    {
        public const string SeaGull = "gull";
        /// <summary>
        /// The leading underscore lets these append straight onto a name:
        /// VillageLava("meadow_h0_wet") gives "village.meadow_h0_wet_lava".
        /// </summary>
        public const string LavaSheet = "_lava";
        public const string SwarmSheet = "_swarm";

        // Turret rows are "<kind>.t<tier>.<anim>"; a specialisation's kind is "<kind>_<spec>".

        /// <summary>A turret key from its kind, tier and animation.</summary>
        public static string Turret(string kind, int tier, string anim) =>
            $"{kind}.t{tier}.{anim}";

        /// <summary>A specialisation's turret key.</summary>
        public static string TurretSpec(string kind, string spec, string anim) =>
            Turret(kind + "_" + spec, 0, anim);

        /// <summary>The animation sheets a kind is painted in.
        /// Every turret is one still now, so there is only ever one sheet.</summary>
        public static int SheetsFor(string kind) => 1;

        // Village kind keys: "village.<name>" lit, with
        // "_lava" and "_swarm" the part-outage buildings still standing and
        // "_<stage>_lava" / "_<stage>_swarm" their replacements.
        public static string Village(string name) => "village." + name;

        /// <summary><paramref name="lang"/> is the eventual i18n code; only English exists.</summary>
        public static string Bubble(string id, bool tailLeft, string lang = "en") =>
            lang == "en" || !BubbleHasWords(id)
                ? $"bubble.{id}_{(tailLeft ? "l" : "r")}"
                : $"bubble.{id}_{lang}_{(tailLeft ? "l" : "r")}";

        /// <summary>Glyph bubbles carry no words, so they never pick up a language suffix
        /// and fall back to English.</summary>
        public static bool BubbleHasWords(string id)
        {
            // Any id absent from the wordless list counts as worded, unknown ids included.
            return System.Array.IndexOf(WordlessBubbleIds, id) < 0;
        }

        public static string Sea(string name) => "sea." + name;
        /// <summary>
        /// SeaCreature("whale") gives "sea.creature_whale".
        /// </summary>
        public static string SeaCreature(string name) => Sea("creature_" + name);

        /// <summary>The "_lava"/"_swarm" suffixes are the overlay switch the village
        /// mechanics read (Village.SwitchSet) — one source of truth.</summary>
        public static string VillageLava(string name) => Village(name + LavaSheet);
        public static string VillageSwarm(string name) => Village(name + SwarmSheet);
        /// <summary>A villager animation in the part-outage sheets too, so a swarm girl's
        /// swim does not flip to its untextured placeholder.</summary>
        public static string VillageRun(string name, string sheet) => Village(name + sheet);

        public static string Ui(string name) => "ui." + name;
        public static string Fx(string name) => "fx." + name;

        /// <summary>The canvas a sprite is drawn at, by first key segment.
        /// This must agree with the art's canvas convention or the artists redraw.</summary>
        public static (int w, int h) CanvasFor(string key)
        {
            // The stem is the text before the first dot, then before the first underscore. So
            // "blackhole_event_horizon.t0.idle" sizes as "blackhole", and a key with no dot is
            // read whole.
            switch (key.Split('.')[0].Split('_')[0])       // "tesla"/"laser" are the kind stems now
            {
                case "tesla": return (32, 32);             // 22px body in a 32px canvas
                case "laser": case "mortar": return (48, 48);
                case "blackhole": return (128, 128);
                case "flame": case "fan": case "auto": return (48, 48);
                // Any key starting "ui.slot" is 40×40. Other ui keys are 32×32.
                case "ui": return key.StartsWith("ui.slot") ? (40, 40) : (32, 32);
                case "fx": return (64, 64);
                case "village": return (32, 32);            // 16px subject, 32px canvas
                case "bubble": return (32, 16);            // tail 3px beyond a 26×12 body
                // Everything unlisted gets 16×16, the sea keys and the gull among them.
                default: return (16, 16);
            }
        }

        // ── Enumerables: the full key list, so a baker can be ungated once the
        //    library is complete ──

        /// <summary>Turret specialisations: kind/spec for each,
        /// kept in table order.</summary>
        public static readonly (string kind, string spec)[] TurretSpecs =
        {
            ("flame", "napalm"), ("flame", "wildfire"),
            ("auto", "cannon"), ("auto", "shotgun"),
            ("fan", "slipstream"), ("fan", "intake"),
            ("laser", "bounce"), ("laser", "overload"),
            ("tesla", "chain"), ("tesla", "jolt"),
            ("mortar", "cluster"), ("mortar", "barrage"),
            ("blackhole", "event_horizon"), ("blackhole", "supernova"),
        };
        /// <summary>
        /// Bubble("hi", true, "ru") gives "bubble.hi_ru_l". An "en" key never carries a suffix.
        /// </summary>
        public static readonly string[] BubbleLangs = {"en", "ru", "es"};
        /// <summary>Glyph bubbles — carry no words, so no language suffix ever resolves.</summary>
        public static readonly string[] WordlessBubbleIds =
            {"heart", "drop", "skull", "note", "laugh", "cry",
             "scared", "sweat", "grin", "dots", "q", "bang", "bangbang"};
        /// <summary>
        /// VillageArt.Keys treats index 0 as the stage without switch sheets, so "dry" must stay
        /// first.
        /// </summary>
        public static readonly string[] FloodStageNames = {"dry", "wet", "flooded", "collapsed"};
        public static readonly string[] WaterlinePieces = {"sandbag_ns", "sandbag_ew"};
        /// <summary>
        /// Waterline stages stop at "flooded". There is no collapsed waterline.
        /// </summary>
        public static readonly string[] WaterlineStages = {"dry", "wet", "flooded"};
        public static readonly string[] SeaLandmarks = {"lighthouse", "wreck", "pier_stub", "dhow", "arch", "palm_islet", "watchtower", "trapped_berg"};
        public static readonly string[] SeaStone = {"islet_1", "islet_2", "islet_3", "stack_1", "stack_2", "rock_1", "rock_2", "rock_3"};
        public static readonly string[] SeaStoneThemes = {"meadow", "sand", "rock"};
        public static readonly string[] SeaIce = {"berg_1", "berg_2", "floe_1", "floe_2", "floe_3"};
        public static readonly string[] SeaCreatureMasks = {"shoal", "whale", "ray", "leviathan", "deep"};
        public static readonly string[] SeaCreatureOverlays = {"leviathan_hump", "ring"};
        /// <summary>
        /// All thirteen wordless ids are in this list. The other 26 take a language suffix outside
        /// English.
        /// </summary>
        public static readonly string[] BubbleIds =
        {
            "hi", "nice_day", "dots", "heart", "note", "laugh", "grin", "q",
            "is_that_water", "uh_oh", "sweat", "bang", "run", "my_socks", "not_again",
            "tap", "bangbang", "skull", "scared", "my_house", "swim", "cry", "glub",
            "drop", "phew", "is_it_over", "zzz", "um", "hm", "lot_of_water",
            "should_move", "aaa", "help", "cant_swim", "blub", "my_stuff", "in_my_shoes",
            "close_one", "socks_ok",
        };
    }
}
