/*
 * Serializable settings for one ability effect, read by AbilityEffectExecutor. effectType picks
 * the damage or heal branch, and the three affect flags decide which units, relative to the
 * caster, the effect reaches.
 */
using System;
using UnityEngine;

namespace TacticsGame.Abilities.Effects
{
    [Serializable]
    public class AbilityEffectData
    {
        public AbilityEffectType effectType;

        [Header("Damage")]
        public DamageType damageType;

        [Header("Heal")]
        public float healAmount;
        /// <summary>
        /// Fraction of the target's MaxHealth added to healAmount, so 0.5 on a 40-health target
        /// adds 20.
        /// </summary>
        [Range(0f, 1f)]
        public float healPercentage;

        [Header("Status")]
        [Tooltip("Duration in turns for Weakened / Slowed / Poisoned")]
        public int duration = 1;
        [Tooltip("Damage per turn for Poisoned")]
        public int poisonDamagePerTurn = 2;

        public bool affectAllies;
        public bool affectSelf;
        [Header("Target Filters")]
        public bool affectEnemies = true;

        public float damageMultiplier = 1f;
    }
}
