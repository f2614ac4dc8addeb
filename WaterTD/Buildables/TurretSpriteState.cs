using UnityEngine;
using UnityEngine.Scripting;
using WaterTD.ArtPipeline;
using WaterTD.Fluid;

namespace WaterTD.Buildables
{
    /// <summary>Every decision that varies the sheet a mount draws — which animation, which
      /// frame — as pure functions, none of which touch a SpriteRenderer.</summary>
    public static class TurretSpriteState
    {
        public const int ArtTier = 0;

        public const float BlackHoleFps = 12f;

        // The fastest a firing sheet plays across a weapon's shot interval.
        public const float FiringFpsCap = 30f;

        // A mount returns to idle once this many shot intervals pass without a shot.
        public const float IdleAfterIntervals = 1.5f;

        // Forces every mount into its firing animation.
        public static bool ForceFiring;

        /// <summary>
        /// Statics survive between play sessions when domain reload is off, so the force flag is
        /// cleared each time the runtime subsystems register.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForceFiring() => ForceFiring = false;

        public static int ArtVariant(BuildableKind kind) => ArtTier;

        // Firing while firing is enabled or forced, idle otherwise.
        public static string Anim(BuildableKind kind, bool waterContact)
        {
            // The force flag wins over the system-wide switch. The kind and water contact do not
            // change the result.
            if (ForceFiring) return "firing";
            return BuildableSystem.FiringEnabled ? "firing" : "idle";
        }

        // Only the kinds that aim rotate.
        public static bool Rotates(BuildableKind kind) => BuildRules.Aims(kind);

        // A black hole plays at its own rate; every other sheet at the firing or the idle rate.
        public static float Fps(BuildableKind kind, string anim) => kind switch
        {
            BuildableKind.BlackHole => BlackHoleFps,
            _ => anim == "firing" ? 10f : 4f,
        };

        /// <summary>The frame a shot-driven mount shows, and the animation it shows played over,
          /// read off the weapon's own last-shot clock.
          /// <para>
          /// The firing sheet plays once across the shot interval, capped at
          /// <see cref="FiringFpsCap"/>; when too few frames fit under the cap it loops on the capped
          /// clock instead. Once <see cref="IdleAfterIntervals"/> intervals pass without a shot the
          /// idle sheet loops.
          /// </para></summary>
        public static (string anim, int frame) ShotFrame(
            float now, float lastShot, float interval,
            int firingFrames, int idleFrames, float idleFps = 4f, float idlePhase = 0f,
            int offset = 0)
        {
            // Floors the interval so the divisions below stay finite when a weapon reports zero.
            interval = Mathf.Max(1E-4f, interval);
            float age = now - lastShot;
            // A negative last-shot time means no shot yet, and a negative age means a clock that
            // ran back. Both show idle, as does a shot older than 1.5 intervals (0.75 s at a 0.5 s
            // interval).
            if (lastShot < 0f || age < 0f || age > IdleAfterIntervals * interval)
                return ("idle", idleFrames > 0 ? Wrap((int)(now * idleFps + idlePhase), idleFrames) : 0);
            if (firingFrames <= 0) return ("firing", 0);
            // Example: 12 frames over a 0.2 s interval would play at 60 fps, so only floor(0.2 ×
            // 30) = 6 frame steps are taken.
            int n = firingFrames / interval > FiringFpsCap
                ? Mathf.Min(firingFrames, Mathf.FloorToInt(interval * FiringFpsCap))
                : firingFrames;
            // At a 0.05 s interval only one step fits under the cap, so a multi-frame sheet loops
            // at 30 fps instead of freezing on one frame.
            if (n < 2 && firingFrames > 1)
                return ("firing", Wrap((int)(now * FiringFpsCap + idlePhase), firingFrames));
            // Clamped to the last step so the sheet holds its final frame between one interval and
            // the idle cutoff.
            int clock = Mathf.Min(Mathf.FloorToInt(age / interval * n), n - 1);
            // Spreads the n steps over the whole sheet: 6 steps on 12 frames show 0, 2, 4, 7, 9,
            // 11.
            int progress = n == firingFrames
                ? clock
                : Mathf.RoundToInt(clock * (firingFrames - 1f) / (n - 1));
            return ("firing", Wrap(progress + offset, firingFrames));
        }

        /// <summary>
        /// A modulo that stays in 0..n-1 even for negative i; n must be positive.
        /// </summary>
        static int Wrap(int i, int n) => ((i % n) + n) % n;

        // The frame offset that lines each kind's firing sheet up with its shot.
        public static int ShotFrameOffset(BuildableKind kind) => kind switch
        {
            BuildableKind.Auto => 0,
            BuildableKind.Laser => 0,
            BuildableKind.Tesla => 0,
            _ => 0,
        };

        // The weapon's last-shot time and interval, or false where the mount has no such clock.
        public static bool ShotClock(Buildable b, out float lastShot, out float interval)
        {
            lastShot = -1f;
            interval = 1f;
            if (b == null || b.Definition == null) return false;
            switch (b.Definition.kind)
            {
                case BuildableKind.Auto:
                    lastShot = b.RoundShotTime;
                    interval = b.RoundInterval;
                    return true;
                case BuildableKind.Laser:
                    // A laser in beam mode has no per-shot clock.
                    if (b.LaserBeamMode) return false;
                    lastShot = b.LaserShotTime;
                    // The 0.01 floor on the emit rate caps the interval at 100 s.
                    interval = 1f / Mathf.Max(1E-2f, b.Stats.emitRate);
                    return true;
                case BuildableKind.Tesla:
                    lastShot = b.TeslaShotTime;
                    interval = 1f / Mathf.Max(1E-2f, b.EffectiveStats.emitRate);
                    return true;
                default:
                    return false;
            }
        }

        public const float RecoilSeconds = 0.8f;     // the tube's beat back to rest, after which it holds its idle pose

        public static string MortarAnim(float sinceShot)
        {
            if (ForceFiring) return "firing";
            // A negative time since the shot shows idle.
            return sinceShot >= 0f && sinceShot < RecoilSeconds ? "firing" : "idle";
        }

        /// <summary>The mortar's recoil frame, advancing ten frames a second from the shot and
          /// holding on the last.</summary>
        public static int RecoilFrame(float sinceShot, int frames)
            => Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0f, sinceShot) * 10f), 0, Mathf.Max(0, frames - 1));

        /// <summary>The sheet a mount draws: the spec's own sheet where a spec is picked and has
          /// art, the kind's own otherwise.</summary>
        public static (string sheet, int tier) Sheet(string kindKey, int artTier, SpecKind spec,
            bool hasSpecArt)
        {
            // Only a spec with its own art changes the key, to kindKey_ArtName. The tier is kept
            // only where the kind has more than one sheet.
            if (spec != SpecKind.None && hasSpecArt)
                return (kindKey + "_" + Specs.ArtName(spec), SpecTier(kindKey, artTier));
            return (kindKey, artTier);
        }

        // The art tier only counts for a kind with more than one sheet.
        public static int SpecTier(string kindKey, int artTier)
            => SpriteKeys.SheetsFor(kindKey) > 1 ? artTier : 0;
    }
}
