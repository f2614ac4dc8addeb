/*
 * Holds a run's skill totals as one value: "Plus" fields add to a base figure, "Mult" fields scale
 * it, flags switch upgrades on, and bit masks record which turrets, abilities and specs are open.
 * Neutral supplies the starting values that FreshSave and DevDefaults build on, and SkillStats
 * reads a copy to derive per-run figures. Build caps per kind come from a packed field written by
 * AddKindCap and read by KindCap together with the unlock mask and turretCapPlus.
 */
using UnityEngine;
using WaterTD.Abilities;
using WaterTD.Buildables;

namespace WaterTD.Game
{
	/// Totals from unlocked skill points. Start at identity.
	public struct SkillEffects
	{
		public const int KindCapMax = 10;
		public const int VolumeKindCapMax = 13;
		public const int BlackHoleCapMax = 4;
		public const float ArmourFloor = 0.5f;
		public const float CooldownFloor = 0.5f;

		public float basicPointMult;
		public float basicPointFlat;
		public uint kindCapPacked;   // 4 bits per buildable kind, value = ranks taken on that line
		public bool uncapped;
		public bool fastForward;     // dev only

		public float baseDamageMult;
		public float bonusBaseHp;
		public float autoDamagePlus;
		public float autoRatePlus;
		public float autoReachPlus;
		public float autoPiercePlus;
		public float cannonSizePlus;
		public int shotgunPelletsPlus;
		public float flameTickDamagePlus;
		public float flameTicksPerSecondPlus;
		public float flameBurnSecondsPlus;
		public float flameReachPlus;
		public int wildfireJumpsPlus;
		public float napalmSecondsPlus;
		public float fanForcePlus;
		public float fanReachPlus;
		public float slipstreamSecondsPlus;
		public bool wallUnlocked;
		public int wallStamps;
		public float wallDurabilityMult;
		public float wallRadiusPlus;
		public float laserDamagePlus;
		public float laserRatePlus;
		public float laserReachPlus;
		public float laserLengthPlus;
		public int prismBoltsPlus;
		public float overloadRampPlus;
		public float teslaDamagePlus;
		public float teslaRatePlus;
		public float teslaRangePlus;
		public float teslaAreaPlus;
		public int teslaExtraBounces;
		public int forkSplitsPlus;
		public float surgeFarPlus;
		public float mortarDamagePlus;
		public float mortarRatePlus;
		public float mortarReachPlus;
		public float mortarRadiusPlus;
		public int barrageShellsPlus;
		public int clusterBombletsPlus;
		public float blackHoleDamagePlus;
		public float blackHoleTicksPlus;
		public float blackHoleRangePlus;
		public float horizonSizePlus;
		public int supernovaRequirementMinus;
		public float turretDamageMult;
		public float turretRangeMult;
		public float turretRateMult;
		public int turretCapPlus;
		public float baseHpMult;
		public float abilityCooldownMult;
		public float fireballDamagePlus;
		public float fireballRadiusPlus;
		public int fireballCharges;
		public bool fireballMeteor;
		public float frostWallThicknessPlus;
		public float frostWallLifetimePlus;
		public float frostWallLengthPlus;
		public bool glacier;
		public float lightningDamagePlus;
		public float lightningRadiusPlus;
		public int lightningHops;
		public int lightningTicksPlus;
		public bool lightningStorm;
		public bool lightningBall;
		public float reverseSeconds;
		public float reverseStrengthPlus;
		public bool undertow;
		public uint turretsUnlocked;     // bit per BuildableKind
		public uint abilitiesUnlocked;   // bit per AbilityKind
		public ulong specsUnlocked;      // bit per SpecKind

		public bool TurretUnlocked(BuildableKind k)
		{
			// Bit k of the mask stands for kind k, the same bit UnlockTurret sets; KindCap returns
			// 0 for any kind whose bit is clear.
			return (turretsUnlocked & (1u << (int)k)) != 0;
		}

		public bool AbilityUnlocked(AbilityKind k)
		{
			return (abilitiesUnlocked & (1u << (int)k)) != 0;
		}

		public bool SpecUnlocked(SpecKind s)
		{
			return (specsUnlocked & Specs.Bit(s)) != 0ul;
		}

		public void UnlockTurret(BuildableKind k)
		{
			turretsUnlocked |= 1u << (int)k;
		}

		public void AddKindCap(BuildableKind k, int ranks)
		{
			// Reads the kind's 4-bit field, adds ranks, saturates at 15, then clears and rewrites
			// only that field so neighbouring kinds keep their ranks. Example: kind index 2 gives
			// shift 8; a stored 3 plus 2 ranks stores 5, and a stored 14 plus 3 stores 15.
			int shift = 4 * (int)k;
			uint have = (kindCapPacked >> shift) & 15u;
			uint raised = (uint)Mathf.Min(15, (int)have + ranks);
			kindCapPacked = (kindCapPacked & ~(15u << shift)) | (raised << shift);
		}

		public int KindCap(BuildableKind k)
		{
			if (uncapped)
				return int.MaxValue;
			if (!TurretUnlocked(k))
				return 0;
			// The cap is one plus the ranks taken, so an unlocked kind with no ranks allows one.
			int c = 1 + (int)((kindCapPacked >> (4 * (int)k)) & 15u);
			if (turretCapPlus > 0 && k != BuildableKind.BlackHole)
			{
				int raised = c + turretCapPlus;
				// Extra caps for Laser and Tesla stop at VolumeKindCapMax but never lower a cap
				// that ranks have already reached. Example: 10 ranks give 11, plus 4 is 15,
				// limited to 13; with 14 ranks c is 15 and stays 15. Black holes get no extra cap.
				c = k == BuildableKind.Laser || k == BuildableKind.Tesla
					? Mathf.Max(c, Mathf.Min(raised, VolumeKindCapMax))
					: raised;
			}
			return c;
		}

		public float BaseHp(float bare)
		{
			// Bonus HP is added before the multiplier, and a multiplier of zero or less counts as
			// 1. Example: bare 100, bonus 20 and multiplier 1.5 give 180.
			return (bare + bonusBaseHp) * (baseHpMult > 0f ? baseHpMult : 1f);
		}

		public void UnlockAbility(AbilityKind k)
		{
			abilitiesUnlocked |= 1u << (int)k;
		}

		public void UnlockSpec(SpecKind s)
		{
			specsUnlocked |= Specs.Bit(s);
		}

		/// <summary>
		/// Changes only the unlock fields of this instance and keeps the other totals; unlike
		/// DevDefaults it leaves fastForward as it is.
		/// </summary>
		public void OpenEverything()
		{
			// A calibration build: everything usable, all day, spend nothing.
			uncapped = true;
			wallUnlocked = true;
			wallStamps = 1073741823;
			turretsUnlocked = uint.MaxValue;
			abilitiesUnlocked = uint.MaxValue;
			specsUnlocked = Specs.All;
		}

		private static SkillEffects Neutral
		{
			get
			{
				// Multipliers start at 1 so an untouched total leaves stats unchanged, which a
				// default struct's zeros would not. lightningHops and reverseSeconds are base
				// values because CloneAbility assigns them outright.
				return new SkillEffects
				{
					basicPointMult = 1f,
					baseDamageMult = 1f,
					wallDurabilityMult = 1f,
					abilityCooldownMult = 1f,
					fireballCharges = 1,
					lightningHops = 5,
					reverseSeconds = 4f,
					turretDamageMult = 1f,
					turretRangeMult = 1f,
					turretRateMult = 1f,
					baseHpMult = 1f,
				};
			}
		}

		public static SkillEffects DevDefaults
		{
			get
			{
				// Everything open and uncapped, with fast forward on.
				SkillEffects e = Neutral;
				e.uncapped = true;
				e.fastForward = true;
				e.wallUnlocked = true;
				e.wallStamps = 1073741823;
				e.turretsUnlocked = uint.MaxValue;
				e.abilitiesUnlocked = uint.MaxValue;
				e.specsUnlocked = Specs.All;
				return e;
			}
		}

		public static SkillEffects FreshSave
		{
			get
			{
				// Nothing bought: just the auto turret, just the fireball.
				SkillEffects e = Neutral;
				// Only the auto turret's bit is set, so KindCap gives it 1 and every other kind 0
				// until it is unlocked.
				e.UnlockTurret(BuildableKind.Auto);
				e.UnlockAbility(AbilityKind.Fireball);
				return e;
			}
		}
	}
}
