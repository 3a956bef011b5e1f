/*
 * Lets the player pick a direction around the caster. Selection caches the caster's cardinal
 * neighbour cells that exist. It then returns a preview facing left or right, chosen from the
 * caster's animator, so the ability draws its shape before any input. Hovering or clicking any
 * cell, not only a neighbour, turns the offset from the caster into a facing through
 * AbilityShapeResolver.NormalizeCardinal, and the anchor is always the caster's cell. A zero
 * facing, such as from the caster's own cell, gives no result.
 */
using System.Collections.Generic;
using TacticsGame.Animation;
using TacticsGame.Abilities.Shapes;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Extensions;
using TurnBasedStrategyFramework.Unity.Units;
using UnityEngine;

namespace TacticsGame.Abilities.Targeting
{
    /// <summary>
    /// Direction-pick handler. Caster's cardinal neighbours are highlighted; the
    /// anchor stays at the caster's cell and the clicked cell determines the facing
    /// direction, snapped to a cardinal. The initial preview faces the caster's
    /// animator facing direction; falls back to (+1,0).
    /// </summary>
    public class DirectionPickHandler : ITargetingHandler
    {
        /// <summary>
        /// Used only for highlighting; hover and click also accept cells outside this list.
        /// </summary>
        private readonly List<ICell> _directionCells = new List<ICell>();
        /// <summary>
        /// Order of the neighbour scan in CacheDirectionCells.
        /// </summary>
        private static readonly Vector2Int[] Cardinals = new[]
        {
            Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right
        };

        public TargetingResult OnAbilitySelected(NetworkUnit caster, AbilityData data)
        {
            _directionCells.Clear();
            CacheDirectionCells(caster);
            var animator = caster.transform.GetComponentInChildren<UnitAnimator>();
            // Left only when an animator is found and reports not facing right; otherwise right,
            // including when there is no animator.
            Vector2Int defaultFacing = (animator != null && !animator.IsFacingRight)
                ? Vector2Int.left
                : Vector2Int.right;
            return TargetingResult.Preview(caster.CellPosition, defaultFacing);
        }

        public void Display(NetworkUnit caster, AbilityData data, TacticsCellManager tcm, UnityCellManager cm)
        {
            if (tcm != null && _directionCells.Count > 0)
                tcm.MarkAsAttackRange(_directionCells, 0.8f);
        }

        public TargetingResult OnCellHighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            Vector2Int facing = ComputeFacing(cell, caster);
            // A zero facing returns None, which leaves the previous preview in place until the
            // cell is dehighlighted.
            if (facing == Vector2Int.zero)
                return TargetingResult.None;
            return TargetingResult.Preview(caster.CellPosition, facing);
        }

        public TargetingResult OnCellDehighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            return TargetingResult.None;
        }

        public TargetingResult OnCellClicked(ICell cell, NetworkUnit caster, AbilityData data)
        {
            Vector2Int facing = ComputeFacing(cell, caster);
            if (facing == Vector2Int.zero)
                return TargetingResult.None;
            return TargetingResult.Confirmed(caster.CellPosition, facing);
        }

        public TargetingResult OnUnitClicked(IUnit unit, NetworkUnit caster, AbilityData data)
        {
            // Clicking a unit picks the direction to it — compute facing as the
            // unit's cell relative to the caster's, clamped to cardinal.
            var unitNet = (unit as Unit)?.GetComponent<NetworkUnit>();
            // Uses the unit's CellPosition directly; the click is rejected only when
            // NormalizeCardinal returns zero.
            if (unitNet == null) return TargetingResult.None;
            var unitCell = unitNet.CellPosition;
            var rel = unitCell - caster.CellPosition;
            var facing = AbilityShapeResolver.NormalizeCardinal(rel);
            if (facing == Vector2Int.zero) return TargetingResult.None;
            return TargetingResult.Confirmed(caster.CellPosition, facing);
        }

        public void CleanUp(TacticsCellManager tcm, UnityCellManager cm)
        {
            // Unmarks before clearing; the list is rebuilt on the next selection.
            if (_directionCells.Count > 0 && tcm != null)
                tcm.UnMarkAttackRange(_directionCells);
            _directionCells.Clear();
        }

        private Vector2Int ComputeFacing(ICell cell, NetworkUnit caster)
        {
            var clickCell = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            Vector2Int rel = clickCell - caster.CellPosition;
            // The caster's own cell has no direction, so it is rejected here before normalizing.
            if (rel == Vector2Int.zero) return Vector2Int.zero;
            return AbilityShapeResolver.NormalizeCardinal(rel);
        }

        private void CacheDirectionCells(NetworkUnit caster)
        {
            var cm = caster.CellManager;
            if (cm == null)
                return;
            // Example: a caster at (4,4) checks (4,5), (4,3), (3,4) and (5,4), keeping those that
            // exist in the grid.
            Vector2Int casterPos = caster.CellPosition;
            foreach (var d in Cardinals)
            {
                var p = casterPos + d;
                var cell = cm.GetCellAt(new Vector2IntImpl(p.x, p.y));
                if (cell != null)
                    _directionCells.Add(cell);
            }
        }
    }
}
