using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using UnityEngine;
using TacticsGame.Battle;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Roster;
using TacticsGame.Traits;
using TacticsGame.Units;
using TacticsGame.Units.Data;

namespace TacticsGame.Deployment
{
    public class DeploymentManager : NetworkBehaviour
    {
        [Header("Unit Prefab")]
        [Tooltip("The unit prefab to instantiate when deploying units.")]
        [SerializeField] private GameObject _unitPrefab;

        // SyncSet of persistent unit guids currently deployed in this battle.
        // Mirrored to all clients so the UI can hide deployed units regardless
        // of which client owns them or whether the spawn RPC has fired yet.
        private readonly SyncHashSet<string> _syncedDeployedGuids = new SyncHashSet<string>();

        private GameState _gameState;
        /// <summary>
        /// Everything below reaches the grid and units through this context, so most calls do
        /// nothing or fail until SetBattleContext has run.
        /// </summary>
        private IBattleContext _battleContext; // scoped to this battle instance
        private MapConfig _currentMapConfig;

        public event Action<int, NetworkUnit> UnitDeployed;
        public event Action<int, string> UnitUndeployed;
        public event Action DeployedGuidsChanged;
        public MapConfig CurrentMap => _currentMapConfig;

        // Resolved from _battleContext (set via SetBattleContext).
        private TacticsCellManager CellManager => _battleContext?.TacticsCellManager;
        private UnitLookup UnitLookup => _battleContext?.UnitLookup;

        /// <summary>
        /// Client/UI-safe predicate for "is this persistent unit already
        /// deployed in my browsing battle?" Reads the SyncSet only — safe to
        /// call from any client (no server guard like the family below).
        /// </summary>
        public bool IsGuidDeployedForClient(string guid)
        {
            return !string.IsNullOrEmpty(guid) && _syncedDeployedGuids.Contains(guid);
        }

        private void Awake()
        {
            // Sync state only — subscription happens in OnStartClient since
            // the NetworkBehaviour isn't network-ready here.
        }
        private BattleInstance Battle => _battleContext as BattleInstance;

        public override void OnStartClient()
        {
            base.OnStartClient();
            _syncedDeployedGuids.OnChange += OnSyncedGuidsChanged;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            _syncedDeployedGuids.OnChange -= OnSyncedGuidsChanged;
        }

        private void OnSyncedGuidsChanged(SyncSet<string>.Operation op, string item)
        {
            DeployedGuidsChanged?.Invoke();
        }

        public override void OnStartServer()
        {
            // Starts each server session with an empty set.
            base.OnStartServer();
            // Re-populated via DeployPersistentUnit calls as units are deployed.
            _syncedDeployedGuids.Clear();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            // Unsubscribe from context
            if (_battleContext != null)
            {
                _battleContext.GridReady -= OnGridReady;
            }
        }

        private void OnGridReady(IGridContext context)
        {
            Debug.Log("[DeploymentManager] Grid is ready");
        }

        /// <summary>
        /// Set the context after instantiation (server-side)
        /// </summary>
        public void SetBattleContext(IBattleContext context)
        {
            // Unsubscribe from old context if any
            if (_battleContext != null)
            {
                _battleContext.GridReady -= OnGridReady;
            }

            _battleContext = context;

            // Subscribe to new context
            if (isServer && _battleContext != null)
            {
                _battleContext.GridReady += OnGridReady;
            }
        }

        /// <summary>
        /// Set the map config after instantiation (server-side)
        /// </summary>
        public void SetMapConfig(MapConfig mapConfig)
        {
            _currentMapConfig = mapConfig;
        }

        /// <summary>
        /// Set the game state after instantiation (server-side)
        /// </summary>
        public void SetGameState(GameState gameState)
        {
            _gameState = gameState;
        }

        /// <summary>
        /// Set the unit prefab after instantiation (server-side)
        /// </summary>
        public void SetUnitPrefab(GameObject unitPrefab)
        {
            _unitPrefab = unitPrefab;
        }

        [Server]
        private NetworkUnit SpawnUnit(NetworkConnectionToClient owner, int playerNumber, Vector2Int cellCoords, UnitData unitData, int powerScore = 0, System.Random rng = null, int traitSeed = 0)
        {
            if (unitData == null)
            {
                Debug.LogError($"[DeploymentManager] SpawnUnit called with null UnitData at {cellCoords}");
                return null;
            }
            // Shared helper so every spawn path builds the persistent unit the same way.
            var persistentUnit = BuildSpawnPersistent(unitData, powerScore, rng, traitSeed);
            return SpawnFromPersistent(owner, playerNumber, cellCoords, unitData, persistentUnit);
        }

        /// <summary>
        /// Factory for a server-spawned, never-persisted unit representation.
        /// Creates the recruit, distributes the given power as essence, rolls
        /// traits from the seed and sets the unit to full health.
        /// </summary>
        private static PersistentUnit BuildSpawnPersistent(
            UnitData unitData, int powerScore,
            System.Random rng, int traitSeed)
        {
            var persistentUnit = PersistentUnit.CreateRecruit(unitData.name, unitData);
            // With power 0, no essence is allocated and no rng is created. The recruit keeps
            // whatever CreateRecruit gave it.
            if (powerScore > 0)
            {
                rng ??= new System.Random();
                persistentUnit.TotalEssenceEarned = powerScore;
                persistentUnit.EssencePointsSpent = EssenceAllocator.Allocate(
                    unitData, powerScore, rng, out var essenceSpent);
                // For example, power 10 with 8 essence spent leaves 2 unspent.
                persistentUnit.EssenceUnspent = powerScore - essenceSpent;
            }
            // Traits depend only on traitSeed and the unit type, not on rng.
            var rolled = TraitRoller.RollWithSeed(traitSeed, unitData.UnitTypeId);
            persistentUnit.SetTraits(rolled.BloodId, rolled.TemperId);
            // CreateRecruit leaves CurrentHealth = 0; Derive runs against the
            // freshly-distributed pool so the unit spawns at full max-HP.
            persistentUnit.CurrentHealth = persistentUnit.Derive(unitData).MaxHealth;
            return persistentUnit;
        }

        /// <summary>
        /// Spawn all PvE units from the active tilemap using PvE spawn zones.
        /// The tilemap tells us both where (position) and what/how strong (tile underneath).
        /// Cells without a unit type get a random class; the tile's power score is used as power.
        /// A single rng is shared by all random class picks.
        /// </summary>
        [Server]
        public void SpawnPvEUnits()
        {
            if (_currentMapConfig == null || !_currentMapConfig.hasPvEUnits)
            {
                return;
            }

            var cellManager = CellManager;
            if (cellManager == null)
            {
                Debug.LogError("[DeploymentManager] Cannot spawn PvE units - TacticsCellManager not available");
                return;
            }

            // One rng serves every random class pick and essence allocation in this pass.
            var rng = new System.Random();
            UnitData[] cachedRandomPool = null;
            // Combat base for trait rolls. BattleId participates so two back-to-back
            // matches roll differently; the per-spawn XOR keeps enemies in one match distinct.
            uint traitBase = Battle != null ? Battle.BattleId : 0;
            int spawnedCount = 0;
            int spawnIndex = 0;

            foreach (var (position, tileUnitData, powerScore) in cellManager.GetPvESpawnsFromTilemap())
            {
                UnitData unitData = tileUnitData;
                if (unitData == null)
                {
                    // Units tilemap doesn't carry a class — pick one at random from the
                    // registry pool. Cached so we don't re-allocate across multiple
                    // random-class cells in the same battle.
                    cachedRandomPool ??= UnitDataRegistry.GetAllUnitData().ToArray();
                    if (cachedRandomPool.Length == 0)
                    {
                        Debug.LogWarning($"[DeploymentManager] PvE spawn at {position} needs a random class but UnitDataRegistry is empty");
                        continue;
                    }
                    unitData = cachedRandomPool[rng.Next(cachedRandomPool.Length)];
                }

                // Multiplication binds tighter than XOR. Arithmetic wraps in uint, and negative
                // coordinates wrap when cast, so the seed can be any int.
                int traitSeed = (int)(traitBase * 397u ^ (uint)spawnIndex * 31u
                              ^ ((uint)position.x * 7919u + (uint)position.y * 6271u));
                var spawned = SpawnUnit(null, 0, position, unitData, powerScore, rng, traitSeed);
                if (spawned != null)
                {
                    spawnedCount++;
                }
                // spawnIndex counts every cell that reached SpawnUnit, including failed spawns.
                // Cells skipped because the pool is empty do not advance it.
                spawnIndex++;
            }

            Debug.Log($"[DeploymentManager] Spawned {spawnedCount} PvE units from tilemap");
        }

        /// <summary>
        /// Spawn a unit with a pre-existing persistent unit (with XP, level, traits).
        /// Server only. Used when deploying roster units.
        /// </summary>
        [Server]
        private NetworkUnit SpawnFromPersistent(NetworkConnectionToClient owner, int playerNumber,
            Vector2Int cellCoords, UnitData unitData, PersistentUnit persistentUnit)
        {
            // === Validation ===
            var cellManager = _battleContext?.CellManager;
            if (cellManager == null)
            {
                Debug.LogError($"[DeploymentManager] No cell manager - grid not ready");
                return null;
            }

            // The checks below all return null before anything is instantiated, so a rejected
            // spawn leaves nothing behind.
            var icell = cellManager.GetCellAt(new Vector2IntImpl(cellCoords.x, cellCoords.y));
            if (icell == null)
            {
                Debug.LogError($"[DeploymentManager] No cell at {cellCoords}");
                return null;
            }

            var battleUnitLookup = _battleContext?.UnitLookup;
            // Without a unit lookup, the occupancy check is skipped.
            if (battleUnitLookup != null && battleUnitLookup.IsCellOccupiedByLivingUnit(cellCoords))
            {
                Debug.LogWarning($"[DeploymentManager] Cell at {cellCoords} is already occupied");
                return null;
            }

            if (_unitPrefab == null)
            {
                Debug.LogError("[DeploymentManager] Unit prefab not assigned!");
                return null;
            }

            // === Instantiation ===
            var worldPos = icell.WorldPosition;
            var worldPosition = new Vector3(worldPos.x, worldPos.y, worldPos.z);
            var unitGO = Instantiate(_unitPrefab, worldPosition, Quaternion.identity);

            var networkUnit = unitGO.GetComponent<NetworkUnit>();
            if (networkUnit == null)
            {
                Debug.LogError("[DeploymentManager] Unit prefab missing NetworkUnit component!");
                // The object is not network-spawned yet, so a plain Destroy is enough.
                Destroy(unitGO);
                return null;
            }

            // === Unity Component Setup ===
            var tbsfUnit = unitGO.GetComponent<TurnBasedStrategyFramework.Unity.Units.Unit>();
            if (tbsfUnit == null)
            {
                Debug.LogError("[DeploymentManager] Unit prefab missing TBSF Unit component!");
                Destroy(unitGO);
                return null;
            }

            var tilemapUnit = unitGO.GetComponent<NetworkTilemapUnit>();

            // The tilemap component is optional, so the spawn goes ahead without it.
            if (tilemapUnit != null)
            {
                tilemapUnit.SetReferences(cellManager, _battleContext?.DataTilemap);
            }

            // === Context + Persistent Data ===
            // Inject BEFORE Mirror spawn
            Battle?.InjectContext(networkUnit);

            // Set data before spawn
            networkUnit.ServerInitializeFromPersistent(playerNumber, cellCoords, cellManager, unitData, persistentUnit);

            // Stamp match interest AFTER ServerInitializeFromPersistent (CellPosition is final)
            // and BEFORE Spawn.
            uint matchId = Battle?.ParentMatch?.MatchId ?? 0;
            // matchId 0 means there is no parent match, so no interest stamp is set.
            if (matchId != 0)
            {
                var ident = unitGO.GetComponent<NetworkIdentity>();
                TacticsMatchInterestManagement.Instance?.SetIdentityMatch(ident, matchId);
            }

            // === Network Spawn ===
            NetworkServer.Spawn(unitGO, owner);
            // Registration follows Spawn because Spawn assigns the netId.
            Battle?.RegisterUnit(networkUnit);

            Debug.Log($"[DeploymentManager] Spawned {persistentUnit.Name} ({persistentUnit.Guid}) at {cellCoords} for player {playerNumber} (power {persistentUnit.TotalEssenceEarned})");

            return networkUnit;
        }

        /// <summary>
        /// Deploy a specific persistent unit (from roster) at a cell.
        /// Called by Match after roster selection.
        /// </summary>
        [Server]
        public NetworkUnit DeployPersistentUnit(NetworkConnectionToClient owner, int playerNumber,
            Vector2Int cellCoords, UnitData unitData, PersistentUnit persistentUnit)
        {
            // Rejects a roster unit this player already has in the battle. Other players' units
            // are not checked.
            if (IsGuidDeployed(playerNumber, persistentUnit.Guid))
            {
                Debug.LogWarning($"[DeploymentManager] Rejected duplicate GUID '{persistentUnit.Guid}' for player {playerNumber}");
                return null;
            }

            var networkUnit = SpawnFromPersistent(owner, playerNumber, cellCoords, unitData, persistentUnit);
            if (networkUnit == null)
            {
                Debug.LogWarning($"[DeploymentManager] Failed to spawn persistent unit at {cellCoords}");
                return null;
            }

            // The guid goes into the sync set only after a successful spawn, so a failed deploy
            // leaves clients' portraits usable.
            SyncAddGuid(networkUnit.PersistentGuid);

            var cellManager = CellManager;
            if (cellManager != null)
            {
                // The server hides the tile here. The RPC hides it again on clients.
                cellManager.HideSpawnTileAt(cellCoords);
            }

            RpcUnitDeployed(playerNumber, networkUnit.netId, cellCoords);

            return networkUnit;
        }

        /// <summary>
        /// Deploy a persistent unit, replacing an existing unit at the same cell.
        /// Used when swapping roster units during deployment.
        /// </summary>
        [Server]
        public NetworkUnit SwapPersistentUnit(int playerNumber, uint existingUnitNetId,
            NetworkConnectionToClient owner, Vector2Int cellCoords, UnitData unitData,
            PersistentUnit persistentUnit)
        {
            // The unit being replaced is excluded, so it can be swapped for the same roster entry.
            if (IsGuidDeployed(playerNumber, persistentUnit.Guid, existingUnitNetId))
            {
                Debug.LogWarning($"[DeploymentManager] Rejected duplicate GUID swap '{persistentUnit.Guid}'");
                return null;
            }

            // Cross-match-leak guard: validate existingUnitNetId belongs to this
            // player's match before destroying.
            uint battleId = (Battle?.BattleId ?? 0);
            var existingUnit = CrossMatchGuard.ResolveOwnedUnitInBattle(existingUnitNetId, playerNumber, battleId, "DeploymentManager.SwapPersistentUnit");
            if (existingUnit == null)
            {
                return null;
            }

            string oldPersistentGuid = existingUnit.PersistentGuid ?? "";
            // The old guid leaves the sync set before the spawn. If the spawn fails, it stays
            // removed.
            SyncRemoveGuid(oldPersistentGuid);

            var icell = existingUnit.CurrentCell;
            if (icell != null)
            {
                icell.IsTaken = false;
                var tbsfUnit = existingUnit.GetComponent<TurnBasedStrategyFramework.Unity.Units.Unit>();
                if (tbsfUnit != null) icell.CurrentUnits.Remove(tbsfUnit);
            }

            // The old unit must be fully removed before spawning, because SpawnFromPersistent
            // rejects a cell with a living unit. If the spawn then fails, null is returned and the
            // old unit stays gone.
            _gameState.UnregisterUnit(existingUnit);
            Battle?.UnregisterUnit(existingUnit);
            NetworkServer.Destroy(existingUnit.gameObject);

            var networkUnit = SpawnFromPersistent(owner, playerNumber, cellCoords, unitData, persistentUnit);
            if (networkUnit == null)
            {
                Debug.LogWarning($"[DeploymentManager] Failed to spawn replacement persistent unit at {cellCoords}");
                return null;
            }

            SyncAddGuid(networkUnit.PersistentGuid);

            RpcUnitSwapped(playerNumber, existingUnitNetId, networkUnit.netId, cellCoords, oldPersistentGuid);

            return networkUnit;
        }

        [ClientRpc]
        private void RpcUnitDeployed(int playerNumber, uint netId, Vector2Int position)
        {
            var cellManager = CellManager;
            if (cellManager != null)
            {
                cellManager.HideSpawnTileAt(position);
            }

            StartCoroutine(WaitForSpawnedUnitAndFireEvent(playerNumber, netId, position));
        }

        /// <summary>
        /// Polls because the unit may not be in NetworkClient.spawned yet when the RPC runs. It
        /// gives up after about 2 seconds (20 × 0.1 s) with a warning, and UnitDeployed never fires
        /// for that unit.
        /// </summary>
        private IEnumerator WaitForSpawnedUnitAndFireEvent(int playerNumber, uint netId, Vector2Int position)
        {
            const int maxAttempts = 20;
            int attempt = 0;
            while (attempt < maxAttempts)
            {
                if (NetworkClient.spawned.TryGetValue(netId, out var networkIdentity))
                {
                    var networkUnit = networkIdentity.GetComponent<NetworkUnit>();
                    // If the identity has no NetworkUnit, the loop keeps retrying until the
                    // attempts run out.
                    if (networkUnit != null)
                    {
                        UnitDeployed?.Invoke(playerNumber, networkUnit);
                        yield break;
                    }
                }
                yield return new WaitForSeconds(0.1f);
                attempt++;
            }

            Debug.LogWarning($"[DeploymentManager] Failed to find spawned unit {netId} after {maxAttempts} attempts");
        }

        /// <summary>
        /// Undeploy a unit. Server only.
        /// After undeploy, the portrait is returned to the deployment roster for redeployment.
        /// Gracefully handles invalid units (uses position if CurrentCell is null).
        /// </summary>
        /// <param name="playerNumber">Which player owns the unit</param>
        /// <param name="netId">Network ID of the unit to undeploy</param>
        /// <returns>True if successful, false if validation failed</returns>
        [Server]
        public bool UndeployUnit(int playerNumber, uint netId)
        {
            // Cross-match guard: a peer can't undeploy a unit they don't own.
            uint battleId = (Battle?.BattleId ?? 0);
            // A null result means the netId is unknown, or belongs to another player or battle.
            // Nothing is changed.
            var unit = CrossMatchGuard.ResolveOwnedUnitInBattle(netId, playerNumber, battleId, "DeploymentManager.UndeployUnit");
            if (unit == null)
            {
                return false;
            }

            // Position and guid are read before the unit is destroyed, because both the tile and
            // the RPC need them afterwards.
            var unitPosition = unit.CellPosition;
            // A unit without a guid yields an empty string, which SyncRemoveGuid ignores.
            string persistentGuid = unit.PersistentGuid ?? "";

            SyncRemoveGuid(persistentGuid);

            var icell = unit.CurrentCell;
            if (icell != null)
            {
                icell.IsTaken = false;
                var tbsfUnit = unit.GetComponent<TurnBasedStrategyFramework.Unity.Units.Unit>();
                if (tbsfUnit != null) icell.CurrentUnits.Remove(tbsfUnit);
            }

            _gameState.UnregisterUnit(unit);
            Battle?.UnregisterUnit(unit);

            var cellManager = CellManager;
            if (cellManager != null)
            {
                cellManager.ShowSpawnTileAt(unitPosition);
            }

            // The RPC goes out before Destroy. The client handler uses only the passed position
            // and guid, not the unit.
            RpcUnitUndeployed(playerNumber, netId, unitPosition, persistentGuid);

            NetworkServer.Destroy(unit.gameObject);

            return true;
        }

        [ClientRpc]
        private void RpcUnitUndeployed(int playerNumber, uint netId, Vector2Int position, string persistentGuid)
        {
            var cellManager = CellManager;
            if (cellManager != null)
            {
                cellManager.ShowSpawnTileAt(position);
                var cell = cellManager.CellManager?.GetCellAt(new Vector2IntImpl(position.x, position.y));
                if (cell != null)
                {
                    // Clears the client's copy of the cell flag, which the server already cleared
                    // on its own cell.
                    cell.IsTaken = false;
                }
            }

            UnitUndeployed?.Invoke(playerNumber, persistentGuid);
        }

        /// <summary>
        /// Swap an existing unit with a new one at the same position (server only).
        /// Any refund for the old unit is the caller's responsibility.
        /// Returns null if validation fails.
        /// </summary>
        [Server]
        public NetworkUnit SwapUnit(int playerNumber, uint existingUnitNetId,
            NetworkConnectionToClient owner, Vector2Int cellCoords, UnitData unitData)
        {
            // === Validation: Unit exists and belongs to player ===
            // Cross-match guard: (netId, playerNumber, battleId) — rejects the
            // stale-netId-leak path where Mirror reused a netId across matches.
            uint battleId = (Battle?.BattleId ?? 0);
            var existingUnit = CrossMatchGuard.ResolveOwnedUnitInBattle(existingUnitNetId, playerNumber, battleId, "DeploymentManager.SwapUnit");
            if (existingUnit == null)
            {
                return null;
            }

            // Capture persistent guid of removed unit so client can re-enable the portrait's
            // Deploy button.
            string oldPersistentGuid = existingUnit.PersistentGuid ?? "";
            SyncRemoveGuid(oldPersistentGuid);

            // === Phase 1: Remove existing unit ===
            var icell = existingUnit.CurrentCell;
            if (icell != null)
            {
                icell.IsTaken = false;
                var tbsfUnit = existingUnit.GetComponent<TurnBasedStrategyFramework.Unity.Units.Unit>();
                if (tbsfUnit != null) icell.CurrentUnits.Remove(tbsfUnit);
            }

            _gameState.UnregisterUnit(existingUnit);
            Battle?.UnregisterUnit(existingUnit);
            NetworkServer.Destroy(existingUnit.gameObject);

            // === Phase 2: Spawn new unit ===
            var networkUnit = SpawnUnit(owner, playerNumber, cellCoords, unitData, 0);
            if (networkUnit == null)
            {
                Debug.LogWarning($"[DeploymentManager] Failed to spawn replacement unit at {cellCoords}");
                return null;
            }

            // The replacement comes from UnitData rather than the roster. It is added only if its
            // guid is non-empty.
            SyncAddGuid(networkUnit.PersistentGuid);

            // === Phase 3: Notify all clients ===
            RpcUnitSwapped(playerNumber, existingUnitNetId, networkUnit.netId, cellCoords, oldPersistentGuid);

            return networkUnit;
        }

        [ClientRpc]
        private void RpcUnitSwapped(int playerNumber, uint oldNetId, uint newNetId, Vector2Int position, string oldPersistentGuid)
        {
            // Clients get the undeploy event for the old guid before waiting on the new unit's
            // spawn.
            UnitUndeployed?.Invoke(playerNumber, oldPersistentGuid);
            StartCoroutine(WaitForSpawnedUnitAndFireEvent(playerNumber, newNetId, position));
        }

        /// <summary>
        /// Check if a persistent unit guid is already deployed by this player.
        /// Walks the player's units in this battle.
        /// </summary>
        [Server]
        public bool IsGuidDeployed(int playerNumber, string persistentGuid, uint excludeNetId = 0)
        {
            // A null or empty guid never counts as deployed.
            if (string.IsNullOrEmpty(persistentGuid))
            {
                return false;
            }

            // Without a BattleInstance, nothing counts as deployed, so duplicates are not blocked.
            if (Battle == null)
            {
                return false;
            }

            foreach (var unit in Battle.Units)
            {
                if (unit == null) continue;
                if (unit.PlayerNumber != playerNumber) continue;

                // An excludeNetId of 0 excludes nothing.
                if (excludeNetId != 0 && unit.netId == excludeNetId)
                {
                    continue;
                }

                if (unit.PersistentGuid == persistentGuid)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get count of deployed units for a player
        /// </summary>
        public int GetDeployedCount(int playerNumber)
        {
            // Counts every non-null unit of the player in Battle.Units, whatever its state.
            if (Battle == null) return 0;
            int count = 0;
            foreach (var unit in Battle.Units)
            {
                if (unit != null && unit.PlayerNumber == playerNumber) count++;
            }
            return count;
        }

        /// <summary>
        /// Check if player can deploy more units
        /// </summary>
        public bool CanDeployMore(int playerNumber)
        {
            var map = CurrentMap;
            // With no map config there is no upper limit.
            if (map == null) return true;
            return GetDeployedCount(playerNumber) < map.maxUnitsPerPlayer;
        }

        /// <summary>
        /// Check if player meets minimum unit requirement
        /// </summary>
        public bool HasMinimumUnits(int playerNumber)
        {
            var map = CurrentMap;
            // With no map config the minimum always counts as met.
            if (map == null) return true;
            return GetDeployedCount(playerNumber) >= map.minUnitsPerPlayer;
        }

        /// <summary>
        /// Server-side validation for combat readiness.
        /// Returns true if player meets minimum unit requirement.
        /// </summary>
        [Server]
        public bool ValidateReadyForCombat(int playerNumber)
        {
            var map = CurrentMap;

            if (!HasMinimumUnits(playerNumber))
            {
                // The fallback of 1 only shapes the log text.
                int min = map?.minUnitsPerPlayer ?? 1;
                Debug.LogWarning($"[DeploymentManager] Player {playerNumber} cannot ready - needs {min} units, has {GetDeployedCount(playerNumber)}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get all valid spawn positions for a player
        /// </summary>
        public IEnumerable<Vector2Int> GetAvailableSpawnPositions(int playerNumber)
        {
            var cellManager = CellManager;
            if (cellManager == null)
                yield break;

            var spawnPositions = cellManager.GetSpawnZonePositionsForPlayer(playerNumber);
            foreach (var position in spawnPositions)
            {
                // Positions are filtered per player against occupancy from the unit lookup. The
                // result is lazy, so it is evaluated at enumeration time.
                if (cellManager.IsValidSpawnPosition(position, playerNumber, _battleContext?.UnitLookup))
                {
                    yield return position;
                }
            }
        }

        /// <summary>
        /// Clear the deployed guid set when switching maps or resetting battle
        /// </summary>
        public void OnMapLoaded()
        {
            // Clients rebuild their view from this set, so clearing it makes every roster unit
            // show as undeployed.
            _syncedDeployedGuids.Clear();
        }
        [Server]
        private void SyncAddGuid(string guid)
        {
            // Empty guids are never stored, so remove and contains calls with an empty guid are
            // no-ops.
            if (!string.IsNullOrEmpty(guid))
            {
                _syncedDeployedGuids.Add(guid);
            }
        }

        [Server]
        private void SyncRemoveGuid(string guid)
        {
            if (!string.IsNullOrEmpty(guid))
            {
                _syncedDeployedGuids.Remove(guid);
            }
        }
    }
}
