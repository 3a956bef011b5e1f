using TurnBasedStrategyFramework.Unity.Cells;
using TacticsGame.Grid;

namespace TacticsGame.Battle
{
    public interface IBattleContext : IGridContext
    {
        uint BattleId { get; }
        BattleInstance Battle { get; }
        global::TacticsGame.Network.GameState GameState { get; }
        global::TacticsGame.Deployment.DeploymentManager DeploymentManager { get; }

        int GetPlayerNumber(PlayerId playerId);
        PlayerId GetPlayerId(int playerNumber);

        TraitTickClock TemperTickClock { get; }
        void JournalSetMovedThisTurn(global::TacticsGame.Network.NetworkUnit unit, bool value);
        void JournalSetKilledOnTurn(global::TacticsGame.Network.NetworkUnit unit, int? turn);
        void JournalSetFirstAllyDied(global::TacticsGame.Network.NetworkUnit unit);
        void SeedTemperContextFromJournal(global::TacticsGame.Network.NetworkUnit unit);
    }
}
