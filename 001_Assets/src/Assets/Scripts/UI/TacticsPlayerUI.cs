/*
 * Builds one UI Toolkit row for a single player, with a turn dot, name, status and unit-count
 * labels, and a turn badge, and keeps its look in step with game state by adding and removing USS
 * classes. The constructor builds the element tree first, then fills in the name and, for the
 * local player, adds the local-player class. Callers must attach Root to a parent themselves.
 * After that they drive the row through the Update methods, and Remove detaches it again.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TacticsGame.UI
{
    /// <summary>
    /// Per-player row: name, local marker, alive/total unit count, turn state.
    /// </summary>
    public class TacticsPlayerUI
    {
        VisualElement _root;
        Label         _playerNameLabel;
        Label         _statusLabel;
        Label         _unitsLabel;
        VisualElement _turnIndicator;
        Label         _turnBadge;

        public VisualElement Root        => _root;
        public int           PlayerNumber { get; private set; }
        public bool          IsLocalPlayer { get; private set; }

        public TacticsPlayerUI(int playerNumber, bool isLocalPlayer)
        {
            PlayerNumber  = playerNumber;
            IsLocalPlayer = isLocalPlayer;

            CreateUI();
            // UpdatePlayerNumber writes to the name label, so it only works after CreateUI has
            // created that label.
            UpdatePlayerNumber(playerNumber);

            if (isLocalPlayer)
                SetAsLocalPlayer();
        }

        void CreateUI()
        {
            _root = new VisualElement { name = "player-row" };
            _root.AddToClassList("player-row");

            _turnIndicator = new VisualElement { name = "turn-indicator-dot" };
            _turnIndicator.AddToClassList("turn-indicator-dot");
            _root.Add(_turnIndicator);

            var body = new VisualElement();
            body.AddToClassList("player-info");

            _playerNameLabel = new Label { name = "player-name" };
            _playerNameLabel.AddToClassList("player-name");
            body.Add(_playerNameLabel);

            _statusLabel = new Label { name = "player-status" };
            _statusLabel.AddToClassList("player-status");
            body.Add(_statusLabel);

            _unitsLabel = new Label { name = "player-units" };
            _unitsLabel.AddToClassList("player-units");
            // The unit label stays hidden until UpdateUnitCount gets a positive total.
            _unitsLabel.AddToClassList("hidden");
            body.Add(_unitsLabel);

            _root.Add(body);

            _turnBadge = new Label("YOUR TURN");
            _turnBadge.AddToClassList("turn-badge");
            _turnBadge.AddToClassList("hidden");
            _root.Add(_turnBadge);
        }

        public void SetAsLocalPlayer()
        {
            _root.AddToClassList("local-player");
        }

        public void UpdatePlayerNumber(int playerNumber)
        {
            PlayerNumber       = playerNumber;
            _playerNameLabel.text = $"Player {playerNumber}";
        }

        public void UpdateTurnState(bool isTheirTurn)
        {
            _statusLabel.text = isTheirTurn ? "Their Turn" : "Waiting";

            // Both classes are cleared first so that repeated calls do not stack them and a false
            // call turns the highlight off.
            _root.RemoveFromClassList("active-turn");
            _turnIndicator.RemoveFromClassList("active");

            if (isTheirTurn)
            {
                _root.AddToClassList("active-turn");
                _turnIndicator.AddToClassList("active");
            }

            if (IsLocalPlayer)
            {
                // The local row replaces the generic text, and only the local row ever shows the
                // turn badge.
                _statusLabel.text = isTheirTurn ? "Your Turn!" : "Waiting";
                if (isTheirTurn)
                    _turnBadge.RemoveFromClassList("hidden");
                else
                    _turnBadge.AddToClassList("hidden");
            }
        }

        public void UpdateUnitCount(int alive, int total)
        {
            // A total of zero or less hides the label and leaves its old text and classes as they
            // were.
            if (total <= 0)
            {
                _unitsLabel.AddToClassList("hidden");
                return;
            }

            _unitsLabel.RemoveFromClassList("hidden");
            _unitsLabel.text = $"Units {alive}/{total}";

            _unitsLabel.RemoveFromClassList("units-low");
            _unitsLabel.RemoveFromClassList("units-out");
            // Integer maths with no division: 0/4 gets units-out, 2/4 gets units-low because 4 <=
            // 4, and 3/4 gets neither because 6 > 4.
            if (alive == 0)
                _unitsLabel.AddToClassList("units-out");
            else if (alive * 2 <= total)
                _unitsLabel.AddToClassList("units-low");
        }

        public void UpdateConnectionStatus(bool connected)
        {
            // On reconnect only the class is removed, so the status still reads "Disconnected"
            // until UpdateTurnState rewrites it.
            _root.RemoveFromClassList("disconnected");

            if (!connected)
            {
                _root.AddToClassList("disconnected");
                _statusLabel.text = "Disconnected";
            }
        }

        public void Remove()
        {
            // The row only leaves its parent and its fields are kept, so Root can be added again
            // later.
            _root.RemoveFromHierarchy();
        }
    }
}
