/*
 * Targeting for abilities aimed at a single unit. OnAbilitySelected caches three sets from the
 * caster's current state: in-range cells that can be hit, in-range cells blocked by walls or
 * missing line of sight, and units that pass the self, ally and enemy filters while standing in
 * range. Display paints those sets and marks the units. Hovering over a valid unit's cell returns
 * a preview, and clicking that cell or the unit returns a confirmation with the target position,
 * its offset from the caster and, on confirm, the netId. CleanUp reverses every mark and empties
 * the sets.
 */
using System.Collections.Generic;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TacticsGame.VFX;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Unity.Cells;
using UnityEngine;

namespace TacticsGame.Abilities.Targeting
{
    /// <summary>
    /// Targeting handler for units. Displays selectable units and range cells,
    /// captures unit/cell clicks, returns TargetingResult for server execution, and cleans up highlights on exit.
    /// </summary>
    public class UnitTargetingHandler : ITargetingHandler
    {
        /// <summary>
        /// Holds framework Unit components, matched both against clicked units and against units
        /// found under clicked or hovered cells.
        /// </summary>
        private readonly HashSet<TurnBasedStrategyFramework.Unity.Units.Unit> _validTargets = new();
        private readonly HashSet<ICell> _rangeCells = new();
        /// <summary>
        /// In-range cells that fail the wall or line-of-sight test, shown apart from _rangeCells;
        /// no cell lands in both sets.
        /// </summary>
        private readonly HashSet<ICell> _blockedCells = new();

        /// <summary>
        /// Only rebuilds the caches and does not unmark an earlier display.
        /// </summary>
        public TargetingResult OnAbilitySelected(NetworkUnit caster, AbilityData data)
        {
            _validTargets.Clear();
            _rangeCells.Clear();
            _blockedCells.Clear();
            CacheValidTargets(caster, data);
            return TargetingResult.None;
        }

        public void Display(NetworkUnit caster, AbilityData data, TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_rangeCells.Count > 0 && tcm != null)
            {
                tcm.MarkAsAttackRange(_rangeCells, 0.8f);
            }
            if (_blockedCells.Count > 0 && tcm != null)
            {
                tcm.MarkAsBlockedRange(_blockedCells);
            }
            foreach (var unit in _validTargets)
            {
                unit.MarkAsTargetable();
            }
        }

        public TargetingResult OnCellHighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            var pos = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            var target = caster.GridContext?.UnitLookup?.GetUnitAt(pos);
            if (target?.Unit != null && _validTargets.Contains(target.Unit))
            {
                // The direction is the raw offset, not normalized: a caster at (2,2) and a target
                // at (5,3) give (3,1).
                var dir = pos - caster.CellPosition;
                return TargetingResult.Preview(pos, dir);
            }
            return TargetingResult.None;
        }

        public TargetingResult OnCellDehighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            return TargetingResult.None;
        }

        public TargetingResult OnCellClicked(ICell cell, NetworkUnit caster, AbilityData data)
        {
            var pos = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            var target = caster.GridContext?.UnitLookup?.GetUnitAt(pos);
            // Same test as hovering, but this confirms with the target's netId.
            if (target?.Unit != null && _validTargets.Contains(target.Unit))
            {
                var dir = pos - caster.CellPosition;
                return TargetingResult.Confirmed(pos, dir, target.netId);
            }
            return TargetingResult.None;
        }

        public TargetingResult OnUnitClicked(IUnit unit, NetworkUnit caster, AbilityData data)
        {
            var castUnit = unit as TurnBasedStrategyFramework.Unity.Units.Unit;
            // Validity comes only from the cache built at selection; range and filters are not
            // rechecked here.
            if (castUnit == null || !_validTargets.Contains(castUnit))
                return TargetingResult.None;
            var targetNet = castUnit.GetComponent<NetworkUnit>();
            if (targetNet == null) return TargetingResult.None;
            var dir = targetNet.CellPosition - caster.CellPosition;
            return TargetingResult.Confirmed(targetNet.CellPosition, dir, targetNet.netId);
        }

        public void CleanUp(TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_rangeCells.Count > 0 && tcm != null)
            {
                tcm.UnMarkAttackRange(_rangeCells);
            }
            if (_blockedCells.Count > 0 && tcm != null)
            {
                tcm.UnMarkBlockedRange(_blockedCells);
            }
            foreach (var unit in _validTargets)
            {
                // Skips entries that now compare equal to null, such as units destroyed since
                // selection.
                if (unit != null)
                {
                    unit.UnMark();
                    // Force-restore any sprite renderer highlights applied during the
                    // targeting preview. Prevents leaked-tint artifacts.
                    SpriteRendererHighlighter.RestoreAll(unit.gameObject);
                    SpriteSwapHighlighter.RestoreAll(unit.gameObject);
                }
            }
            _validTargets.Clear();
            _rangeCells.Clear();
            _blockedCells.Clear();
        }

        private void CacheValidTargets(NetworkUnit caster, AbilityData data)
        {
            var unitLookup = caster.GridContext?.UnitLookup;
            var cm = caster.CellManager;
            if (unitLookup == null || cm == null) return;

            // The ability's range is derived from the caster's attack range through
            // GetEffectiveRange.
            int effectiveRange = data.GetEffectiveRange(caster.EffectiveAttackRange);
            var casterCell = caster.CurrentCell;
            if (casterCell == null) return;

            foreach (var cell in cm.GetCells())
            {
                int dist = casterCell.GetDistance(cell);
                // dist <= 0 keeps the caster's own cell out of both cell sets. Cells outside
                // minRange to effectiveRange go into neither set.
                if (dist <= 0 || dist > effectiveRange || dist < data.minRange) continue;

                // Wall cells count as blocked before any line-of-sight test runs.
                if (cell.MovementCost >= LineOfSightService.WALL_MOVEMENT_COST_THRESHOLD)
                {
                    _blockedCells.Add(cell);
                    continue;
                }
                // Line of sight is tested only when the ability requires it, using the caster's
                // player number and the current units.
                if (data.lineOfSight.requiresLineOfSight
                    && !LineOfSightService.HasLineOfSight(
                           casterCell, cell, data.lineOfSight, cm,
                           caster.PlayerNumber, unitLookup))
                {
                    _blockedCells.Add(cell);
                    continue;
                }
                _rangeCells.Add(cell);
            }

            // Find units in range cells that match targeting filters
            foreach (var targetNet in unitLookup.GetAllUnits())
            {
                // Dead or pending-death units are never offered, even when standing on a range
                // cell.
                if (targetNet == null || targetNet.IsPendingDeath || targetNet.Health <= 0) continue;

                bool isEnemy = targetNet.PlayerNumber != caster.PlayerNumber;
                bool isSelf = targetNet == caster;

                if (isSelf && !data.targeting.canTargetSelf) continue;
                if (!isSelf && !isEnemy && !data.targeting.canTargetAllies) continue;
                if (isEnemy && !data.targeting.canTargetEnemies) continue;

                var targetCell = targetNet.CurrentCell;
                if (targetCell == null) continue;

                int dist = casterCell.GetDistance(targetCell);
                // Self bypasses the _rangeCells test because its cell, at distance 0, is never in
                // that set. It still needs minRange of 0 or less, so minRange 1 excludes the
                // caster even with canTargetSelf set. Any other unit must stand on a range cell,
                // which rules out blocked cells.
                if (dist <= effectiveRange && dist >= data.minRange && (isSelf || _rangeCells.Contains(targetCell)))
                {
                    if (targetNet.Unit != null)
                        _validTargets.Add(targetNet.Unit);
                }
            }
        }
    }
}
