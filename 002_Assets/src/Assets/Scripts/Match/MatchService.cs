using System.Collections.Generic;
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Campaign;
using UnityEngine;

namespace TacticsGame.Match
{
    /// <summary>
    /// Server registry of the live <see cref="MatchInstance"/>s: the source of
    /// truth for which matches exist and which match each player is in.
    ///
    /// Creates matches (spawns the match prefab at a world position of its own, so
    /// the battle layouts of two matches never overlap), assigns players to them
    /// after validation, rebinds returning players to their slot, and destroys
    /// matches. Match ids are 1..65535: a battle id is <c>(matchId &lt;&lt; 16) | mapIndex</c>.
    /// Match objects are not match-scoped in interest management, so every client
    /// sees every match (the lobby lists them).
    /// </summary>
    public class MatchService : MonoBehaviour
    {
        /// <summary>Largest match id (battle ids keep the match id in their upper 16 bits).</summary>
        public const uint MaxMatchId = 65535;

        /// <summary>Distance between the origins of two matches' worlds.</summary>
        public const float MatchSpacing = 1000f;

        [Tooltip("Prefab with NetworkIdentity + MatchInstance (registered as a spawnable prefab). Falls back to Resources/'MatchInstance'.")]
        [SerializeField] private GameObject _matchPrefab;

        private readonly Dictionary<uint, MatchInstance> _matches = new Dictionary<uint, MatchInstance>();
        private readonly Dictionary<uint, int> _slotByMatch = new Dictionary<uint, int>();
        private readonly Dictionary<PlayerId, uint> _matchByPlayer = new Dictionary<PlayerId, uint>();
        private uint _lastMatchId;

        /// <summary>The scene's match service (its registry is filled on the server only).</summary>
        public static MatchService Instance { get; private set; }

        /// <summary>The live matches on the server.</summary>
        public IEnumerable<MatchInstance> Matches => _matches.Values;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[MatchService] a second MatchService was added; keeping the first");
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (!NetworkServer.active && (_matches.Count > 0 || _matchByPlayer.Count > 0))
            {
                _matches.Clear();
                _slotByMatch.Clear();
                _matchByPlayer.Clear();
            }
        }

        /// <summary>The live match with this id, or null.</summary>
        public MatchInstance GetMatch(uint matchId)
        {
            if (!_matches.TryGetValue(matchId, out var match)) return null;
            if (match == null)
            {
                Forget(matchId);
                return null;
            }
            return match;
        }

        /// <summary>The match the player holds a slot in, or null.</summary>
        public MatchInstance GetMatchOfPlayer(PlayerId playerId)
        {
            if (!_matchByPlayer.TryGetValue(playerId, out var matchId)) return null;
            var match = GetMatch(matchId);
            if (match == null || match.GetPlayerData(playerId) == null)
            {
                _matchByPlayer.Remove(playerId);
                return null;
            }
            return match;
        }

        /// <summary>
        /// Spawns a new match for <paramref name="campaign"/> at a free world
        /// position and initializes it. Null when no id or prefab is available.
        /// </summary>
        public MatchInstance CreateMatch(CampaignData campaign)
        {
            if (campaign == null)
            {
                Debug.LogError("[MatchService] CreateMatch: no campaign");
                return null;
            }

            uint matchId = NextFreeMatchId();
            if (matchId == 0)
            {
                Debug.LogError($"[MatchService] CreateMatch: all {MaxMatchId} match ids are in use");
                return null;
            }

            int slot = NextFreeSlot();
            var position = new Vector3(slot * MatchSpacing, 0f, 0f);

            var prefab = _matchPrefab != null ? _matchPrefab : Resources.Load<GameObject>("MatchInstance");
            GameObject go;
            if (prefab != null)
            {
                go = Instantiate(prefab);
            }
            else
            {
                go = new GameObject("MatchInstance");
                go.AddComponent<NetworkIdentity>();
                go.AddComponent<MatchInstance>();
            }
            go.transform.position = position;
            go.name = $"Match_{matchId}_{campaign.name}";

            var match = go.GetComponent<MatchInstance>();
            if (match == null)
            {
                Debug.LogError("[MatchService] match prefab has no MatchInstance component");
                Destroy(go);
                return null;
            }

            NetworkServer.Spawn(go);
            _matches[matchId] = match;
            _slotByMatch[matchId] = slot;
            match.Initialize(matchId, campaign);
            Debug.Log($"[MatchService] created match {matchId} ('{campaign.name}') at {position}");
            return match;
        }

        /// <summary>
        /// Puts the player into the match after checking that the match exists and
        /// can take them (<see cref="MatchInstance.IsJoinable"/>) and that they are in
        /// no other match. A player already in this match is rebound to
        /// <paramref name="conn"/>.
        /// </summary>
        public bool AssignPlayerToMatch(PlayerId playerId, uint matchId, NetworkConnectionToClient conn)
        {
            if (!playerId.IsValid || conn == null)
            {
                Debug.LogWarning("[MatchService] AssignPlayerToMatch: no player id or connection");
                return false;
            }

            var match = GetMatch(matchId);
            if (match == null)
            {
                Debug.LogWarning($"[MatchService] AssignPlayerToMatch: match {matchId} not found");
                return false;
            }

            var current = GetMatchOfPlayer(playerId);
            if (current == match)
                return match.RebindPlayer(playerId, conn);
            if (current != null)
            {
                Debug.LogWarning($"[MatchService] {playerId} is already in match {current.MatchId}");
                return false;
            }

            if (!match.IsJoinable)
            {
                Debug.LogWarning($"[MatchService] match {matchId} is not joinable (state {match.State})");
                return false;
            }

            _matchByPlayer[playerId] = matchId;
            match.AddPlayer(playerId, conn);
            return true;
        }

        /// <summary>
        /// Gives a returning player (new connection, same PlayerId) back the slot
        /// they hold in a match. False when they hold none.
        /// </summary>
        public bool RebindPlayer(PlayerId playerId, NetworkConnectionToClient conn)
        {
            var match = GetMatchOfPlayer(playerId);
            if (match == null) return false;
            if (match.State == MatchState.Ended || match.State == MatchState.Teardown) return false;
            return match.RebindPlayer(playerId, conn);
        }

        /// <summary>
        /// Takes the player out of their match (the match destroys itself through
        /// <see cref="DestroyMatch"/> when it empties). Returns the match left, or null.
        /// </summary>
        public MatchInstance RemovePlayerFromMatch(PlayerId playerId)
        {
            var match = GetMatchOfPlayer(playerId);
            _matchByPlayer.Remove(playerId);
            if (match == null) return null;
            match.RemovePlayer(playerId);
            return match;
        }

        /// <summary>Tears the match down, destroys it on every peer and forgets it.</summary>
        public void DestroyMatch(uint matchId)
        {
            if (!_matches.TryGetValue(matchId, out var match))
                return;
            Forget(matchId);

            if (match == null) return;
            match.Teardown();
            NetworkServer.Destroy(match.gameObject);
            Debug.Log($"[MatchService] destroyed match {matchId}");
        }

        private void Forget(uint matchId)
        {
            _matches.Remove(matchId);
            _slotByMatch.Remove(matchId);
            var leaving = new List<PlayerId>();
            foreach (var kv in _matchByPlayer)
            {
                if (kv.Value == matchId) leaving.Add(kv.Key);
            }
            foreach (var pid in leaving) _matchByPlayer.Remove(pid);
        }

        private uint NextFreeMatchId()
        {
            for (uint i = 0; i < MaxMatchId; i++)
            {
                uint candidate = (_lastMatchId % MaxMatchId) + 1;
                _lastMatchId = candidate;
                if (!_matches.ContainsKey(candidate)) return candidate;
            }
            return 0;
        }

        private int NextFreeSlot()
        {
            var used = new HashSet<int>(_slotByMatch.Values);
            int slot = 0;
            while (used.Contains(slot)) slot++;
            return slot;
        }
    }
}
