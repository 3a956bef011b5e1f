using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Unity.Cells;
using UnityEngine;

namespace TacticsGame.Abilities.Targeting
{
    /// <summary>
    /// Per-mode behaviour consulted by NetworkCompositeAbility. A handler holds the
    /// transient state (preview cells, confirmed anchor) and reports its findings as
    /// a <see cref="TargetingResult"/>; the ability decides what to do with them.
    /// </summary>
    public interface ITargetingHandler
    {
        /// <summary>
        /// Enter selection mode. Return a default result while waiting for a click;
        /// the handler should populate its internal preview state to drive Display().
        /// </summary>
        TargetingResult OnAbilitySelected(NetworkUnit caster, AbilityData data);

        /// <summary>
        /// Called while the ability is active. Mark cells
        /// here (validity highlight, preview shape outline).
        /// </summary>
        void Display(NetworkUnit caster, AbilityData data, TacticsCellManager tcm, UnityCellManager cm);

        /// <summary>
        /// Hover callbacks return a result, like the click callbacks, so the ability can act on
        /// preview findings.
        /// </summary>
        TargetingResult OnCellHighlighted(ICell cell, NetworkUnit caster, AbilityData data);
        TargetingResult OnCellDehighlighted(ICell cell, NetworkUnit caster, AbilityData data);

        /// <summary>Returns a confirmed result (<see cref="TargetingResult.IsConfirmed"/> true) when a click commits the ability.</summary>
        TargetingResult OnCellClicked(ICell cell, NetworkUnit caster, AbilityData data);

        /// <summary>Same as OnCellClicked but for a clicked unit.</summary>
        TargetingResult OnUnitClicked(IUnit unit, NetworkUnit caster, AbilityData data);

        /// <summary>Unmark highlights and clear transient state. Idempotent.</summary>
        void CleanUp(TacticsCellManager tcm, UnityCellManager cm);
    }

    public struct TargetingResult
    {
        public bool IsConfirmed;
        public Vector2Int Anchor;
        public Vector2Int Facing;
        public uint TargetNetId;
        public bool HasPreview;

        /// <summary>
        /// The default value: not confirmed, no preview, zero anchor and facing, and TargetNetId 0.
        /// </summary>
        public static TargetingResult None => default;

        /// <summary>
        /// A confirmed result always also reports HasPreview; TargetNetId stays 0 when no unit is
        /// targeted.
        /// </summary>
        public static TargetingResult Confirmed(Vector2Int anchor, Vector2Int facing, uint targetNetId = 0)
            => new TargetingResult {IsConfirmed = true, Anchor = anchor, Facing = facing, TargetNetId = targetNetId, HasPreview = true};

        /// <summary>
        /// TargetNetId is left at 0 here, since a preview never names a target unit.
        /// </summary>
        public static TargetingResult Preview(Vector2Int anchor, Vector2Int facing)
            => new TargetingResult {IsConfirmed = false, Anchor = anchor, Facing = facing, HasPreview = true};
    }

    /// <summary>
    /// Builds the correct handler for a given <see cref="TargetingMode"/>.
    /// </summary>
    public static class TargetingHandlerFactory
    {
        /// <summary>
        /// Returns a new instance on every call, so handlers never share transient preview or
        /// anchor state.
        /// </summary>
        public static ITargetingHandler Create(TargetingMode mode)
        {
            switch (mode)
            {
                case TargetingMode.Self:
                    return new SelfTargetingHandler();
                case TargetingMode.UnitTarget:
                    return new UnitTargetingHandler();
                case TargetingMode.CellTarget:
                    return new CellTargetingHandler();
                case TargetingMode.DirectionPick:
                    return new DirectionPickHandler();
                case TargetingMode.GlobalEffect:
                    return new GlobalTargetingHandler();
                // Any mode without its own case, including values added to TargetingMode later,
                // falls back to self-targeting instead of throwing.
                default:
                    return new SelfTargetingHandler();
            }
        }
    }
}
