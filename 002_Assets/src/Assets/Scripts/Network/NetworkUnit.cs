using System;
using System.Collections;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Units;
using TacticsGame.Abilities;
using TacticsGame.Battle;
using TacticsGame.Grid;
using TacticsGame.Roster;
using TacticsGame.Traits;
using TacticsGame.Units;
using TacticsGame.Units.Data;

namespace TacticsGame.Network
{
    /// <summary>
    /// The networked, authoritative half of a battle unit, next to the TBSF <see cref="Unit"/>:
    /// synced combat state, the battle binding and the unit's ability-command channel.
    /// </summary>
    public class NetworkUnit : NetworkBehaviour
    {
        /// <summary>Seconds the server waits for a client's <see cref="CmdConfirmDeathAnimation"/>
        /// before it removes a dying unit on its own (nobody confirms deaths dealt by the AI).</summary>
        private const float DeathConfirmTimeoutSeconds = 4f;

        #region Synced state

        [SyncVar] private int _playerNumber;
        [SyncVar] private uint _unitBattleId;
        [SyncVar] private string _unitDataId;
        [SyncVar] private string _displayName;
        [SyncVar(hook = nameof(OnCellPositionSynced))] private Vector2Int _cellPosition;
        [SyncVar(hook = nameof(OnMaxHealthSynced))] private float _maxHealth;
        [SyncVar(hook = nameof(OnHealthSynced))] private float _health;
        [SyncVar(hook = nameof(OnMovementPointsSynced))] private float _movementPoints;
        [SyncVar] private float _maxMovementPoints;
        [SyncVar] private float _turnMovementPool;
        [SyncVar] private float _actionPoints;
        [SyncVar] private float _maxActionPoints;
        [SyncVar] private int _str;
        [SyncVar] private int _intelligence;
        [SyncVar] private int _dex;
        [SyncVar] private int _def;
        [SyncVar] private int _res;
        [SyncVar] private int _attackRange;
        [SyncVar] private int _level;
        [SyncVar(hook = nameof(OnPrestigeCountSynced))] private int _prestigeCount;
        [SyncVar(hook = nameof(OnPowerScoreSynced))] private int _powerScore;
        [SyncVar] private string _bloodTraitId;
        [SyncVar] private string _temperTraitId;
        [SyncVar] private StatDelta _temperDelta;
        [SyncVar(hook = nameof(OnPendingDeathSynced))] private bool _isPendingDeath;

        #endregion

        #region Local state

        // Server only.
        private string _persistentGuid;
        private int _currentXP;
        private int _killsThisCombat;
        private int _essenceEarnedThisBattle;
        private int _spendableEssenceEarnedThisBattle;
        private readonly TemperContext _temperContext = new TemperContext();
        private bool _removalStarted;

        // Server and clients.
        private BattleInstance _battle;
        private UnityCellManager _cellManager;
        private UnitData _unitData;
        private PathfindingService _pathfinding;
        private Unit _unit;

        #endregion

        #region Events

        /// <summary>Health changed (old, new); raised from the SyncVar hook.</summary>
        public event Action<float, float> HealthChanged;
        /// <summary>Max health changed (old, new).</summary>
        public event Action<float, float> MaxHealthChanged;
        /// <summary>Remaining movement points changed (new value).</summary>
        public event Action<float> MovementPointsChanged;
        /// <summary>Grid cell changed (new cell).</summary>
        public event Action<Vector2Int> PositionChanged;
        /// <summary>Lifetime essence (power score) changed (old, new).</summary>
        public event Action<int, int> PowerScoreChanged;
        /// <summary>Prestige count changed (old, new).</summary>
        public event Action<int, int> PrestigeCountChanged;
        /// <summary>Client: the visuals of one of this unit's actions finished (or the server refused it).</summary>
        public event Action AbilityExecuted;

        /// <summary>A unit started dying: raised on the server when it is marked, and on clients from the hook.</summary>
        public static event Action<NetworkUnit> PendingDeathStarted;
        /// <summary>Client: any unit finished an action.</summary>
        public static event Action AnyUnitActed;
        /// <summary>Server: a unit's health changed.</summary>
        public static event Action<NetworkUnit> ServerHealthChangedAny;
        /// <summary>Server: a unit moved to another cell.</summary>
        public static event Action<NetworkUnit> ServerPositionChangedAny;
        /// <summary>Server: a unit's remaining movement points changed.</summary>
        public static event Action<NetworkUnit> ServerMovementPointsChangedAny;

        #endregion

        #region Ownership and battle binding

        /// <summary>Owning player's number; 0 is the PvE side.</summary>
        public int PlayerNumber => _playerNumber;

        /// <summary>True on the client whose player owns this unit.</summary>
        public bool IsOwningPlayer
        {
            get
            {
                if (_playerNumber == 0) return false;
                if (isOwned) return true;
                var local = TacticsPlayer.LocalPlayer;
                return local != null && local.PlayerNumber == _playerNumber && local.CurrentBattleId == _unitBattleId;
            }
        }

        /// <summary>Id of the battle this unit fights in (<see cref="BattleInstance.BattleId"/>); 0 until bound.</summary>
        public uint UnitBattleId => _unitBattleId;

        /// <summary>Both units exist and are bound to the same battle.</summary>
        public static bool AreInSameBattle(NetworkUnit a, NetworkUnit b)
        {
            return a != null && b != null && a._unitBattleId != 0 && a._unitBattleId == b._unitBattleId;
        }

        /// <summary>The battle this unit is bound to (null before binding).</summary>
        public IBattleContext BattleContext => _battle;

        /// <summary>Grid view of the bound battle.</summary>
        public IGridContext GridContext => _battle;

        /// <summary>The battle's TBSF cell manager.</summary>
        public UnityCellManager CellManager
        {
            get
            {
                if (_cellManager == null && _battle != null)
                    _cellManager = _battle.CellManager;
                return _cellManager;
            }
        }

        /// <summary>Server: binds the unit to its battle (before spawn and again on registration).</summary>
        public void SetBattleContext(BattleInstance battle)
        {
            if (battle == null) return;
            if (_battle != battle || _pathfinding == null)
                _pathfinding = new PathfindingService(battle);
            _battle = battle;
            _unitBattleId = battle.BattleId;
            if (battle.CellManager != null)
                _cellManager = battle.CellManager;
            InitializeNetworkAbilities();
            battle.SeedTemperContextFromJournal(this);
        }

        /// <summary>Tells every observing client which battle object (by netId) this unit belongs to.</summary>
        [ClientRpc]
        public void RpcBindToBattle(uint battleNetId)
        {
            if (isServer) return;
            if (!NetworkClient.spawned.TryGetValue(battleNetId, out var identity) || identity == null) return;
            var battle = identity.GetComponent<BattleInstance>();
            if (battle != null)
                TryBindToThisBattleFromClient(battle);
        }

        /// <summary>Client: binds to <paramref name="battle"/> if not bound yet.</summary>
        public void TryBindToThisBattleFromClient(BattleInstance battle)
        {
            if (battle == null || _battle == battle) return;
            _battle = battle;
            _cellManager = battle.CellManager;
            _pathfinding = new PathfindingService(battle);
            battle.UnitLookup?.Register(this, _cellPosition);

            var tilemapUnit = GetComponent<NetworkTilemapUnit>();
            if (tilemapUnit != null)
                tilemapUnit.SetReferences(battle.CellManager, battle.DataTilemap);

            if (UnitData != null)
                AbilityFactory.CreateAbilities(gameObject, UnitData);
            InitializeNetworkAbilities();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (isServer) return;
            if (!string.IsNullOrEmpty(_displayName))
                gameObject.name = _displayName;
            foreach (var identity in NetworkClient.spawned.Values)
            {
                if (identity == null) continue;
                var battle = identity.GetComponent<BattleInstance>();
                if (battle != null && battle.BattleId == _unitBattleId && _unitBattleId != 0)
                {
                    TryBindToThisBattleFromClient(battle);
                    break;
                }
            }
        }

        public override void OnStopClient()
        {
            if (!isServer && _battle != null && _battle.UnitLookup != null)
                _battle.UnitLookup.Unregister(this, _cellPosition);
            base.OnStopClient();
        }

        #endregion

        #region Stats and health

        public float Health => _health;
        public float MaxHealth => _maxHealth;
        public float CurrentHealthFraction => _maxHealth > 0f ? _health / _maxHealth : 0f;

        public int Str => _str;
        public int Intelligence => _intelligence;
        public int Dex => _dex;
        public int Def => _def;
        public int Res => _res;
        public int AttackRange => _attackRange;

        /// <summary>Base stats plus the Temper bonus currently active.</summary>
        public int EffectiveStr => Mathf.Max(0, _str + _temperDelta.Str);
        public int EffectiveIntelligence => Mathf.Max(0, _intelligence + _temperDelta.Int);
        public int EffectiveDex => Mathf.Max(0, _dex + _temperDelta.Dex);
        public int EffectiveDef => Mathf.Max(0, _def + _temperDelta.Def);
        public int EffectiveRes => Mathf.Max(0, _res + _temperDelta.Res);
        public int EffectiveAttackRange => Mathf.Max(1, _attackRange + _temperDelta.Range);

        /// <summary>Strength against a given target, with target-dependent Temper bonuses (Hunter).</summary>
        public int EffectiveStrVsTarget(NetworkUnit target)
        {
            if (CanEvaluateTemperOnServer(target))
                return Mathf.Max(0, _str + TemperEvaluator.EvaluateVsTarget(this, target, _battle).Str);
            return TemperClientPreview.EffectiveStrVsTargetClientSafe(this, target);
        }

        /// <summary>Intelligence against a given target, with target-dependent Temper bonuses (Hunter).</summary>
        public int EffectiveIntelligenceVsTarget(NetworkUnit target)
        {
            if (CanEvaluateTemperOnServer(target))
                return Mathf.Max(0, _intelligence + TemperEvaluator.EvaluateVsTarget(this, target, _battle).Int);
            return TemperClientPreview.EffectiveIntelligenceVsTargetClientSafe(this, target);
        }

        private bool CanEvaluateTemperOnServer(NetworkUnit target)
        {
            return isServer && _battle != null && AreInSameBattle(this, target);
        }

        /// <summary>The unit's class asset (clients resolve it from the synced type id).</summary>
        public UnitData UnitData
        {
            get
            {
                if (_unitData == null && !string.IsNullOrEmpty(_unitDataId))
                    _unitData = UnitDataRegistry.GetUnitData(_unitDataId);
                return _unitData;
            }
        }

        public string DisplayName => _displayName;
        public int Level => _level;
        public int PrestigeCount => _prestigeCount;
        public UnitTier Tier => UnitPower.GetTier(_powerScore);

        #endregion

        #region Movement and position

        /// <summary>Authoritative grid cell; <see cref="UnitLookup"/> finds units by it.</summary>
        public Vector2Int CellPosition => _cellPosition;

        /// <summary>The TBSF cell at <see cref="CellPosition"/>.</summary>
        public ICell CurrentCell
        {
            get
            {
                var cellManager = CellManager;
                return cellManager != null ? cellManager.GetCellAt(new Vector2IntImpl(_cellPosition.x, _cellPosition.y)) : null;
            }
        }

        public Vector3 WorldPosition => transform.position;

        /// <summary>The TBSF unit component on the same GameObject.</summary>
        public Unit Unit
        {
            get
            {
                if (_unit == null)
                    _unit = GetComponent<Unit>();
                return _unit;
            }
        }

        public float MovementPoints => _movementPoints;
        public float MaxMovementPoints => _maxMovementPoints;

        /// <summary>The movement pool granted at the start of this turn (base plus Temper movement).</summary>
        public float EffectiveMaxMovementPointsThisTurn => _turnMovementPool;

        public PathfindingService Pathfinding => _pathfinding;

        /// <summary>Server: spends movement points and journals that the unit moved this turn.</summary>
        [Server]
        public void ServerDeductMovementPoints(float cost)
        {
            if (cost <= 0f) return;
            _movementPoints = Mathf.Max(0f, _movementPoints - cost);
            _battle?.JournalSetMovedThisTurn(this, true);
            ServerMovementPointsChangedAny?.Invoke(this);
        }

        /// <summary>Server: moves the unit to <paramref name="newPos"/>, updating TBSF cell occupancy.</summary>
        [Server]
        public void ServerSetCellPosition(Vector2Int newPos, ICell sourceCell, ICell destCell)
        {
            var tbsfUnit = Unit;
            if (sourceCell != null && tbsfUnit != null)
            {
                sourceCell.CurrentUnits.Remove(tbsfUnit);
                if (sourceCell.CurrentUnits.Count == 0)
                    sourceCell.IsTaken = false;
            }
            if (destCell != null)
            {
                if (tbsfUnit != null)
                {
                    tbsfUnit.CurrentCell = destCell;
                    if (!destCell.CurrentUnits.Contains(tbsfUnit))
                        destCell.CurrentUnits.Add(tbsfUnit);
                }
                destCell.IsTaken = true;
                // A dedicated server has no client replaying the walk; place the unit directly.
                if (!isClient)
                    transform.position = new Vector3(destCell.WorldPosition.x, destCell.WorldPosition.y, destCell.WorldPosition.z);
            }

            var oldPos = _cellPosition;
            _cellPosition = newPos;
            _battle?.UnitLookup?.UpdatePosition(this, oldPos, newPos);
            _pathfinding?.InvalidateCache();
            ServerPositionChangedAny?.Invoke(this);
        }

        #endregion

        #region Actions and the command channel

        public float ActionPoints => _actionPoints;
        public float MaxActionPoints => _maxActionPoints;
        public bool IsPendingDeath => _isPendingDeath;

        /// <summary>Server: spends action points.</summary>
        [Server]
        public void ServerDeductActionPoints(float amount)
        {
            if (amount <= 0f) return;
            _actionPoints = Mathf.Max(0f, _actionPoints - amount);
        }

        /// <summary>Server: the owner's turn starts — refill action points and grant this turn's movement pool.</summary>
        [Server]
        public void ServerStartOwnTurn()
        {
            if (_isPendingDeath) return;
            _turnMovementPool = Mathf.Max(0f, _maxMovementPoints + _temperDelta.Mov);
            _actionPoints = _maxActionPoints;
            _movementPoints = _turnMovementPool;
            ServerMovementPointsChangedAny?.Invoke(this);
        }

        /// <summary>Every ability component on the unit.</summary>
        public NetworkAbility[] GetNetworkAbilities()
        {
            return GetComponents<NetworkAbility>();
        }

        /// <summary>Gives each ability the battle's cell manager and game state.</summary>
        public void InitializeNetworkAbilities()
        {
            if (_battle == null) return;
            foreach (var ability in GetNetworkAbilities())
                _battle.InjectContext(ability);
        }

        /// <summary>Owning client: sends an ability command to the server.</summary>
        public void SendAbilityCommand(INetworkAbilityCommand command)
        {
            if (command == null) return;
            var writer = new NetworkWriter();
            NetworkAbilityCommandRegistry.Serialize(writer, command);
            CmdExecuteAbilityCommand(writer.ToArray());
        }

        [Command]
        private void CmdExecuteAbilityCommand(byte[] payload)
        {
            INetworkAbilityCommand command = null;
            try
            {
                command = NetworkAbilityCommandRegistry.Deserialize(new NetworkReader(payload));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[NetworkUnit] #{netId}: unreadable ability command ({e.Message})");
            }

            if (command != null && ServerExecuteAbilityCommand(command))
                return;
            TargetAbilityCommandRefused(connectionToClient);
        }

        /// <summary>Server: validates and executes <paramref name="command"/>, then sends it to every client for the visuals.</summary>
        [Server]
        public bool ServerExecuteAbilityCommand(INetworkAbilityCommand command)
        {
            var gameState = _battle != null ? _battle.GameState : null;
            if (command == null || gameState == null)
            {
                Debug.LogWarning($"[NetworkUnit] #{netId}: command refused — no battle bound");
                return false;
            }
            if (!command.Validate(this, gameState))
                return false;

            command.Execute(this);

            var writer = new NetworkWriter();
            NetworkAbilityCommandRegistry.Serialize(writer, command);
            RpcPlayAbilityVisuals(writer.ToArray());
            return true;
        }

        [TargetRpc]
        private void TargetAbilityCommandRefused(NetworkConnectionToClient target)
        {
            TriggerAbilityExecuted();
        }

        [ClientRpc]
        private void RpcPlayAbilityVisuals(byte[] payload)
        {
            INetworkAbilityCommand command;
            try
            {
                command = NetworkAbilityCommandRegistry.Deserialize(new NetworkReader(payload));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[NetworkUnit] #{netId}: unreadable ability visuals ({e.Message})");
                return;
            }
            if (command != null)
                PlayAbilityVisualsAsync(command).Forget("NetworkUnit.RpcPlayAbilityVisuals");
        }

        private async Task PlayAbilityVisualsAsync(INetworkAbilityCommand command)
        {
            try
            {
                await TacticsGame.CameraControl.BattleCamera.NotifyAndWaitAsync(this);
                foreach (var ability in GetNetworkAbilities())
                {
                    if (ability != null)
                        await ability.PlayExecutionVisuals(command);
                }
            }
            finally
            {
                if (this != null)
                    TriggerAbilityExecuted();
            }
        }

        /// <summary>Client: an action of this unit finished.</summary>
        public void TriggerAbilityExecuted()
        {
            AbilityExecuted?.Invoke();
            AnyUnitActed?.Invoke();
        }

        #endregion

        #region Damage and death

        /// <summary>Server: loses health (never below 0). Death is marked by the caller.</summary>
        [Server]
        public void ServerApplyDamage(float damage)
        {
            if (damage <= 0f) return;
            _health = Mathf.Max(0f, _health - damage);
            ServerHealthChangedAny?.Invoke(this);
        }

        /// <summary>Server: regains health up to the maximum.</summary>
        [Server]
        public void ServerApplyHeal(float amount)
        {
            if (amount <= 0f || _isPendingDeath) return;
            _health = Mathf.Min(_maxHealth, _health + amount);
            ServerHealthChangedAny?.Invoke(this);
        }

        /// <summary>Server: the unit starts dying; it is removed once a client confirms the death animation.</summary>
        [Server]
        public void ServerMarkPendingDeath(NetworkUnit killer)
        {
            if (_isPendingDeath) return;
            _isPendingDeath = true;

            if (killer != null && killer != this)
            {
                killer._killsThisCombat++;
                if (_battle != null)
                    _battle.JournalSetKilledOnTurn(killer, _battle.GameState != null ? _battle.GameState.TurnNumber : 0);
            }

            PendingDeathStarted?.Invoke(this);
            StartCoroutine(RemoveAfterDeathTimeout());
        }

        /// <summary>A client finished the death animation: the server removes the unit.</summary>
        [Command(requiresAuthority = false)]
        public void CmdConfirmDeathAnimation()
        {
            if (!_isPendingDeath) return;
            ServerRemoveDeadUnit();
        }

        private IEnumerator RemoveAfterDeathTimeout()
        {
            yield return new WaitForSeconds(DeathConfirmTimeoutSeconds);
            ServerRemoveDeadUnit();
        }

        [Server]
        private void ServerRemoveDeadUnit()
        {
            if (_removalStarted) return;
            _removalStarted = true;
            ServerForgetDeadUnit();
            NetworkServer.Destroy(gameObject);
        }

        /// <summary>Frees the dead unit's cell and drops it from the battle's bookkeeping.</summary>
        private void ServerForgetDeadUnit()
        {
            var cell = CurrentCell;
            var tbsfUnit = Unit;
            if (cell != null)
            {
                if (tbsfUnit != null)
                    cell.CurrentUnits.Remove(tbsfUnit);
                if (cell.CurrentUnits.Count == 0)
                    cell.IsTaken = false;
            }

            // Battle first: GameState may end the combat here, and the battle's unit list
            // must then hold survivors only.
            if (_battle != null)
            {
                var gameState = _battle.GameState;
                _battle.UnregisterUnit(this);
                if (gameState != null)
                    gameState.UnregisterUnit(this);
            }
        }

        private void OnDestroy()
        {
            // A dying unit destroyed by its dissolve effect before any confirmation still
            // has to leave the battle's bookkeeping.
            if (NetworkServer.active && _isPendingDeath && !_removalStarted)
            {
                _removalStarted = true;
                ServerForgetDeadUnit();
            }
        }

        #endregion

        #region Traits

        public string TemperTraitId => _temperTraitId;
        public string BloodTraitId => _bloodTraitId;

        /// <summary>The Temper bonus currently active (synced so clients compute the same effective stats).</summary>
        public StatDelta TemperDelta => _temperDelta;

        /// <summary>Server: per-battle memory the Temper triggers read.</summary>
        public TemperContext TemperContext => _temperContext;

        /// <summary>Server: stores the Temper bonus computed by <see cref="TemperEvaluator"/>.</summary>
        [Server]
        public void ServerSetTemperDelta(StatDelta delta)
        {
            _temperDelta = delta;
        }

        #endregion

        #region Progression

        /// <summary>Roster GUID of the persistent unit this one was spawned from.</summary>
        public string PersistentGuid => _persistentGuid;

        /// <summary>Experience toward the next level (after this battle's awards).</summary>
        public int CurrentXP => _currentXP;
        public int KillsThisCombat => _killsThisCombat;

        /// <summary>Lifetime essence gained by levels earned in this battle.</summary>
        public int EssenceEarnedThisBattle => _essenceEarnedThisBattle;

        /// <summary>Spendable essence gained by levels earned in this battle.</summary>
        public int SpendableEssenceEarnedThisBattle => _spendableEssenceEarnedThisBattle;

        /// <summary>Experience needed to advance from <paramref name="level"/> to the next level (0 at the level cap).</summary>
        public static int ExperienceToNextLevel(int level)
        {
            return level >= UnitPower.LevelCap ? 0 : 50 * Mathf.Max(1, level);
        }

        /// <summary>Server: adds experience; each level gained earns essence.</summary>
        [Server]
        public void ServerGrantExperience(int xp)
        {
            if (xp <= 0 || _level >= UnitPower.LevelCap) return;
            _currentXP += xp;
            while (_level < UnitPower.LevelCap && _currentXP >= ExperienceToNextLevel(_level))
            {
                _currentXP -= ExperienceToNextLevel(_level);
                _level++;
                _essenceEarnedThisBattle += UnitPower.EssencePerLevel;
                _spendableEssenceEarnedThisBattle += UnitPower.SpendableEssencePerLevel;
                _powerScore += UnitPower.EssencePerLevel;
            }
            if (_level >= UnitPower.LevelCap)
                _currentXP = 0;
        }

        /// <summary>Server, before spawn: fills the synced state from the persistent unit and places it.</summary>
        [Server]
        public void ServerInitializeFromPersistent(int playerNumber, Vector2Int cellCoords,
            UnityCellManager cellManager, UnitData unitData, PersistentUnit persistentUnit)
        {
            if (unitData == null || persistentUnit == null)
            {
                Debug.LogError("[NetworkUnit] ServerInitializeFromPersistent needs UnitData and PersistentUnit");
                return;
            }

            DerivedStats stats = persistentUnit.Derive(unitData);

            _playerNumber = playerNumber;
            _cellPosition = cellCoords;
            if (cellManager != null)
                _cellManager = cellManager;
            _unitData = unitData;
            _unitDataId = unitData.UnitTypeId;
            _persistentGuid = persistentUnit.Guid;
            _displayName = playerNumber == 0 || string.IsNullOrEmpty(persistentUnit.Name)
                ? unitData.displayName
                : persistentUnit.Name;
            if (!string.IsNullOrEmpty(_displayName))
                gameObject.name = _displayName;

            _level = Mathf.Max(1, persistentUnit.Level);
            _currentXP = persistentUnit.CurrentXP;
            _prestigeCount = persistentUnit.PrestigeCount;
            _powerScore = persistentUnit.TotalEssenceEarned;
            _bloodTraitId = persistentUnit.BloodTraitId;
            _temperTraitId = persistentUnit.TemperTraitId;
            _temperDelta = StatDelta.Zero;

            _maxHealth = stats.MaxHealth;
            _health = persistentUnit.CurrentHealth > 0f ? Mathf.Min(persistentUnit.CurrentHealth, stats.MaxHealth) : stats.MaxHealth;
            _maxMovementPoints = stats.MovementPoints;
            _turnMovementPool = stats.MovementPoints;
            _movementPoints = stats.MovementPoints;
            _maxActionPoints = stats.ActionPoints;
            _actionPoints = stats.ActionPoints;
            _attackRange = stats.AttackRange;
            _str = stats.Str;
            _intelligence = stats.Intelligence;
            _dex = stats.Dex;
            _def = stats.Def;
            _res = stats.Res;

            _killsThisCombat = 0;
            _essenceEarnedThisBattle = 0;
            _spendableEssenceEarnedThisBattle = 0;
            _isPendingDeath = false;

            var cell = CurrentCell;
            var tbsfUnit = Unit;
            if (cell != null && tbsfUnit != null)
            {
                tbsfUnit.CurrentCell = cell;
                if (!cell.CurrentUnits.Contains(tbsfUnit))
                    cell.CurrentUnits.Add(tbsfUnit);
                cell.IsTaken = true;
            }

            AbilityFactory.CreateAbilities(gameObject, unitData);
            InitializeNetworkAbilities();
        }

        #endregion

        #region SyncVar hooks

        private void OnCellPositionSynced(Vector2Int oldPos, Vector2Int newPos) => PositionChanged?.Invoke(newPos);
        private void OnHealthSynced(float oldValue, float newValue) => HealthChanged?.Invoke(oldValue, newValue);
        private void OnMaxHealthSynced(float oldValue, float newValue) => MaxHealthChanged?.Invoke(oldValue, newValue);
        private void OnMovementPointsSynced(float oldValue, float newValue) => MovementPointsChanged?.Invoke(newValue);
        private void OnPrestigeCountSynced(int oldValue, int newValue) => PrestigeCountChanged?.Invoke(oldValue, newValue);
        private void OnPowerScoreSynced(int oldValue, int newValue) => PowerScoreChanged?.Invoke(oldValue, newValue);

        private void OnPendingDeathSynced(bool oldValue, bool newValue)
        {
            // The server raised it when marking; clients learn it here.
            if (newValue && !isServer)
                PendingDeathStarted?.Invoke(this);
        }

        #endregion
    }
}
