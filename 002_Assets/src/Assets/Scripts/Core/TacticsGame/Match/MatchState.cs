/*
 * Enumerates match states, from waiting for players through battles and the gaps between them to
 * end and teardown.
 */
namespace TacticsGame.Match
{
    public enum MatchState
    {
        WaitingForPlayers,
        InBattle,
        BetweenBattles,
        Ended,
        Teardown,
    }
}
