using System.Globalization;
using UnityEngine;
using WaterTD.Buildables;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta
{
    /// <summary>
    /// Static helpers for the skill-tree screen: palette, tile shapes and sizes, state colours,
    /// icon and clip names, effect and rank text, and text fitting by glyph advances.
    /// </summary>
    public static class SkillTreeLayout
    {
        public static readonly Color Sea = new Color32(0x2E, 0x68, 0x8A, 0xFF);
        public static readonly Color SeaDeep = new Color32(0x24, 0x54, 0x72, 0xFF);
        public static readonly Color Slate = new Color32(0x1C, 0x22, 0x2E, 0xFF);
        public static readonly Color SlateHi = new Color32(0x2C, 0x36, 0x46, 0xFF);
        public static readonly Color OutlineInk = new Color32(0x0E, 0x12, 0x1A, 0xFF);
        public static readonly Color Foam = new Color32(0xD6, 0xEC, 0xF4, 0xFF);
        public static readonly Color PipEmpty = new Color32(0x14, 0x1C, 0x26, 0xFF);
        public static readonly Color SignFill = new Color32(0x16, 0x1B, 0x26, 0xFF);

        /// <summary>
        /// Keyed by the slug ArmSlug returns; ArmColour falls back to HudSkin.Ink for a null or
        /// unlisted slug.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Color> Arms =
            new System.Collections.Generic.Dictionary<string, Color>
            {
                { "base", new Color32(0xE3, 0xC4, 0x6A, 0xFF) },      // gold
                { "auto", new Color32(0x70, 0xB0, 0x58, 0xFF) },      // green
                { "fan", new Color32(0xC4, 0xE8, 0xEC, 0xFF) },       // ice
                { "flame", new Color32(0xF2, 0x80, 0x34, 0xFF) },     // orange
                { "fireball", new Color32(0xD6, 0x42, 0x30, 0xFF) },  // ember
                { "wall", new Color32(0xA0, 0x96, 0x86, 0xFF) },      // stone
                { "tidalwall", new Color32(0x96, 0xD2, 0xFA, 0xFF) }, // frost
                { "tesla", new Color32(0xAA, 0x80, 0xF0, 0xFF) },     // violet
                { "mortar", new Color32(0xC8, 0xB0, 0x60, 0xFF) },    // brass
                { "lightning", new Color32(0xF6, 0xE2, 0x5C, 0xFF) }, // volt
                { "laser", new Color32(0xF6, 0x60, 0x84, 0xFF) },     // crimson-rose
                { "reverse", new Color32(0x50, 0xA0, 0xE8, 0xFF) },   // azure
                { "blackhole", new Color32(0x80, 0x50, 0xBE, 0xFF) }  // deep indigo
            };
        public static readonly Color EdgeSoft = new Color32(0x24, 0x2C, 0x3C, 0xFF);

        // Effect lines come in three forms, from the fullest to the shortest.
        public const int EffectForms = 3;
        // The kind cap a cap chain starts from before any tier below adds its ranks.
        public const int KindCapBase = 1;
        // Advance used for a glyph the font reports no info for.
        public const float GlyphAdvance = 6f;
        // Middle title size, between the preferred and the smallest.
        public const int TitleMid = 24;
        public static readonly Color PipDim = new Color(0.42f, 0.44f, 0.5f, 1f);

        /// <summary>A node's tile style.</summary>
        public static string TileShape(SkillNode n)
        {
            // Order decides the shape when a node matches more than one test: the Rift is always a
            // hex, and a hub stays a hub even with a premium currency.
            if (SkillTreeRift.Is(n)) return "node_hex";                        // The Rift
            if (n.role == NodeRole.Hub) return "node_hub";                  // The Base
            if (SkillTreeIslands.IsSpec(n) || SkillTreeScreen.CurrencyOf(n) != CostKind.Clear) return "node_diamond"; // specs & premium
            return "node_circle";
        }
        /// <summary>
        /// Sizes follow TileShape, so the fallback 40 is the diamond.
        /// </summary>
        public static float TileSizeFor(SkillNode n)
        {
            string s = TileShape(n);
            if (s == "node_circle") return 26f;
            if (s == "node_hub") return 56f;
            if (s == "node_hex") return 32f;
            return 40f;
        }
        public static Color ArmColour(string slug)
        {
            if (slug == null || !Arms.TryGetValue(slug, out Color c)) return HudSkin.Ink;
            return c;
        }
        /// <summary>The arm family of an island id — "island.auto.data" → "auto"; home is the base; an id with fewer than three segments is its own first segment.</summary>
        public static string ArmSlug(string island)
        {
            // A null or empty id also maps to the base; "a.b" gives "a", and "island.auto.data"
            // gives "auto".
            if (string.IsNullOrEmpty(island) || island == "home") return "base";
            string[] p = island.Split('.');
            return p.Length >= 3 ? p[1] : p[0];
        }
        /// <summary>The arm family of a node — its island's.</summary>
        public static string ArmOf(SkillTreeAsset t, SkillNode n)
        {
            return n == null || t == null ? "base" : ArmSlug(SkillTreeIslands.IslandOf(t.nodes, n.id));
        }
        /// <summary>A node's rim colour before state: The Rift's own, the arm colour for circles and clear-currency hubs, else the currency colour.</summary>
        public static Color RimBase(SkillNode n, Color arm)
        {
            string shape = TileShape(n);
            if (shape == "node_hex") return SkillTreeRift.Rim; // The Rift keeps its cue
            CostKind currency = SkillTreeScreen.CurrencyOf(n);
            // A hub with a premium currency and every diamond take the currency colour instead.
            if (shape == "node_circle" || (shape == "node_hub" && currency == CostKind.Clear)) return arm;
            return CostColor(currency);
        }
        /// <summary>A node's face colour by state; hubs' faces blend toward their arm.</summary>
        public static Color FaceColour(NodeState st, Color rim, Color arm, bool isHub)
        {
            // Maxed moves 18% from SlateHi toward the rim and Locked moves 40% toward SeaDeep; any
            // other state keeps plain Slate. A hub then moves a further 25% toward its arm.
            Color face = st == NodeState.Maxed ? Color.Lerp(SlateHi, rim, 0.18f)
                       : st == NodeState.Locked ? Color.Lerp(Slate, SeaDeep, 0.4f)
                       : Slate;
            return isHub ? Color.Lerp(face, arm, 0.25f) : face;
        }
        /// <summary>A node's rim colour by state — Locked fades it into the slate.</summary>
        public static Color RimColour(NodeState st, Color rim)
        {
            return st == NodeState.Locked ? Color.Lerp(rim, Slate, 0.7f) : rim;
        }
        /// <summary>A node's icon brightness by state — full unless Locked (hub art a touch dimmer still).</summary>
        public static float IconBrightness(NodeState st, bool hubArt = false)
        {
            // Hub art gets 0.30 rather than 0.35 when Locked.
            if (st == NodeState.Locked) return hubArt ? 0.30f : 0.35f;
            return 1f;
        }
        /// <summary>Foam washed toward the price colour.</summary>
        public static Color WaveTint(CostKind k)
        {
            return Color.Lerp(Foam, CostColor(k), 0.35f);
        }
        public static Color PriceColor(CostKind kind, bool affordable, NodeState st)
        {
            if (st == NodeState.Locked) return HudSkin.InkSoft;   // dim until buyable
            return affordable ? CostColor(kind) : HudSkin.RedInk; // red = short
        }
        /// <summary>A price shows only while there is a next rank and the node is neither Locked nor Maxed.</summary>
        public static bool ShowsPrice(NodeState st, bool hasNext)
        {
            return hasNext && st != NodeState.Locked && st != NodeState.Maxed;
        }
        public static string NodeIcon(SkillNode n)
        {
            if (!string.IsNullOrEmpty(n.icon)) return n.icon;
            return ArmIcon(n);
        }
        /// <summary>The standalone "+ upgrade" badge's sprite (null for arms without one).</summary>
        public static string PlusIcon(SkillArm arm)
        {
            switch (arm)
            {
                case SkillArm.Auto: return "ui.icon.plus_auto_s";
                case SkillArm.Flame: return "ui.icon.plus_flame_s";
                case SkillArm.Laser: return "ui.icon.plus_laser_s";
                case SkillArm.Tesla: return "ui.icon.plus_tesla_s";
                case SkillArm.Mortar: return "ui.icon.plus_mortar_s";
                case SkillArm.BlackHole: return "ui.icon.plus_blackhole_s";
                case SkillArm.Fan: return "ui.icon.plus_fan_s";
                case SkillArm.Wall: return "ui.icon.plus_wall_s";
                default: return null;
            }
        }
        /// <summary>The clip name of an unlock node id — "x.unlock" → "x", "turret.x.unlock"/"ability.x.unlock" → "x"; null otherwise.</summary>
        public static string ClipName(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId) || !nodeId.EndsWith(".unlock")) return null;
            string[] p = nodeId.Split('.');
            if (p.Length == 2) return p[0];
            if (p.Length == 3 && (p[0] == "turret" || p[0] == "ability")) return p[1];
            return null;
        }
        public static string ClipName(SkillNode n)
        {
            if (n == null) return null;
            // An ability spec's clip is the last id segment, e.g. "a.b.c" gives "c".
            if (AbilitySpecs.IsAbilitySpec(n.effect)) return n.id.Substring(n.id.LastIndexOf('.') + 1);
            if (n.effect == SkillEffectKind.UnlockSpec)
            {
                // For UnlockSpec, perRank holds the spec kind as a float; the cast truncates it to
                // the enum value.
                SpecKind spec = (SpecKind)(int)n.perRank;
                return spec != SpecKind.None ? Specs.ArtName(spec) : null;
            }
            return ClipName(n.id);
        }
        public static string ArmIcon(SkillNode n)
        {
            switch (n.arm)
            {
                case SkillArm.General: return "ui.icon.notes_s";
                case SkillArm.Base: return "ui.icon.house_s";
                case SkillArm.Flame: return "ui.icon.flame_s";
                case SkillArm.Fan: return "ui.icon.fan_s";
                case SkillArm.Wall: return "ui.icon.reinforce_s";
                case SkillArm.Auto: return "ui.icon.auto_s";
                case SkillArm.Laser: return "ui.icon.laser_s";
                case SkillArm.Tesla: return "ui.icon.tesla_s";
                case SkillArm.Mortar: return "ui.icon.mortar_s";
                case SkillArm.BlackHole: return "ui.icon.blackhole_s";
            }
            // Arms without a case fall through to an id-prefix test; a null id is read as empty so
            // StartsWith does not throw, and anything unmatched gets the fireball icon.
            string id = n.id ?? "";
            if (id.StartsWith("ability.tidalwall") || id.StartsWith("tidal.")) return "ui.icon.tidalwall_s";
            if (id.StartsWith("ability.lightning") || id.StartsWith("light.")) return "ui.icon.lightning_s";
            if (id.StartsWith("ability.reverse") || id.StartsWith("rev.")) return "ui.icon.reverse_s";
            return "ui.icon.fireball_s";
        }
        /// <summary>The pan and zoom that fit bounds into the view, the zoom clamped to its range.</summary>
        public static (Vector2 pan, float zoom) Focus(Rect bounds, Vector2 viewSize, Vector2 viewCentre, float minZoom, float maxZoom)
        {
            // Max(1, ...) keeps a zero-width or zero-height bounds from dividing by zero. For an
            // 800x600 view and 400x200 bounds, zoom = min(2, 3) = 2 before the clamp.
            float zoom = Mathf.Min(viewSize.x / Mathf.Max(1f, bounds.width), viewSize.y / Mathf.Max(1f, bounds.height));
            zoom = Mathf.Clamp(zoom, minZoom, maxZoom);
            // Scaling the bounds centre and subtracting it from the view centre puts the bounds
            // centre at the view centre.
            return (viewCentre - bounds.center * zoom, zoom);
        }

        struct Parts
        {
            public string sign;
            public string step;
            public string unit;
            public string now;
            public string next;
        }

        /// <summary>A node's effect split into sign, step per rank, unit, the value now and at the next rank (null when maxed). The value sums the same effect on the tiers below this node.</summary>
        static bool EffectParts(SkillNode n, int ranks, SkillTreeAsset t, out Parts p)
        {
            p = default;
            // Single-rank nodes get no effect line; KindCapPlus is the exception because every
            // rank adds one.
            if (n.MaxRanks <= 1 && n.effect != SkillEffectKind.KindCapPlus) return false;
            var (unit, scale) = EffectUnit(n.effect);
            bool cut = SkillTree.Reduces(n.effect);
            // KindCapPlus steps by exactly 1 and starts from the cap chain, unscaled; every other
            // effect scales both the step and the tiers below by the unit scale.
            float step = n.effect == SkillEffectKind.KindCapPlus ? 1f : n.perRank * scale; // what ONE rank adds
            float below = n.effect == SkillEffectKind.KindCapPlus ? KindCapFrom(t, n) : TiersBelow(t, n) * scale; // the family line above this node
            // A reducing effect always reads "-"; a negative step carries its own minus from Num,
            // so no sign is added.
            string sign = cut ? "-" : step >= 0 ? "+" : "";
            string show = cut ? "-" : "";
            int d = DecimalsFor(n.effect);
            p.sign = sign;
            p.step = Num(step, d);
            p.unit = SkillNumbers.UnitText(unit);
            // The "-" prefix is dropped while nothing is held yet (no ranks, nothing below), so a
            // reduction at zero reads "0" rather than "-0". With TeslaHopKeepPlus, tiers below
            // summing to 0.5, a step of 0.25 and 1 rank: now = 50 + 25 = "75%" and next = "100%".
            p.now = (ranks > 0 || below > 0f ? show : "") + Num(below + step * ranks, d) + unit;
            // Null at the top rank; EffectNowNext shows "-" in its place.
            p.next = ranks < n.MaxRanks ? show + Num(below + step * (ranks + 1), d) + unit : null;
            return true;
        }
        /// <summary>The effect as one line; form 0 is the fullest, forms 2 and up drop the next value.</summary>
        public static string EffectLine(SkillNode n, int ranks, int form, SkillTreeAsset t)
        {
            if (!EffectParts(n, ranks, t, out var p)) return "";
            string step = p.sign + p.step + p.unit;
            string line = Loc.F(form == 0 ? "tree.effect.per_rank" : "tree.effect.per_rank_short", ("step", step))
                + " · " + Loc.F("tree.effect.now", ("now", p.now));
            // Form 1 keeps the next value with the short per-rank text; form 2 drops it.
            if (p.next != null && form < 2) line += " · " + Loc.F("tree.effect.next", ("next", p.next));
            return line;
        }
        public static (string now, string next) EffectNowNext(SkillNode n, int ranks, SkillTreeAsset t)
        {
            if (!EffectParts(n, ranks, t, out var p)) return ("", "");
            return (p.now, p.next ?? "-");
        }
        public static string EffectStep(SkillNode n, int ranks, SkillTreeAsset t)
        {
            if (!EffectParts(n, ranks, t, out var p)) return "";
            return p.sign + p.step;
        }
        public static string Num(float v) { return Num(v, 2); }
        public static string Num(float v, int decimals)
        {
            // Three or more decimals use three places and anything less uses two. Trailing zeros
            // drop, so 1.50 reads "1.5" and 2 reads "2".
            return Loc.Decimal(v, decimals >= 3 ? "0.###" : "0.##");
        }
        /// <summary>The culture-invariant form of Num.</summary>
        public static string NumInvariant(float v, int decimals)
        {
            return v.ToString(decimals >= 3 ? "0.###" : "0.##", CultureInfo.InvariantCulture);
        }
        public static int DecimalsFor(SkillEffectKind k)
        {
            // Only OverloadRampPlus gets the third decimal.
            return k == SkillEffectKind.OverloadRampPlus ? 3 : 2;
        }
        public static (string unit, float scale) EffectUnit(SkillEffectKind k)
        {
            switch (k)
            {
                case SkillEffectKind.FrostWallLifetimePlus:
                case SkillEffectKind.ReverseDurationPlus:
                case SkillEffectKind.FlameBurnSecondsPlus:
                case SkillEffectKind.LaserAfterglowPlus:
                case SkillEffectKind.BlackHoleHorizonSecondsPlus:
                case SkillEffectKind.NapalmSecondsPlus:
                case SkillEffectKind.SlipstreamSecondsPlus: return ("s", 1f);
                case SkillEffectKind.LightningHopKeepPlus:
                case SkillEffectKind.TeslaHopKeepPlus: return ("%", 100f); // the data stores 0.25; the line reads 25%
            }
            // A kind whose name ends in "Percent" shows "%" at scale 1, so its stored value is
            // printed as is.
            return (k.ToString().EndsWith("Percent") ? "%" : "", 1f);
        }
        public static int KindCapFrom(SkillTreeAsset t, SkillNode n)
        {
            // With tier 3 and tiers 1 and 2 at 2 and 3 max ranks, the cap starts at 1 + 2 + 3 = 6.
            // A tier-1 node, or a missing tier, adds nothing.
            int at = KindCapBase;
            if (t == null || n == null || string.IsNullOrEmpty(n.id)) return at;
            string family = SkillTree.FamilyOf(n.id);
            for (int i = 1; i < SkillTree.TierOf(n.id); i++)
            {
                SkillNode below = t.Find(SkillTree.TierId(family, i));
                if (below != null) at += below.MaxRanks;
            }
            return at;
        }
        /// <summary>What the same effect on the tiers below this node adds at their full ranks.</summary>
        public static float TiersBelow(SkillTreeAsset t, SkillNode n)
        {
            if (t == null || n == null || string.IsNullOrEmpty(n.id)) return 0f;
            float sum = 0f;
            string family = SkillTree.FamilyOf(n.id);
            for (int i = 1; i < SkillTree.TierOf(n.id); i++)
            {
                SkillNode below = t.Find(SkillTree.TierId(family, i));
                // Only lower tiers with the same effect count. The sum stays in raw data units,
                // and the caller applies the scale.
                if (below != null && below.effect == n.effect) sum += below.perRank * below.MaxRanks;
            }
            return sum;
        }
        // "A/B" reads against the node's real ceiling — a cap's ceiling counts its chain; endless nodes show the rank alone.
        public static string RankText(SkillNode n, int ranks, SkillTreeAsset t)
        {
            int max = n != null ? n.MaxRanks : 0;
            // Endless is checked first, so an endless cap node also shows the rank alone.
            if (n != null && n.Endless) return ranks.ToString();
            if (n != null && n.effect == SkillEffectKind.KindCapPlus)
            {
                int at = KindCapFrom(t, n);
                // With the chain at 6, 2 ranks and 3 max, this reads "8/9".
                return $"{at + ranks}/{at + max}";
            }
            return $"{ranks}/{max}";
        }
        /// <summary>The fullest effect form that fits maxWidth; the last form when none does.</summary>
        public static string FitEffectLine(Font font, int size, SkillNode n, int ranks, float maxWidth, SkillTreeAsset t)
        {
            string s = "";
            // If no form fits, the loop ends holding form 2, the shortest.
            for (int form = 0; form < EffectForms; form++)
            {
                s = EffectLine(n, ranks, form, t);
                if (LineWidth(font, size, s) <= maxWidth) break;
            }
            return s;
        }
        /// <summary>A line's width as the sum of the font's glyph advances at the given size.</summary>
        public static float LineWidth(Font font, int size, string s)
        {
            if (font == null || string.IsNullOrEmpty(s)) return 0f;
            // Glyphs must be requested at this size before GetCharacterInfo can report them. A
            // glyph still missing counts as GlyphAdvance, and kerning is not applied.
            font.RequestCharactersInTexture(s, size);
            float w = 0f;
            foreach (char c in s)
                w += font.GetCharacterInfo(c, out var ci, size) ? ci.advance : GlyphAdvance;
            return w;
        }
        /// <summary>Why a tile is locked — a prereq that must be maxed first, then any unbought prereq, then the arm unlock.</summary>
        public static string LockedReason(SkillTreeAsset t, SaveData s, SkillNode n)
        {
            // A prereq that must be maxed is reported before any unbought prereq.
            if (n.prereqMaxed && !string.IsNullOrEmpty(n.prereqId))
            {
                SkillNode pm = t.Find(n.prereqId);
                if (pm != null && s.NodeRanks(pm.id) < pm.MaxRanks) return Loc.F("tree.locked.max_first", ("node", SkillText.Name(pm)));
            }
            // A null or empty slot is no prereq.
            foreach (var id in new[] { n.prereqId, n.prereq2Id, n.prereq3Id })
            {
                if (!string.IsNullOrEmpty(id) && s.NodeRanks(id) == 0)
                {
                    SkillNode p = t.Find(id);
                    // A prereq id not found in the tree gives the generic text.
                    if (p == null) return Loc.T("tree.locked.needs_other");
                    return Loc.F("tree.locked.needs", ("node", SkillText.Name(p)));
                }
            }
            var unlocker = SkillTree.ArmUnlock(t, n);
            // A node that is its own arm unlock is never reported as waiting on itself.
            if (unlocker != null && unlocker.id != n.id && s.NodeRanks(unlocker.id) == 0) return Loc.F("tree.locked.needs", ("node", SkillText.Name(unlocker)));
            return Loc.T("tree.locked.needs_before");
        }
        /// <summary>A cost's value as a localized number.</summary>
        public static string CostText(RankCost c)
        {
            return Loc.Number(c.amount);
        }
        /// <summary>Break a name that overflows one line into two at the space that keeps the wider half narrowest; unchanged when no split fits.</summary>
        public static string BalanceTitle(Font font, int size, string name, float width)
        {
            if (string.IsNullOrEmpty(name) || LineWidth(font, size, name) <= width) return name;
            // Every space is tried and the space itself is dropped at the break. A name with no
            // space, or whose best split still overflows, comes back unchanged.
            int split = -1; float best = float.MaxValue;
            for (int i = name.IndexOf(' '); i >= 0; i = name.IndexOf(' ', i + 1))
            {
                float worst = Mathf.Max(LineWidth(font, size, name.Substring(0, i)), LineWidth(font, size, name.Substring(i + 1)));
                if (worst < best) { best = worst; split = i; }
            }
            return split < 0 || best > width ? name : name.Substring(0, split) + "\n" + name.Substring(split + 1);
        }
        /// <summary>The title size that fits innerWidth: 32 when the name fits on one line, else the mid size unless a single word overflows it, then 16.</summary>
        public static int TitleSize(string name, float innerWidth)
        {
            name ??= "";
            // Fusion languages skip the mid size and go straight from 32 to 16.
            if (LangInfo.Of(Loc.Current).Fusion) return LineWidth(HudSkin.PixelFont, 32, name) <= innerWidth ? 32 : 16;
            if (LineWidth(HudSkin.PixelFont, 32, name) <= innerWidth) return 32;
            // At the mid size the name may wrap at spaces, so only each word has to fit.
            foreach (var word in name.Split(' '))
                if (LineWidth(HudSkin.PixelFont, TitleMid, word) > innerWidth) return 16;
            return TitleMid;
        }
        /// <summary>The price tag's x pivot: grow right when the tag fits before the view's right edge, else grow left.</summary>
        public static float TagPivotX(float tileRightEdgeX, float tagWidth, float viewHalfWidth)
        {
            // The view's right edge is at viewHalfWidth, so x is measured from the view centre.
            // Pivot 0 grows right and 1 grows left.
            return tileRightEdgeX + tagWidth <= viewHalfWidth ? 0f : 1f;
        }
        /// <summary>The shortfall line for a cost. Null when met.</summary>
        public static string NeedLine(RankCost cost, int have)
        {
            // A cost of 5 with 2 held gives the plural line for 3; holding the cost or more gives
            // null.
            return have < cost.amount ? Loc.Plural("tree.need." + Slug(cost.kind), cost.amount - have) : null;
        }
        /// <summary>A point kind's display name.</summary>
        public static string CostName(CostKind k)
        {
            return Loc.T("points." + Slug(k));
        }
        public static string Slug(CostKind k)
        {
            // Any kind other than Clear or Basic maps to "perfect".
            return k == CostKind.Clear ? "clear" : k == CostKind.Basic ? "basic" : "perfect";
        }
        /// <summary>The price tag: the price and the currency's name.</summary>
        public static string TagPrice(RankCost cost)
        {
            return Loc.Plural("tree.tag." + Slug(cost.kind), cost.amount);
        }
        /// <summary>The standalone price.</summary>
        public static string PriceText(RankCost cost)
        {
            return Loc.Plural("tree.price." + Slug(cost.kind), cost.amount);
        }
        /// <summary>The translatable pip key — the caller owns Loc.T.</summary>
        public static string PipKey(CostKind k)
        {
            // Any kind other than Perfect or Clear takes the basic key.
            return k == CostKind.Perfect ? "ui.pip_perfect" : k == CostKind.Clear ? "ui.pip_clear" : "ui.pip_basic";
        }
        public static Color PipColor(bool dim)
        {
            return dim ? PipDim : Color.white;
        }
        public static Color CostColor(CostKind k)
        {
            // Any kind other than Perfect or Clear takes plain Ink.
            return k == CostKind.Perfect ? HudSkin.Gold : k == CostKind.Clear ? HudSkin.BlueInk : HudSkin.Ink;
        }
    }
}
