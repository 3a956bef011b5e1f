/*
 * Previews how much strength or intelligence an attacker brings against a specific target, adding
 * the bonus from the attacker's temper trait when that trait fires on low-health targets. Both
 * public methods start from the attacker's effective stat, add TargetAwareBonus, and floor the sum
 * at zero.
 */
using TacticsGame.Network;
using UnityEngine;

namespace TacticsGame.Traits
{
    public static class TemperClientPreview
    {
        public static int EffectiveStrVsTargetClientSafe(NetworkUnit attacker, NetworkUnit target)
        {
            int baseStr = attacker != null ? attacker.EffectiveStr : 0;
            int bonus = TargetAwareBonus(attacker, target, TraitStatType.Str);
            return Mathf.Max(0, baseStr + bonus);
        }

        public static int EffectiveIntelligenceVsTargetClientSafe(NetworkUnit attacker, NetworkUnit target)
        {
            int baseInt = attacker != null ? attacker.EffectiveIntelligence : 0;
            int bonus = TargetAwareBonus(attacker, target, TraitStatType.Int);
            return Mathf.Max(0, baseInt + bonus);
        }

        /// <summary>
        /// Sums every modifier for the requested stat, so repeated entries stack; e.g.
        /// TriggerParameter 0.5, target fraction 0.3 and mods Str +3, Str +2, Int -1 give +5 for
        /// Str and -1 for Int.
        /// </summary>
        private static int TargetAwareBonus(NetworkUnit attacker, NetworkUnit target, TraitStatType stat)
        {
            if (attacker == null || target == null) return 0;
            if (string.IsNullOrEmpty(attacker.TemperTraitId)) return 0;

            var temper = TraitDataRegistry.Get(attacker.TemperTraitId);
            if (temper == null) return 0;
            if (temper.Trigger != TraitTrigger.AttackingTargetBelowHpFraction) return 0;

            // The comparison is strict, so a target exactly at the threshold gets no bonus.
            if (target.CurrentHealthFraction >= temper.TriggerParameter) return 0;

            int delta = 0;
            var mods = temper.StatModifiers;
            if (mods == null) return 0;
            for (int i = 0; i < mods.Count; i++)
            {
                if (mods[i].stat == stat) delta += mods[i].delta;
            }
            return delta;
        }
    }
}
