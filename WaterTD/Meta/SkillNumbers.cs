using System;
using System.Globalization;
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Game;
using WaterTD.Localization;

namespace WaterTD.Meta
{
    /// <summary>
    /// What one upgrade does, in the game's own numbers: each current bonus beside what the next rank
    /// changes it by, with the step per point to adapt.
    ///
    /// Read from the very code the player meets: a bundle of known abilities is resolved and folded
    /// into a turret's real parameters, so a number here can never quietly parallel the game.
    /// </summary>
    public static class SkillNumbers
    {
        /// <summary>Unit mark of a flat multiplier bonus.</summary>
        public const string Times = "x";
        /// <summary>Unit of the turret life numbers.</summary>
        public const string Hp = "HP";
        /// <summary>A tip's stand-in for the step count at the asker's level.</summary>
        public const string StepToken = "{n}";

        /// <summary>
        /// The readable name the tree's units stand for in the effect rows: "HP", "s" and "/s" are
        /// turned into their localised words; any other unit is shown as it is.
        /// </summary>
        public static string UnitText(string unit)
        {
            if (unit == Hp)
                return Loc.T("unit.hp");
            if (unit == "s")
                return Loc.T("unit.s");
            if (unit == "/s")
                return Loc.T("tree.unit.per_s");
            return unit;
        }

        /// <summary>
        /// The reading for node n at the bundle's levels. False where there is nothing to read from -
        /// this node is not scaled or its effect has no bearing on the scale's build, or the catalog
        /// cannot be loaded.
        /// Display only: what the asker hands in is never changed.
        /// </summary>
        public static bool TryRead(SkillTreeAsset t, SaveData s, SkillNode n, out Reading r,
            DefinitionCatalog defs = null, SkillEffects? resolved = null)
        {
            r = default;
            // A node with one rank or none has no step to compare, so only multi-rank nodes get a
            // reading. A null node is also refused here, before the catalog is loaded.
            if (n == null || n.MaxRanks <= 1)
                return false;
            // A caller reading many nodes can pass one catalog in and avoid loading it again for
            // each node.
            defs = defs != null ? defs : DefinitionCatalog.Load();
            // A save that holds more ranks than the node now allows is clamped, so it reads as
            // maxed rather than past the end.
            int rank = Mathf.Min(s.NodeRanks(n.id), n.MaxRanks);
            // A bundle the caller already resolved is used as the current state; otherwise it is
            // resolved from the tree and the save.
            var (now, unit) = Value(n.effect, resolved ?? SkillTree.Resolve(t, s), defs);
            // A null value means this effect kind has no reading, or the turret or ability it
            // reads is missing from the catalog.
            if (!now.HasValue)
                return false;
            r.now   = now.Value;
            r.unit  = unit;
            r.maxed = rank >= n.MaxRanks;
            r.dp    = SkillTreeLayout.DecimalsFor(n.effect);
            // Compare what the table SHOWS, not the underlying floats.
            if (!r.maxed)
            {
                // The next state is the whole bundle resolved with this one node a rank higher. If
                // that yields no value, next falls back to now and the step shows as zero.
                r.next = Value(n.effect, SkillTree.Resolve(t, s, n.id, +1), defs).value ?? r.now;
                // The step is the difference of the rounded figures. With dp 2, now 1.004 and next
                // 1.016 show as 1.00 and 1.02, so the step reads 0.02 rather than 0.012 and agrees
                // with the two cells beside it.
                r.step = Shown(r.next, r.dp) - Shown(r.now, r.dp);
            }
            else
            {
                // A maxed node has no next level, so next repeats now.
                r.next = r.now;
                // The step then shows what the last rank added: now minus the value with this node
                // one rank lower.
                r.step = Shown(r.now, r.dp) - Shown(Value(n.effect, SkillTree.Resolve(t, s, n.id, -1), defs).value ?? r.now, r.dp);
            }
            return true;
        }

        /// <summary>
        /// Formatting and parsing both use the invariant culture, so a locale with a comma decimal
        /// cannot break the round trip.
        /// </summary>
        static float Shown(float v, int dp) =>
            float.Parse(SkillTreeLayout.NumInvariant(v, dp), CultureInfo.InvariantCulture);

        /// <summary>
        /// The line to show: tip with {n} read from the bundle on a row, resolved straight from the
        /// definition before the first level. A tip without the token is left alone.
        /// </summary>
        public static string Body(SkillNode n, bool read, Reading r)
        {
            string tip = SkillText.Tip(n);
            // A tip that holds no step token is returned as authored.
            if (!tip.Contains(StepToken))
                return tip;
            // StepText is the size of the step without its sign; the tip's own wording carries the
            // direction.
            if (read)
                return tip.Replace(StepToken, r.StepText);
            // One rank is the per-rank amount in the effect's display unit.
            var (u, factor) = SkillTreeLayout.EffectUnit(n.effect);
            // With no reading, the tip shows a single rank straight from the definition: perRank
            // scaled by the effect's display factor, followed by its unit.
            return tip.Replace(StepToken, SkillTreeLayout.Num(n.perRank * factor) + u);
        }

        /// <summary>What next constructs from this bundle, and the unit it shows in. (value, unit):
        /// unit "x" turns the table's unit into a prefix, the rest are plain suffixes; null where the
        /// effect has no reading.</summary>
        public static (float? value, string unit) Value(SkillEffectKind k, SkillEffects fx, DefinitionCatalog d)
        {
            switch (k)
            {
                // The base multipliers, read straight from the bundle.
                case SkillEffectKind.BasicPointPercent: return (fx.basicPointMult, Times);
                case SkillEffectKind.BaseDamagePercent: return (fx.baseDamageMult, Times);

                case SkillEffectKind.AbilityCooldownPercent: return (fx.abilityCooldownMult, Times);
                case SkillEffectKind.WallDurabilityPercent: return (fx.wallDurabilityMult, Times);
                // The wall radius on top of its 1.5 default.
                case SkillEffectKind.WallRadiusPlus: return (1.5f + fx.wallRadiusPlus, "");

                // The base's extra life over a 100 HP base; both kinds read the same way.
                case SkillEffectKind.BaseHpFlat:    return (fx.BaseHp(100f) - 100f, "");
                // Both base-HP kinds read as what BaseHp adds to a 100 HP base, so a percent and a
                // flat bonus show on the same HP scale.
                case SkillEffectKind.BaseHpPercent: return (fx.BaseHp(100f) - 100f, "");
                case SkillEffectKind.BasicPointFlat: return (fx.basicPointFlat, "");

                // A turret's actual parameter: the definition's stats with the bundle applied,
                // read back through the same readers.
                case SkillEffectKind.TurretDamagePercent: return (fx.turretDamageMult, Times);
                case SkillEffectKind.TurretRangePercent:  return (fx.turretRangeMult, Times);
                case SkillEffectKind.TurretRatePercent:   return (fx.turretRateMult, Times);
                case SkillEffectKind.TurretCapPlus:       return ((float)fx.turretCapPlus, "");

                case SkillEffectKind.AutoDamagePlus:  return (T(d, BuildableKind.Auto, fx, x => x.roundDamage), Hp);
                case SkillEffectKind.AutoReachPlus:   return (T(d, BuildableKind.Auto, fx, x => x.reach), "");
                case SkillEffectKind.AutoRatePlus:    return (T(d, BuildableKind.Auto, fx, x => x.emitRate), "/s");
                case SkillEffectKind.AutoPiercePlus:  return (T(d, BuildableKind.Auto, fx, x => x.penetration), "");

                case SkillEffectKind.FlameBurnSecondsPlus:    return (T(d, BuildableKind.Flame, fx, x => x.burnSeconds), "s");
                case SkillEffectKind.FlameTickDamagePlus:     return (T(d, BuildableKind.Flame, fx, x => x.tickDamage), Hp);
                case SkillEffectKind.FlameReachPlus:          return (T(d, BuildableKind.Flame, fx, x => x.reach), "");
                // Ticks per second is the inverse of the tick interval, so 0.25 s reads 4/s. A
                // zero or negative interval reads 0 instead of dividing by zero.
                case SkillEffectKind.FlameTicksPerSecondPlus: return (T(d, BuildableKind.Flame, fx, x => x.tickSeconds > 0f ? 1f / x.tickSeconds : 0f), "/s");

                case SkillEffectKind.FanForcePlus: return (T(d, BuildableKind.Fan, fx, x => x.force), "");
                case SkillEffectKind.FanReachPlus: return (T(d, BuildableKind.Fan, fx, x => x.reach), "");

                // Laser damage is per bolt, derived from dps and the emit rate through the same
                // helper the turret uses.
                case SkillEffectKind.LaserDamagePlus: return (T(d, BuildableKind.Laser, fx,
                    x => Buildable.BoltDamage(x.dps, x.emitRate)), Hp);
                case SkillEffectKind.LaserRatePlus:   return (T(d, BuildableKind.Laser, fx, x => x.emitRate), "/s");
                case SkillEffectKind.LaserReachPlus:  return (T(d, BuildableKind.Laser, fx, x => x.reach), "");
                case SkillEffectKind.LaserLengthPlus: return (T(d, BuildableKind.Laser, fx, x => x.boltLength), "");

                case SkillEffectKind.TeslaDamagePlus: return (T(d, BuildableKind.Tesla, fx, x => x.dps), Hp);
                case SkillEffectKind.TeslaRatePlus:   return (T(d, BuildableKind.Tesla, fx, x => x.emitRate), "/s");
                case SkillEffectKind.TeslaRangePlus:  return (T(d, BuildableKind.Tesla, fx, x => x.radius), "");
                case SkillEffectKind.TeslaAreaPlus:   return (T(d, BuildableKind.Tesla, fx, x => x.hitRadius), "");
                // Bounces plus the bundle's extra bounces.
                case SkillEffectKind.TeslaBouncePlus: return (T(d, BuildableKind.Tesla, fx,
                    x => x.bounces + fx.teslaExtraBounces), "");
                // The cannon radius as read off the auto turret's stats.
                case SkillEffectKind.CannonSizePlus: return (T(d, BuildableKind.Auto, fx,
                    x => x.cannonRadius), "");

                case SkillEffectKind.MortarDamagePlus:  return (T(d, BuildableKind.Mortar, fx, x => x.blastDamage), Hp);
                case SkillEffectKind.MortarReachPlus:   return (T(d, BuildableKind.Mortar, fx, x => x.reach), "");
                case SkillEffectKind.MortarRatePlus:    return (T(d, BuildableKind.Mortar, fx, x => x.emitRate), "/s");
                case SkillEffectKind.MortarRadiusPlus:  return (T(d, BuildableKind.Mortar, fx, x => x.blastRadius), "");

                case SkillEffectKind.BlackHoleDamagePlus: return (T(d, BuildableKind.BlackHole, fx, x => x.tickDamage), Hp);
                // This uses the same inverse and the same zero guard as the flame tick rate.
                case SkillEffectKind.BlackHoleTicksPlus:  return (T(d, BuildableKind.BlackHole, fx, x => x.tickSeconds > 0f ? 1f / x.tickSeconds : 0f), "/s");
                case SkillEffectKind.BlackHoleRangePlus:  return (T(d, BuildableKind.BlackHole, fx, x => x.radius), "");

                // Abilities on the same path: the known ability cloned with the bundle and its
                // radius and strength readers applied to the clone.
                case SkillEffectKind.FireballRadiusPlus:    return (A(d, AbilityKind.Fireball, fx, a => a.radius), "");
                case SkillEffectKind.FireballDamagePlus:    return (A(d, AbilityKind.Fireball, fx, a => a.damage), Hp);
                case SkillEffectKind.FrostWallLengthPlus:   return (A(d, AbilityKind.TidalWall, fx, a => a.length), "");
                case SkillEffectKind.FrostWallLifetimePlus: return (A(d, AbilityKind.TidalWall, fx, a => a.lifetime), "s");
                // halfWidth is half the wall, so the full thickness is shown; a halfWidth of 0.4
                // reads 0.8.
                case SkillEffectKind.FrostWallThicknessPlus: return (A(d, AbilityKind.TidalWall, fx, a => 2f * a.halfWidth), "");
                case SkillEffectKind.LightningDamagePlus:   return (A(d, AbilityKind.Lightning, fx, a => a.damage), Hp);
                case SkillEffectKind.LightningRadiusPlus:   return (A(d, AbilityKind.Lightning, fx, a => a.radius), "");
                // Hops are read straight off the bundle, not from an ability clone.
                case SkillEffectKind.LightningHopsPlus:     return (fx.lightningHops, "");
                // The "x" written here equals Times, so this figure is also written as a prefix.
                case SkillEffectKind.ReverseStrengthPlus:   return (A(d, AbilityKind.Reverse, fx, a => a.gravityScale), "x");
                case SkillEffectKind.ReverseDurationPlus:   return (fx.reverseSeconds, "s");
                case SkillEffectKind.LightningTicksPlus:    return (A(d, AbilityKind.Lightning, fx, a => a.ticks), "");
                // Alternative modes, raw ranks on the scale: how many pellets, how many lingering
                // jumps, and the like.
                case SkillEffectKind.ShotgunPelletsPlus: return ((float)SkillStats.SpecRanksOf(fx).shotgunPellets, "");
                case SkillEffectKind.WildfireJumpsPlus:  return ((float)SkillStats.SpecRanksOf(fx).wildfireJumps, "");
                case SkillEffectKind.NapalmSecondsPlus:  return (SkillStats.SpecRanksOf(fx).napalmSeconds, "s");
                case SkillEffectKind.SlipstreamSecondsPlus: return (SkillStats.SpecRanksOf(fx).slipstreamSeconds, "s");
                case SkillEffectKind.ForkSplitsPlus:     return ((float)SkillStats.SpecRanksOf(fx).forkSplits, "");
                // The far-end fraction is shown as a percent, so 0.35 reads 35%.
                case SkillEffectKind.SurgeStrengthPlus:  return (SkillStats.SpecRanksOf(fx).surgeFar * 100f, "%");

                // Volley counts, the ramp and horizon scales, and the supernova fuel requirement.
                case SkillEffectKind.BarrageShellsPlus:    return ((float)SkillStats.SpecRanksOf(fx).barrageShells, "");
                case SkillEffectKind.ClusterBombletsPlus:  return ((float)SkillStats.SpecRanksOf(fx).clusterBomblets, "");
                case SkillEffectKind.PrismBoltsPlus:       return ((float)SkillStats.SpecRanksOf(fx).prismBolts, "");
                case SkillEffectKind.OverloadRampPlus:     return (SkillStats.SpecRanksOf(fx).overloadRamp, "x");
                case SkillEffectKind.HorizonSizePlus:      return (SkillStats.SpecRanksOf(fx).horizonScale, "x");
                case SkillEffectKind.SupernovaRequirementMinus:
                    return ((float)SkillStats.SpecRanksOf(fx).supernovaFuel, "");

                // A kind without an arm returns null, which makes TryRead return false for its
                // node.
                default: return (null, "");
            }
        }

        /// <summary>A template's effective value under one boon - a copy of the definition's stats
        /// with the bundle applied, its stat read. Null where the kind is not in the catalog.</summary>
        static float? T(DefinitionCatalog d, BuildableKind kind, SkillEffects fx,
            System.Func<BuildableDefinition.Stats, float> stat)
        {
            // A null catalog is treated like a missing kind and yields null.
            var template = d != null ? d.Turret(kind) : null;
            if (template == null)
                return null;
            var stats = template.stats;
            // Apply works on the local through ref; nothing here assigns back to template.stats.
            SkillStats.Apply(kind, ref stats, fx);
            return stat(stats);
        }

        /// <summary>An ability's effective value under one boon, read from a clone that is destroyed
        /// afterwards. Null where the kind is not in the catalog.</summary>
        static float? A(DefinitionCatalog d, AbilityKind kind, SkillEffects fx,
            System.Func<AbilityDefinition, float> stat)
        {
            var template = d != null ? d.Ability(kind) : null;
            if (template == null)
                return null;
            // The clone carries the bundle; the definition asset itself is never handed to the
            // reader.
            var ab = SkillStats.ClonePlainAbility(template, fx);
            float v = stat(ab);
            // The value is taken before the clone is destroyed, so repeated readings leave no
            // clones behind.
            UnityEngine.Object.DestroyImmediate(ab);
            return v;
        }
        /// <summary>The node's reading: where the bundle stands on it and what the next level changes
        /// it to, in the effect's own unit. dp is the decimal count the numbers show at, and what the
        /// step numbers are rounded to.</summary>
        public struct Reading
        {
            public float now, next, step;
            public bool maxed;
            public int dp;
            public string unit;

            /// <summary>now or next in the node's own unit - what the popup field shows.</summary>
            public string Text(float v)
            {
                // Unit "x" is written as a prefix ("x3.14"); other units follow the number.
                return unit == Times ? Times + SkillTreeLayout.Num(v, Dp) : SkillTreeLayout.Num(v, Dp) + UnitText(unit);
            }

            // The reading's own decimal count; 0 or less falls back to two places.
            int Dp => dp > 0 ? dp : 2;

            public string NowText => Text(now);
            /// <summary>
            /// A maxed row shows "-" in place of a next figure.
            /// </summary>
            public string NextText => maxed ? "-" : Text(next);

            // What the scale's own cells carry: HP numbers are shown bare, everything else as
            // the popup's own Text.
            public string StatNow => Stat(now);
            public string StatNext => maxed ? "-" : Stat(next);
            /// <summary>
            /// HP figures drop their unit here and keep it in the popup's Text.
            /// </summary>
            string Stat(float v) => unit == Hp ? SkillTreeLayout.Num(v, Dp) : Text(v);

            // The step's size without its sign; StepSigned adds "+" or "-".
            public string StepText => SkillTreeLayout.Num(Mathf.Abs(step), Dp);

            /// <summary>
            /// A zero step yields an empty string, not "+0".
            /// </summary>
            public string StepSigned => step > 0f ? "+" + StepText : step < 0f ? "-" + StepText : "";
        }
    }
}
