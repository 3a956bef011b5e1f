using System.Collections.Generic;
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Campaign;
using UnityEngine;

namespace TacticsGame.Match
{
  /// <summary>
  /// MatchService is the server registry of the live MatchInstances: which matches
  /// exist and which match each player is in. Each match gets a world position of its
  /// own, so the battle layouts of two matches never overlap.
  /// A battle id is (matchId &lt;&lt; 16) | mapIndex, so match ids are 1..65535.
  /// </summary>
  public class MatchService : MonoBehaviour
  {
    public const uint MaxMatchId = 65535;
    public const float MatchSpacing = 1000f;  // Distance between the origins of two matches' worlds

    [Tooltip("Prefab with NetworkIdentity + MatchInstance (registered as a spawnable prefab).")]
    [SerializeField] private GameObject _matchPrefab;

    private readonly Dictionary<uint, MatchInstance> _matches = new Dictionary<uint, MatchInstance>();
    private readonly Dictionary<uint, int> _slotByMatch = new Dictionary<uint, int>();
    private readonly Dictionary<PlayerId, uint> _matchByPlayer = new Dictionary<PlayerId, uint>();
    private uint _lastMatchId;

    public static MatchService Instance { get; private set; }

    private void Awake()
    {
      Instance = this;
    }

    private void OnDestroy()
    {
      if (Instance == this)
        Instance = null;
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
      if (!_matches.TryGetValue(matchId, out var match))
        return null;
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
      if (!_matchByPlayer.TryGetValue(playerId, out var matchId))
        return null;
      var match = GetMatch(matchId);
      if (match == null || match.GetPlayerData(playerId) == null)
      {
        _matchByPlayer.Remove(playerId);
        return null;
      }
      return match;
    }

    /// <summary>Spawns and initializes a new match for the campaign at a free world position.</summary>
    public MatchInstance CreateMatch(CampaignData campaign)
    {
      if (campaign == null)
      {
        Debug.LogError("[MatchService] CreateMatch: no campaign");
        return null;
      }

      uint matchId = NextFreeMatchId();
      int slot = NextFreeSlot();
      var position = new Vector3(slot * MatchSpacing, 0f, 0f);

      var go = Instantiate(_matchPrefab);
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
    /// Puts a player in no other match into the match; a player already in it is
    /// rebound to the connection. Callers check that the match is joinable.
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

      _matchByPlayer[playerId] = matchId;
      match.AddPlayer(playerId, conn);
      return true;
    }

    /// <summary>Gives a returning player (new connection) back their slot; false when they hold none.</summary>
    public bool RebindPlayer(PlayerId playerId, NetworkConnectionToClient conn)
    {
      var match = GetMatchOfPlayer(playerId);
      if (match == null)
        return false;
      if (match.State == MatchState.Ended || match.State == MatchState.Teardown)
        return false;
      return match.RebindPlayer(playerId, conn);
    }

    /// <summary>Takes the player out of their match; returns the match left, or null.</summary>
    public MatchInstance RemovePlayerFromMatch(PlayerId playerId)
    {
      var match = GetMatchOfPlayer(playerId);
      _matchByPlayer.Remove(playerId);
      if (match == null)
        return null;
      match.RemovePlayer(playerId);
      return match;
    }

    /// <summary>Tears the match down, destroys it on every peer and forgets it.</summary>
    public void DestroyMatch(uint matchId)
    {
      if (!_matches.TryGetValue(matchId, out var match))
        return;
      Forget(matchId);

      if (match == null)
        return;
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
        if (kv.Value == matchId)
          leaving.Add(kv.Key);
      }
      foreach (var pid in leaving)
        _matchByPlayer.Remove(pid);
    }

    private uint NextFreeMatchId()
    {
      do
      {
        _lastMatchId = (_lastMatchId % MaxMatchId) + 1;
      } while (_matches.ContainsKey(_lastMatchId));
      return _lastMatchId;
    }

    private int NextFreeSlot()
    {
      var used = new HashSet<int>(_slotByMatch.Values);
      int slot = 0;
      while (used.Contains(slot))
        slot++;
      return slot;
    }
  }
}
