/*
 * Computes combat damage. The attacker's strength or intelligence is set against the target's
 * defense or resistance, then the target's dex reduces the result through a dodge factor.
 * CalculateDamage then makes one random roll to pick the hit outcome and a variance multiplier.
 * The expected and range helpers reuse the same stat math without the roll, so their results are
 * deterministic.
 */
using UnityEngine;
using TacticsGame.Network;
using TacticsGame.Abilities.Data;
using TacticsGame.Abilities.Effects;

namespace TacticsGame.Combat
{
    public static class CombatFormulas
    {
        /// <summary>
        /// This is the dex at which dodge removes exactly half the damage: dex 25 gives 25 / (25 +
        /// 25) = 0.5.
        /// </summary>
        public const float DodgeK = 25f;

        public static float CalculateDamage(
            NetworkUnit attacker,
            NetworkUnit target,
            DamageType type,
            float abilityMult,
            out HitOutcome outcome)
        {
            float baseDamage = ComputeBaseDamage(attacker, target, type);
            int dex = target.EffectiveDex;
            // DodgeK is a float, so this is float division. Dodge rises toward 1 but never reaches
            // it; for example, dex 75 gives 0.75.
            float dodge = dex / (dex + DodgeK);
            float afterDodge = baseDamage * (1f - dodge);

            // One roll picks the outcome: below 0.01 is a fumble (1%), 0.01 to 0.13 is a strong
            // hit (12%), and anything higher is a normal hit.
            float roll = Random.value;
            if (roll < 0.01f)
            {
                outcome = HitOutcome.Fumble;
                return 0f;
            }

            float varMult;
            if (roll < 0.13f)
            {
                outcome = HitOutcome.StrongHit;
                varMult = Random.Range(1.25f, 1.40f);
            }
            else
            {
                outcome = HitOutcome.Normal;
                varMult = Random.Range(0.85f, 1.15f);
            }

            float final = afterDodge * varMult * abilityMult;
            return Mathf.Max(0f, final);
        }

        public static float CalculateDamageExpected(NetworkUnit attacker, NetworkUnit target, DamageType type)
        {
            int atkStat = type == DamageType.Physical
                ? attacker.EffectiveStrVsTarget(target)
                : attacker.EffectiveIntelligenceVsTarget(target);
            int defStat = type == DamageType.Physical
                ? target.EffectiveDef
                : target.EffectiveRes;

            return CalculateDamageExpected(atkStat, defStat, target.EffectiveDex);
        }

        public static float CalculateDamageExpected(int atkStat, int defStat, int targetDex)
        {
            int sum = atkStat + defStat;
            if (sum <= 0) return 0f;
            // This equals atk² / (atk + def). For example, atk 30 and def 10 give 30 × 0.75 =
            // 22.5. The sum guard above avoids dividing by zero.
            float baseDamage = atkStat * ((float)atkStat / sum);
            float dodge = targetDex / (targetDex + DodgeK);
            return Mathf.Max(0f, baseDamage * (1f - dodge));
        }

        public static float CalculateDamageExpected(int atkStat, int defStat, int targetDex, float targetMaxHp)
        {
            return CalculateDamageExpected(atkStat, defStat, targetDex);
        }

        public static (float min, float max) CalculateDamageRange(
            NetworkUnit attacker,
            NetworkUnit target,
            DamageType type)
        {
            int atkStat = type == DamageType.Physical
                ? attacker.EffectiveStrVsTarget(target)
                : attacker.EffectiveIntelligenceVsTarget(target);
            int defStat = type == DamageType.Physical
                ? target.EffectiveDef
                : target.EffectiveRes;

            float expected = CalculateDamageExpected(atkStat, defStat, target.EffectiveDex);
            // The bounds cover the lowest normal multiplier and the highest strong-hit multiplier.
            // This range includes neither abilityMult nor a fumble's zero.
            return (expected * 0.85f, expected * 1.40f);
        }

        private static float ComputeBaseDamage(NetworkUnit attacker, NetworkUnit target, DamageType type)
        {
            int atkStat = type == DamageType.Physical
                ? attacker.EffectiveStrVsTarget(target)
                : attacker.EffectiveIntelligenceVsTarget(target);

            int defStat = type == DamageType.Physical
                ? target.EffectiveDef
                : target.EffectiveRes;

            int sum = atkStat + defStat;
            if (sum <= 0) return 0f;

            return atkStat * ((float)atkStat / sum);
        }
    }
}
