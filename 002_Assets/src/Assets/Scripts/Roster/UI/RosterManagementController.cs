/*
 * Builds and runs a UI Toolkit panel for managing a player's units, with three switchable views:
 * roster, recruit and inventory. Data arrives through static TacticsPlayer events for the roster,
 * recruit options, gold balance and recruit failures. The controller stores each one as a snapshot
 * and redraws whatever view or tab is currently shown. User actions go back out as requests and
 * commands on TacticsPlayer.LocalPlayer. Elements are looked up lazily on the first ShowPanel, and
 * _selectedUnit, _hasSelection, _activeTab and _activeView are shared so that each new snapshot
 * refreshes the visible state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TacticsGame.Abilities.Data;
using TacticsGame.Network;
using TacticsGame.Traits;
using TacticsGame.Units.Data;
using TacticsGame.UI;

namespace TacticsGame.Roster.UI
{
    /// <summary>
    /// Expects a UIDocument, either assigned in the inspector or on the same GameObject, containing
    /// elements with the names and classes queried in InitializeUI.
    /// </summary>
    public class RosterManagementController : MonoBehaviour
    {
        /// <summary>
        /// When left unassigned, InitializeUI falls back to GetComponent&lt;UIDocument&gt;() on
        /// this GameObject.
        /// </summary>
        [SerializeField] private UIDocument _uiDocument;

        /// <summary>
        /// Static hook that any code can invoke to open the panel; each instance adds ShowPanel in
        /// Start and removes it in OnDestroy, so it is null while no controller is alive.
        /// </summary>
        public static Action OpenRosterRequested;

        /// <summary>
        /// Root of the whole panel; it stays null until InitializeUI finds it, and ShowPanel uses
        /// that null to decide whether initialization still has to run.
        /// </summary>
        private VisualElement _rosterPanel;
        private Button _navRosterBtn;
        private Button _navRecruitBtn;
        private Button _navInventoryBtn;
        // ── Roster main view ──────────────────────────────────
        private VisualElement _rosterView;
        /// <summary>
        /// The three view containers are shown or hidden only through the "hidden" class in
        /// SwitchMainView.
        /// </summary>
        private VisualElement _recruitView;
        private VisualElement _inventoryView;
        /// <summary>
        /// Cleared and refilled with one card per unit on every roster snapshot.
        /// </summary>
        private VisualElement _rosterUnitList;
        private VisualElement _unitDetailPanel;
        private Label _detailUnitName;
        private Label _detailUnitClass;
        private Label _detailUnitLevel;
        private ProgressBar _detailXpBar;
        private Label _detailXpText;
        private VisualElement _detailTraitsRow;
        /// <summary>
        /// Disabled with a "Coming soon" tooltip in InitializeUI; nothing in this class enables it
        /// again.
        /// </summary>
        private Button _detailAscensionBtn;
        private Button _detailPrestigeBtn;
        private Button _tabStats;
        private Button _tabAbilities;
        private Button _tabRecord;
        /// <summary>
        /// Disabled at init and given no click handler, so only the stats, abilities and record
        /// tabs respond to clicks.
        /// </summary>
        private Button _tabEquipment;
        /// <summary>
        /// Shared container for every tab; SwitchTab clears it before a builder adds rows, so
        /// builders assume it is empty and non-null.
        /// </summary>
        private ScrollView _tabContent;

        // Recruit view
        private VisualElement _recruitOptionsList;
        /// <summary>
        /// Both roll buttons are enabled by comparing the cached gold with the RosterService costs
        /// in UpdateRecruitButtonStates.
        /// </summary>
        private Button _rerollBtn;
        private Button _highRollBtn;

        // Hover tooltips on trait labels (display-only — TraitData metadata).
        private HoverTooltipPresenter _hoverTooltip;

        // ── Runtime state ────────────────────────────────────

        private string _recruitToken;
        /// <summary>
        /// Last roster snapshot received; it is replaced wholesale rather than merged.
        /// </summary>
        private List<FullRosterUnitInfo> _roster = new List<FullRosterUnitInfo>();
        /// <summary>
        /// Last recruit pool; the position of an option in this list is the index sent by
        /// OnRecruitClicked.
        /// </summary>
        private List<RecruitOption> _recruitOptions = new List<RecruitOption>();
        /// <summary>
        /// Only meaningful while _hasSelection is true; ShowPanel clears the flag but leaves this
        /// value in place, so every reader checks the flag first.
        /// </summary>
        private FullRosterUnitInfo _selectedUnit;
        /// <summary>
        /// Persists across selections, so picking another unit or receiving a refresh reopens the
        /// same tab.
        /// </summary>
        private string _activeTab = "stats";
        /// <summary>
        /// Decides whether incoming recruit options and gold updates redraw the recruit view
        /// immediately or wait until it is opened.
        /// </summary>
        private string _activeView = "roster";
        private bool _hasSelection;

        /// <summary>
        /// Cached balance, fed by recruit options, gold events and recruit failures; it starts at 0
        /// until one of those arrives.
        /// </summary>
        private int _goldBalance;
        private Label _goldBalanceLabel;
        private Label _recruitStatusLabel;
        /// <summary>
        /// Created in InitializeUI only if the detail panel has a parent; it is shown exactly when
        /// the detail panel is hidden.
        /// </summary>
        private VisualElement _unitDetailEmptyState;

        // ── Unit tier star badge sprites ─────────────────────
        // Loaded once per domain (static field, resolved lazily) — badges show
        // up both in the roster card and the recruit pool card.
        private static readonly Sprite[] _tierStarSprites = new Sprite[4];
        /// <summary>
        /// Set after all four loads, even if some returned null, so missing sprites are not looked
        /// up again.
        /// </summary>
        private static bool _tierStarSpritesLoaded;

        /// <summary>
        /// Subscribes to the open hook, then to the local-player event, and calls the handler
        /// directly when a local player already exists so the data handlers are hooked up without
        /// waiting for the event.
        /// </summary>
        void Start()
        {
            OpenRosterRequested += ShowPanel;

            TacticsPlayer.OnLocalPlayerReady += OnLocalPlayerReady;
            if (TacticsPlayer.LocalPlayer != null)
                OnLocalPlayerReady(TacticsPlayer.LocalPlayer);
        }

        /// <summary>
        /// The TacticsPlayer events are static and keep references to this instance, so every
        /// handler is removed here to stop a destroyed controller from receiving callbacks.
        /// </summary>
        void OnDestroy()
        {
            OpenRosterRequested -= ShowPanel;
            TacticsPlayer.OnLocalPlayerReady -= OnLocalPlayerReady;
            TacticsPlayer.FullRosterReceived -= OnFullRosterReceived;
            TacticsPlayer.RecruitOptionsReceived -= OnRecruitOptionsReceived;
            TacticsPlayer.GoldBalanceReceived -= OnGoldBalanceReceived;
            TacticsPlayer.RecruitOperationFailed -= OnRecruitOperationFailed;
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per event, even when this runs
        /// both from Start and from the ready event, or when the event fires more than once.
        /// </summary>
        private void OnLocalPlayerReady(TacticsPlayer player)
        {
            TacticsPlayer.FullRosterReceived -= OnFullRosterReceived;
            TacticsPlayer.FullRosterReceived += OnFullRosterReceived;

            TacticsPlayer.RecruitOptionsReceived -= OnRecruitOptionsReceived;
            TacticsPlayer.RecruitOptionsReceived += OnRecruitOptionsReceived;

            TacticsPlayer.GoldBalanceReceived -= OnGoldBalanceReceived;
            TacticsPlayer.GoldBalanceReceived += OnGoldBalanceReceived;

            TacticsPlayer.RecruitOperationFailed -= OnRecruitOperationFailed;
            TacticsPlayer.RecruitOperationFailed += OnRecruitOperationFailed;
        }

        // ── Visibility ───────────────────────────────────────

        public void ShowPanel()
        {
            // Initialization is deferred to the first open; if the document or panel element is
            // missing, _rosterPanel stays null and the next ShowPanel tries again.
            if (_rosterPanel == null)
                InitializeUI();

            if (_rosterPanel != null)
                _rosterPanel.RemoveFromClassList("hidden");

            // Each open starts with no selection: the detail card is hidden and the empty-state
            // overlay is shown in its place.
            _hasSelection = false;
            if (_unitDetailPanel != null)
                _unitDetailPanel.AddToClassList("hidden");
            if (_unitDetailEmptyState != null)
                _unitDetailEmptyState.RemoveFromClassList("hidden");

            // The panel always opens on the roster view, whichever view was active when it was
            // closed.
            SwitchMainView("roster");
            UpdateGoldHeader();

            // Asks for a fresh roster, which comes back through FullRosterReceived and rebuilds
            // the list; with no local player nothing is requested, and the previously built list
            // stays.
            TacticsPlayer.LocalPlayer?.RequestFullRoster();
        }

        /// <summary>
        /// Only hides the panel; the snapshots, cached gold and active view are kept for the next
        /// open.
        /// </summary>
        public void HidePanel()
        {
            if (_rosterPanel != null)
                _rosterPanel.AddToClassList("hidden");
        }

        // ── UI initialization ────────────────────────────────

        private void InitializeUI()
        {
            // Falls back to a UIDocument on the same GameObject, and gives up without touching
            // anything if there is none.
            if (_uiDocument == null)
                _uiDocument = GetComponent<UIDocument>();
            if (_uiDocument == null) return;

            var root = _uiDocument.rootVisualElement;
            // Created before any trait row is built, because PopulateTraitsInto attaches hover
            // tooltips only when this presenter exists.
            _hoverTooltip = new HoverTooltipPresenter(root, "ability-tooltip");

            // Q returns null for any name that is not in the document, which is why every element
            // below is null-checked before use.
            _rosterPanel = root.Q<VisualElement>("roster-management-panel");
            _navRosterBtn = root.Q<Button>("nav-roster-btn");
            _navRecruitBtn = root.Q<Button>("nav-recruit-btn");
            _navInventoryBtn = root.Q<Button>("nav-inventory-btn");

            _rosterView = root.Q<VisualElement>("roster-view");
            _recruitView = root.Q<VisualElement>("recruit-view");
            _inventoryView = root.Q<VisualElement>("inventory-view");

            _rosterUnitList = root.Q<VisualElement>("roster-unit-list");
            _unitDetailPanel = root.Q<VisualElement>("unit-detail-panel");
            _detailUnitName = root.Q<Label>("detail-unit-name");
            _detailUnitClass = root.Q<Label>("detail-unit-class");
            _detailUnitLevel = root.Q<Label>("detail-unit-level");
            _detailXpBar = root.Q<ProgressBar>("detail-xp-bar");
            _detailXpText = root.Q<Label>("detail-xp-text");
            _detailTraitsRow = root.Q<VisualElement>("detail-traits-row");
            _detailAscensionBtn = root.Q<Button>("detail-ascension-btn");
            _detailPrestigeBtn = root.Q<Button>("detail-prestige-btn");
            _tabStats = root.Q<Button>("tab-stats");
            _tabAbilities = root.Q<Button>("tab-abilities");
            _tabRecord = root.Q<Button>("tab-record");
            _tabEquipment = root.Q<Button>("tab-equipment");
            _tabContent = root.Q<ScrollView>("tab-content");

            _recruitOptionsList = root.Q<VisualElement>("recruit-options-list");
            _rerollBtn = root.Q<Button>("reroll-btn");
            _highRollBtn = root.Q<Button>("high-roll-btn");

            var closeBtn = root.Q<Button>("close-roster-btn");
            if (closeBtn != null)
                closeBtn.clicked += HidePanel;

            // Each nav button maps to one fixed view name; SwitchMainView matches on these exact
            // strings.
            if (_navRosterBtn != null)
                _navRosterBtn.clicked += () => SwitchMainView("roster");
            if (_navRecruitBtn != null)
                _navRecruitBtn.clicked += () => SwitchMainView("recruit");
            if (_navInventoryBtn != null)
                _navInventoryBtn.clicked += () => SwitchMainView("inventory");

            if (_tabStats != null) _tabStats.clicked += () => SwitchTab("stats");
            if (_tabAbilities != null) _tabAbilities.clicked += () => SwitchTab("abilities");
            if (_tabRecord != null) _tabRecord.clicked += () => SwitchTab("record");
            // Equipment gets no handler here; SwitchTab would send any unknown tab name to
            // BuildLockedTab.
            if (_tabEquipment != null) _tabEquipment.SetEnabled(false);

            // Roll buttons only send requests; their enabled state is managed separately from the
            // gold balance.
            if (_rerollBtn != null) _rerollBtn.clicked += OnRerollClicked;
            if (_highRollBtn != null) _highRollBtn.clicked += OnHighRollClicked;

            if (_detailPrestigeBtn != null)
                _detailPrestigeBtn.clicked += OnDetailPrestigeClicked;

            if (_detailAscensionBtn != null)
            {
                _detailAscensionBtn.SetEnabled(false);
                _detailAscensionBtn.tooltip = "Coming soon";
            }

            // Gold balance label in header (inserted before close button).
            var header = root.Q<VisualElement>(className: "roster-mgmt-header");
            // The header is found by class name, not element name; if it is missing, no gold label
            // is created and UpdateGoldHeader does nothing.
            if (header != null)
            {
                // Shows a dash until the first balance arrives through ShowPanel's
                // UpdateGoldHeader or a gold event.
                _goldBalanceLabel = new Label("Gold: —");
                _goldBalanceLabel.AddToClassList("roster-gold-label");
                _goldBalanceLabel.style.alignSelf = Align.Center;
                _goldBalanceLabel.style.marginRight = 12;
                // Inserts before the last child, which the comment above takes to be the close
                // button; with 3 children the label goes in at index 2, and with none at index 0.
                int insertIdx = header.childCount > 0 ? header.childCount - 1 : 0;
                header.Insert(insertIdx, _goldBalanceLabel);
            }

            // Empty-state overlay for detail panel — sits behind the detail
            // card so "no selection" is explicit instead of a hidden panel.
            if (_unitDetailPanel != null && _unitDetailPanel.parent != null)
            {
                // Added to the detail panel's parent as a sibling, so the two can swap visibility
                // without one hiding the other.
                _unitDetailEmptyState = new VisualElement();
                _unitDetailEmptyState.AddToClassList("unit-detail-empty");
                var emptyLabel = new Label("Select a unit on the left to view stats, abilities, and battle record.");
                emptyLabel.AddToClassList("unit-detail-empty-label");
                _unitDetailEmptyState.Add(emptyLabel);
                _unitDetailPanel.parent.Add(_unitDetailEmptyState);
            }

            // Recruit status label (error/info) — inserted above options list.
            if (_recruitView != null)
            {
                // Starts empty and hidden; ShowRecruitStatus and ClearRecruitStatus switch the
                // text and the "hidden" class together.
                _recruitStatusLabel = new Label(string.Empty);
                _recruitStatusLabel.AddToClassList("recruit-status-label");
                _recruitStatusLabel.AddToClassList("hidden");
                // Inline light-red colour applied in code, so it shows regardless of stylesheet
                // rules for the class.
                _recruitStatusLabel.style.color = new StyleColor(
                    new Color(0.95f, 0.55f, 0.55f));
                _recruitStatusLabel.style.marginLeft = 8;
                _recruitStatusLabel.style.marginRight = 8;
                _recruitStatusLabel.style.marginTop = 4;
                _recruitStatusLabel.style.marginBottom = 4;
                // Index 0 places the status line above everything else in the recruit view.
                _recruitView.Insert(0, _recruitStatusLabel);
            }
        }

        // ── Main view switching ──────────────────────────────

        private void SwitchMainView(string view)
        {
            // Recorded first, because the recruit data handlers read it to decide whether to
            // redraw.
            _activeView = view;
            SetNavActive(_navRosterBtn, view == "roster");
            SetNavActive(_navRecruitBtn, view == "recruit");
            SetNavActive(_navInventoryBtn, view == "inventory");

            // For the three known names exactly one view is visible; any other string hides all
            // three.
            ToggleHidden(_rosterView, view != "roster");
            ToggleHidden(_recruitView, view != "recruit");
            ToggleHidden(_inventoryView, view != "inventory");

            // Entering the recruit view redraws from the cached options and balance; no new roll
            // is requested here.
            if (view == "recruit")
                BuildRecruitView();
        }

        /// <summary>
        /// Visibility is driven only by the "hidden" class, so the stylesheet rule for that class
        /// is what actually hides elements.
        /// </summary>
        private static void ToggleHidden(VisualElement el, bool hidden)
        {
            if (el == null) return;
            if (hidden) el.AddToClassList("hidden");
            else el.RemoveFromClassList("hidden");
        }

        /// <summary>
        /// Highlights a nav button through the "active-nav" class; a null button is ignored.
        /// </summary>
        private static void SetNavActive(Button btn, bool active)
        {
            if (btn == null) return;
            if (active) btn.AddToClassList("active-nav");
            else btn.RemoveFromClassList("active-nav");
        }

        // ── Full roster ──────────────────────────────────────

        private void OnFullRosterReceived(List<FullRosterUnitInfo> roster)
        {
            // Stores the received list itself; later reads and selection refreshes use this
            // snapshot.
            _roster = roster;
            // All cards are recreated, so Button references from the old list no longer belong to
            // the visible list.
            BuildUnitList();

            // If a unit is selected, refresh its detail from the new snapshot
            if (_hasSelection)
            {
                // Matches by Guid because the stored unit is a value from the previous snapshot;
                // Find yields the type's default when there is no match.
                var updated = roster.Find(u => u.Guid == _selectedUnit.Guid);
                // A default result has a null Guid, so when the selected unit has left the roster
                // the detail keeps showing its last known data.
                if (updated.Guid != null)
                {
                    _selectedUnit = updated;
                    ShowUnitDetail();
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds every time; it does nothing if the list container was not found.
        /// </summary>
        private void BuildUnitList()
        {
            if (_rosterUnitList == null) return;
            _rosterUnitList.Clear();

            // A null or empty roster shows a centred placeholder instead of cards.
            if (_roster == null || _roster.Count == 0)
            {
                var empty = new Label("No units in roster.");
                empty.AddToClassList("stat-label");
                empty.style.marginTop = 40;
                empty.style.unityTextAlign = TextAnchor.MiddleCenter;
                _rosterUnitList.Add(empty);
                return;
            }

            // Cards follow the snapshot's order.
            foreach (var unit in _roster)
                _rosterUnitList.Add(CreateUnitCard(unit));
        }

        private VisualElement CreateUnitCard(FullRosterUnitInfo unit)
        {
            // The card is a Button so that a click anywhere on it selects the unit.
            var card = new Button();
            card.AddToClassList("unit-list-card");

            // A missing registry entry only removes the icon; the rest of the card comes from the
            // roster info.
            var unitData = UnitDataRegistry.GetUnitData(unit.UnitDataId);

            // Icon
            var iconWrap = new VisualElement();
            iconWrap.AddToClassList("unit-card-icon-wrap");

            var iconVis = new VisualElement();
            iconVis.AddToClassList("unit-card-icon");
            if (unitData?.icon != null)
                iconVis.style.backgroundImage = new StyleBackground(unitData.icon);
            iconWrap.Add(iconVis);
            // The tier value is cast to UnitTier for the badge, and the prestige count adds a
            // number on top of it.
            iconWrap.Add(BuildTierStarBadge((UnitTier)unit.Tier, unit.PrestigeCount));
            card.Add(iconWrap);

            // Content column
            var content = new VisualElement();
            content.AddToClassList("unit-card-content");

            var nameRow = new VisualElement();
            nameRow.AddToClassList("unit-card-name-row");

            var nameLabel = new Label(unit.Name);
            nameLabel.AddToClassList("unit-card-name");

            var levelLabel = new Label($"Lv {unit.Level}");
            levelLabel.AddToClassList("unit-card-level");

            var badge = new VisualElement();
            badge.AddToClassList("point-badge");
            // The badge always shows the unspent count, including 0, but gets "has-points" only
            // when it is above 0.
            if (unit.EssenceUnspent > 0)
                badge.AddToClassList("has-points");

            var badgeNum = new Label(unit.EssenceUnspent.ToString());
            badgeNum.AddToClassList("point-badge-label");
            badge.Add(badgeNum);

            nameRow.Add(nameLabel);
            nameRow.Add(levelLabel);
            nameRow.Add(badge);

            var tierEnum = (UnitTier)unit.Tier;
            // Shows the raw UnitDataId next to the tier text formatted by UnitPower.FormatTier.
            var classLabel = new Label($"{unit.UnitDataId} — {UnitPower.FormatTier(tierEnum, unit.PrestigeCount)}");
            classLabel.AddToClassList("unit-card-class");

            content.Add(nameRow);
            content.Add(classLabel);
            // The same trait row builder as the recruit cards, with hover tooltips attached.
            content.Add(BuildTraitsRow(unit.BloodTraitId, unit.TemperTraitId));
            card.Add(content);

            // The click closure keeps this card's unit and the card itself, so SelectUnit can
            // highlight exactly the clicked card.
            var capturedUnit = unit;
            card.clicked += () => SelectUnit(capturedUnit, card);

            return card;
        }

        /// <summary>
        /// Removes "selected-card" from every card before adding it to the clicked one, so at most
        /// one card is highlighted.
        /// </summary>
        private void SelectUnit(FullRosterUnitInfo unit, Button card)
        {
            if (_rosterUnitList != null)
            {
                _rosterUnitList.Query<Button>(className: "unit-list-card")
                    .ForEach(c => c.RemoveFromClassList("selected-card"));
            }
            card.AddToClassList("selected-card");

            // Stores the unit value captured when the card was built; later snapshots replace it
            // through OnFullRosterReceived.
            _selectedUnit = unit;
            _hasSelection = true;

            // Swaps the empty-state overlay for the detail card, the reverse of what ShowPanel
            // does.
            if (_unitDetailPanel != null)
                _unitDetailPanel.RemoveFromClassList("hidden");
            if (_unitDetailEmptyState != null)
                _unitDetailEmptyState.AddToClassList("hidden");
            ShowUnitDetail();
        }

        /// <summary>
        /// Fills the header fields from _selectedUnit, rebuilds the trait row, updates the prestige
        /// button and re-renders the current tab.
        /// </summary>
        private void ShowUnitDetail()
        {
            // Without a selection, _selectedUnit may be stale, so nothing is drawn.
            if (!_hasSelection) return;
            var u = _selectedUnit;

            if (_detailUnitName != null) _detailUnitName.text = u.Name;
            if (_detailUnitClass != null) _detailUnitClass.text = u.UnitDataId;
            if (_detailUnitLevel != null) _detailUnitLevel.text = $"Lv {u.Level}";

            if (_detailXpBar != null)
            {
                // With CurrentXP 40 and XPToNextLevel 100, the bar is filled to 40 of 100 and the
                // text reads "40/100".
                _detailXpBar.highValue = u.XPToNextLevel;
                _detailXpBar.value = u.CurrentXP;
            }
            if (_detailXpText != null)
                _detailXpText.text = $"{u.CurrentXP}/{u.XPToNextLevel}";

            if (_detailTraitsRow != null)
            {
                // Cleared first because this runs again on every selection and roster refresh, and
                // new trait labels would otherwise stack up.
                _detailTraitsRow.Clear();
                PopulateTraitsInto(_detailTraitsRow, u.BloodTraitId, u.TemperTraitId);
            }

            UpdateDetailHeaderActions(u);
            // Re-runs the active tab so its content matches the newly shown unit.
            SwitchTab(_activeTab);
        }

        /// <summary>
        /// Level 10 is the unlock threshold here and in OnDetailPrestigeClicked, so both checks
        /// have to change together.
        /// </summary>
        private void UpdateDetailHeaderActions(FullRosterUnitInfo u)
        {
            if (_detailPrestigeBtn != null)
            {
                bool canPrestige = u.Level >= 10;
                // The seed shown is for the next prestige: with PrestigeCount 2 the text reads
                // "Prestige ★3" plus PrestigeSeed(3).
                int nextSeed = UnitPower.PrestigeSeed(u.PrestigeCount + 1);
                if (canPrestige)
                {
                    // A first prestige (PrestigeCount 0) omits the star number from the label.
                    _detailPrestigeBtn.text = u.PrestigeCount > 0
                        ? $"Prestige ★{u.PrestigeCount + 1}  (+{nextSeed}e seed)"
                        : $"Prestige  (+{nextSeed}e seed)";
                    _detailPrestigeBtn.tooltip = "Reset to Lv 1 with a starting Essence seed.";
                }
                else
                {
                    // At Level 7 the tooltip reads "3 more to go".
                    int needed = 10 - u.Level;
                    _detailPrestigeBtn.text = "Prestige (Lv 10)";
                    _detailPrestigeBtn.tooltip = $"Unlocks at Lv 10 ({needed} more to go).";
                }
                // The enabled state and the "locked-btn" class are always set together, so styling
                // matches clickability.
                _detailPrestigeBtn.SetEnabled(canPrestige);
                _detailPrestigeBtn.EnableInClassList("locked-btn", !canPrestige);
            }
        }

        /// <summary>
        /// Highlights the tab and remembers it even if the content container is missing, so a later
        /// ShowUnitDetail reopens the same tab.
        /// </summary>
        private void SwitchTab(string tab)
        {
            _activeTab = tab;
            SetTabActive(_tabStats, tab == "stats");
            SetTabActive(_tabAbilities, tab == "abilities");
            SetTabActive(_tabRecord, tab == "record");

            if (_tabContent == null) return;
            _tabContent.Clear();

            switch (tab)
            {
                case "stats": BuildStatsTab(); break;
                case "abilities": BuildAbilitiesTab(); break;
                case "record": BuildRecordTab(); break;
                // Any name other than stats, abilities or record gets the placeholder content.
                default: BuildLockedTab(tab); break;
            }
        }

        private static void SetTabActive(Button btn, bool active)
        {
            if (btn == null) return;
            if (active) btn.AddToClassList("active-tab");
            else btn.RemoveFromClassList("active-tab");
        }

        // ── Tab builders ─────────────────────────────────────

        private void BuildStatsTab()
        {
            // Reads the selected unit without checking _hasSelection; callers reach this only
            // through SwitchTab after a selection or a refresh.
            var u = _selectedUnit;
            // Linear search of the unit's allocations for the first entry with this stat,
            // returning null when the list is missing or has no entry for it.
            StatAllocationInfo? AllocFor(StatType stat)
            {
                if (u.Allocations == null) return null;
                foreach (var a in u.Allocations)
                    if (a.Stat == stat) return a;
                return null;
            }

            // The same unspent total is passed to every row, so each + button is judged on its own
            // against the whole pool.
            int essence = u.EssenceUnspent;

            // "Power" in the header shows TotalEssenceEarned, not a stat sum.
            var header = new Label($"Essence: {essence} unspent   •   Power: {u.TotalEssenceEarned}");
            header.AddToClassList("stat-points-header");
            _tabContent.Add(header);

            // MaxHealth is truncated by the int cast, so 45.7 shows as "45".
            AddStatRow("HP", ((int)u.MaxHealth).ToString(), StatType.Hp, essence, AllocFor(StatType.Hp));
            AddStatRow("STR", u.Str.ToString(), StatType.Str, essence, AllocFor(StatType.Str));
            AddStatRow("INT", u.Intelligence.ToString(), StatType.Intelligence, essence, AllocFor(StatType.Intelligence));
            AddStatRow("DEX", u.Dex.ToString(), StatType.Dex, essence, AllocFor(StatType.Dex));
            AddStatRow("DEF", u.Def.ToString(), StatType.Def, essence, AllocFor(StatType.Def));
            AddStatRow("RES", u.Res.ToString(), StatType.Res, essence, AllocFor(StatType.Res));

            // Range, movement and actions have no allocation entry and are shown without a +
            // button.
            AddStatRowReadOnly("Range", u.AttackRange.ToString());
            AddStatRowReadOnly("Move", u.MovementPoints.ToString());
            AddStatRowReadOnly("Actions", u.ActionPoints.ToString());
        }

        /// <summary>
        /// One row holds a label, a value and a + button labelled with the cost of the next point.
        /// </summary>
        private void AddStatRow(string labelText, string valueText, StatType statType,
            int unspent, StatAllocationInfo? alloc)
        {
            var row = new VisualElement();
            row.AddToClassList("stat-alloc-row");

            var label = new Label(labelText);
            label.AddToClassList("stat-alloc-label");

            var value = new Label(valueText);
            value.AddToClassList("stat-alloc-value");

            // Without an allocation entry the label shows 99 and the button stays disabled,
            // because canAfford also needs an entry; with cost 3, 5 unspent enables it and 2 does
            // not.
            int nextCost = alloc.HasValue ? alloc.Value.NextPointCost : 99;
            bool canAfford = alloc.HasValue && unspent >= nextCost;

            // The stat type is captured by the closure, so every button sends its own stat.
            var plusBtn = new Button(() => OnAllocateStat(statType));
            plusBtn.text = $"+ {nextCost}e";
            plusBtn.AddToClassList("stat-plus-btn");
            plusBtn.AddToClassList("visible");
            plusBtn.SetEnabled(canAfford);

            row.Add(label);
            row.Add(value);
            row.Add(plusBtn);
            _tabContent.Add(row);
        }

        private void AddStatRowReadOnly(string labelText, string valueText)
        {
            var row = new VisualElement();
            row.AddToClassList("stat-alloc-row");

            var label = new Label(labelText);
            label.AddToClassList("stat-alloc-label");

            var value = new Label(valueText);
            value.AddToClassList("stat-alloc-value");

            row.Add(label);
            row.Add(value);
            _tabContent.Add(row);
        }

        /// <summary>
        /// Sends one allocation for the selected unit and locks every + button so that repeated
        /// clicks don't send more before the view is redrawn.
        /// </summary>
        private void OnAllocateStat(StatType statType)
        {
            if (!_hasSelection) return;
            var player = TacticsPlayer.LocalPlayer;
            if (player == null) return;

            // The buttons become usable again only when the stats tab is rebuilt, for example
            // after a roster snapshot refreshes the selected unit.
            _tabContent?.Query<Button>(className: "stat-plus-btn")
                .ForEach(b => b.SetEnabled(false));

            player.CmdAllocateStat(_selectedUnit.Guid, statType);
        }

        /// <summary>
        /// Does nothing when there is no local player; the unit is identified by its Guid.
        /// </summary>
        private void OnPrestigeClicked(string guid)
        {
            var player = TacticsPlayer.LocalPlayer;
            if (player == null) return;
            player.CmdPrestigeUnit(guid);
        }

        // Detail-panel PRESTIGE button only acts once the selected unit
        // has reached level 10.
        private void OnDetailPrestigeClicked()
        {
            // Repeats the checks behind the button's enabled state, so clicks made with a stale
            // selection or level are ignored.
            if (!_hasSelection) return;
            if (_selectedUnit.Level < 10) return;
            OnPrestigeClicked(_selectedUnit.Guid);
        }

        private void BuildAbilitiesTab()
        {
            var u = _selectedUnit;
            // A null or empty id list gets the "No abilities." label.
            if (u.AbilityIds == null || u.AbilityIds.Count == 0)
            {
                var noAbilities = new Label("No abilities.");
                noAbilities.AddToClassList("stat-label");
                _tabContent.Add(noAbilities);
                return;
            }

            foreach (var abilityId in u.AbilityIds)
            {
                var data = AbilityDataRegistry.Get(abilityId);
                // Ids missing from the registry are skipped silently, so a unit whose ids are all
                // unknown gets an empty tab instead of the placeholder.
                if (data == null) continue;

                var card = new VisualElement();
                card.AddToClassList("ability-card");

                var icon = new VisualElement();
                icon.AddToClassList("ability-icon");
                if (data.icon != null)
                    icon.style.backgroundImage = new StyleBackground(data.icon);
                card.Add(icon);

                var textCol = new VisualElement();
                textCol.AddToClassList("ability-text-col");

                // Falls back to the raw id when the ability has no display name.
                var nameL = new Label(string.IsNullOrEmpty(data.displayName) ? abilityId : data.displayName);
                nameL.AddToClassList("ability-name");

                var descL = new Label(data.description ?? "");
                descL.AddToClassList("ability-desc");

                textCol.Add(nameL);
                textCol.Add(descL);
                card.Add(textCol);
                _tabContent.Add(card);
            }
        }

        /// <summary>
        /// Only kills are recorded for now, shown in the read-only row layout.
        /// </summary>
        private void BuildRecordTab()
        {
            var u = _selectedUnit;
            AddStatRowReadOnly("Kills", u.TotalKills.ToString());
        }

        private void BuildLockedTab(string tab)
        {
            var locked = new VisualElement();
            locked.AddToClassList("locked-tab-content");
            // Only "equipment" is capitalized; any other name is shown as passed, for example "foo
            // — coming soon".
            var label = new Label((tab == "equipment" ? "Equipment" : tab) + " — coming soon");
            label.AddToClassList("locked-tab-label");
            locked.Add(label);
            _tabContent.Add(locked);
        }

        // ── Recruit ──────────────────────────────────────────

        private void OnRecruitOptionsReceived(List<RecruitOption> options, string recruitToken, int goldBalance)
        {
            // The options, token and balance come in together and replace the cached copies.
            _recruitOptions = options;
            _recruitToken = recruitToken;
            _goldBalance = goldBalance;
            // Clears any earlier error, since a fresh pool makes it out of date.
            ClearRecruitStatus();

            // When another view is active the data is only stored, and it is drawn the next time
            // the recruit view opens.
            if (_activeView == "recruit")
                BuildRecruitView();
        }

        /// <summary>
        /// Updates the header at once; the roll buttons are re-evaluated only while the recruit
        /// view is open.
        /// </summary>
        private void OnGoldBalanceReceived(int goldBalance)
        {
            _goldBalance = goldBalance;
            UpdateGoldHeader();
            if (_activeView == "recruit")
                UpdateRecruitButtonStates();
        }

        private void UpdateGoldHeader()
        {
            if (_goldBalanceLabel == null) return;
            _goldBalanceLabel.text = $"Gold: {_goldBalance}";
        }

        /// <summary>
        /// Maps the error code to a message line and re-enables the roll buttons according to the
        /// cached gold; recruit card buttons stay disabled.
        /// </summary>
        private void OnRecruitOperationFailed(TacticsPlayer.RecruitErrorCode code, int goldBalance)
        {
            // Only a positive balance replaces the cached one; with 120 cached and 0 received, the
            // message still reports 120.
            if (goldBalance > 0) _goldBalance = goldBalance;

            string msg;
            switch (code)
            {
                case TacticsPlayer.RecruitErrorCode.InsufficientGold:
                    msg = $"Not enough gold. Balance: {_goldBalance}";
                    break;
                // An absent roll and a rejected token both get the same "roll expired" message.
                case TacticsPlayer.RecruitErrorCode.NoOutstandingRoll:
                    msg = "Roll expired — try rolling again.";
                    break;
                case TacticsPlayer.RecruitErrorCode.InvalidToken:
                    msg = "Roll expired — try rolling again.";
                    break;
                case TacticsPlayer.RecruitErrorCode.BadIndex:
                    msg = "Selection invalid — try rolling again.";
                    break;
                case TacticsPlayer.RecruitErrorCode.RosterFull:
                    msg = "Roster is full.";
                    break;
                default:
                    msg = "Recruit failed — try again.";
                    break;
            }
            ShowRecruitStatus(msg);
            UpdateRecruitButtonStates();
        }

        /// <summary>
        /// Unlike High Roll, the reroll button stays enabled after the request.
        /// </summary>
        private void OnRerollClicked()
        {
            ClearRecruitStatus();
            TacticsPlayer.LocalPlayer?.RequestRerollRecruits();
        }

        /// <summary>
        /// Sends the request and disables both roll buttons, which come back through
        /// UpdateRecruitButtonStates when gold, options or a failure arrive.
        /// </summary>
        private void OnHighRollClicked()
        {
            ClearRecruitStatus();
            TacticsPlayer.LocalPlayer?.RequestHighRollRecruit();

            // Disable roll buttons until user picks or the panel refreshes.
            if (_rerollBtn != null) _rerollBtn.SetEnabled(false);
            if (_highRollBtn != null) _highRollBtn.SetEnabled(false);
        }

        /// <summary>
        /// Also refreshes the header, and rewrites both button labels with their current costs.
        /// </summary>
        private void UpdateRecruitButtonStates()
        {
            UpdateGoldHeader();
            if (_rerollBtn != null)
            {
                // The comparison is inclusive, so a balance exactly equal to the cost enables the
                // button.
                _rerollBtn.SetEnabled(_goldBalance >= RosterService.RerollCostGold);
                _rerollBtn.text = $"Reroll ({RosterService.RerollCostGold}g)";
            }
            if (_highRollBtn != null)
            {
                _highRollBtn.SetEnabled(_goldBalance >= RosterService.HighRollCostGold);
                _highRollBtn.text = $"High Roll ({RosterService.HighRollCostGold}g)";
            }
        }

        /// <summary>
        /// The text and visibility are set together; nothing happens if the label was not created.
        /// </summary>
        private void ShowRecruitStatus(string message)
        {
            if (_recruitStatusLabel == null) return;
            _recruitStatusLabel.text = message;
            _recruitStatusLabel.RemoveFromClassList("hidden");
        }

        private void ClearRecruitStatus()
        {
            if (_recruitStatusLabel == null) return;
            _recruitStatusLabel.text = string.Empty;
            _recruitStatusLabel.AddToClassList("hidden");
        }

        /// <summary>
        /// Redraws the pool from the cached options and refreshes the roll buttons, including when
        /// the pool is empty.
        /// </summary>
        private void BuildRecruitView()
        {
            if (_recruitOptionsList == null) return;
            _recruitOptionsList.Clear();

            UpdateRecruitButtonStates();

            // With no options, a hint to roll is shown instead of cards.
            if (_recruitOptions == null || _recruitOptions.Count == 0)
            {
                var empty = new Label("No recruits available — press Reroll or High Roll to draft.");
                empty.AddToClassList("stat-label");
                _recruitOptionsList.Add(empty);
                return;
            }

            // The loop index is passed to each card, because the server request identifies the
            // pick by its position in the pool.
            for (int i = 0; i < _recruitOptions.Count; i++)
            {
                var option = _recruitOptions[i];
                _recruitOptionsList.Add(CreateRecruitCard(option, i));
            }
        }

        /// <summary>
        /// Unlike roster cards this is a plain element, so only the Recruit button reacts to
        /// clicks.
        /// </summary>
        private VisualElement CreateRecruitCard(RecruitOption option, int index)
        {
            var card = new VisualElement();
            card.AddToClassList("recruit-card");

            // Header: icon + name
            var header = new VisualElement();
            header.AddToClassList("recruit-card-header");

            // A missing registry entry only removes the icon.
            var unitData = UnitDataRegistry.GetUnitData(option.UnitDataId);

            var iconWrap = new VisualElement();
            iconWrap.AddToClassList("recruit-card-icon-wrap");
            var icon = new VisualElement();
            icon.AddToClassList("recruit-card-icon");
            if (unitData?.icon != null)
                icon.style.backgroundImage = new StyleBackground(unitData.icon);
            iconWrap.Add(icon);
            // Recruits always pass a prestige count of 0, so their badge never shows a number.
            iconWrap.Add(BuildTierStarBadge((UnitTier)option.Tier, 0));
            header.Add(iconWrap);

            var nameLabel = new Label(option.DisplayName);
            nameLabel.AddToClassList("recruit-card-name");
            header.Add(nameLabel);

            card.Add(header);

            // Stats
            var stats = new VisualElement();
            stats.AddToClassList("recruit-card-stats");
            // HP is truncated to an int here as well, matching the roster stats tab.
            AddRecruitStat(stats, "HP", $"{(int)option.MaxHealth}");
            AddRecruitStat(stats, "STR", $"{option.Str}");
            AddRecruitStat(stats, "INT", $"{option.Intelligence}");
            AddRecruitStat(stats, "DEX", $"{option.Dex}");
            AddRecruitStat(stats, "DEF", $"{option.Def}");
            AddRecruitStat(stats, "RES", $"{option.Res}");
            AddRecruitStat(stats, "Range", $"{option.AttackRange}");
            AddRecruitStat(stats, "Move", $"{option.MovementPoints}");
            card.Add(stats);

            // The shared traits row gets an extra class for recruit-specific styling.
            var traitsRow = BuildTraitsRow(option.BloodTraitId, option.TemperTraitId);
            traitsRow.AddToClassList("recruit-traits-row");
            card.Add(traitsRow);

            // Abilities
            if (option.AbilityIds != null && option.AbilityIds.Count > 0)
            {
                var abilityNames = new List<string>();
                foreach (var aid in option.AbilityIds)
                {
                    var ad = AbilityDataRegistry.Get(aid);
                    // Falls back to the raw id when the ability is unknown or has no display name.
                    abilityNames.Add(ad != null && !string.IsNullOrEmpty(ad.displayName) ? ad.displayName : aid);
                }
                var abilitiesLabel = new Label("Abilities: " + string.Join(", ", abilityNames));
                abilitiesLabel.AddToClassList("recruit-abilities");
                card.Add(abilitiesLabel);
            }

            // Recruit button
            var recruitBtn = new Button();
            recruitBtn.text = "Recruit";
            recruitBtn.AddToClassList("action-button");
            recruitBtn.AddToClassList("primary-btn");
            recruitBtn.AddToClassList("recruit-btn");
            // The index is copied for the closure so each button sends its own option.
            int capturedIndex = index;
            recruitBtn.clicked += () => OnRecruitClicked(capturedIndex);
            card.Add(recruitBtn);

            return card;
        }

        // ── Traits row helpers ───────────────────────────────
        //
        // A unit carries two traits: one blood and one temper. Negative blood
        // traits get a distinct modifier class so the UI can flag them.

        private VisualElement BuildTraitsRow(string bloodTraitId, string temperTraitId)
        {
            // Wraps the shared label builder in a new row element for cards; the detail panel
            // reuses its existing row instead.
            var row = new VisualElement();
            row.AddToClassList("traits-row");
            PopulateTraitsInto(row, bloodTraitId, temperTraitId);
            return row;
        }

        // Adds the blood and temper trait labels to an existing row.
        private void PopulateTraitsInto(VisualElement row, string bloodTraitId, string temperTraitId)
        {
            // A null row is ignored, so callers may pass an element that was never found.
            if (row == null) return;

            // A failed lookup falls back to a "—" label and no negative styling.
            var blood = TraitDataRegistry.Get(bloodTraitId);
            var temper = TraitDataRegistry.Get(temperTraitId);

            var bloodLabel = new Label(blood?.DisplayName ?? "—");
            bloodLabel.AddToClassList("trait-label");
            bloodLabel.AddToClassList("trait-blood");
            // Only the blood label can get "trait-negative"; the temper label has no equivalent
            // class.
            bloodLabel.EnableInClassList("trait-negative", TraitClassifier.IsNegativeBlood(blood));
            string capturedBloodId = bloodTraitId;
            // The tooltip is passed as a function over the captured id, so its text is produced
            // only when the presenter calls it; without a presenter no tooltip is attached.
            _hoverTooltip?.Attach(bloodLabel,
                () => BuildTraitTooltipFor(capturedBloodId));
            row.Add(bloodLabel);

            var temperLabel = new Label(temper?.DisplayName ?? "—");
            temperLabel.AddToClassList("trait-label");
            temperLabel.AddToClassList("trait-temper");
            string capturedTemperId = temperTraitId;
            _hoverTooltip?.Attach(temperLabel,
                () => BuildTraitTooltipFor(capturedTemperId));
            row.Add(temperLabel);
        }

        // Returns a tooltip string for the given trait id, or empty when the
        // id is unset.
        private static string BuildTraitTooltipFor(string traitId)
        {
            // An unset id short-circuits before the registry lookup.
            if (string.IsNullOrEmpty(traitId)) return string.Empty;
            var data = TraitDataRegistry.Get(traitId);
            // Whatever the registry returns for the id is handed straight to the formatter.
            return TraitTooltipFormatter.BuildTraitTooltip(data);
        }

        /// <summary>
        /// Adds a label and value pair to the recruit card's stats block.
        /// </summary>
        private static void AddRecruitStat(VisualElement parent, string label, string value)
        {
            var row = new VisualElement();
            row.AddToClassList("recruit-stat-row");
            var l = new Label(label);
            l.AddToClassList("recruit-stat-label");
            var v = new Label(value);
            v.AddToClassList("recruit-stat-value");
            row.Add(l);
            row.Add(v);
            parent.Add(row);
        }

        /// <summary>
        /// Sends the pick with the current token, then clears the token so a second click cannot
        /// send it again; the next options event supplies a new one.
        /// </summary>
        private void OnRecruitClicked(int index)
        {
            // When there is no local player nothing is sent, but the token is still cleared and
            // the buttons still disabled.
            TacticsPlayer.LocalPlayer?.RequestRecruitFromRoll(index, _recruitToken);
            _recruitToken = null;

            // Disable all recruit buttons proactively — panel refreshes on success.
            _recruitOptionsList?.Query<Button>(className: "recruit-btn")
                .ForEach(b => b.SetEnabled(false));
        }

        // ── Tier star badge helpers ──────────────────────────────────────

        private static Sprite GetTierStarSprite(UnitTier tier)
        {
            // Loaded on the first badge build; Resources.Load returns null for any asset that is
            // not found.
            if (!_tierStarSpritesLoaded)
            {
                _tierStarSprites[0] = Resources.Load<Sprite>("UI/star-bronze");
                _tierStarSprites[1] = Resources.Load<Sprite>("UI/star-silver");
                _tierStarSprites[2] = Resources.Load<Sprite>("UI/star-gold");
                _tierStarSprites[3] = Resources.Load<Sprite>("UI/star-diamond");
                _tierStarSpritesLoaded = true;
            }
            // The tier's numeric value picks the slot, 0 bronze through 3 diamond; any value from
            // 4 upward returns null and falls back to the coloured badge.
            int idx = (byte)tier;
            return (idx >= 0 && idx < _tierStarSprites.Length) ? _tierStarSprites[idx] : null;
        }

        /// <summary>
        /// Badge for a card icon: a star sprite when one is available, otherwise a round patch in
        /// the tier colour, plus the prestige count when it is above 0.
        /// </summary>
        private static VisualElement BuildTierStarBadge(UnitTier tier, int prestigeCount)
        {
            var badge = new VisualElement();
            badge.AddToClassList("card-tier-badge");

            Sprite sprite = GetTierStarSprite(tier);
            if (sprite != null)
            {
                var star = new VisualElement();
                star.AddToClassList("card-tier-star");
                star.style.backgroundImage = new StyleBackground(sprite);
                badge.Add(star);
            }
            else
            {
                // Fallback: a round badge in the tier colour.
                badge.style.backgroundColor = UnitPower.TierColor(tier);
                // A radius of 20 on every corner gives the fallback badge its rounded shape.
                badge.style.borderTopLeftRadius = 20f;
                badge.style.borderTopRightRadius = 20f;
                badge.style.borderBottomLeftRadius = 20f;
                badge.style.borderBottomRightRadius = 20f;
            }

            // A count of 0, which every recruit card passes, adds no number.
            if (prestigeCount > 0)
            {
                var prestige = new Label(prestigeCount.ToString());
                prestige.AddToClassList("card-tier-prestige");
                badge.Add(prestige);
            }

            return badge;
        }
    }
}
