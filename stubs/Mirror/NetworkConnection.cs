// Stand-in for Mirror's connection classes (NetworkConnection, NetworkConnectionToClient, NetworkConnectionToServer;
// Mirror networking), written for this project's callers. There is no socket: a connection is a pair of in-process
// queues handled by LocalTransport.
using System.Collections.Generic;

namespace Mirror
{
    /// <summary>Marker interface of every message type sent with Send / handled with RegisterHandler.</summary>
    public interface NetworkMessage { }

    /// <summary>Client → server: the client is ready to receive spawned objects.</summary>
    public struct ReadyMessage : NetworkMessage { }

    /// <summary>Client → server: asks the server to create the client's player object.</summary>
    public struct AddPlayerMessage : NetworkMessage { }

    /// <summary>One end of a connection.</summary>
    public abstract class NetworkConnection
    {
        /// <summary>Id of this connection on the server (0 for the host's own client).</summary>
        public readonly int connectionId;

        /// <summary>True once the authenticator accepted the connection (or at once without an authenticator).</summary>
        public bool isAuthenticated;

        /// <summary>Whatever the authenticator stores about the connection (this project: a PlayerId).</summary>
        public object authenticationData;

        /// <summary>True once the client is ready to receive spawned objects.</summary>
        public bool isReady;

        /// <summary>The connection's player object.</summary>
        public NetworkIdentity identity { get; internal set; }

        internal bool _connected = true;

        protected NetworkConnection(int connectionId) { this.connectionId = connectionId; }

        /// <summary>Address of the other end.</summary>
        public abstract string address { get; }

        /// <summary>Sends a message; it arrives at the next frame (messages still unsent when the connection closes are lost).</summary>
        public abstract void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage;

        /// <summary>Closes the connection.</summary>
        public abstract void Disconnect();

        public override string ToString() => $"connection({connectionId})";
    }

    /// <summary>The server's end of a client connection.</summary>
    public class NetworkConnectionToClient : NetworkConnection
    {
        private readonly string _address;

        /// <summary>The objects this connection has authority over.</summary>
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        /// <summary>The spawned objects this connection currently observes (interest management).</summary>
        public readonly HashSet<NetworkIdentity> observing = new HashSet<NetworkIdentity>();

        /// <summary>A connection to a client. Pass it to NetworkServer.AddConnection to have the server take it in.
        /// A client of this kind has no process behind it here: messages sent to it are dropped.</summary>
        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "remote")
            : base(networkConnectionId)
        {
            _address = clientAddress;
        }

        public override string address => _address;

        /// <summary>True for the host's own client connection.</summary>
        internal bool IsLocal => ReferenceEquals(this, NetworkServer.localConnection);

        public override void Send<T>(T message, int channelId = Channels.Reliable)
        {
            if (!_connected) return;
            if (IsLocal) LocalTransport.SendToClient(message);
            // A client without a process behind it (see constructor): nothing receives the message.
        }

        /// <summary>Disconnects the client: the server forgets it at once; the client hears of it at the next frame.</summary>
        public override void Disconnect() => NetworkServer.DisconnectConnection(this);
    }

    /// <summary>The client's end of its connection to the server.</summary>
    public class NetworkConnectionToServer : NetworkConnection
    {
        private readonly string _address;

        internal NetworkConnectionToServer(string address) : base(0) { _address = address; }

        public override string address => _address;

        public override void Send<T>(T message, int channelId = Channels.Reliable)
        {
            if (!_connected) return;
            NetworkClient.Send(message, channelId);
        }

        public override void Disconnect() => NetworkClient.Disconnect();
    }
}
