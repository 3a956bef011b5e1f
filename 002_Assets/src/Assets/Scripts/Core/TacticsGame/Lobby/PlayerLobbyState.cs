/*
 * Enumerates where a player is: in the lobby, in a battle, or spectating.
 */
namespace TacticsGame.Lobby
{
    public enum PlayerLobbyState
    {
        InLobby,
        InBattle,
        Spectating,
    }
}
