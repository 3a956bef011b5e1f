/*
 * Signals a roster load failure, carrying the PlayerId it concerns, set by either constructor and
 * read-only afterward, plus an optional inner exception as the cause.
 */
using System;
using TacticsGame.Battle;

namespace TacticsGame.Persistence
{
    [Serializable]
    public sealed class RosterLoadException : Exception
    {
        public PlayerId PlayerId { get; }

        public RosterLoadException(PlayerId playerId, string message) : base(message)
        {
            PlayerId = playerId;
        }

        public RosterLoadException(PlayerId playerId, string message, Exception inner) : base(message, inner)
        {
            PlayerId = playerId;
        }
    }
}
