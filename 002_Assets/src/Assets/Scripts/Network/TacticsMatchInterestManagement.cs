using System.Collections.Generic;
using Mirror;
using TacticsGame.Battle;
using UnityEngine;

namespace TacticsGame.Network
{
    /// <summary>
    /// Match-scoped interest management: an object of a match is seen by that match's
    /// connections (and a battle by the lobby too, to tell a joinable match); an object of
    /// no match by everyone; a connection always sees what it owns. Set an identity's
    /// match before <c>NetworkServer.Spawn</c>.
    /// </summary>
    public class TacticsMatchInterestManagement : InterestManagement
    {
        private static TacticsMatchInterestManagement _instance;

        private readonly Dictionary<NetworkIdentity, uint> _identityMatch = new Dictionary<NetworkIdentity, uint>();
        private readonly Dictionary<NetworkConnectionToClient, uint> _connectionMatch = new Dictionary<NetworkConnectionToClient, uint>();

        /// <summary>The interest management in the scene, or null when there is none.</summary>
        public static TacticsMatchInterestManagement Instance => _instance;

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Puts <paramref name="identity"/> in match <paramref name="matchId"/>
        /// (0 = no match, visible to all) and, if it is spawned, rebuilds its observers.
        /// </summary>
        public void SetIdentityMatch(NetworkIdentity identity, uint matchId)
        {
            if (identity == null) return;

            if (matchId == 0) _identityMatch.Remove(identity);
            else _identityMatch[identity] = matchId;

            if (NetworkServer.active && identity.netId != 0 && NetworkServer.spawned.ContainsKey(identity.netId))
                NetworkServer.RebuildObservers(identity, false);
        }

        /// <summary>
        /// Puts the connection in match <paramref name="matchId"/> (0 = lobby) and
        /// rebuilds the observers of every spawned object, since what it sees changes.
        /// </summary>
        public void SetConnectionMatch(NetworkConnectionToClient conn, uint matchId)
        {
            if (conn == null) return;

            if (matchId == 0) _connectionMatch.Remove(conn);
            else _connectionMatch[conn] = matchId;

            ForgetDeadEntries();
            if (NetworkServer.active) NetworkServer.RebuildObserversForAll();
        }

        /// <summary>The match of an identity (0 = none).</summary>
        public uint GetIdentityMatch(NetworkIdentity identity)
        {
            return identity != null && _identityMatch.TryGetValue(identity, out var id) ? id : 0;
        }

        /// <summary>The match of a connection (0 = lobby).</summary>
        public uint GetConnectionMatch(NetworkConnectionToClient conn)
        {
            return conn != null && _connectionMatch.TryGetValue(conn, out var id) ? id : 0;
        }

        public override bool OnCheckObserver(NetworkIdentity identity, NetworkConnectionToClient newObserver)
        {
            return IsVisible(identity, newObserver);
        }

        public override void OnRebuildObservers(NetworkIdentity identity, HashSet<NetworkConnectionToClient> newObservers)
        {
            foreach (var conn in NetworkServer.connections.Values)
            {
                if (conn != null && IsVisible(identity, conn))
                    newObservers.Add(conn);
            }
        }

        public override void OnDestroyed(NetworkIdentity identity)
        {
            if ((object)identity != null) _identityMatch.Remove(identity);
        }

        private bool IsVisible(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (identity == null || conn == null) return false;
            if (identity.connectionToClient == conn) return true;

            uint objectMatch = GetIdentityMatch(identity);
            if (objectMatch == 0) return true;
            uint connMatch = GetConnectionMatch(conn);
            // The lobby sees the battles too: a match is joinable while its battle deploys.
            return connMatch == objectMatch || connMatch == 0 && identity.GetComponent<BattleInstance>() != null;
        }

        // Destroyed objects and closed connections leave the maps.
        private void ForgetDeadEntries()
        {
            var deadIdentities = new List<NetworkIdentity>();
            foreach (var identity in _identityMatch.Keys)
            {
                if (identity == null) deadIdentities.Add(identity);
            }
            foreach (var identity in deadIdentities) _identityMatch.Remove(identity);

            var closed = new List<NetworkConnectionToClient>();
            foreach (var conn in _connectionMatch.Keys)
            {
                if (!NetworkServer.connections.TryGetValue(conn.connectionId, out var live) || live != conn) closed.Add(conn);
            }
            foreach (var conn in closed) _connectionMatch.Remove(conn);
        }
    }
}
