/*
 * Carries one composite-ability use between peers and applies it: the sender fills the fields
 * through the five-argument constructor and Serialize writes them, while the receiver builds an
 * empty instance and fills it with Deserialize. Validate checks, in order, the unit's state, the
 * turn, the ability data, its cost, the anchor range, line of sight and the target relation. On
 * success it caches the ability data and the resolved cells in two private fields. Execute reads
 * those cached fields, so it must follow a Validate call that returned true, and it stores the
 * effect results that Serialize can then write.
 */
using Mirror;
using System;
using System.Collections.Generic;
using TacticsGame.Abilities.Data;
using TacticsGame.Abilities.Effects;
using TacticsGame.Abilities.Shapes;
using TacticsGame.Abilities.Targeting;
using TacticsGame.Animation;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using UnityEngine;
using CancellationToken = System.Threading.CancellationToken;

namespace TacticsGame.Abilities
{
    public class CompositeAbilityCommand : INetworkAbilityCommand
    {
        public AbilityCommandType CommandType => AbilityCommandType.Composite;

        public string AbilityId { get; private set; }
        public Vector2Int Anchor { get; private set; }
        public Vector2Int Facing { get; private set; }
        public uint TargetNetId { get; private set; }
        public int TurnNumber { get; private set; }
        public EffectResult[] Results { get; private set; }

        /// <summary>
        /// Set by Validate and read by Execute; it stays null until Validate has found the ability.
        /// </summary>
        private AbilityData _abilityData;
        /// <summary>
        /// Cells returned by the shape resolver at the end of a successful Validate; Execute hands
        /// them to the effect executor.
        /// </summary>
        private IReadOnlyList<Vector2Int> _affectedCells;

        /// <summary>
        /// Upper bound on how many results Deserialize reads, whatever count the sender wrote.
        /// </summary>
        private const int MAX_RESULTS = 32;
        private const float MAX_DAMAGE = 999999f;
        /// <summary>
        /// Deserialize cuts a longer ability id down to this many characters.
        /// </summary>
        private const int MAX_ABILITY_ID_LENGTH = 128;

        /// <summary>
        /// Parameterless constructor needed by the registry's new() constraint; Deserialize then
        /// fills every field.
        /// </summary>
        public CompositeAbilityCommand() { }

        public CompositeAbilityCommand(string abilityId, Vector2Int anchor, Vector2Int facing, uint targetNetId, int turnNumber)
        {
            AbilityId = abilityId;
            Anchor = anchor;
            Facing = facing;
            TargetNetId = targetNetId;
            TurnNumber = turnNumber;
        }

        /// <summary>
        /// Runs before the first scene loads, so the registry can create this command for the
        /// Composite tag from startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            NetworkAbilityCommandRegistry.Register<CompositeAbilityCommand>(AbilityCommandType.Composite);
        }

        /// <summary>
        /// Field order here must match Deserialize exactly, because the reader has no field tags. A
        /// null Results array is written as a count of zero with no entries.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.WriteString(AbilityId);
            writer.WriteVector2Int(Anchor);
            writer.WriteVector2Int(Facing);
            writer.WriteUInt(TargetNetId);
            writer.WriteInt(TurnNumber);

            int count = Results?.Length ?? 0;
            writer.WriteInt(count);
            if (Results != null)
            {
                foreach (var result in Results)
                    result.Serialize(writer);
            }
        }

        /// <summary>
        /// Reads in Serialize's order and bounds the sizes that came off the wire: an id of 200
        /// characters keeps its first 128, and a result count of -3 becomes 0 while 50 becomes 32.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            AbilityId = reader.ReadString();
            if (AbilityId != null && AbilityId.Length > MAX_ABILITY_ID_LENGTH)
            {
                AbilityId = AbilityId.Substring(0, MAX_ABILITY_ID_LENGTH);
            }

            Anchor = reader.ReadVector2Int();
            Facing = reader.ReadVector2Int();
            TargetNetId = reader.ReadUInt();
            TurnNumber = reader.ReadInt();

            int count = reader.ReadInt();
            count = Mathf.Clamp(count, 0, MAX_RESULTS);
            Results = new EffectResult[count];
            for (int i = 0; i < count; i++)
            {
                Results[i] = EffectResult.Deserialize(reader);
            }
        }

        /// <summary>
        /// Returns false at the first rule that fails, logging a warning for most of them; the
        /// target-type rules return false without a log. On success the ability data and affected
        /// cells are cached for Execute.
        /// </summary>
        public bool Validate(NetworkUnit unit, GameState gameState)
        {
            // --- State ---
            if (unit.IsPendingDeath)
            {
                Debug.LogWarning("[CompositeAbilityCommand] Unit is pending death");
                return false;
            }

            if (!gameState.CanPlayerAct(unit.PlayerNumber))
            {
                Debug.LogWarning("[CompositeAbilityCommand] Not this player's turn");
                return false;
            }

            // A turn number of 0 skips this check; any other value must equal the current turn.
            if (TurnNumber != 0 && TurnNumber != gameState.TurnNumber)
            {
                Debug.LogWarning($"[CompositeAbilityCommand] Turn mismatch: {TurnNumber} vs {gameState.TurnNumber}");
                return false;
            }

            // --- Ability data lookup ---
            _abilityData = AbilityDataRegistry.Get(AbilityId);
            if (_abilityData == null)
            {
                Debug.LogWarning($"[CompositeAbilityCommand] Unknown ability: {AbilityId}");
                return false;
            }

            // --- Composite type check ---
            if (_abilityData.abilityType != AbilityType.Composite)
            {
                Debug.LogWarning($"[CompositeAbilityCommand] Ability {AbilityId} is not Composite type");
                return false;
            }

            // --- Resource/Cost ---
            if (unit.ActionPoints < _abilityData.actionPointCost)
            {
                Debug.LogWarning($"[CompositeAbilityCommand] Not enough action points");
                return false;
            }

            // --- Range ---
            Vector2Int casterPos = unit.CellPosition;
            // Manhattan distance on the grid: a caster at (2,3) and an anchor at (5,1) give 3 + 2
            // = 5.
            int distance = Mathf.Abs(casterPos.x - Anchor.x) + Mathf.Abs(casterPos.y - Anchor.y);
            int maxRange = _abilityData.GetEffectiveRange(unit.EffectiveAttackRange);

            // Self-target anchor enforcement
            if (_abilityData.targetingMode == TargetingMode.Self && Anchor != casterPos)
            {
                Debug.LogWarning($"[CompositeAbilityCommand] Self-targeting anchor must be caster position");
                return false;
            }

            // Skip range checks for GlobalEffect
            if (_abilityData.targetingMode != TargetingMode.GlobalEffect)
            {
                if (distance > maxRange)
                {
                    Debug.LogWarning($"[CompositeAbilityCommand] Anchor out of range ({distance} > {maxRange})");
                    return false;
                }

                if (distance < _abilityData.minRange)
                {
                    Debug.LogWarning($"[CompositeAbilityCommand] Anchor too close ({distance} < {_abilityData.minRange})");
                    return false;
                }
            }

            // --- Line of Sight ---
            if (_abilityData.targetingMode != TargetingMode.Self
                && _abilityData.targetingMode != TargetingMode.GlobalEffect
                && _abilityData.lineOfSight.requiresLineOfSight)
            {
                // Line of sight is checked only when both the caster's cell and the anchor cell
                // are found; if either is null, this check is passed over rather than failing.
                var originCell = unit.CurrentCell;
                var targetCell = unit.CellManager?.GetCellAt(new Vector2IntImpl(Anchor.x, Anchor.y));
                if (originCell != null && targetCell != null)
                {
                    if (!LineOfSightService.HasLineOfSight(
                            originCell, targetCell,
                            _abilityData.lineOfSight,
                            unit.CellManager,
                            unit.PlayerNumber,
                            unit.BattleContext?.UnitLookup))
                    {
                        Debug.LogWarning("[CompositeAbilityCommand] No line of sight to anchor");
                        return false;
                    }
                }
            }

            // --- Same-match guard for UnitTarget mode ---
            if (_abilityData.targetingMode == TargetingMode.UnitTarget)
            {
                // Resolves the network id to a unit in the caster's own battle; a null result ends
                // validation with false.
                var target = CrossMatchGuard.ResolveSameBattleUnit(TargetNetId, unit, "CompositeAbilityCommand");
                if (target == null) return false;

                if (target.IsPendingDeath)
                {
                    Debug.LogWarning("[CompositeAbilityCommand] Target dying");
                    return false;
                }

                // The relation comes from player numbers: a unit of another player is an enemy,
                // the caster itself is self, and any other unit of the same player is an ally.
                // Each relation needs its matching targeting flag.
                bool isEnemyTarget = target.PlayerNumber != unit.PlayerNumber;
                bool isSelfTarget = target == unit;

                // Validate specific target type check
                if (isSelfTarget && !_abilityData.targeting.canTargetSelf) return false;
                if (!isSelfTarget && !isEnemyTarget && !_abilityData.targeting.canTargetAllies) return false;
                if (isEnemyTarget && !_abilityData.targeting.canTargetEnemies) return false;
            }

            // --- Shape resolution ---
            _affectedCells = AbilityShapeResolver.Resolve(
                _abilityData.shapeData,
                Anchor,
                Facing,
                unit.CellManager);

            // Reaching this point means every rule passed and the affected cells are cached for
            // Execute.
            return true;
        }

        /// <summary>
        /// Spends the ability's action point cost and then runs the effect pipeline over the cached
        /// cells, keeping the results in Results so they can be serialized. It reads _abilityData
        /// without a null check, so it depends on an earlier successful Validate.
        /// </summary>
        public void Execute(NetworkUnit unit)
        {
            // Deduct action points
            unit.ServerDeductActionPoints(_abilityData.actionPointCost);

            // Execute multi-effect pipeline
            Results = AbilityEffectExecutor.Execute(_abilityData, _affectedCells, unit);
        }

    }
}
