using Mirror;
using TacticsGame.Battle;
using TacticsGame.Network;

namespace TacticsGame.Match
{
    /// <summary>
    /// Tracks an individual player's state within a match.
    /// </summary>
    [System.Serializable]
    public class PlayerMatchData
    {
        public PlayerId PlayerId;
        public int PlayerNumber;

        /// <summary>Connection for sending responses to this player.</summary>
        public NetworkConnectionToClient Connection;

        /// <summary>Signals readiness to continue between maps.</summary>
        public bool IsReadyToContinue;

        /// <summary>Number of maps this player has won in this match.</summary>
        public int BattlesWon;

        /// <summary>Number of maps this player has lost in this match.</summary>
        public int BattlesLost;

        /// <summary>
        /// Leaves every field at its default: Connection null, counters zero, not ready.
        /// </summary>
        public PlayerMatchData() { }

        public PlayerMatchData(PlayerId playerId, int playerNumber, NetworkConnectionToClient connection)
        {
            PlayerId = playerId;
            PlayerNumber = playerNumber;
            Connection = connection;
            IsReadyToContinue = false;
            BattlesWon = 0;
            BattlesLost = 0;
        }

        /// <summary>
        /// Clears only the ready flag, so the won and lost counts carry over between maps of the
        /// same match.
        /// </summary>
        public void ResetReadyState()
        {
            IsReadyToContinue = false;
        }
    }
}
