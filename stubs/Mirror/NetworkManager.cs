// Stand-in for Mirror.NetworkManager (Mirror networking), written for this project's callers: a MonoBehaviour the host
// adds to a GameObject (with the authenticator and interest management beside it). It starts and stops the server
// and client of this one-process network, runs authentication through its authenticator, and spawns playerPrefab
// for each connection that its client asks for after authentication.
using System;
using UnityEngine;

namespace Mirror
{
    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }

    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The NetworkManager of the game (the first one that woke up).</summary>
        public static NetworkManager singleton { get; internal set; }

        /// <summary>Keep this object across scene loads (a later NetworkManager then destroys itself).</summary>
        public bool dontDestroyOnLoad = true;

        /// <summary>Address StartClient connects to.</summary>
        public string networkAddress = "localhost";

        public int maxConnections = 100;

        /// <summary>Authenticates connections; without one every connection is accepted at once.
        /// When unset, a NetworkAuthenticator on this GameObject is used.</summary>
        public NetworkAuthenticator authenticator;

        /// <summary>Spawned for each client that asks for a player (OnServerAddPlayer). Needs a NetworkIdentity.</summary>
        public GameObject playerPrefab;

        /// <summary>After authentication the client asks for its player at once (OnClientConnect).</summary>
        public bool autoCreatePlayer = true;

        public NetworkManagerMode mode { get; private set; } = NetworkManagerMode.Offline;

        private bool _serverRunning;
        private bool _clientRunning;
        private bool _stoppingClient;
        private NetworkAuthenticator _serverAuthenticator;
        private NetworkAuthenticator _clientAuthenticator;

        // ---------------- life cycle ----------------

        public virtual void Awake()
        {
            if (singleton != null && !ReferenceEquals(singleton, this))
            {
                if (singleton.dontDestroyOnLoad)
                {
                    Debug.LogWarning($"[Mirror] A NetworkManager ({singleton.name}) already exists and is kept across scenes; destroying the new one on {name}.");
                    Destroy(gameObject);
                    return;
                }
            }
            singleton = this;
            if (dontDestroyOnLoad)
            {
                if (transform.parent != null) transform.SetParent(null);
                DontDestroyOnLoad(gameObject);
            }
        }

        public virtual void OnDestroy()
        {
            if (!ReferenceEquals(singleton, this)) return;
            if (NetworkServer.active || NetworkClient.active) StopHost();
            singleton = null;
        }

        private NetworkAuthenticator ResolveAuthenticator()
        {
            if (authenticator == null) authenticator = GetComponent<NetworkAuthenticator>();
            return authenticator;
        }

        // ---------------- start ----------------

        /// <summary>Runs the server and the host's own client in this process; the client then authenticates and gets its player.</summary>
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("[Mirror] StartHost: the server or client is already running.");
                return;
            }
            mode = NetworkManagerMode.Host;
            SetupServer();
            if (!NetworkServer.active) return;
            OnStartServer();
            NetworkServer.SpawnObjects();

            SetupClient();
            NetworkClient.ConnectHost();
            if (_clientAuthenticator != null) _clientAuthenticator.OnStartClient();
            OnStartClient();
            OnStartHost();
            NetworkClient.FinishConnectHost();
        }

        /// <summary>Connects to <see cref="networkAddress"/>. No server is reachable from this process: at the next frame the
        /// client is told it disconnected (NetworkClient.OnDisconnectedEvent, OnClientDisconnect) and stops.</summary>
        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("[Mirror] StartClient: the client is already running.");
                return;
            }
            mode = NetworkManagerMode.ClientOnly;
            SetupClient();
            if (_clientAuthenticator != null) _clientAuthenticator.OnStartClient();
            OnStartClient();
            NetworkClient.Connect(string.IsNullOrEmpty(networkAddress) ? "localhost" : networkAddress);
        }

        private void SetupServer()
        {
            var interest = GetComponent<InterestManagementBase>();
            if (interest != null) NetworkServer.aoi = interest;
            NetworkServer.Listen(maxConnections);
            _serverRunning = true;
            NetworkServer.ManagerConnected = OnServerConnectInternal;
            NetworkServer.ManagerDisconnected = OnServerDisconnectInternal;
            NetworkServer.ManagerReady = conn => OnServerReady(conn);
            NetworkServer.ManagerAddPlayer = OnServerAddPlayerInternal;
            _serverAuthenticator = ResolveAuthenticator();
            if (_serverAuthenticator != null)
            {
                _serverAuthenticator.OnServerAuthenticated += OnServerAuthenticated;
                _serverAuthenticator.OnStartServer();
            }
        }

        private void SetupClient()
        {
            _clientRunning = true;
            NetworkClient.ManagerConnected = OnClientConnectInternal;
            NetworkClient.ManagerDisconnected = OnClientDisconnectInternal;
            _clientAuthenticator = ResolveAuthenticator();
            if (_clientAuthenticator != null) _clientAuthenticator.OnClientAuthenticated += OnClientAuthenticated;
        }

        // ---------------- stop ----------------

        /// <summary>Stops the client, then the server.</summary>
        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        /// <summary>Stops the server: connections close, spawned objects are destroyed (scene objects are only unspawned).</summary>
        public void StopServer()
        {
            if (!_serverRunning) return;
            _serverRunning = false;
            if (_serverAuthenticator != null)
            {
                try { _serverAuthenticator.OnStopServer(); } catch (Exception e) { Debug.LogException(e); }
                _serverAuthenticator.OnServerAuthenticated -= OnServerAuthenticated;
                _serverAuthenticator = null;
            }
            try { OnStopServer(); } catch (Exception e) { Debug.LogException(e); }
            NetworkServer.Shutdown();
            mode = _clientRunning ? NetworkManagerMode.ClientOnly : NetworkManagerMode.Offline;
        }

        /// <summary>Stops the client (for the host: its client only; the server keeps running).</summary>
        public void StopClient()
        {
            if (!_clientRunning) return;
            _stoppingClient = true;
            try
            {
                NetworkClient.Disconnect();   // OnClientDisconnectInternal finishes the stop
                FinishStopClient();
            }
            finally { _stoppingClient = false; }
        }

        private void FinishStopClient()
        {
            if (!_clientRunning) return;
            _clientRunning = false;
            if (_clientAuthenticator != null)
            {
                try { _clientAuthenticator.OnStopClient(); } catch (Exception e) { Debug.LogException(e); }
                _clientAuthenticator.OnClientAuthenticated -= OnClientAuthenticated;
                _clientAuthenticator = null;
            }
            try { OnStopClient(); } catch (Exception e) { Debug.LogException(e); }
            NetworkClient.Shutdown();
            mode = _serverRunning ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
        }

        // ---------------- server side ----------------

        private void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            if (_serverAuthenticator != null) _serverAuthenticator.OnServerAuthenticate(conn);
            else OnServerAuthenticated(conn);
        }

        private void OnServerAuthenticated(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            OnServerConnect(conn);
        }

        private void OnServerDisconnectInternal(NetworkConnectionToClient conn)
        {
            OnServerDisconnect(conn);
        }

        private void OnServerAddPlayerInternal(NetworkConnectionToClient conn)
        {
            if (autoCreatePlayer && playerPrefab == null)
            {
                Debug.LogError("[Mirror] The NetworkManager has no playerPrefab; cannot add a player.");
                return;
            }
            if (playerPrefab != null && playerPrefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError($"[Mirror] The playerPrefab {playerPrefab.name} has no NetworkIdentity.");
                return;
            }
            if (conn.identity != null)
            {
                Debug.LogError($"[Mirror] {conn} already has a player object.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        /// <summary>A client connected and authenticated.</summary>
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }

        /// <summary>A client's connection closed: by default its player and owned objects are destroyed.</summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        /// <summary>A client said it is ready.</summary>
        public virtual void OnServerReady(NetworkConnectionToClient conn)
        {
            NetworkServer.SetClientReady(conn);
        }

        /// <summary>A client asked for its player: instantiates playerPrefab and makes it the connection's player.</summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            var player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartHost() { }
        public virtual void OnStopHost() { }

        // ---------------- client side ----------------

        private void OnClientConnectInternal()
        {
            if (_clientAuthenticator != null) _clientAuthenticator.OnClientAuthenticate();
            else OnClientAuthenticated();
        }

        private void OnClientAuthenticated()
        {
            if (NetworkClient.connection != null) NetworkClient.connection.isAuthenticated = true;
            OnClientConnect();
        }

        private void OnClientDisconnectInternal()
        {
            try { OnClientDisconnect(); } catch (Exception e) { Debug.LogException(e); }
            if (_stoppingClient) { FinishStopClient(); return; }
            // The client lost its connection. For the host this is its own client: the whole host stops.
            if (mode == NetworkManagerMode.Host) StopHost();
            else FinishStopClient();
        }

        /// <summary>The client connected and authenticated: by default it says it is ready and asks for its player.</summary>
        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (autoCreatePlayer) NetworkClient.AddPlayer();
        }

        /// <summary>The client's connection closed (or could not be made).</summary>
        public virtual void OnClientDisconnect() { }

        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
    }
}
