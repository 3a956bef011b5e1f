/*
 * Runs one battle's phases and turns on the server, and mirrors phase, turn and ready flags to
 * clients through SyncVars. Setup calls register players, their connections and units.
 * StartDeploymentPhase and SetPlayerReady run deployment until every registered player's ready bit
 * is set, and StartGame then builds the turn order and opens the first turn. Turns advance through
 * TryEndTurn for player connections or ServerAdvanceTurn for the AI, skipping sides with no living
 * units. Unit deaths and removals drive CheckForCombatEnd, which records a winner, and
 * TryFinishCombat, which waits until no units are dying before granting experience and sending the
 * CombatResult to every peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using TacticsGame.Combat;
using TacticsGame.Deployment;
using TacticsGame.Match;

namespace TacticsGame.Network
{
    /// <summary>
    /// Per-battle combat state machine next to <c>BattleInstance</c>: phase, ready flags,
    /// turn order, units per player and the end of combat with its <see cref="CombatResult"/>.
    /// </summary>
    public class GameState : NetworkBehaviour
    {
        /// <summary>Experience per kill, for surviving a battle and for being on the winning side.</summary>
        private const int KillExperience = 30;
        /// <summary>
        /// For example, a survivor with 2 kills on the winning side earns 2*30+10+20 = 90
        /// experience, and 70 on a losing side. A fallen unit earns 0.
        /// </summary>
        private const int SurvivalExperience = 10;
        private const int VictoryExperience = 20;

        #region Synced state

        [SyncVar(hook = nameof(OnCombatStateSynced))] private CombatState _combatState;
        [SyncVar] private int _turnNumber;
        [SyncVar] private int _currentPlayerNumber;
        /// <summary>
        /// Bit n is set while player n is ready. Only bits 1..30 are used, so player 0 and the sign
        /// bit never appear.
        /// </summary>
        [SyncVar(hook = nameof(OnReadyMaskSynced))] private int _readyMask;
        // Bumped at every turn start; declared last so its hook sees the turn fields already set.
        [SyncVar(hook = nameof(OnTurnSerialSynced))] private int _turnSerial;

        #endregion

        #region Server state

        /// <summary>
        /// Lets TryEndTurn find which player asked to end the turn. StartDeploymentPhase also uses
        /// it to reach each player object.
        /// </summary>
        private readonly Dictionary<NetworkConnectionToClient, int> _playerByConnection = new Dictionary<NetworkConnectionToClient, int>();
        /// <summary>
        /// Holds registered player numbers above 0, without duplicates and in ascending order;
        /// StartGame copies them into the turn order.
        /// </summary>
        private readonly SortedSet<int> _players = new SortedSet<int>();
        private readonly List<NetworkUnit> _units = new List<NetworkUnit>();
        /// <summary>
        /// Results of dying units captured as they are unregistered, because they are no longer in
        /// _units when TryFinishCombat builds the list.
        /// </summary>
        private readonly List<UnitCombatResult> _fallenResults = new List<UnitCombatResult>();
        /// <summary>
        /// Ascending player numbers, with 0 appended last in a PvE battle.
        /// </summary>
        private readonly List<int> _turnOrder = new List<int>();
        private MapConfig _mapConfig;
        private MatchInstance _match;
        /// <summary>
        /// Set by CheckForCombatEnd and consumed once by TryFinishCombat. The nullable type tells
        /// "decided, winner 0" apart from "not decided yet".
        /// </summary>
        private int? _decidedWinner;
        private bool _isPvE;

        #endregion

        #region Events

        /// <summary>Server: every registered player is ready.</summary>
        public event Action AllPlayersReady;
        /// <summary>Server and clients: combat is over.</summary>
        public event Action<CombatResult> CombatEnded;
        /// <summary>Server: the given player's (0 = PvE) turn starts.</summary>
        public event Action<int> TurnStarted;
        /// <summary>Clients: the turn passed to the given player.</summary>
        public event Action<int> TurnChanged;
        public event Action<CombatState> CombatStateChanged;
        public event Action DeploymentStarted;
        public event Action GameStartedEvent;
        /// <summary>Clients: a player's ready flag changed (player, ready).</summary>
        public event Action<int, bool> PlayerReadyChanged;

        #endregion

        #region Queries

        public CombatState CurrentCombatState => _combatState;
        public bool IsDeploymentPhase => _combatState == CombatState.Deployment;
        public bool GameStarted => _combatState == CombatState.InProgress || _combatState == CombatState.Ended;

        /// <summary>Round counter: 1 during the first round of turns, +1 each time the order wraps.</summary>
        public int TurnNumber => _turnNumber;

        /// <summary>Whose turn it is (0 = PvE).</summary>
        public int CurrentPlayerNumber => _currentPlayerNumber;

        /// <summary>Combat is running and it is this player's turn.</summary>
        public bool CanPlayerAct(int playerNumber)
        {
            return _combatState == CombatState.InProgress && _currentPlayerNumber == playerNumber;
        }

        public bool IsPlayerReady(int playerNumber)
        {
            // With a mask of 0b110, players 1 and 2 are ready. Player 0 and numbers of 31 or more
            // are always reported as not ready.
            return playerNumber > 0 && playerNumber < 31 && (_readyMask & (1 << playerNumber)) != 0;
        }

        /// <summary>Server: the registered units of a player (a snapshot, dying units included).</summary>
        public IEnumerable<NetworkUnit> GetPlayerUnits(int playerNumber)
        {
            // ToList returns a copy, so callers can register or unregister units while iterating
            // over the result.
            return _units.Where(u => u != null && u.PlayerNumber == playerNumber).ToList();
        }

        #endregion

        #region Server setup

        public void SetMapConfig(MapConfig mapConfig) => _mapConfig = mapConfig;

        public void SetMatchInstance(MatchInstance match) => _match = match;

        [Server]
        public void RegisterPlayer(NetworkConnectionToClient conn, int playerNumber)
        {
            // PvE (0) and negative numbers are never registered. A null connection registers the
            // player without a connection entry.
            if (playerNumber <= 0) return;
            _players.Add(playerNumber);
            if (conn != null)
                _playerByConnection[conn] = playerNumber;
        }

        /// <summary>Server: a player reconnected; map the new connection to its player number.</summary>
        [Server]
        public void RebindPlayer(int playerNumber, NetworkConnectionToClient oldConn, NetworkConnectionToClient newConn)
        {
            // Dropping the old connection stops it from ending turns. Re-adding the player number
            // is harmless because the SortedSet ignores duplicates.
            if (oldConn != null)
                _playerByConnection.Remove(oldConn);
            RegisterPlayer(newConn, playerNumber);
        }

        [Server]
        public void RegisterUnit(NetworkUnit unit)
        {
            if (unit != null && !_units.Contains(unit))
                _units.Add(unit);
        }

        /// <summary>Server: a unit leaves the battle (undeployed, swapped, or removed after dying).</summary>
        [Server]
        public void UnregisterUnit(NetworkUnit unit)
        {
            // A unit that was not registered returns early, so a repeated unregister records
            // nothing twice.
            if (unit == null || !_units.Remove(unit)) return;
            // A dying player unit is recorded as fallen with 0 experience and its current level.
            // PvE units get no result, as in TryFinishCombat.
            if (unit.IsPendingDeath && unit.PlayerNumber != 0)
                _fallenResults.Add(BuildUnitResult(unit, false, 0, unit.Level));
            // One removal can both decide the battle and clear the last dying unit that
            // TryFinishCombat was waiting for, so both calls are needed.
            CheckForCombatEnd();
            TryFinishCombat();
        }

        #endregion

        #region Deployment

        [Server]
        public void StartDeploymentPhase()
        {
            if (_combatState != CombatState.WaitingForPlayers) return;
            _readyMask = 0;
            foreach (var conn in _playerByConnection.Keys)
            {
                var player = conn?.identity != null ? conn.identity.GetComponent<TacticsPlayer>() : null;
                if (player != null)
                    player.ServerResetReadyState();
            }
            _combatState = CombatState.Deployment;
        }

        /// <summary>Server: stores a player's ready flag; when every player is ready, raises <see cref="AllPlayersReady"/>.</summary>
        [Server]
        public void SetPlayerReady(int playerNumber, bool ready)
        {
            // Ignored outside deployment and for numbers outside 1..30, which have no bit.
            if (_combatState != CombatState.Deployment || playerNumber <= 0 || playerNumber >= 31) return;
            int bit = 1 << playerNumber;
            int mask = ready ? _readyMask | bit : _readyMask & ~bit;
            // An unchanged mask returns early, so a repeated "ready" does not raise
            // AllPlayersReady again.
            if (mask == _readyMask) return;
            _readyMask = mask;

            // Only a change to ready can complete the set. IsPlayerReady reads the mask just
            // written.
            if (ready && _players.Count > 0 && _players.All(IsPlayerReady))
                AllPlayersReady?.Invoke();
        }

        #endregion

        #region Turns

        /// <summary>Server: combat begins with the first side of the turn order.</summary>
        [Server]
        public void StartGame()
        {
            if (_combatState == CombatState.InProgress || _combatState == CombatState.Ended) return;

            _turnOrder.Clear();
            // Owners of registered units that were never registered as players still get a turn.
            // For example, registered players {2} with units of players 1, 2 and 0 give the order
            // 1, 2, 0.
            _turnOrder.AddRange(_players);
            foreach (var unit in _units)
            {
                if (unit != null && unit.PlayerNumber > 0 && !_turnOrder.Contains(unit.PlayerNumber))
                    _turnOrder.Add(unit.PlayerNumber);
            }
            // Sorting happens before 0 is appended, so the PvE side always acts last.
            _turnOrder.Sort();
            // PvE battle: the map says so, or PvE units fight in it. All players then form one side.
            _isPvE = (_mapConfig != null && _mapConfig.hasPvEUnits) || _units.Any(u => u != null && u.PlayerNumber == 0);
            if (_isPvE)
                _turnOrder.Add(0);

            // The event is static, so remove-then-add keeps a single subscription per battle.
            NetworkUnit.PendingDeathStarted -= OnUnitPendingDeath;
            NetworkUnit.PendingDeathStarted += OnUnitPendingDeath;

            _turnNumber = 1;
            _combatState = CombatState.InProgress;
            Debug.Log($"[GameState] Combat started; turn order {string.Join(", ", _turnOrder)}");

            // A side that already has no living units decides the battle at once, and the return
            // then skips opening a turn.
            CheckForCombatEnd();
            if (_combatState != CombatState.InProgress) return;

            // The first side in the order that has living units starts.
            BeginTurn(_turnOrder.FirstOrDefault(HasLivingUnits));
        }

        /// <summary>Server: a player asked to end their turn.</summary>
        [Server]
        public void TryEndTurn(NetworkConnectionToClient conn)
        {
            if (conn == null || !_playerByConnection.TryGetValue(conn, out int playerNumber))
            {
                Debug.LogWarning("[GameState] TryEndTurn from a connection that is not in this battle");
                return;
            }
            if (!CanPlayerAct(playerNumber))
            {
                Debug.LogWarning($"[GameState] TryEndTurn: not P{playerNumber}'s turn");
                return;
            }
            AdvanceTurn();
        }

        /// <summary>Server: the AI playing <paramref name="playerNumber"/> ends its turn.</summary>
        [Server]
        public void ServerAdvanceTurn(int playerNumber)
        {
            if (!CanPlayerAct(playerNumber)) return;
            AdvanceTurn();
        }

        private void AdvanceTurn()
        {
            int count = _turnOrder.Count;
            if (count == 0) return;
            // For the order [1, 2, 0] with player 2 current (index 1): step 1 lands on 0. If 0 has
            // no living units, step 2 wraps to index 0, player 1, and because 1+2 >= 3 the round
            // counter increases. If no side has living units, no turn begins.
            int index = _turnOrder.IndexOf(_currentPlayerNumber);
            for (int step = 1; step <= count; step++)
            {
                int next = _turnOrder[(index + step) % count];
                if (!HasLivingUnits(next)) continue;
                if (index + step >= count)
                    _turnNumber++;
                BeginTurn(next);
                return;
            }
        }

        private void BeginTurn(int playerNumber)
        {
            _currentPlayerNumber = playerNumber;
            // The serial changes even when the same side acts again, for example a lone surviving
            // side, so clients still get TurnChanged although the player number stays the same.
            _turnSerial++;
            Debug.Log($"[GameState] Turn {_turnNumber}: P{playerNumber}");

            // Turn-start listeners first (Temper tick), then the refill sees this turn's movement bonus.
            TurnStarted?.Invoke(playerNumber);
            foreach (var unit in GetPlayerUnits(playerNumber))
                unit.ServerStartOwnTurn();
        }

        private bool HasLivingUnits(int playerNumber)
        {
            // Units pending death already count as dead here, before they are removed.
            return _units.Any(u => u != null && u.PlayerNumber == playerNumber && !u.IsPendingDeath && u.Health > 0f);
        }

        #endregion

        #region End of combat

        private void OnUnitPendingDeath(NetworkUnit unit)
        {
            // PendingDeathStarted is static and shared by every battle, so only units registered
            // in this battle trigger a check, and only on the server.
            if (isServer && unit != null && _units.Contains(unit))
                CheckForCombatEnd();
        }

        /// <summary>
        /// Decides the battle once a side has no living units; the result is announced
        /// when the dying units are gone (<see cref="TryFinishCombat"/>).
        /// </summary>
        private void CheckForCombatEnd()
        {
            if (_combatState != CombatState.InProgress) return;

            var living = new HashSet<int>(_units
                .Where(u => u != null && !u.IsPendingDeath && u.Health > 0f)
                .Select(u => u.PlayerNumber));
            // Sorted ascending, so the lowest living player number is reported as the winner.
            var livingPlayers = living.Where(n => n > 0).OrderBy(n => n).ToList();

            int winner;
            if (_isPvE)
            {
                // In PvE all players form one side, and combat continues while both players and
                // PvE units live. The winner is the lowest living player, or 0 when the PvE side
                // wins or nobody is left.
                bool playersAlive = livingPlayers.Count > 0;
                if (playersAlive && living.Contains(0)) return;
                winner = playersAlive ? livingPlayers[0] : 0;
            }
            else
            {
                // With two or more sides, the battle is decided once at most one side remains, and
                // a mutual wipe gives winner 0. With a single side, it ends only when that side
                // has no units left.
                int sides = _turnOrder.Count(n => n > 0);
                bool decided = sides >= 2 ? livingPlayers.Count <= 1 : livingPlayers.Count == 0;
                if (!decided) return;
                winner = livingPlayers.Count == 1 ? livingPlayers[0] : 0;
            }

            _decidedWinner = winner;
            // Ended is set at once so turns stop and no second decision is made, while the result
            // waits for dying units to leave.
            _combatState = CombatState.Ended;
            Debug.Log($"[GameState] Combat decided - winner P{winner}");
            TryFinishCombat();
        }

        private void TryFinishCombat()
        {
            if (!_decidedWinner.HasValue) return;
            // Dying units leave through UnregisterUnit, which calls this method again, so the
            // result is sent once the last of them is gone.
            if (_units.Any(u => u != null && u.IsPendingDeath)) return;

            int winner = _decidedWinner.Value;
            // Cleared before anything else, so the result is built only once.
            _decidedWinner = null;
            NetworkUnit.PendingDeathStarted -= OnUnitPendingDeath;

            var unitResults = new List<UnitCombatResult>(_fallenResults);
            foreach (var unit in _units)
            {
                if (unit == null || unit.PlayerNumber == 0) continue;
                bool survived = !unit.IsPendingDeath && unit.Health > 0f;
                int oldLevel = unit.Level;
                int xp = 0;
                if (survived)
                {
                    // In PvE a player win counts for every player unit, since all players share
                    // one side. Winner 0 never counts as a win.
                    bool won = winner > 0 && (_isPvE || winner == unit.PlayerNumber);
                    xp = unit.KillsThisCombat * KillExperience + SurvivalExperience + (won ? VictoryExperience : 0);
                    // oldLevel is read before the grant, so LeveledUp in the result reflects this
                    // combat's experience.
                    unit.ServerGrantExperience(xp);
                }
                unitResults.Add(BuildUnitResult(unit, survived, xp, oldLevel));
            }

            var result = new CombatResult
            {
                WinnerPlayerNumber = winner,
                UnitResults = unitResults,
                IsPvE = _isPvE,
                HasNextMap = _match != null && _match.HasNextMap,
                IsCheckpoint = _match == null || _match.IsCheckpointAfterCurrentMap,
                CurrentMapIndex = _match != null ? _match.CurrentBattleIndex : 0,
                TotalMaps = _match != null ? _match.TotalMaps : 1,
            };

            Debug.Log($"[GameState] Combat ended - winner P{winner}, {unitResults.Count} unit results");
            CombatEnded?.Invoke(result);
            // The server raises the event locally first, and the RPC then reaches the clients.
            RpcCombatEnded(result);
        }

        private static UnitCombatResult BuildUnitResult(NetworkUnit unit, bool survived, int xpEarned, int levelBefore)
        {
            return new UnitCombatResult
            {
                NetId = unit.netId,
                PlayerNumber = unit.PlayerNumber,
                DisplayName = unit.DisplayName,
                Kills = unit.KillsThisCombat,
                XPEarned = xpEarned,
                Survived = survived,
                LeveledUp = unit.Level > levelBefore,
                NewLevel = unit.Level,
            };
        }

        [ClientRpc]
        private void RpcCombatEnded(CombatResult result)
        {
            // The host already raised it on the server side.
            if (isServer) return;
            CombatEnded?.Invoke(result);
        }

        private void OnDestroy()
        {
            // The event is static, so the handler must be removed to stop a destroyed battle from
            // receiving other battles' deaths.
            NetworkUnit.PendingDeathStarted -= OnUnitPendingDeath;
        }

        #endregion

        #region SyncVar hooks

        private void OnCombatStateSynced(CombatState oldState, CombatState newState)
        {
            CombatStateChanged?.Invoke(newState);
            if (newState == CombatState.Deployment)
                DeploymentStarted?.Invoke();
            else if (newState == CombatState.InProgress)
                GameStartedEvent?.Invoke();
        }

        private void OnReadyMaskSynced(int oldMask, int newMask)
        {
            // XOR keeps only the bits that changed. For example, old 0b0010 and new 0b0110 give
            // 0b0100, which raises (2, true).
            int changed = oldMask ^ newMask;
            for (int playerNumber = 1; playerNumber < 31; playerNumber++)
            {
                int bit = 1 << playerNumber;
                if ((changed & bit) != 0)
                    PlayerReadyChanged?.Invoke(playerNumber, (newMask & bit) != 0);
            }
        }

        private void OnTurnSerialSynced(int oldSerial, int newSerial)
        {
            // _currentPlayerNumber is declared before _turnSerial, so it already holds the new
            // player here.
            TurnChanged?.Invoke(_currentPlayerNumber);
        }

        #endregion
    }
}
