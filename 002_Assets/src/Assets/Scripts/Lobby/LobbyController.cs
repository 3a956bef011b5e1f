/*
 * Drives the lobby's UI Toolkit panel for the local networked player. Nothing is wired until the
 * local TacticsPlayer is ready: that step queries the elements, hooks up the buttons, and
 * subscribes to match spawn and despawn and to the player's lobby state. The panel is shown only
 * while the player is in the lobby. The create and join forms each hide the main menu buttons
 * while open. The join form lists the MatchInstance objects in the scene and rebuilds that list on
 * match events, but only while the form is open. Create and join requests go through
 * TacticsPlayer. Switching account stops networking, clears the stored login and reloads the
 * scene.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using TacticsGame.Campaign;
using TacticsGame.Match;
using TacticsGame.Battle;
using TacticsGame.Network;
using TacticsGame.Network.Identity;
using TacticsGame.Roster.UI;

namespace TacticsGame.Lobby
{
    /// <summary>
    /// UI Toolkit controller for the multiplayer lobby.
    /// Shows when player is in lobby and can create/join matches.
    /// </summary>
    [RequireComponent(typeof(RosterManagementController))]
    public class LobbyController : MonoBehaviour
    {
        /// <summary>
        /// If this is unassigned, InitializeUI returns before querying anything. Every element
        /// field then stays null, and UpdateVisibility and RefreshMatchList return early.
        /// </summary>
        [Header("UI References")]
        [SerializeField] private UIDocument _uiDocument;

        // UI Elements
        private VisualElement _lobbyPanel;
        /// <summary>
        /// Container for the join form's entries; it is cleared and rebuilt on each refresh.
        /// </summary>
        private VisualElement _matchList;
        private Button _createMatchBtn;
        private Button _joinMatchBtn;
        private Button _manageRosterBtn;
        private Button _switchAccountBtn;

        // Create match form
        private VisualElement _createMatchForm;
        private VisualElement _joinMatchForm;
        /// <summary>
        /// Its choices are campaign display names; OnStartMatchClicked maps the chosen name back to
        /// its CampaignData.
        /// </summary>
        private DropdownField _campaignSelect;
        private Button _startMatchBtn;
        private Button _cancelBtn;
        private Button _joinBackBtn;

        private TacticsPlayer _localPlayer;
        private bool _isCreatingMatch;
        /// <summary>
        /// RefreshMatchList does nothing while this is false, so match events don't rebuild a
        /// hidden list.
        /// </summary>
        private bool _isJoiningMatch;

        /// <summary>
        /// Subscribing before checking LocalPlayer covers both cases: a player that already exists
        /// and one that is readied later.
        /// </summary>
        private void Start()
        {
            TacticsPlayer.OnLocalPlayerReady += OnLocalPlayerReady;

            if (TacticsPlayer.LocalPlayer != null)
            {
                OnLocalPlayerReady(TacticsPlayer.LocalPlayer);
            }
        }

        /// <summary>
        /// The static events would keep calling this destroyed controller, so they are removed
        /// here. Per-match handlers are removed from every MatchInstance still in the scene,
        /// because OnMatchChanged attached them.
        /// </summary>
        private void OnDestroy()
        {
            TacticsPlayer.OnLocalPlayerReady -= OnLocalPlayerReady;
            MatchInstance.MatchSpawnedOnClient -= OnMatchChanged;
            MatchInstance.MatchDespawnedOnClient -= OnMatchChanged;
            if (_localPlayer != null)
                _localPlayer.LobbyStateChanged -= OnLobbyStateChanged;
            foreach (var match in UnityEngine.Object.FindObjectsByType<MatchInstance>(FindObjectsSortMode.None))
                match.MatchStateChanged -= OnMatchStateRefresh;
        }

        /// <summary>
        /// The UI must be initialized before UpdateVisibility, which needs _lobbyPanel.
        /// </summary>
        private void OnLocalPlayerReady(TacticsPlayer player)
        {
            _localPlayer = player;
            InitializeUI();

            MatchInstance.MatchSpawnedOnClient += OnMatchChanged;
            MatchInstance.MatchDespawnedOnClient += OnMatchChanged;

            player.LobbyStateChanged += OnLobbyStateChanged;
            UpdateVisibility();
        }

        private void OnLobbyStateChanged(PlayerLobbyState state)
        {
            UpdateVisibility();
        }

        /// <summary>
        /// The element names must match the UXML. Hiding both forms at the end also makes the main
        /// menu buttons visible.
        /// </summary>
        private void InitializeUI()
        {
            if (_uiDocument == null)
            {
                return;
            }

            var root = _uiDocument.rootVisualElement;

            _lobbyPanel = root.Q<VisualElement>("lobby-panel");
            _matchList = root.Q<VisualElement>("battle-list");
            _createMatchBtn = root.Q<Button>("create-battle-btn");
            _joinMatchBtn = root.Q<Button>("join-battle-btn");
            _manageRosterBtn = root.Q<Button>("manage-roster-btn");
            _switchAccountBtn = root.Q<Button>("switch-account-btn");

            _createMatchForm = root.Q<VisualElement>("create-battle-form");
            _joinMatchForm = root.Q<VisualElement>("join-battle-form");
            _campaignSelect = root.Q<DropdownField>("map-select");
            _startMatchBtn = root.Q<Button>("start-battle-btn");
            _cancelBtn = root.Q<Button>("cancel-btn");
            _joinBackBtn = root.Q<Button>("join-back-btn");

            if (_createMatchBtn != null)
                _createMatchBtn.clicked += OnCreateMatchClicked;
            if (_joinMatchBtn != null)
                _joinMatchBtn.clicked += OnJoinMatchPanelClicked;
            if (_manageRosterBtn != null)
                _manageRosterBtn.clicked += OnManageRosterClicked;
            if (_switchAccountBtn != null)
                _switchAccountBtn.clicked += OnSwitchAccountClicked;
            if (_startMatchBtn != null)
                _startMatchBtn.clicked += OnStartMatchClicked;
            if (_cancelBtn != null)
                _cancelBtn.clicked += OnCancelClicked;
            if (_joinBackBtn != null)
                _joinBackBtn.clicked += OnJoinBackClicked;

            PopulateCampaignDropdown();
            HideCreateForm();
            HideJoinForm();
        }

        /// <summary>
        /// Non-null campaigns are added in list order and the first is preselected. If there are no
        /// campaigns, the dropdown's existing choices are left as they are.
        /// </summary>
        private void PopulateCampaignDropdown()
        {
            if (_campaignSelect == null)
            {
                return;
            }

            var campaigns = LobbyService.Instance?.AvailableCampaigns;
            if (campaigns == null || campaigns.Count == 0)
            {
                Debug.LogWarning("[LobbyController] No campaigns available from LobbyService");
                return;
            }

            var names = new List<string>();
            foreach (var c in campaigns)
            {
                if (c != null)
                {
                    names.Add(c.campaignName);
                }
            }

            _campaignSelect.choices = names;
            if (names.Count > 0)
            {
                _campaignSelect.value = names[0];
            }
        }

        /// <summary>
        /// Visibility is toggled with the "hidden" class. Any lobby state other than InLobby, or
        /// having no local player, hides the panel.
        /// </summary>
        private void UpdateVisibility()
        {
            if (_lobbyPanel == null)
            {
                return;
            }

            bool inLobby = _localPlayer != null && _localPlayer.LobbyState == PlayerLobbyState.InLobby;

            if (inLobby)
            {
                _lobbyPanel.RemoveFromClassList("hidden");
            }
            else
            {
                _lobbyPanel.AddToClassList("hidden");
            }
        }

        /// <summary>
        /// The list is rebuilt from scratch each time. Matches in Teardown or Ended are left out,
        /// and entries follow the unsorted order of FindObjectsByType.
        /// </summary>
        private void RefreshMatchList()
        {
            if (_matchList == null || !_isJoiningMatch)
            {
                return;
            }

            _matchList.Clear();

            var matches = UnityEngine.Object.FindObjectsByType<MatchInstance>(
                FindObjectsSortMode.None
            );

            bool hasContent = false;
            foreach (var match in matches)
            {
                if (
                    match.State == MatchState.Teardown
                    || match.State == MatchState.Ended
                )
                {
                    continue;
                }

                AddMatchEntry(match);
                hasContent = true;
            }

            if (!hasContent)
            {
                AddNoMatchesMessage();
            }
        }

        private void AddNoMatchesMessage()
        {
            var message = new Label("No active matches right now. Click Back, then Create Battle to start one.");
            message.AddToClassList("no-battles-label");
            _matchList.Add(message);
        }

        /// <summary>
        /// Only joinable matches get a click callback, which captures that match's id; locked
        /// entries ignore clicks.
        /// </summary>
        private void AddMatchEntry(MatchInstance match)
        {
            var entry = new VisualElement();
            entry.AddToClassList("battle-entry");

            if (match.IsJoinable)
            {
                entry.AddToClassList("battle-entry--joinable");
                entry.RegisterCallback<ClickEvent>(_ => OnJoinMatchClicked(match.MatchId));
            }
            else
            {
                entry.AddToClassList("battle-entry--locked");
            }

            // Row 1: campaign + player count
            var campaignLabel = new Label($"Match {match.MatchId} - {match.CampaignName ?? "Unknown"} ({match.PlayerCount} players)");
            campaignLabel.AddToClassList("battle-info");
            entry.Add(campaignLabel);

            // Row 2: current battle state + progress
            var battleState = match.CurrentBattle?.State;
            // The battle state is shown when a battle is running; otherwise the match state is
            // used instead.
            var stateText = battleState.HasValue ? battleState.Value.ToString() : match.State.ToString();
            // The map index is shown 1-based, so CurrentBattleIndex 0 with TotalMaps 3 shows "Map
            // 1/3".
            var battleLabel = new Label($"{stateText} | Map {match.CurrentBattleIndex + 1}/{match.TotalMaps}");
            battleLabel.AddToClassList("battle-state");
            entry.Add(battleLabel);

            _matchList.Add(entry);
        }

        private void OnMatchChanged(MatchInstance match)
        {
            if (match != null)
            {
                // Removing before adding keeps a single subscription per match, even when both
                // spawn and despawn arrive for the same match.
                match.MatchStateChanged -= OnMatchStateRefresh;
                match.MatchStateChanged += OnMatchStateRefresh;
            }
            RefreshMatchList();
        }

        private void OnMatchStateRefresh(MatchState state)
        {
            RefreshMatchList();
        }

        private void OnManageRosterClicked()
        {
            RosterManagementController.OpenRosterRequested?.Invoke();
        }

        private void OnSwitchAccountClicked()
        {
            if (_switchAccountBtn != null)
            {
                // The button is disabled so repeated clicks can't re-run shutdown while the scene
                // reloads.
                _switchAccountBtn.SetEnabled(false);
            }

            var manager = NetworkManager.singleton;
            try
            {
                // A host runs both server and client, so it is stopped as a whole before the
                // server-only and client-only cases are tried.
                if (NetworkServer.active && NetworkClient.active)
                    manager?.StopHost();
                else if (NetworkServer.active)
                    manager?.StopServer();
                else if (NetworkClient.isConnected || NetworkClient.active)
                    manager?.StopClient();
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the login is still cleared and the scene still
                // reloads.
                Debug.LogWarning($"[LobbyController] StopHost/Client failed: {ex.Message}");
            }

            ClientLoginFile.Clear();

            var activeScene = SceneManager.GetActiveScene();
            // Reloading the active scene by build index starts it fresh, including this
            // controller.
            SceneManager.LoadScene(activeScene.buildIndex);
        }

        private void OnCreateMatchClicked()
        {
            ShowCreateForm();
        }

        private void ShowCreateForm()
        {
            _isCreatingMatch = true;
            if (_createMatchForm != null)
            {
                _createMatchForm.RemoveFromClassList("hidden");
            }
            SetMainMenuButtonsVisible(false);
        }

        private void HideCreateForm()
        {
            _isCreatingMatch = false;
            if (_createMatchForm != null)
            {
                _createMatchForm.AddToClassList("hidden");
            }
            SetMainMenuButtonsVisible(true);
        }

        private void SetMainMenuButtonsVisible(bool visible)
        {
            // The local function captures the visible argument and skips any element that wasn't
            // found.
            void Toggle(VisualElement el)
            {
                if (el == null) return;
                if (visible) el.RemoveFromClassList("hidden");
                else el.AddToClassList("hidden");
            }
            Toggle(_createMatchBtn);
            Toggle(_joinMatchBtn);
            Toggle(_manageRosterBtn);
            Toggle(_switchAccountBtn);
        }

        private void OnStartMatchClicked()
        {
            if (_localPlayer == null)
            {
                return;
            }

            var selectedCampaign = _campaignSelect?.value;
            if (string.IsNullOrEmpty(selectedCampaign))
            {
                Debug.LogWarning("[LobbyController] No campaign selected");
                return;
            }

            var campaigns = LobbyService.Instance?.AvailableCampaigns;
            if (campaigns == null)
            {
                Debug.LogError("[LobbyController] LobbyService not available");
                return;
            }

            // The first campaign whose display name matches is used, so campaigns that share a
            // name resolve to the earliest one in the list.
            CampaignData selectedCampaignData = null;
            foreach (var c in campaigns)
            {
                if (c != null && c.campaignName == selectedCampaign)
                {
                    selectedCampaignData = c;
                    break;
                }
            }
            if (selectedCampaignData == null)
            {
                Debug.LogWarning($"[LobbyController] Campaign data not found for: {selectedCampaign}");
                return;
            }

            // The request carries the data object's name, not its display campaignName. The form
            // hides right away, without waiting for the server's reply.
            _localPlayer.RequestCreateMatch(selectedCampaignData.name);
            HideCreateForm();
        }

        private void OnCancelClicked()
        {
            HideCreateForm();
        }

        private void OnJoinMatchPanelClicked()
        {
            ShowJoinForm();
        }

        private void ShowJoinForm()
        {
            // The flag must be set before RefreshMatchList, which returns early while it is false.
            _isJoiningMatch = true;

            if (_joinMatchForm != null)
            {
                _joinMatchForm.RemoveFromClassList("hidden");
            }

            SetMainMenuButtonsVisible(false);
            RefreshMatchList();
        }

        private void HideJoinForm()
        {
            // Clearing the flag stops later match events from rebuilding the list.
            _isJoiningMatch = false;

            if (_joinMatchForm != null)
            {
                _joinMatchForm.AddToClassList("hidden");
            }

            SetMainMenuButtonsVisible(true);
        }

        private void OnJoinBackClicked()
        {
            HideJoinForm();
        }

        private void OnJoinMatchClicked(uint matchId)
        {
            if (_localPlayer == null)
            {
                return;
            }

            // Only the request is sent here; the lobby state change that hides the panel arrives
            // through LobbyStateChanged.
            _localPlayer.RequestJoinMatch(matchId);
        }
    }
}
