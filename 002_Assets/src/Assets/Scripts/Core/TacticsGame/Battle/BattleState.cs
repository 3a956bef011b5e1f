/*
 * Enumerates battle states: waiting for players, deployment, in progress, ended and teardown.
 */
namespace TacticsGame.Battle
{
    public enum BattleState
    {
        WaitingForPlayers,
        Deployment,
        InProgress,
        Ended,
        Teardown,
    }
}
