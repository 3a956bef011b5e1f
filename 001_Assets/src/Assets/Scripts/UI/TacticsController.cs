using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using TurnBasedStrategyFramework.Unity.Units;
using TacticsGame.Battle;
using TacticsGame.Match;
using TacticsGame.Network;
using TacticsGame.Abilities;
using TacticsGame.Grid;
using TacticsGame.Combat;
using TacticsGame.VFX;
using TacticsGame.Audio;
using TacticsGame.Animation;
namespace TacticsGame.UI
{
	/// <summary>
	/// Main UI controller for the tactical game.
	/// Handles unit selection, cell highlighting, and game state display via UIToolkit.
	/// </summary>
	[RequireComponent(typeof(UIDocument))]
	public class TacticsController : MonoBehaviour
	{
		[Header("Dependencies")]
		[SerializeField] private GameState _gameState;

		[Header("Input Settings")]
		[SerializeField] private bool _enableKeyboardShortcuts = true;

		// Multi-map support via interface (BattleInstance implements IGridContext)
		[Header("Multi-Map Support")]
		private IGridContext _gridContext;
		private BattleBinder _battleBinder = new BattleBinder();

		// Event-driven battle tracking
		private MatchInstance _matchInstance;

		[Header("VFX Prefabs")]
		[Tooltip("Prefab with DamagePopup + TextMeshPro components")]
		[SerializeField] private DamagePopup _damagePopupPrefab;

		// Direction offsets: 0=North(+Y), 1=East(+X), 2=South(-Y), 3=West(-X)
		private static readonly Vector2Int[] DirectionOffsets = new Vector2Int[]
		{
			new Vector2Int(0, 1),
			new Vector2Int(1, 0),
			new Vector2Int(0, -1),
			new Vector2Int(-1, 0)
		};

		// Access to grid interface
		private UnityCellManager CellManager => _gridContext?.CellManager;
		private UnitLookup BattleUnitLookup => _gridContext?.UnitLookup;

		// Selected unit
		private NetworkUnit _selectedUnit;
		private NetworkAbility[] _activeAbilities;

		// Track if input is initialized
		private bool _inputInitialized;
		private int _inputInitRetries;
		private const int MAX_INPUT_INIT_RETRIES = 5;

		// Units that have exhausted their actions this turn (visually dimmed)
		private readonly HashSet<NetworkUnit> _completedUnits = new HashSet<NetworkUnit>();
		/// <summary>
		/// Grey tint for completed units; alpha stays 1.
		/// </summary>
		private static readonly Color CompletedTint = new Color(0.4f, 0.4f, 0.4f, 1f);

		// Action lock - prevents input spam while actions are processing
		private bool _isActionInProgress;
		private float _actionLockTimeout;
		private const float ACTION_LOCK_TIMEOUT_SECONDS = 5f;

		// Focus tracking - prevents input flood when window regains focus
		private bool _wasUnfocused;
		private int _focusRecoveryFrames;

		// Current facing direction
		private int _facingDirection;

		// Ability selection (0 = Move/default, 1+ = other abilities)
		private int _selectedAbilityIndex;

		// Threat preview (ZoC overlay for hovered enemy)
		private NetworkUnit _threatPreviewUnit;
		private HashSet<ICell> _threatPreviewCells;

		// Alt modifier tracking (polled via Input System)
		private ICell _lastHoveredCell;
		private bool _altHeld;

		#region UI References

		private VisualElement _root;

		// Panels
		private VisualElement _waitingPanel;
		private VisualElement _deploymentPanel;
		private VisualElement _gamePanel;
		private VisualElement _combatEndPanel;
		private VisualElement _playersContainer;

		// Bottom unit panel (memoir layout)
		private VisualElement _bottomUnitPanel;
		private Label _unitNameLabel;
		private ProgressBar _hpBar;
		private Label _hpText;
		private VisualElement _mpPips;
		private VisualElement _apPips;
		private Label _statsLabel;
		private Label _bloodTraitLabel;
		private Label _temperTraitLabel;
		// Subscribed to the unit whose traits are currently shown. When the player clicks
		// a different unit, this swaps subscriptions so the label always tracks the selected
		// unit even when its state changes (MP drains, death, repositioning, etc).
		private NetworkUnit _watchedTraitUnit;

		// Ability bar
		private VisualElement _abilityBar;
		private HoverTooltipPresenter _hoverTooltip;

		// Turn info
		private Label _turnLabel;
		private Label _playerLabel;
		private Button _endTurnButton;
		private Label _endTurnHint;

		// Hover panel
		private VisualElement _hoverPanel;
		private Label _hoverUnitName;
		private Label _hoverPlayerBadge;
		private ProgressBar _hoverHpBar;
		private Label _hoverHpText;
		private Label _hoverLevelLabel;
		private Label _hoverStatsLabel;
		private VisualElement _hoverDamagePreview;
		private Label _hoverDamageLabel;
		private Label _hoverBloodTrait;
		private Label _hoverTemperTrait;
		private NetworkUnit _hoveredUnit;

		// Combat end panel
		private Label _resultLabel;
		private Label _mapProgressLabel;
		private VisualElement _rewardsContainer;
		private Button _continueButton;
		private Button _returnMenuButton;

		#endregion

		#region Camera UI References

		private Button _resetCameraButton;

		#endregion

		#region Settings References

		private Button _menuButton;
		private VisualElement _settingsPanel;
		private Button _settingsCloseButton;
		private Slider _uiScaleSlider;
		private Label _uiScaleValueLabel;

		#endregion

		#region Auto-Battle

		private Button _autoBattleButton;
		private TacticsPlayer _autoBattleSubscribedPlayer;

		#endregion

		#region Combat Log

		private ScrollView _combatLogScroll;
		private CombatLog _combatLog;
		private Coroutine _hpAnimationCoroutine;
		private NetworkUnit _healthSubscribedUnit;

		#endregion

		#region Hover Animation State

		private NetworkUnit _hoverHealthSubscribedUnit;
		private Coroutine _hoverHpAnimationCoroutine;

		#endregion

		#region Per-Player UI Tracking

		// Player UI tracking (supports 4 players)
		private Dictionary<TacticsPlayer, TacticsPlayerUI> _playerUIs = new Dictionary<TacticsPlayer, TacticsPlayerUI>();
		private Dictionary<TacticsPlayer, System.Action<int>> _playerNumberHandlers = new Dictionary<TacticsPlayer, System.Action<int>>();
		private Dictionary<TacticsPlayer, System.Action<uint>> _playerMatchHandlers = new Dictionary<TacticsPlayer, System.Action<uint>>();
		private HashSet<TacticsPlayer> _trackedPlayers = new HashSet<TacticsPlayer>();

		/// <summary>Element names of HUD panels that should swallow cell clicks (i.e. clicking on
		/// the panel must not also select/interact with the unit beneath the cursor).</summary>
		private static readonly string[] _hudBlockerNames = new string[]
		{
			"bottom-bar",
			"menu-button",
			"reset-camera-button",
			"deployment-panel",
			"placement-indicator",
			"waiting-panel",
			"lobby-panel",
			"roster-management-panel",
			"combat-end-panel",
			"settings-panel"
		};

		#endregion

		#region Events

		public event System.Action<NetworkUnit> UnitSelected;
		public event System.Action UnitDeselected;
		public event System.Action EndTurnRequested;

		#endregion

		#region Lifecycle

		protected virtual void Awake()
		{
			InitializeUI();
		}

		protected virtual void Start()
		{
			_battleBinder.BattleBound += OnBattleBound;
			_battleBinder.BattleCleared += OnBattleCleared;
			// Handlers are attached before listening starts, so a bind raised during
			// StartListening is not missed.
			_battleBinder.StartListening();
			// These are static events; the matching removals in OnDestroy keep a destroyed
			// controller from being called.
			NetworkAbility.CommandSent += OnAbilityCommandSent;
			NetworkUnit.AnyUnitActed += OnAnyUnitActed;
			NetworkUnit.PendingDeathStarted += OnUnitPendingDeath;
			InitializeCombatLog();

			if (_damagePopupPrefab != null)
				DamagePopup.SetPrefab(_damagePopupPrefab);

			// Check if already bound from GameBootstrap
			if (_gridContext != null)
			{
				BindGameEvents();
			}

			BindPlayerEvents();

			// Check if game already in progress (e.g., reconnected)
			if (_gameState != null)
			{
				switch (_gameState.CurrentCombatState)
				{
					// Ended keeps whatever panel is showing; the combat end panel comes from
					// OnCombatEnded.
					case CombatState.Ended:
						break;
					case CombatState.Deployment:
						Debug.Log("[TacticsController] Already in deployment on Start - showing deployment panel");
						ShowDeploymentPanel();
						break;
					case CombatState.InProgress:
						Debug.Log("[TacticsController] Game already in progress on Start - showing game panel");
						ShowGamePanel();
						break;
					default:
						ShowWaitingPanel();
						// Re-checked after 0.5 s in case the state moves on without this
						// controller seeing the event.
						Invoke(nameof(CheckGameStartedDelayed), 0.5f);
						break;
				}
			}
			else
			{
				ShowWaitingPanel();
				Invoke(nameof(CheckGameStartedDelayed), 0.5f);
			}

			// Delay input initialization to ensure grid is spawned
			Invoke(nameof(InitializeInput), 0.5f);

			// Retry if controls bar wasn't ready during InitializeUI
			Invoke(nameof(RetryBindUIEvents), 0.1f);
		}

		/// <summary>
		/// Retry query/bind of UI elements if the UXML wasn't loaded yet during InitializeUI (race condition).
		/// </summary>
		private void RetryBindUIEvents()
		{
			// _bottomUnitPanel doubles as the marker that the UXML elements were found.
			if (_bottomUnitPanel == null)
			{
				InitializeUI();
			}
		}

		private void CheckGameStartedDelayed()
		{
			if (_gameState == null) return;

			// If still showing waiting panel after delay, check game state again
			if (_waitingPanel != null && !_waitingPanel.ClassListContains("hidden"))
			{
				// Only runs while the waiting panel is still visible, so a panel chosen in the
				// meantime is not overridden.
				switch (_gameState.CurrentCombatState)
				{
					case CombatState.Deployment:
						Debug.Log("[TacticsController] Delayed check - in deployment, switching to deployment panel");
						ShowDeploymentPanel();
						break;
					case CombatState.InProgress:
						Debug.Log("[TacticsController] Delayed check - game started, switching to game panel");
						ShowGamePanel();
						break;
				}
			}
		}

		protected virtual void Update()
		{
			// Action lock timeout safety net
			if (_isActionInProgress)
			{
				// Normally only OnAbilityExecuted clears the lock. If it never arrives, input
				// returns after five seconds of accumulated frame time.
				_actionLockTimeout -= Time.deltaTime;
				if (_actionLockTimeout <= 0f)
				{
					Debug.LogWarning("[TacticsController] Action lock timeout - clearing stuck lock");
					_isActionInProgress = false;
				}
			}

			// Handle keyboard input (virtual for override/disable in subclasses)
			HandleKeyboardInput();

			// Threat preview — Alt key polled every frame
			UpdateThreatPreviewFromModifier();
		}

		protected virtual void OnDestroy()
		{
			UnbindGameEvents();
			UnbindPlayerEvents();
			CleanupInput();
			UnsubscribeFromHealthChanges();
			UnsubscribeFromHoverHealthChanges();
			// Passing null removes the trait handlers from the watched unit.
			OnSelectedTraitUnitChanged(null);
			if (_selectedUnit != null)
				_selectedUnit.AbilityExecuted -= OnAbilityExecuted;
			NetworkAbility.CommandSent -= OnAbilityCommandSent;
			NetworkUnit.AnyUnitActed -= OnAnyUnitActed;
			NetworkUnit.PendingDeathStarted -= OnUnitPendingDeath;

			// Unsubscribe from grid events
			if (_gridContext != null)
			{
				_gridContext.GridReady -= OnGridReady;
			}

			_battleBinder.StopListening();
			_battleBinder.BattleBound -= OnBattleBound;
			_battleBinder.BattleCleared -= OnBattleCleared;
		}

		private void BindToBattleInstance(BattleInstance battleInstance)
		{
			// Unsubscribe from old context if needed
			if (_gridContext != null)
			{
				// Remove the old context's GridReady handler so that context can no longer reach
				// OnGridReady.
				_gridContext.GridReady -= OnGridReady;
			}

			// Unbind while _gameState still holds the old state; replacing it first would leave
			// handlers on the old object.
			UnbindGameEvents();

			_gridContext = battleInstance;
			_matchInstance = TacticsPlayer.LocalPlayer?.CurrentMatch;

			if (battleInstance.GameState != null)
			{
				_gameState = battleInstance.GameState;
			}

			// Subscribe to BattleInstance's GridReady event
			_gridContext.GridReady += OnGridReady;

			// A grid that was already ready before subscribing is handled now instead of waiting
			// for the event.
			if (_gridContext.IsReady)
			{
				OnGridReady(_gridContext);
			}
		}

		private void OnBattleBound(BattleInstance battleInstance)
		{
			// Rebinding to the battle already held would reset input and drop the selection for no
			// change.
			if (_gridContext is BattleInstance existing && existing == battleInstance)
				return;

			Debug.Log("[TacticsController] BattleBound - binding to battle");

			// Just reset local state, don't send commands to server
			// The server already knows we're out of this battle
			DeselectUnit();
			// Handlers come off the old grid's cells while CellManager still reads the old
			// context; BindToBattleInstance replaces it below.
			CleanupInput();
			// Cleared so InitializeInput below binds the new cells instead of returning early.
			_inputInitialized = false;

			BindToBattleInstance(battleInstance);
			BindGameEvents();

			if (_gameState != null)
			{
				switch (_gameState.CurrentCombatState)
				{
					case CombatState.Deployment: ShowDeploymentPanel(); break;
					case CombatState.InProgress: ShowGamePanel(); break;
				}
			}

			// A new battle gets the full input retry budget.
			_inputInitRetries = 0;
			InitializeInput();
			RefreshPlayerUnitCounts();
		}

		private void OnBattleCleared()
		{
			Debug.Log("[TacticsController] BattleCleared - returning to waiting state");

			DeselectUnit();
			ClearThreatPreview();
			_lastHoveredCell = null;
			CleanupInput();
			_inputInitialized = false;
			UnbindGameEvents();
			// References are dropped only after UnbindGameEvents, so the unbind still reaches the
			// old objects.
			_gridContext = null;
			_gameState = null;
			_matchInstance = null;

			ShowWaitingPanel();
		}

		private void OnGridReady(IGridContext context)
		{
			Debug.Log("[TacticsController] Grid is ready - reinitializing");

			// Update GameState reference if we got a new one from BattleInstance
			if (context is BattleInstance battleInstance)
			{
				_gridContext = battleInstance;
				_matchInstance = TacticsPlayer.LocalPlayer?.CurrentMatch;

				var newGameState = battleInstance.GameState;
				// Handlers only move when the state object changes; binding twice to the same
				// object would run every handler twice.
				if (newGameState != null && newGameState != _gameState)
				{
					UnbindGameEvents(); // Unbind from old GameState first
					_gameState = newGameState;
					BindGameEvents(); // Bind to new GameState
				}

				// Update panel visibility based on current game state
				if (_gameState != null)
				{
					switch (_gameState.CurrentCombatState)
					{
						case CombatState.Deployment:
							ShowDeploymentPanel();
							break;
						case CombatState.InProgress:
							ShowGamePanel();
							break;
					}
				}
			}

			// Re-initialize input on new grid
			_inputInitialized = false;
			// The grid that just became ready gets its cells bound with a fresh retry budget.
			_inputInitRetries = 0;
			InitializeInput();
		}

		#endregion

		#region UI Initialization

		private void InitializeUI()
		{
			var uiDocument = GetComponent<UIDocument>();
			_root = uiDocument?.rootVisualElement;

			// With no root yet, nothing is queried; RetryBindUIEvents tries again after 0.1 s.
			if (_root == null)
			{
				return;
			}

			QueryUIElements();
			BindUIEvents();
		}

	private void QueryUIElements()
	{
		// Panels
		_waitingPanel = _root.Q<VisualElement>("waiting-panel");
		_deploymentPanel = _root.Q<VisualElement>("deployment-panel");
		_gamePanel = _root.Q<VisualElement>("game-panel");
		_combatEndPanel = _root.Q<VisualElement>("combat-end-panel");

		// Bottom unit panel (memoir layout)
		_bottomUnitPanel = _root.Q<VisualElement>("bottom-unit-panel");
		_unitNameLabel = _root.Q<Label>("unit-name-label");
		_hpBar = _root.Q<ProgressBar>("hp-bar");
		_hpText = _root.Q<Label>("hp-text");
		_mpPips = _root.Q<VisualElement>("mp-pips");
		_apPips = _root.Q<VisualElement>("ap-pips");
		_statsLabel = _root.Q<Label>("stats-label");
		_bloodTraitLabel = _root.Q<Label>("blood-trait-label");
		_temperTraitLabel = _root.Q<Label>("temper-trait-label");

		// Ability bar
		_abilityBar = _root.Q<VisualElement>("ability-bar");

		// Turn info
		_turnLabel = _root.Q<Label>("turn-label");
		_playerLabel = _root.Q<Label>("player-label");
		_endTurnHint = _root.Q<Label>("end-turn-hint");

		// Hover panel
		_hoverPanel = _root.Q<VisualElement>("hover-panel");
		_hoverUnitName = _root.Q<Label>("hover-unit-name");
		_hoverPlayerBadge = _root.Q<Label>("hover-player-badge");
		_hoverHpBar = _root.Q<ProgressBar>("hover-hp-bar");
		_hoverHpText = _root.Q<Label>("hover-hp-text");
		_hoverLevelLabel = _root.Q<Label>("hover-level-label");
		_hoverStatsLabel = _root.Q<Label>("hover-stats-label");
		_hoverDamagePreview = _root.Q<VisualElement>("hover-damage-preview");
		_hoverDamageLabel = _root.Q<Label>("hover-damage-label");
		_hoverBloodTrait = _root.Q<Label>("hover-blood-trait");
		_hoverTemperTrait = _root.Q<Label>("hover-temper-trait");

		// Combat end panel
		_resultLabel = _root.Q<Label>("result-label");
		_mapProgressLabel = _root.Q<Label>("map-progress-label");
		_rewardsContainer = _root.Q<VisualElement>("rewards-container");
		_returnMenuButton = _root.Q<Button>("return-menu-button");

		// Players container
		_playersContainer = _root.Q<VisualElement>("players-container");

			// Buttons
			_endTurnButton = _root.Q<Button>("end-turn-button");
			_autoBattleButton = _root.Q<Button>("auto-battle-button");
			_continueButton = _root.Q<Button>("continue-button");
			_resetCameraButton = _root.Q<Button>("reset-camera-button");
			_menuButton = _root.Q<Button>("menu-button");

			// Settings
			_settingsPanel = _root.Q<VisualElement>("settings-panel");
			_settingsCloseButton = _root.Q<Button>("settings-close-btn");
			_uiScaleSlider = _root.Q<Slider>("ui-scale-slider");
			_uiScaleValueLabel = _root.Q<Label>("ui-scale-value");

			// Combat log
			_combatLogScroll = _root.Q<ScrollView>("combat-log-scroll");

			// Description tooltip — single shared element, repositioned per Attach. The four
			// trait labels (bloodTraitLabel / temperTraitLabel in bottom-unit-panel; hoverBloodTrait /
			// hoverTemperTrait in hover-panel) give players name-only readout.
			// Hover any of them to see what the trait actually does.
			_hoverTooltip = new HoverTooltipPresenter(_root, "ability-tooltip");
			// The lambdas read _watchedTraitUnit and _hoveredUnit at hover time, so the text
			// follows the current unit without re-attaching.
			_hoverTooltip.Attach(_bloodTraitLabel, () => BuildTraitTooltipFor(_watchedTraitUnit?.BloodTraitId));
			_hoverTooltip.Attach(_temperTraitLabel, () => BuildTraitTooltipFor(_watchedTraitUnit?.TemperTraitId));
			_hoverTooltip.Attach(_hoverBloodTrait, () => BuildTraitTooltipFor(_hoveredUnit?.BloodTraitId));
			_hoverTooltip.Attach(_hoverTemperTrait, () => BuildTraitTooltipFor(_hoveredUnit?.TemperTraitId));
		}

		private static string BuildTraitTooltipFor(string traitId)
		{
			// No trait id gives empty tooltip text.
			if (string.IsNullOrEmpty(traitId)) return string.Empty;
			var data = Traits.TraitDataRegistry.Get(traitId);
			return Traits.TraitTooltipFormatter.BuildTraitTooltip(data);
		}

		private void BindUIEvents()
		{
			_endTurnButton?.RegisterCallback<ClickEvent>(OnEndTurnButtonClicked);
			_autoBattleButton?.RegisterCallback<ClickEvent>(OnAutoBattleButtonClicked);
			_continueButton?.RegisterCallback<ClickEvent>(OnContinueButtonClicked);
			_returnMenuButton?.RegisterCallback<ClickEvent>(OnReturnMenuButtonClicked);
			_resetCameraButton?.RegisterCallback<ClickEvent>(_ => OnResetCameraClicked());
			_menuButton?.RegisterCallback<ClickEvent>(_ => ToggleSettingsPanel());
			_settingsCloseButton?.RegisterCallback<ClickEvent>(_ => HideSettingsPanel());

			BindSettingsSlider();
		}

		private void BindSettingsSlider()
		{
			if (_uiScaleSlider == null) return;

			float current = UIScaleController.Instance?.Scale ?? UIScaleController.DefaultScale;
			// Set without notify so the initial sync does not run the change callback and write
			// the scale back.
			_uiScaleSlider.SetValueWithoutNotify(current);
			UpdateScaleValueLabel(current);

			_uiScaleSlider.RegisterValueChangedCallback(evt =>
			{
				// Snap to steps of 0.05. For example, 1.23 becomes round(24.6) = 25, then 1.25.
				// The controller and label get the snapped value, while the slider keeps the raw
				// one.
				float snapped = Mathf.Round(evt.newValue * 20f) / 20f;
				UIScaleController.Instance?.SetScale(snapped);
				UpdateScaleValueLabel(snapped);
			});
		}

		private void UpdateScaleValueLabel(float scale)
		{
			if (_uiScaleValueLabel == null) return;
			// A scale of 1.25 shows as 125%.
			_uiScaleValueLabel.text = $"{Mathf.RoundToInt(scale * 100f)}%";
		}

		private void ToggleSettingsPanel()
		{
			if (_settingsPanel == null) return;

			if (_settingsPanel.ClassListContains("hidden"))
			{
				ShowSettingsPanel();
			}
			else
			{
				HideSettingsPanel();
			}
		}

		private void ShowSettingsPanel()
		{
			if (_settingsPanel == null) return;
			// Sync slider with current value before showing (in case another code path changed the scale)
			float current = UIScaleController.Instance?.Scale ?? UIScaleController.DefaultScale;
			// Synced without notify for the same reason as in BindSettingsSlider.
			_uiScaleSlider?.SetValueWithoutNotify(current);
			UpdateScaleValueLabel(current);
			_settingsPanel.RemoveFromClassList("hidden");
		}

		private void HideSettingsPanel()
		{
			_settingsPanel?.AddToClassList("hidden");
		}

		private void BindGameEvents()
		{
			if (_gameState != null)
			{
				_gameState.GameStartedEvent += OnGameStarted;
				_gameState.TurnChanged += OnTurnChanged;
				_gameState.CombatEnded += OnCombatEnded;
				_gameState.CombatStateChanged += OnCombatStateChanged;
				_gameState.DeploymentStarted += OnDeploymentStarted;
				_gameState.TurnChanged += OnTurnChangedForPlayerUI;
			}

			// Subscribe to continue state changes (MatchInstance holds the synced state)
			if (_matchInstance == null)
				_matchInstance = TacticsPlayer.LocalPlayer?.CurrentMatch;
			if (_matchInstance != null)
			{
				_matchInstance.PlayerContinueStateChanged += OnPlayerContinueStateChanged;
			}
		}

		private void UnbindGameEvents()
		{
			if (_gameState != null)
			{
				_gameState.GameStartedEvent -= OnGameStarted;
				_gameState.TurnChanged -= OnTurnChanged;
				_gameState.CombatEnded -= OnCombatEnded;
				_gameState.CombatStateChanged -= OnCombatStateChanged;
				_gameState.DeploymentStarted -= OnDeploymentStarted;
				_gameState.TurnChanged -= OnTurnChangedForPlayerUI;
			}

			if (_matchInstance != null)
			{
				_matchInstance.PlayerContinueStateChanged -= OnPlayerContinueStateChanged;
			}
		}

		/// <summary>
		/// Bind to player events for spawning per-player UI components.
		/// </summary>
		private void BindPlayerEvents()
		{
			TacticsPlayer.OnPlayerStartedClient += OnPlayerStartedClient;
			TacticsPlayer.OnPlayerStoppedClient += OnPlayerStoppedClient;
			TacticsPlayer.OnLocalPlayerReady += OnLocalPlayerReadyForPlayerUI;
			TacticsPlayer.OnLocalPlayerReady += OnLocalPlayerReadyForAutoBattle;
			// This is a second PendingDeathStarted handler, for unit counts, separate from the
			// deselect handler added in Start. Each is removed in its own teardown.
			NetworkUnit.PendingDeathStarted += OnAnyUnitPendingDeath;
		}

		/// <summary>
		/// Unbind player events and cleanup all per-player UI.
		/// </summary>
		private void UnbindPlayerEvents()
		{
			TacticsPlayer.OnPlayerStartedClient -= OnPlayerStartedClient;
			TacticsPlayer.OnPlayerStoppedClient -= OnPlayerStoppedClient;
			TacticsPlayer.OnLocalPlayerReady -= OnLocalPlayerReadyForPlayerUI;
			TacticsPlayer.OnLocalPlayerReady -= OnLocalPlayerReadyForAutoBattle;

			if (_autoBattleSubscribedPlayer != null)
			{
				_autoBattleSubscribedPlayer.AutoBattleChanged -= OnAutoBattleStateChanged;
				_autoBattleSubscribedPlayer = null;
			}
			NetworkUnit.PendingDeathStarted -= OnAnyUnitPendingDeath;

			// Unsubscribe from player number changes
			foreach (var kvp in _playerNumberHandlers)
			{
				kvp.Key.PlayerNumberAssigned -= kvp.Value;
			}
			_playerNumberHandlers.Clear();

			foreach (var kvp in _playerMatchHandlers)
			{
				kvp.Key.MatchIdChanged -= kvp.Value;
			}
			_playerMatchHandlers.Clear();

			foreach (var playerUI in _playerUIs.Values)
			{
				playerUI.Remove();
			}
			_playerUIs.Clear();
			_trackedPlayers.Clear();
		}

		/// <summary>
		/// Handle player joining the game - create their UI component.
		/// </summary>
		private void OnPlayerStartedClient(TacticsPlayer player)
		{
			if (_playersContainer == null)
			{
				Debug.LogWarning("[TacticsController] Players container not found");
				return;
			}

			// Track ALL players so we can show cross-match counts when a co-player
			// gets ready first. Display filter is in ShouldShowPlayer.
			if (!_trackedPlayers.Add(player))
			{
				return; // Already tracked (race-safe)
			}

			// Each handler is stored per player because a lambda can only be removed through the
			// same delegate instance.
			System.Action<int> numberHandler = _ => RebuildPlayerRows();
			player.PlayerNumberAssigned += numberHandler;
			_playerNumberHandlers[player] = numberHandler;

			System.Action<uint> matchHandler = _ => RebuildPlayerRows();
			player.MatchIdChanged += matchHandler;
			_playerMatchHandlers[player] = matchHandler;

			// Try to display. If local player isn't bound yet (no MatchId), this no-ops.
			RebuildPlayerRows();
		}

		/// <summary>
		/// Handle player leaving the game - destroy their UI component.
		/// </summary>
		private void OnPlayerStoppedClient(TacticsPlayer player)
		{
			if (_playerNumberHandlers.TryGetValue(player, out var handler))
			{
				player.PlayerNumberAssigned -= handler;
				_playerNumberHandlers.Remove(player);
			}

			if (_playerMatchHandlers.TryGetValue(player, out var matchHandler))
			{
				player.MatchIdChanged -= matchHandler;
				_playerMatchHandlers.Remove(player);
			}

			_trackedPlayers.Remove(player);

			if (_playerUIs.TryGetValue(player, out var playerUI))
			{
				playerUI.Remove();
				_playerUIs.Remove(player);
				Debug.Log($"[TacticsController] Removed UI for player {player.PlayerNumber}");
			}
		}

		/// <summary>
		/// Handle local player ready - update UI ownership and end turn availability.
		/// </summary>
		private void OnLocalPlayerReadyForPlayerUI(TacticsPlayer _)
		{
			// Rebuild ensures correct IsLocal flags on all rows AND triggers the
			// catch-up display if local player just got MatchId assigned.
			RebuildPlayerRows();
		}

		/// <summary>
		/// Subscribe to autoBattle changes so the Auto button refreshes the moment the
		/// local player's state is set up (in OnStartClient, before any state-dependent event).
		/// </summary>
		private void OnLocalPlayerReadyForAutoBattle(TacticsPlayer player)
		{
			if (_autoBattleSubscribedPlayer != null && _autoBattleSubscribedPlayer != player)
			{
				_autoBattleSubscribedPlayer.AutoBattleChanged -= OnAutoBattleStateChanged;
			}
			_autoBattleSubscribedPlayer = player;
			if (player != null)
			{
				player.AutoBattleChanged += OnAutoBattleStateChanged;
				UpdateAutoBattleButton(player.AutoBattleEnabled);
			}
		}

		/// <summary>
		/// Handle any unit entering pending death - refresh counts.
		/// </summary>
		private void OnAnyUnitPendingDeath(NetworkUnit _)
		{
			RefreshPlayerUnitCounts();
		}

		/// <summary>
		/// Handle turn change - update all player UI components.
		/// </summary>
		private void OnTurnChangedForPlayerUI(int currentPlayerNumber)
		{
			// Update turn state on all player UIs
			foreach (var kvp in _playerUIs)
			{
				var player = kvp.Key;
				var playerUI = kvp.Value;

				UpdatePlayerUITurnState(player, playerUI);
			}

			// Refresh unit counts on all UIs
			RefreshPlayerUnitCounts();
		}

		/// <summary>
		/// Update turn state for a specific player's UI.
		/// </summary>
		private void UpdatePlayerUITurnState(TacticsPlayer player, TacticsPlayerUI playerUI)
		{
			if (_gameState == null)
				return;

			var isTheirTurn = _gameState.CanPlayerAct(player.PlayerNumber);
			playerUI.UpdateTurnState(isTheirTurn);
		}

		/// <summary>
		/// Show other players only when local player is ready (same match).
		/// Always show local player. Used by both initial spawn and rebuild paths.
		/// </summary>
		private bool ShouldShowPlayer(TacticsPlayer player, TacticsPlayer local)
		{
			// Rules in order: the local player always shows. Other players need a local player
			// whose match id is not 0, and the same match id.
			if (player == null) return false;
			if (player == local) return true;
			if (local == null) return false;
			if (local.CurrentMatchId == 0) return false;
			return player.CurrentMatchId == local.CurrentMatchId;
		}

		/// <summary>
		/// Idempotent rebuild of player rows. Ensures rows exist for displayable
		/// players and are removed for players who shouldn't be shown. Survives
		/// out-of-order arrivals and partial reconnections.
		/// </summary>
		private void RebuildPlayerRows()
		{
			if (_playersContainer == null)
				return;

			var local = TacticsPlayer.LocalPlayer;

			foreach (var player in _trackedPlayers)
			{
				if (player == null)
					continue;

				bool shouldShow = ShouldShowPlayer(player, local);
				bool hasUI = _playerUIs.TryGetValue(player, out var ui);

				// The three branches keep rows in step with ShouldShowPlayer: create missing rows,
				// remove rows no longer shown, refresh rows that stay.
				if (shouldShow && !hasUI)
				{
					// Need to spawn row
					bool isLocal = player == local;
					ui = new TacticsPlayerUI(player.PlayerNumber, isLocal);
					_playersContainer.Add(ui.Root);
					_playerUIs[player] = ui;
					UpdatePlayerUITurnState(player, ui);
				}
				else if (!shouldShow && hasUI)
				{
					// Should not be visible — remove (e.g. local player on main menu,
					// or no MatchId yet but UI was spawned speculatively)
					ui.Remove();
					_playerUIs.Remove(player);
				}
				else if (shouldShow && hasUI)
				{
					// Already shown — update state in case PlayerNumber/MatchId changed
					ui.UpdatePlayerNumber(player.PlayerNumber);
					UpdatePlayerUITurnState(player, ui);
				}
			}

			RefreshPlayerUnitCounts();
		}

		/// <summary>
		/// Refresh unit counts for all player UIs.
		/// </summary>
		private void RefreshPlayerUnitCounts()
		{
			if (_playerUIs.Count == 0)
				return;

			var lookup = BattleUnitLookup;
			// With no lookup, every row shows 0 of 0 rather than a count from the previous battle.
			if (lookup == null)
			{
				// Lookup not yet bound (mid-transition between battles). Reset counts to
				// 0 — a brief 0 now is better than a stale high count.
				foreach (var playerUI in _playerUIs.Values)
					playerUI.UpdateUnitCount(0, 0);
				return;
			}

			var allUnits = lookup.GetAllUnits();
			var livingByPlayer = new Dictionary<int, int>();       // excludes pendingDeath
			var totalByPlayer = new Dictionary<int, int>();         // includes pendingDeath
			foreach (var unit in allUnits)
			{
				if (unit == null) continue;
				int pn = unit.PlayerNumber;
				// Totals count every unit, while living counts skip pending deaths. For example,
				// three units with one pending death give 2 living of 3 total.
				totalByPlayer.TryGetValue(pn, out int t);
				totalByPlayer[pn] = t + 1;

				if (unit.IsPendingDeath) continue;
				livingByPlayer.TryGetValue(pn, out int l);
				livingByPlayer[pn] = l + 1;
			}

			foreach (var kvp in _playerUIs)
			{
				// Counts are keyed by player number, so a player with no units gets 0 of 0.
				int pn = kvp.Key.PlayerNumber;
				totalByPlayer.TryGetValue(pn, out int total);
				livingByPlayer.TryGetValue(pn, out int living);
				kvp.Value.UpdateUnitCount(living, total);
			}
		}

		#endregion

		#region Input Handling

		private void InitializeInput()
		{
			// Guards against subscribing every cell twice, which would run each cell handler twice
			// per event.
			if (_inputInitialized) return;

			var cellManager = CellManager;
			if (cellManager == null)
			{
				// With no cell manager, retry every 0.5 s up to MAX_INPUT_INIT_RETRIES times.
				// After that, input stays off until OnGridReady or OnBattleBound resets the
				// counter and calls again.
				_inputInitRetries++;
				if (_inputInitRetries <= MAX_INPUT_INIT_RETRIES)
				{
					if (_inputInitRetries == 1)
					{
						// First retry - likely just waiting for grid, don't spam warning
						Debug.Log("[TacticsController] CellManager not ready - waiting for grid ready event");
					}
					Invoke(nameof(InitializeInput), 0.5f);
				}
				return;
			}

			var cells = cellManager.GetCells();
			if (cells == null)
			{
				// A null cell list retries without counting toward the limit.
				Invoke(nameof(InitializeInput), 0.5f);
				return;
			}

			foreach (var cell in cells)
			{
				cell.CellClicked += OnCellClicked;
				cell.CellHighlighted += OnCellHighlighted;
				cell.CellDehighlighted += OnCellDehighlighted;
			}

			_inputInitialized = true;
			Debug.Log("[TacticsController] Input initialized");
		}

		private void CleanupInput()
		{
			// Cells are only unsubscribed if input was bound. _inputInitialized is left as is;
			// callers set it to false themselves.
			if (_inputInitialized)
			{
				var cellManager = CellManager;
				if (cellManager != null)
				{
					var cells = cellManager.GetCells();
					if (cells != null)
					{
						foreach (var cell in cells)
						{
							cell.CellClicked -= OnCellClicked;
							cell.CellHighlighted -= OnCellHighlighted;
							cell.CellDehighlighted -= OnCellDehighlighted;
						}
					}
				}
			}
		}

		protected virtual void HandleKeyboardInput()
		{
			// The focus checks come after the initialization and action-lock checks. Focus loss is
			// therefore only noticed, and recovery frames only count down, while both of those
			// pass.
			if (!_inputInitialized || !_enableKeyboardShortcuts)
				return;

			// Block input while action is in progress
			if (_isActionInProgress)
				return;

			// Don't process input while window is unfocused
			if (!Application.isFocused)
			{
				_wasUnfocused = true;
				return;
			}

			// Initialize state when regaining focus to prevent input flood
			if (_wasUnfocused)
			{
				_wasUnfocused = false;
				// This counts frames, not time: 60 frames is about one second at 60 fps and longer
				// at lower frame rates.
				_focusRecoveryFrames = 60; // Skip first 60 frames (~1 second at 60fps)
			}

			// Skip frames right after regaining focus
			if (_focusRecoveryFrames > 0)
			{
				_focusRecoveryFrames--;
				return;
			}

			// Guard against null keyboard
			if (UnityEngine.InputSystem.Keyboard.current == null)
				return;

			// Block input if combat has ended
			if (_gameState != null && _gameState.CurrentCombatState == CombatState.Ended)
				return;

			// H - Reset camera
			if (UnityEngine.InputSystem.Keyboard.current.hKey.wasPressedThisFrame)
			{
				OnResetCameraClicked();
				return;
			}

			// Escape - Deselect
			if (UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
			{
				DeselectUnit();
				return;
			}

			// Space - Skip to next unit with actions remaining
			if (UnityEngine.InputSystem.Keyboard.current.spaceKey.wasPressedThisFrame)
			{
				SkipToNextIncompleteUnit();
				return;
			}

			// Tab - Cycle to next unit (includes exhausted units)
			if (UnityEngine.InputSystem.Keyboard.current.tabKey.wasPressedThisFrame)
			{
				SelectNextUnit(includeExhausted: true);
				return;
			}

			// Enter - Mark current unit complete, advance to next
			if (UnityEngine.InputSystem.Keyboard.current.enterKey.wasPressedThisFrame ||
				UnityEngine.InputSystem.Keyboard.current.numpadEnterKey.wasPressedThisFrame)
			{
				MarkUnitCompleteAndAdvance();
				return;
			}

			// WASD/Arrow keys - Directional movement/attack
			if (_selectedUnit != null)
			{
				// W or Up Arrow - North
				if (UnityEngine.InputSystem.Keyboard.current.wKey.wasPressedThisFrame ||
					UnityEngine.InputSystem.Keyboard.current.upArrowKey.wasPressedThisFrame)
				{
					HandleDirectionalInput(0);
					return;
				}
				// D or Right Arrow - East
				if (UnityEngine.InputSystem.Keyboard.current.dKey.wasPressedThisFrame ||
					UnityEngine.InputSystem.Keyboard.current.rightArrowKey.wasPressedThisFrame)
				{
					HandleDirectionalInput(1);
					return;
				}
				// S or Down Arrow - South
				if (UnityEngine.InputSystem.Keyboard.current.sKey.wasPressedThisFrame ||
					UnityEngine.InputSystem.Keyboard.current.downArrowKey.wasPressedThisFrame)
				{
					HandleDirectionalInput(2);
					return;
				}
				// A or Left Arrow - West
				if (UnityEngine.InputSystem.Keyboard.current.aKey.wasPressedThisFrame ||
					UnityEngine.InputSystem.Keyboard.current.leftArrowKey.wasPressedThisFrame)
				{
					HandleDirectionalInput(3);
					return;
				}

				// Ability selection shortcuts (1-6)
				if (UnityEngine.InputSystem.Keyboard.current.digit1Key.wasPressedThisFrame)
				{
					SelectAbility(0);
					return;
				}
				if (UnityEngine.InputSystem.Keyboard.current.digit2Key.wasPressedThisFrame)
				{
					SelectAbility(1);
					return;
				}
				if (UnityEngine.InputSystem.Keyboard.current.digit3Key.wasPressedThisFrame)
				{
					SelectAbility(2);
					return;
				}
				if (UnityEngine.InputSystem.Keyboard.current.digit4Key.wasPressedThisFrame)
				{
					SelectAbility(3);
					return;
				}
				if (UnityEngine.InputSystem.Keyboard.current.digit5Key.wasPressedThisFrame)
				{
					SelectAbility(4);
					return;
				}
				if (UnityEngine.InputSystem.Keyboard.current.digit6Key.wasPressedThisFrame)
				{
					SelectAbility(5);
					return;
				}
			}
		}

		private bool IsUnitInMyBattle(NetworkUnit unit)
		{
			uint myBattleId = TacticsPlayer.LocalPlayer?.CurrentBattleId ?? 0;
			// With battle id 0, every unit counts as in this battle.
			return myBattleId == 0 || unit.UnitBattleId == myBattleId;
		}

		/// <summary>
		/// UI Toolkit equivalent of EventSystem.IsPointerOverGameObject. Tests whether the mouse
		/// pointer currently sits over a HUD panel that should swallow cell-click input. Without
		/// this check, clicking a HUD panel that happens to overlap an empty cell would run the
		/// empty-cell branch and wipe the panel.
		/// </summary>
		private bool IsPointerOverHUD()
		{
			if (_root == null || _root.panel == null) return false;
			if (UnityEngine.InputSystem.Mouse.current == null) return false;

			// Mouse.position is screen-space (origin bottom-left); VisualElement.worldBound is in panel
			// coordinates, so flip Y to a top-left origin and convert with RuntimePanelUtils.ScreenToPanel.
			var screen = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
			// Mouse origin is bottom-left and panel coordinates are top-left. For example, on a
			// 1080-pixel-high screen, y = 100 becomes 980 before conversion.
			screen.y = Screen.height - screen.y;
			var pointerInPanel = RuntimePanelUtils.ScreenToPanel(_root.panel, screen);

			foreach (var name in _hudBlockerNames)
			{
				// Looked up by name on every click, so a panel rebuilt later is still found; names
				// with no element are ignored.
				var panelEl = _root.Q<VisualElement>(name);
				if (panelEl == null) continue;
				// Elements whose resolved display is None never block a click.
				if (panelEl.resolvedStyle.display == DisplayStyle.None) continue;
				if (panelEl.worldBound.Contains(pointerInPanel)) return true;
			}
			return false;
		}

		/// <summary>
		/// Handle cell click event.
		/// </summary>
		protected virtual void OnCellClicked(ICell cell)
		{
			if (cell == null)
				return;

			// Block input while action is in progress
			if (_isActionInProgress)
				return;

			// Block input if combat has ended
			if (_gameState != null && _gameState.CurrentCombatState == CombatState.Ended)
				return;

			// Block input while the cursor is over a UI panel. Without this, clicking any HUD
			// element overlapping an empty grid cell deselects the unit (because there's no
			// unit to select) and clears the panel the user just clicked.
			if (IsPointerOverHUD())
				return;

			var coords = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);

			// Check if clicking on a unit
			var unitAtCell = BattleUnitLookup?.GetUnitAt(coords);
			// A unit on the cell takes the click, so abilities only see clicks on cells without a
			// unit.
			if (unitAtCell != null)
			{
				var unit = unitAtCell.Unit;
				HandleUnitClicked(unitAtCell, unit);
				return;
			}

			// If unit selected, delegate to abilities (they handle empty cell clicks)
			if (_selectedUnit != null && _activeAbilities != null)
			{
				foreach (var ability in _activeAbilities)
				{
					ability.OnCellClicked(cell, null);
				}
			}
		}

		/// <summary>
		/// Handle cell highlight (hover).
		/// </summary>
		protected virtual void OnCellHighlighted(ICell cell)
		{
			if (cell == null)
				return;

			// Track currently highlighted cell so Alt-key polling can drive threat preview
			_lastHoveredCell = cell;

			// Notify abilities for hover effects (range preview, path preview)
			if (_selectedUnit != null && _activeAbilities != null)
			{
				foreach (var ability in _activeAbilities)
				{
					ability.OnCellHighlighted(cell, null);
				}
			}

			// Check if hovering over a unit
			var coords = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);
			var unitAtCell = BattleUnitLookup?.GetUnitAt(coords);

			if (unitAtCell != null)
			{
				ShowHoverPanel(unitAtCell);

				// Only show threat preview when Alt is held
				if (_altHeld)
					ShowThreatPreview(unitAtCell);
				else
					ClearThreatPreview();
			}
			else
			{
				ClearThreatPreview();
				HideHoverPanel();
			}
		}

		/// <summary>
		/// Handle cell dehighlight (unhover).
		/// </summary>
		protected virtual void OnCellDehighlighted(ICell cell)
		{
			if (cell == null) return;

			// Only the recorded cell clears the record, so a late dehighlight of an older cell
			// keeps the newer one.
			if (_lastHoveredCell == cell)
				_lastHoveredCell = null;

			// Notify abilities to clean up range/path preview
			if (_selectedUnit != null && _activeAbilities != null)
			{
				foreach (var ability in _activeAbilities)
				{
					ability.OnCellDehighlighted(cell, null);
				}
			}

			ClearThreatPreview();
			HideHoverPanel();
		}

		/// <summary>
		/// Handle unit click - select friendly units, or interact with enemies via abilities.
		/// </summary>
		protected virtual void HandleUnitClicked(NetworkUnit clickedUnit, Unit tbsfUnit)
		{
			// Units from another battle ignore clicks.
			if (!IsUnitInMyBattle(clickedUnit)) return;

			// For an own living unit: while an ability other than index 0 is selected and no
			// action is locked, the click goes to the abilities instead of changing the selection.
			if (clickedUnit.IsOwningPlayer && !clickedUnit.IsPendingDeath)
			{
				// Already have a unit selected and a combat ability is active — delegate to ability
				if (_selectedUnit != null && _selectedAbilityIndex > 0 && _activeAbilities != null && !_isActionInProgress)
				{
					foreach (var ability in _activeAbilities)
					{
						ability.OnUnitClicked(tbsfUnit, null);
					}
					return;
				}

				// Select our unit (deselects previous, selects new)
				SelectUnit(clickedUnit);
				return;
			}

			// Not our unit - delegate to active ability (e.g., attack enemy, heal ally)
			if (_selectedUnit != null && _activeAbilities != null && !_isActionInProgress)
			{
				foreach (var ability in _activeAbilities)
				{
					ability.OnUnitClicked(tbsfUnit, null);
				}
			}
		}

		/// <summary>
		/// Handle directional input for move, attack, or rotate.
		/// Directional input is more reliable than screen position for isometric grids.
		/// </summary>
		/// <param name="direction">0=North, 1=East, 2=South, 3=West</param>
		protected virtual void HandleDirectionalInput(int direction)
		{
			var cellManager = CellManager;
			if (_selectedUnit == null || cellManager == null)
				return;

			// Only allow directional actions during own turn
			if (!IsLocalPlayerTurn())
				return;

			// Block if action in progress
			if (_isActionInProgress)
				return;

			// Calculate initial target cell position
			Vector2Int unitPos = _selectedUnit.CellPosition;
			// direction must be 0 to 3; any other value throws on this array.
			Vector2Int offset = DirectionOffsets[direction];
			Vector2Int targetPos = unitPos + offset;

			// Get the target cell
			var cell = cellManager.GetCellAt(new Vector2IntImpl(targetPos.x, targetPos.y));
			if (cell == null)
			{
				Debug.Log($"[TacticsController] No cell at {targetPos}");
				return;
			}

			// Check if there's a friendly unit at target - skip past it
			while (true)
			{
				// Walk past friendly living units in the pressed direction. For example, a unit at
				// (2,2) pressing North with an ally at (2,3) targets (2,4). The walk stops at an
				// empty cell, a pending-death unit or a living enemy; stepping off the grid
				// cancels the press.
				var unitAtTarget = BattleUnitLookup?.GetUnitAt(targetPos);
				bool isLivingEnemy = (unitAtTarget != null && !unitAtTarget.IsPendingDeath
					&& unitAtTarget.PlayerNumber != _selectedUnit.PlayerNumber);
				if (unitAtTarget == null || unitAtTarget.IsPendingDeath || isLivingEnemy)
					break;

				// Friendly unit at target position - move past it
				targetPos += offset;
				cell = cellManager.GetCellAt(new Vector2IntImpl(targetPos.x, targetPos.y));
				if (cell == null)
				{
					Debug.Log($"[TacticsController] No cell past allies at {targetPos}");
					return;
				}
			}

			// Facing updates even when no action follows, such as with no abilities or a blocked
			// cell.
			_facingDirection = direction;
			UpdateUnitFacing();

			// Clear any stale path preview from hover before executing action
			ClearHoverPathPreview();

			// If no combat ability selected, only do move
			if (_activeAbilities == null || _activeAbilities.Length == 0)
				return;

			// Force-select ability for the press (handles click-hover-click pattern)
			var abil = _activeAbilities[0];
			// Ability 0 is forced primary for this press only and restored on both exits below, so
			// the key acts through the first ability whatever the bar has selected.
			bool wasPrimarySelected = abil.IsPrimarySelected;
			abil.IsPrimarySelected = true;

			// Check if there's an enemy at target - if so, ability will handle move+attack
			var unitAtTargetForAttack = BattleUnitLookup?.GetUnitAt(targetPos);
			// Any unit with another player number takes the attack path here, and no separate move
			// command is sent.
			if (unitAtTargetForAttack != null && unitAtTargetForAttack.PlayerNumber != _selectedUnit.PlayerNumber)
			{
				// Enemy - send OnUnitClicked which handles move-if-needed + attack internally
				// Don't do a separate move command to prevent double movement
				var targetUnit = unitAtTargetForAttack.Unit;
				if (targetUnit != null)
				{
					abil.OnUnitClicked(targetUnit, null);
					// Fire all abilities so secondary (move) is also populated —
					// server processes abilities independently and executes both
					if (_activeAbilities.Length > 1)
						_activeAbilities[1].OnUnitClicked(targetUnit, null);
				}
				abil.IsPrimarySelected = wasPrimarySelected;
				return; // Don't do separate move - attack command handles movement
			}

			// No enemy - just do the move if target is free
			// MoveAbility.OnCellClicked handles single-step: sends MoveCommand
			// and server handles facing + movement internally
			bool targetOccupied = BattleUnitLookup?.IsCellOccupiedByLivingUnit(targetPos) ?? false;
			// A plain step needs a cell free of living units and at least one whole movement
			// point; otherwise only the facing change above happens.
			if (!targetOccupied && _selectedUnit.MovementPoints >= 1f)
			{
				abil.OnCellClicked(cell, null);
			}


			abil.IsPrimarySelected = wasPrimarySelected;
		}

		private void ClearHoverPathPreview()
		{
			if (_activeAbilities == null) return;
			for (int i = 0; i < _activeAbilities.Length; i++)
			{
				_activeAbilities[i].ClearPathPreview();
			}
		}

		/// <summary>
		/// Rotate the selected unit without moving or attacking.
		/// </summary>
		protected virtual void RotateSelectedUnit()
		{
			if (_selectedUnit == null)
				return;

			// Cycles 0, 1, 2, 3 and back to 0: North, East, South, West.
			_facingDirection = (_facingDirection + 1) % 4;
			UpdateUnitFacing();

			Debug.Log($"[TacticsController] Unit rotated to direction {_facingDirection}");
		}

		/// <summary>
		/// Update unit facing to face current direction.
		/// </summary>
		private void UpdateUnitFacing()
		{
			if (_selectedUnit == null)
				return;

			var unit = _selectedUnit.GetComponent<Unit>();
			if (unit == null)
				return;

			var animator = unit.GetComponentInChildren<UnitAnimator>();
			if (animator == null)
				return;

			// Calculate target direction in world space
			Vector3 unitPos = unit.transform.position;
			Vector2Int offset = DirectionOffsets[_facingDirection];
			// Grid offsets go onto world x and y with z 0, so North faces world +Y.
			Vector3 targetPos = unitPos + new Vector3(offset.x, offset.y, 0);

			animator.FaceTowards(targetPos);
		}

		/// <summary>
		/// Select a unit.
		/// </summary>
		public void SelectUnit(NetworkUnit unit)
		{
			// Deselect previous
			DeselectUnit();

			_selectedUnit = unit;
			// Paired with the removal in DeselectUnit, which runs first, so this handler is
			// attached to one unit at a time.
			_selectedUnit.AbilityExecuted += OnAbilityExecuted;

			// Visually mark the unit
			var unitComponent = unit.GetComponent<Unit>();
			if (unitComponent != null)
				unitComponent.MarkAsSelected();

			// Setup networked abilities for selection display
			_activeAbilities = unit.GetNetworkAbilities();
			// Sorted before the IsPrimarySelected loop, so index 0 is the move ability whenever
			// the unit has one.
			SortAbilitiesForUI(_activeAbilities);
			_selectedAbilityIndex = 0;

			if (_activeAbilities != null)
			{
				// Initialize abilities and set selection state
				unit.InitializeNetworkAbilities();
				for (int i = 0; i < _activeAbilities.Length; i++)
				{
					// Exactly one ability, index 0, starts out primary.
					_activeAbilities[i].IsPrimarySelected = (i == _selectedAbilityIndex);
				}

				// Display abilities for current selection
				DisplayAbilitiesForSelection();
			}

			// Subscribe to health changes for animated HP bar
			SubscribeToHealthChanges(unit);

			// Swap trait labels to this unit
			OnSelectedTraitUnitChanged(unit);

			// Update UI
			UpdateUnitPanel(unit);
			UpdateAbilityBar(unit);
			TacticsAudio.Instance?.PlaySound(SoundEffectType.UnitSelect, 1f);
			UnitSelected?.Invoke(unit);

			// Re-apply tint to other completed units
			foreach (var completed in _completedUnits)
			{
				// The newly selected unit is skipped, so it keeps its selection look while still
				// in _completedUnits.
				if (completed != null && completed != unit)
					ApplyCompletedTint(completed);
			}

			Debug.Log($"[TacticsController] Selected unit at {unit.CellPosition}");
		}

		/// <summary>
		/// Deselect the current unit.
		/// </summary>
		public void DeselectUnit()
		{
			if (_selectedUnit == null)
				return;

			_selectedUnit.AbilityExecuted -= OnAbilityExecuted;
			UnsubscribeFromHealthChanges();

			// Cleanup abilities
			if (_activeAbilities != null)
			{
				foreach (var ability in _activeAbilities)
				{
					ability.CleanUp(null);
					ability.OnAbilityDeselected(null);
				}
				// Null makes every input path behave as if no abilities are active.
				_activeAbilities = null;
			}

			// Unmark unit
			var unitComponent = _selectedUnit.GetComponent<Unit>();
			if (unitComponent != null)
				unitComponent.UnMark();

			_selectedUnit = null;
			_selectedAbilityIndex = 0;

			OnSelectedTraitUnitChanged(null);

			// Update UI and deselect handlers
			HideUnitPanel();
			ClearAbilityBar();
			UnitDeselected?.Invoke();
		}

		/// <summary>
		/// Handle unit entering pending death - deselect if this is our selected unit.
		/// </summary>
		private void OnUnitPendingDeath(NetworkUnit unit)
		{
			if (_selectedUnit == unit)
			{
				DeselectUnit();
			}
		}

		/// <summary>
		/// Handle ability command sent - sets _isActionInProgress=true.
		/// OnAbilityExecuted is the sole owner of clearing this flag.
		/// </summary>
		private void OnAbilityCommandSent(NetworkUnit unit)
		{
			// Battle id 0 means the local player is in no battle, and then every command locks
			// input, as does a null unit. Otherwise only units of the same battle lock it.
			uint myBattleId = TacticsPlayer.LocalPlayer?.CurrentBattleId ?? 0;
			if (myBattleId != 0 && unit != null && unit.UnitBattleId != myBattleId)
			{
				return;
			}

			_isActionInProgress = true;
			_actionLockTimeout = ACTION_LOCK_TIMEOUT_SECONDS;
			Debug.Log("[TacticsController] Action started - input locked");
		}

		/// <summary>
		/// Handle any unit finishing an action - refresh traits and ability highlights.
		/// </summary>
		private void OnAnyUnitActed()
		{
			RefreshTraitDisplay();

			if (_selectedUnit == null || _activeAbilities == null)
				return;

			// While a command is in flight, the refresh is left to OnAbilityExecuted.
			if (_isActionInProgress)
				return;

			foreach (var ability in _activeAbilities)
			{
				ability.CleanUp(null);
			}

			DisplayAbilitiesForSelection();
		}

		/// <summary>
		/// Handle ability execution complete - refresh ability states after action.
		/// </summary>
		private void OnAbilityExecuted()
		{
			Debug.Log("[TacticsController] OnAbilityExecuted received!");

			// Unlock input - action completed
			_isActionInProgress = false;
			Debug.Log("[TacticsController] Action completed - input unlocked");

			if (_selectedUnit == null || _activeAbilities == null)
			{
				Debug.Log("[TacticsController] OnAbilityExecuted - selectedUnit or activeAbilities is null, skipping refresh");
				return;
			}

			RefreshAbilitiesAfterExecution();
		}

		/// <summary>
		/// Re-query ability states after an action completes.
		/// Updates highlights, targeting, and UI to reflect new state (e.g., MP depleted, AP spent).
		/// </summary>
		private void RefreshAbilitiesAfterExecution()
		{
			if (_selectedUnit == null || _activeAbilities == null)
				return;

			// Clear current state and refresh
			foreach (var ability in _activeAbilities)
			{
				ability.CleanUp(null);
			}

			// If action-specific ability can no longer perform, reset to move
			if (_selectedAbilityIndex > 0 && _selectedAbilityIndex < _activeAbilities.Length)
			{
				// If the selected non-move ability can no longer be used, selection falls back to
				// index 0.
				if (!_activeAbilities[_selectedAbilityIndex].CanPerform(null))
				{
					_selectedAbilityIndex = 0;
					for (int i = 0; i < _activeAbilities.Length; i++)
						_activeAbilities[i].IsPrimarySelected = (i == _selectedAbilityIndex);
				}
			}

			DisplayAbilitiesForSelection();
			UpdateUnitPanel(_selectedUnit);
			UpdateAbilityBar(_selectedUnit);

			// Unit has no actions left — mark complete and cascade to next valid unit
			if (!SelectedUnitCanAct())
			{
				// Cascade: each CompleteUnitAndAdvance call adds the current unit to
				// _completedUnits, which keeps it out of later candidates. The loop below
				// therefore ends once a unit can act, or once no candidate is left and the turn is
				// ended.
				Debug.Log($"[TacticsController] Unit at {_selectedUnit.CellPosition} exhausted (no valid actions), marking complete");
				// CompleteUnitAndAdvance returns false if there's no next unit
				while (_selectedUnit != null)
				{
					if (!CompleteUnitAndAdvance(_selectedUnit))
						break; // Last unit - end turn already requested
					if (SelectedUnitCanAct())
						break; // The newly selected unit can act - done cascading
					// Newly selected unit also has no actions — mark it complete too
					Debug.Log($"[TacticsController] Next unit at {_selectedUnit.CellPosition} also exhausted, cascading");
				}
			}
		}

		/// <summary>
		/// Select a specific ability by index (keyboard shortcut handler).
		/// </summary>
		public void SelectAbility(int index)
		{
			if (_selectedUnit == null || _activeAbilities == null)
				return;

			if (index < 0 || index >= _activeAbilities.Length)
				return;

			if (_activeAbilities[index] == null)
				return;

			// If same ability already selected, do nothing
			if (_selectedAbilityIndex == index)
				return;

			// Cleanup preview and notify abilities that selection may have changed
			foreach (var ability in _activeAbilities)
				ability.CleanUp(null);

			_selectedAbilityIndex = index;

			// Update IsPrimarySelected flag for all abilities
			for (int i = 0; i < _activeAbilities.Length; i++)
			{
				_activeAbilities[i].IsPrimarySelected = (i == _selectedAbilityIndex);
			}

			// Update UI and highlights
			DisplayAbilitiesForSelection();
			UpdateAbilityBar(_selectedUnit);

			Debug.Log($"[TacticsController] Selected ability {index}: {_activeAbilities[index].GetType().Name}");
		}

		/// <summary>
		/// Call OnAbilitySelected hooks and show highlights for the selected ability.
		/// </summary>
		private void DisplayAbilitiesForSelection()
		{
			if (_activeAbilities == null)
				return;

			// Notify selected ability for combat preview
			foreach (var ability in _activeAbilities)
			{
				ability.OnAbilitySelected(null);
			}

			// Index 0 displays every ability. Otherwise the chosen ability displays first, then
			// index 0 displays again to restore its highlights.
			if (_selectedAbilityIndex == 0)
			{
				// Move ability - show highlights
				foreach (var ability in _activeAbilities)
				{
					ability.Display(null);
				}
			}
			else
			{
				// Action selected - show the action ability highlights
				var actionAbility = _activeAbilities[_selectedAbilityIndex];
				actionAbility.Display(null);

				// Restore move ability highlights after action's full Display()
				if (_selectedAbilityIndex > 0 && _activeAbilities.Length > 0)
				{
					var moveAbility = _activeAbilities[0];
					if (moveAbility != null && moveAbility != actionAbility)
					{
						moveAbility.Display(null);
					}
				}
			}
		}

		#endregion


		#region Turn Actions

		/// <summary>
		/// Request to end the current turn.
		/// </summary>
		public void RequestEndTurn()
		{
			if (_gameState == null)
				return;

			// Block if combat has ended
			if (_gameState.CurrentCombatState == CombatState.Ended)
				return;

			// Check if it's our turn
			if (!IsLocalPlayerTurn())
				return;

			// Selection is cleared before the request so no ability preview stays on the board.
			DeselectUnit();

			var myPlayer = TacticsPlayer.LocalPlayer;

			if (myPlayer != null)
			{
				myPlayer.RequestEndTurn();
			}
			else
			{
				Debug.LogError("[TacticsController] Cannot end turn - TacticsPlayer.LocalPlayer is null");
			}

			// Raised even when there is no local player to send the request.
			EndTurnRequested?.Invoke();
		}

		#endregion

		#region Event Handlers

		private void OnEndTurnButtonClicked(ClickEvent evt)
		{
			TacticsAudio.Instance?.PlaySound(SoundEffectType.TurnEnd, 1f);
			RequestEndTurn();
		}

		private void OnAutoBattleButtonClicked(ClickEvent evt)
		{
			var player = TacticsPlayer.LocalPlayer;
			if (player == null) return;
			TacticsAudio.Instance?.PlaySound(SoundEffectType.TurnEnd, 1f);
			player.RequestSetAutoBattle(!player.AutoBattleEnabled);
		}

		private void OnAutoBattleStateChanged(bool enabled)
		{
			UpdateAutoBattleButton(enabled);

			// Turning auto-battle on drops the manual selection.
			if (enabled && _selectedUnit != null)
				DeselectUnit();
		}

		private void UpdateAutoBattleButton(bool enabled)
		{
			if (_autoBattleButton == null) return;
			_autoBattleButton.text = enabled ? "Auto: ON" : "Auto: Off";
			_autoBattleButton.RemoveFromClassList("auto-on");
			if (enabled)
				_autoBattleButton.AddToClassList("auto-on");
		}

		private void OnContinueButtonClicked(ClickEvent evt)
		{
			var player = TacticsPlayer.LocalPlayer;
			if (player == null)
			{
				Debug.LogWarning("[TacticsController] Continue clicked - no local player");
				return;
			}

			Debug.Log($"[TacticsController] Continue clicked - player {player.PlayerNumber} requesting next map");

			// Update UI to show waiting state
			if (_continueButton != null)
			{
				_continueButton.text = "Waiting...";
				// Stays disabled; the count text from OnPlayerContinueStateChanged replaces
				// "Waiting..." when an update arrives.
				_continueButton.SetEnabled(false);
			}

			player.RequestContinue();
		}

		private void OnPlayerContinueStateChanged(int playerNumber, bool isReady, int playersReady, int totalPlayers)
		{
			if (_continueButton != null)
			{
				if (playersReady < totalPlayers)
				{
					_continueButton.text = $"Waiting ({playersReady}/{totalPlayers})";
					var local = TacticsPlayer.LocalPlayer;
					// Only the local player's own ready state disables the button; other updates
					// just change the count.
					if (local != null && playerNumber == local.PlayerNumber && isReady)
						_continueButton.SetEnabled(false);
				}
				else
				{
					// Once everyone is ready, the button stays disabled.
					_continueButton.text = "Loading...";
					_continueButton.SetEnabled(false);
				}
			}
		}

		private void OnResetCameraClicked()
		{
			TacticsGame.CameraControl.BattleCamera.ResetActiveCamera();

			if (_selectedUnit != null)
				TacticsGame.CameraControl.BattleCamera.NotifyUnitSelected(_selectedUnit);
		}

		private void OnReturnMenuButtonClicked(ClickEvent evt)
		{
			var player = TacticsPlayer.LocalPlayer;
			if (player == null)
			{
				Debug.LogWarning("[TacticsController] Return to Menu clicked - no local player");
				return;
			}

			Debug.Log($"[TacticsController] Return to Menu clicked - player {player.PlayerNumber} leaving match");

			// Update UI to show leaving state
			if (_returnMenuButton != null)
			{
				_returnMenuButton.text = "Returning...";
				_returnMenuButton.SetEnabled(false);
			}

			player.RequestLeaveMatch();
		}

		private void OnGameStarted()
		{
			ShowGamePanel();

			// Log combat start
			if (_combatLog != null)
			{
				_combatLog.LogCombatStart();
			}

			if (!IsLocalPlayerTurn())
				return;

			// Only auto-select if not auto-battling
			if (!IsLocalAutoBattleEnabled())
			{
				SelectNextAvailableUnit();
			}
		}

		private void OnTurnChanged(int playerNumber)
		{
			// Tints are removed while the set still holds the units; clearing the set first would
			// leave them dimmed.
			ClearAllCompletedTints();
			_completedUnits.Clear();

			UpdateTurnDisplay();
			RefreshTraitDisplay();

			// Log turn start
			if (_combatLog != null && _gameState != null)
			{
				// Player number 0 is labelled as the PvE side.
				string playerName = playerNumber == 0 ? "PvE" : $"Player {playerNumber}";
				_combatLog.LogTurnStart(_gameState.TurnNumber, playerName);
			}

			if (IsLocalPlayerTurn() && !IsLocalAutoBattleEnabled())
			{
				TacticsAudio.Instance?.PlaySound(SoundEffectType.TurnStart, 1f);
				// Deselect now and select after 0.1 s. Invoke by name needs
				// SelectNextAvailableUnit to stay parameterless.
				DeselectUnit();

				// Select first unit with actions after a short delay so server updates commit
				Invoke(nameof(SelectNextAvailableUnit), 0.1f);
			}
			else
			{
				DeselectUnit();
			}
		}

		private bool IsLocalAutoBattleEnabled()
		{
			return TacticsPlayer.LocalPlayer != null && TacticsPlayer.LocalPlayer.AutoBattleEnabled;
		}

		private void OnCombatEnded(CombatResult result)
		{
			// Deselect any unit — combat is over, no further actions permitted
			DeselectUnit();

			// Log combat end
			if (_combatLog != null)
			{
				// A winner number of 0 or less means no player side won: "Enemies" in PvE, "No
				// one" otherwise.
				string winner = result.WinnerPlayerNumber > 0
					? (result.IsPvE ? "Players" : $"Player {result.WinnerPlayerNumber}")
					: (result.IsPvE ? "Enemies" : "No one");
				_combatLog.LogCombatEnd(winner);
			}

			ShowCombatEndPanel(result);
		}

		private void OnDeploymentStarted()
		{
			Debug.Log("[TacticsController] Deployment started - showing deployment panel");
			ShowDeploymentPanel();
		}

		private void OnCombatStateChanged(CombatState newState)
		{
			Debug.Log($"[TacticsController] Combat state changed to: {newState}");
			switch (newState)
			{
				case CombatState.Deployment:
					ShowDeploymentPanel();
					break;
				case CombatState.InProgress:
					ShowGamePanel();
					break;
				case CombatState.Ended:
					// Don't switch panels here - combat end panel handled by OnCombatEnded
					break;
				case CombatState.WaitingForPlayers:
					ShowWaitingPanel();
					break;
			}
		}

		#endregion

		#region UI Updates

		protected virtual void ShowWaitingPanel()
		{
			SetPanelVisible(_waitingPanel, true);
			SetPanelVisible(_deploymentPanel, false);
			SetPanelVisible(_gamePanel, false);
			SetPanelVisible(_combatEndPanel, false);
		}

		protected virtual void ShowDeploymentPanel()
		{
			SetPanelVisible(_waitingPanel, false);
			SetPanelVisible(_deploymentPanel, true);
			SetPanelVisible(_gamePanel, false);
			SetPanelVisible(_combatEndPanel, false);
			Debug.Log("[TacticsController] Showing deployment panel");
		}

		protected virtual void ShowGamePanel()
		{
			SetPanelVisible(_waitingPanel, false);
			SetPanelVisible(_deploymentPanel, false);
			SetPanelVisible(_gamePanel, true);
			SetPanelVisible(_combatEndPanel, false);
			UpdateTurnDisplay();
		}

		protected virtual void ShowCombatEndPanel(CombatResult result)
		{
			SetPanelVisible(_waitingPanel, false);
			SetPanelVisible(_deploymentPanel, false);
			SetPanelVisible(_gamePanel, false);

			// Fade in victory screen
			if (_combatEndPanel != null)
			{
				// Opacity starts at 0 and is set to 1 in a scheduled call on a later update, so a
				// USS opacity transition has a start value to animate from.
				_combatEndPanel.style.opacity = 0f;
				SetPanelVisible(_combatEndPanel, true);
				_combatEndPanel.schedule.Execute(() => _combatEndPanel.style.opacity = 1f);
			}

			PopulateCombatEndPanel(result);
		}

		protected virtual void UpdateTurnDisplay()
		{
			if (_gameState == null)
				return;

			bool isMyTurn = IsLocalPlayerTurn();

			if (_turnLabel != null)
			{
				_turnLabel.text = $"Turn {_gameState.TurnNumber}";
			}

			if (_playerLabel != null)
			{
				_playerLabel.text = isMyTurn ? "Your Turn" : "Enemy Turn";
				_playerLabel.RemoveFromClassList("enemy-turn");
				if (!isMyTurn) _playerLabel.AddToClassList("enemy-turn");
			}

			if (_endTurnButton != null)
			{
				_endTurnButton.text = isMyTurn ? "End Turn" : "Waiting...";
				_endTurnButton.SetEnabled(isMyTurn);
				// Both turn classes are removed before one is added, so the button never carries
				// both.
				_endTurnButton.RemoveFromClassList("your-turn");
				_endTurnButton.RemoveFromClassList("enemy-turn");
				_endTurnButton.AddToClassList(isMyTurn ? "your-turn" : "enemy-turn");
			}

			SetPanelVisible(_endTurnHint, isMyTurn);
		}

		protected virtual void UpdateUnitPanel(NetworkUnit unit)
		{
			if (_bottomUnitPanel == null) return;

			SetPanelVisible(_bottomUnitPanel, true);

			if (_unitNameLabel != null)
				_unitNameLabel.text = unit.DisplayName;

			// HP
			if (_hpBar != null)
			{
				_hpBar.highValue = unit.MaxHealth;
				_hpBar.value = unit.Health;
			}
			// Casts truncate: 12.7 of 30 shows as 12/30.
			if (_hpText != null)
				_hpText.text = $"{(int)unit.Health}/{(int)unit.MaxHealth}";

			// MP pips
			if (_mpPips != null)
				UpdatePips(_mpPips, (int)unit.MovementPoints, (int)unit.MaxMovementPoints, "mp-pip");

			// AP pips
			if (_apPips != null)
				UpdatePips(_apPips, (int)unit.ActionPoints, (int)unit.MaxActionPoints, "ap-pip");

			// Stats
			if (_statsLabel != null)
				_statsLabel.text = $"STR {unit.Str}  INT {unit.Intelligence}  DEX {unit.Dex} / DEF {unit.Def}  RES {unit.Res}";
		}

		private void UpdatePips(VisualElement container, int filledCount, int maxCount, string pipClass)
		{
			container.Clear();
			// One pip per whole max point, and the casts truncate. For example, 2.5 of 4 MP gives
			// four pips with two filled; a max of 0 leaves the row empty.
			for (int i = 0; i < maxCount; i++)
			{
				var pip = new VisualElement();
				pip.AddToClassList("pip");
				pip.AddToClassList(pipClass);
				if (i < filledCount) pip.AddToClassList("filled");
				container.Add(pip);
			}
		}

		protected virtual void UpdateAbilityBar(NetworkUnit unit)
		{
			if (_abilityBar == null) return;

			_abilityBar.Clear();

			var networkAbilities = unit.GetNetworkAbilities();
			// Always ten slots are built; abilities past the tenth get no slot.
			int totalSlots = 10; // Hotkeys 1-9,0 = 10 slots

			for (int i = 0; i < totalSlots; i++)
			{
				var slot = new Button();
				slot.AddToClassList("ability-slot");

				if (networkAbilities != null && i < networkAbilities.Length && networkAbilities[i] != null)
				{
					var networkAbility = networkAbilities[i];
					var abilityData = networkAbility.AbilityData;

					if (abilityData?.icon != null)
					{
						var icon = new Image();
						icon.sprite = abilityData.icon;
						icon.AddToClassList("ability-icon");
						slot.Add(icon);
					}
					else
					{
						// Without an icon, the first letter of the display name is shown, or ?
						// when the name is empty.
						var fallbackLabel = new Label(string.IsNullOrEmpty(abilityData?.displayName) ? "?" : abilityData.displayName.Substring(0, 1));
						fallbackLabel.style.fontSize = 32;
						fallbackLabel.style.color = new Color(0.9f, 0.9f, 0.95f);
						slot.Add(fallbackLabel);
					}

					if (i == _selectedAbilityIndex)
						slot.AddToClassList("selected");

					// Disabled and active are exclusive and are taken from CanPerform at build
					// time.
					if (!networkAbility.CanPerform(null))
					{
						slot.AddToClassList("disabled");
					}
					else
					{
						slot.AddToClassList("active");
					}

					// Tooltip on hover
					var tooltipText = BuildAbilityTooltip(networkAbility, abilityData, i);
					// The tooltip text is fixed when the bar is built. The bar is rebuilt on
					// selection, on ability change and after actions, which refreshes it.
					slot.RegisterCallback<MouseEnterEvent>(_ => _hoverTooltip?.Show(slot, tooltipText));
					slot.RegisterCallback<MouseLeaveEvent>(_ => _hoverTooltip?.Hide());

					// A for loop shares one i across all iterations; this copy gives each click
					// handler its own slot instead of the final value 10.
					int abilityIndex = i;
					slot.clicked += () => SelectAbility(abilityIndex);
				}
				else
				{
					slot.AddToClassList("empty");
				}

				_abilityBar.Add(slot);
			}
		}

		protected virtual void ClearAbilityBar()
		{
			if (_abilityBar == null) return;
			_abilityBar.Clear();
			_hoverTooltip?.Hide();
		}

		/// <summary>
		/// Build a rich tooltip string for an ability showing stats and description.
		/// </summary>
		private string BuildAbilityTooltip(NetworkAbility ability,
			TacticsGame.Units.Data.AbilityData data, int slotIndex)
		{
			if (data == null)
				return ability.GetType().Name;

			// Ability name + hotkey
			string name = string.IsNullOrEmpty(data.displayName) ? data.name : data.displayName;
			// Only the first six slots show a hotkey, matching the digit 1 to 6 shortcuts; slot 0
			// shows [1].
			string hotkey = slotIndex < 6 ? $" [{slotIndex + 1}]" : "";

			// Stats line
			var stats = new System.Text.StringBuilder();
			stats.Append(name).Append(hotkey);

			// Action Point cost (movement abilities = 0 AP, skip it)
			var statParts = new List<string>();
			if (data.abilityType != TacticsGame.Units.Data.AbilityType.Move)
			{
				// Format 0.# drops a trailing zero: 2 shows as AP: 2, and 1.5 as AP: 1.5.
				statParts.Add($"AP: {data.actionPointCost:0.#}");
			}

			// Range
			if (data.range > 0)
				statParts.Add($"Range: {data.range}");

			// Min range
			if (data.minRange > 0)
				statParts.Add($"Min: {data.minRange}");

			if (statParts.Count > 0)
				stats.Append("\n").Append(string.Join(" | ", statParts));

			// Description or effect summary
			if (!string.IsNullOrEmpty(data.description))
			{
				stats.Append("\n").Append(data.description);
			}
			else if (data.effects != null && data.effects.Length > 0)
			{
				// Auto-generate from effects
				foreach (var effect in data.effects)
				{
					stats.Append("\n");
					if (effect.effectType == TacticsGame.Abilities.Effects.AbilityEffectType.Damage)
					{
						stats.Append($"{effect.damageMultiplier:0.#}x damage ({effect.damageType})");
					}
					else if (effect.effectType == TacticsGame.Abilities.Effects.AbilityEffectType.Heal)
					{
						if (effect.healAmount > 0)
							stats.Append($"Heal {effect.healAmount:0.#}");
						// healPercentage is a fraction: 0.25 shows as 25% HP, appended after the
						// flat amount when both are set.
						if (effect.healPercentage > 0)
							stats.Append(effect.healAmount > 0 ? $" + {effect.healPercentage * 100:0}% HP" : $"Heal {effect.healPercentage * 100:0}% HP");
					}

					// Target info
					var targets = new List<string>();
					if (effect.affectEnemies) targets.Add("enemies");
					if (effect.affectAllies) targets.Add("allies");
					if (effect.affectSelf) targets.Add("self");
					if (targets.Count > 0)
						stats.Append(" (" + string.Join(", ", targets) + ")");
				}
			}
			else if (data.damageMultiplier != 1f)
			{
				// The multiplier line only appears when it differs from 1.
				stats.Append($"\n{data.damageMultiplier:0.#}x damage");
			}

			// Shape/AoE info
			if (data.shapeData != null && data.shapeData.shape != TacticsGame.Abilities.Shapes.AbilityShapeType.Single)
			{
				stats.Append($"\nArea: {data.shapeData.shape}");
				// A radius of 1 is not shown.
				if (data.shapeData.radius > 1)
					stats.Append($" (r{data.shapeData.radius})");
			}

			return stats.ToString();
		}

		protected virtual void HideUnitPanel()
		{
			SetPanelVisible(_bottomUnitPanel, false);
			if (_unitNameLabel != null)
				_unitNameLabel.text = "";
		}

		private void ShowHoverPanel(NetworkUnit unit)
		{
			_hoveredUnit = unit;
			SetPanelVisible(_hoverPanel, true);

			if (_hoverUnitName != null)
				_hoverUnitName.text = unit.DisplayName;

			if (_hoverPlayerBadge != null)
			{
				// All four player classes are removed first, so the badge only carries the hovered
				// unit's class.
				_hoverPlayerBadge.text = $"P{unit.PlayerNumber}";
				_hoverPlayerBadge.RemoveFromClassList("player-1");
				_hoverPlayerBadge.RemoveFromClassList("player-2");
				_hoverPlayerBadge.RemoveFromClassList("player-3");
				_hoverPlayerBadge.RemoveFromClassList("player-4");
				_hoverPlayerBadge.AddToClassList($"player-{unit.PlayerNumber}");
			}

			if (_hoverHpBar != null)
			{
				_hoverHpBar.highValue = unit.MaxHealth;
				_hoverHpBar.value = unit.Health;
			}
			if (_hoverHpText != null)
				_hoverHpText.text = $"{(int)unit.Health}/{(int)unit.MaxHealth}";

			if (_hoverLevelLabel != null)
			{
				var tierLabel = TacticsGame.Roster.UnitPower.FormatTier(unit.Tier, unit.PrestigeCount);
				_hoverLevelLabel.text = $"Lv.{unit.Level}  •  {tierLabel}";
			}

			if (_hoverStatsLabel != null)
			{
				// Stats line: attributes
				var statsLine = $"STR {unit.Str}  INT {unit.Intelligence}  DEX {unit.Dex} / DEF {unit.Def}  RES {unit.Res}\n";
				// Resource line: move/AP/range
				statsLine += $"Move {unit.MovementPoints}/{unit.MaxMovementPoints}  •  AP {unit.ActionPoints}/{unit.MaxActionPoints}  •  Range {unit.AttackRange}";
				_hoverStatsLabel.text = statsLine;
			}

			// Trait labels
			UpdateTraitLabels(_hoverBloodTrait, _hoverTemperTrait, unit);

			// Estimated damage preview (enemies only)
			bool showDamagePreview = _selectedUnit != null && unit.PlayerNumber != _selectedUnit.PlayerNumber
				&& !unit.IsPendingDeath;
			// Shown only with a unit selected and a living target of another player number.
			SetPanelVisible(_hoverDamagePreview, showDamagePreview);

			if (showDamagePreview && _hoverDamageLabel != null)
			{
				var (dmgMin, dmgMax) = CombatFormulas.CalculateDamageRange(
					_selectedUnit, unit, TacticsGame.Abilities.Effects.DamageType.Physical);
				float avg = CombatFormulas.CalculateDamageExpected(
					_selectedUnit, unit, TacticsGame.Abilities.Effects.DamageType.Physical);
				// Dodge is Dex / (Dex + DodgeK) as a percentage: a target whose EffectiveDex
				// equals DodgeK shows 50%.
				float targetDodge = unit.EffectiveDex / (unit.EffectiveDex + CombatFormulas.DodgeK) * 100f;
				_hoverDamageLabel.text =
					$"Est. Damage: {Mathf.RoundToInt(dmgMin)}–{Mathf.RoundToInt(dmgMax)}  (avg {Mathf.RoundToInt(avg)})\n" +
					$"Crit 12%  •  Miss 1%  •  Target dodge {Mathf.RoundToInt(targetDodge)}%";
			}

			// Subscribe to health changes for animated hover HP bar
			UnsubscribeFromHoverHealthChanges();
			// The previous hover subscription was removed just above, so hovering the same unit
			// again adds no second handler.
			unit.HealthChanged += OnHoveredUnitHealthChanged;
			_hoverHealthSubscribedUnit = unit;
		}

		private void HideHoverPanel()
		{
			UnsubscribeFromHoverHealthChanges();
			_hoveredUnit = null;
			SetPanelVisible(_hoverPanel, false);
		}

		/// <summary>
		/// Polled every frame — compares current Alt state against _altHeld
		/// and shows or clears the threat preview on press/release.
		/// </summary>
		private void UpdateThreatPreviewFromModifier()
		{
			var kb = UnityEngine.InputSystem.Keyboard.current;
			bool altCurrentlyHeld = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);

			// Only a press or release changes anything, so holding Alt does not rebuild the
			// preview every frame.
			if (altCurrentlyHeld == _altHeld) return;

			_altHeld = altCurrentlyHeld;

			// On press with no hovered cell, nothing shows until the next highlight.
			if (_altHeld)
			{
				// Activated — show immediately without requiring mouse re-hover
				if (_lastHoveredCell == null) return;
				var coords = new Vector2Int(_lastHoveredCell.GridCoordinates.x, _lastHoveredCell.GridCoordinates.y);
				var unit = BattleUnitLookup?.GetUnitAt(coords);
				if (unit != null)
					ShowThreatPreview(unit);
			}
			else
			{
				// Released — always clear ZoC preview, even if cell no longer has a unit
				ClearThreatPreview();
			}
		}

		private void ShowThreatPreview(NetworkUnit unit)
		{
			if (unit == null || unit.IsPendingDeath) return;
			if (unit.CurrentCell == null) return;
			// Same unit already shown
			if (_threatPreviewUnit == unit && _threatPreviewCells != null) return;

			ClearThreatPreview();

			var lookup = BattleUnitLookup;
			// A unit already inside a zone of control gets a different preview: the free
			// neighbours it could step to.
			bool isSittingInZoC = lookup != null
				&& unit.CellManager != null
				&& MoveCommand.IsCellInZoC(unit.CurrentCell, unit, lookup, unit.CellManager);

			HashSet<ICell> threatCells;

			if (isSittingInZoC)
			{
				// Unit at disadvantage: show exit cells (cells it can step to past the ZoC wall)
				threatCells = new HashSet<ICell>();
				var neighbours = unit.CurrentCell.GetNeighbours(unit.CellManager);
				foreach (var neighbour in neighbours)
				{
					var coords = new Vector2Int(neighbour.GridCoordinates.x, neighbour.GridCoordinates.y);
					if (lookup?.IsCellOccupiedByLivingUnit(coords) == true) continue;
					// Neighbours costing more than the unit's full movement points are left out;
					// occupied ones were skipped above.
					if (neighbour.MovementCost <= unit.MaxMovementPoints)
						threatCells.Add(neighbour);
				}
			}
			else
			{
				// Normal threat zone: full reachable range
				if (_gridContext == null) return;
				// Otherwise, every cell reachable with full movement points, not with the points
				// left this turn.
				var pathfinder = new PathfindingService(_gridContext);
				threatCells = pathfinder.GetReachableCells(
					unit.CurrentCell, unit.MaxMovementPoints, unit);
			}

			// Nothing to mark, so the preview stays cleared from the call above.
			if (threatCells == null || threatCells.Count == 0)
				return;

			var cellManager = _gridContext?.TacticsCellManager;
			if (cellManager == null) return;

			cellManager.MarkAsThreatPreview(threatCells);
			_threatPreviewUnit = unit;
			_threatPreviewCells = threatCells;
		}

		private void ClearThreatPreview()
		{
			// With no marked cells there is nothing to unmark, but the unit is still forgotten so
			// the next ShowThreatPreview draws again.
			if (_threatPreviewCells == null || _threatPreviewCells.Count == 0)
			{
				_threatPreviewUnit = null;
				_threatPreviewCells = null;
				return;
			}

			var cellManager = _gridContext?.TacticsCellManager;
			if (cellManager != null)
				cellManager.UnMarkThreatPreview(_threatPreviewCells);

			_threatPreviewUnit = null;
			_threatPreviewCells = null;
		}

		private void PopulateCombatEndPanel(CombatResult result)
		{
			var localPlayer = TacticsPlayer.LocalPlayer;
			// Without a local player, any winner number above 0 counts as victory.
			bool isVictory = localPlayer != null
				? result.IsVictoryFor(localPlayer.PlayerNumber)
				: result.WinnerPlayerNumber > 0;

			TacticsAudio.Instance?.PlaySound(isVictory ? SoundEffectType.Victory : SoundEffectType.Defeat, 1f);

			// Result label
			if (_resultLabel != null)
			{
				_resultLabel.text = isVictory ? "Victory!" : "Defeat";
				_resultLabel.RemoveFromClassList("defeat");
				if (!isVictory) _resultLabel.AddToClassList("defeat");
			}

			// Map progress (hidden for single-map runs)
			if (_mapProgressLabel != null)
			{
				if (result.TotalMaps > 1)
				{
					// CurrentMapIndex is zero-based: index 0 of 3 shows Map 1/3.
					_mapProgressLabel.text = $"Map {result.CurrentMapIndex + 1}/{result.TotalMaps}";
					_mapProgressLabel.style.display = DisplayStyle.Flex;
				}
				else
				{
					_mapProgressLabel.style.display = DisplayStyle.None;
				}
			}

			// Continue button
			if (_continueButton != null)
			{
				// Continue only shows after a victory with a next map.
				if (isVictory && result.HasNextMap)
				{
					_continueButton.text = "Continue";
					_continueButton.style.display = DisplayStyle.Flex;
					_continueButton.SetEnabled(true);
				}
				else
				{
					_continueButton.style.display = DisplayStyle.None;
				}
			}

			// Return to Menu button visibility
			if (_returnMenuButton != null)
			{
				// Return shows after a defeat, on the last map, or at a checkpoint, so a won
				// checkpoint map shows both buttons.
				bool showReturnButton = !isVictory || !result.HasNextMap || result.IsCheckpoint;
				_returnMenuButton.style.display = showReturnButton ? DisplayStyle.Flex : DisplayStyle.None;
			}

			// Rewards
			if (_rewardsContainer != null && result.UnitResults != null)
			{
				_rewardsContainer.Clear();

				// -1 when there is no local player; then only results with player number -1 are
				// listed.
				int localPlayerNumber = localPlayer?.PlayerNumber ?? -1;
				foreach (var unitResult in result.UnitResults)
				{
					// Only show local player's units
					if (unitResult.PlayerNumber == localPlayerNumber)
					{
						_rewardsContainer.Add(CreateRewardRow(unitResult));
					}
				}
			}
		}

		private VisualElement CreateRewardRow(UnitCombatResult unitResult)
		{
			var row = new VisualElement();
			row.AddToClassList("reward-row");

			var nameLabel = new Label(unitResult.DisplayName);
			nameLabel.AddToClassList("reward-unit-name");
			row.Add(nameLabel);

			var xpLabel = new Label($"+{unitResult.XPEarned} XP");
			xpLabel.AddToClassList("reward-xp");
			row.Add(xpLabel);

			if (unitResult.LeveledUp)
			{
				row.AddToClassList("has-levelup");

				var levelUpLabel = new Label("LEVEL UP!");
				levelUpLabel.AddToClassList("reward-levelup");
				row.Add(levelUpLabel);
			}

			return row;
		}

		/// <summary>
		/// Toggle a panel's visibility via the "hidden" USS class.
		/// </summary>
		private void SetPanelVisible(VisualElement panel, bool visible)
		{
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

		#region Combat Log

		/// <summary>
		/// Initialize combat log system.
		/// </summary>
		private void InitializeCombatLog()
		{
			_combatLog = GetComponent<CombatLog>();
			if (_combatLog == null)
			{
				_combatLog = gameObject.AddComponent<CombatLog>();
			}

			// Initialize with UIToolkit ScrollView
			if (_combatLogScroll != null)
			{
				_combatLog.Initialize(_combatLogScroll);
			}
		}

		/// <summary>
		/// Log combat attack result.
		/// </summary>
		public void LogCombatAttack(string attackerName, string targetName, float damage, bool killed = false)
		{
			if (_combatLog != null)
			{
				_combatLog.LogAttack(attackerName, targetName, damage, killed);
			}
		}

		private void OnSelectedTraitUnitChanged(NetworkUnit next)
		{
			// Old handlers come off before the field changes, so only one unit drives the trait
			// labels.
			if (_watchedTraitUnit != null)
			{
				_watchedTraitUnit.HealthChanged -= OnWatchedTraitHealthChanged;
				_watchedTraitUnit.MovementPointsChanged -= OnWatchedTraitMpChanged;
				_watchedTraitUnit.PositionChanged -= OnWatchedTraitPositionChanged;
			}

			_watchedTraitUnit = next;

			if (_watchedTraitUnit != null)
			{
				_watchedTraitUnit.HealthChanged += OnWatchedTraitHealthChanged;
				_watchedTraitUnit.MovementPointsChanged += OnWatchedTraitMpChanged;
				_watchedTraitUnit.PositionChanged += OnWatchedTraitPositionChanged;
			}

			// Also runs for null, which resets both labels.
			RefreshTraitDisplay();
		}

		private void OnWatchedTraitHealthChanged(float oldVal, float newVal) { RefreshTraitDisplay(); }
		private void OnWatchedTraitMpChanged(float newVal) { RefreshTraitDisplay(); }
		private void OnWatchedTraitPositionChanged(Vector2Int newPos) { RefreshTraitDisplay(); }

		/// <summary>
		/// Read the watched unit's current trait state and refresh both trait labels.
		/// Also called on selection, turn change and AnyUnitActed.
		/// </summary>
		private void RefreshTraitDisplay()
		{
			if (_bloodTraitLabel == null || _temperTraitLabel == null) return;
			UpdateTraitLabels(_bloodTraitLabel, _temperTraitLabel, _watchedTraitUnit);
		}

		private static void UpdateTraitLabels(Label bloodLabel, Label temperLabel, NetworkUnit unit)
		{
			if (unit == null)
			{
				if (bloodLabel != null)
				{
					// The dash means no unit; the trait tooltips are empty then as well.
					bloodLabel.text = "—";
					bloodLabel.EnableInClassList("trait-negative", false);
				}
				if (temperLabel != null)
				{
					temperLabel.text = "—";
					temperLabel.EnableInClassList("trait-active", false);
				}
				return;
			}

			var bloodData  = Traits.TraitDataRegistry.Get(unit.BloodTraitId);
			var temperData = Traits.TraitDataRegistry.Get(unit.TemperTraitId);

			// Blood trait is a passive — name only (the description tooltip is the long-form readout).
			if (bloodLabel != null)
			{
				bloodLabel.text = bloodData?.DisplayName ?? "—";
				bloodLabel.EnableInClassList("trait-negative", Traits.TraitClassifier.IsNegativeBlood(bloodData));
			}

			// Temper is the active one — highlighted while its delta is non-zero.
			if (temperLabel != null)
			{
				temperLabel.text = temperData?.DisplayName ?? "—";
				// Highlighted only while TemperDelta is non-zero.
				temperLabel.EnableInClassList("trait-active", !unit.TemperDelta.IsZero);
			}
		}

		#endregion

		#region Health Animation

		private void SubscribeToHealthChanges(NetworkUnit unit)
		{
			UnsubscribeFromHealthChanges();
			if (unit != null)
			{
				unit.HealthChanged += OnSelectedUnitHealthChanged;
				_healthSubscribedUnit = unit;
			}
		}

		private void UnsubscribeFromHealthChanges()
		{
			if (_healthSubscribedUnit != null)
			{
				_healthSubscribedUnit.HealthChanged -= OnSelectedUnitHealthChanged;
				_healthSubscribedUnit = null;
			}
			if (_hpAnimationCoroutine != null)
			{
				// A running animation is stopped too, so it cannot keep writing the bar after the
				// unit changes.
				StopCoroutine(_hpAnimationCoroutine);
				_hpAnimationCoroutine = null;
			}
		}

		private void OnSelectedUnitHealthChanged(float oldValue, float newValue)
		{
			if (_hpBar == null) return;

			if (_hpAnimationCoroutine != null)
			{
				StopCoroutine(_hpAnimationCoroutine);
			}

			// Starts from the bar's shown value, not oldValue, so an interrupted animation
			// continues from where it stopped.
			float currentValue = _hpBar.value;
			_hpAnimationCoroutine = StartCoroutine(AnimateHPBar(currentValue, newValue, 0.4f));

			// Update text
			if (_hpText != null && _selectedUnit != null)
			{
				// MaxHealth is read from _selectedUnit, the unit this handler is attached to while
				// it is selected.
				_hpText.text = $"{(int)newValue}/{(int)_selectedUnit.MaxHealth}";
			}
		}

		private System.Collections.IEnumerator AnimateHPBar(float from, float to, float duration)
		{
			float elapsed = 0f;
			while (elapsed < duration)
			{
				elapsed += Time.deltaTime;
				// SmoothStep clamps t to 0..1 when the last frame overshoots duration; the bar is
				// then set exactly to the target.
				float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
				_hpBar.value = Mathf.Lerp(from, to, t);
				yield return null;
			}
			_hpBar.value = to;
			// Cleared so later stops do not target a finished coroutine.
			_hpAnimationCoroutine = null;
		}

		#endregion

		#region Hover Health Animation

		private void UnsubscribeFromHoverHealthChanges()
		{
			if (_hoverHealthSubscribedUnit != null)
			{
				_hoverHealthSubscribedUnit.HealthChanged -= OnHoveredUnitHealthChanged;
				_hoverHealthSubscribedUnit = null;
			}
			if (_hoverHpAnimationCoroutine != null)
			{
				StopCoroutine(_hoverHpAnimationCoroutine);
				_hoverHpAnimationCoroutine = null;
			}
		}

		private void OnHoveredUnitHealthChanged(float oldValue, float newValue)
		{
			if (_hoverHpBar != null)
			{
				if (_hoverHpAnimationCoroutine != null)
				{
					StopCoroutine(_hoverHpAnimationCoroutine);
				}

				float currentValue = _hoverHpBar.value;
				// Same restart rule as the selected-unit bar.
				_hoverHpAnimationCoroutine = StartCoroutine(AnimateHoverHPBar(currentValue, newValue, 0.4f));
			}

			if (_hoverHpText != null && _hoveredUnit != null)
			{
				_hoverHpText.text = $"{(int)newValue}/{(int)_hoveredUnit.MaxHealth}";
			}
		}

		private System.Collections.IEnumerator AnimateHoverHPBar(float from, float to, float duration)
		{
			float elapsed = 0f;
			while (elapsed < duration)
			{
				elapsed += Time.deltaTime;
				float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
				_hoverHpBar.value = Mathf.Lerp(from, to, t);
				yield return null;
			}
			_hoverHpBar.value = to;
			_hoverHpAnimationCoroutine = null;
		}

		#endregion

		#region Public API

		/// <summary>
		/// Get currently selected unit.
		/// </summary>
		public NetworkUnit SelectedUnit => _selectedUnit;

		/// <summary>
		/// Get the game state.
		/// </summary>
		public GameState GameState => _gameState;

		/// <summary>
		/// Get the cell manager for external use.
		/// </summary>
		public UnityCellManager UnityCellManager => CellManager;

		/// <summary>
		/// Get players container for dynamic player UI creation.
		/// </summary>
		public VisualElement GetPlayersContainer() => _playersContainer;

		#endregion

		#region Turn Selection Helpers

		private bool IsLocalPlayerTurn()
		{
			// False before the game starts or with no local player; otherwise the player's
			// IsMyTurn decides.
			if (_gameState == null || !_gameState.GameStarted) return false;

			var player = TacticsPlayer.LocalPlayer;
			if (player == null) return false;

			return player.IsMyTurn;
		}

		private int GetLocalPlayerNumber()
		{
			return TacticsPlayer.LocalPlayer?.PlayerNumber ?? -1;
		}

		private List<NetworkUnit> GetLocalUnits()
		{
			var units = new List<NetworkUnit>();
			var lookup = BattleUnitLookup;
			if (lookup != null)
			{
				foreach (var unit in lookup.GetAllUnits())
				{
					if (unit == null) continue;
					// Only living units owned by this client.
					if (unit.IsOwningPlayer && !unit.IsPendingDeath)
						units.Add(unit);
				}
			}
			return units;
		}

		private bool UnitHasActions(NetworkUnit unit)
		{
			if (unit == null)
				return false;
			// Any movement or action point left counts, fractional values included.
			return unit.MovementPoints > 0 || unit.ActionPoints > 0;
		}

		/// <summary>
		/// Check if any ability (including move) can still be performed with current unit stats.
		/// </summary>
		private bool SelectedUnitCanAct()
		{
			if (_selectedUnit == null || _activeAbilities == null)
				return false;

			foreach (var ability in _activeAbilities)
			{
				if (ability.CanPerform(null))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Get units that still have movement or action points remaining.
		/// </summary>
		private List<NetworkUnit> GetUnitsWithActions()
		{
			var units = new List<NetworkUnit>();
			foreach (var u in GetLocalUnits())
			{
				if (UnitHasActions(u))
					units.Add(u);
			}
			return units;
		}

		/// <summary>
		/// Get units that have remaining action points (even if movement is exhausted).
		/// Used for advancement so units that can no longer move but can still act are included.
		/// </summary>
		private List<NetworkUnit> GetUnitsWithActionPoints()
		{
			var units = new List<NetworkUnit>();
			foreach (var u in GetLocalUnits())
			{
				// Units with no action points are left out even when movement remains.
				if (u.ActionPoints > 0)
					units.Add(u);
			}
			return units;
		}

		public void SelectNextAvailableUnit()
		{
			// Only select units during our turn
			if (!IsLocalPlayerTurn())
				return;

			var unitsWithAP = GetUnitsWithActionPoints();
			if (unitsWithAP.Count == 0)
				return;

			// Cycle from previously selected unit if one exists
			if (_selectedUnit != null)
			{
				// Steps past the current unit, wrapping from last to first. If the current unit
				// has no action points, selection starts at the first.
				int currentIdx = unitsWithAP.IndexOf(_selectedUnit);
				if (currentIdx >= 0)
				{
					int nextIdx = (currentIdx + 1) % unitsWithAP.Count;
					SelectUnit(unitsWithAP[nextIdx]);
					TacticsGame.CameraControl.BattleCamera.NotifyUnitSelected(_selectedUnit);
					return;
				}
			}

			// Select first unit with action points
			SelectUnit(unitsWithAP[0]);
			TacticsGame.CameraControl.BattleCamera.NotifyUnitSelected(_selectedUnit);
		}

		/// <summary>
		/// Select the next unit in circular order, cycling through all units.
		/// When includeExhausted is true, includes units with no actions left.
		/// Unmarks units from completed set since they're being re-inspected.
		/// </summary>
		private void SelectNextUnit(bool includeExhausted = false)
		{
			if (!IsLocalPlayerTurn())
				return;

			var candidates = includeExhausted ? GetLocalUnits() : GetUnitsWithActions();
			if (candidates.Count == 0)
				return;

			NetworkUnit nextUnit;
			if (_selectedUnit != null)
			{
				// If the current unit is not a candidate, IndexOf gives -1 and the next index is
				// 0.
				int currentIndex = candidates.IndexOf(_selectedUnit);
				int nextIndex = (currentIndex + 1) % candidates.Count;
				nextUnit = candidates[nextIndex];
			}
			else
			{
				nextUnit = candidates[0];
			}

			SelectUnit(nextUnit);
			TacticsGame.CameraControl.BattleCamera.NotifyUnitSelected(nextUnit);
			// Remove completed flag if re-selecting a completed unit
			if (includeExhausted && _completedUnits.Remove(nextUnit))
			{
				// Only Tab, which includes exhausted units, takes a unit back out of
				// _completedUnits.
				RemoveCompletedTint(nextUnit);
			}
		}

		/// <summary>
		/// Explicitly mark the currently selected unit as done and move to the next incomplete unit.
		/// Bound to the Enter key. Only fires during the local player's turn.
		/// </summary>
		private void MarkUnitCompleteAndAdvance()
		{
			if (_selectedUnit == null || !IsLocalPlayerTurn())
				return;

			CompleteUnitAndAdvance(_selectedUnit);
		}

		/// <summary>
		/// Mark a unit as completed and advance to the next available unit.
		/// Returns true if selection advanced to a new unit, false if turn should end.
		/// </summary>
		private bool CompleteUnitAndAdvance(NetworkUnit completedUnit)
		{
			// The unit is added before candidates are collected, so the unit just completed is
			// never picked again this turn. The set is only emptied on turn change or by Tab.
			_completedUnits.Add(completedUnit);

			// Find next unit with actions that hasn't been completed
			var candidates = new List<NetworkUnit>();
			foreach (var unit in GetUnitsWithActionPoints())
			{
				if (!_completedUnits.Contains(unit))
					candidates.Add(unit);
			}

			if (candidates.Count == 0)
			{
				// No incomplete unit with action points is left, so the turn is ended and the last
				// unit is still dimmed.
				RequestEndTurn();
				ApplyCompletedTint(completedUnit);
				return false;
			}

			// Select next candidate relative to just-completed unit (circular)
			var allUnits = GetLocalUnits();
			// Search the full local list circularly, starting after the completed unit. For
			// example, units [A, B, C] with A completed and candidates {C} give C. If the
			// completed unit is not in the list, IndexOf gives -1 and the search starts at index
			// 0.
			int currentIndex = allUnits.IndexOf(completedUnit);
			// Fallback when the circular search finds no candidate.
			var nextUnit = candidates[0];
			for (int offset = 1; offset <= allUnits.Count; offset++)
			{
				var wrap = allUnits[(currentIndex + offset) % allUnits.Count];
				if (candidates.Contains(wrap))
				{
					nextUnit = wrap;
					break;
				}
			}

			SelectUnit(nextUnit);
			ApplyCompletedTint(completedUnit);
			return true;
		}

		/// <summary>
		/// Skip to next incomplete unit with action points remaining.
		/// </summary>
		private void SkipToNextIncompleteUnit()
		{
			if (!IsLocalPlayerTurn())
				return;

			var candidates = new List<NetworkUnit>();
			foreach (var unit in GetUnitsWithActionPoints())
			{
				if (!_completedUnits.Contains(unit))
					candidates.Add(unit);
			}

			if (candidates.Count == 0)
				return;

			if (_selectedUnit != null)
			{
				int currentIndex = candidates.IndexOf(_selectedUnit);
				// A current unit not in the list starts the cycle from the first candidate.
				int nextIndex = currentIndex >= 0 ? (currentIndex + 1) % candidates.Count : 0;
				SelectUnit(candidates[nextIndex]);
				return;
			}

			SelectUnit(candidates[0]);
		}

		/// <summary>
		/// Select next unit with actions/movement remaining, or end turn if none.
		/// </summary>
		private void CycleToNextUnitOrEndTurn()
		{
			if (!IsLocalPlayerTurn())
				return;

			var unitsWithActions = GetUnitsWithActions();

			if (unitsWithActions.Count == 0)
			{
				RequestEndTurn();
				return;
			}

			// Rules in order: no unit with actions ends the turn. A selected unit that can act
			// steps to the next when others exist. An exhausted selected unit jumps to the first.
			// A sole acting selected unit ends the turn.
			if (_selectedUnit != null && UnitHasActions(_selectedUnit) && unitsWithActions.Count > 1)
			{
				int currentIndex = unitsWithActions.IndexOf(_selectedUnit);
				int nextIndex = (currentIndex + 1) % unitsWithActions.Count;
				SelectUnit(unitsWithActions[nextIndex]);
				return;
			}

			if (_selectedUnit != null && !UnitHasActions(_selectedUnit))
			{
				SelectUnit(unitsWithActions[0]);
				return;
			}

			if (unitsWithActions.Count == 1 && _selectedUnit == unitsWithActions[0])
			{
				RequestEndTurn();
				return;
			}

			SelectUnit(unitsWithActions[0]);
		}

		private void ApplyCompletedTint(NetworkUnit unit)
		{
			var animator = unit?.GetComponentInChildren<UnitAnimator>();
			if (animator == null) return;

			// The sprite color is set directly; RemoveCompletedTint writes white back, not any
			// earlier color.
			var sr = animator.GetComponent<SpriteRenderer>();
			if (sr != null)
				sr.color = CompletedTint;
		}

		private void RemoveCompletedTint(NetworkUnit unit)
		{
			var animator = unit?.GetComponentInChildren<UnitAnimator>();
			if (animator == null) return;

			var sr = animator.GetComponent<SpriteRenderer>();
			if (sr != null)
				sr.color = Color.white;
		}

		/// <summary>
		/// Stable three-way partition: move abilities, then attack abilities, then the rest, each
		/// group in its original order. For example, [Heal, Attack, Move] becomes [Move, Attack,
		/// Heal]. Index 0 as the move is what _selectedAbilityIndex 0 and the digit-1 shortcut rely
		/// on. Null entries land in the last group.
		/// </summary>
		private static void SortAbilitiesForUI(NetworkAbility[] abilities)
		{
			if (abilities == null || abilities.Length <= 1)
				return;

			var sorted = new NetworkAbility[abilities.Length];
			int idx = 0;
			for (int i = 0; i < abilities.Length; i++)
			{
				if (abilities[i] is NetworkMoveAbility)
					sorted[idx++] = abilities[i];
			}
			for (int i = 0; i < abilities.Length; i++)
			{
				if (abilities[i] is NetworkAttackAbility)
					sorted[idx++] = abilities[i];
			}
			for (int i = 0; i < abilities.Length; i++)
			{
				if (!(abilities[i] is NetworkMoveAbility) && !(abilities[i] is NetworkAttackAbility))
					sorted[idx++] = abilities[i];
			}
			// Copied back in place so the caller's array sees the new order.
			System.Array.Copy(sorted, abilities, abilities.Length);
		}

		/// <summary>
		/// Remove completed tints from all completed units.
		/// Called on turn change to return all units to normal brightness.
		/// </summary>
		private void ClearAllCompletedTints()
		{
			foreach (var unit in _completedUnits)
			{
				if (unit != null)
					RemoveCompletedTint(unit);
			}
		}

		#endregion
	}
}
