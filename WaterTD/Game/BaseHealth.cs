/*
 * Tracks base hit points, lowering them from a running total of particle hits or from direct hits,
 * both scaled by DamageMult and floored at zero.
 */
using UnityEngine;

namespace WaterTD.Game
{
    public class BaseHealth
    {
        private int lastReportedHits;

        public float Hp { get; private set; }       // current
        public float MaxHp { get; }
        public float DamagePerParticle { get; }
        /// <summary>
        /// Compared against 0.001 rather than zero, so leftover float fractions still count as
        /// dead.
        /// </summary>
        public bool Dead => Hp < 0.001f;

        public float DamageMult { get; set; } = 1f;

        public BaseHealth(float maxHp, float damagePerParticle)
        {
            MaxHp = maxHp;
            Hp = maxHp;
            DamagePerParticle = damagePerParticle;
        }

        /// <summary>
        /// Only the rise since the last total does damage: going from 10 to 13 hits with 2 damage
        /// per particle and a 1.5 multiplier removes 9. A lower total only resynchronises the
        /// baseline.
        /// </summary>
        public void ReportTotalBaseHits(int cumulativeHits)
        {
            if (cumulativeHits < lastReportedHits)
            {
                lastReportedHits = cumulativeHits;
                return;
            }

            int delta = cumulativeHits - lastReportedHits;
            if (delta <= 0) return;

            lastReportedHits = cumulativeHits;
            float damage = delta * DamagePerParticle * DamageMult;
            Hp = Mathf.Max(0, Hp - damage);
        }

        public void TakeHit(float hp)
        {
            Hp = Mathf.Max(0, Hp - hp * DamageMult);
        }
    }
}
