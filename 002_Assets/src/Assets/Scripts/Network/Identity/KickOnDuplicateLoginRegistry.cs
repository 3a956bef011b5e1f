using System.Collections.Generic;
using TacticsGame.Battle;

namespace TacticsGame.Network.Identity
{
    /// <summary>
    /// Pure routing state for the kick-on-duplicate-login policy.
    ///
    /// Maps a <see cref="PlayerId"/> to the single active connection
    /// "owning" that player. Used by the server-side authenticator to
    /// swap ownership when the same player re-authenticates: the new
    /// connection claims the slot, and the previously-held connection
    /// (if any) is returned so the caller can kick it.
    ///
    /// Generic over <typeparamref name="TConn"/> so it does not depend
    /// on a live Mirror server.
    /// </summary>
    public sealed class KickOnDuplicateLoginRegistry<TConn> where TConn : class
    {
        private readonly Dictionary<PlayerId, TConn> _byPlayerId = new Dictionary<PlayerId, TConn>();
        /// <summary>
        /// One lock guards every dictionary access, so calls from different threads see a
        /// consistent map.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Register <paramref name="conn"/> as the active connection for
        /// <paramref name="playerId"/>. Returns the previously-registered
        /// connection (the one the caller should kick), or null when
        /// this is the first login.
        /// </summary>
        public TConn ClaimAndSwap(PlayerId playerId, TConn conn)
        {
            // A null connection is never stored; any existing owner stays bound and null is
            // returned.
            if (conn == null) return null;
            lock (_lock)
            {
                // prior stays null when the player has no binding yet, which signals a first
                // login.
                _byPlayerId.TryGetValue(playerId, out var prior);
                // Overwrites unconditionally; if the same connection claims again, it is returned
                // as the prior owner.
                _byPlayerId[playerId] = conn;
                return prior;
            }
        }

        /// <summary>
        /// Drop the binding for <paramref name="playerId"/>, but only
        /// when the stored connection is reference-equal to
        /// <paramref name="conn"/>. Prevents an old (now-dead)
        /// connection from clobbering the live one when its disconnect
        /// callback fires after a successful swap.
        /// </summary>
        public bool TryRelease(PlayerId playerId, TConn conn)
        {
            if (conn == null) return false;
            lock (_lock)
            {
                // Reference equality is used so a TConn that overrides Equals cannot release
                // another connection's binding.
                if (_byPlayerId.TryGetValue(playerId, out var current) && ReferenceEquals(current, conn))
                {
                    _byPlayerId.Remove(playerId);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Drop every registered binding. Called from
        /// <c>TacticsAuthenticator.OnStopServer</c> so a stale registry
        /// can't leak across server stop/start cycles.
        /// </summary>
        public void Clear()
        {
            lock (_lock) { _byPlayerId.Clear(); }
        }

        /// <summary>Snapshot count, for tests + diagnostics.</summary>
        public int Count
        {
            // The count can change as soon as the lock is released.
            get { lock (_lock) { return _byPlayerId.Count; } }
        }

        /// <summary>
        /// Snapshot read of the current owner for the given player.
        /// </summary>
        public TConn TryGet(PlayerId playerId)
        {
            lock (_lock)
                return _byPlayerId.TryGetValue(playerId, out var c) ? c : null;
        }
    }
}
