// Stand-in for Mirror.NetworkServer (Mirror networking), written for this project's callers: the server side of this
// one-process network — connections, message handlers, spawned objects, players, observers (interest management).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        private struct Handler
        {
            public Action<NetworkConnectionToClient, NetworkReader> Invoke;
            public bool RequireAuthentication;
        }

        private static readonly Dictionary<Type, Handler> Handlers = new Dictionary<Type, Handler>();
        private static uint _nextNetId = 1;

        /// <summary>True while the server runs (StartHost).</summary>
        public static bool active { get; private set; }

        /// <summary>The host's own client connection (connectionId 0) while it is connected; null otherwise.</summary>
        public static NetworkConnectionToClient localConnection { get; private set; }

        /// <summary>Connected clients by connectionId.</summary>
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        /// <summary>Spawned objects by netId.</summary>
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>The interest management in use (found on the NetworkManager's object, or anywhere in the scene, when the server starts).</summary>
        public static InterestManagementBase aoi;

        /// <summary>Raised when a client connects (before authentication).</summary>
        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        /// <summary>Raised when a client's connection closes, before its player object is destroyed.</summary>
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        // The NetworkManager's part (set while it runs the server).
        internal static Action<NetworkConnectionToClient> ManagerConnected;
        internal static Action<NetworkConnectionToClient> ManagerDisconnected;
        internal static Action<NetworkConnectionToClient> ManagerReady;
        internal static Action<NetworkConnectionToClient> ManagerAddPlayer;

        // ---------------- start / stop ----------------

        /// <summary>Starts the server.</summary>
        public static void Listen(int maxConnections)
        {
            LocalTransport.EnsureHooked();
            if (active) return;
            active = true;
            if (aoi == null) aoi = UnityEngine.Object.FindFirstObjectByType<InterestManagementBase>();
            RegisterHandler<ReadyMessage>(OnReadyMessage);
            RegisterHandler<AddPlayerMessage>(OnAddPlayerMessage);
        }

        /// <summary>Stops the server: every connection closes, every spawned object is unspawned
        /// (objects spawned at run time are destroyed, scene objects stay).</summary>
        public static void Shutdown()
        {
            if (!active) return;
            foreach (var conn in connections.Values.ToArray()) DisconnectConnection(conn);
            foreach (var identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                bool destroy = !identity._sceneObject;
                Unspawn(identity);
                if (destroy) UnityEngine.Object.Destroy(identity.gameObject);
            }
            spawned.Clear();
            connections.Clear();
            Handlers.Clear();
            localConnection = null;
            active = false;
            aoi = null;
            ManagerConnected = ManagerDisconnected = ManagerReady = ManagerAddPlayer = null;
            LocalTransport.ResetIfIdle();
        }

        // ---------------- connections ----------------

        /// <summary>Takes in a client connection: OnConnectedEvent, then authentication through the NetworkManager.
        /// (The host's own client is added by the NetworkManager; a connection created with
        /// <c>new NetworkConnectionToClient(id)</c> stands for a remote client with no process behind it.)</summary>
        public static bool AddConnection(NetworkConnectionToClient conn)
        {
            if (!active || conn == null || connections.ContainsKey(conn.connectionId)) return false;
            conn._connected = true;
            connections[conn.connectionId] = conn;
            Raise(OnConnectedEvent, conn, nameof(OnConnectedEvent));
            if (ManagerConnected != null) ManagerConnected(conn);
            else conn.isAuthenticated = true;
            return true;
        }

        internal static NetworkConnectionToClient ConnectLocalClient()
        {
            var conn = new NetworkConnectionToClient(0, "localhost");
            localConnection = conn;
            AddConnection(conn);
            return conn;
        }

        /// <summary>Closes a connection on the server side: it leaves <see cref="connections"/>, OnDisconnectedEvent is
        /// raised, then the NetworkManager's OnServerDisconnect (by default its player and owned objects are destroyed).</summary>
        internal static void DisconnectConnection(NetworkConnectionToClient conn, bool clientInitiated = false)
        {
            if (conn == null || !conn._connected) return;
            conn._connected = false;
            conn.isReady = false;
            connections.Remove(conn.connectionId);
            bool wasLocal = ReferenceEquals(conn, localConnection);
            if (wasLocal)
            {
                localConnection = null;
                if (clientInitiated) LocalTransport.ClientClosedConnection(conn);
                else LocalTransport.ServerClosedLocalConnection(NetworkClient.Session);
            }
            foreach (var identity in conn.observing.ToArray()) identity.observers.Remove(conn.connectionId);
            conn.observing.Clear();

            Raise(OnDisconnectedEvent, conn, nameof(OnDisconnectedEvent));
            if (ManagerDisconnected != null) ManagerDisconnected(conn);
            else DestroyPlayerForConnection(conn);
        }

        private static void Raise(Action<NetworkConnectionToClient> evt, NetworkConnectionToClient conn, string what)
        {
            if (evt == null) return;
            foreach (Action<NetworkConnectionToClient> h in evt.GetInvocationList())
            {
                try { h(conn); }
                catch (Exception e) { Debug.LogError($"[Mirror] exception in NetworkServer.{what} handler"); Debug.LogException(e); }
            }
        }

        // ---------------- messages ----------------

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            Handlers[typeof(T)] = new Handler
            {
                Invoke = (conn, reader) => handler(conn, reader.Read<T>()),
                RequireAuthentication = requireAuthentication,
            };
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Remove(typeof(T));

        internal static void HandleMessage(NetworkConnectionToClient conn, Type type, byte[] payload)
        {
            if (!Handlers.TryGetValue(type, out var handler))
            {
                Debug.LogWarning($"[Mirror] server: no handler for {type.Name} from {conn}; message dropped.");
                return;
            }
            if (handler.RequireAuthentication && !conn.isAuthenticated)
            {
                Debug.LogWarning($"[Mirror] server: {conn} sent {type.Name}, which requires authentication, before authenticating; disconnecting it.");
                conn.Disconnect();
                return;
            }
            try { handler.Invoke(conn, new NetworkReader(payload)); }
            catch (Exception e)
            {
                Debug.LogError($"[Mirror] server: exception handling {type.Name} from {conn}");
                Debug.LogException(e);
            }
        }

        private static void OnReadyMessage(NetworkConnectionToClient conn, ReadyMessage _)
        {
            if (ManagerReady != null) ManagerReady(conn);
            else SetClientReady(conn);
        }

        private static void OnAddPlayerMessage(NetworkConnectionToClient conn, AddPlayerMessage _)
        {
            if (ManagerAddPlayer != null) ManagerAddPlayer(conn);
            else Debug.LogWarning($"[Mirror] server: {conn} asked for a player, but no NetworkManager is running the server.");
        }

        // ---------------- ready / players ----------------

        /// <summary>Marks the connection ready: from now on it observes the spawned objects its interest management allows
        /// (for the host's own client: the host client gets every spawned object, with OnStartClient etc.).</summary>
        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            if (conn == null || !conn._connected) return;
            conn.isReady = true;
            foreach (var identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                if (aoi == null || ReferenceEquals(identity.connectionToClient, conn) || aoi.OnCheckObserver(identity, conn))
                    AddObserver(identity, conn);
                if (ReferenceEquals(conn, localConnection)) UpdateHostVisibility(identity);
            }
            if (ReferenceEquals(conn, localConnection))
                foreach (var identity in spawned.Values.ToArray())
                    if (identity != null && !identity._clientStarted) StartOnHostClient(identity);
        }

        /// <summary>Makes <paramref name="player"/> the connection's player object and spawns it owned by the connection.</summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var identity = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError($"[Mirror] AddPlayerForConnection: {(player != null ? player.name : "null")} has no NetworkIdentity.");
                return false;
            }
            if (conn == null || !conn._connected)
            {
                Debug.LogWarning("[Mirror] AddPlayerForConnection: the connection is closed.");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.LogWarning($"[Mirror] AddPlayerForConnection: {conn} already has a player object ({conn.identity.SafeName}).");
                return false;
            }
            conn.identity = identity;
            if (ReferenceEquals(conn, localConnection))
            {
                NetworkClient.localPlayer = identity;
                if (NetworkClient.connection != null) NetworkClient.connection.identity = identity;
            }
            if (!conn.isReady) SetClientReady(conn);
            Spawn(player, conn);
            return true;
        }

        /// <summary>Destroys the connection's player object and every object it owns.</summary>
        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn == null) return;
            foreach (var owned in conn.owned.ToArray())
                if (owned != null && owned.netId != 0) Destroy(owned.gameObject);
            conn.owned.Clear();
            if (conn.identity != null && conn.identity.netId != 0) Destroy(conn.identity.gameObject);
            conn.identity = null;
        }

        // ---------------- spawning ----------------

        /// <summary>Spawns the scene's objects that have a NetworkIdentity (called when the server starts).</summary>
        public static void SpawnObjects()
        {
            if (!active) return;
            foreach (var identity in UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.InstanceID))
            {
                if (identity == null || identity.netId != 0) continue;
                // Children under another NetworkIdentity are spawned as objects of their own too, as in Mirror.
                identity._sceneObject = true;
                Spawn(identity.gameObject);
            }
        }

        /// <summary>Spawns an object: gives it a netId, puts it in <see cref="spawned"/> and (host) NetworkClient.spawned, calls
        /// OnStartServer, then on the host client OnStartClient, OnStartAuthority (owner is the host's client) and
        /// OnStartLocalPlayer (its player object).</summary>
        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"[Mirror] Spawn {(obj != null ? obj.name : "null")}: the server is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (obj == null) { Debug.LogError("[Mirror] Spawn: the object is null."); return; }
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError($"[Mirror] Spawn {obj.name}: it has no NetworkIdentity.");
                return;
            }
            if (identity.netId != 0)
            {
                Debug.LogWarning($"[Mirror] Spawn {obj.name}: already spawned (netId {identity.netId}).");
                return;
            }
            if (!obj.activeInHierarchy)
            {
                Debug.LogWarning($"[Mirror] Spawn {obj.name}: the object is inactive (or a prefab asset); spawn an active instance.");
                return;
            }

            identity.InitializeNetworkBehaviours();
            identity.netId = _nextNetId++;
            spawned[identity.netId] = identity;
            if (ownerConnection != null)
            {
                identity.connectionToClient = ownerConnection;
                ownerConnection.owned.Add(identity);
            }

            identity.isServer = true;
            identity._serverStarted = true;
            identity.CallOnBehaviours(nb => nb.OnStartServer(), nameof(NetworkBehaviour.OnStartServer));
            if (identity == null || identity.netId == 0) return;   // unspawned by its own OnStartServer
            aoi?.OnSpawned(identity);
            RebuildObservers(identity, true);

            if (localConnection != null && localConnection.isReady && NetworkClient.active)
                StartOnHostClient(identity);
        }

        /// <summary>The host client gets the object: OnStartClient, OnStartAuthority, OnStartLocalPlayer.</summary>
        internal static void StartOnHostClient(NetworkIdentity identity)
        {
            if (identity == null || identity.netId == 0 || identity._clientStarted) return;
            identity._clientStarted = true;
            identity.isClient = true;
            NetworkClient.spawned[identity.netId] = identity;
            UpdateHostVisibility(identity);
            identity.CallOnBehaviours(nb => nb.OnStartClient(), nameof(NetworkBehaviour.OnStartClient));
            UpdateHostAuthority(identity);
            if (identity.netId != 0 && identity.isLocalPlayer && !identity._localPlayerStarted)
            {
                identity._localPlayerStarted = true;
                identity.CallOnBehaviours(nb => nb.OnStartLocalPlayer(), nameof(NetworkBehaviour.OnStartLocalPlayer));
            }
        }

        /// <summary>Host client: OnStartAuthority/OnStopAuthority when ownership by the host's own client changes.</summary>
        internal static void UpdateHostAuthority(NetworkIdentity identity)
        {
            if (identity == null || !identity._clientStarted) return;
            bool owned = localConnection != null && ReferenceEquals(identity.connectionToClient, localConnection);
            if (owned && !identity._authorityStarted)
            {
                identity._authorityStarted = true;
                identity.isOwned = true;
                identity.CallOnBehaviours(nb => nb.OnStartAuthority(), nameof(NetworkBehaviour.OnStartAuthority));
            }
            else if (!owned && identity._authorityStarted)
            {
                identity._authorityStarted = false;
                identity.isOwned = false;
                identity.CallOnBehaviours(nb => nb.OnStopAuthority(), nameof(NetworkBehaviour.OnStopAuthority));
            }
        }

        /// <summary>The host client lets go of the object: OnStopLocalPlayer, OnStopAuthority, OnStopClient.</summary>
        internal static void StopOnHostClient(NetworkIdentity identity)
        {
            if (identity == null || !identity._clientStarted) return;
            identity._clientStarted = false;
            if (identity._localPlayerStarted)
            {
                identity._localPlayerStarted = false;
                identity.CallOnBehaviours(nb => nb.OnStopLocalPlayer(), nameof(NetworkBehaviour.OnStopLocalPlayer));
            }
            if (identity._authorityStarted)
            {
                identity._authorityStarted = false;
                identity.CallOnBehaviours(nb => nb.OnStopAuthority(), nameof(NetworkBehaviour.OnStopAuthority));
            }
            identity.CallOnBehaviours(nb => nb.OnStopClient(), nameof(NetworkBehaviour.OnStopClient));
            identity.isOwned = false;
            identity.isClient = false;
            if (NetworkClient.spawned.TryGetValue(identity.netId, out var current) && ReferenceEquals(current, identity))
                NetworkClient.spawned.Remove(identity.netId);
            if (NetworkClient.localPlayer is NetworkIdentity lp && ReferenceEquals(lp, identity))
            {
                NetworkClient.localPlayer = null;
                if (NetworkClient.connection != null) NetworkClient.connection.identity = null;
            }
        }

        private static void Unspawn(NetworkIdentity identity)
        {
            uint netId = identity.netId;
            StopOnHostClient(identity);
            if (identity._serverStarted)
            {
                identity._serverStarted = false;
                identity.CallOnBehaviours(nb => nb.OnStopServer(), nameof(NetworkBehaviour.OnStopServer));
            }
            if (spawned.TryGetValue(netId, out var current) && ReferenceEquals(current, identity)) spawned.Remove(netId);
            aoi?.OnDestroyed(identity);
            HostVisibility.Forget(identity);
            identity._hostVisible = true;
            foreach (var conn in identity.observers.Values.ToArray()) conn.observing.Remove(identity);
            identity.observers.Clear();
            var owner = identity.connectionToClient;
            if (owner != null)
            {
                owner.owned.Remove(identity);
                if (owner.identity is NetworkIdentity p && ReferenceEquals(p, identity)) owner.identity = null;
            }
            identity.connectionToClient = null;
            identity.isServer = false;
            identity.isClient = false;
            identity.isOwned = false;
            identity.netId = 0;
        }

        /// <summary>Unspawns the object (callbacks as in <see cref="Unspawn"/>) and destroys it at the end of the frame.</summary>
        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null && identity.netId != 0)
            {
                if (!active)
                    Debug.LogWarning($"[Mirror] NetworkServer.Destroy {obj.name}: the server is not active.");
                Unspawn(identity);
            }
            UnityEngine.Object.Destroy(obj);
        }

        /// <summary>A spawned object was destroyed without NetworkServer.Destroy.</summary>
        internal static void UnspawnDestroyed(NetworkIdentity identity) => Unspawn(identity);

        // ---------------- observers ----------------

        /// <summary>Asks the interest management again which connections see the object (without one: every ready connection).
        /// The owner always sees its objects. For the host's own client, visibility changes go to aoi.SetHostVisibility.</summary>
        public static void RebuildObservers(NetworkIdentity identity, bool initialize)
        {
            if (identity == null || identity.netId == 0 || !active) return;
            var newObservers = new HashSet<NetworkConnectionToClient>();
            if (aoi != null) aoi.OnRebuildObservers(identity, newObservers);
            else foreach (var conn in connections.Values) newObservers.Add(conn);
            var owner = identity.connectionToClient;
            if (owner != null) newObservers.Add(owner);
            newObservers.RemoveWhere(c => c == null || !c._connected || !c.isReady);

            foreach (var old in identity.observers.Values.ToArray())
            {
                if (newObservers.Contains(old)) continue;
                identity.observers.Remove(old.connectionId);
                old.observing.Remove(identity);
            }
            foreach (var conn in newObservers) AddObserver(identity, conn);
            UpdateHostVisibility(identity);
        }

        /// <summary>Rebuilds the observers of every spawned object.</summary>
        public static void RebuildObserversForAll()
        {
            foreach (var identity in spawned.Values.ToArray()) RebuildObservers(identity, false);
        }

        private static void AddObserver(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (!conn._connected || !conn.isReady) return;
            identity.observers[conn.connectionId] = conn;
            conn.observing.Add(identity);
        }

        private static void UpdateHostVisibility(NetworkIdentity identity)
        {
            if (aoi == null || localConnection == null || !localConnection.isReady || identity == null || identity.netId == 0) return;
            bool visible = identity.observers.ContainsKey(localConnection.connectionId);
            if (visible == identity._hostVisible) return;
            identity._hostVisible = visible;
            aoi.SetHostVisibility(identity, visible);
        }
    }
}
