using UnityEngine;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TurnBasedStrategyFramework.Unity.Cells;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Deployment;
using TacticsGame.AI;
using TacticsGame.Units.Data;
using TacticsGame.Roster;

namespace TacticsGame.Battle
{
    /// <summary>
    /// Server-side owner of one battle: player numbers and connections, registered units, dead-unit
    /// GUIDs, the Temper journal and per-player AI controllers. Clients get the grid and their
    /// battle binding through RPCs and SyncVars.
    /// </summary>
    public class BattleInstance : NetworkBehaviour, IBattleContext, IGridContext
    {
        [Header("Map Configuration")]
        [Tooltip("Unit prefab for spawning units. Must have NetworkUnit component.")]
        [SerializeField] private GameObject _unitPrefab;

        private MapConfig _mapConfig;

        [SyncVar] private uint _battleId;
        [SyncVar(hook = nameof(OnBattleStateChanged))] private BattleState _state;
        [SyncVar] private string _mapDataId;

        private GameState _gameState;
        private DeploymentManager _deploymentManager;
        private UnitLookup _unitLookup;
        private UnityCellManager _cellManager;
        private TacticsCellManager _tacticsCellManager;
        private UnityEngine.Tilemaps.Tilemap _dataTilemap;
        [SyncVar] private bool _gridReady;

        /// <summary>
        /// Human players are numbered from 1, and number 0 always means PvE in this class. Numbers
        /// are never reused: RemovePlayer leaves _nextPlayerNumber alone, so a removed player who
        /// joins again gets a new number.
        /// </summary>
        private readonly Dictionary<PlayerId, int> _playerIdToNumber = new Dictionary<PlayerId, int>();
        private readonly Dictionary<int, PlayerId> _numberToPlayerId = new Dictionary<int, PlayerId>();
        private readonly Dictionary<int, NetworkConnectionToClient> _playerConnections = new Dictionary<int, NetworkConnectionToClient>();
        private int _nextPlayerNumber = 1;

        private readonly List<NetworkUnit> _units = new List<NetworkUnit>();
        /// <summary>
        /// GUIDs of player units that started dying, grouped by player number. They are read at
        /// battle end to persist roster losses.
        /// </summary>
        private readonly Dictionary<int, List<string>> _deadGuidsByPlayer = new Dictionary<int, List<string>>();

        /// <summary>
        /// Battle-scoped per-unit Temper journal. Persists for the
        /// lifetime of this battle and is read/written through the
        /// Journal* mutators below for state that needs cross-context
        /// memory: moved-this-turn, kill stamps, ally deaths.
        /// Cleared when the battle instance tears down.
        ///
        /// <para>Keyed by the unit's stable persistent GUID so a unit
        /// that is respawned during the battle doesn't lose its clock.</para>
        /// </summary>
        private readonly Dictionary<string, BattlePersistentUnitState> _temperJournal
            = new Dictionary<string, BattlePersistentUnitState>();

        /// <summary>
        /// Per-battle tick clock, advanced on every Temper journal write
        /// so dependent projections know to recompute.
        /// </summary>
        public TraitTickClock TemperTickClock { get; } = new TraitTickClock();

        /// <summary>
        /// AI controllers keyed by player number, where 0 is the PvE controller. Lookups also test
        /// the component for null.
        /// </summary>
        private readonly Dictionary<int, PvEAIController> _aiControllers = new Dictionary<int, PvEAIController>();

        public uint BattleId => _battleId;
        public BattleState State => _state;
        public string MapDataId => _mapDataId;
        public BattleInstance Battle => this;
        public int PlayerCount => _playerIdToNumber.Count;
        public GameState GameState => _gameState;
        public DeploymentManager DeploymentManager => _deploymentManager;
        public UnityCellManager CellManager => _cellManager;
        public TacticsCellManager TacticsCellManager => _tacticsCellManager;
        public UnitLookup UnitLookup => _unitLookup;
        public UnityEngine.Tilemaps.Tilemap DataTilemap => _dataTilemap;
        public bool IsReady => _gridReady && _cellManager != null;
        public IReadOnlyList<NetworkUnit> Units => _units;

        public event Action<IGridContext> GridReady;

        public static event Action<BattleInstance> BattleStartedOnClient;
        public event Action<BattleState> BattleStateChanged;
        public event Action<Match.BattleResult> BattleEnded;

        internal Match.MatchInstance ParentMatch => _parentMatch;
        private Match.MatchInstance _parentMatch;

        #region Unity Lifecycle

        private void Awake()
        {
            bool needsInitComponents = false;

            _gameState = GetComponent<GameState>();
            if (_gameState == null)
            {
                _gameState = gameObject.AddComponent<GameState>();
                needsInitComponents = true;
            }

            _deploymentManager = GetComponent<DeploymentManager>();
            if (_deploymentManager == null)
            {
                _deploymentManager = gameObject.AddComponent<DeploymentManager>();
                needsInitComponents = true;
            }

            // These components were added after the NetworkIdentity was built, so its behaviour
            // list is rebuilt to include them.
            if (needsInitComponents)
            {
                var ni = GetComponent<NetworkIdentity>();
                if (ni != null)
                    ni.InitializeNetworkBehaviours();
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // OnStartClient can fire BEFORE Awake on the client when Mirror
            // spawns this prefab — re-fetch in case Awake's GetComponent
            // returned null.
            if (_gameState == null)
                _gameState = GetComponent<GameState>();
            if (_deploymentManager == null)
                _deploymentManager = GetComponent<DeploymentManager>();

            FindGridComponents();

            // Wire DeploymentManager client-side so DisplayDeploymentZone etc.
            // can run when the local player enters deployment. The server
            // assigns its own copies in its Initialize path; the client needs
            // its own. Without this, late-joiners can't compute their zone
            // and the client just sits there with no zone rendered.
            if (!isServer && _deploymentManager != null)
            {
                _deploymentManager.SetBattleContext(this);
                _deploymentManager.SetGameState(_gameState);
                _deploymentManager.SetMapConfig(_mapConfig);
            }

            // Late joiners receive _gridReady already true through the
            // initial SyncVar state and miss RpcOnGridReady, so the
            // client-side grid is initialized here instead.
            if (_gridReady && !isServer && _cellManager != null)
            {
                _cellManager.enabled = false;
                _cellManager.Initialize();
                _cellManager.enabled = true;
                GridReady?.Invoke(this);
                Debug.Log($"[BattleInstance] Late-join client grid ready for battle {_battleId}");
            }

            // Raised after the late-join grid setup above, so a listener can check IsReady.
            BattleStartedOnClient?.Invoke(this);

            // Late-join rendezvous: if a NetworkUnit's OnStartClient ran
            // before this battle was available on the client, its binding
            // is still missing. Walk this battle's units and re-attempt
            // the bind now that the context is in place.
            if (!isServer)
            {
                // Scans every NetworkUnit in the scene. Units whose battle id differs belong to
                // another battle and are skipped.
                var units = FindObjectsByType<NetworkUnit>(FindObjectsSortMode.None);
                foreach (var u in units)
                {
                    if (u == null) continue;
                    if (u.UnitBattleId != _battleId) continue;
                    u.TryBindToThisBattleFromClient(this);
                }
            }
        }

        public MapConfig MapConfig => _mapConfig;

        #endregion

        #region Server - Initialization

        [Server]
        public void Initialize(uint battleId, BattleRequest request)
        {
            Initialize(battleId, request, null);
        }

        [Server]
        public void Initialize(uint battleId, BattleRequest request, Match.MatchInstance parentMatch)
        {
            _battleId = battleId;
            _mapDataId = request.MapDataId;
            _parentMatch = parentMatch;

            Debug.Log($"[BattleInstance] Initializing battle {battleId} for map {request.MapDataId}");

            // Order matters: ConfigureOwnedComponents passes on the _mapConfig found here, and
            // InitializeGrid needs _cellManager.
            FindGridComponents();
            ConfigureOwnedComponents();
            InitializeGrid();
        }

        private void FindGridComponents()
        {
            _cellManager = GetComponentInChildren<UnityCellManager>(true);
            _tacticsCellManager = GetComponentInChildren<TacticsCellManager>(true);
            _unitLookup = GetComponentInChildren<UnitLookup>(true);
            _mapConfig = GetComponent<MapConfig>();

            // Find DataTilemap by name since it's not tagged as a valid walkability layer
            var tilemaps = GetComponentsInChildren<UnityEngine.Tilemaps.Tilemap>(true);
            foreach (var tilemap in tilemaps)
            {
                // The name must match exactly and the first match wins. If no tilemap matches,
                // _dataTilemap keeps its previous value.
                if (tilemap.gameObject.name == "DataLayer")
                {
                    _dataTilemap = tilemap;
                    break;
                }
            }

            if (_unitLookup == null && _cellManager != null)
            {
                // Added on the cell manager's object, so a prefab without a UnitLookup still gets
                // one.
                _unitLookup = _cellManager.gameObject.AddComponent<UnitLookup>();
            }

            if (_cellManager == null)
                Debug.LogError("[BattleInstance] Prefab missing UnityCellManager");
            if (_tacticsCellManager == null)
                Debug.LogError("[BattleInstance] Prefab missing TacticsCellManager");
            if (_mapConfig == null)
                Debug.LogError("[BattleInstance] Layout prefab missing MapConfig component on root");
        }

        [Server]
        private void ConfigureOwnedComponents()
        {
            // Configure DeploymentManager with unit prefab
            if (_unitPrefab != null && _deploymentManager != null)
            {
                _deploymentManager.SetUnitPrefab(_unitPrefab);
            }
            else if (_unitPrefab == null)
            {
                Debug.LogWarning("[BattleInstance] No unit prefab assigned - deployment will fail");
            }

            _gameState?.SetMapConfig(_mapConfig);
            if (_parentMatch != null)
                _gameState?.SetMatchInstance(_parentMatch);

            if (_gameState != null)
            {
                // Each subscription made here has a matching removal in Teardown.
                _gameState.AllPlayersReady += OnAllPlayersReady;
                _gameState.CombatEnded += OnCombatEnded;
                // Temper turn boundary: hook GameState.TurnStarted so traits
                // that reset on "your turn start" can run their per-turn tick.
                _gameState.TurnStarted += OnTurnStartedServer;
            }

            // World-event bus: NetworkUnit raises this when a unit starts
            // dying. Lets us track per-player corpses for roster
            // persistence without a back-reference from the unit.
            NetworkUnit.PendingDeathStarted += OnUnitPendingDeath;

            // Temper evaluator refresh hooks: fire when any unit's health,
            // position or movement points change so dependent trait
            // projections recompute.
            NetworkUnit.ServerHealthChangedAny += OnAnyHealthChangedForTemper;
            // These NetworkUnit events are static, so every battle's handlers see every unit's
            // changes. Each handler drops units that are not in its own _units.
            NetworkUnit.ServerPositionChangedAny += OnAnyPositionChangedForTemper;
            NetworkUnit.ServerMovementPointsChangedAny += OnAnyMovementPointsChangedForTemper;

            // The server wires the same GameState, context and MapConfig that clients wire in
            // OnStartClient.
            _deploymentManager?.SetGameState(_gameState);
            _deploymentManager?.SetBattleContext(this);
            _deploymentManager?.SetMapConfig(_mapConfig);

            Debug.Log($"[BattleInstance] Configured owned components for battle {_battleId}");
        }

        [Server]
        private void InitializeGrid()
        {
            if (_cellManager != null)
            {
                _cellManager.enabled = false;
                _cellManager.Initialize();
                _cellManager.enabled = true;
            }

            // Set _gridReady BEFORE emitting GridReady so server-side
            // subscribers see the flag as true within the invocation. The
            // SyncVar still propagates to clients via the normal sync.
            _gridReady = true;
            GridReady?.Invoke(this);

            // Tell currently-connected clients the grid is ready so they
            // initialize their own copy of the grid.
            RpcOnGridReady();

            Debug.Log($"[BattleInstance] Grid initialized for battle {_battleId}");
        }

        #endregion

        #region Server - Player Management

        /// <summary>
        /// Unknown players get 0, the same number used for PvE units.
        /// </summary>
        public int GetPlayerNumber(PlayerId playerId)
        {
            if (!_playerIdToNumber.TryGetValue(playerId, out int playerNumber))
                return 0;
            return playerNumber;
        }

        public PlayerId GetPlayerId(int playerNumber)
        {
            if (!_numberToPlayerId.TryGetValue(playerNumber, out var playerId))
                return PlayerId.None;
            return playerId;
        }

        [Server]
        public int AddPlayer(PlayerId playerId, NetworkConnectionToClient conn)
        {
            // The same PlayerId again gets no new number: the existing one is returned after the
            // rebind.
            if (_playerIdToNumber.TryGetValue(playerId, out int existing))
            {
                // Rebind path: the SAME PlayerId reconnected on a fresh
                // NetworkConnection while the battle is still running.
                // Without this branch, the new connection produced a
                // duplicate registration that left the client parked with
                // no roster and no deploy UI.
                RebindPlayerConnection(playerId, conn);
                return existing;
            }

            // Post-increment, so the first player added is P1 and the second is P2.
            int playerNumber = _nextPlayerNumber++;
            _playerIdToNumber[playerId] = playerNumber;
            _numberToPlayerId[playerNumber] = playerId;
            _playerConnections[playerNumber] = conn;

            _gameState?.RegisterPlayer(conn, playerNumber);
            WireTacticsPlayer(conn, playerNumber);

            Debug.Log($"[BattleInstance] Added player {playerId} as P{playerNumber} to battle {_battleId}");
            return playerNumber;
        }

        /// <summary>
        /// Re-point an existing player record at a fresh
        /// <see cref="NetworkConnectionToClient"/>. Used when the same
        /// PlayerId reconnects mid-battle. The original connection entry
        /// in _playerConnections is overwritten.
        ///
        /// <para>After the rebind, the new identity is wired with this
        /// battle/player/GameState/DeploymentManager, owned NetworkUnits
        /// are re-authorized to the new connection and the player's
        /// auto-battle state is reconciled. AddPlayer delegates here when
        /// an existing PlayerId maps to this battle.</para>
        /// </summary>
        [Server]
        public void RebindPlayerConnection(PlayerId playerId, NetworkConnectionToClient newConn)
        {
            if (!_playerIdToNumber.TryGetValue(playerId, out int playerNumber))
            {
                Debug.LogWarning($"[BattleInstance] RebindPlayerConnection: {playerId} not in battle {_battleId}");
                return;
            }
            // With no usable identity nothing changes, and the old connection entry stays in
            // place.
            if (newConn == null || newConn.identity == null)
            {
                Debug.LogWarning("[BattleInstance] RebindPlayerConnection: newConn or identity is null");
                return;
            }

            // oldConn is null if this number had no connection entry.
            _playerConnections.TryGetValue(playerNumber, out var oldConn);
            _playerConnections[playerNumber] = newConn;

            // Update GameState's connection→player maps so server-side
            // lookups that key off the connection resolve back to the
            // right playerNumber for the new conn.
            _gameState?.RebindPlayer(playerNumber, oldConn, newConn);

            WireTacticsPlayer(newConn, playerNumber);

            // Re-authorize this player's NetworkUnits onto the new
            // connection; existing authority doesn't follow automatically.
            foreach (var u in _units)
            {
                if (u == null) continue;
                if (u.PlayerNumber != playerNumber) continue;
                var id = u.netIdentity;
                if (id == null) continue;
                // No owner yet → assign to the new conn.
                // Owned by another (old) connection → move to the new one.
                if (id.connectionToClient == null)
                {
                    id.AssignClientAuthority(newConn);
                }
                else if (id.connectionToClient != newConn)
                {
                    id.RemoveClientAuthority();
                    id.AssignClientAuthority(newConn);
                }
            }

            // Re-apply the player's auto-battle setting for the new connection.
            ReconcileAutoBattleForPlayer(playerNumber);

            Debug.Log($"[BattleInstance] Rebound player {playerId} → P{playerNumber} (battle {_battleId}) on new conn");
        }

        /// <summary>
        /// Plumb the player wiring onto the connection's TacticsPlayer: set
        /// the authoritative P number, assign it to this battle and its
        /// netId, and hand over the shared GameState + DeploymentManager.
        /// </summary>
        [Server]
        private void WireTacticsPlayer(NetworkConnectionToClient conn, int playerNumber)
        {
            // A connection without a TacticsPlayer gets no wiring at all, including the late
            // roster send.
            var tacticsPlayer = conn.identity?.GetComponent<TacticsPlayer>();
            if (tacticsPlayer == null) return;

            // This runs for both new players and rebinds. In Deployment the roster is sent
            // straight away below; players wired before deployment get theirs from
            // SendRosterToPlayers in StartDeployment.
            tacticsPlayer.ServerSetPlayerNumber(playerNumber);
            tacticsPlayer.ServerAssignToBattle(_battleId);
            tacticsPlayer.ServerSetBattleNetId(netId);
            tacticsPlayer.ServerSetGameState(_gameState);
            tacticsPlayer.ServerSetDeploymentManager(_deploymentManager);
            // A new battle starts unready (the flag of the previous map would refuse every deploy).
            tacticsPlayer.ServerResetReadyState();

            // A player wired in after deployment began missed SendRosterToPlayers.
            if (_state == BattleState.Deployment && RosterService.Instance != null)
                SendRosterToOnePlayerAsync(RosterService.Instance, GetPlayerId(playerNumber), tacticsPlayer, _mapConfig?.allowRecruits ?? true).Forget("BattleInstance.WireTacticsPlayer");
        }

        [Server]
        public void RemovePlayer(PlayerId playerId)
        {
            if (!_playerIdToNumber.TryGetValue(playerId, out int playerNumber))
                return;

            // Units owned by this number, its AI controller and its dead-GUID list are left in
            // place.
            _playerIdToNumber.Remove(playerId);
            _numberToPlayerId.Remove(playerNumber);
            _playerConnections.Remove(playerNumber);

            Debug.Log($"[BattleInstance] Removed player {playerId} from battle {_battleId}");
        }

        public NetworkConnectionToClient GetPlayerConnection(int playerNumber)
        {
            _playerConnections.TryGetValue(playerNumber, out var conn);
            return conn;
        }

        #endregion

        #region Server - Unit Management

        [Server]
        public void RegisterUnit(NetworkUnit unit)
        {
            if (unit == null) return;

            // Diagnostic: detect registration on an already-occupied cell.
            // The registration is not refused — the unit's NetworkIdentity is
            // already spawned, and skipping the bind would leave it tracked
            // server-side without a battle context. The real guard belongs
            // at the spawn site; here we only log the corrupted state.
            if (_unitLookup != null)
            {
                var existing = _unitLookup.GetUnitAt(unit.CellPosition);
                if (existing != null && existing != unit)
                {
                    Debug.LogError(
                        $"[INVARIANT VIOLATED] BattleInstance.RegisterUnit: cell " +
                        $"{unit.CellPosition} already occupied by #{existing.netId} " +
                        $"({existing.name}); registering #{unit.netId} ({unit.name}) " +
                        $"anyway (would orphan the NetworkIdentity if we refused). " +
                        $"Pre-spawn gate in DeploymentManager.SpawnFromPersistent failed " +
                        $"— investigate.");
                }
            }

            // The unit is tracked and given its context before GameState and the lookup see it.
            // The Temper refresh runs last, once all of those are in place.
            _units.Add(unit);
            InjectContext(unit);
            _gameState?.RegisterUnit(unit);
            _unitLookup?.Register(unit, unit.CellPosition);

            // Bind to this battle on every observing client.
            unit.RpcBindToBattle(netId);

            // Initial Temper projection for the newly registered unit.
            TacticsGame.Traits.TemperEvaluator.RefreshProjection(unit, this);

            Debug.Log($"[BattleInstance] Registered unit #{unit.netId} in battle {_battleId}");
        }

        [Server]
        public void UnregisterUnit(NetworkUnit unit)
        {
            if (unit == null) return;

            // Only _units and the lookup change here. The Temper journal keeps the unit's entry
            // under its GUID for a respawn.
            _units.Remove(unit);
            _unitLookup?.Unregister(unit, unit.CellPosition);

            Debug.Log($"[BattleInstance] Unregistered unit #{unit.netId} from battle {_battleId}");
        }

        /// <summary>
        /// World-event handler. NetworkUnit raises PendingDeathStarted the
        /// moment a unit starts dying. We record the unit's PersistentGuid
        /// in a per-player bucket here so roster persistence can identify
        /// dead units at battle end without a back-reference from the unit.
        /// </summary>
        private void OnUnitPendingDeath(NetworkUnit unit)
        {
            // The static event also fires for units of other battles; ProcessUnitPendingDeath
            // ignores those through its _units check.
            if (!isServer || unit == null) return;
            ProcessUnitPendingDeath(unit);
        }

        [Server]
        internal void ProcessUnitPendingDeath(NetworkUnit unit)
        {
            if (unit == null) return;
            if (!_units.Contains(unit)) return;

            // Ally bookkeeping runs before the GUID guard below, so a dying unit without a GUID
            // still marks its allies.
            if (unit.PlayerNumber != 0)
            {
                // First-Ally-Died bookkeeping (Temper, for every living
                // ally of the dying unit's player). Sets a per-battle
                // journal bit that the stat-block fold honors.
                int dyingPlayerNum = unit.PlayerNumber;
                foreach (var ally in _units)
                {
                    if (ally == null) continue;
                    if (ally == unit) continue;       // skip the dying unit itself
                    if (ally.IsPendingDeath) continue;
                    if (ally.PlayerNumber != dyingPlayerNum) continue;
                    // Each call bumps the tick clock and refreshes that ally once.
                    JournalSetFirstAllyDied(ally);
                }
            }

            string guid = unit.PersistentGuid;
            if (string.IsNullOrEmpty(guid)) return; // pve / pure-recruit guard
            int playerNumber = unit.PlayerNumber;
            if (playerNumber == 0) return; // PvE unit

            if (!_deadGuidsByPlayer.TryGetValue(playerNumber, out var list))
            {
                list = new List<string>();
                _deadGuidsByPlayer[playerNumber] = list;
            }
            list.Add(guid);
        }

        public void InjectContext(NetworkUnit unit)
        {
            if (unit == null)
                return;

            unit.SetBattleContext(this);
        }

        public void InjectContext(Abilities.NetworkAbility ability)
        {
            if (ability == null)
                return;

            ability.InitializeNetworkAbility(_cellManager, _gameState);
        }

        #endregion

        #region Server - Battle Flow

        /// <summary>
        /// When all human players are Ready, GameState emits
        /// AllPlayersReady and we transition into combat.
        /// </summary>
        [Server]
        private void OnAllPlayersReady()
        {
            Debug.Log($"[BattleInstance] All players ready - starting combat for battle {_battleId}");
            StartCombat();
        }

        [Server]
        private void OnCombatEnded(Combat.CombatResult result)
        {
            Debug.Log($"[BattleInstance] Combat ended for battle {_battleId} - winner: Player {result.WinnerPlayerNumber}");
            EndBattle(result.WinnerPlayerNumber);
        }

        [Server]
        public void StartDeployment()
        {
            if (_state != BattleState.WaitingForPlayers)
            {
                Debug.LogWarning($"[BattleInstance] Cannot start deployment - wrong state: {_state}");
                return;
            }

            _state = BattleState.Deployment;
            SendRosterToPlayers();
            _deploymentManager?.SpawnPvEUnits();
            _gameState?.StartDeploymentPhase();

            Debug.Log($"[BattleInstance] Battle {_battleId} entering deployment phase");
        }

        [Server]
        public void StartWithSurvivors()
        {
            if (_state != BattleState.WaitingForPlayers)
            {
                Debug.LogWarning($"[BattleInstance] Cannot start with survivors - wrong state: {_state}");
                return;
            }

            _state = BattleState.Deployment;
            _deploymentManager?.SpawnPvEUnits();
            // The state moves to Deployment synchronously, so StartCombat's Deployment check
            // passes once the async deploy finishes. This path skips the roster send and
            // GameState's deployment phase.
            StartWithSurvivorsAsync().Forget("BattleInstance.StartWithSurvivors");
        }

        [Server]
        private async Task StartWithSurvivorsAsync()
        {
            var rosterService = RosterService.Instance;
            if (rosterService != null && _deploymentManager != null)
            {
                // Iterates a copy, because the awaits below let players be added or removed in the
                // meantime.
                foreach (var kvp in _playerConnections.ToList())
                {
                    int playerNumber = kvp.Key;
                    var playerId = GetPlayerId(playerNumber);
                    if (!playerId.IsValid) continue;

                    var roster = await rosterService.GetVeteranRosterAsync(playerId);
                    // Re-read after the await, so a player removed while the roster loaded is
                    // skipped.
                    if (!_playerConnections.TryGetValue(playerNumber, out var conn)) continue;
                    var availablePositions = _deploymentManager.GetAvailableSpawnPositions(playerNumber).ToList();
                    // A cap of 4 with 6 free positions deploys 4 units. With no MapConfig the cap
                    // falls back to the position count.
                    int unitCap = _mapConfig?.maxUnitsPerPlayer ?? availablePositions.Count;
                    int spawnIndex = 0;

                    foreach (var unit in roster)
                    {
                        // Only units that have battled before are auto-deployed. The rest are
                        // skipped without using a slot.
                        if (!unit.HasBattled) continue;
                        if (spawnIndex >= availablePositions.Count || spawnIndex >= unitCap) break;

                        var unitData = UnitDataRegistry.GetUnitData(unit.UnitDataId);
                        if (unitData == null) continue;

                        _deploymentManager.DeployPersistentUnit(conn, playerNumber, availablePositions[spawnIndex], unitData, unit);
                        spawnIndex++;
                    }

                    Debug.Log($"[BattleInstance] Auto-deployed {spawnIndex}/{roster.Count} survivors for P{playerNumber}");
                }
            }

            Debug.Log($"[BattleInstance] Battle {_battleId} auto-deployed survivors, starting combat");
            // Runs even with no roster service or deployment manager, so combat can start with no
            // player units deployed.
            StartCombat();
        }

        [Server]
        private void SendRosterToPlayers()
        {
            var rosterService = RosterService.Instance;
            if (rosterService == null) return;

            bool allowRecruits = _mapConfig?.allowRecruits ?? true;

            foreach (var kvp in _playerConnections)
            {
                int playerNumber = kvp.Key;
                var conn = kvp.Value;

                if (conn?.identity == null) continue;

                var player = conn.identity.GetComponent<TacticsPlayer>();
                if (player == null) continue;

                var playerId = GetPlayerId(playerNumber);
                if (!playerId.IsValid) continue;

                SendRosterToOnePlayerAsync(rosterService, playerId, player, allowRecruits).Forget("BattleInstance.SendRosterToPlayers");
            }
        }

        [Server]
        private async Task SendRosterToOnePlayerAsync(RosterService rosterService, PlayerId playerId, TacticsPlayer player, bool allowRecruits)
        {
            var rosterInfo = await rosterService.BuildRosterInfoForClientAsync(playerId);
            // The player may be destroyed during the await. Unity's null check then skips the
            // send.
            if (player != null)
                player.ServerSendRosterToClient(rosterInfo, allowRecruits);
        }

        [Server]
        public void StartCombat()
        {
            if (_state != BattleState.Deployment)
            {
                Debug.LogWarning($"[BattleInstance] Cannot start combat - wrong state: {_state}");
                return;
            }

            // Set before InitializePvEAI and StartGame, so any TurnStarted raised from StartGame
            // passes the InProgress check in OnTurnStartedServer.
            _state = BattleState.InProgress;
            InitializePvEAI();
            _gameState?.StartGame();

            Debug.Log($"[BattleInstance] Battle {_battleId} starting combat");
        }

        [Server]
        private void InitializePvEAI()
        {
            // The PvE controller is created only if PvE units are present when combat starts.
            int pveUnitCount = _units.Count(u => u != null && u.PlayerNumber == 0);
            Debug.Log($"[BattleInstance] InitializePvEAI: {_units.Count} total units, {pveUnitCount} PvE (player 0)");

            if (pveUnitCount > 0)
            {
                EnsureAiController(0);
            }

            // Pre-create AI controllers for any player whose
            // TacticsPlayer.AutoBattleEnabled is already true at battle
            // start; otherwise such a player would stay idle, since turns
            // only dispatch into existing controllers. Later toggles go
            // through ReconcileAutoBattleForPlayer.
            foreach (var pc in _playerConnections.Values)
            {
                if (pc?.identity == null) continue;
                var tp = pc.identity.GetComponent<TacticsPlayer>();
                if (tp != null && tp.AutoBattleEnabled)
                    EnsureAiController(tp.PlayerNumber);
            }
        }

        /// <summary>
        /// Lazy-create the per-battle <see cref="PvEAIController"/> for
        /// <paramref name="playerNumber"/> if one doesn't exist. Idempotent
        /// — second call returns the existing instance.
        /// </summary>
        [Server]
        private PvEAIController EnsureAiController(int playerNumber)
        {
            // The null test also catches a destroyed component left in the map.
            if (_aiControllers.TryGetValue(playerNumber, out var existing) && existing != null)
                return existing;

            var aiController = gameObject.AddComponent<PvEAIController>();
            aiController.Initialize(_gameState, _unitLookup, playerNumber);
            _aiControllers[playerNumber] = aiController;
            Debug.Log($"[BattleInstance] Created AI controller for player {playerNumber} in battle {_battleId}");
            return aiController;
        }

        /// <summary>
        /// Reconcile the AI controller for a player with their current
        /// TacticsPlayer.AutoBattleEnabled SyncVar. Called at turn start
        /// and on reconnect so a SyncVar flip during combat takes effect.
        ///
        /// PvE (player 0) is never torn down — its AI controller was
        /// created at battle init and runs unconditionally.
        /// </summary>
        [Server]
        private void ReconcileAutoBattleForPlayer(int playerNumber)
        {
            if (playerNumber == 0) return;

            if (!_playerConnections.TryGetValue(playerNumber, out var conn) || conn?.identity == null) return;
            var tp = conn.identity.GetComponent<TacticsPlayer>();
            if (tp == null) return;

            bool wantAI = tp.AutoBattleEnabled;
            bool hasAI = _aiControllers.TryGetValue(playerNumber, out var existing)
                         && existing != null;

            // Already matching, so there is nothing to create or tear down.
            if (wantAI == hasAI) return;

            if (wantAI)
            {
                var created = EnsureAiController(playerNumber);
                // Catch up immediately if the player is already on the
                // clock when the toggle lands.
                created.TryKickIfMyTurn();
                Debug.Log($"[BattleInstance] Reconcile: created AI controller for P{playerNumber} (SyncVar=true)");
            }
            else
            {
                // Shutdown runs before Destroy, because Destroy only takes effect at the end of
                // the frame.
                existing.Shutdown();
                Destroy(existing);
                _aiControllers.Remove(playerNumber);
                Debug.Log($"[BattleInstance] Reconcile: tore down stale AI controller for P{playerNumber} (SyncVar=false)");
            }
        }

        /// <summary>
        /// Scenario-script entry point for AutoBattle. Directly enables or
        /// disables the per-battle <see cref="PvEAIController"/> for a
        /// player, bypassing <see cref="TacticsPlayer"/>'s command channel;
        /// the player's AutoBattleEnabled SyncVar is set to match, so the
        /// turn-start reconcile keeps the choice.
        ///
        /// Enabling also calls <see cref="PvEAIController.TryKickIfMyTurn"/>
        /// so an already-active player begins their AI turn on the same
        /// tick. Refuses to act on the PvE player (whose AI is owned here
        /// and always runs).
        /// </summary>
        [Server]
        public void ServerSetAutoBattle(int playerNumber, bool enabled)
        {
            if (playerNumber == 0)
            {
                Debug.LogWarning($"[BattleInstance] ServerSetAutoBattle: refusing to toggle PvE AI");
                return;
            }

            // The SyncVar is set even when enabling is deferred below, so the turn-start reconcile
            // creates the controller later.
            if (_playerConnections.TryGetValue(playerNumber, out var conn))
                conn?.identity?.GetComponent<TacticsPlayer>()?.ServerSetAutoBattle(enabled);

            if (enabled)
            {
                // Defer until the battle has actually entered InProgress;
                // the player then gets the AI via the TurnStarted-driven
                // ReconcileAutoBattleForPlayer path.
                if (_state != BattleState.InProgress)
                {
                    Debug.Log($"[BattleInstance] ServerSetAutoBattle({playerNumber}, on) deferred — battle not in progress");
                    return;
                }

                var aiController = EnsureAiController(playerNumber);
                aiController.TryKickIfMyTurn();
                return;
            }

            // Disable: tear down the AI controller, if any.
            if (_aiControllers.TryGetValue(playerNumber, out var existing) && existing != null)
            {
                existing.Shutdown();
                Destroy(existing);
            }
            // Removed even when the entry was null or missing.
            _aiControllers.Remove(playerNumber);
            Debug.Log($"[BattleInstance] Removed AI controller for player {playerNumber}");
        }

        /// <summary>
        /// Refresh projections for traits whose trigger watches OTHER units'
        /// HP (HunterTrigger: "when you attack a target below X% HP" — so
        /// when a defender's HP changes, attackers watching that defender
        /// must be re-evaluated). The unit whose HP changed is refreshed
        /// first. Worst-case O(units²) per event, but battles are small
        /// and this only fires on damage/heal events.
        /// </summary>
        private void OnAnyHealthChangedForTemper(NetworkUnit u)
        {
            if (u == null) return;
            // Only units of this battle are handled, since the event is static.
            if (!_units.Contains(u)) return;
            // Refresh the unit whose own HP changed.
            TacticsGame.Traits.TemperEvaluator.RefreshProjection(u, this);
            // Refresh dependent units whose trigger watches this unit's HP,
            // so their icon text and projected values stay current.
            for (int i = 0; i < _units.Count; i++)
            {
                var other = _units[i];
                // Only living units with the Hunter trigger depend on another unit's HP. With 10
                // units, one HP change costs at most 10 refreshes.
                if (other == null || other == u) continue;
                if (other.IsPendingDeath) continue;
                if (!HasHunterTemper(other)) continue;
                TacticsGame.Traits.TemperEvaluator.RefreshProjection(other, this);
            }
        }

        /// <summary>
        /// Re-evaluate Temper for any living unit within 4-way Manhattan
        /// distance 2 of the moved unit (the moved unit included).
        /// </summary>
        private void OnAnyPositionChangedForTemper(NetworkUnit u)
        {
            if (u == null) return;
            if (!_units.Contains(u)) return;
            var pos = u.CellPosition;
            for (int i = 0; i < _units.Count; i++)
            {
                var other = _units[i];
                if (other == null) continue;
                if (other.IsPendingDeath) continue;
                // Manhattan distance: a move to (3,5) refreshes a unit at (4,6), since 1+1 = 2,
                // but not one at (5,6), since 2+1 = 3.
                int dx = Mathf.Abs(other.CellPosition.x - pos.x);
                int dy = Mathf.Abs(other.CellPosition.y - pos.y);
                if (dx + dy <= 2)
                    TacticsGame.Traits.TemperEvaluator.RefreshProjection(other, this);
            }
        }

        /// <summary>
        /// Re-evaluate Temper for a single unit when its movement points
        /// change. Other units are not refreshed here.
        /// </summary>
        private void OnAnyMovementPointsChangedForTemper(NetworkUnit u)
        {
            if (u == null) return;
            if (!_units.Contains(u)) return;
            TacticsGame.Traits.TemperEvaluator.RefreshProjection(u, this);
        }

        /// <summary>True when the unit carries a Temper trait whose trigger
        /// is AttackingTargetBelowHpFraction. Used by the HP-change refresh
        /// handler to selectively re-evaluate only units whose projection
        /// depends on OTHER units' HP.</summary>
        private static bool HasHunterTemper(NetworkUnit u)
        {
            if (u == null) return false;
            if (string.IsNullOrEmpty(u.TemperTraitId)) return false;
            var trait = TacticsGame.Traits.TraitDataRegistry.Get(u.TemperTraitId);
            return trait != null && trait.Trigger == TacticsGame.Traits.TraitTrigger.AttackingTargetBelowHpFraction;
        }

        /// <summary>
        /// Turn-start handler from GameState.TurnStarted. Ticks per-turn
        /// Temper state for the new active player's units, then reconciles
        /// that player's auto-battle setting.
        /// </summary>
        private void OnTurnStartedServer(int playerNumber)
        {
            // Turns outside combat, such as during deployment, tick nothing.
            if (_state != BattleState.InProgress) return;
            TickTraitsOnTurnStart(playerNumber);
            // Mid-combat AutoBattle changes apply on the next turn boundary.
            if (playerNumber != 0)
                ReconcileAutoBattleForPlayer(playerNumber);
        }

        [Server]
        private void TickTraitsOnTurnStart(int activePlayerNumber)
        {
            // Stamp the current turn first so per-turn stateful
            // archetypes read a fresh value when they are evaluated below.
            int tick = _gameState != null ? _gameState.TurnNumber : 0;
            // Iterates a copy, so changes to _units during the refreshes cannot break the loop.
            // CurrentTurn is GameState.TurnNumber, or 0 when there is no GameState.
            foreach (var u in _units.ToArray())
            {
                if (u == null || u.IsPendingDeath) continue;
                // PvE units pass the check below on every player's turn start. With P1 and P2,
                // they reset and tick at both players' turns.
                u.TemperContext.CurrentTurn = tick;

                // Units of the active player (and PvE units) get their
                // per-turn journal reset and bloodthirst tick; everyone
                // else just has their projection refreshed.
                if (u.PlayerNumber == activePlayerNumber
                    || u.PlayerNumber == 0)
                {
                    // Reset per-unit per-turn journal bits at the unit's own turn.
                    JournalSetMovedThisTurn(u, false);
                    // Bloodlust tick advances ONLY during the unit's own
                    // player's turn.
                    TickBloodthirstOwnTurn(u);
                }
                else
                {
                    // Other players' units only get their projection refreshed; their journal bits
                    // are left as they are.
                    TacticsGame.Traits.TemperEvaluator.RefreshProjection(u, this);
                }
            }
        }

        [Server]
        public void EndBattle(int winnerPlayerNumber)
        {
            // Only runs from InProgress. Repeat calls, and calls after Teardown, do nothing.
            if (_state != BattleState.InProgress)
                return;

            // The state changes before the async save, so a second EndBattle during the save is
            // refused.
            _state = BattleState.Ended;

            Debug.Log($"[BattleInstance] Battle {_battleId} ended - winner: Player {winnerPlayerNumber}");

            EndBattleAsync(winnerPlayerNumber).Forget("BattleInstance.EndBattle");
        }

        [Server]
        private async Task EndBattleAsync(int winnerPlayerNumber)
        {
            var result = CreateBattleResult(winnerPlayerNumber);
            // The roster is saved before BattleEnded and the parent match hear of the result.
            // ConfigureAwait(true) resumes on Unity's main-thread context for those calls.
            await PersistRosterChangesAsync().ConfigureAwait(true);

            BattleEnded?.Invoke(result);
            _parentMatch?.OnBattleEnded(result);
        }

        [Server]
        private async Task PersistRosterChangesAsync()
        {
            var rosterService = RosterService.Instance;
            if (rosterService == null) return;

            // Campaign settings decide whether survivors are healed between
            // maps and whether dead units are lost permanently.
            bool healBetweenMaps = _parentMatch?.Campaign?.healBetweenMaps ?? true;
            // Both settings default to true when there is no parent match or campaign.
            bool permadeath = _parentMatch?.Campaign?.enablePermadeath ?? true;

            var unitsByPlayer = new Dictionary<int, List<NetworkUnit>>();
            foreach (var unit in _units)
            {
                if (unit == null) continue;
                int pn = unit.PlayerNumber;
                // PvE units and units without a GUID are never persisted.
                if (pn == 0) continue;
                if (string.IsNullOrEmpty(unit.PersistentGuid)) continue;
                if (!unitsByPlayer.TryGetValue(pn, out var list))
                {
                    list = new List<NetworkUnit>();
                    unitsByPlayer[pn] = list;
                }
                list.Add(unit);
            }

            // The union of both sources, so a player whose units all died is still saved.
            var allPlayers = new HashSet<int>();
            foreach (var pn in unitsByPlayer.Keys)
                allPlayers.Add(pn);
            foreach (var pn in _deadGuidsByPlayer.Keys)
                allPlayers.Add(pn);

            // Players are saved one after another; each await completes before the next player
            // starts.
            foreach (int playerNumber in allPlayers)
            {
                var playerId = GetPlayerId(playerNumber);
                if (!playerId.IsValid) continue;

                unitsByPlayer.TryGetValue(playerNumber, out var survivors);
                _deadGuidsByPlayer.TryGetValue(playerNumber, out var deadGuids);

                if (survivors == null)
                    survivors = new List<NetworkUnit>();
                if (deadGuids == null)
                    deadGuids = new List<string>();

                await rosterService.SavePostBattleResultsAsync(playerId, survivors, deadGuids, healBetweenMaps, permadeath).ConfigureAwait(true);
                Debug.Log($"[BattleInstance] Persisted roster for P{playerNumber}: {survivors.Count} survivors, {deadGuids.Count} dead");
            }
        }

        [Server]
        private Match.BattleResult CreateBattleResult(int winnerPlayerNumber)
        {
            return new Match.BattleResult
            {
                BattleId = _battleId,
                WinnerPlayerNumber = winnerPlayerNumber,
                IsPvE = _mapConfig != null && _mapConfig.hasPvEUnits,
                TotalTurns = _gameState?.TurnNumber ?? 0
            };
        }

        [Server]
        public void Teardown()
        {
            // There is no state check, so Teardown runs from any state. It leaves the battle in
            // Teardown, which both EndBattle and StartDeployment refuse.
            _state = BattleState.Teardown;

            Debug.Log($"[BattleInstance] Tearing down battle {_battleId}");

            // Destroys from a copy, then clears the list.
            foreach (var unit in _units.ToArray())
            {
                if (unit != null)
                {
                    NetworkServer.Destroy(unit.gameObject);
                }
            }
            _units.Clear();
            _temperJournal.Clear();

            _unitLookup?.Clear();
            _playerIdToNumber.Clear();
            _numberToPlayerId.Clear();
            _playerConnections.Clear();

            // The static subscriptions must be removed, or this torn-down instance would keep
            // handling every unit's events.
            NetworkUnit.PendingDeathStarted -= OnUnitPendingDeath;
            NetworkUnit.ServerHealthChangedAny -= OnAnyHealthChangedForTemper;
            NetworkUnit.ServerPositionChangedAny -= OnAnyPositionChangedForTemper;
            NetworkUnit.ServerMovementPointsChangedAny -= OnAnyMovementPointsChangedForTemper;

            if (_gameState != null)
            {
                _gameState.AllPlayersReady -= OnAllPlayersReady;
                _gameState.CombatEnded -= OnCombatEnded;
                _gameState.TurnStarted -= OnTurnStartedServer;
            }

            foreach (var aiController in _aiControllers.Values)
            {
                if (aiController != null)
                {
                    aiController.Shutdown();
                    Destroy(aiController);
                }
            }
            _aiControllers.Clear();

            if (_deploymentManager != null)
            {
                _deploymentManager.SetGameState(null);
                _deploymentManager.SetBattleContext(null);
            }
            _gameState = null;
            _deploymentManager = null;
        }

        #endregion

        #region Client RPCs

        /// <summary>
        /// Broadcast that client-side grid initialization should occur.
        /// The server host skips it (it already initialized in
        /// InitializeGrid); remote clients find their grid components,
        /// initialize the cell manager, flag the grid ready and raise
        /// GridReady.
        /// </summary>
        [ClientRpc]
        private void RpcOnGridReady()
        {
            // The host already initialized its grid in InitializeGrid.
            if (isServer) return;
            FindGridComponents();
            if (_cellManager != null)
            {
                _cellManager.enabled = false;
                _cellManager.Initialize();
                _cellManager.enabled = true;
            }
            _gridReady = true;
            GridReady?.Invoke(this);
            Debug.Log($"[BattleInstance] Client grid ready for battle {_battleId}");
        }

        #endregion

        #region SyncVar Hooks

        private void OnBattleStateChanged(BattleState oldState, BattleState newState)
        {
            BattleStateChanged?.Invoke(newState);
        }

        #endregion

        #region Temper Trait Mutators

        /// <summary>
        /// Record whether a unit has used a movement-consuming action this
        /// turn. Written both to the journal (under the unit's
        /// <c>PersistentGuid</c>) and to the unit's Temper context.
        /// Cleared at the unit's own turn start.
        /// </summary>
        [Server]
        public void JournalSetMovedThisTurn(NetworkUnit unit, bool value)
        {
            if (unit == null) return;
            // Journal and context are written together, so a unit later seeded from the journal
            // matches.
            GetOrCreateJournalEntry(unit).MovedThisTurnAction = value;
            unit.TemperContext.MovedThisTurnAction = value;
            BumpAndRefresh(unit);
        }

        /// <summary>
        /// Record the turn this unit's killing blow landed on.
        /// <c>null</c> clears the stamp (used by
        /// <see cref="TickBloodthirstOwnTurn"/> at the boundary).
        ///
        /// <para>The journal entry's
        /// <see cref="BattlePersistentUnitState.OwnTurnsSinceKill"/>
        /// counter resets to zero whenever this setter is invoked.</para>
        /// </summary>
        [Server]
        public void JournalSetKilledOnTurn(NetworkUnit unit, int? turn)
        {
            if (unit == null) return;
            var e = GetOrCreateJournalEntry(unit);
            e.KilledOnTurn = turn;
            unit.TemperContext.KilledOnTurn = turn;
            // Both branches zero the counter: a new kill and an explicit clear each start the
            // count over.
            if (turn.HasValue)
            {
                e.OwnTurnsSinceKill = 0;
                unit.TemperContext.OwnTurnsSinceKill = 0;
                // Latch the first-kill gate for the rest of the battle.
                unit.TemperContext.FirstKillLanded = true;
            }
            else
            {
                // Explicit clear (called from TickBloodthirstOwnTurn) —
                // reset the elapsed-counter so the next kill seeds fresh.
                e.OwnTurnsSinceKill = 0;
                unit.TemperContext.OwnTurnsSinceKill = 0;
            }
            BumpAndRefresh(unit);
        }

        /// <summary>
        /// Advance <c>OwnTurnsSinceKill</c> by one. Server-only. Clears
        /// the kill stamp (<see cref="JournalSetKilledOnTurn"/> with
        /// null) the moment the counter would exceed one.
        ///
        /// <para>Called from <see cref="TickTraitsOnTurnStart"/> for each
        /// unit of the newly active player (and PvE units).</para>
        /// </summary>
        [Server]
        private void TickBloodthirstOwnTurn(NetworkUnit unit)
        {
            if (unit == null) return;
            // No-op when the stamp is empty — nothing to advance.
            if (!unit.TemperContext.KilledOnTurn.HasValue) return;

            // Kill during P1's turn: the counter is 0. At the next P1 turn start, next = 1 and the
            // stamp is kept. At the one after, next = 2 and the stamp is cleared. So the stamp
            // outlasts exactly one own turn start.
            int next = unit.TemperContext.OwnTurnsSinceKill + 1;
            if (next > 1)
            {
                // Bloodlust is satisfied after one own-turn-start; clear
                // the kill stamp entirely.
                JournalSetKilledOnTurn(unit, null);
            }
            else
            {
                GetOrCreateJournalEntry(unit).OwnTurnsSinceKill = next;
                unit.TemperContext.OwnTurnsSinceKill = next;
                BumpAndRefresh(unit);
            }
        }

        /// <summary>
        /// Record that one or more allies of this unit have died
        /// during the battle. One-way bit.
        /// </summary>
        [Server]
        public void JournalSetFirstAllyDied(NetworkUnit unit)
        {
            if (unit == null) return;
            GetOrCreateJournalEntry(unit).FirstAllyDied = true;
            unit.TemperContext.FirstAllyDied = true;
            BumpAndRefresh(unit);
        }

        /// <summary>
        /// Seed the unit's Temper context with its stored journal entry.
        /// MovedThisTurnAction / KilledOnTurn / OwnTurnsSinceKill /
        /// FirstAllyDied are per-unit per-battle — they live in the
        /// journal so a respawned unit doesn't lose the clock.
        /// </summary>
        [Server]
        public void SeedTemperContextFromJournal(NetworkUnit unit)
        {
            if (unit == null) return;
            // Units without a GUID, or with no entry yet, keep their current context values for
            // these four fields.
            if (!string.IsNullOrEmpty(unit.PersistentGuid)
                && _temperJournal.TryGetValue(unit.PersistentGuid, out var entry))
            {
                unit.TemperContext.MovedThisTurnAction = entry.MovedThisTurnAction;
                unit.TemperContext.KilledOnTurn        = entry.KilledOnTurn;
                unit.TemperContext.OwnTurnsSinceKill   = entry.OwnTurnsSinceKill;
                unit.TemperContext.FirstAllyDied       = entry.FirstAllyDied;
            }

            // FirstKillLanded is not journal-backed; it is derived from
            // the unit's kills in the current combat.
            unit.TemperContext.FirstKillLanded = unit.KillsThisCombat > 0;

            BumpAndRefresh(unit);
        }

        private BattlePersistentUnitState GetOrCreateJournalEntry(NetworkUnit unit)
        {
            string guid = unit.PersistentGuid ?? string.Empty;
            if (!_temperJournal.TryGetValue(guid, out var e))
            {
                e = new BattlePersistentUnitState();
                _temperJournal[guid] = e;
            }
            return e;
        }

        /// <summary>
        /// Bump the tick clock + re-evaluate Temper after a journal write.
        /// </summary>
        private void BumpAndRefresh(NetworkUnit unit)
        {
            // Bumped on every write, even when the value did not change.
            TemperTickClock.Current++;
            TacticsGame.Traits.TemperEvaluator.RefreshProjection(unit, this);
        }
        #endregion
    }
}
