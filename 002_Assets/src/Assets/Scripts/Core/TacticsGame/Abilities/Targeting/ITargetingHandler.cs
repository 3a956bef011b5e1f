using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Units;
using TurnBasedStrategyFramework.Unity.Cells;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;

namespace TacticsGame.Abilities.Targeting
{
    public interface ITargetingHandler
    {
        TargetingResult OnAbilitySelected(NetworkUnit caster, AbilityData data);
        void Display(NetworkUnit caster, AbilityData data, TacticsCellManager tcm, UnityCellManager cm);
        TargetingResult OnCellHighlighted(ICell cell, NetworkUnit caster, AbilityData data);
        TargetingResult OnCellDehighlighted(ICell cell, NetworkUnit caster, AbilityData data);
        TargetingResult OnCellClicked(ICell cell, NetworkUnit caster, AbilityData data);
        TargetingResult OnUnitClicked(IUnit unit, NetworkUnit caster, AbilityData data);
        void CleanUp(TacticsCellManager tcm, UnityCellManager cm);
    }
}
