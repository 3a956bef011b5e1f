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
    /// The lobby: the campaign catalogue (read on clients too, to fill the
    /// campaign dropdown), match creation for players, the way back to the lobby,
    /// and the server's connection bookkeeping around matches:
    /// <list type="bullet">
    /// <item>a closed connection releases its login session
    /// (<see cref="TacticsAuthenticator.OnConnectionClosed"/>) and keeps its match
    /// slot for a later rebind (<see cref="OnPlayerDisconnected"/>);</item>
    /// <item>a player whose <see cref="TacticsPlayer"/> is added while they still
    /// hold a match slot is rebound to it (<see cref="MatchService.RebindPlayer"/>).</item>
    /// </list>
    /// </summary>
    public class LobbyService : MonoBehaviour
    {
        /// <summary>Resources folder holding the <see cref="CampaignData"/> assets.</summary>
        public const string CampaignsFolder = "Campaigns";

        [Tooltip("Campaigns offered in the lobby; those in Resources/Campaigns are added.")]
        [SerializeField] private List<CampaignData> _campaigns = new List<CampaignData>();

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
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[LobbyService] a second LobbyService was added; keeping the first");
                Destroy(this);
                return;
            }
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
            var byName = new Dictionary<string, CampaignData>(StringComparer.Ordinal);
            if (_campaigns != null)
            {
                foreach (var c in _campaigns)
                {
                    if (c != null && !byName.ContainsKey(c.name)) byName[c.name] = c;
                }
            }
            foreach (var c in Resources.LoadAll<CampaignData>(CampaignsFolder))
            {
                if (c != null && !byName.ContainsKey(c.name)) byName[c.name] = c;
            }

            var list = new List<CampaignData>(byName.Values);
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

        /// <summary>
        /// Server: creates a match for <paramref name="campaign"/> through
        /// <see cref="MatchService"/> and puts every listed player that is connected
        /// into it. Null when the match cannot be created or nobody could join.
        /// </summary>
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

        /// <summary>
        /// Server: takes the player out of their match (if any) and puts their
        /// player object back in the lobby state, visible to the lobby only.
        /// </summary>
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

        /// <summary>
        /// Server: the connection <paramref name="conn"/> of <paramref name="playerId"/>
        /// is gone (closed, or replaced by a newer login). Their match keeps the slot
        /// for a rebind; a stale connection is ignored. Safe to call more than once.
        /// </summary>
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
