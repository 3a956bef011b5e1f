using System;
using System.Collections.Generic;
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Campaign;
using TacticsGame.Match;
using TacticsGame.Network.Identity;
using UnityEngine;

namespace TacticsGame.Network
{
    /// <summary>
    /// The lobby: the campaign catalogue, match creation, the way back to the lobby, and the
    /// server's bookkeeping of connections around matches (closed ones keep their slot for a rebind).
    /// </summary>
    public class LobbyService : MonoBehaviour
    {
        /// <summary>Resources folder holding the <see cref="CampaignData"/> assets.</summary>
        public const string CampaignsFolder = "Campaigns";

        private List<CampaignData> _available;
        private readonly HashSet<NetworkConnectionToClient> _knownPlayers = new HashSet<NetworkConnectionToClient>();
        private readonly List<NetworkConnectionToClient> _scratch = new List<NetworkConnectionToClient>();
        private bool _serverHooked;

        /// <summary>The scene's lobby service (present on server and clients).</summary>
        public static LobbyService Instance { get; private set; }

        /// <summary>The campaigns a match can be created for, ordered by asset name.</summary>
        public IReadOnlyList<CampaignData> AvailableCampaigns
        {
            get
            {
                // Loaded on first use (the layout prefabs the campaigns name must be
                // registered by then); an empty catalogue is looked up again next time.
                if (_available == null || _available.Count == 0) LoadCampaigns();
                return _available;
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            UnhookServer();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (!NetworkServer.active)
            {
                if (_serverHooked) UnhookServer();
                return;
            }

            if (!_serverHooked)
            {
                NetworkServer.OnDisconnectedEvent -= OnServerDisconnected;
                NetworkServer.OnDisconnectedEvent += OnServerDisconnected;
                _serverHooked = true;
            }

            // A player object appeared for a connection: give a returning player
            // back the match slot they hold.
            _scratch.Clear();
            foreach (var conn in NetworkServer.connections.Values)
            {
                if (conn != null && conn.identity != null && !_knownPlayers.Contains(conn))
                    _scratch.Add(conn);
            }
            foreach (var conn in _scratch)
            {
                _knownPlayers.Add(conn);
                OnPlayerAdded(conn);
            }
        }

        private void UnhookServer()
        {
            NetworkServer.OnDisconnectedEvent -= OnServerDisconnected;
            _serverHooked = false;
            _knownPlayers.Clear();
        }

        // ---- campaigns -----------------------------------------------

        private void LoadCampaigns()
        {
            var list = new List<CampaignData>(Resources.LoadAll<CampaignData>(CampaignsFolder));
            list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            _available = list;
            Debug.Log($"[LobbyService] {list.Count} campaign(s) available");
        }

        /// <summary>The campaign whose asset name is <paramref name="campaignId"/>, or null.</summary>
        public CampaignData GetCampaign(string campaignId)
        {
            if (string.IsNullOrEmpty(campaignId)) return null;
            foreach (var c in AvailableCampaigns)
            {
                if (c != null && string.Equals(c.name, campaignId, StringComparison.Ordinal))
                    return c;
            }
            return null;
        }

        // ---- matches -------------------------------------------------

        /// <summary>Server: creates a match for <paramref name="campaign"/> with the listed players; null when nobody could join.</summary>
        public MatchInstance CreateMatchForPlayers(CampaignData campaign, List<PlayerId> players)
        {
            var matchService = MatchService.Instance;
            if (matchService == null)
            {
                Debug.LogError("[LobbyService] MatchService not found");
                return null;
            }
            if (campaign == null || players == null || players.Count == 0)
            {
                Debug.LogWarning("[LobbyService] CreateMatchForPlayers: no campaign or no players");
                return null;
            }

            var match = matchService.CreateMatch(campaign);
            if (match == null) return null;

            int joined = 0;
            foreach (var playerId in players)
            {
                var conn = FindConnection(playerId);
                if (conn == null)
                {
                    Debug.LogWarning($"[LobbyService] {playerId} has no connection; not added to match {match.MatchId}");
                    continue;
                }
                if (matchService.AssignPlayerToMatch(playerId, match.MatchId, conn))
                    joined++;
            }

            if (joined == 0)
            {
                matchService.DestroyMatch(match.MatchId);
                return null;
            }
            return match;
        }

        /// <summary>Server: takes the player out of their match and back to the lobby.</summary>
        public void ReturnPlayerToLobby(PlayerId playerId)
        {
            var matchService = MatchService.Instance;
            var match = matchService?.GetMatchOfPlayer(playerId);
            var conn = match?.GetPlayerData(playerId)?.Connection;
            matchService?.RemovePlayerFromMatch(playerId);

            if (conn == null) conn = FindConnection(playerId);
            if (conn == null) return;

            var interest = TacticsMatchInterestManagement.Instance;
            if (interest != null)
            {
                interest.SetConnectionMatch(conn, 0);
                if (conn.identity != null) interest.SetIdentityMatch(conn.identity, 0);
            }

            var player = conn.identity != null ? conn.identity.GetComponent<TacticsPlayer>() : null;
            if (player != null) player.ServerReturnToLobby();
        }

        /// <summary>Server: the player's connection is gone; their match keeps the slot for a rebind.</summary>
        public void OnPlayerDisconnected(PlayerId playerId, NetworkConnectionToClient conn)
        {
            if (conn != null) _knownPlayers.Remove(conn);
            var match = MatchService.Instance?.GetMatchOfPlayer(playerId);
            if (match != null) match.MarkPlayerDisconnected(playerId, conn);
        }

        private void OnServerDisconnected(NetworkConnectionToClient conn)
        {
            if (conn == null) return;
            _knownPlayers.Remove(conn);

            var authenticator = NetworkManager.singleton != null
                ? NetworkManager.singleton.authenticator as TacticsAuthenticator
                : null;
            if (authenticator != null) authenticator.OnConnectionClosed(conn);

            if (conn.authenticationData is PlayerId playerId && playerId.IsValid)
                OnPlayerDisconnected(playerId, conn);
        }

        private void OnPlayerAdded(NetworkConnectionToClient conn)
        {
            if (!(conn.authenticationData is PlayerId playerId) || !playerId.IsValid) return;
            var matchService = MatchService.Instance;
            if (matchService != null && matchService.RebindPlayer(playerId, conn))
                Debug.Log($"[LobbyService] {playerId} rejoined their match");
        }

        /// <summary>The live connection of a logged-in player, or null.</summary>
        private static NetworkConnectionToClient FindConnection(PlayerId playerId)
        {
            var authenticator = NetworkManager.singleton != null
                ? NetworkManager.singleton.authenticator as TacticsAuthenticator
                : null;
            var conn = authenticator?.ActiveSessions.TryGet(playerId);
            if (conn != null) return conn;

            foreach (var candidate in NetworkServer.connections.Values)
            {
                if (candidate != null && candidate.authenticationData is PlayerId pid && pid.Equals(playerId))
                    return candidate;
            }
            return null;
        }
    }
}
