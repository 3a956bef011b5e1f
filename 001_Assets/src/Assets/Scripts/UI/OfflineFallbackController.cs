/*
 * Keeps a connection-failure panel hidden until the static ConnectionFailed event from
 * TacticsNetworkHUD arrives, then shows it with the event's message, and hides it again on
 * ConnectionSucceeded. OnEnable resolves the UIDocument, looks up the message label and two
 * buttons by element name, subscribes to both static events and starts hidden; OnDisable removes
 * those subscriptions. Play Offline starts a Mirror host through NetworkManager.singleton unless a
 * server or client is already running, and Retry hands control back through
 * TacticsNetworkHUD.RequestRetry. Showing and hiding work through the root element's inline
 * display style.
 */
using Mirror;
using TacticsGame.Network;
using UnityEngine;
using UnityEngine.UIElements;

namespace TacticsGame.UI
{
    /// <summary>
    /// Shows a "couldn't reach a game server" panel over the main menu when
    /// connecting to a game server fails.
    /// Player picks: Play Offline (starts Mirror host) or Retry (tries again).
    /// Listens for TacticsNetworkHUD's connection failure/success events to
    /// show/hide itself automatically.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class OfflineFallbackController : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Optional override. If null, the UIDocument on this same GameObject is used.")]
        [SerializeField] private UIDocument _uiDocument;

        private VisualElement _root;
        private Label _messageLabel;
        private Button _playOfflineButton;
        private Button _retryButton;

        private void OnEnable()
        {
            if (_uiDocument == null)
            {
                _uiDocument = GetComponent<UIDocument>();
            }

            if (_uiDocument == null)
            {
                Debug.LogError("[OfflineFallbackController] UIDocument reference missing");
                return;
            }

            BindUI();

            // These events are static, so OnDisable must remove these handlers, or a disabled or
            // destroyed controller would keep receiving them.
            TacticsNetworkHUD.ConnectionFailed += OnConnectionFailed;
            TacticsNetworkHUD.ConnectionSucceeded += OnConnectionSucceeded;

            HideRoot();
        }

        private void OnDisable()
        {
            TacticsNetworkHUD.ConnectionFailed -= OnConnectionFailed;
            TacticsNetworkHUD.ConnectionSucceeded -= OnConnectionSucceeded;

            if (_playOfflineButton != null)
            {
                _playOfflineButton.clicked -= OnPlayOfflineClicked;
            }

            if (_retryButton != null)
            {
                _retryButton.clicked -= OnRetryClicked;
            }
        }

        private void BindUI()
        {
            _root = _uiDocument.rootVisualElement;

            if (_root == null)
            {
                return;
            }

            // Any of these is null if the layout lacks the named element, and every later use
            // checks for that.
            _messageLabel = _root.Q<Label>("offline-message");
            _playOfflineButton = _root.Q<Button>("play-offline-button");
            _retryButton = _root.Q<Button>("retry-button");

            if (_playOfflineButton != null)
            {
                // Removing before adding leaves exactly one subscription per button when OnEnable
                // runs again and rebinds.
                _playOfflineButton.clicked -= OnPlayOfflineClicked;
                _playOfflineButton.clicked += OnPlayOfflineClicked;
            }

            if (_retryButton != null)
            {
                _retryButton.clicked -= OnRetryClicked;
                _retryButton.clicked += OnRetryClicked;
            }
        }

        private void OnConnectionFailed(string message)
        {
            if (_messageLabel != null)
            {
                // A null or empty message falls back to the default text.
                _messageLabel.text = string.IsNullOrEmpty(message)
                    ? "Couldn't reach a game server."
                    : message;
            }
            ShowRoot();
        }

        private void OnConnectionSucceeded()
        {
            HideRoot();
        }

        private void OnPlayOfflineClicked()
        {
            HideRoot();

            NetworkManager manager = NetworkManager.singleton;
            if (manager == null)
            {
                Debug.LogError("[OfflineFallbackController] NetworkManager.singleton missing");
                return;
            }

            // A running server or connected client means a session already exists, so no second
            // host is started.
            if (NetworkServer.active || NetworkClient.isConnected)
            {
                return;
            }

            manager.StartHost();
        }

        private void OnRetryClicked()
        {
            HideRoot();
            TacticsNetworkHUD.RequestRetry();
        }

        private void ShowRoot()
        {
            if (_root != null)
            {
                // This also clears a "hidden" class, which HideRoot never adds back; hiding relies
                // on the inline display style alone.
                _root.RemoveFromClassList("hidden");
            }

            if (_root != null && _root.style.display == DisplayStyle.None)
            {
                _root.style.display = DisplayStyle.Flex;
            }
        }

        private void HideRoot()
        {
            if (_root != null && _root.style.display != DisplayStyle.None)
            {
                _root.style.display = DisplayStyle.None;
            }
        }
    }
}
