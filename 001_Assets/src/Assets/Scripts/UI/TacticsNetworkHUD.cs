/*
 * Drives a connect screen built in a UIDocument. Connect checks and stores the username,
 * subscribes to the client's connected and disconnected events and starts a client through the
 * network manager. An attempt's outcome reaches OnClientConnected or OnClientDisconnected either
 * from those events or from Update polling the client state, and each handler raises one static
 * event for other panels. The _connecting flag guards both handlers, so an attempt is resolved at
 * most once. _wasConnected lets Update notice connections started elsewhere and later drops, while
 * UpdateVisibility hides the whole root once a session runs.
 */
using System;
using Mirror;
using TacticsGame.Network.Identity;
using UnityEngine;
using UnityEngine.UIElements;

namespace TacticsGame.UI
{
    /// <summary>
    /// The connect screen: a username field and a Connect button.
    /// Connect saves the username (sent at login) and starts the client.
    /// Raises ConnectionFailed/ConnectionSucceeded (the offline fallback panel listens).
    /// Hides itself while a client or host runs.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class TacticsNetworkHUD : MonoBehaviour
    {
        /// <summary>Raised when a connection attempt could not reach a game server (the message says why).</summary>
        public static event Action<string> ConnectionFailed;

        /// <summary>Raised when the client has connected to a game server (or started as host).</summary>
        public static event Action ConnectionSucceeded;

        [Header("UI References")]
        [Tooltip("Optional override. If null, the UIDocument on this same GameObject is used.")]
        [SerializeField] private UIDocument _uiDocument;

        /// <summary>
        /// Used by RequestRetry. It is set in OnEnable and cleared only by the component it points
        /// at, so the most recently enabled HUD receives retries.
        /// </summary>
        private static TacticsNetworkHUD _instance;

        private VisualElement _root;
        private TextField _usernameField;
        private Button _connectButton;
        private Label _statusLabel;
        /// <summary>
        /// True from StartClient until one outcome handler runs. While it is true, UpdateVisibility
        /// keeps the screen shown even though NetworkClient.active is already true.
        /// </summary>
        private bool _connecting;
        /// <summary>
        /// Marks a connection already seen. Update then raises ConnectionSucceeded only once for a
        /// connection it did not start, and reports a later drop only once.
        /// </summary>
        private bool _wasConnected;

        /// <summary>Tries the last connection again (the offline panel's Retry).</summary>
        public static void RequestRetry()
        {
            if (_instance == null)
            {
                Debug.LogWarning("[TacticsNetworkHUD] RequestRetry: no connect screen in the scene");
                return;
            }
            // Connect ignores the call while an attempt or session is running, so repeated Retry
            // presses start nothing extra.
            _instance.Connect();
        }

        private void OnEnable()
        {
            _instance = this;
            if (_uiDocument == null)
            {
                _uiDocument = GetComponent<UIDocument>();
            }

            BindUI();
            // Removing before adding keeps a single subscription when OnEnable runs again.
            TacticsAuthenticator.LoginRejected -= OnLoginRejected;
            TacticsAuthenticator.LoginRejected += OnLoginRejected;
            UpdateVisibility();
        }

        private void OnDisable()
        {
            if (_connectButton != null)
            {
                _connectButton.clicked -= Connect;
            }
            // The client events are subscribed only in Connect, but removing a handler that was
            // never added has no effect, so they are cleared unconditionally.
            NetworkClient.OnConnectedEvent -= OnClientConnected;
            NetworkClient.OnDisconnectedEvent -= OnClientDisconnected;
            TacticsAuthenticator.LoginRejected -= OnLoginRejected;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void BindUI()
        {
            _root = _uiDocument != null ? _uiDocument.rootVisualElement : null;
            if (_root == null)
            {
                // With no root, the element fields stay null; every later use checks for null, so
                // the screen simply does nothing.
                Debug.LogError("[TacticsNetworkHUD] UIDocument or its root is missing");
                return;
            }

            _usernameField = _root.Q<TextField>("username-field");
            _connectButton = _root.Q<Button>("connect-button");
            _statusLabel = _root.Q<Label>("connect-status");

            if (_connectButton != null)
            {
                _connectButton.clicked -= Connect;
                _connectButton.clicked += Connect;
            }

            // The saved name fills the field only when it is empty, so text already in the field
            // is kept.
            if (_usernameField != null && string.IsNullOrEmpty(_usernameField.value)
                && ClientLoginFile.TryGet(out var savedUsername))
            {
                _usernameField.value = savedUsername;
            }
            SetStatus(string.Empty);
        }

        /// <summary>Saves the username and starts the client.</summary>
        public void Connect()
        {
            if (_connecting || NetworkClient.active || NetworkServer.active)
            {
                return;
            }

            // Trimmed field text wins. A missing or blank field falls back to the saved name; for
            // example, "   " trims to empty and uses the saved one.
            string username = _usernameField != null ? _usernameField.value?.Trim() : null;
            if (string.IsNullOrEmpty(username) && ClientLoginFile.TryGet(out var saved))
            {
                username = saved;
            }
            if (string.IsNullOrEmpty(username))
            {
                SetStatus("Enter a username: 1-32 letters, digits, '_' or '-'.");
                return;
            }

            // Saved before the attempt, so the name persists whether or not the connection
            // succeeds.
            ClientLoginFile.Save(username);

            _connecting = true;
            _wasConnected = false;
            // Remove-then-add keeps retries from stacking duplicate handlers. OnClientDisconnected
            // removes both handlers again after a failure.
            NetworkClient.OnConnectedEvent -= OnClientConnected;
            NetworkClient.OnConnectedEvent += OnClientConnected;
            NetworkClient.OnDisconnectedEvent -= OnClientDisconnected;
            NetworkClient.OnDisconnectedEvent += OnClientDisconnected;
            SetStatus($"Connecting as {username}...");
            Debug.Log($"[TacticsNetworkHUD] connecting as '{username}'");
            NetworkManager.singleton.StartClient();
        }

        private void Update()
        {
            // Outcome of an attempt whose events were not raised.
            if (_connecting)
            {
                // Polling resolves the attempt directly. Because of the _connecting guard, an
                // event and a poll in the same attempt count only once.
                if (NetworkClient.isConnected)
                {
                    OnClientConnected();
                }
                else if (!NetworkClient.active)
                {
                    OnClientDisconnected();
                }
            }
            else if (NetworkClient.isConnected && !_wasConnected)
            {
                // Started elsewhere (e.g. Play Offline as host).
                _wasConnected = true;
                ConnectionSucceeded?.Invoke();
            }
            else if (_wasConnected && !NetworkClient.active)
            {
                _wasConnected = false;
                // A drop after a successful connection only changes the status text;
                // ConnectionFailed is raised only for attempts that never connected.
                SetStatus("Disconnected from the server.");
            }
            UpdateVisibility();
        }

        private void OnClientConnected()
        {
            if (!_connecting)
            {
                return;
            }
            _connecting = false;
            _wasConnected = true;
            SetStatus(string.Empty);
            Debug.Log("[TacticsNetworkHUD] connected");
            ConnectionSucceeded?.Invoke();
            UpdateVisibility();
        }

        private void OnClientDisconnected()
        {
            if (!_connecting)
            {
                return;
            }
            _connecting = false;
            NetworkClient.OnConnectedEvent -= OnClientConnected;
            NetworkClient.OnDisconnectedEvent -= OnClientDisconnected;

            string message = $"Couldn't reach a game server at {NetworkManager.singleton.networkAddress}.";
            SetStatus(message);
            Debug.LogWarning($"[TacticsNetworkHUD] {message}");
            ConnectionFailed?.Invoke(message);
            UpdateVisibility();
        }

        private void OnLoginRejected(byte code, string message)
        {
            // Clearing this keeps the disconnect that follows a refused login from replacing this
            // message with "Disconnected from the server."
            _wasConnected = false;
            SetStatus($"Login refused: {message} (code {code}).");
        }

        private void SetStatus(string text)
        {
            if (_statusLabel != null)
            {
                _statusLabel.text = text;
            }
        }

        private void UpdateVisibility()
        {
            if (_root == null)
            {
                return;
            }
            // Host mode has the server active, so the screen is hidden. A client mid-attempt is
            // active but _connecting, so the screen stays shown with its "Connecting as…" status.
            bool running = NetworkServer.active || (NetworkClient.active && !_connecting);
            var display = running ? DisplayStyle.None : DisplayStyle.Flex;
            // Update calls this every frame, so the style is written only when it changes.
            if (_root.style.display != display)
            {
                _root.style.display = display;
            }
        }
    }
}
