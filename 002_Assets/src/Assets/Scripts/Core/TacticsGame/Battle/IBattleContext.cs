/*
 * Contract for per-battle services that extends the grid context with the battle id and instance,
 * game state, deployment, mapping between player ids and player numbers, and journal setters for
 * unit turn events.
 */
using TurnBasedStrategyFramework.Unity.Cells;
using TacticsGame.Grid;

namespace TacticsGame.Battle
{
    public interface IBattleContext : IGridContext
    {
        uint BattleId { get; }
        BattleInstance Battle { get; }
        TacticsGame.Network.GameState GameState { get; }
        TacticsGame.Deployment.DeploymentManager DeploymentManager { get; }

        int GetPlayerNumber(PlayerId playerId);
        PlayerId GetPlayerId(int playerNumber);

        TraitTickClock TemperTickClock { get; }
        void JournalSetMovedThisTurn(TacticsGame.Network.NetworkUnit unit, bool value);
        void JournalSetKilledOnTurn(TacticsGame.Network.NetworkUnit unit, int? turn);
        void JournalSetFirstAllyDied(TacticsGame.Network.NetworkUnit unit);
        void SeedTemperContextFromJournal(TacticsGame.Network.NetworkUnit unit);
    }
}
