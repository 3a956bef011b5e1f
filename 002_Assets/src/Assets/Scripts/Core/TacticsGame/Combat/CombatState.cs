/*
 * Enumerates combat states: the same first four names as BattleState, without Teardown.
 */
namespace TacticsGame.Combat
{
    public enum CombatState
    {
        WaitingForPlayers,
        Deployment,
        InProgress,
        Ended,
    }
}
