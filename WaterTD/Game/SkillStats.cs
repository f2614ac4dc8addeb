/*
 * Builds per-run copies of turret and ability definitions with the skill totals applied, and
 * derives the spec ranks. Clone copies the asset and hands its stats to Apply, where Ranks adds
 * the flat per-kind values and Rift then multiplies by the turret multipliers. CloneAbility
 * applies the cooldown multiplier, then per-kind additions and upgrade flags; ClonePlainAbility
 * reuses it with those flags cleared. SpecRanksOf keeps each spec figure inside a usable range.
 */
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;

namespace WaterTD.Game
{
	/// Derived per-run values: a fresh BuildableDefinition or AbilityDefinition with skill totals
	/// applied, plus the spec ranks. Shared defs are never mutated in place.
	public static class SkillStats
	{
		/// A fresh per-run BuildableDefinition (never mutates the shared asset): kind
		/// ranks then rift scaling.
		public static BuildableDefinition Clone(BuildableDefinition def, SkillEffects fx)
		{
			BuildableDefinition r = Object.Instantiate(def);
			Apply(r.kind, ref r.stats, fx);
			return r;
		}

		// Ranks first, then the turret multipliers scale the ranked figures.
		public static void Apply(BuildableKind kind, ref BuildableDefinition.Stats t, SkillEffects fx)
		{
			// Order matters because Rift scales the sums that Ranks produced. Example: round
			// damage 10 plus 2 from ranks is 12, and a 1.5 damage multiplier then gives 18;
			// scaling first would give 17.
			Ranks(kind, ref t, fx);
			Rift(kind, ref t, fx);
		}

		private static void Rift(BuildableKind kind, ref BuildableDefinition.Stats t, SkillEffects fx)
		{
			// A multiplier of zero or less counts as 1, so a default-built SkillEffects leaves
			// stats alone; with all three at 1 the switch is skipped.
			float damage = fx.turretDamageMult > 0f ? fx.turretDamageMult : 1f;
			float range = fx.turretRangeMult > 0f ? fx.turretRangeMult : 1f;
			float rate = fx.turretRateMult > 0f ? fx.turretRateMult : 1f;
			if (damage == 1f && range == 1f && rate == 1f)
				return;
			switch (kind)
			{
				case BuildableKind.Flame:
					t.tickDamage *= damage;
					// A faster rate means a shorter period, so the seconds between ticks are
					// divided, not multiplied.
					t.tickSeconds /= rate;
					t.reach *= range;
					t.width *= range;
					return;
				case BuildableKind.Fan:
					t.reach *= range;
					return;
				case BuildableKind.Auto:
					t.roundDamage *= damage;
					t.cannonDamage *= damage;
					t.emitRate *= rate;
					t.cannonRate *= rate;
					t.reach *= range;
					return;
				case BuildableKind.Laser:
				{
					// The per-bolt damage from Buildable.BoltDamage is scaled, the rate is capped
					// at 2.5, and dps is rebuilt from both, so a capped rate also limits dps.
					float bolt = Buildable.BoltDamage(t.dps, t.emitRate) * damage;
					t.emitRate = Mathf.Min(2.5f, t.emitRate * rate);
					t.dps = bolt * t.emitRate;
					t.reach *= range;
					return;
				}
				case BuildableKind.Tesla:
					t.dps *= damage;
					t.emitRate *= rate;
					t.radius *= range;
					return;
				case BuildableKind.Mortar:
					t.blastDamage *= damage;
					t.emitRate *= rate;
					t.reach *= range;
					return;
				case BuildableKind.BlackHole:
				{
					t.tickDamage *= damage;
					t.tickSeconds /= rate;
					float r0 = t.radius;
					t.radius *= range;
					// The core grows in proportion to the radius, capped at 2 and never shrinking;
					// a zero starting radius skips this to avoid dividing by zero. Example: core 1
					// with radius 4 scaled to 6 gives core 1.5.
					if (r0 > 0f)
						t.coreRadius = Mathf.Max(t.coreRadius, Mathf.Min(t.coreRadius * t.radius / r0, 2f));
					return;
				}
				default:
					return;
			}
		}

		private static void Ranks(BuildableKind kind, ref BuildableDefinition.Stats t, SkillEffects fx)
		{
			switch (kind)
			{
				// Tick-period example: 0.5 seconds is 2 ticks per second, one more rank makes 3,
				// so the period becomes about 0.333 seconds.
				case BuildableKind.Flame:
					t.tickDamage += fx.flameTickDamagePlus;
					// Ranks add ticks per second, so the period between ticks shrinks.
					if (t.tickSeconds > 0f && fx.flameTicksPerSecondPlus != 0f)
						t.tickSeconds = 1f / (1f / t.tickSeconds + fx.flameTicksPerSecondPlus);
					t.burnSeconds += fx.flameBurnSecondsPlus;
					// Reach and the width that scales with it move together.
					if (t.reach > 0f && fx.flameReachPlus != 0f)
					{
						float reach = t.reach + fx.flameReachPlus;
						// Width keeps its ratio to reach. Example: reach 4 and width 2 with 1 more
						// reach give reach 5 and width 2.5.
						t.width *= reach / t.reach;
						t.reach = reach;
					}
					return;
				case BuildableKind.Fan:
					t.force += fx.fanForcePlus;
					t.reach += fx.fanReachPlus;
					return;
				case BuildableKind.Auto:
				{
					// Cannon damage and rate rise by the same ratio as the round's. Example: round
					// 10 and cannon 30 with 5 more damage give 15 and 45; a round damage of zero
					// leaves the cannon unchanged.
					float round = t.roundDamage + fx.autoDamagePlus;
					if (t.roundDamage > 0f)
						t.cannonDamage *= round / t.roundDamage;
					t.roundDamage = round;
					float emit = t.emitRate + fx.autoRatePlus;
					if (t.emitRate > 0f)
						t.cannonRate *= emit / t.emitRate;
					t.emitRate = emit;
					t.reach += fx.autoReachPlus;
					// Penetration is limited to the reach already raised above.
					t.penetration = Mathf.Min(t.reach, t.penetration + fx.autoPiercePlus);
					t.cannonRadius += fx.cannonSizePlus;
					return;
				}
				case BuildableKind.Laser:
				{
					float bolt = Buildable.BoltDamage(t.dps, t.emitRate) + fx.laserDamagePlus;
					t.emitRate = Mathf.Min(2.5f, t.emitRate + fx.laserRatePlus);
					t.dps = bolt * t.emitRate;
					t.reach += fx.laserReachPlus;
					// A bolt length of zero or less starts from 10 before length ranks are added.
					t.boltLength = (t.boltLength > 0f ? t.boltLength : 10f) + fx.laserLengthPlus;
					return;
				}
				case BuildableKind.Tesla:
					t.dps += fx.teslaDamagePlus;
					t.emitRate += fx.teslaRatePlus;
					t.radius += fx.teslaRangePlus;
					t.hitRadius += fx.teslaAreaPlus;
					return;
				case BuildableKind.Mortar:
					t.blastDamage += fx.mortarDamagePlus;
					t.reach += fx.mortarReachPlus;
					t.emitRate += fx.mortarRatePlus;
					t.blastRadius += fx.mortarRadiusPlus;
					return;
				case BuildableKind.BlackHole:
				{
					t.tickDamage += fx.blackHoleDamagePlus;
					if (t.tickSeconds > 0f && fx.blackHoleTicksPlus != 0f)
						t.tickSeconds = 1f / (1f / t.tickSeconds + fx.blackHoleTicksPlus);
					float r0 = t.radius;
					t.radius += fx.blackHoleRangePlus;
					if (r0 > 0f)
						t.coreRadius = Mathf.Max(t.coreRadius, Mathf.Min(t.coreRadius * t.radius / r0, 2f));
					return;
				}
				default:
					return;
			}
		}

		/// <summary>
		/// fx is a struct passed by value, so clearing the flags changes only this call's copy and
		/// not the caller's totals.
		/// </summary>
		public static AbilityDefinition ClonePlainAbility(AbilityDefinition def, SkillEffects fx)
		{
			// The ability with its ranks but without the meteor, storm or ball upgrades.
			fx.fireballMeteor = false;
			fx.lightningStorm = false;
			fx.lightningBall = false;
			return CloneAbility(def, fx);
		}

		// Instantiate an ability def with skill effects applied, for any ability.
		public static AbilityDefinition CloneAbility(AbilityDefinition def, SkillEffects fx)
		{
			AbilityDefinition r = Object.Instantiate(def);
			// The multiplier applies to the definition's cooldown first; the meteor, storm and
			// ball branches then replace the cooldown with a fixed base times the same multiplier.
			r.cooldownSeconds *= fx.abilityCooldownMult;
			switch (r.kind)
			{
				case AbilityKind.Fireball:
					r.radius += fx.fireballRadiusPlus;
					r.damage += fx.fireballDamagePlus;
					if (fx.fireballMeteor)
					{
						// Meteor scales the figures after flat ranks. Example: radius 2 plus 1
						// from ranks becomes 7.5.
						r.radius *= 2.5f;
						r.damage *= 4f;
						r.impulse *= 2f;
						r.cooldownSeconds = 60f * fx.abilityCooldownMult;
						r.iconKey = "ui.icon.meteor";
						r.meteor = true;
					}
					break;
				case AbilityKind.Lightning:
					r.damage += fx.lightningDamagePlus;
					r.radius += fx.lightningRadiusPlus;
					r.chainLinks = fx.lightningHops;
					r.ticks += fx.lightningTicksPlus;
					// Storm is checked first, so when both storm and ball are set only the storm
					// applies.
					if (fx.lightningStorm)
					{
						r.cloud = true;
						r.cooldownSeconds = 20f * fx.abilityCooldownMult;
						r.iconKey = "ui.icon.storm";
					}
					else if (fx.lightningBall)
					{
						r.ball = true;
						r.cooldownSeconds = 20f * fx.abilityCooldownMult;
						r.iconKey = "ui.icon.ball";
					}
					break;
				case AbilityKind.Reverse:
					// Duration is replaced by the total, not added to, and chainLinks above is set
					// the same way from lightningHops.
					r.durationSeconds = fx.reverseSeconds;
					r.gravityScale += fx.reverseStrengthPlus;
					break;
				case AbilityKind.TidalWall:
					r.length += fx.frostWallLengthPlus;
					// Glacier doubles the lifetime, ranks included.
					r.lifetime = (r.lifetime + fx.frostWallLifetimePlus) * (fx.glacier ? 2f : 1f);
					// Thickness ranks are halved because the definition stores half the wall's
					// width.
					r.halfWidth += fx.frostWallThicknessPlus * 0.5f;
					break;
			}
			return r;
		}

		public static SpecRanks SpecRanksOf(SkillEffects fx)
		{
			SpecRanks r = SpecRanks.Bare;
			// Each spec figure is its bare value plus the rank total, held at a floor or inside a
			// range, so negative totals cannot drop pellets, splits, shells or bomblets below one.
			r.shotgunPellets = Mathf.Max(1, r.shotgunPellets + fx.shotgunPelletsPlus);
			r.wildfireJumps = Mathf.Clamp(r.wildfireJumps + fx.wildfireJumpsPlus, 0, 15);
			r.napalmSeconds = Mathf.Max(0f, r.napalmSeconds + fx.napalmSecondsPlus);
			r.slipstreamSeconds = Mathf.Max(0f, r.slipstreamSeconds + fx.slipstreamSecondsPlus);
			r.forkSplits = Mathf.Max(1, r.forkSplits + fx.forkSplitsPlus);
			r.surgeFar = Mathf.Clamp01(r.surgeFar + fx.surgeFarPlus);
			r.barrageShells = Mathf.Clamp(r.barrageShells + fx.barrageShellsPlus, 1, 8);
			r.clusterBomblets = Mathf.Max(1, r.clusterBomblets + fx.clusterBombletsPlus);
			r.prismBolts = Mathf.Clamp(r.prismBolts + fx.prismBoltsPlus, 0, 7);
			r.overloadRamp = Mathf.Max(1f, r.overloadRamp + fx.overloadRampPlus);
			r.horizonScale = Mathf.Max(1f, r.horizonScale + fx.horizonSizePlus);
			// A rank makes the climb cheaper, never free.
			r.supernovaFuel = Mathf.Max(1, r.supernovaFuel - fx.supernovaRequirementMinus);
			return r;
		}
	}
}
