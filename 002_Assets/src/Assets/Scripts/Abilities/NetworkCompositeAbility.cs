/*
 * Drives a data-configured ability on the client. Configure picks an ITargetingHandler for the
 * asset's targeting mode. Each input callback is forwarded to that handler once the ability passes
 * its usability, data and primary-selection checks. A preview result redraws the area shape,
 * resolved from the asset's shape data around the result's anchor and facing. A confirmed result
 * sends a CompositeAbilityCommand and then runs CleanUp, which clears both the shape preview and
 * the handler's own markings. When a command comes back, PlayExecutionVisuals sets IsExecuting,
 * which makes the hover and click callbacks ignore input until playback ends.
 */
using System.Threading.Tasks;
using TacticsGame.Abilities.Effects;
using TacticsGame.Abilities.Shapes;
using TacticsGame.Abilities.Targeting;
using TacticsGame.Grid;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Controllers;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Extensions;
using TurnBasedStrategyFramework.Unity.Utilities;
using UnityEngine;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Ability whose behaviour is configured by an <see cref="AbilityData"/> asset
    /// (targeting mode and shape).
    /// The handler is selected through <see cref="TargetingHandlerFactory"/>.
    /// </summary>
    public class NetworkCompositeAbility : NetworkAbility
    {
        /// <summary>
        /// Created once in Configure and reused for every selection, so the handler has to reset
        /// its own state each time the ability is selected again.
        /// </summary>
        private ITargetingHandler _handler;

        /// <summary>
        /// Grid positions of the last resolved shape; set back to null whenever the preview is
        /// cleared.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<Vector2Int> _previewCells;
        /// <summary>
        /// Cells this ability has marked as AoE preview, kept so that exactly those cells can be
        /// unmarked later; a new set is created on each selection.
        /// </summary>
        private System.Collections.Generic.HashSet<ICell> _highlightedShapeCells;

        public override void Configure(Units.Data.AbilityData data)
        {
            base.Configure(data);
            // The factory falls back to a self-targeting handler for unlisted modes and never
            // returns null, so _handler is set after any Configure call.
            _handler = TargetingHandlerFactory.Create(data.targetingMode);
        }

        public override void OnAbilitySelected(IGridController gridController)
        {
            base.OnAbilitySelected(gridController);
            // The set is created before the early returns below, so ShowShapePreview and
            // ClearShapePreview have a set to use even when selection stops early.
            _highlightedShapeCells = new System.Collections.Generic.HashSet<ICell>();

            if (!CanUseAbility || AbilityData == null)
                return;

            // Same action point test as CanPerform; without enough points the handler is never
            // asked to build its highlights.
            if (NetworkUnit.ActionPoints < AbilityData.actionPointCost)
                return;

            if (_handler == null)
                return;

            var result = _handler.OnAbilitySelected(NetworkUnit, AbilityData);
            // A handler may confirm straight from selection, in which case the command goes out
            // without any click; only the primary selected instance sends or previews.
            if (result.IsConfirmed && IsPrimarySelected)
            {
                // Without a game state the command carries turn 0.
                var turnNumber = GameState?.TurnNumber ?? 0;
                SendCommand(new CompositeAbilityCommand(
                    AbilityData.AbilityId,
                    result.Anchor,
                    result.Facing,
                    result.TargetNetId,
                    turnNumber));
                // Clears the shape preview and the handler's markings right after sending.
                CleanUp(gridController);
            }
            else if (result.HasPreview && IsPrimarySelected)
            {
                // Handlers such as the direction picker return a preview on selection, so the
                // shape is drawn before the pointer moves.
                ShowShapePreview(result.Anchor, result.Facing);
            }
        }

        public override void Display(IGridController gridController)
        {
            // Only the handler's own markings are drawn here; the area shape is drawn separately
            // by ShowShapePreview.
            if (!CanUseAbility || AbilityData == null || _handler == null)
                return;
            if (!IsPrimarySelected)
                return;
            var tcm = GetTacticsCellManager();
            var cm = GetCellManager();
            _handler.Display(NetworkUnit, AbilityData, tcm, cm);
        }

        public override void OnCellHighlighted(ICell cell, IGridController gridController)
        {
            if (IsExecuting || !CanUseAbility || _handler == null || AbilityData == null)
                return;
            if (!IsPrimarySelected)
                return;

            // Each accepted hover redraws the shape for the new anchor and facing. A rejected
            // hover leaves the previous preview in place until dehighlighting clears it.
            var result = _handler.OnCellHighlighted(cell, NetworkUnit, AbilityData);
            if (result.HasPreview)
                ShowShapePreview(result.Anchor, result.Facing);
        }

        public override void OnCellDehighlighted(ICell cell, IGridController gridController)
        {
            if (IsExecuting || !CanUseAbility || _handler == null)
                return;
            if (!IsPrimarySelected)
                return;

            // The handler's return value is ignored; the shape preview is cleared whenever the
            // pointer leaves a cell.
            _handler.OnCellDehighlighted(cell, NetworkUnit, AbilityData);
            ClearShapePreview();
        }

        public override void OnCellClicked(ICell cell, IGridController gridController)
        {
            if (IsExecuting || !CanUseAbility || _handler == null || AbilityData == null)
                return;
            if (!IsPrimarySelected)
                return;

            var result = _handler.OnCellClicked(cell, NetworkUnit, AbilityData);
            if (result.IsConfirmed)
                ConfirmAndSend(result, gridController);
        }

        public override void OnUnitClicked(IUnit unit, IGridController gridController)
        {
            if (IsExecuting || !CanUseAbility || _handler == null || AbilityData == null)
                return;
            if (!IsPrimarySelected)
                return;

            var result = _handler.OnUnitClicked(unit, NetworkUnit, AbilityData);
            if (result.IsConfirmed)
                ConfirmAndSend(result, gridController);
        }

        public override void CleanUp(IGridController gridController)
        {
            // Works with no handler. The shape preview is cleared first, then the handler unmarks
            // and empties its own sets.
            ClearShapePreview();
            var tcm = GetTacticsCellManager();
            var cm = GetCellManager();
            _handler?.CleanUp(tcm, cm);
        }

        public override bool CanPerform(IGridController gridController)
        {
            if (!CanUseAbility || AbilityData == null)
                return false;
            // Example: a cost of 2 passes with 2 action points left and fails with 1.
            return NetworkUnit.ActionPoints >= AbilityData.actionPointCost;
        }

        public override async Task PlayExecutionVisuals(INetworkAbilityCommand command)
        {
            // Commands of another type, or for another AbilityId, are ignored, so each ability
            // instance plays only its own results.
            if (command.CommandType != AbilityCommandType.Composite)
                return;
            var composite = command as CompositeAbilityCommand;
            if (composite == null)
                return;
            if (composite.AbilityId != AbilityData?.AbilityId)
                return;

            // The input callbacks return early while this is set; the finally block resets it even
            // if playback throws.
            IsExecuting = true;
            try
            {
                // Stays null when the cell manager or the anchor cell is missing, and the visual
                // player then receives null.
                Vector3? impactWorldPosition = null;
                var cm = GetCellManager();
                if (cm != null)
                {
                    var cell = cm.GetCellAt(new Vector2IntImpl(composite.Anchor.x, composite.Anchor.y));
                    if (cell != null)
                        impactWorldPosition = cell.WorldPosition.ToVector3();
                }

                await CompositeVisualPlayer.Play(composite.Results, NetworkUnit, this, impactWorldPosition);
            }
            finally
            {
                IsExecuting = false;
            }
        }

        private void ConfirmAndSend(TargetingResult result, IGridController gridController)
        {
            // Used for cell and unit clicks. The command carries the handler's anchor, facing and
            // target net id, and the turn number defaults to 0 without a game state.
            var turnNumber = GameState?.TurnNumber ?? 0;
            SendCommand(new CompositeAbilityCommand(
                AbilityData.AbilityId,
                result.Anchor,
                result.Facing,
                result.TargetNetId,
                turnNumber));
            CleanUp(gridController);
        }

        private void ShowShapePreview(Vector2Int anchor, Vector2Int facing)
        {
            // The previous shape is unmarked first so that moving between cells leaves no stale
            // highlights.
            ClearShapePreview();
            if (AbilityData?.shapeData == null)
                return;
            var cm = GetCellManager();
            var tcm = GetTacticsCellManager();
            if (cm == null || tcm == null)
                return;
            // Resolved positions with no cell in the grid are skipped, and cells are marked only
            // if at least one remains.
            _previewCells = AbilityShapeResolver.Resolve(AbilityData.shapeData, anchor, facing, cm);
            var cells = new System.Collections.Generic.List<ICell>();
            foreach (var pos in _previewCells)
            {
                var cell = cm.GetCellAt(new Vector2IntImpl(pos.x, pos.y));
                if (cell != null)
                {
                    cells.Add(cell);
                    _highlightedShapeCells.Add(cell);
                }
            }
            if (cells.Count > 0)
                tcm.MarkAsAoEPreview(cells);
        }

        private void ClearShapePreview()
        {
            // Also handles a null set, so a call before the first selection only resets
            // _previewCells.
            if (_highlightedShapeCells != null && _highlightedShapeCells.Count > 0)
            {
                var tcm = GetTacticsCellManager();
                tcm?.UnMarkAoEPreview(_highlightedShapeCells);
                _highlightedShapeCells.Clear();
            }
            _previewCells = null;
        }
    }
}
