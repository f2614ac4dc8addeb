using UnityEngine;

namespace WaterTD.Abilities
{
    //player-facing casting state. A regenerating charge is spent immediately, while the recovery
    //countdown starts after the cast resolves.
    public class AbilityRuntime
    {
        public AbilityDefinition Definition { get; }
        // The most the ability banks at once; charges accrue one at a time
        // while it is below that.
        public int MaxCharges { get; }
        public int Charges { get; private set; }   // this ability may be cast now if > 0
        public float CooldownRemaining { get; private set; }   // seconds until the next charge
        public bool Ready => Charges > 0;

        // The recovery bar's value: the share of the cooldown still to run,
        // 0 when nothing is pending.
        public float Cooldown01 => Definition.cooldownSeconds <= 0f ||
                                   (Charges > 0 && CooldownRemaining <= 0f) ? 0f
                : Mathf.Clamp01(CooldownRemaining / Definition.cooldownSeconds);

        public AbilityRuntime(AbilityDefinition definition, int charges = 1)
        {
            Definition = definition;
            // Zero or negative counts still give one charge.
            MaxCharges = Mathf.Max(1, charges);
            Charges = MaxCharges;
        }

        public void Tick(float dt)
        {
            if (CooldownRemaining <= 0f) return;
            CooldownRemaining = Mathf.Max(0f, CooldownRemaining - dt);
            if (CooldownRemaining > 0f) return;
            Charges = Mathf.Min(MaxCharges, Charges + 1);
            // Restart only while still short of max, so each full cooldown yields one charge; max
            // 3, cooldown 5s: at 1 charge, 5s gives 2 and restarts, 10s gives 3 and stops.
            if (Charges < MaxCharges) CooldownRemaining = Definition.cooldownSeconds;
        }
        // Persistent tower spells spend a charge and start recovery when their duration ends.
        public bool TryCast(bool deferCooldown = false)
        {
            if (!Ready) return false;
            Charges--;
            // With no cooldown, the spent charge is refunded at once, so the ability is never
            // exhausted.
            if (Definition.cooldownSeconds <= 0f) { Charges = MaxCharges; return true; }
            // Deferred casts get no countdown until StartCooldown is called.
            if (!deferCooldown) StartCooldown();
            return true;
        }
        public void StartCooldown()
        {
            if (Definition.cooldownSeconds <= 0f || Charges >= MaxCharges) return;
            // A running timer is kept, so casting mid-recovery doesn't reset progress.
            if (CooldownRemaining <= 0f) CooldownRemaining = Definition.cooldownSeconds;
        }
    }

    // A timed effect: begins on cast, ticks down, and reports whether it is still
    // in force. No per-droplet lists — it is global for the round.
    public class TimedEffect
    {
        private float remaining;
        public bool Active => remaining > 0f;
        public void Begin(float duration) => remaining = Mathf.Max(0f, duration);
        /// <summary>
        /// Negative dt is ignored, so remaining never grows.
        /// </summary>
        public void Tick(float dt) => remaining = Mathf.Max(0f, remaining - Mathf.Max(0f, dt));
        public TimedEffect() { }
    }
}
