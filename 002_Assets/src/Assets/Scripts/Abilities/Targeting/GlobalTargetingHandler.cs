/*
 * Targets units anywhere on the board, with no range. On selection it records the caster's
 * position and collects the cells of every living unit allowed by the first effect's self, ally
 * and enemy flags. Display marks those cells as an area preview. Hovering gives no preview.
 * Clicking the caster, its cell, a target cell or a targeted unit confirms, using the recorded
 * caster position as anchor and a fixed upward facing.
 */
using System.Collections.Generic;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Units;
using UnityEngine;

namespace TacticsGame.Abilities.Targeting
{
    /// <summary>
    /// Global handler: targets every alive unit (self, allies or enemies, depending
    /// on how AbilityData.effects[0] is configured for self/ally/enemy affection).
    /// Anchor stays at the caster.
    /// </summary>
    public class GlobalTargetingHandler : ITargetingHandler
    {
        private readonly HashSet<ICell> _targetCells = new HashSet<ICell>();
        /// <summary>
        /// Caster position captured at selection; confirmations use this value, not the caster's
        /// position at click time.
        /// </summary>
        private Vector2Int _casterPos;

        public TargetingResult OnAbilitySelected(NetworkUnit caster, AbilityData data)
        {
            _targetCells.Clear();
            _casterPos = caster.CellPosition;
            CacheTargetCells(caster, data);
            return TargetingResult.None;
        }

        public void Display(NetworkUnit caster, AbilityData data, TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_targetCells.Count > 0 && tcm != null)
                tcm.MarkAsAoEPreview(_targetCells);
        }

        public TargetingResult OnCellHighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            return TargetingResult.None;
        }

        public TargetingResult OnCellDehighlighted(ICell cell, NetworkUnit caster, AbilityData data)
        {
            return TargetingResult.None;
        }

        public TargetingResult OnCellClicked(ICell cell, NetworkUnit caster, AbilityData data)
        {
            // Clicking the caster's cell or any target cell confirms.
            var clickCell = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            // The caster's cell confirms even when the filter left the caster out of the target
            // set.
            if (clickCell == _casterPos || _targetCells.Contains(cell))
                return TargetingResult.Confirmed(_casterPos, Vector2Int.up);
            return TargetingResult.None;
        }

        public TargetingResult OnUnitClicked(IUnit unit, NetworkUnit caster, AbilityData data)
        {
            var clickedNet = (unit as Unit)?.GetComponent<NetworkUnit>();
            if (clickedNet == null) return TargetingResult.None;
            // Reference comparison with the caster, so clicking oneself confirms whatever
            // affectSelf says.
            if (clickedNet == caster) return TargetingResult.Confirmed(_casterPos, Vector2Int.up);
            if (clickedNet.CurrentCell != null && _targetCells.Contains(clickedNet.CurrentCell))
                return TargetingResult.Confirmed(_casterPos, Vector2Int.up);
            return TargetingResult.None;
        }

        public void CleanUp(TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_targetCells.Count > 0 && tcm != null)
                tcm.UnMarkAoEPreview(_targetCells);
            _targetCells.Clear();
        }

        private void CacheTargetCells(NetworkUnit caster, AbilityData data)
        {
            var lookup = caster.GridContext?.UnitLookup;
            // Without a unit lookup the set stays empty, so only the caster's own cell or unit can
            // confirm.
            if (lookup == null)
                return;
            foreach (var target in lookup.GetAllUnits())
            {
                // Units pending death, or with zero or negative health, are skipped.
                if (target == null || target.IsPendingDeath || target.Health <= 0f)
                    continue;
                bool isEnemy = target.PlayerNumber != caster.PlayerNumber;
                bool isSelf = target == caster;
                // An ally has the caster's player number but is not the caster itself.
                bool isAlly = !isEnemy && !isSelf;
                // With no effects configured nothing is filtered and every living unit counts. For
                // example, affectEnemies false on the first effect drops every unit of another
                // player.
                if (data.effects != null && data.effects.Length > 0)
                {
                    // Filter using the first effect.
                    var primary = data.effects[0];
                    if (isSelf && !primary.affectSelf) continue;
                    if (isAlly && !primary.affectAllies) continue;
                    if (isEnemy && !primary.affectEnemies) continue;
                }
                var cell = target.CurrentCell;
                // Units without a current cell pass the filter but add nothing.
                if (cell != null)
                    _targetCells.Add(cell);
            }
        }
    }
}
