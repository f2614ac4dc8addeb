using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Fluid;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta {
    /// <summary>
    /// The one way a skill's text reaches the screen.
    ///
    /// THE TOKEN LANGUAGE. A tooltip is authored with {key} where a number belongs, so
    /// the only arithmetic in it is SkillStats'. The NUMBERS are filled from SkillStats,
    /// the one implementation of level+branch+jacket. {#51} is a literal figure inside
    /// an authored sentence. A token may carry its noun forms after a '|', and the noun
    /// then follows the figure and tracks its plural.
    ///
    /// [brackets] are drawbacks and render hostile (red) rather than celebratory.
    /// </summary>
    public static class SkillText {
        /// <summary>
        /// Each hue picks an ink in Of; Plain falls back to the ordinary HUD ink.
        /// </summary>
        public enum Hue {
            Plain, Damage, Speed, Size, Time, Count,
            // A comparison's own drawback.
            Down,
        }

        // --- the action palette ---
        public static readonly Color32 DamageInk = new Color32(0xF2, 0x8C, 0x4A, 0xFF);
        public static readonly Color32 SpeedInk = new Color32(0xF2, 0xD6, 0x54, 0xFF);
        public static readonly Color32 TimeInk = new Color32(0xBC, 0x9E, 0xF2, 0xFF);
        public static readonly Color32 CountInk = new Color32(0x8E, 0xDE, 0x7C, 0xFF);
        // A DRAWBACK's own red, NOT DamageInk.
        public static readonly Color32 DownInk = new Color32(0xEE, 0x6E, 0x5E, 0xFF);

        // {name} or {#literal}, optionally followed by |noun forms separated by '|'.
        static readonly Regex Token = new Regex(@"\{(#?[\w.]+)(?:\|([^{}]*))?\}");

        // [text] marks a drawback, which renders in the red.
        static readonly Regex Drawback = new Regex(@"\[([^\]]*)\]");

        // A trailing Roman tier numeral; KeepNumeral binds it to the name with a
        // no-break space so it never opens a line on its own.
        static readonly Regex TierNumeral = new Regex(@" ([IVX]+)$");

        /// The colour a hue paints; Plain is the ordinary ink.
        public static Color32 Of(Hue h) {
            switch (h) {
                case Hue.Damage: return DamageInk;
                case Hue.Speed: return SpeedInk;
                case Hue.Size: return HudSkin.BlueInk;
                case Hue.Time: return TimeInk;
                case Hue.Count: return CountInk;
                case Hue.Down: return DownInk;
                default: return HudSkin.Ink;
            }
        }

        /// Rich text in the hue's own colour. Used to paint a PART of a text a second
        /// colour; Plain leaves the text as it is.
        public static string Paint(string s, Hue h) {
            if (h == Hue.Plain) return s;
            // ToHtmlStringRGB yields six hex digits without alpha, so the tag always paints fully
            // opaque.
            return "<color=#" + ColorUtility.ToHtmlStringRGB(Of(h)) + ">" + s + "</color>";
        }

        public static string Fill(string tip, SkillEffects fx, DefinitionCatalog d) {
            if (string.IsNullOrEmpty(tip)) return "";
            // Tokens are filled before the drawback pass. A figure inside [brackets] therefore
            // keeps its own colour tag nested inside the red, and the brackets themselves are
            // dropped.
            string s = Token.Replace(tip, m => {
                float? v = Value(m.Groups[1].Value, fx, d, out Hue hue);
                // An unknown key or an unreadable catalog entry shows "?" instead of throwing, so
                // a missing key stays visible in the text.
                if (v == null) return "?";
                // Hue PAINTS the numeral, never the noun.
                string n = Paint(SkillTreeLayout.Num(v.Value), hue);
                if (!m.Groups[2].Success) return n;
                // A no-break space keeps the noun on the same line as its figure.
                return n + "\u00A0" + Noun(m.Groups[2].Value.Split('|'), v.Value);
            });
            // A drawback paints RED.
            return Drawback.Replace(s, m => Paint(m.Groups[1].Value, Hue.Down));
        }

        /// The noun after a figure tracks the figure, so "0.25 of a second" can never ship.
        /// Forms: one, other (or few), many, and optionally a fraction form.
        public static string Noun(string[] forms, float v) {
            // A single form is used for every figure.
            if (forms.Length == 1) return forms[0];
            // Rounded to the hundredth, the same width as the figure's own display rounding.
            float r = Mathf.Round(v * 100f) / 100f;
            // A fractional figure uses the fourth form when one is given, otherwise the second;
            // 0.25 never takes the singular.
            if (r != Mathf.Round(r)) return forms.Length < 4 ? forms[1] : forms[3]; // "0.25 seconds"
            // Whole figures go through the current locale's plural category for that count.
            string c = Loc.PluralForm(Loc.Current, (long)Mathf.Round(r));
            if (c == "one") return forms[0];
            // With two forms, every non-"one" count takes the second. With three or more, "few"
            // takes the second and any other category takes the third.
            return forms.Length == 2 || c == "few" ? forms[1] : forms[2];
        }

        /// The tokens a tooltip references, so a test can pin every one of them to a value.
        /// Yields the full identifier so a {#literal} is visible to the caller too.
        public static IEnumerable<string> Tokens(string tip) {
            // A null tip yields no tokens. Literals are yielded with their leading '#' so the
            // caller can tell them apart.
            foreach (Match m in Token.Matches(tip ?? "")) yield return m.Groups[1].Value;
        }

        /// The value a token resolves to, or null when the token is unknown. ONE arm per
        /// key, never shared, so one edit cannot move another key's figure.
        /// Public so an audit uses the same table the UI uses.
        // A {#literal} paints as a Count.
        public static float? Value(string key, SkillEffects fx, DefinitionCatalog d, out Hue hue) {
            // Count is the default, so literals and the plain count arms paint as counts without
            // setting a hue.
            hue = Hue.Count;
            if (key.StartsWith("#")) {
                // Literals parse in the invariant culture; text that does not parse returns null
                // and shows as "?".
                return float.TryParse(key.Substring(1),
                    System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out float lit)
                    ? (float?)lit : null;
            }
            // Spec ranks are worked out once per token, even for arms that never use them.
            SpecRanks sr = SkillStats.SpecRanksOf(fx);
            switch (key) {
                case "auto.dmg": hue = Hue.Damage; return T(d, BuildableKind.Auto, fx, x => x.roundDamage);
                case "auto.rate": hue = Hue.Speed; return T(d, BuildableKind.Auto, fx, x => x.emitRate);
                case "cannon.dmg": hue = Hue.Damage; return T(d, BuildableKind.Auto, fx, x => x.cannonDamage);
                case "cannon.rate": hue = Hue.Speed; return T(d, BuildableKind.Auto, fx, x => x.cannonRate);
                case "shotgun.pellets": return sr.shotgunPellets;
                // Mode figures scale the applied stats by fixed factors here. With roundDamage 10
                // and reach 10, this arm reads 5 and shotgun.range reads 6.
                case "shotgun.dmg": hue = Hue.Damage; return T(d, BuildableKind.Auto, fx, x => x.roundDamage * 0.5f);
                case "shotgun.range": hue = Hue.Size; return T(d, BuildableKind.Auto, fx, x => x.reach * 0.6f);
                case "flame.burn": hue = Hue.Damage; return T(d, BuildableKind.Flame, fx, BurnTotal);
                case "flame.time": hue = Hue.Time; return T(d, BuildableKind.Flame, fx, x => x.burnSeconds);
                case "wildfire.jumps": return sr.wildfireJumps;
                case "napalm.time": hue = Hue.Time; return sr.napalmSeconds;
                case "napalm.range": hue = Hue.Size; return T(d, BuildableKind.Flame, fx, x => x.reach * 0.7f);
                case "fan.range": hue = Hue.Size; return T(d, BuildableKind.Fan, fx, x => x.reach);
                case "slipstream.time": hue = Hue.Time; return sr.slipstreamSeconds;
                case "tesla.dmg": hue = Hue.Damage; return T(d, BuildableKind.Tesla, fx, x => x.dps);
                case "tesla.rate": hue = Hue.Speed; return T(d, BuildableKind.Tesla, fx, x => x.emitRate);
                case "tesla.bounces": return T(d, BuildableKind.Tesla, fx, x => x.bounces + fx.teslaExtraBounces);
                case "fork.chains": return sr.forkSplits;
                case "fork.dmg": hue = Hue.Damage; return T(d, BuildableKind.Tesla, fx, x => x.dps * 0.35f);
                // The fork rate is the applied rate divided by 1.5, so 3/s reads 2/s.
                case "fork.rate": hue = Hue.Speed; return T(d, BuildableKind.Tesla, fx, x => x.emitRate / 1.5f);
                case "surge.reach": hue = Hue.Size; return T(d, BuildableKind.Tesla, fx, x => TeslaSurge.ReachFor(x.bounces + fx.teslaExtraBounces));
                case "surge.rate": hue = Hue.Speed; return T(d, BuildableKind.Tesla, fx, x => x.emitRate * 0.5f);
                // The far-end damage is the applied dps times the surge fraction, so dps 20 at
                // 0.35 reads 7.
                case "surge.far": hue = Hue.Damage; return T(d, BuildableKind.Tesla, fx, x => x.dps * sr.surgeFar);
                case "mortar.dmg": hue = Hue.Damage; return T(d, BuildableKind.Mortar, fx, x => x.blastDamage);
                case "mortar.area": hue = Hue.Size; return T(d, BuildableKind.Mortar, fx, x => x.blastRadius);
                case "mortar.rate": hue = Hue.Speed; return T(d, BuildableKind.Mortar, fx, x => x.emitRate);
                case "barrage.shells": return sr.barrageShells;
                case "barrage.dmg": hue = Hue.Damage; return T(d, BuildableKind.Mortar, fx, x => x.blastDamage * 0.6f);
                case "barrage.rate": hue = Hue.Speed; return T(d, BuildableKind.Mortar, fx, x => x.emitRate / 2f);
                case "cluster.bomblets": return sr.clusterBomblets;
                case "cluster.dmg": hue = Hue.Damage; return T(d, BuildableKind.Mortar, fx, x => x.blastDamage * 0.7f);
                case "cluster.area": hue = Hue.Size; return T(d, BuildableKind.Mortar, fx, x => x.blastRadius);
                case "cluster.rate": hue = Hue.Speed; return T(d, BuildableKind.Mortar, fx, x => x.emitRate / 2f);
                case "laser.dmg": hue = Hue.Damage; return T(d, BuildableKind.Laser, fx, x => Buildable.BoltDamage(x.dps, x.emitRate));
                case "laser.rate": hue = Hue.Speed; return T(d, BuildableKind.Laser, fx, x => x.emitRate);
                case "prism.bolts": return sr.prismBolts;
                case "overload.ramp": hue = Hue.Size; return sr.overloadRamp;
                // The heat and vent figures are fixed and do not move with the bundle.
                case "overload.heat": hue = Hue.Time; return 8f;
                case "overload.vent": hue = Hue.Time; return 3f;
                case "hole.dmg": hue = Hue.Damage; return T(d, BuildableKind.BlackHole, fx, x => x.tickDamage);
                case "hole.rate": hue = Hue.Speed; return T(d, BuildableKind.BlackHole, fx, x => x.tickSeconds > 0f ? 1f / x.tickSeconds : 0f);
                case "hole.range": hue = Hue.Size; return T(d, BuildableKind.BlackHole, fx, x => x.radius);
                case "horizon.size": hue = Hue.Size; return sr.horizonScale;
                case "supernova.kills": return sr.supernovaFuel;
                case "supernova.dmg": hue = Hue.Damage; return T(d, BuildableKind.BlackHole, fx, x => x.tickDamage * 30f);
                case "fireball.dmg": hue = Hue.Damage; return A(d, AbilityKind.Fireball, fx, (AbilityDefinition a) => a.damage);
                case "fireball.area": hue = Hue.Size; return A(d, AbilityKind.Fireball, fx, (AbilityDefinition a) => a.radius);
                case "fireball.cd": hue = Hue.Time; return A(d, AbilityKind.Fireball, fx, (AbilityDefinition a) => a.cooldownSeconds);
                case "frostwall.length": hue = Hue.Size; return A(d, AbilityKind.TidalWall, fx, (AbilityDefinition a) => a.length);
                case "frostwall.time": hue = Hue.Time; return A(d, AbilityKind.TidalWall, fx, (AbilityDefinition a) => a.lifetime);
                case "frostwall.cd": hue = Hue.Time; return A(d, AbilityKind.TidalWall, fx, (AbilityDefinition a) => a.cooldownSeconds);
                case "lightning.dmg": hue = Hue.Damage; return A(d, AbilityKind.Lightning, fx, (AbilityDefinition a) => a.damage);
                case "lightning.bounces": return fx.lightningHops;
                case "lightning.cd": hue = Hue.Time; return A(d, AbilityKind.Lightning, fx, (AbilityDefinition a) => a.cooldownSeconds);
                case "storm.bolts": return AbilityController.StormBolts(fx.lightningHops);
                // A fixed 20 s base scaled by the bundle's cooldown multiplier, so a multiplier of
                // 0.8 reads 16 s.
                case "storm.cd": hue = Hue.Time; return 20f * fx.abilityCooldownMult;
                case "ball.seconds": hue = Hue.Time; return AbilityController.BallSeconds(fx.lightningHops);
                case "ball.cd": hue = Hue.Time; return 20f * fx.abilityCooldownMult;
                case "meteor.cd": hue = Hue.Time; return 60f * fx.abilityCooldownMult;
                case "reverse.time": hue = Hue.Time; return fx.reverseSeconds;
                case "reverse.cd": hue = Hue.Time; return A(d, AbilityKind.Reverse, fx, (AbilityDefinition a) => a.cooldownSeconds);
                // The cap figures are constants and ignore the bundle.
                case "cap": return 10f;
                case "cap.sim": return 13f;
                case "cap.hole": return 4f;
                default: return null;
            }
        }

        /// <summary>
        /// The total burn damage comes from BurnClock, given the tick damage, burn time and tick
        /// interval.
        /// </summary>
        static float BurnTotal(BuildableDefinition.Stats x) => BurnClock.Damage(x.tickDamage, x.burnSeconds, x.tickSeconds);
        static float? T(DefinitionCatalog d, BuildableKind kind, SkillEffects fx, System.Func<BuildableDefinition.Stats, float> stat) {
            BuildableDefinition bd = d != null ? d.Turret(kind) : null;
            if (bd == null) return null;
            BuildableDefinition.Stats s = bd.stats;
            // Apply receives the local through ref; nothing here assigns back to bd.stats.
            SkillStats.Apply(kind, ref s, fx);
            return stat(s);
        }
        static float? A(DefinitionCatalog d, AbilityKind kind, SkillEffects fx, System.Func<AbilityDefinition, float> stat) {
            AbilityDefinition ad = d != null ? d.Ability(kind) : null;
            if (ad == null) return null;
            // PLAIN clone, read once and destroyed.
            AbilityDefinition c = SkillStats.ClonePlainAbility(ad, fx);
            // The value is read before the clone is destroyed.
            float v = stat(c);
            Object.DestroyImmediate(c);
            return v;
        }

        // The localised text wins; the asset's own text is the fallback when the key
        // has no translation.
        public static string Name(SkillNode n) =>
            n == null ? "" : KeepNumeral(Or("node." + n.id + ".name", n.displayName ?? ""));

        /// Binds a trailing tier numeral to the name so it can never open a continuation
        /// line. Public for the width audit.
        public static string KeepNumeral(string name) =>
            string.IsNullOrEmpty(name) ? name ?? "" : TierNumeral.Replace(name, "\u00A0$1");
        /// <summary>
        /// As with Name, the localised tip wins over the asset's tooltip; a null node gives an
        /// empty string.
        /// </summary>
        public static string Tip(SkillNode n) => n == null ? "" : Or("node." + n.id + ".tip", n.tooltip ?? "");
        public static string Quote(SkillNode n) => n == null ? "" : Or("node." + n.id + ".quote", "");

        static string Or(string key, string asset) {
            // Loc.T returning the key unchanged is taken as "no translation". A quote has no asset
            // fallback, so an untranslated quote is empty.
            string s = Loc.T(key);
            return s == key ? asset : s;
        }

        /// The stat a skill effect raises and the hue its figure paints.
        public static (string stat, Hue hue) Stat(SkillEffectKind k) {
            switch (k) {
                // Flat and percent base HP share one stat name; they read on the same scale in
                // SkillNumbers.
                case SkillEffectKind.BaseHpFlat: return (Loc.T("tree.stat.extra_base_hp"), Hue.Plain);
                case SkillEffectKind.BaseDamagePercent: return (Loc.T("tree.stat.damage_taken"), Hue.Plain);
                case SkillEffectKind.AbilityCooldownPercent: return (Loc.T("tree.stat.cooldown"), Hue.Time);
                case SkillEffectKind.BasicPointPercent: return (Loc.T("tree.stat.points"), Hue.Plain);
                case SkillEffectKind.BasicPointFlat: return (Loc.T("tree.stat.points_per_attempt"), Hue.Plain);
                case SkillEffectKind.BaseHpPercent: return (Loc.T("tree.stat.extra_base_hp"), Hue.Plain);
                case SkillEffectKind.TurretDamagePercent: return (Loc.T("tree.stat.damage"), Hue.Damage);
                case SkillEffectKind.TurretRangePercent: return (Loc.T("tree.stat.range"), Hue.Size);
                case SkillEffectKind.TurretRatePercent: return (Loc.T("tree.stat.attack_speed"), Hue.Speed);
                case SkillEffectKind.TurretCapPlus: return (Loc.T("tree.stat.extra_turrets"), Hue.Count);
                case SkillEffectKind.KindCapPlus: return (Loc.T("tree.stat.on_the_map"), Hue.Count);
                case SkillEffectKind.AutoDamagePlus: case SkillEffectKind.LightningDamagePlus: case SkillEffectKind.LaserDamagePlus:
                case SkillEffectKind.TeslaDamagePlus: case SkillEffectKind.FireballDamagePlus: case SkillEffectKind.MortarDamagePlus:
                    return (Loc.T("tree.stat.damage"), Hue.Damage);
                case SkillEffectKind.FlameTickDamagePlus: case SkillEffectKind.BlackHoleDamagePlus:
                    return (Loc.T("tree.stat.damage_per_tick"), Hue.Damage);
                case SkillEffectKind.AutoRatePlus: case SkillEffectKind.TeslaRatePlus: case SkillEffectKind.LaserRatePlus: case SkillEffectKind.MortarRatePlus:
                    return (Loc.T("tree.stat.attack_speed"), Hue.Speed);
                case SkillEffectKind.FlameTicksPerSecondPlus: case SkillEffectKind.BlackHoleTicksPlus:
                    return (Loc.T("tree.stat.ticks"), Hue.Speed);
                case SkillEffectKind.FanReachPlus: case SkillEffectKind.AutoReachPlus: case SkillEffectKind.LaserReachPlus:
                case SkillEffectKind.TeslaRangePlus: case SkillEffectKind.BlackHoleRangePlus: case SkillEffectKind.FlameReachPlus: case SkillEffectKind.MortarReachPlus:
                    return (Loc.T("tree.stat.range"), Hue.Size);
                case SkillEffectKind.AutoPiercePlus: return (Loc.T("tree.stat.penetration"), Hue.Size);
                case SkillEffectKind.TeslaAreaPlus: return (Loc.T("tree.stat.zap_size"), Hue.Size);
                case SkillEffectKind.MortarRadiusPlus: return (Loc.T("tree.stat.blast_radius"), Hue.Size);
                case SkillEffectKind.LaserLengthPlus: return (Loc.T("tree.stat.bolt_length"), Hue.Size);
                case SkillEffectKind.FireballRadiusPlus: case SkillEffectKind.LightningRadiusPlus: return (Loc.T("tree.stat.radius"), Hue.Size);
                case SkillEffectKind.FrostWallLengthPlus: return (Loc.T("tree.stat.length"), Hue.Size);
                case SkillEffectKind.FrostWallThicknessPlus: return (Loc.T("tree.stat.thickness"), Hue.Size);
                case SkillEffectKind.WallRadiusPlus: return (Loc.T("tree.stat.brush_size"), Hue.Size);
                case SkillEffectKind.OverloadRampPlus: return (Loc.T("tree.stat.max_thickness"), Hue.Size);
                case SkillEffectKind.HorizonSizePlus: return (Loc.T("tree.stat.size"), Hue.Size);
                case SkillEffectKind.CannonSizePlus: return (Loc.T("tree.stat.shot_size"), Hue.Size);
                case SkillEffectKind.FlameBurnSecondsPlus: return (Loc.T("tree.stat.burn_time"), Hue.Time);
                case SkillEffectKind.FrostWallLifetimePlus: case SkillEffectKind.ReverseDurationPlus: return (Loc.T("tree.stat.duration"), Hue.Time);
                case SkillEffectKind.NapalmSecondsPlus: return (Loc.T("tree.stat.burn_time"), Hue.Time);
                case SkillEffectKind.SlipstreamSecondsPlus: return (Loc.T("tree.stat.slow_time"), Hue.Time);
                case SkillEffectKind.FanForcePlus: return (Loc.T("tree.stat.push_strength"), Hue.Plain);
                case SkillEffectKind.ReverseStrengthPlus: return (Loc.T("tree.stat.strength"), Hue.Plain);
                case SkillEffectKind.WallDurabilityPercent: return (Loc.T("tree.stat.toughness"), Hue.Plain);
                case SkillEffectKind.ShotgunPelletsPlus: return (Loc.T("tree.stat.pellets"), Hue.Count);
                case SkillEffectKind.WildfireJumpsPlus: return (Loc.T("tree.stat.jumps"), Hue.Count);
                case SkillEffectKind.LightningHopsPlus: case SkillEffectKind.TeslaBouncePlus: return (Loc.T("tree.stat.bounces"), Hue.Count);
                case SkillEffectKind.PrismBoltsPlus: return (Loc.T("tree.stat.bolts"), Hue.Count);
                case SkillEffectKind.LightningTicksPlus: return (Loc.T("tree.stat.hits"), Hue.Count);
                case SkillEffectKind.WallStampsPlus: return (Loc.T("tree.stat.extra_stamps"), Hue.Count);
                case SkillEffectKind.ForkSplitsPlus: return (Loc.T("tree.stat.chains"), Hue.Count);
                case SkillEffectKind.SurgeStrengthPlus: return (Loc.T("tree.stat.far_end"), Hue.Damage);
                case SkillEffectKind.BarrageShellsPlus: return (Loc.T("tree.stat.shells"), Hue.Count);
                case SkillEffectKind.ClusterBombletsPlus: return (Loc.T("tree.stat.bomblets"), Hue.Count);
                case SkillEffectKind.SupernovaRequirementMinus: return (Loc.T("tree.stat.kills_needed"), Hue.Count);
                default: return ("", Hue.Plain);
            }
        }

        /// One row's three cells: the STAT, the NOW and the NEXT as separate texts, so the
        /// player reads one number and compares two. A maxed row, or one without a next
        /// figure, has no NEXT cell; a plain stat's figures paint as a count.
        public static (string stat, string now, string next, Hue hue) StatCells(
                SkillEffectKind k, string now, string next, bool maxed) {
            (string stat, Hue hue) = Stat(k);
            // "-" is what a maxed Reading gives as its next text, so it counts as having no NEXT
            // cell.
            if (maxed || string.IsNullOrEmpty(next) || next == "-")
                return (stat, now, null, hue);
            // A plain stat paints as a count only when there are two figures to compare; a single
            // figure keeps its plain hue.
            return (stat, now, next, hue == Hue.Plain ? Hue.Count : hue);
        }
    }
}
