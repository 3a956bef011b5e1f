/*
 * Applies an ability's effects to units and returns one EffectResult for each damage, death or
 * heal that was recorded. Execute gathers the targets: every live unit for a GlobalEffect,
 * otherwise the units standing on the affected cells. It passes each effect and target pair to
 * TryApplyEffect, which filters by the self, ally and enemy flags and then calls ApplyDamage or
 * ApplyHeal. Those two change health through the target's Server methods and append to one results
 * list shared by every effect of the cast, capped at MAX_RESULTS.
 */
using System.Collections.Generic;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units;
using TacticsGame.Units.Data;
using UnityEngine;

namespace TacticsGame.Abilities.Effects
{
    public static class AbilityEffectExecutor
    {
        /// <summary>
        /// Upper bound on one hit after CombatFormulas runs. Negative values clamp to 0.
        /// </summary>
        private const float MAX_DAMAGE = 999999f;
        /// <summary>
        /// Cap on the result list shared by all effects of one cast. Only an applied damage, death
        /// or heal adds an entry, so filtered-out units and zero heals don't count. Once the cap is
        /// reached, each later effect's loop breaks at once.
        /// </summary>
        private const int MAX_RESULTS = 32;

        public static EffectResult[] Execute(
            AbilityData data,
            IReadOnlyList<Vector2Int> affectedCells,
            NetworkUnit caster)
        {
            var results = new List<EffectResult>();
            // Without a unit lookup no targets can be found, so an empty array comes back before
            // any effect runs.
            var lookup = caster.GridContext?.UnitLookup;
            if (lookup == null)
            {
                Debug.LogWarning("[AbilityEffectExecutor] No UnitLookup available");
                return results.ToArray();
            }

            if (data.effects == null || data.effects.Length == 0)
                return results.ToArray();

            // Global effects ignore affectedCells and consider every unit the lookup returns.
            bool isGlobalEffect = data.targetingMode == Targeting.TargetingMode.GlobalEffect;

            foreach (var effect in data.effects)
            {
                if (isGlobalEffect)
                {
                    foreach (var target in lookup.GetAllUnits())
                    {
                        if (target == null || target.IsPendingDeath) continue;
                        if (results.Count >= MAX_RESULTS) break;
                        TryApplyEffect(effect, target, caster, data, results);
                    }
                }
                else
                {
                    // Created fresh for each effect. A unit reached through several cells, such as
                    // duplicate positions from a shape, is hit once by this effect, but each
                    // further effect can hit it again.
                    var affectedIds = new HashSet<uint>();
                    foreach (var pos in affectedCells)
                    {
                        if (results.Count >= MAX_RESULTS) break;
                        var target = lookup.GetUnitAt(pos);
                        // Add returns false for an id already seen, which skips the repeat.
                        if (target == null || target.IsPendingDeath || !affectedIds.Add(target.netId))
                            continue;
                        TryApplyEffect(effect, target, caster, data, results);
                    }
                }
            }

            return results.ToArray();
        }

        private static void TryApplyEffect(
            AbilityEffectData effect,
            NetworkUnit target,
            NetworkUnit caster,
            AbilityData data,
            List<EffectResult> results)
        {
            // Self shares the caster's PlayerNumber, so it is never an enemy, and isAlly excludes
            // self. This leaves exactly one of the three flags true for any target.
            bool isEnemy = target.PlayerNumber != caster.PlayerNumber;
            bool isSelf = target == caster;
            bool isAlly = !isEnemy && !isSelf;

            if (isSelf && !effect.affectSelf) return;
            if (isAlly && !effect.affectAllies) return;
            if (isEnemy && !effect.affectEnemies) return;

            // Effect types other than Damage and Heal do nothing and add no result.
            switch (effect.effectType)
            {
                case AbilityEffectType.Damage:
                    ApplyDamage(effect, target, caster, data, results);
                    break;
                case AbilityEffectType.Heal:
                    ApplyHeal(effect, target, data, results);
                    break;
            }
        }

        private static void ApplyDamage(
            AbilityEffectData effect, NetworkUnit target, NetworkUnit caster,
            AbilityData data, List<EffectResult> results)
        {
            float damage = Combat.CombatFormulas.CalculateDamage(caster, target, effect.damageType, effect.damageMultiplier, out Combat.HitOutcome outcome);
            damage = Mathf.Clamp(damage, 0f, MAX_DAMAGE);
            // On a fumble the computed damage is still recorded as Value with IsFumble set, but no
            // health is removed.
            if (outcome != Combat.HitOutcome.Fumble)
                target.ServerApplyDamage(damage);

            // Death is judged from health after the hit, whatever the outcome. Marking the target
            // pending death makes Execute skip it for the remaining effects of this cast.
            bool died = target.Health <= 0;
            if (died) target.ServerMarkPendingDeath(caster);

            results.Add(new EffectResult
            {
                Type = died ? EffectResultType.Death : EffectResultType.Damage,
                TargetNetId = target.netId,
                Value = damage,
                TargetDied = died,
                IsFumble = outcome == Combat.HitOutcome.Fumble,
                IsStrongHit = outcome == Combat.HitOutcome.StrongHit,
                DamageType = effect.damageType
            });

            Debug.Log($"[AbilityEffectExecutor] #{caster.netId} dealt {damage} ({outcome}) to #{target.netId}" + (died ? " (KILLED)" : ""));
        }

        private static void ApplyHeal(
            AbilityEffectData effect, NetworkUnit target,
            AbilityData data, List<EffectResult> results)
        {
            // Flat amount plus a share of MaxHealth plus the ability's own CalculateHeal. With
            // healAmount 5, MaxHealth 40 and healPercentage 0.25, the first two give 5 + 10 = 15
            // before CalculateHeal(40) is added.
            float heal = effect.healAmount + target.MaxHealth * effect.healPercentage;
            heal += data.CalculateHeal(target.MaxHealth);
            // A negative total clamps to 0, and a zero heal returns early without a result entry.
            heal = Mathf.Max(heal, 0f);
            if (heal <= 0f) return;

            target.ServerApplyHeal(heal);
            results.Add(new EffectResult { Type = EffectResultType.Heal, TargetNetId = target.netId, Value = heal });
            Debug.Log($"[AbilityEffectExecutor] Healed #{target.netId} for {heal}");
        }

    }
}
