/*
 * Server-side attack command in which one unit attacks an enemy unit in the same battle. Validate
 * checks turn, action points, target, range and line of sight, then resolves the target and stores
 * clamped damage on the instance. Execute spends the action points, applies that damage unless the
 * hit fumbled, and marks a killed target as pending death, so Execute must follow a successful
 * Validate on the same instance. Serialize and Deserialize carry the target, turn, damage, cost
 * and outcome flags in a fixed order.
 */
using UnityEngine;
using Mirror;
using TurnBasedStrategyFramework.Common.Units;
using TacticsGame.Network;
using TacticsGame.Combat;
using TacticsGame.Abilities.Effects;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Command to attack a target unit.
    /// </summary>
    public class AttackCommand : INetworkAbilityCommand
    {
        public AbilityCommandType CommandType => AbilityCommandType.Attack;

        public uint TargetNetId { get; private set; }
        public int TurnNumber { get; private set; }

        // Calculated during validation, applied during execution
        public float Damage { get; private set; }

        public int ActionCost { get; private set; }

        // Set during execution for client feedback
        public bool TargetDied { get; private set; }
        public bool IsFumble { get; private set; }
        public bool IsStrongHit { get; private set; }

        /// <summary>
        /// Set by Validate and read by Execute with no null check, which is why Validate has to run
        /// first.
        /// </summary>
        private NetworkUnit _targetUnit;
        /// <summary>
        /// Outcome returned by CombatFormulas in Validate, kept until Execute turns it into
        /// IsFumble and IsStrongHit.
        /// </summary>
        private HitOutcome _hitOutcome;

        /// <summary>
        /// Upper bound of the damage clamp in Validate; the lower bound is 0, so a negative formula
        /// result becomes 0.
        /// </summary>
        private const float MAX_DAMAGE = 999999f;

        /// <summary>
        /// Unity runs this before the first scene loads, so the Attack command type is registered
        /// before scene objects start up.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            NetworkAbilityCommandRegistry.Register<AttackCommand>(AbilityCommandType.Attack);
        }

        public AttackCommand()
        {
            ActionCost = 1; // Default, can be customized
        }

        public AttackCommand(uint targetNetId, int turnNumber = 0)
        {
            TargetNetId = targetNetId;
            TurnNumber = turnNumber;
            ActionCost = 1;
        }

        /// <summary>
        /// Field order must match Deserialize exactly, because the reader consumes values in the
        /// order they were written: uint, int, float, int, then three bools.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.WriteUInt(TargetNetId);
            writer.WriteInt(TurnNumber);
            writer.WriteFloat(Damage); // Send damage for prediction reconciliation
            writer.WriteInt(ActionCost);
            writer.WriteBool(TargetDied);
            writer.WriteBool(IsFumble);
            writer.WriteBool(IsStrongHit);
        }

        public void Deserialize(NetworkReader reader)
        {
            TargetNetId = reader.ReadUInt();
            TurnNumber = reader.ReadInt();
            Damage = reader.ReadFloat();
            ActionCost = reader.ReadInt();
            TargetDied = reader.ReadBool();
            IsFumble = reader.ReadBool();
            IsStrongHit = reader.ReadBool();
        }

        public bool Validate(NetworkUnit unit, GameState gameState)
        {
            // Check if unit is pending death
            if (unit.IsPendingDeath)
            {
                Debug.LogWarning($"[AttackCommand] Unit is pending death, cannot act");
                return false;
            }

            // Player must have actions remaining
            if (!gameState.CanPlayerAct(unit.PlayerNumber))
            {
                Debug.LogWarning($"[AttackCommand] Not this player's turn");
                return false;
            }

            // Stale command protection
            if (TurnNumber != 0 && TurnNumber != gameState.TurnNumber)
            {
                // A TurnNumber of 0 skips this check, so only commands stamped with a turn are
                // compared; e.g. a command for turn 4 arriving during turn 5 is rejected.
                Debug.LogWarning($"[AttackCommand] Turn sequence mismatch. Command turn: {TurnNumber}, current turn: {gameState.TurnNumber}");
                return false;
            }

            // Zero or negative costs are rejected; after Deserialize the cost is whatever value
            // the sender wrote.
            if (ActionCost < 1)
            {
                Debug.LogWarning($"[AttackCommand] Invalid action cost: {ActionCost}");
                return false;
            }

            // Check action points (from unit, not GameState)
            if (unit.ActionPoints < ActionCost)
            {
                Debug.LogWarning($"[AttackCommand] Not enough action points");
                return false;
            }

            // Resolves TargetNetId through CrossMatchGuard relative to the attacker; a null result
            // ends validation with no further log here.
            _targetUnit = CrossMatchGuard.ResolveSameBattleUnit(TargetNetId, unit, "AttackCommand");
            if (_targetUnit == null)
                return false;

            if (_targetUnit.PlayerNumber == unit.PlayerNumber)
            {
                Debug.LogWarning($"[AttackCommand] Can't attack own unit");
                return false;
            }

            if (_targetUnit.IsPendingDeath)
            {
                Debug.LogWarning($"[AttackCommand] Target is already dying");
                return false;
            }

            // Check range using cell distance
            var myCell = unit.CurrentCell;
            var targetCell = _targetUnit.CurrentCell;

            if (myCell == null || targetCell == null)
            {
                Debug.LogWarning($"[AttackCommand] Missing cell reference");
                return false;
            }

            // Only distances strictly greater than the range fail; e.g. distance 3 with an
            // EffectiveAttackRange of 2 is rejected, while distance 2 passes.
            int distance = myCell.GetDistance(targetCell);
            if (distance > unit.EffectiveAttackRange)
            {
                Debug.LogWarning($"[AttackCommand] Target out of range ({distance} > {unit.EffectiveAttackRange})");
                return false;
            }

            if (!ValidateLineOfSight(unit, myCell, targetCell))
            {
                Debug.LogWarning($"[AttackCommand] No line of sight to target");
                return false;
            }

            // Damage is computed once here, as physical with a 1.0 multiplier, and the hit outcome
            // is captured for Execute; the clamp keeps it between 0 and MAX_DAMAGE before it is
            // serialized.
            Damage = Mathf.Clamp(CombatFormulas.CalculateDamage(unit, _targetUnit, DamageType.Physical, 1f, out _hitOutcome), 0f, MAX_DAMAGE);

            return true;
        }

        public void Execute(NetworkUnit unit)
        {
            // Deduct action points
            unit.ServerDeductActionPoints(ActionCost);

            // Store hit outcome for client feedback
            IsFumble = _hitOutcome == HitOutcome.Fumble;
            IsStrongHit = _hitOutcome == HitOutcome.StrongHit;

            // Apply damage to target (none on a fumble)
            if (!IsFumble)
            {
                // On a fumble, the computed Damage is still logged and serialized but is not
                // applied.
                _targetUnit.ServerApplyDamage(Damage);
            }

            // Check for kill
            TargetDied = false;
            // The death check runs whether or not damage was applied, and TargetDied is reset just
            // before so that a reused instance does not keep an earlier result.
            if (_targetUnit.Health <= 0)
            {
                TargetDied = true;
                _targetUnit.ServerMarkPendingDeath(unit);
            }

            Debug.Log($"[AttackCommand] {unit.PlayerNumber} attacked {_targetUnit.PlayerNumber} for {Damage} damage" +
                     (TargetDied ? " (KILLED)" : ""));
        }

        /// <summary>
        /// Validates line of sight from attacker to target using LineOfSightService.
        /// </summary>
        private bool ValidateLineOfSight(NetworkUnit unit, TurnBasedStrategyFramework.Common.Cells.ICell myCell, TurnBasedStrategyFramework.Common.Cells.ICell targetCell)
        {
            // The rules come from the unit's NetworkAttackAbility data; if the component or its
            // data is missing, the check falls back to LineOfSightSettings.DefaultAttack and is
            // always performed.
            var attackAbility = unit.GetComponent<NetworkAttackAbility>();
            if (attackAbility?.AbilityData == null)
            {
                // Fallback to default attack LOS settings if ability not found
                return Grid.LineOfSightService.HasLineOfSight(myCell, targetCell, LineOfSightSettings.DefaultAttack, unit.CellManager, unit.PlayerNumber, unit.BattleContext?.UnitLookup);
            }

            var settings = attackAbility.AbilityData.lineOfSight;
            // When the ability's settings turn line of sight off, the check passes at once and the
            // service is not queried.
            if (!settings.requiresLineOfSight)
                return true;

            return Grid.LineOfSightService.HasLineOfSight(myCell, targetCell, settings, unit.CellManager, unit.PlayerNumber, unit.BattleContext?.UnitLookup);
        }
    }
}
