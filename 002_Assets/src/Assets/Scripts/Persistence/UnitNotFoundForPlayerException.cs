using System;
using TacticsGame.Battle;

namespace TacticsGame.Persistence
{
    /// <summary>
    /// Thrown when a lookup by <c>(player_id, guid)</c> matches zero rows, so callers fail loudly
    /// instead of silently treating a 0-rows-affected result as success.
    /// </summary>
    [Serializable]
    public sealed class UnitNotFoundForPlayerException : Exception
    {
        public PlayerId PlayerId { get; }
        public string Guid { get; }

        public UnitNotFoundForPlayerException(PlayerId playerId, string guid)
            : base($"No persistent_unit row matched player_id='{playerId.Value}' and guid='{guid}'.")
        {
            PlayerId = playerId;
            Guid = guid;
        }

        public UnitNotFoundForPlayerException(PlayerId playerId, string guid, Exception inner)
            : base($"No persistent_unit row matched player_id='{playerId.Value}' and guid='{guid}'.", inner)
        {
            PlayerId = playerId;
            Guid = guid;
        }
    }
}
