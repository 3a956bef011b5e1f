// Stand-in for Mirror.NetworkAuthenticator (Mirror networking), written for this project's callers: the base of
// TacticsAuthenticator. The NetworkManager calls OnServerAuthenticate for each new connection and
// OnClientAuthenticate when its client connects; the subclass answers with ServerAccept/ServerReject and
// ClientAccept/ClientReject.
using System;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        /// <summary>Raised by ServerAccept (the NetworkManager listens while it runs the server).</summary>
        public event Action<NetworkConnectionToClient> OnServerAuthenticated;
        /// <summary>Raised by ClientAccept (the NetworkManager listens while it runs the client).</summary>
        public event Action OnClientAuthenticated;

        /// <summary>When the server starts: register the server's message handlers here.</summary>
        public virtual void OnStartServer() { }
        /// <summary>When the server stops.</summary>
        public virtual void OnStopServer() { }
        /// <summary>When the client starts: register the client's message handlers here.</summary>
        public virtual void OnStartClient() { }
        /// <summary>When the client stops.</summary>
        public virtual void OnStopClient() { }

        /// <summary>A client connected to the server; call ServerAccept or ServerReject (now or later).</summary>
        public virtual void OnServerAuthenticate(NetworkConnectionToClient conn) { }

        /// <summary>This client connected; call ClientAccept or ClientReject (now or later).</summary>
        public virtual void OnClientAuthenticate() { }

        /// <summary>Accepts the connection: it is authenticated, and the NetworkManager goes on (OnServerConnect).</summary>
        protected void ServerAccept(NetworkConnectionToClient conn)
        {
            if (conn == null || !conn._connected)
            {
                Debug.LogWarning($"[Mirror] ServerAccept: {conn} is no longer connected.");
                return;
            }
            conn.isAuthenticated = true;
            var handlers = OnServerAuthenticated;
            if (handlers == null) return;
            foreach (Action<NetworkConnectionToClient> h in handlers.GetInvocationList())
            {
                try { h(conn); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Refuses the connection: it is closed.</summary>
        protected void ServerReject(NetworkConnectionToClient conn)
        {
            conn?.Disconnect();
        }

        /// <summary>The client accepts the server: it is authenticated, and the NetworkManager goes on (OnClientConnect).</summary>
        protected void ClientAccept()
        {
            var conn = NetworkClient.connection;
            if (conn == null || !NetworkClient.isConnected)
            {
                Debug.LogWarning("[Mirror] ClientAccept: the client is not connected.");
                return;
            }
            conn.isAuthenticated = true;
            var handlers = OnClientAuthenticated;
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try { h(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>The client refuses (or was refused): it disconnects.</summary>
        protected void ClientReject()
        {
            var conn = NetworkClient.connection;
            if (conn != null) conn.isAuthenticated = false;
            NetworkClient.Disconnect();
        }
    }
}
