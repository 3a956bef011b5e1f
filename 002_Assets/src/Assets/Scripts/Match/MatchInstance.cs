using System.Collections.Generic;
using TacticsGame.Battle;
using TacticsGame.Campaign;
using TacticsGame.Network;
using TacticsGame.Roster;
using Mirror;
using UnityEngine;

namespace TacticsGame.Match
{
  /// <summary>
  /// MatchInstance is a persistent container for a campaign playthrough.
  /// It manages player slots, delegates battle-specific work to BattleInstance,
  /// and handles transitions between battles in a campaign.
  ///
  /// Lifecycle:
  /// 1. MatchService spawns this and initializes it with a CampaignData
  /// 2. MatchInstance owns players and the campaign state
  /// 3. For each battle, MatchInstance spawns a layout prefab from the campaign
  /// 4. BattleInstance is on the layout prefab and manages combat
  /// 5. When battle ends, MatchInstance cleans up layout and loads next (or ends campaign)
  /// </summary>
  public class MatchInstance : NetworkBehaviour
  {
    // ===== NETWORK STATE =====

    [SyncVar] private uint _matchId;
    [SyncVar(hook = nameof(OnMatchStateChanged))] private MatchState _state;

    // Campaign sync - clients receive campaign ID to look up cached data
    [SyncVar] private int _currentBattleIndex;  // Index into campaign.mapEntries
    [SyncVar] private string _campaignId;       // CampaignData asset name
    [SyncVar] private int _totalMaps;           // Cached for label
    [SyncVar] private string _campaignName;     // For UI lookup
    [SyncVar] private int _playerCount;

    // The currently loaded battle layout (spawned/destroyed as maps change)
    [SyncVar] private uint _currentBattleNetId;

    // ===== SERVER STATE =====

    private readonly Dictionary<PlayerId, PlayerMatchData> _players = new Dictionary<PlayerId, PlayerMatchData>();
    private int _nextPlayerNumber = 1;
    private CampaignData _campaign;             // Server holds reference during match lifetime
    private BattleInstance _currentBattle;      // Server reference to spawned layout's BattleInstance
    private bool _lastBattleWasVictory;

    // Coroutines and server-side transition state.
    // These fields are NOT SyncVars - only the server uses them - save _maxPlayers, which IsJoinable reads on clients too.
    private Coroutine _autoAdvanceCoroutine;
    private bool _advancing;  // Guard against double-advance; set true on entry to AdvanceToNextBattle until StartBattleAtIndex
    [SyncVar] private int _maxPlayers = 2;        // Max players for current battle (set from MapConfig)

    // ===== PUBLIC PROPERTIES =====

    public uint MatchId => _matchId;
    public MatchState State => _state;
    public int CurrentBattleIndex => _currentBattleIndex;
    public int TotalMaps => _totalMaps;
    public CampaignData Campaign => _campaign;
    public string CampaignName => _campaignName;

    /// <summary>
    /// The battle layout's BattleInstance. Attempts recovery via NetworkClient.spawned
    /// if SyncVar hasn't had a chance to deliver the NetId yet.
    /// </summary>
    public BattleInstance CurrentBattle
    {
      get
      {
        // On the server the direct reference is set. Clients resolve the battle from the synced
        // netId instead. This returns null until the spawn has reached this client.
        if (_currentBattle != null) return _currentBattle;
        // 0 means no battle layout is spawned.
        if (_currentBattleNetId == 0) return null;
        if (NetworkClient.spawned.TryGetValue(_currentBattleNetId, out var ni))
          return ni.GetComponent<BattleInstance>();
        return null;
      }
    }

    /// <summary>True if match can accept new players.</summary>
    public bool IsJoinable => _state == MatchState.WaitingForPlayers && _playerCount < _maxPlayers ||
                              _state == MatchState.InBattle && _playerCount < _maxPlayers &&
                              CurrentBattle != null && CurrentBattle.State == BattleState.Deployment;

    /// <summary>Current active player count (SyncVar for client access).</summary>
    public int PlayerCount => _playerCount;
    /// <summary>
    /// _campaign is only assigned by Initialize on the server. On clients this is always false.
    /// </summary>
    public bool HasNextMap => _campaign != null && _campaign.GetNextMapIndex(_currentBattleIndex) >= 0;
    /// <summary>
    /// With no campaign reference, as on clients, this reports a checkpoint.
    /// </summary>
    public bool IsCheckpointAfterCurrentMap => _campaign?.IsCheckpointAfter(_currentBattleIndex) ?? true;

    // ===== EVENTS =====
    public event System.Action<MatchState> MatchStateChanged;
    public event System.Action<int, int> BattleIndexChanged;  // (currentBattleIndex, totalBattles)
    public event System.Action<int, bool, int, int> PlayerContinueStateChanged;  // (playerNumber, isReady, readyCount, totalPlayers)
    public event System.Action MatchCompleted;  // All battles done

    // ===== GLOBAL MATCH SPAWN/DESPAWN EVENTS =====
    // Fires on every client when any MatchInstance appears/disappears (e.g. during reconnection).
    public static event System.Action<MatchInstance> MatchSpawnedOnClient;
    public static event System.Action<MatchInstance> MatchDespawnedOnClient;

    // ===== SERVER INITIALIZATION =====

    /// <summary>
    /// Called on server after spawn to initialize the match.
    /// Uses CampaignData to load the appropriate layout prefab for each battle.
    /// </summary>
    [Server]
    public void Initialize(uint matchId, CampaignData campaign)
    {
      if (campaign == null)
      {
        Debug.LogError("[MatchInstance] Cannot initialize with null campaign");
        return;
      }

      _matchId = matchId;
      _campaign = campaign;
      // The asset name is what clients use to find their own copy of the campaign.
      _campaignId = campaign.name;  // Sync campaign ID for clients to look up
      _campaignName = campaign.campaignName;
      _totalMaps = campaign.MapCount;
      _currentBattleIndex = 0;

      // Get max players from the first battle's map config
      var firstLayout = campaign.GetLayoutPrefab(0);
      // If the first layout or its MapConfig is missing, the default of 2 stays until
      // StartBattleAtIndex reads the real config.
      if (firstLayout != null)
      {
        var config = firstLayout.GetComponent<TacticsGame.Deployment.MapConfig>();
        if (config != null)
          _maxPlayers = config.maxPlayers;
      }

      Debug.Log($"[MatchInstance] Initialized match {matchId} for campaign '{campaign.campaignName}' ({_totalMaps} maps)");
    }

    /// <summary>
    /// Add a player to this match. Called by MatchService after authentication.
    ///
    /// WARNING: Do not call AddPlayer() directly. Go through MatchService instead,
    /// which performs validation and tracks player state; calling this method directly
    /// bypasses those checks and can cause inconsistent match state.
    /// </summary>
    [Server]
    public int AddPlayer(PlayerId playerId, NetworkConnectionToClient conn)
    {
      if (_players.ContainsKey(playerId))
      {
        Debug.LogWarning($"[MatchInstance] Player {playerId} already in match {_matchId}");
        // A duplicate add returns the existing number. It does not re-register the connection or
        // interest.
        return _players[playerId].PlayerNumber;
      }

      // Numbers start at 1 and are never reused. With P1 and P2 joined and P1 removed, the next
      // join becomes P3.
      int playerNumber = _nextPlayerNumber++;
      var playerData = new PlayerMatchData(playerId, playerNumber, conn);
      _players[playerId] = playerData;

      _playerCount = _players.Count;

      // Set TacticsPlayer.MatchId and register interest for this match
      var tacticsPlayer = conn.identity?.GetComponent<TacticsPlayer>();
      if (tacticsPlayer != null)
        tacticsPlayer.ServerAssignToMatch(_matchId);
      var interestMgmt = TacticsMatchInterestManagement.Instance;
      if (interestMgmt != null)
      {
        // The connection may not have a player identity yet. Only the connection is then scoped to
        // the match.
        if (conn.identity != null)
          interestMgmt.SetIdentityMatch(conn.identity, _matchId);
        interestMgmt.SetConnectionMatch(conn, _matchId);
      }

      Debug.Log($"[MatchInstance] Added player {playerId} as P{playerNumber} to match {_matchId}");

      // Seed the player's roster with the campaign's rainbow roster bench
      // when configured for this campaign.
      if (_campaign != null && _campaign.seedRainbowRoster)
      {
        var roster = RosterService.Instance;
        // This is not awaited, so AddPlayer returns before seeding finishes.
        if (roster != null)
          roster.SeedRainbowRosterAsync(playerId).Forget("MatchInstance.SeedRainbowRoster", "AddPlayer");
      }

      // Start first battle if this is the first player
      if (_state == MatchState.WaitingForPlayers)
      {
        // Only the first join sees WaitingForPlayers, because StartBattleAtIndex moves the state
        // to InBattle. A player joining BetweenBattles is registered with the next battle when it
        // spawns.
        StartFirstBattle();
      }
      else if (_state == MatchState.InBattle && _currentBattle != null)
      {
        // Forward to layout's BattleInstance for reconnection
        _currentBattle.AddPlayer(playerId, conn);
      }

      return playerNumber;
    }

    /// <summary>
    /// Mark a player as disconnected but retain their identity in the match,
    /// so that reconnecting clients can reclaim the same player slot.
    /// </summary>
    [Server]
    public void MarkPlayerDisconnected(PlayerId playerId, NetworkConnectionToClient conn = null)
    {
      if (!_players.TryGetValue(playerId, out var playerData))
        return;

      // A late disconnect from an old session must not clear a connection that RebindPlayer has
      // already swapped in. A null conn clears the slot unconditionally.
      if (conn != null && playerData.Connection != null && playerData.Connection != conn)
      {
        Debug.Log($"[MatchInstance] MarkPlayerDisconnected({playerId}): ignoring stale conn (current is a newer session)");
        return;
      }

      // The slot stays in _players. PlayerCount and the continue ready count therefore still
      // include this player.
      playerData.Connection = null;
      Debug.Log($"[MatchInstance] Player {playerId} disconnected (slot held for rebind)");
    }

    /// <summary>
    /// Rebind a previously-disconnected player to a fresh connection, preserving
    /// PlayerNumber and squad/battle state.
    /// </summary>
    [Server]
    public bool RebindPlayer(PlayerId playerId, NetworkConnectionToClient newConn)
    {
      if (!_players.TryGetValue(playerId, out var playerData))
        return false;

      // This is checked before the slot is touched, so a failed rebind leaves the previous
      // connection in place.
      if (newConn == null || newConn.identity == null)
      {
        Debug.LogWarning($"[MatchInstance] Rebind {playerId}: new conn or identity is null");
        return false;
      }

      int playerNumber = playerData.PlayerNumber;

      // Swap the connection + identity on the same PlayerMatchData slot.
      playerData.Connection = newConn;

      // Re-bind identity → match for interest management.
      var tacticsPlayer = newConn.identity.GetComponent<TacticsPlayer>();
      if (tacticsPlayer != null)
        tacticsPlayer.ServerAssignToMatch(_matchId);
      var interestMgmt = TacticsMatchInterestManagement.Instance;
      if (interestMgmt != null)
      {
        interestMgmt.SetIdentityMatch(newConn.identity, _matchId);
        interestMgmt.SetConnectionMatch(newConn, _matchId);
      }

      // Forward rebind to the current battle instance so its Players dict
      // points at the new connection (RPC targets use these conns).
      // Reseed the temperament context of the player's own units from the journal.
      if (_state == MatchState.InBattle && _currentBattle != null)
      {
        _currentBattle.AddPlayer(playerId, newConn);

        int rebindPlayerNumber = _currentBattle.GetPlayerNumber(playerId);
        // A result of 0 skips reseeding.
        if (rebindPlayerNumber != 0)
        {
          foreach (var unit in _currentBattle.Units)
          {
            if (unit == null) continue;
            // Only the reconnecting player's own units are reseeded.
            if (unit.PlayerNumber != rebindPlayerNumber) continue;
            _currentBattle.SeedTemperContextFromJournal(unit);
          }
        }
      }

      Debug.Log($"[MatchInstance] Rebound player {playerId} to slot P{playerNumber} (match {_matchId})");
      return true;
    }

    /// <summary>
    /// Remove a player from this match (disconnect or leave handling).
    ///
    /// WARNING: Do not call RemovePlayer() directly. Go through MatchService instead,
    /// which performs validation and tracks player state; calling this method directly
    /// bypasses those checks and can cause inconsistent match state.
    /// </summary>
    [Server]
    public void RemovePlayer(PlayerId playerId)
    {
      if (!_players.TryGetValue(playerId, out var playerData))
        return;

      // Remove from current battle
      _currentBattle?.RemovePlayer(playerId);

      // Clear match interest management state
      var interestMgmt = TacticsMatchInterestManagement.Instance;
      var conn = playerData.Connection;
      // A disconnected slot has no connection. Its interest state is then left as it is.
      if (interestMgmt != null && conn != null)
      {
        interestMgmt.SetConnectionMatch(conn, 0);
        if (conn.identity != null)
          interestMgmt.SetIdentityMatch(conn.identity, 0);
      }

      _players.Remove(playerId);
      _playerCount = _players.Count;

      Debug.Log($"[MatchInstance] Removed player {playerId} from match {_matchId}");

      // Destroy match if empty
      if (_players.Count == 0 && _state != MatchState.Teardown)
      {
        // In Teardown the match is already being destroyed, so emptying it then requests no
        // further destroy.
        MatchService.Instance?.DestroyMatch(_matchId);
      }
    }

    /// <summary>Get player data as PlayerMatchData (for battle processes).</summary>
    public PlayerMatchData GetPlayerData(PlayerId playerId)
    {
      return _players.TryGetValue(playerId, out var data) ? data : null;
    }

    /// <summary>Get player data by player number.</summary>
    public PlayerMatchData GetPlayerByNumber(int playerNumber)
    {
      foreach (var player in _players.Values)
      {
        if (player.PlayerNumber == playerNumber)
          return player;
      }
      return null;
    }

    /// <summary>Returns a view of all player data (for iteration).</summary>
    public IEnumerable<PlayerMatchData> GetAllPlayers()
    {
      return _players.Values;
    }

    // ===== BATTLE MANAGEMENT =====

    /// <summary>Called when players are assigned - spawn layout prefab for first battle.</summary>
    [Server]
    private void StartFirstBattle()
    {
      Debug.Log($"[MatchInstance] Starting first battle for match {_matchId}");
      StartBattleAtIndex(0);
    }

    /// <summary>Start a battle at the given map index using campaign layout prefabs.</summary>
    [Server]
    private void StartBattleAtIndex(int mapIndex)
    {
      if (_campaign == null)
      {
        Debug.LogError("[MatchInstance] Cannot start battle - no campaign");
        return;
      }

      var layoutPrefab = _campaign.GetLayoutPrefab(mapIndex);
      if (layoutPrefab == null)
      {
        Debug.LogError($"[MatchInstance] Cannot start battle - layout prefab at index {mapIndex} not found");
        return;
      }

      _currentBattleIndex = mapIndex;
      // From here until the spawn completes, a second advance request is still rejected by the
      // state check, because the state is set to InBattle below.
      _advancing = false;  // Clear re-entrance guard now that the target index is committed

      // Spawn the layout prefab at this MatchInstance's position.
      var battleObj = Instantiate(layoutPrefab);
      // Each match's layout is placed at its own MatchInstance position.
      battleObj.transform.position = transform.position;
      // The match id and map index in the name keep concurrent battles distinguishable.
      battleObj.name = $"Battle_{_matchId}_{mapIndex}_{layoutPrefab.name}";

      _currentBattle = battleObj.GetComponent<BattleInstance>();
      if (_currentBattle == null)
      {
        Debug.LogError("[MatchInstance] Layout prefab missing BattleInstance component");
        Destroy(battleObj);
        return;
      }

      var mapConfig = battleObj.GetComponent<TacticsGame.Deployment.MapConfig>();
      if (mapConfig == null)
      {
        Debug.LogError($"[MatchInstance] Layout prefab '{layoutPrefab.name}' missing MapConfig component");
        Destroy(battleObj);
        return;
      }
      // Refreshed for every map, so IsJoinable follows the current layout's limit.
      _maxPlayers = mapConfig.maxPlayers;

      var networkIdentity = battleObj.GetComponent<NetworkIdentity>();
      // Spawning requires a NetworkIdentity, so one is added if the prefab lacks it.
      if (networkIdentity == null) networkIdentity = battleObj.AddComponent<NetworkIdentity>();
      // Links battle to match for interest management - always.
      // Must be set before NetworkServer.Spawn() because interest management
      // evaluates match membership during the spawn rebuild cycle.
      TacticsMatchInterestManagement.Instance?.SetIdentityMatch(networkIdentity, _matchId);
      NetworkServer.Spawn(battleObj);
      // The netId is assigned by Spawn, so it is read only afterwards.
      _currentBattleNetId = networkIdentity.netId;

      // Initialize battle with all players
      var request = new BattleRequest
      {
        MapDataId = layoutPrefab.name,
        PlayerIds = new List<PlayerId>(_players.Keys),
        MaxPlayers = _maxPlayers,
        IsPvE = mapConfig.hasPvEUnits,
        CampaignId = _campaignId,
        CampaignMapIndex = mapIndex
      };

      // The battle id packs the map index into the low 16 bits and the match id above it. For
      // example, match 3 on map 2 gives (3 << 16) | 2 = 196608 + 2 = 196610. Match id bits above
      // the 16th are shifted out of the uint.
      _currentBattle.Initialize((_matchId << 16) | (uint)mapIndex, request, this);

      // Register connections with the new battle instance
      foreach (var player in _players)
      {
        // Disconnected slots are listed in PlayerIds but not registered here. RebindPlayer adds
        // them when they return.
        if (player.Value.Connection != null)
          _currentBattle.AddPlayer(player.Key, player.Value.Connection);
      }

      // This is set before deployment starts, so a player joining during deployment is forwarded
      // to this battle.
      _state = MatchState.InBattle;

      // Decide whether to deploy immediately or let players position manually
      if (_campaign.ShouldAutoDeployAt(mapIndex))
      {
        _currentBattle.StartWithSurvivors();
        Debug.Log($"[MatchInstance] Started battle at index {mapIndex} for layout '{layoutPrefab.name}' (auto-deploy survivors)");
      }
      else
      {
        _currentBattle.StartDeployment();
        Debug.Log($"[MatchInstance] Started battle at index {mapIndex} for layout '{layoutPrefab.name}' (deployment phase)");
      }

      // Clients receive the index and total here because the SyncVars may not have arrived yet.
      RpcOnBattleStarted(mapIndex, _totalMaps);
    }

    /// <summary>Called by the layout prefab's BattleInstance when the battle ends.</summary>
    [Server]
    public void OnBattleEnded(BattleResult result)
    {
      Debug.Log($"[MatchInstance] Battle ended - winner: P{result.WinnerPlayerNumber}");

      // Update per-player stats based on win/loss
      foreach (var kvp in _players)
      {
        var player = kvp.Value;
        // Every result that is not a victory for this player counts as a loss, draws included.
        if (result.IsVictoryFor(player.PlayerNumber))
          player.BattlesWon++;
        else
          player.BattlesLost++;
        // Readiness from the previous intermission must not carry into the next one.
        player.ResetReadyState();  // Reset ready flag for next battle
      }

      _lastBattleWasVictory = result.IsVictory;  // Store result for use after cleanup

      // A victory with a map ahead goes between battles. A victory on the last map completes the
      // campaign. Defeat or a draw ends the match without scheduling a lobby return.
      if (result.IsVictory && HasNextMap)
      {
        // Determine auto-deploy for the next map before notifying clients.
        int nextMapIndex = _campaign.GetNextMapIndex(_currentBattleIndex);
        bool autoDeploy = _campaign.ShouldAutoDeployAt(nextMapIndex);
        // The last argument is always true on this path.
        RpcOnBattleEnded(result.WinnerPlayerNumber, result.IsVictory, true);

        if (autoDeploy)
        {
          // Auto-advance after a delay - no player action needed
          _state = MatchState.BetweenBattles;
          // The state is set before the coroutine starts, so its AdvanceToNextBattle passes the
          // BetweenBattles check.
          _autoAdvanceCoroutine = StartCoroutine(AutoAdvanceAfterDelay(0.6f));
        }
        else
        {
          // Player-controlled: wait for ready from players
          _state = MatchState.BetweenBattles;
        }
      }
      else if (result.IsVictory)
      {
        // Finished all required maps - campaign complete
        CompleteMatch();
      }
      else
      {
        // Defeat or draw - match ends
        _state = MatchState.Ended;
        RpcOnMatchCompleted();
      }
    }

    /// <summary>Called when a player clicks "Continue" to proceed to next battle.</summary>
    [Server]
    public void ServerPlayerReadyToContinue(int playerNumber)
    {
      // A player that sends ready twice sets the same flag again, so the count does not rise.
      if (_state != MatchState.BetweenBattles)
      {
        Debug.LogWarning("[MatchInstance] Cannot continue - not between battles");
        return;
      }

      var player = GetPlayerByNumber(playerNumber);
      if (player == null)
      {
        Debug.LogWarning($"[MatchInstance] Player {playerNumber} not found");
        return;
      }

      player.IsReadyToContinue = true;

      // Check if all players are ready
      int readyCount = 0;
      foreach (var p in _players.Values)
      {
        if (p.IsReadyToContinue)
          readyCount++;
      }

      Debug.Log($"[MatchInstance] Player {playerNumber} ready to continue ({readyCount}/{_players.Count})");

      // Sync ready state to all clients so everyone can see who is ready
      RpcPlayerContinueStateChanged(playerNumber, true, readyCount, _players.Count);

      // All players ready - advance to next battle
      if (readyCount >= _players.Count)
      {
        // _players.Count includes disconnected slots. A held slot that never sends ready blocks
        // the advance until RemovePlayer drops it.
        AdvanceToNextBattle();
      }
    }

    /// <summary>Auto-advance coroutine with delay.</summary>
    [Server]
    private System.Collections.IEnumerator AutoAdvanceAfterDelay(float delay)
    {
      yield return new WaitForSeconds(delay);
      _autoAdvanceCoroutine = null;  // Clear so AdvanceToNextBattle's StopCoroutine is a no-op
      AdvanceToNextBattle();
    }

    /// <summary>Advance to the next battle. Called when all players are ready or auto-advance triggers.</summary>
    [Server]
    private void AdvanceToNextBattle()
    {
      if (_advancing)
      {
        Debug.LogWarning("[MatchInstance] AdvanceToNextBattle ignored - already advancing");
        return;
      }
      if (_state != MatchState.BetweenBattles)
      {
        Debug.LogWarning($"[MatchInstance] AdvanceToNextBattle ignored - state is {_state}, not BetweenBattles");
        return;
      }
      // Set before anything else. A player's ready call and the auto-advance timer can both reach
      // here while the state is still BetweenBattles, and only the first one may tear down and
      // spawn. StartBattleAtIndex clears the flag.
      _advancing = true;

      // A ready call can arrive while the auto-advance timer is still pending. Stopping the timer
      // keeps it from firing a second advance into the next battle.
      if (_autoAdvanceCoroutine != null)
      {
        StopCoroutine(_autoAdvanceCoroutine);
        _autoAdvanceCoroutine = null;
      }

      if (_campaign == null)
      {
        Debug.LogError("[MatchInstance] Cannot advance - no campaign");
        return;
      }

      // The next index comes from the campaign and need not be _currentBattleIndex + 1. A negative
      // value means no map follows.
      int nextIndex = _campaign.GetNextMapIndex(_currentBattleIndex);
      if (nextIndex < 0)
      {
        Debug.Log("[MatchInstance] No more maps - completing match");
        CompleteMatch();
        return;
      }

      // The index is 0-based, so +1 gives the 1-based map shown in the log.
      Debug.Log($"[MatchInstance] Advancing to map {nextIndex + 1}/{_totalMaps}");

      // Tear down current battle layout
      if (_currentBattle != null)
      {
        // Teardown runs before the network destroy so the battle can clean up while still spawned.
        _currentBattle.Teardown();
        NetworkServer.Destroy(_currentBattle.gameObject);
        _currentBattle = null;
        // Cleared together so CurrentBattle does not resolve a destroyed layout on clients.
        _currentBattleNetId = 0;
      }

      StartBattleAtIndex(nextIndex);
    }

    /// <summary>Mark campaign as complete, notify players, and return ALL to lobby.</summary>
    [Server]
    private void CompleteMatch()
    {
      _state = MatchState.Ended;

      Debug.Log($"[MatchInstance] Match {_matchId} completed!");
      RpcOnMatchCompleted();

      // Return all players to lobby after a short delay so they see the victory scoreboard
      StartCoroutine(ReturnPlayersToLobbyDelayed(3f));
    }

    /// <summary>Return all players to lobby after a delay, then destroy this match.</summary>
    [Server]
    private System.Collections.IEnumerator ReturnPlayersToLobbyDelayed(float delay)
    {
      yield return new WaitForSeconds(delay);

      // Set before returning players, so a RemovePlayer that empties the match does not request
      // DestroyMatch a second time. The call below does that.
      _state = MatchState.Teardown;

      var lobbyService = LobbyService.Instance;
      if (lobbyService != null)
      {
        // Iterate over a copy so the loop stays valid if returning a player removes it from
        // _players.
        foreach (var pid in new List<PlayerId>(_players.Keys))
          lobbyService.ReturnPlayerToLobby(pid);
      }

      MatchService.Instance?.DestroyMatch(_matchId);
    }

    /// <summary>Teardown this match. Called before destroying.</summary>
    [Server]
    public void Teardown()
    {
      // The state is set first, so clients see Teardown before the layout is destroyed.
      _state = MatchState.Teardown;

      if (_autoAdvanceCoroutine != null)
      {
        StopCoroutine(_autoAdvanceCoroutine);
        _autoAdvanceCoroutine = null;
      }

      Debug.Log($"[MatchInstance] Tearing down match {_matchId}");

      if (_currentBattle != null)
      {
        _currentBattle.Teardown();
        NetworkServer.Destroy(_currentBattle.gameObject);
        _currentBattle = null;
        _currentBattleNetId = 0;
      }

      _players.Clear();
      _playerCount = 0;
    }

    // ===== CLIENT RPCs =====

    [ClientRpc]
    private void RpcOnBattleStarted(int mapIndex, int totalMaps)
    {
      Debug.Log($"[MatchInstance] Battle started: map {mapIndex + 1}/{totalMaps}");
      BattleIndexChanged?.Invoke(mapIndex, totalMaps);  // Notify subscribers on client
    }

    [ClientRpc]
    private void RpcOnBattleEnded(int winnerPlayerNumber, bool isVictory, bool hasNextMap)
    {
      Debug.Log($"[MatchInstance] Battle ended - winner: P{winnerPlayerNumber}, hasNext: {hasNextMap}");
    }

    /// <summary>Broadcast player ready state change to all clients.</summary>
    [ClientRpc]
    private void RpcPlayerContinueStateChanged(int playerNumber, bool isReady, int playersReady, int totalPlayers)
    {
      PlayerContinueStateChanged?.Invoke(playerNumber, isReady, playersReady, totalPlayers);
    }

    [ClientRpc]
    private void RpcOnMatchCompleted()
    {
      Debug.Log("[MatchInstance] Match completed!");
      MatchCompleted?.Invoke();
    }

    // ===== SYNCVAR HOOKS =====

    private void OnMatchStateChanged(MatchState oldState, MatchState newState)
    {
      // The hook runs where the SyncVar is received, so MatchStateChanged is a client-side event.
      // Server code reads _state directly.
      MatchStateChanged?.Invoke(newState);
    }

    // ===== CLIENT LIFECYCLE OVERRIDES =====

    public override void OnStartClient()
    {
      base.OnStartClient();
      MatchSpawnedOnClient?.Invoke(this);
    }

    public override void OnStopClient()
    {
      // Listeners are notified before base cleanup so they can still read this match's state.
      MatchDespawnedOnClient?.Invoke(this);
      base.OnStopClient();
    }
  }
}
