/*
 * Targets any cell within range, whether or not it is occupied. On selection it scans every cell
 * of the caster's cell manager once. It keeps the cells whose distance from the caster lies
 * between minRange and the effective range, and splits them into valid cells and cells that fail a
 * required line-of-sight test. Display marks both sets, but hover and click respond only to valid
 * cells, reporting the cell as anchor and the raw offset from the caster as facing. A clicked unit
 * counts as a click on the cell it stands on.
 */
using System.Collections.Generic;
using TacticsGame.Animation;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Units;
using UnityEngine;

namespace TacticsGame.Abilities.Targeting
{
    /// <summary>
    /// Cell-target handler. Gates on distance + LoS only — the cell can be empty.
    /// Highlights the cells at [minRange, effectiveRange] from the caster.
    /// Anchor is set to the clicked cell.
    /// </summary>
    public class CellTargetingHandler : ITargetingHandler
    {
        /// <summary>
        /// Cells that can be previewed and confirmed.
        /// </summary>
        private readonly HashSet<ICell> _validCells = new HashSet<ICell>();
        /// <summary>
        /// Cells in range but without line of sight; they are shown but never accepted.
        /// </summary>
        private readonly HashSet<ICell> _blockedCells = new HashSet<ICell>();

        public TargetingResult OnAbilitySelected(NetworkUnit caster, AbilityData data)
        {
            // The handler is reused across selections, so both sets are emptied before the grid is
            // scanned again.
            _validCells.Clear();
            _blockedCells.Clear();
            CacheValidCells(caster, data);
            // There is no preview until the pointer reaches a valid cell.
            return TargetingResult.None;
        }

        public void Display(NetworkUnit caster, AbilityData data, TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_validCells.Count > 0 && tcm != null)
                tcm.MarkAsAttackRange(_validCells);
            if (_blockedCells.Count > 0 && tcm != null)
                tcm.MarkAsBlockedRange(_blockedCells);
        }

        public TargetingResult OnCellHighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            if (!_validCells.Contains(cell))
                return TargetingResult.None;

            var anchor = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            // Facing is the raw offset, not a unit vector: a caster at (2,3) and a cell at (5,3)
            // give facing (3,0).
            var facing = anchor - caster.CellPosition;
            return TargetingResult.Preview(anchor, facing);
        }

        public TargetingResult OnCellDehighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            return TargetingResult.None;
        }

        public TargetingResult OnCellClicked(ICell cell, NetworkUnit caster, AbilityData data)
        {
            if (!_validCells.Contains(cell))
                return TargetingResult.None;

            var anchor = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            var facing = anchor - caster.CellPosition;
            return TargetingResult.Confirmed(anchor, facing);
        }

        public TargetingResult OnUnitClicked(IUnit unit, NetworkUnit caster, AbilityData data)
        {
            // Clicking a unit targets the cell it stands on.
            var clickedNet = (unit as Unit)?.GetComponent<NetworkUnit>();
            // Units without a NetworkUnit component or without a current cell cannot be targeted.
            if (clickedNet == null) return TargetingResult.None;
            var clickedCell = clickedNet.CurrentCell;
            if (clickedCell == null) return TargetingResult.None;
            if (!_validCells.Contains(clickedCell)) return TargetingResult.None;

            var anchor = clickedNet.CellPosition;
            var facing = anchor - caster.CellPosition;
            return TargetingResult.Confirmed(anchor, facing);
        }

        public void CleanUp(TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_validCells.Count > 0 && tcm != null)
                tcm.UnMarkAttackRange(_validCells);
            if (_blockedCells.Count > 0 && tcm != null)
                tcm.UnMarkBlockedRange(_blockedCells);
            _validCells.Clear();
            _blockedCells.Clear();
        }

        private void CacheValidCells(NetworkUnit caster, AbilityData data)
        {
            var cm = caster.CellManager;
            // Without a cell manager or a caster cell both sets stay empty, so nothing is
            // highlighted and every click returns None.
            if (cm == null)
                return;
            // Range limit worked out by the ability data from the caster's current attack range.
            int effectiveRange = data.GetEffectiveRange(caster.EffectiveAttackRange);
            var casterCell = caster.CurrentCell;
            if (casterCell == null)
                return;
            foreach (var cell in cm.GetCells())
            {
                int dist = casterCell.GetDistance(cell);
                // Example: with minRange 2 and range 4, a cell at distance 1 or 5 is dropped and
                // joins neither set.
                if (dist > effectiveRange || dist < data.minRange)
                    continue;
                // Without a line-of-sight requirement every in-range cell is valid and the blocked
                // set stays empty.
                if (data.lineOfSight.requiresLineOfSight)
                {
                    if (!LineOfSightService.HasLineOfSight(
                            casterCell,
                            cell,
                            data.lineOfSight,
                            cm,
                            caster.PlayerNumber,
                            caster.GridContext?.UnitLookup))
                    {
                        _blockedCells.Add(cell);
                        continue;
                    }
                }
                _validCells.Add(cell);
            }
        }
    }
}
