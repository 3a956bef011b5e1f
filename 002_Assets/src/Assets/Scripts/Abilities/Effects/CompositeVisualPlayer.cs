/*
 * Plays the client-side presentation of an ability's resolved effects. It starts the caster's
 * attack animation, then waits for the unit state machine to enter its attacking state or for a
 * short fixed pause. After that it walks the EffectResult array in order, finding each target by
 * network id among the client's spawned objects. Each result is awaited, so one target's reaction
 * finishes before the next starts. Death results go through PlayDeathSequence, which frees the
 * cell, marks the unit destroyed and, on the attacker owner's client, confirms the finished
 * animation to the server.
 */
using System.Threading.Tasks;
using Mirror;
using TacticsGame.Animation;
using TacticsGame.Audio;
using TacticsGame.Network;
using TacticsGame.UI;
using TacticsGame.VFX;
using TurnBasedStrategyFramework.Unity.Units;
using UnityEngine;

namespace TacticsGame.Abilities.Effects
{
    public static class CompositeVisualPlayer
    {
        public static async Task Play(EffectResult[] results, NetworkUnit caster, NetworkAbility ability,
            Vector3? anchorWorldPos = null)
        {
            var casterAnimator = caster.transform.GetComponentInChildren<UnitAnimator>();
            var abilityData = ability.AbilityData;
            // A missing AbilityData falls back to the enum's default animation type.
            AbilityAnimationType animationType = abilityData?.animationType ?? default(AbilityAnimationType);
            // When there is no UnitAnimator or no resolved state, the plain Attack state is used.
            UnitAnimationState attackAnim = casterAnimator?.ResolveAbilityAnimation(animationType)
                                            ?? UnitAnimationState.Attack;

            // Start caster animation immediately
            if (anchorWorldPos.HasValue) casterAnimator?.FaceTowards(anchorWorldPos.Value);
            casterAnimator?.SetState(attackAnim, loop: false);

            // Tell FSM HalfMove is done
            if (anchorWorldPos.HasValue && caster.Unit != null)
            {
                // MissingReferenceException is swallowed, so a unit destroyed during the await
                // does not abort the rest of the sequence.
                try { await caster.Unit.MarkAsAttacking(anchorWorldPos.Value); } catch (MissingReferenceException) { }
            }
            else
            {
                // No FSM transition needed (e.g. counter-attack) — let animation play
                await Awaitable.WaitForSecondsAsync(0.3f);
            }

            // The check comes after the caster animation, so the caster still plays it when there
            // is nothing to show on targets.
            if (results == null || results.Length == 0) return;

            // Contact point handed to each defender; without an anchor it is the caster's own
            // position.
            Vector3 attackContactPos = anchorWorldPos ?? caster.WorldPosition;

            foreach (var result in results)
            {
                NetworkIdentity target;
                // Targets not spawned on this client are skipped without any visual.
                if (!NetworkClient.spawned.TryGetValue(result.TargetNetId, out target))
                    continue;

                var targetNetUnit = target.GetComponent<NetworkUnit>();
                if (targetNetUnit == null) continue;

                var targetPos = targetNetUnit.WorldPosition;
                var targetAnimator = targetNetUnit.transform.GetComponentInChildren<UnitAnimator>();
                var targetUnit = targetNetUnit.Unit;

                // Worked out for every result, but only the Damage and Death cases use it.
                DamagePopupType popupType = GetPopupType(result);

                switch (result.Type)
                {
                    case EffectResultType.Damage:
                        targetAnimator?.FaceTowards(caster.WorldPosition);
                        casterAnimator?.FaceTowards(targetPos);
                        targetAnimator?.SetState(UnitAnimationState.Hit, loop: false);
                        TacticsAudio.Instance?.PlaySound(SoundEffectType.AttackHit);
                        DamagePopup.Spawn(targetPos, result.Value, popupType);
                        CombatLog.Instance?.LogAttack(caster.gameObject.name, target.gameObject.name, result.Value, false);

                        // Units with a Unit wait for their defend transition; others get a fixed
                        // 0.2 s pause.
                        if (targetUnit != null)
                        {
                            try { await targetUnit.MarkAsDefending(attackContactPos); } catch (MissingReferenceException) { }
                        }
                        else
                        {
                            await Awaitable.WaitForSecondsAsync(0.2f);
                        }
                        // After the hit reaction, the target goes back to a looping Idle.
                        targetAnimator?.SetState(UnitAnimationState.Idle, loop: true);
                        break;

                    case EffectResultType.Heal:
                        DamagePopup.Spawn(targetPos, result.Value, DamagePopupType.Heal);
                        // A short pause so consecutive heal popups do not appear at once.
                        await Awaitable.WaitForSecondsAsync(0.2f);
                        break;

                    case EffectResultType.Death:
                        targetAnimator?.FaceTowards(caster.WorldPosition);
                        casterAnimator?.FaceTowards(targetPos);
                        targetAnimator?.SetState(UnitAnimationState.Hit, loop: false);
                        TacticsAudio.Instance?.PlaySound(SoundEffectType.AttackHit);
                        DamagePopup.Spawn(targetPos, result.Value, popupType);
                        CombatLog.Instance?.LogAttack(caster.gameObject.name, target.gameObject.name, result.Value, true);
                        // Awaited, so later results wait until this target's death cleanup is
                        // done.
                        await PlayDeathSequence(targetNetUnit, caster, ability);
                        break;
                }
            }
        }

        /// <summary>
        /// Checks run in priority order: a fumble with Magical damage still shows Fumble, and a
        /// strong hit beats the damage type.
        /// </summary>
        private static DamagePopupType GetPopupType(EffectResult result)
        {
            if (result.IsFumble) return DamagePopupType.Fumble;
            if (result.IsStrongHit) return DamagePopupType.StrongHit;
            if (result.DamageType == DamageType.Magical) return DamagePopupType.Magical;
            return DamagePopupType.Physical;
        }

        /// <summary>
        /// Public so a death can be played outside Play; the cell and unit are read before the
        /// animation runs.
        /// </summary>
        public static async Task PlayDeathSequence(NetworkUnit targetNetUnit, NetworkUnit attacker, NetworkAbility ability)
        {
            var targetUnit = targetNetUnit.Unit;
            var targetCellPos = targetNetUnit.CellPosition;
            var targetAnimator = targetNetUnit.transform.GetComponentInChildren<UnitAnimator>();

            // Phase 1: Death animation + sound
            if (targetAnimator != null)
            {
                // Cleanup waits for the death animation to end; with no animator it goes ahead at
                // once.
                await targetAnimator.PlayAnimationAsync(UnitAnimationState.Death);
            }
            TacticsAudio.Instance?.PlaySound(SoundEffectType.UnitDeath);

            // Phase 2: Cleanup
            ability.FreeCellAt(targetCellPos, targetUnit);
            // Raised only after the dead unit's cell has been freed.
            attacker.TriggerAbilityExecuted();

            if (targetUnit != null)
            {
                // Not awaited, so the confirmation below does not wait on destruction.
                MarkDestroyedAsync(targetUnit).Forget("CompositeVisualPlayer.MarkDestroyed");
            }

            // Phase 3: Tell server the death animation has finished
            if (attacker.isOwned && targetNetUnit != null)
            {
                // Only the client that owns the attacker sends the command; any exception from the
                // call is ignored.
                try { targetNetUnit.CmdConfirmDeathAnimation(); }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Both exceptions are caught, so a unit that is already gone does not raise through the
        /// fire-and-forget path.
        /// </summary>
        private static async Task MarkDestroyedAsync(Unit targetUnit)
        {
            try { await targetUnit.MarkAsDestroyed(); }
            catch (MissingReferenceException) { }
            catch (System.NullReferenceException) { }
        }
    }
}
