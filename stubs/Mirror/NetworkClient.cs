// Stand-in for Mirror.NetworkClient (Mirror networking), written for this project's callers: the client side of this
// one-process network. As the host's client it shares the server's objects; connecting to an address finds no server
// in this replacement, so the client is told at the next frame that it disconnected.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        private struct Handler
        {
            public Action<NetworkReader> Invoke;
            public bool RequireAuthentication;
        }

        private static readonly Dictionary<Type, Handler> Handlers = new Dictionary<Type, Handler>();

        /// <summary>Counts client sessions, so that messages of an earlier session are never delivered to a later one.</summary>
        internal static int Session { get; private set; }

        /// <summary>True from Connect/ConnectHost until the client disconnects (connecting or connected).</summary>
        public static bool active { get; private set; }

        /// <summary>True while connected to a server.</summary>
        public static bool isConnected { get; private set; }

        /// <summary>True for the host's own client.</summary>
        public static bool activeHost { get; private set; }

        /// <summary>True once <see cref="Ready"/> was called on this connection.</summary>
        public static bool ready { get; private set; }

        /// <summary>The connection to the server.</summary>
        public static NetworkConnection connection { get; private set; }

        /// <summary>This client's player object.</summary>
        public static NetworkIdentity localPlayer { get; internal set; }

        /// <summary>The objects this client has, by netId (for the host's client: the server's own objects).</summary>
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>Raised when the connection to the server is made (before authentication).</summary>
        public static Action OnConnectedEvent;
        /// <summary>Raised when the connection closes or could not be made.</summary>
        public static Action OnDisconnectedEvent;

        // The NetworkManager's part (set while it runs the client).
        internal static Action ManagerConnected;
        internal static Action ManagerDisconnected;

        private static NetworkConnectionToClient _serverSide;   // host: the server's end of this client's connection

        /// <summary>Connects to a server at <paramref name="address"/>. No server is reachable from this process, so the
        /// client is told at the next frame that it disconnected.</summary>
        public static void Connect(string address)
        {
            LocalTransport.EnsureHooked();
            if (active) { Debug.LogWarning("[Mirror] NetworkClient.Connect: the client is already active."); return; }
            Session++;
            active = true;
            isConnected = false;
            activeHost = false;
            ready = false;
            connection = new NetworkConnectionToServer(address);
            Debug.Log($"[Mirror] client connecting to '{address}'");
            LocalTransport.ConnectionRefused(Session);
        }

        /// <summary>Connects the host's own client to the server running in this process.</summary>
        public static void ConnectHost()
        {
            LocalTransport.EnsureHooked();
            if (active) { Debug.LogWarning("[Mirror] NetworkClient.ConnectHost: the client is already active."); return; }
            if (!NetworkServer.active) { Debug.LogError("[Mirror] NetworkClient.ConnectHost: the server is not active."); return; }
            Session++;
            active = true;
            isConnected = false;
            activeHost = true;
            ready = false;
            connection = new NetworkConnectionToServer("localhost");
        }

        /// <summary>Host: completes the connection on both sides (server: connect + authenticate; client: connected).</summary>
        internal static void FinishConnectHost()
        {
            if (!active || !activeHost || isConnected) return;
            _serverSide = NetworkServer.ConnectLocalClient();
            if (!active) return;   // the server refused at once
            isConnected = true;
            RaiseConnected();
        }

        private static void RaiseConnected()
        {
            Raise(OnConnectedEvent, nameof(OnConnectedEvent));
            if (!active) return;
            if (ManagerConnected != null) ManagerConnected();
            else if (connection != null) connection.isAuthenticated = true;
        }

        /// <summary>Closes the connection from the client's side (e.g. the authenticator rejected the server, or StopClient).</summary>
        public static void Disconnect()
        {
            if (!active) return;
            Teardown(clientInitiated: true);
        }

        /// <summary>The server closed the connection, or there was no server to connect to.</summary>
        internal static void TransportDisconnected()
        {
            if (!active) return;
            if (!isConnected) Debug.LogWarning($"[Mirror] client could not connect to '{connection?.address}': no server is reachable from this process.");
            Teardown(clientInitiated: false);
        }

        private static void Teardown(bool clientInitiated)
        {
            // The client lets go of its objects first (host: they stay spawned on the server).
            foreach (var identity in spawned.Values.ToArray())
                if (identity != null) NetworkServer.StopOnHostClient(identity);
            spawned.Clear();
            localPlayer = null;

            var conn = connection;
            if (conn != null) { conn._connected = false; conn.isReady = false; conn.identity = null; }
            bool wasHost = activeHost;
            active = false;
            isConnected = false;
            activeHost = false;
            ready = false;
            connection = null;

            var serverSide = _serverSide;
            _serverSide = null;
            if (wasHost && clientInitiated && serverSide != null) NetworkServer.DisconnectConnection(serverSide, clientInitiated: true);

            Raise(OnDisconnectedEvent, nameof(OnDisconnectedEvent));
            ManagerDisconnected?.Invoke();
            LocalTransport.ResetIfIdle();
        }

        /// <summary>Forgets the message handlers (the NetworkManager calls it when the client stops).</summary>
        public static void Shutdown()
        {
            if (active) Disconnect();
            Handlers.Clear();
            ManagerConnected = null;
            ManagerDisconnected = null;
        }

        private static void Raise(Action evt, string what)
        {
            if (evt == null) return;
            foreach (Action h in evt.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogError($"[Mirror] exception in NetworkClient.{what} handler"); Debug.LogException(e); }
            }
        }

        // ---------------- messages ----------------

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            Handlers[typeof(T)] = new Handler
            {
                Invoke = reader => handler(reader.Read<T>()),
                RequireAuthentication = requireAuthentication,
            };
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Remove(typeof(T));

        /// <summary>Sends a message to the server; it arrives at the next frame.</summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!active || connection == null)
            {
                Debug.LogError($"[Mirror] NetworkClient.Send {typeof(T).Name}: the client is not connected.");
                return;
            }
            if (!isConnected)
            {
                Debug.LogWarning($"[Mirror] NetworkClient.Send {typeof(T).Name}: not connected yet; message dropped.");
                return;
            }
            if (_serverSide != null) LocalTransport.SendToServer(_serverSide, message);
        }

        internal static void HandleMessage(Type type, byte[] payload)
        {
            if (!Handlers.TryGetValue(type, out var handler))
            {
                Debug.LogWarning($"[Mirror] client: no handler for {type.Name}; message dropped.");
                return;
            }
            if (handler.RequireAuthentication && (connection == null || !connection.isAuthenticated))
            {
                Debug.LogWarning($"[Mirror] client: received {type.Name}, which requires authentication, before authenticating; disconnecting.");
                Disconnect();
                return;
            }
            try { handler.Invoke(new NetworkReader(payload)); }
            catch (Exception e)
            {
                Debug.LogError($"[Mirror] client: exception handling {type.Name}");
                Debug.LogException(e);
            }
        }

        // ---------------- ready / player ----------------

        /// <summary>Tells the server this client is ready to receive its objects.</summary>
        public static bool Ready()
        {
            if (ready) { Debug.LogError("[Mirror] NetworkClient.Ready: already ready."); return false; }
            if (connection == null || !isConnected) { Debug.LogError("[Mirror] NetworkClient.Ready: not connected."); return false; }
            ready = true;
            connection.isReady = true;
            Send(new ReadyMessage());
            return true;
        }

        /// <summary>Asks the server to create this client's player object.</summary>
        public static bool AddPlayer()
        {
            if (connection == null || !isConnected) { Debug.LogError("[Mirror] NetworkClient.AddPlayer: not connected."); return false; }
            if (!ready) { Debug.LogError("[Mirror] NetworkClient.AddPlayer: call Ready first."); return false; }
            if (localPlayer != null) { Debug.LogError("[Mirror] NetworkClient.AddPlayer: this client already has a player."); return false; }
            Send(new AddPlayerMessage());
            return true;
        }
    }
}
