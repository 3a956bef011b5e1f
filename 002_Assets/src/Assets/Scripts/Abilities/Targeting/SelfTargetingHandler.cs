/*
 * Targeting for abilities centred on the caster. On selection it fixes the anchor at the caster's
 * cell, resolves the ability's shape there facing up, and caches the matching cells for Display to
 * show as an area preview. Clicking the anchor, any cached cell, or a unit standing on either
 * confirms the cast at the anchor with target id 0, while hovering yields nothing. CleanUp unmarks
 * the cached cells and then empties the set, so it must see the same set that Display marked.
 */
using System.Collections.Generic;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Unity.Cells;
using UnityEngine;

namespace TacticsGame.Abilities.Targeting
{
    public class SelfTargetingHandler : ITargetingHandler
    {
        /// <summary>
        /// Cells of the resolved shape. This stays empty when the caster has no cell manager or the
        /// ability has no shapeData.
        /// </summary>
        private readonly HashSet<ICell> _shapeCells = new HashSet<ICell>();
        private Vector2Int _anchor;

        /// <summary>
        /// Clears and refills the cache on each call, so anchor and cells reflect the caster's
        /// position at selection, not at click time.
        /// </summary>
        public TargetingResult OnAbilitySelected(NetworkUnit caster, AbilityData data)
        {
            _shapeCells.Clear();
            _anchor = caster.CellPosition;
            CacheShapeCells(caster, data);
            return TargetingResult.None;
        }

        public void Display(NetworkUnit caster, AbilityData data, TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_shapeCells.Count > 0 && tcm != null)
            {
                tcm.MarkAsAoEPreview(_shapeCells);
            }
        }

        // For simplicity, if it's a SelfTargeting ability, the target is always the anchor.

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
            // Confirmation always uses the anchor and an up facing, whichever cached cell was
            // clicked.
            if (_shapeCells.Contains(cell))
            {
                // Confirm immediately with no target unit
                return TargetingResult.Confirmed(_anchor, Vector2Int.up, 0);
            }
            // This second check lets the caster's own cell confirm even when the shape leaves out
            // the anchor or nothing was cached.
            var gridPos = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            if (gridPos == _anchor)
            {
                return TargetingResult.Confirmed(_anchor, Vector2Int.up, 0);
            }
            return TargetingResult.None;
        }

        public TargetingResult OnUnitClicked(IUnit unit, NetworkUnit caster, AbilityData data)
        {
            // A unit that isn't a framework Unit, or has no NetworkUnit component, can't confirm.
            var net = (unit as TurnBasedStrategyFramework.Unity.Units.Unit)?.GetComponent<NetworkUnit>();
            if (net == null) return TargetingResult.None;
            if (net.CellPosition == _anchor)
                return TargetingResult.Confirmed(_anchor, Vector2Int.up, 0);
            if (net.CurrentCell != null && _shapeCells.Contains(net.CurrentCell))
                return TargetingResult.Confirmed(_anchor, Vector2Int.up, 0);
            return TargetingResult.None;
        }

        public void CleanUp(TacticsCellManager tcm, UnityCellManager cm)
        {
            if (_shapeCells.Count > 0 && tcm != null)
            {
                tcm.UnMarkAoEPreview(_shapeCells);
            }
            _shapeCells.Clear();
        }
        
        private void CacheShapeCells(NetworkUnit caster, AbilityData data)
        {
            var cm = caster.CellManager;
            // With no shapeData the cache stays empty, so only the anchor can confirm.
            if (cm == null || data.shapeData == null) return;

            // Facing is fixed to up, so Line, Cone3 and Custom shapes always point toward +y here.
            var cells = TacticsGame.Abilities.Shapes.AbilityShapeResolver.Resolve(
                data.shapeData, _anchor, Vector2Int.up, cm);

            foreach (var pos in cells)
            {
                var cellId = new TurnBasedStrategyFramework.Common.Utilities.Vector2IntImpl(pos.x, pos.y);
                // Resolve has already dropped positions without cells; this lookup turns positions
                // into ICell instances for the set.
                var cell = cm.GetCellAt(cellId);
                if (cell != null) _shapeCells.Add(cell);
            }
        }
    }
}
