using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.Linq;
using TacticsGame.Battle;
using TacticsGame.Network;
using TacticsGame.Grid;
using TacticsGame.CameraControl;
using TacticsGame.Combat;
using TacticsGame.Roster;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;

namespace TacticsGame.Deployment.UI
{
    /// <summary>
    /// Controller for the deployment phase UI. Manages roster selection,
    /// unit placement, and ready state using UI Toolkit.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This controller handles the UI aspect of the deployment phase:
    /// </para>
    /// <list type="bullet">
    /// <item><description>Displays the unit roster (available unit types)</description></item>
    /// <item><description>Allows selection of a unit type, then placement on a valid cell</description></item>
    /// <item><description>Shows opponent ready status and local ready button</description></item>
    /// <item><description>Highlights valid spawn zones during deployment</description></item>
    /// </list>
    /// </remarks>
    public class DeploymentController : MonoBehaviour
    {
        /// <summary>
        /// The serialized value is used until a battle binds; BindToBattle replaces it, and
        /// OnBattleCleared sets it to null.
        /// </summary>
        [Header("References")]
        [SerializeField] private GameState _gameState;
        /// <summary>
        /// This stays null until a battle binds, and the accessors below then return null.
        /// </summary>
        private IGridContext _gridContext;
        private DeploymentManager _deploymentManager;

        // ==================== Grid Context Accessors ====================

        /// <summary>Gets the cell manager for spawn tile operations.</summary>
        private TacticsCellManager CellManager => _gridContext?.TacticsCellManager;

        /// <summary>Gets the Unity cell manager for cell lookups and cell click events.</summary>
        private UnityCellManager UnityCellManager => _gridContext?.CellManager;

        [Header("UI Document")]
        [SerializeField] private UIDocument _uiDocument;

        private VisualElement _root;
        private VisualElement _deploymentPanel;
        private VisualElement _rosterContainer;
        private Label _deployedCountLabel;
        private Label _opponentStatusLabel;
        private Button _readyButton;
        private VisualElement _placementIndicator;
        private Label _placementLabel;

        // Selection state
        private UnitData _selectedRosterUnit;
        /// <summary>
        /// Empty means a recruit or no selection; the code tests it with string.IsNullOrEmpty.
        /// </summary>
        private string _selectedPersistentGuid = ""; // GUID of veteran being placed (empty for recruits)
        /// <summary>
        /// This is true only between SelectRosterUnit and ClearRosterSelection.
        /// </summary>
        private bool _isWaitingForCellClick;
        private readonly Dictionary<UnitData, Button> _rosterButtons = new();
        private readonly Dictionary<string, Button> _veteranButtons = new(); // keyed by GUID
        private readonly List<TacticsPlayer> _subscribedPlayers = new();
        private bool _cellEventsInitialized;
        private BattleBinder _battleBinder = new();

        // Veteran roster received from server
        private List<RosterUnitInfo> _veteranRoster = new();
        private bool _allowRecruits = true;

        /// <summary>
        /// Binds to battle events from a battle instance.
        /// </summary>
        private void BindToBattle(BattleInstance battleInstance)
        {
            _gridContext = battleInstance;
            _gameState = battleInstance.GameState;
            _deploymentManager = battleInstance.DeploymentManager;
        }

        /// <summary>
        /// Initializes UI references.
        /// </summary>
        private void Awake()
        {
            // The lookup falls back to a UIDocument on this GameObject, then to any UIDocument in
            // the scene.
            if (_uiDocument == null)
            {
                _uiDocument = GetComponent<UIDocument>();

                if (_uiDocument == null)
                {
                    _uiDocument = FindAnyObjectByType<UIDocument>();
                }
            }
        }

        /// <summary>
        /// Initializes UI and binds to battle events.
        /// </summary>
        private void Start()
        {
            InitializeUI();


            // Listen for battle binding
            _battleBinder.BattleBound += OnBattleBound;
            _battleBinder.BattleCleared += OnBattleCleared;
            _battleBinder.StartListening();



            // OnBattleBound has bound everything already when StartListening resolved the battle at once.
            if (_gridContext == null)
            {
                // With no battle resolved yet, events bind to the serialized game state, if one is
                // set.
                BindGameEvents();
            }

            // This is safe with no grid yet, since it returns early, and its flag prevents a
            // second subscription.
            BindCellEvents();

            // Check if already in deployment
            if (_gameState != null && _gameState.IsDeploymentPhase)
            {
                ShowDeploymentPanel();
            }
        }

        private void OnDestroy()
        {
            // Cell events are unbound while _gridContext is still set, because the cells are found
            // through it.
            UnbindGameEvents();
            UnbindCellEvents();


            if (_gridContext != null)
            {
                _gridContext.GridReady -= OnGridReady;
            }

            _battleBinder.StopListening();
            _battleBinder.BattleBound -= OnBattleBound;
            _battleBinder.BattleCleared -= OnBattleCleared;
        }

        /// <summary>
        /// Called when battle is cleared. Unbinds from grid context.
        /// </summary>
        private void OnBattleCleared()
        {
            // These steps stay in this order. Hiding the panel, clearing spawn highlights and
            // unbinding cells all reach the grid through _gridContext, so they must finish before
            // _gridContext is set to null below.
            Debug.Log("[DeploymentController] BattleCleared - hiding panel and unbinding");

            // Hide UI first
            HideDeploymentPanel();

            // Unbind cell events before clearing grid context
            UnbindCellEvents();

            // Unbind game events
            UnbindGameEvents();

            // Unbind from grid context
            if (_gridContext != null)
            {
                _gridContext.GridReady -= OnGridReady;
            }

            _gridContext = null;
            _gameState = null;
            _selectedRosterUnit = null;
            _selectedPersistentGuid = "";
            _isWaitingForCellClick = false;
            _veteranRoster.Clear();
            _cellEventsInitialized = false;
        }

        /// <summary>
        /// Called when battle is bound. Rebinds to new battle.
        /// </summary>
        private void OnBattleBound(BattleInstance battleInstance)
        {
            // Skip if already bound to the same battle (common in singleplayer)
            if (_gridContext is BattleInstance current && current == battleInstance)
            {
                // Returning here keeps the current selection, roster and subscriptions. Running
                // the rebind for the same battle would clear the veteran roster and reset recruits
                // to allowed.
                return;
            }
            Debug.Log("[DeploymentController] BattleBound - binding to battle");

            // Unbind from old grid context
            if (_gridContext != null)
            {
                _gridContext.GridReady -= OnGridReady;
            }

            // Unbind old game events and cell events to prevent stale handlers
            UnbindGameEvents();
            // This has to run before BindToBattle, because UnbindCellEvents finds the cells
            // through the current grid context. Once _gridContext points at the new battle, the
            // old cells can no longer be reached to remove the handler.
            UnbindCellEvents();

            // Reset state for new battle
            _selectedRosterUnit = null;
            _selectedPersistentGuid = "";
            _isWaitingForCellClick = false;
            _veteranRoster.Clear();
            _allowRecruits = true;

            // Bind to new battle
            BindToBattle(battleInstance);

            // Subscribe to new grid context
            _gridContext.GridReady += OnGridReady;
            // This is reset even though UnbindCellEvents normally clears it. That method returns
            // early with the flag still true when no cell manager or cell list is available, and
            // BindCellEvents would then skip the new grid.
            _cellEventsInitialized = false;

            // Rebind to new game events
            BindGameEvents();

            // Bind cell events (checks _cellEventsInitialized)
            BindCellEvents();

            // Check if already in deployment
            if (_gameState != null && _gameState.IsDeploymentPhase)
            {
                ShowDeploymentPanel();
            }
        }

        /// <summary>
        /// Called when grid is ready. Use this to bind cell events.
        /// </summary>
        private void OnGridReady(IGridContext context)
        {
            Debug.Log("[DeploymentController] Grid is ready - rebinding cell events");
            // Reset flag to allow binding with new cells
            _cellEventsInitialized = false;
            BindCellEvents();
        }

        /// <summary>
        /// Checks for keyboard input to confirm placement readiness or cancel selection.
        /// </summary>
        private void Update()
        {
            // Keyboard.current is null when no keyboard device is present.
            if (Keyboard.current == null) return;
            // Escape to cancel roster selection during placement
            if (_isWaitingForCellClick && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                ClearRosterSelection();
            }

            // Enter to toggle ready during deployment
            if (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame)
            {
                // Enter is checked every frame, but TryToggleReady does nothing outside the
                // deployment phase.
                TryToggleReady();
            }
        }

        #region Event Binding

        /// <summary>
        /// Toggles the local player's ready state during the deployment phase.
        /// </summary>
        private void TryToggleReady()
        {
            if (_gameState == null || !_gameState.IsDeploymentPhase)
                return;

            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null)
                return;

            // Toggle ready: if currently ready, cancel; if not, ready up
            localPlayer.RequestSetReady(!localPlayer.IsReady);
        }

        /// <summary>
        /// Gets the count of units deployed by the local player.
        /// </summary>
        private int GetLocalPlayerDeployedCount()
        {
            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null)
                return 0;

            UnitLookup lookup = _gridContext?.UnitLookup;
            if (lookup == null)
                return 0;

            int count = 0;
            foreach (NetworkUnit unit in lookup.GetAllUnits())
            {
                // This counts every unit in the lookup that carries the local player number.
                if (unit != null && unit.PlayerNumber == localPlayer.PlayerNumber)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Initializes UI Toolkit references.
        /// </summary>
        private void InitializeUI()
        {
            // Without a UIDocument every element field stays null, and the UI methods skip null
            // elements.
            if (_uiDocument == null) return;

            _root = _uiDocument.rootVisualElement;
            // Elements are looked up by name, so a name missing from the UXML leaves that field
            // null.
            _deploymentPanel = _root.Q<VisualElement>("deployment-panel");
            _rosterContainer = _root.Q<VisualElement>("roster-container");
            _deployedCountLabel = _root.Q<Label>("deployed-count-label");
            _opponentStatusLabel = _root.Q<Label>("opponent-status-label");
            _readyButton = _root.Q<Button>("ready-button");
            _placementIndicator = _root.Q<VisualElement>("placement-indicator");
            _placementLabel = _root.Q<Label>("placement-label");

            if (_readyButton != null)
            {
                _readyButton.RegisterCallback<ClickEvent>(OnReadyButtonClicked);
            }

            // Start hidden
            SetPanelVisible(_deploymentPanel, false);
            SetPanelVisible(_placementIndicator, false);
        }

        /// <summary>
        /// Binds to game state events for deployment phase.
        /// </summary>
        private void BindGameEvents()
        {
            // Without a game state nothing is subscribed, including the static TacticsPlayer
            // events.
            if (_gameState == null) return;

            _gameState.DeploymentStarted += OnDeploymentStarted;
            _gameState.CombatStateChanged += OnCombatStateChanged;
            _gameState.PlayerReadyChanged += OnPlayerReadyChanged;

            if (_deploymentManager != null)
            {
                _deploymentManager.UnitDeployed += OnDeploymentManagerUnitDeployed;
                _deploymentManager.UnitUndeployed += OnDeploymentManagerUnitUndeployed;
                _deploymentManager.DeployedGuidsChanged += OnDeployedGuidsChanged;
            }

            TacticsPlayer.RosterReceived += OnRosterReceived;
            TacticsPlayer.OnPlayerStartedClient += OnPlayerStartedClient;
            TacticsPlayer.OnLocalPlayerReady += OnLocalPlayerReady;

            // Binding may occur after the local player has spawned.
            if (TacticsPlayer.LocalPlayer != null)
            {
                // This replays the event for a local player that spawned before this subscription,
                // so the ready button and labels are filled at once.
                OnLocalPlayerReady(TacticsPlayer.LocalPlayer);
            }

            // The roster may have arrived before this binding.
            if (TacticsPlayer.LocalPlayer?.LastRoster != null)
            {
                // A copy is passed because OnRosterReceived keeps the list it is given and
                // OnBattleCleared later clears that list. The copy leaves LastRoster itself
                // intact.
                OnRosterReceived(new List<RosterUnitInfo>(TacticsPlayer.LocalPlayer.LastRoster), TacticsPlayer.LocalPlayer.LastAllowRecruits);
            }
        }

        /// <summary>
        /// Unbinds from game state events.
        /// </summary>
        private void UnbindGameEvents()
        {
            // The static events are removed before the _gameState check, so they go even when no
            // game state is bound. Removing a handler that was never added does nothing.
            TacticsPlayer.RosterReceived -= OnRosterReceived;
            TacticsPlayer.OnPlayerStartedClient -= OnPlayerStartedClient;
            TacticsPlayer.OnLocalPlayerReady -= OnLocalPlayerReady;

            // Unsubscribe from player ready state events
            foreach (var player in _subscribedPlayers)
            {
                if (player != null)
                {
                    player.ReadyStateChanged -= OnAnyPlayerReadyStateChanged;
                }
            }
            _subscribedPlayers.Clear();

            if (_gameState == null) return;

            _gameState.DeploymentStarted -= OnDeploymentStarted;
            _gameState.CombatStateChanged -= OnCombatStateChanged;
            _gameState.PlayerReadyChanged -= OnPlayerReadyChanged;

            if (_deploymentManager != null)
            {
                _deploymentManager.UnitDeployed -= OnDeploymentManagerUnitDeployed;
                _deploymentManager.UnitUndeployed -= OnDeploymentManagerUnitUndeployed;
                _deploymentManager.DeployedGuidsChanged -= OnDeployedGuidsChanged;
            }
        }

        /// <summary>
        /// Binds to cell click events for placement.
        /// </summary>
        private void BindCellEvents()
        {
            // This guards against subscribing twice; a second += on each cell would run
            // OnCellClicked twice per click.
            if (_cellEventsInitialized) return;

            var unityCellManager = UnityCellManager;
            if (unityCellManager == null) return;

            // GetCells returns an enumerable of ICell after initialization completes
            var cells = unityCellManager.GetCells();
            if (cells == null)
            {
                // CellManager not yet initialized, retry later
                Invoke(nameof(BindCellEvents), 0.5f);
                return;
            }

            // Only cells present now are subscribed. Cells created later are picked up when
            // GridReady triggers a rebind.
            foreach (var cell in cells)
            {
                cell.CellClicked += OnCellClicked;
            }

            _cellEventsInitialized = true;
            Debug.Log("[DeploymentController] Cell events bound");
        }

        private void UnbindCellEvents()
        {
            if (!_cellEventsInitialized) return;

            var unityCellManager = UnityCellManager;
            if (unityCellManager == null) return;

            var cells = unityCellManager.GetCells();
            if (cells == null) return;

            foreach (var cell in cells)
            {
                cell.CellClicked -= OnCellClicked;
            }
            _cellEventsInitialized = false;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Called when deployment starts. Shows the deployment UI.
        /// </summary>
        private void OnDeploymentStarted()
        {
            // ClearRosterSelection also rebuilds the roster and restores the sidebar before the
            // panel is shown.
            ClearRosterSelection();
            _isWaitingForCellClick = false;
            ShowDeploymentPanel();
            PanCameraToOwnSpawnZone();
            // Auto-assign runs last, after the panel and spawn tiles are shown, and may retry
            // later through Invoke.
            AutoAssignRandomUnits();
        }

        /// <summary>
        /// Pans the camera to the average position of the local player's spawn tiles.
        /// </summary>
        private void PanCameraToOwnSpawnZone()
        {
            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null) return;

            var unityCellManager = UnityCellManager;
            var cellManager = CellManager;
            if (unityCellManager == null || cellManager == null) return;

            // The camera target is the mean of the spawn tile positions, with z fixed at 0.
            // Example: tiles at (0,0) and (4,2) give (2,1,0).
            Vector3 sum = Vector3.zero;
            int count = 0;
            var cellPositions = cellManager.GetSpawnZonePositionsForPlayer(localPlayer.PlayerNumber);
            foreach (var pos in cellPositions)
            {
                var cell = unityCellManager.GetCellAt(new Vector2IntImpl(pos.x, pos.y));
                if (cell != null)
                {
                    sum += new Vector3(cell.WorldPosition.x, cell.WorldPosition.y, 0f);
                    count++;
                }
            }

            // This guards the division below for the case where no spawn position maps to a cell.
            if (count == 0) return;

            BattleCamera.NotifyCameraTarget(sum / count);
        }

        /// <summary>
        /// Randomly assigns units to spawn positions: veterans first, or recruits when there are no veterans.
        /// </summary>
        private void AutoAssignRandomUnits()
        {
            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null)
            {
                // This retries every half second, with no limit, until the local player exists.
                Invoke(nameof(AutoAssignRandomUnits), 0.5f);
                return;
            }

            // Wait for grid to be ready before accessing deployment zones
            if (_gridContext != null && !_gridContext.IsReady)
            {
                Debug.Log("[DeploymentController] Waiting for grid to be ready before auto-assign");
                Invoke(nameof(AutoAssignRandomUnits), 0.5f);
                return;
            }

            if (_deploymentManager == null) return;

            // Get available spawn positions
            var available = _deploymentManager.GetAvailableSpawnPositions(localPlayer.PlayerNumber).ToList();
            // With no free spawn position, nothing is placed.
            if (available.Count == 0) return;

            // Calculate how many units to assign
            int maxUnits = _deploymentManager.CurrentMap?.maxUnitsPerPlayer ?? 5;
            // Example: maxUnitsPerPlayer 5 with 3 free spawn positions gives count 3.
            int count = Mathf.Min(maxUnits, available.Count);

            // Shuffle available positions
            ShuffleList(available);

            // assigned is both the number of requests sent and the index into available. Since
            // count is at most available.Count, the index never runs past the list.
            int assigned = 0;

            // Phase 1: Deploy veterans up to the slot count
            foreach (var vet in _veteranRoster)
            {
                if (assigned >= count) break;
                localPlayer.RequestDeployPersistentUnit(
                    available[assigned],
                    vet.UnitDataId,
                    vet.Guid);
                assigned++;
            }

            // Phase 2: Fill remaining slots with recruits
            if (_allowRecruits && _veteranRoster.Count == 0)
            {
                // No veterans — one of each type first, then random recruits
                var allUnitData = UnitDataRegistry.GetAllUnitData().ToList();
                if (allUnitData.Count > 0)
                {
                    // One of each registry type goes first, in registry order, then random types
                    // fill what remains. With 3 types and count 5: each type once, then 2 random
                    // picks.
                    foreach (var unitData in allUnitData)
                    {
                        if (assigned >= count) break;
                        localPlayer.RequestDeployPersistentUnit(
                            available[assigned],
                            unitData.UnitTypeId,
                            "");
                        assigned++;
                    }

                    while (assigned < count)
                    {
                        // The int overload of Random.Range excludes its upper bound, so the index
                        // is always in 0..Count-1.
                        UnitData chosenData = allUnitData[Random.Range(0, allUnitData.Count)];
                        localPlayer.RequestDeployPersistentUnit(
                            available[assigned],
                            chosenData.UnitTypeId,
                            "");
                        assigned++;
                    }
                }
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle in place. j is drawn from 0..i inclusive, because the int
        /// Random.Range excludes its maximum. Lists with 0 or 1 elements are left unchanged.
        /// </summary>
        private void ShuffleList<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Called when roster is received from server.
        /// Populates the deployment UI with available units.
        /// </summary>
        private void OnRosterReceived(List<RosterUnitInfo> roster, bool allowRecruits)
        {
            _veteranRoster = roster;
            _allowRecruits = allowRecruits;
            Debug.Log($"[DeploymentController] Received roster: {roster.Count} veterans, allowRecruits={allowRecruits}");

            // Repopulate UI if already showing and in deployment phase
            if (_gameState != null && _gameState.IsDeploymentPhase)
            {
                // Outside deployment the roster is only stored, and ShowDeploymentPanel builds the
                // buttons later.
                PopulateRoster();
            }
        }

        /// <summary>
        /// Called when combat state changes. Shows/hides deployment UI.
        /// </summary>
        private void OnCombatStateChanged(CombatState newState)
        {
            if (newState == CombatState.Deployment)
            {
                ShowDeploymentPanel();
            }
            else
            {
                HideDeploymentPanel();
            }
        }

        /// <summary>
        /// Called when player ready status changes.
        /// </summary>
        private void OnPlayerReadyChanged(int playerNumber, bool ready)
        {
            UpdateOpponentStatus();
            UpdateReadyButton();
        }

        /// <summary>
        /// Called when a player starts on the client. Subscribes to the player's ready events.
        /// </summary>
        private void OnPlayerStartedClient(TacticsPlayer player)
        {
            player.ReadyStateChanged += OnAnyPlayerReadyStateChanged;
            // Players are tracked so UnbindGameEvents can remove the handler from each one.
            _subscribedPlayers.Add(player);
        }

        /// <summary>
        /// Called when the local player is ready. Refreshes all UI elements.
        /// </summary>
        private void OnLocalPlayerReady(TacticsPlayer player)
        {
            UpdateReadyButton();
            UpdateDeployedCount();
            UpdateOpponentStatus();
        }

        /// <summary>
        /// Called when any player's ready state changes.
        /// </summary>
        private void OnAnyPlayerReadyStateChanged(bool ready)
        {
            UpdateReadyButton();
            UpdateOpponentStatus();
        }

        /// <summary>
        /// Called when a unit is deployed via DeploymentManager.
        /// </summary>
        private void OnDeploymentManagerUnitDeployed(int playerNumber, NetworkUnit unit)
        {
            if (unit != null)
            {
                // Null units are dropped here.
                OnUnitDeployed(unit);
            }
        }

        /// <summary>
        /// Called when a unit is undeployed via DeploymentManager.
        /// </summary>
        private void OnDeploymentManagerUnitUndeployed(int playerNumber, string persistentGuid)
        {
            UpdateDeployedCount();
            UpdateReadyButton();
            PopulateRoster();
        }

        /// <summary>
        /// Called when server's deployed GUID set changes.
        /// Repopulates roster to reflect current deployment state.
        /// </summary>
        private void OnDeployedGuidsChanged()
        {
            // Repopulate roster to show current deployment state
            PopulateRoster();
        }

        /// <summary>
        /// Called when local player clicks a cell. Places selected unit or undeploys.
        /// </summary>
        private void OnCellClicked(ICell cell)
        {
            if (_gameState == null || !_gameState.IsDeploymentPhase) return;

            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null) return;

            // Cannot deploy after ready
            if (localPlayer.IsReady) return;

            // The ready check above locks placement; the player must cancel ready before changing
            // units.
            Vector2Int cellCoords = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
            NetworkUnit occupyingUnit = GetDeployedUnitAt(cellCoords);

            // If we have a unit selected from roster, try to place it
            if (_isWaitingForCellClick && _selectedRosterUnit != null)
            {
                // Check if it's a valid deployment zone for this player
                TacticsCellManager cellManager = CellManager;
                // A click outside the local player's spawn zone returns without clearing, so the
                // unit stays selected for another try.
                if (cellManager == null || cellManager.GetSpawnZoneOwner(cellCoords) != localPlayer.PlayerNumber)
                    return;

                // Guard: reject if this veteran is already deployed
                if (!string.IsNullOrEmpty(_selectedPersistentGuid) &&
                    _deploymentManager != null && _deploymentManager.IsGuidDeployedForClient(_selectedPersistentGuid))
                {
                    // A veteran GUID can be on the field only once, checked against the client's
                    // copy of the server's deployed GUIDs. Recruits have an empty GUID and skip
                    // this check.
                    Debug.LogWarning($"[DeploymentController] Rejected duplicate deploy - GUID already deployed (server state)");
                    ClearRosterSelection();
                    return;
                }

                // Check if there's already an owned unit here (for repositioning)
                if (occupyingUnit != null && occupyingUnit.IsOwningPlayer)
                {
                    // Swap placement - undeploy old and deploy new
                    localPlayer.RequestSwapPersistentUnit(occupyingUnit.netId, _selectedRosterUnit.UnitTypeId, _selectedPersistentGuid);
                }
                else if (_gridContext?.UnitLookup?.IsCellOccupiedByLivingUnit(cellCoords) != true)
                {
                    // Empty cell - deploy new unit
                    localPlayer.RequestDeployPersistentUnit(cellCoords, _selectedRosterUnit.UnitTypeId, _selectedPersistentGuid);
                }
                else
                {
                    // Cell occupied by enemy - cannot deploy
                    return;
                }

                // The selection is cleared as soon as the request is sent, without waiting for the
                // server to confirm it. Enemy-occupied cells return earlier and keep the
                // selection.
                ClearRosterSelection();
            }
            // No roster selection - check if we should remove an owned unit
            else if (occupyingUnit != null && occupyingUnit.IsOwningPlayer)
            {
                // Remove the unit and return to roster
                localPlayer.RequestUndeployUnit(occupyingUnit.netId);
            }
        }

        /// <summary>
        /// Gets the deployed unit at the specified cell, or null if empty.
        /// </summary>
        private NetworkUnit GetDeployedUnitAt(Vector2Int cellCoords)
        {
            UnitLookup lookup = _gridContext?.UnitLookup;
            return lookup?.GetUnitAt(cellCoords);
        }

        /// <summary>
        /// Called when ready button is clicked.
        /// </summary>
        private void OnReadyButtonClicked(ClickEvent evt)
        {
            TryToggleReady();
        }

        /// <summary>
        /// Called when a roster unit button is clicked.
        /// </summary>
        private void OnRosterUnitClicked(UnitData unitData)
        {
            // Toggle selection
            if (_selectedRosterUnit == unitData && string.IsNullOrEmpty(_selectedPersistentGuid))
            {
                // Only a recruit selection toggles off here. When a veteran of the same type is
                // selected, its GUID is non-empty, so the recruit is selected instead.
                ClearRosterSelection();
            }
            else
            {
                SelectRosterUnit(unitData);
            }
        }

        /// <summary>
        /// Called when a veteran roster button is clicked.
        /// </summary>
        private void OnVeteranClicked(string unitDataId, string guid)
        {
            if (_selectedPersistentGuid == guid)
            {
                ClearRosterSelection();
            }
            else
            {
                UnitData unitData = UnitDataRegistry.GetUnitData(unitDataId);
                // If the roster entry's Name is null, the type id is shown instead.
                string displayName = _veteranRoster.Find(v => v.Guid == guid).Name ?? unitDataId;
                // An id the registry does not know leaves the current selection unchanged.
                if (unitData != null)
                {
                    SelectRosterUnit(unitData, displayNameOverride: displayName, persistentGuid: guid);
                }
            }
        }

        #endregion

        #region UI Updates

        /// <summary>
        /// Shows the deployment panel and populates the roster.
        /// </summary>
        private void ShowDeploymentPanel()
        {
            SetPanelVisible(_deploymentPanel, true);

            // Show sidebar (may have been collapsed during placement)
            _deploymentPanel?.RemoveFromClassList("sidebar-hidden");

            // Populate roster
            PopulateRoster();

            // Show spawn tiles for both players
            TacticsCellManager cellManager = CellManager;
            if (cellManager != null)
            {
                cellManager.ShowAllPlayerSpawnTiles();
            }

            // Hide tiles on spawn zones that already have units on them
            HideOccupiedSpawnTiles();

            UpdateDeployedCount();
            UpdateOpponentStatus();
            UpdateReadyButton();

            // Highlight spawn zones for this player
            HighlightSpawnZones();
        }

        /// <summary>
        /// Hides spawn tile highlights on cells that have units on them.
        /// </summary>
        private void HideOccupiedSpawnTiles()
        {
            TacticsCellManager cellManager = CellManager;
            if (cellManager == null) return;

            // Use UnitLookup to find any NetworkUnit at spawn tile positions
            UnitLookup lookup = _gridContext?.UnitLookup;
            if (lookup == null) return;

            foreach (NetworkUnit unit in lookup.GetAllUnits())
            {
                // The tile under every unit is hidden, the opponent's units included.
                if (unit == null) continue;
                cellManager.HideSpawnTileAt(unit.CellPosition);
            }
        }

        /// <summary>
        /// Hides the deployment panel.
        /// </summary>
        private void HideDeploymentPanel()
        {
            SetPanelVisible(_deploymentPanel, false);
            HidePlacementIndicator();
            ClearRosterSelection();
            ClearSpawnZoneHighlights();

            // Hide spawn tiles
            TacticsCellManager cellManager = CellManager;
            if (cellManager != null)
            {
                cellManager.HideAllPlayerSpawnTiles();
            }
        }

        /// <summary>
        /// Populates the roster container with unit buttons.
        /// </summary>
        private void PopulateRoster()
        {
            if (_rosterContainer == null) return;

            // Every refresh recreates all buttons and both dictionaries, and the new buttons start
            // without the "selected" class.
            _rosterContainer.Clear();
            _rosterButtons.Clear();
            _veteranButtons.Clear();

            // Veterans section
            if (_veteranRoster.Count > 0)
            {
                var veteranHeader = new Label("Veterans");
                veteranHeader.AddToClassList("roster-section-header");
                _rosterContainer.Add(veteranHeader);

                foreach (var veteran in _veteranRoster)
                {
                    bool isDeployed = _deploymentManager != null && _deploymentManager.IsGuidDeployedForClient(veteran.Guid);
                    var button = CreateVeteranButton(veteran, isDeployed);
                    _rosterContainer.Add(button);
                    // The dictionary is keyed by GUID, so a repeated GUID keeps only the last
                    // button.
                    _veteranButtons[veteran.Guid] = button;
                }
            }

            // Recruits section (only if allowed)
            if (_allowRecruits)
            {
                var recruitHeader = new Label("New Recruits");
                recruitHeader.AddToClassList("roster-section-header");
                _rosterContainer.Add(recruitHeader);

                foreach (var unitData in UnitDataRegistry.GetAllUnitData())
                {
                    var button = CreateRosterButton(unitData);
                    _rosterContainer.Add(button);
                    _rosterButtons[unitData] = button;
                }
            }
        }

        /// <summary>
        /// Creates a button for a veteran roster entry with name, level, and stats.
        /// </summary>
        private Button CreateVeteranButton(RosterUnitInfo veteran, bool isDeployed = false)
        {
            var button = new Button();
            button.AddToClassList("roster-unit-button");
            button.AddToClassList("roster-veteran");

            // Use a VisualElement wrapper for two-row layout (name + level badge in row 1)
            var header = new VisualElement();
            header.AddToClassList("roster-unit-header");

            var nameLabel = new Label(veteran.Name);
            nameLabel.AddToClassList("roster-unit-name");
            header.Add(nameLabel);

            var levelLabel = new Label($"Lv{veteran.Level}");
            levelLabel.AddToClassList("roster-level-badge");
            header.Add(levelLabel);

            button.Add(header);

            var statsLabel = new Label($"{veteran.UnitDataId}  {veteran.Str}str {veteran.Dex}dex / {veteran.Def}def {veteran.Res}res");
            statsLabel.AddToClassList("roster-unit-stats");
            button.Add(statsLabel);

            if (isDeployed)
            {
                button.AddToClassList("roster-deployed");
                var deployedIndicator = new Label("Deployed");
                deployedIndicator.AddToClassList("roster-deployed-badge");
                button.Add(deployedIndicator);
                // A deployed veteran is disabled and gets no click handler, so it cannot be
                // selected until it is undeployed.
                button.SetEnabled(false);
            }
            else
            {
                string guid = veteran.Guid;
                string unitDataId = veteran.UnitDataId;
                button.clicked += () => OnVeteranClicked(unitDataId, guid);
            }

            return button;
        }

        /// <summary>
        /// Creates a roster button for a unit type.
        /// </summary>
        private Button CreateRosterButton(UnitData unitData)
        {
            var button = new Button();
            button.AddToClassList("roster-unit-button");

            // Name label
            var nameLabel = new Label(unitData.displayName ?? unitData.name);
            nameLabel.AddToClassList("roster-unit-name");
            button.Add(nameLabel);

            // Stats label
            var statsLabel = new Label($"{unitData.baseStats.str}str {unitData.baseStats.def}def  HP:{unitData.baseStats.health}");
            statsLabel.AddToClassList("roster-unit-stats");
            button.Add(statsLabel);

            button.clicked += () => OnRosterUnitClicked(unitData);

            return button;
        }

        /// <summary>
        /// Selects a unit from the roster for placement.
        /// </summary>
        /// <param name="unitData">The unit type to place. For veterans, this is the type ID; for recruits, the actual type.</param>
        /// <param name="displayNameOverride">Optional display name override (for veterans, which show their custom name).</param>
        /// <param name="persistentGuid">The persistent GUID for veterans; empty for recruits.</param>
        private void SelectRosterUnit(UnitData unitData, string displayNameOverride = null, string persistentGuid = "")
        {
            // Clear previous selection
            ClearRosterSelection();

            _selectedPersistentGuid = persistentGuid;
            _selectedRosterUnit = unitData;
            _isWaitingForCellClick = true;

            // Highlight selected button (veteran or recruit)
            if (!string.IsNullOrEmpty(_selectedPersistentGuid))
            {
                if (_veteranButtons.TryGetValue(_selectedPersistentGuid, out var veteranButton))
                {
                    veteranButton.AddToClassList("selected");
                }
            }
            else if (_rosterButtons.TryGetValue(unitData, out var button))
            {
                button.AddToClassList("selected");
            }

            // Hide sidebar to prevent cell clicks from passing through UI buttons
            CollapseSidebar();

            // Show placement indicator
            ShowPlacementIndicator(displayNameOverride ?? unitData.displayName ?? unitData.name);
        }

        /// <summary>
        /// Clears the currently selected roster unit.
        /// </summary>
        private void ClearRosterSelection()
        {
            // Clear veteran selection
            if (!string.IsNullOrEmpty(_selectedPersistentGuid) && _veteranButtons.TryGetValue(_selectedPersistentGuid, out var veteranButton))
            {
                // This runs before the fields are reset below, since they locate the highlighted
                // button.
                veteranButton.RemoveFromClassList("selected");
            }

            // Clear recruit selection
            if (_selectedRosterUnit != null && _rosterButtons.TryGetValue(_selectedRosterUnit, out var button))
            {
                button.RemoveFromClassList("selected");
            }

            _selectedRosterUnit = null;
            _selectedPersistentGuid = "";
            _isWaitingForCellClick = false;

            // Restore sidebar
            ExpandSidebar();

            HidePlacementIndicator();

            // Repopulate roster
            PopulateRoster();
        }

        /// <summary>
        /// Updates the deployed unit count display.
        /// </summary>
        private void UpdateDeployedCount()
        {
            if (_deployedCountLabel == null) return;

            int maxUnits = _deploymentManager?.CurrentMap?.maxUnitsPerPlayer ?? 5;
            int currentCount = GetLocalPlayerDeployedCount();

            _deployedCountLabel.text = $"Units: {currentCount}/{maxUnits}";
        }

        /// <summary>
        /// Updates the opponent ready status display.
        /// </summary>
        private void UpdateOpponentStatus()
        {
            if (_opponentStatusLabel == null) return;

            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null)
            {
                _opponentStatusLabel.text = "Opponent: Waiting";
                return;
            }

            // This assumes players are numbered 1 and 2. Local 1 gives opponent 2, and any other
            // number gives opponent 1.
            int opponentNumber = localPlayer.PlayerNumber == 1 ? 2 : 1;
            bool opponentReady = _gameState != null && _gameState.IsPlayerReady(opponentNumber);

            _opponentStatusLabel.text = opponentReady ? "Opponent: Ready" : "Opponent: Deploying";
        }

        /// <summary>
        /// Updates the ready button based on local player state.
        /// </summary>
        private void UpdateReadyButton()
        {
            if (_readyButton == null) return;

            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null)
            {
                _readyButton.text = "Ready";
                _readyButton.SetEnabled(false);
                return;
            }

            if (localPlayer.IsReady)
            {
                _readyButton.text = "Cancel Ready";
                _readyButton.RemoveFromClassList("ready-active");
                _readyButton.AddToClassList("ready-cancel");
            }
            else
            {
                _readyButton.text = "Ready";
                _readyButton.RemoveFromClassList("ready-cancel");
            }
            // The button stays enabled while ready so the player can cancel.
            _readyButton.SetEnabled(true);
        }

        /// <summary>
        /// Highlights valid spawn zones for the local player.
        /// </summary>
        private void HighlightSpawnZones()
        {
            TacticsCellManager cellManager = CellManager;
            if (cellManager == null) return;

            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null) return;

            // Use TacticsCellManager's spawn zone highlighting
            cellManager.HighlightSpawnZones(localPlayer.PlayerNumber);
        }

        /// <summary>
        /// Clears spawn zone highlights.
        /// </summary>
        private void ClearSpawnZoneHighlights()
        {
            TacticsCellManager cellManager = CellManager;
            if (cellManager == null) return;

            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null) return;

            cellManager.ClearSpawnZoneHighlights(localPlayer.PlayerNumber);
        }

        /// <summary>
        /// Collapses the sidebar to prevent UI clicks during cell placement.
        /// </summary>
        private void CollapseSidebar()
        {
            _deploymentPanel?.AddToClassList("sidebar-hidden");
        }

        /// <summary>
        /// Expands the sidebar after placement is complete.
        /// </summary>
        private void ExpandSidebar()
        {
            _deploymentPanel?.RemoveFromClassList("sidebar-hidden");
        }

        /// <summary>
        /// Shows the placement indicator.
        /// </summary>
        private void ShowPlacementIndicator(string unitName)
        {
            if (_placementLabel != null)
            {
                _placementLabel.text = $"Placing: {unitName}";
            }
            SetPanelVisible(_placementIndicator, true);
        }

        /// <summary>
        /// Hides the placement indicator.
        /// </summary>
        private void HidePlacementIndicator()
        {
            SetPanelVisible(_placementIndicator, false);
        }

        /// <summary>
        /// Sets panel visibility via USS class.
        /// </summary>
        private void SetPanelVisible(VisualElement panel, bool visible)
        {
            // A missing element is ignored.
            if (panel == null) return;

            if (visible)
            {
                panel.RemoveFromClassList("hidden");
            }
            else
            {
                panel.AddToClassList("hidden");
            }
        }


        #endregion

        #region Public Methods

        /// <summary>
        /// Notifies controller that a unit was deployed.
        /// </summary>
        public void OnUnitDeployed(NetworkUnit unit)
        {
            if (unit == null) return;

            // Hide spawn tile highlight at the deployed unit's cell
            TacticsCellManager cellManager = CellManager;
            if (cellManager != null)
            {
                cellManager.HideSpawnTileAt(unit.CellPosition);
            }

            UpdateDeployedCount();
            UpdateReadyButton();
            PopulateRoster(); // Refresh to show deployed state
        }

        /// <summary>
        /// Notifies controller that a unit was undeployed.
        /// </summary>
        public void OnUnitUndeployed(string persistentGuid)
        {
            // The GUID is not used; the count and roster are recomputed from current state.
            UpdateDeployedCount();
            UpdateReadyButton();
            PopulateRoster(); // Refresh to return unit to available roster
        }

        #endregion
    }
}
