/*
 * Represents one connected player as a Mirror networked object that carries the player's synced
 * lobby, match, battle, ready and auto-battle state, and is the only path from that client's UI to
 * server-side game logic. Server-side setters write the SyncVars, and their hooks re-raise the new
 * values as C# events on clients. Client code calls Request* wrappers, which send Cmd* methods to
 * the server. Every Cmd* first passes ServerValidateCmd and then its own phase and state checks,
 * and then either acts at once or queues async roster work on a per-player command queue. Results
 * come back to the owning client through TargetRpc methods that raise static events. OnStartServer
 * must capture the connection's PlayerId and create that queue before any queued command can run,
 * and ServerMarkKicked later cancels the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using TacticsGame.Battle;
using TacticsGame.Campaign;
using TacticsGame.Combat;
using TacticsGame.Deployment;
using TacticsGame.Lobby;
using TacticsGame.Match;
using TacticsGame.Roster;
using TacticsGame.Units.Data;

namespace TacticsGame.Network
{
    public class TacticsPlayer : NetworkBehaviour
    {
/// <summary>
/// Written only through ServerSetPlayerNumber. This number is the index passed to GameState,
/// DeploymentManager, CrossMatchGuard and the battle's auto-battle setter, so every per-player
/// battle call depends on it.
/// </summary>
[SyncVar(hook = nameof(OnPlayerNumberChanged))]
        private int _playerNumber;

        /// <summary>
        /// Set by CmdSetReady and cleared by ServerResetReadyState and ServerReturnToLobby. While
        /// it is true, the undeploy, swap and deploy commands refuse to change the player's units.
        /// </summary>
        [SyncVar(hook = nameof(OnReadyStateChanged))]
        private bool _isReady;

        /// <summary>
        /// Gates most commands. Roster, recruit and match create or join need InLobby, while
        /// auto-battle and leave need InBattle. Both ServerAssignToMatch and ServerAssignToBattle
        /// move the player to InBattle.
        /// </summary>
        [SyncVar(hook = nameof(OnLobbyStateChanged))]
        private PlayerLobbyState _lobbyState;

        /// <summary>
        /// Passed to CrossMatchGuard so a unit netId sent by the client only resolves inside this
        /// player's own battle. ServerReturnToLobby resets it to 0.
        /// </summary>
        [SyncVar(hook = nameof(OnCurrentBattleIdChanged))]
        private uint _currentBattleId;

        /// <summary>
        /// 0 means "no match"; CurrentMatch returns null straight away in that case. CmdContinue
        /// also looks the match up by this id.
        /// </summary>
        [SyncVar(hook = nameof(OnCurrentMatchIdChanged))]
        private uint _currentMatchId;

        /// <summary>
        /// Holds the netId of the battle object's NetworkIdentity, not the battle id. On the owning
        /// client its hook turns it into a BattleInstance, and 0 means the player has left the
        /// battle.
        /// </summary>
        [SyncVar(hook = nameof(OnBattleNetIdChanged))]
        private uint _battleNetId;

        /// <summary>
        /// Mirrors the auto-battle toggle so the client UI can show it. The live battle is told
        /// separately by CmdSetAutoBattle.
        /// </summary>
        [SyncVar(hook = nameof(OnAutoBattleChanged))]
        private bool _autoBattleEnabled;

        /// <summary>
        /// Server-side reference supplied by ServerSetGameState and not synced. Deployment and
        /// end-turn commands refuse to act while it is null, and IsMyTurn falls back to
        /// BattleContext when it is null.
        /// </summary>
        private GameState? _gameState;
        /// <summary>
        /// Supplied by ServerSetDeploymentManager. Deploy, swap and undeploy commands stop with an
        /// error while it is null. CmdSetReady instead skips its unit-count check.
        /// </summary>
        private DeploymentManager? _deploymentManager;
        /// <summary>
        /// Only a fallback for CurrentMatch. It is reused only while its MatchId still equals
        /// _currentMatchId, so a stale entry from an earlier match is ignored rather than returned.
        /// </summary>
        private MatchInstance? _cachedMatch;

        /// <summary>
        /// Captured once in OnStartServer from the connection's authentication data.
        /// ServerValidateCmd compares against it on every command, and queued tasks copy it before
        /// they run.
        /// </summary>
        private PlayerId    _ownerPlayerId;
        /// <summary>
        /// Set only by ServerMarkKicked and never cleared in this class, so a kicked player object
        /// refuses every later command.
        /// </summary>
        private bool        _kicked;

        /// <summary>
        /// Created in OnStartServer only after a valid PlayerId was captured. Every Enqueue goes
        /// through ?., so if the queue was never created the queued work is skipped without an
        /// error.
        /// </summary>
        private PerPlayerCommandQueue _commandQueue;

        // ── Auth Accessors ───────────────────────────────

        /// <summary>Identity captured at server spawn from <c>connectionToClient.authenticationData</c>.
        /// <c>PlayerId.None</c> until <see cref="OnStartServer"/> runs on the server side.</summary>
        public PlayerId OwnerPlayerId => _ownerPlayerId;

        /// <summary>True after a newer device kicked this session via
        /// <see cref="ServerMarkKicked"/>. Gates further TargetRPCs and Cmd* handlers.</summary>
        public bool IsKicked => _kicked;

        /// <summary>
        /// Server-only: sets the kicked flag and cancels the per-player command
        /// queue so no stale Cmd* can slip through between the kicked flag being
        /// set and the socket actually closing.
        /// </summary>
        [Server]
        public void ServerMarkKicked()
        {
            _kicked = true;
            // The queue can be null here when OnStartServer disconnected before creating it, hence
            // the null-conditional call.
            _commandQueue?.Cancel();
        }

        /// <summary>
        /// Server-only pre-dispatch gate: verifies the connection's authentication
        /// data still matches the captured <see cref="_ownerPlayerId"/>. Used at
        /// the top of every Cmd.* to block stale commands that queued before a
        /// kick but dispatch after. <c>[CallerMemberName]</c> picks up which
        /// command fired for the diagnostic log.
        /// </summary>
        [Server]
        private bool ServerValidateCmd([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // The kicked check runs first so that a kicked session logs a warning, not the
            // auth-mismatch error below.
            if (_kicked)
            {
                Debug.LogWarning($"[TacticsPlayer] {caller}: refusing — session was kicked by a newer login");
                return false;
            }
            // The pattern match fails, falling through to the error, when the connection is null,
            // when its authenticationData is missing or not a PlayerId, or when it is a different
            // PlayerId than the captured one.
            if (connectionToClient?.authenticationData is PlayerId pid && pid.Equals(_ownerPlayerId))
                return true;

            Debug.LogError($"[TacticsPlayer] {caller}: connection auth data does not match captured PlayerId — refusing");
            return false;
        }

        #region Properties

        public int PlayerNumber => _playerNumber;
        public bool IsReady => _isReady;
        public PlayerLobbyState LobbyState => _lobbyState;
        public uint CurrentBattleId => _currentBattleId;
        /// <summary>
        /// IsInBattle becomes true as soon as ServerAssignToMatch runs, even before any battle id
        /// is assigned, because both assignment methods set the same InBattle state.
        /// </summary>
        public bool IsInLobby => _lobbyState == PlayerLobbyState.InLobby;
        public bool IsInBattle => _lobbyState == PlayerLobbyState.InBattle;

        public uint CurrentMatchId => _currentMatchId;
        public bool AutoBattleEnabled => _autoBattleEnabled;
        public event Action<bool>? AutoBattleChanged;

        /// <summary>Gets the current match instance if in battle.</summary>
       public MatchInstance? CurrentMatch
        {
            // Looks the match up in three steps: MatchService first, then the cached instance if
            // its id still matches, and finally a scan of every MatchInstance in the scene, whose
            // hit is cached. A miss in all three repeats the scene scan on every call.
            get
            {
                // For example, after ServerReturnToLobby sets the id to 0, this returns null
                // without touching the service, the cache or the scene.
                if (_currentMatchId == 0) return null;

                // Use the central service (source of truth), falling back to a cached
                // instance for the current match id before scanning the scene.
                MatchInstance? result = MatchService.Instance?.GetMatch(_currentMatchId);
                if (result != null) { return result; }
                if (_cachedMatch != null && _cachedMatch.MatchId == _currentMatchId) { return _cachedMatch; }

                // FindObjectsSortMode.None gives no defined order, so if two instances shared a
                // MatchId the one returned here is not fixed.
                var matches = FindObjectsByType<MatchInstance>(FindObjectsSortMode.None);
                foreach (var match in matches)
                {
                    if (match.MatchId == _currentMatchId)
                    {
                        _cachedMatch = match;
                        return match;
                    }
                }
                return null;
            }
        }

        /// <summary>Per-player view onto this player's current match. Routes every battle
        /// access through the Match layer.</summary>
        public IBattleContext? BattleContext => CurrentMatch?.CurrentBattle;

        /// <summary>Gets the local player.</summary>
        public static TacticsPlayer? LocalPlayer { get; private set; }

        /// <summary>The last deployment roster received (client), for a DeploymentController that binds after it arrived.</summary>
        public List<RosterUnitInfo>? LastRoster { get; private set; }
        /// <summary>
        /// Defaults to true before any roster has been received. After that it holds the server's
        /// last allowRecruits value.
        /// </summary>
        public bool LastAllowRecruits { get; private set; } = true;

        #endregion

        #region Events

        /// <summary>
        /// The instance events below are raised only from the SyncVar hooks, with the new value.
        /// The static events are raised from Mirror lifecycle callbacks and TargetRpcs.
        /// </summary>
        public event Action<int>? PlayerNumberAssigned;
        public event Action<bool>? ReadyStateChanged;
        public static event Action<TacticsPlayer>? OnPlayerStartedClient;
        public static event Action<TacticsPlayer>? OnPlayerStoppedClient;
        public static event Action<TacticsPlayer>? OnLocalPlayerReady;
        public event Action<PlayerLobbyState>? LobbyStateChanged;
        public event Action<uint>? BattleIdChanged;
        public event Action<uint>? MatchIdChanged;
        /// <summary>
        /// Raised with null when the battle netId drops to 0, and with the resolved BattleInstance
        /// when a non-zero netId is found.
        /// </summary>
        public static event Action<BattleInstance?>? OnLocalBattleChanged;

        /// <summary>Fired on local player when roster data is received from server.</summary>
        public static event Action<List<RosterUnitInfo>, bool>? RosterReceived;

        #endregion

        #region Server Methods

        /// <summary>
        /// Assigning the SyncVar on the server replicates it, and clients then raise
        /// PlayerNumberAssigned through the hook.
        /// </summary>
        [Server]
        public void ServerSetPlayerNumber(int playerNumber)
        {
            _playerNumber = playerNumber;
        }

        /// <summary>
        /// Must be called before deployment-phase or end-turn commands; until then those commands
        /// log a warning and return.
        /// </summary>
        [Server]
        public void ServerSetGameState(GameState gameState)
        {
            _gameState = gameState;
        }

        [Server]
        public void ServerSetDeploymentManager(DeploymentManager deploymentManager)
        {
            _deploymentManager = deploymentManager;
        }

        /// <summary>
        /// Clearing the flag lets the undeploy, swap and deploy commands act again, since each of
        /// them refuses while the player is marked ready.
        /// </summary>
        [Server]
        public void ServerResetReadyState()
        {
            _isReady = false;
        }

        /// <summary>
        /// Changes only the synced flag. CmdSetAutoBattle additionally forwards the value to the
        /// live battle.
        /// </summary>
        [Server]
        public void ServerSetAutoBattle(bool enabled)
        {
            _autoBattleEnabled = enabled;
        }

        /// <summary>
        /// Sets InBattle immediately, so CmdLeaveMatch and CmdSetAutoBattle accept commands from
        /// this point. Battle-level fields stay untouched until the separate battle assignment.
        /// </summary>
        [Server]
        public void ServerAssignToMatch(uint matchId)
        {
            _currentMatchId = matchId;
            _lobbyState = PlayerLobbyState.InBattle;
            Debug.Log($"[TacticsPlayer] Player {_playerNumber} assigned to match {matchId}");
        }

        /// <summary>
        /// Server-side: sets the battle's NetworkIdentity netId for client-side resolution.
        /// </summary>
        [Server]
        public void ServerSetBattleNetId(uint battleNetId)
        {
            // Clients react in OnBattleNetIdChanged. Only the owning client resolves the id and
            // raises OnLocalBattleChanged.
            _battleNetId = battleNetId;
        }

        [Server]
        public void ServerAssignToBattle(uint battleId)
        {
            // The battle id set here scopes CrossMatchGuard's unit lookups for the deploy, swap
            // and undeploy commands.
            _currentBattleId = battleId;
            _lobbyState = PlayerLobbyState.InBattle;
            Debug.Log($"[TacticsPlayer] Player {_playerNumber} assigned to battle {battleId}");
        }

        /// <summary>
        /// Server-side: returns the player to the lobby state.
        /// </summary>
        [Server]
        public void ServerReturnToLobby()
        {
            // Zeroing _battleNetId makes the owning client's hook raise
            // OnLocalBattleChanged(null). Zeroing _currentMatchId makes CurrentMatch and
            // BattleContext return null.
            _currentBattleId = 0;
            _currentMatchId = 0;
            _battleNetId = 0;
            _lobbyState = PlayerLobbyState.InLobby;
            // Ready and auto-battle are also reset, so the next deployment starts not ready and
            // with auto-battle off.
            _isReady = false;
            _autoBattleEnabled = false;
            Debug.Log($"[TacticsPlayer] Player {_playerNumber} returned to lobby");
        }

        /// <summary>
        /// Server-side: sends roster data to the owning client via TargetRPC.
        /// </summary>
        [Server]
        public void ServerSendRosterToClient(List<RosterUnitInfo> roster, bool allowRecruits)
        {
            // The list is copied to an array for the RPC and sent only to this player's
            // connection. A null roster would throw on ToArray.
            TargetReceiveRoster(connectionToClient, roster.ToArray(), allowRecruits);
        }

        [TargetRpc]
        private void TargetReceiveRoster(NetworkConnectionToClient target, RosterUnitInfo[] roster, bool allowRecruits)
        {
            Debug.Log($"[TacticsPlayer] Received roster with {roster.Length} veterans, allowRecruits={allowRecruits}");
            // Stores one copy for late binders and passes a second copy to RosterReceived, so
            // neither side can change the other's list.
            LastRoster = new List<RosterUnitInfo>(roster);
            LastAllowRecruits = allowRecruits;
            RosterReceived?.Invoke(new List<RosterUnitInfo>(roster), allowRecruits);
        }

        #endregion

        #region Client Methods

       /// <summary>
       /// LocalPlayer is assigned before OnLocalPlayerReady fires, so handlers can already read
       /// TacticsPlayer.LocalPlayer.
       /// </summary>
       public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            LocalPlayer = this;
            OnLocalPlayerReady?.Invoke(this);
        }

        public override void OnStopLocalPlayer()
        {
            base.OnStopLocalPlayer();
            // Only clears the static field when it still refers to this object.
            if (LocalPlayer == this)
            {
                LocalPlayer = null;
            }
        }

    /// <summary>
    /// Runs on the server when the object spawns. It is the only place _ownerPlayerId and
    /// _commandQueue are set, so every later command depends on it having succeeded.
    /// </summary>
    public override void OnStartServer()
        {
            base.OnStartServer();

            // Capture the server-assigned PlayerId from the connection's
            // authentication data; without one the connection is dropped.
            if (connectionToClient?.authenticationData is PlayerId pid && pid.IsValid)
            {
                _ownerPlayerId = pid;
            }
            else
            {
                Debug.LogError("[TacticsPlayer] OnStartServer: connection has no valid PlayerId in authenticationData — disconnecting");
                connectionToClient?.Disconnect();
                return;
            }

            _commandQueue = new PerPlayerCommandQueue();
        }

        /// <summary>
        /// Raised on each client for every player object that starts, not only the local one.
        /// LocalPlayer-specific code uses OnLocalPlayerReady instead.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            OnPlayerStartedClient?.Invoke(this);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            OnPlayerStoppedClient?.Invoke(this);
        }

        /// <summary>
        /// Each hook ignores the old value and re-raises only the new one through the matching
        /// instance event.
        /// </summary>
        private void OnPlayerNumberChanged(int oldValue, int newValue)
        {
            PlayerNumberAssigned?.Invoke(newValue);
        }

        private void OnReadyStateChanged(bool oldValue, bool newValue)
        {
            ReadyStateChanged?.Invoke(newValue);
        }

        private void OnLobbyStateChanged(PlayerLobbyState oldValue, PlayerLobbyState newValue)
        {
            LobbyStateChanged?.Invoke(newValue);
        }

        private void OnCurrentBattleIdChanged(uint oldValue, uint newValue)
        {
            BattleIdChanged?.Invoke(newValue);
        }

        private void OnCurrentMatchIdChanged(uint oldValue, uint newValue)
        {
            MatchIdChanged?.Invoke(newValue);
        }

        private void OnAutoBattleChanged(bool oldValue, bool newValue)
        {
            AutoBattleChanged?.Invoke(newValue);
        }

        /// <summary>
        /// Called on clients when battle netId is set/changed; acts only for the owner.
        /// Resolves the NetworkIdentity and extracts the BattleInstance component.
        /// </summary>
        private void OnBattleNetIdChanged(uint oldValue, uint newValue)
        {
            Debug.Log($"[TacticsPlayer] OnBattleNetIdChanged: {oldValue} -> {newValue}, isOwned={isOwned}, isServer={isServer}");

            // Copies of this player object on other clients ignore the change, so
            // OnLocalBattleChanged only reports the local player's own battle.
            if (!isOwned) { return; }

            if (newValue == 0)
            {
                OnLocalBattleChanged?.Invoke(null);
                return;
            }

            NetworkIdentity? battleIdentity = null;
            // Looks in the client's spawned table first and only then in the server's. The server
            // table can only hold the object when this process is also running the server, as a
            // host does.
            bool foundInClient = NetworkClient.spawned.TryGetValue(newValue, out battleIdentity);
            bool foundInServer = false;
            if (battleIdentity == null)
            {
                foundInServer = NetworkServer.spawned.TryGetValue(newValue, out battleIdentity);
            }

            Debug.Log($"[TacticsPlayer] Resolved netId {newValue}: fromClient={foundInClient}, fromServer={foundInServer}, identity={battleIdentity != null}");

            // If no identity is found, or it has no BattleInstance, only a warning is logged and
            // no event is raised for this change.
            if (battleIdentity != null)
            {
                var battleInstance = battleIdentity.GetComponent<BattleInstance>();
                if (battleInstance != null)
                {
                    Debug.Log($"[TacticsPlayer] Firing OnLocalBattleChanged - battle pos={battleInstance.transform.position}, childCount={battleInstance.transform.childCount}");
                    OnLocalBattleChanged?.Invoke(battleInstance);
                }
                else
                {
                    Debug.LogWarning($"[TacticsPlayer] Identity {newValue} has no BattleInstance component");
                }
            }
            else
            {
                Debug.LogWarning($"[TacticsPlayer] BattleInstance netId {newValue} not found in spawned objects (client count={NetworkClient.spawned.Count})");
            }
        }

        #endregion

        #region Recruit / Full Roster

        /// <summary>Fired on local player when full roster data is received from server.</summary>
        public static event Action<List<FullRosterUnitInfo>>? FullRosterReceived;

        /// <summary>Fires on the local client when the server returns a fresh dice offer.</summary>
        public static event Action<List<RecruitOption>, string, int>? RecruitOptionsReceived;

        /// <summary>Fires on the local client when a recruit/reroll command fails server-side.</summary>
        public static event Action<RecruitErrorCode, int>? RecruitOperationFailed;

        /// <summary>Error/status codes the server can send back to the client for recruit ops.
        /// Value 0 (None/Ok) is never dispatched on the error channel — treat as defensive default.</summary>
        public enum RecruitErrorCode : byte
        {
            None = 0,
            InsufficientGold = 1,
            NoOutstandingRoll = 3,
            InvalidToken = 4,
            BadIndex = 5,
            RosterFull = 6,
            InternalError = 7
        }

        /// <summary>Fires on the local client whenever the server reports a new gold balance —
        /// on roster requests, recruit options, recruits, and insufficient-gold rerolls.</summary>
        public static event Action<int>? GoldBalanceReceived;

        /// <summary>
        /// Client-side: request full roster from server.
        /// </summary>
        [Command]
        public void CmdRequestFullRoster()
        {
            // Every queued roster command follows the same order: auth gate, lobby-state gate,
            // then a RosterService check before anything is queued. A missing service returns
            // silently.
            if (!ServerValidateCmd())
                return;
            if (_lobbyState != PlayerLobbyState.InLobby)
            {
                Debug.LogWarning("[TacticsPlayer] CmdRequestFullRoster: not in lobby");
                return;
            }

            var rosterService = RosterService.Instance;
            if (rosterService == null)
                return;

            // The PlayerId and connection are copied into locals because the lambda runs later on
            // the queue and, after ConfigureAwait(false), may resume off the Unity main thread.
            var playerId = _ownerPlayerId;
            var conn     = connectionToClient;
            _commandQueue?.Enqueue(async () =>
            {
                var roster = await rosterService.BuildFullRosterForClientAsync(playerId).ConfigureAwait(false);
                // A null roster skips only the roster RPC; the gold balance and any outstanding
                // roll are still sent.
                if (roster != null) TargetReceiveFullRoster(conn, roster);

                int gold = await rosterService.GetGoldAsync(playerId).ConfigureAwait(false);
                TargetReceiveGoldBalance(conn, gold);

                // If the server still remembers an outstanding roll from a prior
                // session, hand it back so the client can restore it.
                var outstanding = await rosterService.GetOutstandingRollAsync(playerId).ConfigureAwait(false);
                // An outstanding roll is sent back with its original token, so the client can
                // finish a recruit it started in an earlier session.
                if (outstanding != null)
                {
                    TargetReceiveRecruitOptions(conn, outstanding.Options, outstanding.RecruitToken, gold);
                }
            });
        }

        /// <summary>
        /// Client-side: request a stat upgrade for a specific unit by GUID.
        /// Server is authoritative — validates ownership and unspent stats.
        /// </summary>
        [Command]
        public void CmdAllocateStat(string guid, StatType statType)
        {
            // The stat type and GUID go to RosterService unchanged; ownership and unspent points
            // are decided there.
            if (!ServerValidateCmd())
                return;
            if (_lobbyState != PlayerLobbyState.InLobby)
            {
                Debug.LogWarning("[TacticsPlayer] CmdAllocateStat: not in lobby");
                return;
            }

            var rosterService = RosterService.Instance;
            if (rosterService == null)
                return;

            var playerId = _ownerPlayerId;
            var conn     = connectionToClient;
            _commandQueue?.Enqueue(async () =>
            {
                bool success = await rosterService.AllocateStatAsync(playerId, guid, statType).ConfigureAwait(false);
                // A failed allocation sends nothing back, so the client keeps its previous roster
                // view.
                if (success)
                {
                    // Send updated full roster back
                    var updatedRoster = await rosterService.BuildFullRosterForClientAsync(playerId).ConfigureAwait(false);
                    TargetReceiveFullRoster(conn, updatedRoster);
                }
            });
        }

        /// <summary>
        /// Client-side: request prestige for a specific unit by GUID.
        /// Server is authoritative — validates ownership and prestige conditions.
        /// </summary>
        [Command]
        public void CmdPrestigeUnit(string guid)
        {
            if (!ServerValidateCmd())
                return;
            if (_lobbyState != PlayerLobbyState.InLobby)
            {
                Debug.LogWarning("[TacticsPlayer] CmdPrestigeUnit: not in lobby");
                return;
            }

            var rosterService = RosterService.Instance;
            if (rosterService == null)
                return;

            var playerId = _ownerPlayerId;
            var conn     = connectionToClient;
            _commandQueue?.Enqueue(async () =>
            {
                // As with stat allocation, a failed prestige sends no RPC; only a success pushes a
                // rebuilt roster.
                bool success = await rosterService.TryPrestigeAsync(playerId, guid).ConfigureAwait(false);
                if (success)
                {
                    var updatedRoster = await rosterService.BuildFullRosterForClientAsync(playerId).ConfigureAwait(false);
                    TargetReceiveFullRoster(conn, updatedRoster);
                }
            });
        }

        /// <summary>
        /// Re-roll the recruit options for a gold cost.
        /// </summary>
        [Command]
        public void CmdRerollRecruits()
        {
            // The checks here return silently, with no log, unlike the roster commands above.
            if (!ServerValidateCmd()) return;
            if (_lobbyState != PlayerLobbyState.InLobby) return;

            var rosterService = RosterService.Instance;
            if (rosterService == null) return;

            var playerId = _ownerPlayerId;
            var conn     = connectionToClient;
            _commandQueue?.Enqueue(async () =>
            {
                // Always asks for three options. The high-roll variant differs only in isHighRoll:
                // true.
                var result = await rosterService
                    .RerollAsync(playerId, isHighRoll: false, optionCount: 3)
                    .ConfigureAwait(false);
                DispatchRerollResult(conn, result);
            });
        }

        /// <summary>
        /// High-roll reroll — handled server-side as a high roll by the roster service.
        /// </summary>
        [Command]
        public void CmdHighRollRecruit()
        {
            if (!ServerValidateCmd()) return;
            if (_lobbyState != PlayerLobbyState.InLobby) return;

            var rosterService = RosterService.Instance;
            if (rosterService == null) return;

            var playerId = _ownerPlayerId;
            var conn     = connectionToClient;
            _commandQueue?.Enqueue(async () =>
            {
                var result = await rosterService
                    .RerollAsync(playerId, isHighRoll: true,
                                 optionCount: 3)
                    .ConfigureAwait(false);
                DispatchRerollResult(conn, result);
            });
        }

        /// <summary>Sends the reroll result back on the right TargetRpc.</summary>
        private void DispatchRerollResult(NetworkConnection conn, RosterService.RerollResult result)
        {
            // Ok sends the options with their token and balance; InsufficientGold sends the
            // balance and then an error; any other status becomes InternalError with a balance of
            // 0.
            switch (result.Status)
            {
                case RosterService.RerollOutcomeStatus.Ok:
                    TargetReceiveRecruitOptions(conn, result.Options, result.RecruitToken, result.GoldBalance);
                    break;

                case RosterService.RerollOutcomeStatus.InsufficientGold:
                    // Tell the client their actual balance so the screen disables the button.
                    TargetReceiveGoldBalance(conn, result.GoldBalance);
                    TargetReceiveRecruitError(conn, RecruitErrorCode.InsufficientGold, result.GoldBalance);
                    break;

                default:
                    TargetReceiveRecruitError(conn, RecruitErrorCode.InternalError, 0);
                    break;
            }
        }

        /// <summary>
        /// Finalize the outstanding recruit roll by picking one of the offered options.
        /// Client includes the <paramref name="recruitToken"/> it received in the last
        /// <see cref="TargetReceiveRecruitOptions"/> RPC; server validates before committing.
        /// </summary>
        /// <param name="optionIndex">0-based index into the offered options list.</param>
        /// <param name="recruitToken">Opaque token from the server's latest options RPC. Empty = no-token.</param>
        [Command]
        public void CmdRecruitFromRoll(int optionIndex, string recruitToken)
        {
            // The option index and token are passed through unvalidated. RosterService decides
            // between NoOutstandingRoll, InvalidToken, BadIndex and RosterFull.
            if (!ServerValidateCmd())
                return;
            if (_lobbyState != PlayerLobbyState.InLobby)
                return;

            var rosterService = RosterService.Instance;
            if (rosterService == null)
                return;

            var playerId = _ownerPlayerId;
            var conn     = connectionToClient;
            _commandQueue?.Enqueue(async () =>
            {
                var result = await rosterService.RecruitFromRollAsync(playerId, optionIndex, recruitToken).ConfigureAwait(false);
                // Any non-Ok status ends here with a mapped error code and gold 0, so the roster
                // and balance are not refreshed on failure.
                if (result.Status != RosterService.RecruitOutcomeStatus.Ok)
                {
                    TargetReceiveRecruitError(conn, MapRecruitOutcome(result.Status), 0);
                    return;
                }

                // On success the client gets the rebuilt roster first and then the gold balance
                // read after the recruit, in that order.
                var updatedRoster = await rosterService.BuildFullRosterForClientAsync(playerId).ConfigureAwait(false);
                TargetReceiveFullRoster(conn, updatedRoster);

                // Push the post-deduction balance so the client status bar stays in sync.
                int goldAfter = await rosterService.GetGoldAsync(playerId).ConfigureAwait(false);
                TargetReceiveGoldBalance(conn, goldAfter);
            });
        }

        /// <summary>
        /// Called only for non-Ok statuses. Any status without a case of its own, including ones
        /// added to RosterService later, maps to InternalError.
        /// </summary>
        private static RecruitErrorCode MapRecruitOutcome(RosterService.RecruitOutcomeStatus s)
            => s switch
            {
                RosterService.RecruitOutcomeStatus.NoOutstandingRoll => RecruitErrorCode.NoOutstandingRoll,
                RosterService.RecruitOutcomeStatus.InvalidToken     => RecruitErrorCode.InvalidToken,
                RosterService.RecruitOutcomeStatus.BadIndex         => RecruitErrorCode.BadIndex,
                RosterService.RecruitOutcomeStatus.RosterFull       => RecruitErrorCode.RosterFull,
                _                                                   => RecruitErrorCode.InternalError
            };

        /// <summary>Client-side entry point for requesting a full roster from the server.</summary>
        public void RequestFullRoster()
        {
            // No isOwned check is done in these roster wrappers, so the call relies on Mirror's
            // own authority rules for commands.
            CmdRequestFullRoster();
        }

        /// <summary>Client-side entry point for requesting prestige of a specific unit by GUID.</summary>
        public void RequestPrestigeUnit(string guid)
        {
            CmdPrestigeUnit(guid);
        }

        /// <summary>Client-side entry point for requesting a dice re-roll.</summary>
        public void RequestRerollRecruits()
        {
            CmdRerollRecruits();
        }

        /// <summary>Client-side entry point for requesting a high-roll reroll.</summary>
        public void RequestHighRollRecruit()
        {
            CmdHighRollRecruit();
        }

        /// <summary>Client-side entry point for locking in the currently displayed dice options.
        /// A valid <paramref name="recruitToken"/> is required — echo it from the last
        /// <see cref="TargetReceiveRecruitOptions"/> RPC.</summary>
        public void RequestRecruitFromRoll(int optionIndex, string recruitToken)
        {
            // Pass the token exactly as received from the last options RPC; the server checks it
            // before committing.
            CmdRecruitFromRoll(optionIndex, recruitToken);
        }

        /// <summary>Server-to-client: sends full roster data (veterans + recruits) to the owning client.</summary>
        [TargetRpc]
        private void TargetReceiveFullRoster(NetworkConnection conn, List<FullRosterUnitInfo> roster)
        {
            // The list is handed to subscribers as received. No copy is kept on this object,
            // unlike LastRoster for deployment rosters.
            FullRosterReceived?.Invoke(roster);
        }

        /// <summary>
        /// Server-to-client: delivers a fresh dice offer. <paramref name="recruitToken"/>
        /// is an opaque nonce the client must echo back when locking the pick;
        /// empty means no valid roll is outstanding (e.g. stale RPC).
        /// </summary>
        [TargetRpc]
        private void TargetReceiveRecruitOptions(
            NetworkConnection conn,
            List<RecruitOption> options,
            string recruitToken,
            int goldBalance)
        {
            // Gold is raised before the options so listeners update the balance before the new
            // offer is shown.
            GoldBalanceReceived?.Invoke(goldBalance);
            RecruitOptionsReceived?.Invoke(options, recruitToken, goldBalance);
        }

        /// <summary>Server-to-client: pushes the latest gold balance in isolation.</summary>
        [TargetRpc]
        private void TargetReceiveGoldBalance(NetworkConnection conn, int goldBalance)
        {
            GoldBalanceReceived?.Invoke(goldBalance);
        }

        [TargetRpc]
        private void TargetReceiveRecruitError(NetworkConnection conn, RecruitErrorCode code, int goldBalance)
        {
            // Raised on the owning client only, with the code and balance chosen by the
            // server-side dispatch.
            RecruitOperationFailed?.Invoke(code, goldBalance);
        }

        #endregion

        #region Server Commands

        /// <summary>
        /// Command from client to end their turn.
        /// </summary>
        [Command]
        public void CmdEndTurn()
        {
            // End turn has no lobby or phase check of its own. Whether this connection may end the
            // turn is left to GameState.TryEndTurn.
            if (!ServerValidateCmd())
                return;

            if (_gameState == null)
            {
                Debug.LogWarning("[TacticsPlayer] CmdEndTurn - no GameState reference");
                return;
            }

            // The connection, not the player number, is passed, so GameState identifies the player
            // by who sent the command.
            _gameState.TryEndTurn(connectionToClient);
        }

        [Command]
        public void CmdSetAutoBattle(bool enabled)
        {
            if (!ServerValidateCmd())
                return;
            if (_lobbyState != PlayerLobbyState.InBattle)
            {
                Debug.LogWarning("[TacticsPlayer] CmdSetAutoBattle - not in a battle");
                return;
            }

            // Persist on the player state and reflect into the live battle via
            // the BattleInstance façade (resolved through the player's current match).
            _autoBattleEnabled = enabled;
            // Resolved through CurrentMatch, so the MatchService, cache and scene-scan fallbacks
            // all apply here.
            var battle = BattleContext?.Battle;
            if (battle != null)
                battle.ServerSetAutoBattle(_playerNumber, enabled);
            else
                Debug.LogWarning($"[TacticsPlayer] CmdSetAutoBattle({enabled}) — no battle context resolved");
        }

        [Command]
        public void CmdSurrender()
        {
            if (!ServerValidateCmd())
                return;

            Debug.Log($"[TacticsPlayer] Player {_playerNumber} surrendered");
        }

        /// <summary>
        /// Command from client to continue from battle/victory screen back to lobby.
        /// </summary>
       [Command]
        public void CmdContinue()
        {
            if (!ServerValidateCmd())
                return;

            // Uses MatchService only, without the cached or scene-scan fallbacks that CurrentMatch
            // would try.
            var matchInst = MatchService.Instance?.GetMatch(_currentMatchId);
            if (matchInst != null)
            {
                // The match receives the player number and decides when enough players have
                // continued.
                matchInst.ServerPlayerReadyToContinue(_playerNumber);
                return;
            }

            Debug.LogWarning("[TacticsPlayer] CmdContinue - no match found");
        }

        [Command]
        public void CmdUndeployUnit(uint unitNetId)
        {
            if (!ServerValidateCmd())
                return;
            // The checks run in a fixed order: deployment phase, not ready, deployment manager
            // present, then unit ownership. The first failure stops the command.
            if (_gameState == null || _gameState.CurrentCombatState != CombatState.Deployment)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot undeploy - not in deployment phase");
                return;
            }

            if (_isReady)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot undeploy - already marked ready");
                return;
            }

            if (_deploymentManager == null)
            {
                Debug.LogError("[TacticsPlayer] DeploymentManager not set - player not assigned to battle");
                return;
            }

            // CrossMatchGuard returns null when the netId is not a unit of this player in this
            // battle, and it logs using the tag passed here.
            if (CrossMatchGuard.ResolveOwnedUnitInBattle(unitNetId, _playerNumber, _currentBattleId,
                    "TacticsPlayer.CmdUndeployUnit") == null)
                return;

            _deploymentManager.UndeployUnit(_playerNumber, unitNetId);
        }

        [Command]
        public void CmdSwapUnit(uint existingUnitNetId, string unitTypeId)
        {
            if (!ServerValidateCmd())
                return;
            if (_gameState == null || _gameState.CurrentCombatState != CombatState.Deployment)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot swap - not in deployment phase");
                return;
            }

            if (_isReady)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot swap - already marked ready");
                return;
            }

            if (_deploymentManager == null)
            {
                Debug.LogError("[TacticsPlayer] DeploymentManager not set - player not assigned to battle");
                return;
            }

            var existingUnit = CrossMatchGuard.ResolveOwnedUnitInBattle(existingUnitNetId, _playerNumber,
                _currentBattleId, "TacticsPlayer.CmdSwapUnit");
            if (existingUnit == null)
                return;
            // The replacement goes to the cell of the unit being swapped out. The client cannot
            // choose a different cell for a swap.
            var cellCoords = existingUnit.CellPosition;

            // The type id is checked against the registry before the swap, so an unknown id stops
            // the command without touching the field.
            var unitData = UnitDataRegistry.GetUnitData(unitTypeId);
            if (unitData == null)
            {
                Debug.LogWarning($"[TacticsPlayer] UnitData '{unitTypeId}' not found");
                return;
            }

            _deploymentManager.SwapUnit(_playerNumber, existingUnitNetId, connectionToClient, cellCoords, unitData);
        }

        [Command]
        public void CmdDeployPersistentUnit(Vector2Int cellCoords, string unitTypeId, string persistentGuid)
        {
            if (!ServerValidateCmd())
                return;
            if (_gameState == null || _gameState.CurrentCombatState != CombatState.Deployment)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot deploy - not in deployment phase");
                return;
            }

            if (_isReady)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot deploy - already marked ready");
                return;
            }

            if (_deploymentManager == null)
            {
                Debug.LogError("[TacticsPlayer] DeploymentManager not set");
                return;
            }

            // The unit cap is checked before any async work, so a player at the limit never
            // reaches the roster service.
            if (!_deploymentManager.CanDeployMore(_playerNumber))
            {
                Debug.LogWarning("[TacticsPlayer] Cannot deploy - at max unit limit");
                return;
            }

            var cellManager = BattleContext?.TacticsCellManager;
            if (cellManager == null)
            {
                Debug.LogError("[TacticsPlayer] TacticsCellManager not found");
                return;
            }

            // The spawn check gets the player number and the battle's unit lookup along with the
            // requested cell.
            if (!cellManager.IsValidSpawnPosition(cellCoords, _playerNumber, BattleContext?.UnitLookup))
            {
                Debug.LogWarning($"[TacticsPlayer] Invalid spawn position {cellCoords} for player {_playerNumber}");
                return;
            }

            var rosterService = RosterService.Instance;
            if (rosterService == null)
            {
                Debug.LogError("[TacticsPlayer] RosterService not found");
                return;
            }

            var unitData = UnitDataRegistry.GetUnitData(unitTypeId);
            if (unitData == null)
            {
                Debug.LogWarning($"[TacticsPlayer] UnitData '{unitTypeId}' not found");
                return;
            }

            // GUID ownership is verified inside the queued task.
            var playerId = _ownerPlayerId;
            var conn     = connectionToClient;
            var playerNumberSnapshot = _playerNumber;
            var deploymentManagerSnapshot = _deploymentManager;
            _commandQueue?.Enqueue(async () =>
            {
                // An empty or null GUID skips the ownership check and is passed to
                // GetOrCreateForDeploymentAsync as is. ConfigureAwait(true) here resumes on the
                // captured context, unlike the roster-only tasks that use false.
                if (!string.IsNullOrEmpty(persistentGuid) &&
                    !await rosterService.OwnsUnitAsync(playerId, persistentGuid).ConfigureAwait(true))
                {
                    Debug.LogWarning($"[TacticsPlayer] Security: GUID '{persistentGuid}' does not belong to player {playerNumberSnapshot}");
                    return;
                }

                var persistent = await rosterService.GetOrCreateForDeploymentAsync(playerId, unitTypeId, persistentGuid).ConfigureAwait(true);

                if (persistent == null)
                {
                    Debug.LogWarning("[TacticsPlayer] Failed to get or create persistent unit");
                    return;
                }

                // The duplicate check passes 0u as its third argument, where the persistent swap
                // passes the netId of the unit being replaced.
                if (deploymentManagerSnapshot.IsGuidDeployed(playerNumberSnapshot, persistent.Guid, 0u))
                {
                    Debug.LogWarning($"[TacticsPlayer] Cannot deploy - GUID '{persistent.Guid}' already on field");
                    return;
                }

                deploymentManagerSnapshot.DeployPersistentUnit(conn, playerNumberSnapshot, cellCoords, unitData, persistent);
            });
        }

        [Command]
        public void CmdSwapPersistentUnit(uint existingUnitNetId, string unitTypeId, string persistentGuid)
        {
            if (!ServerValidateCmd())
                return;
            if (_gameState == null || _gameState.CurrentCombatState != CombatState.Deployment)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot swap - not in deployment phase");
                return;
            }

            if (_isReady)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot swap - already marked ready");
                return;
            }

            if (_deploymentManager == null)
            {
                Debug.LogError("[TacticsPlayer] DeploymentManager not set");
                return;
            }

            var existingUnit = CrossMatchGuard.ResolveOwnedUnitInBattle(existingUnitNetId, _playerNumber,
                _currentBattleId, "TacticsPlayer.CmdSwapPersistentUnit");
            if (existingUnit == null)
                return;
            // As with the plain swap, the target cell comes from the existing unit rather than
            // from the client.
            var cellCoords = existingUnit.CellPosition;

            var rosterService = RosterService.Instance;
            if (rosterService == null)
            {
                Debug.LogError("[TacticsPlayer] RosterService not found");
                return;
            }

            var unitData = UnitDataRegistry.GetUnitData(unitTypeId);
            if (unitData == null)
            {
                Debug.LogWarning($"[TacticsPlayer] UnitData '{unitTypeId}' not found");
                return;
            }

            // Snapshots for the async task (captured before the [Command] returns).
            var playerId       = _ownerPlayerId;
            var conn           = connectionToClient;
            var playerNumber   = _playerNumber;
            var deploymentMgr  = _deploymentManager;

            _commandQueue?.Enqueue(async () =>
            {
                if (!string.IsNullOrEmpty(persistentGuid) &&
                    !await rosterService.OwnsUnitAsync(playerId, persistentGuid).ConfigureAwait(true))
                {
                    Debug.LogWarning($"[TacticsPlayer] Security: GUID '{persistentGuid}' does not belong to player {playerNumber}");
                    return;
                }

                var persistent = await rosterService.GetOrCreateForDeploymentAsync(playerId, unitTypeId, persistentGuid).ConfigureAwait(true);
                if (persistent == null)
                {
                    Debug.LogWarning("[TacticsPlayer] Failed to get or create persistent unit for swap");
                    return;
                }

                // The netId of the unit being replaced is passed to the duplicate check, unlike
                // the plain deploy, which passes 0u.
                if (deploymentMgr.IsGuidDeployed(playerNumber, persistent.Guid, existingUnitNetId))
                {
                    Debug.LogWarning($"[TacticsPlayer] Cannot swap - GUID '{persistent.Guid}' already on field");
                    return;
                }

                deploymentMgr.SwapPersistentUnit(playerNumber, existingUnitNetId, conn, cellCoords, unitData, persistent);
            });
        }

        [Command]
        public void CmdSetReady(bool ready)
        {
            if (!ServerValidateCmd())
                return;
            // Ready can be toggled only during the deployment phase. Un-readying is always
            // accepted within that phase.
            if (_gameState == null || _gameState.CurrentCombatState != CombatState.Deployment)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot set ready - not in deployment phase");
                return;
            }

            // The unit-count check applies only when readying and only if a deployment manager is
            // set. Without a manager, readying is accepted unchecked.
            if (ready && _deploymentManager != null && !_deploymentManager.ValidateReadyForCombat(_playerNumber))
            {
                Debug.LogWarning("[TacticsPlayer] Cannot ready - insufficient units");
                return;
            }

            // The synced flag is updated first and then GameState is told, using the player
            // number.
            _isReady = ready;
            _gameState.SetPlayerReady(_playerNumber, ready);
        }

        #endregion

        #region Match Commands

        /// <summary>
        /// Command from client to create a new match.
        /// Creates a match and places the player inside it.
        /// </summary>
        [Command]
        public void CmdCreateMatch(string campaignId)
        {
            if (!ServerValidateCmd())
                return;
            if (_lobbyState != PlayerLobbyState.InLobby)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot create match - not in lobby");
                return;
            }

            if (LobbyService.Instance == null)
            {
                Debug.LogError("[TacticsPlayer] LobbyService not found");
                return;
            }

            // The campaign id is looked up in order: LobbyService, then Resources at
            // "MapData/{id}", "Campaigns/{id}" and finally "{id}". For an id "Alpha", that means
            // "MapData/Alpha", then "Campaigns/Alpha", then "Alpha", stopping at the first hit.
            var campaign = LobbyService.Instance.GetCampaign(campaignId);
            if (campaign == null)
            {
                // For network safety, we send the campaign ID, not the asset reference. Hence, look it up in Resources.
                campaign = Resources.Load<CampaignData>($"MapData/{campaignId}");
                if (campaign == null)
                {
                    campaign = Resources.Load<CampaignData>($"Campaigns/{campaignId}");
                }
                if (campaign == null)
                {
                    // Try loading by just filename
                    campaign = Resources.Load<CampaignData>(campaignId);
                }
            }

            if (campaign == null)
            {
                Debug.LogError($"[TacticsPlayer] Campaign '{campaignId}' not found in LobbyService or Resources (tried MapData/{campaignId}, Campaigns/{campaignId}, {campaignId})");
                return;
            }

            // The match is created for a list holding only this player's PlayerId. This method
            // does not change the player's own state; it only logs the outcome.
            var match = LobbyService.Instance.CreateMatchForPlayers(campaign, new List<PlayerId> { _ownerPlayerId });
            if (match == null)
            {
                Debug.LogError("[TacticsPlayer] Failed to create match");
                return;
            }

            Debug.Log($"[TacticsPlayer] Player {_playerNumber} created match {match.MatchId}");
        }

        /// <summary>
        /// Command from client to join an existing match.
        /// </summary>
        [Command]
        public void CmdJoinMatch(uint matchId)
        {
            if (!ServerValidateCmd())
                return;
            if (_lobbyState != PlayerLobbyState.InLobby)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot join match - not in lobby");
                return;
            }

            if (MatchService.Instance == null)
            {
                Debug.LogError("[TacticsPlayer] MatchService not found");
                return;
            }

            var match = MatchService.Instance.GetMatch(matchId);
            if (match == null)
            {
                Debug.LogWarning($"[TacticsPlayer] Match {matchId} not found");
                return;
            }

            // A match that exists but is not joinable is refused, and its state is logged.
            if (!match.IsJoinable)
            {
                Debug.LogWarning($"[TacticsPlayer] Cannot join match {matchId} - not joinable (state: {match.State})");
                return;
            }

            // Assign player to match
            var playerId = _ownerPlayerId;
            // Assignment is done by MatchService with the PlayerId and connection. This method
            // only logs the result.
            var success = MatchService.Instance.AssignPlayerToMatch(playerId, matchId, connectionToClient);

            if (!success)
            {
                Debug.LogError($"[TacticsPlayer] Failed to join match {matchId}");
                return;
            }

            Debug.Log($"[TacticsPlayer] Player {_playerNumber} joined match {matchId}");
        }

        /// <summary>
        /// Command from client to leave current match and return to campaign selection.
        /// </summary>
        [Command]
        public void CmdLeaveMatch()
        {
            if (!ServerValidateCmd())
                return;
            // InBattle is set by both match and battle assignment, so a player can leave as soon
            // as they are in a match.
            if (_lobbyState != PlayerLobbyState.InBattle)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot leave match - not in a match");
                return;
            }

           if (LobbyService.Instance == null)
            {
                Debug.LogError("[TacticsPlayer] LobbyService not found");
                return;
            }

            var playerId = _ownerPlayerId;
            // LobbyService is given the PlayerId, not this object, and handles the return itself.
            LobbyService.Instance.ReturnPlayerToLobby(playerId);
            Debug.Log($"[TacticsPlayer] Player {_playerNumber} left match");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Called by client to request ending their turn.
        /// </summary>
        public void RequestEndTurn()
        {
            // The client-side owner check keeps copies of other players' objects from trying to
            // send commands.
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot end turn - not owner");
                return;
            }

            CmdEndTurn();
        }

        /// <summary>
        /// Called by client to continue from battle/victory screen.
       /// </summary>
        public void RequestContinue()
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot continue - not owner");
                return;
            }

            CmdContinue();
        }

        public void RequestUndeployUnit(uint unitNetId)
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot undeploy - not owner");
                return;
            }

            CmdUndeployUnit(unitNetId);
        }

        public void RequestSwapUnit(uint existingUnitNetId, string unitTypeId)
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot swap - not owner");
                return;
            }

            CmdSwapUnit(existingUnitNetId, unitTypeId);
        }

        public void RequestDeployPersistentUnit(Vector2Int cellCoords, string unitTypeId, string persistentGuid)
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot deploy persistent unit - not owner");
                return;
            }

            CmdDeployPersistentUnit(cellCoords, unitTypeId, persistentGuid);
        }

        public void RequestSwapPersistentUnit(uint existingUnitNetId, string unitTypeId, string persistentGuid)
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot swap persistent unit - not owner");
                return;
            }

            CmdSwapPersistentUnit(existingUnitNetId, unitTypeId, persistentGuid);
        }

        public void RequestSetReady(bool ready)
        {
            // Unlike the other wrappers, a non-owner call returns here without a warning.
            if (!isOwned) return;
            CmdSetReady(ready);
        }

        public void RequestSetAutoBattle(bool enabled)
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot toggle auto-battle - not owner");
                return;
            }

            CmdSetAutoBattle(enabled);
        }

        /// <summary>
        /// Called by client to create a match.
        /// </summary>
        public void RequestCreateMatch(string campaignId)
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot create match - not owner");
                return;
            }

            CmdCreateMatch(campaignId);
        }

        /// <summary>
        /// Called by the local client to join an existing match.
        /// </summary>
        public void RequestJoinMatch(uint matchId)
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot join match - not owner");
                return;
            }

            CmdJoinMatch(matchId);
        }

        /// <summary>
        /// Called by the local client to leave the current match.
        /// </summary>
        public void RequestLeaveMatch()
        {
            if (!isOwned)
            {
                Debug.LogWarning("[TacticsPlayer] Cannot leave match - not owner");
                return;
            }

            CmdLeaveMatch();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Checks if this player can currently act (is their turn).
        /// </summary>
        public bool IsMyTurn
        {
            get
            {
                // _gameState is set only by the server-side setter, so a pure client always takes
                // the BattleContext route. Without either source the result is false.
                var gs = _gameState ?? BattleContext?.GameState;
                if (gs == null)
                    return false;

                return gs.CanPlayerAct(_playerNumber);
            }
        }

        /// <summary>
        /// Checks if this player is in deployment phase.
        /// </summary>
       public bool IsDeploymentPhase
        {
            get
            {
                // Uses the same GameState source as IsMyTurn and reports false when no game state
                // can be found.
                var gs = _gameState ?? BattleContext?.GameState;
                if (gs == null)
                    return false;

                return gs.IsDeploymentPhase;
            }
        }

        #endregion
    }
}
