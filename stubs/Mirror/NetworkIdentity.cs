// Stand-in for Mirror.NetworkIdentity (Mirror networking), written for this project's callers: the network id of a
// spawned object, its owner, its observers, its NetworkBehaviours and the start/stop callbacks on them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        /// <summary>Unique id given by NetworkServer.Spawn; 0 while not spawned.</summary>
        public uint netId { get; internal set; }

        /// <summary>True while spawned on an active server.</summary>
        public bool isServer { get; internal set; }

        /// <summary>True while the (host's) client has the object.</summary>
        public bool isClient { get; internal set; }

        /// <summary>True on the client that has authority over the object.</summary>
        public bool isOwned { get; internal set; }

        /// <summary>True for the local client's player object.</summary>
        public bool isLocalPlayer => NetworkClient.localPlayer is NetworkIdentity p && ReferenceEquals(p, this);

        /// <summary>Server side: the connection of the client that owns the object (null for server-owned objects).</summary>
        public NetworkConnectionToClient connectionToClient { get; internal set; }

        /// <summary>Connections (by connectionId) that currently see this object.</summary>
        public readonly Dictionary<int, NetworkConnectionToClient> observers = new Dictionary<int, NetworkConnectionToClient>();

        /// <summary>The NetworkBehaviours on this object and its children (children under another NetworkIdentity excluded).</summary>
        public NetworkBehaviour[] NetworkBehaviours { get; private set; } = Array.Empty<NetworkBehaviour>();

        internal bool _sceneObject;
        internal bool _hostVisible = true;
        internal bool _serverStarted, _clientStarted, _authorityStarted, _localPlayerStarted;
        private bool _unspawning;

        private void Awake()
        {
            InitializeNetworkBehaviours();
        }

        /// <summary>Collects the NetworkBehaviours again, e.g. after components were added at run time.
        /// Each new behaviour's SyncVar values become its starting point for change hooks.</summary>
        public void InitializeNetworkBehaviours()
        {
            var found = new List<NetworkBehaviour>();
            foreach (var nb in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (nb == null) continue;
                var owner = nb.GetComponentInParent<NetworkIdentity>(true);
                if (!ReferenceEquals(owner, this)) continue;
                found.Add(nb);
            }
            if (found.Count > 255)
                Debug.LogError($"[Mirror] {name} has {found.Count} NetworkBehaviours; at most 255 are supported.");
            for (int i = 0; i < found.Count; i++)
            {
                found[i]._identity = this;
                found[i].ComponentIndex = i;
                found[i].EnsureSyncVarSnapshot();
            }
            NetworkBehaviours = found.ToArray();
        }

        /// <summary>Gives the client of <paramref name="conn"/> authority over this object.</summary>
        public bool AssignClientAuthority(NetworkConnectionToClient conn)
        {
            if (!isServer)
            {
                Debug.LogError($"[Mirror] AssignClientAuthority on {name} can only be called on the server for spawned objects.");
                return false;
            }
            if (conn == null)
            {
                Debug.LogError($"[Mirror] AssignClientAuthority on {name}: the connection is null. Use RemoveClientAuthority to take authority away.");
                return false;
            }
            if (connectionToClient != null && !ReferenceEquals(connectionToClient, conn))
            {
                Debug.LogError($"[Mirror] AssignClientAuthority on {name}: it already has an owner ({connectionToClient}). Call RemoveClientAuthority first.");
                return false;
            }
            connectionToClient = conn;
            conn.owned.Add(this);
            if (conn.isReady && !observers.ContainsKey(conn.connectionId))
                NetworkServer.RebuildObservers(this, false);
            NetworkServer.UpdateHostAuthority(this);
            return true;
        }

        /// <summary>Takes authority away from the owning client (not allowed for a player object).</summary>
        public void RemoveClientAuthority()
        {
            if (!isServer)
            {
                Debug.LogError($"[Mirror] RemoveClientAuthority on {name} can only be called on the server for spawned objects.");
                return;
            }
            if (connectionToClient?.identity is NetworkIdentity player && ReferenceEquals(player, this))
            {
                Debug.LogError($"[Mirror] RemoveClientAuthority on {name}: a player object's authority cannot be removed.");
                return;
            }
            if (connectionToClient == null) return;
            connectionToClient.owned.Remove(this);
            connectionToClient = null;
            NetworkServer.UpdateHostAuthority(this);
        }

        // ---- callbacks on the behaviours (exceptions are logged, the others still run) ----
        internal void CallOnBehaviours(Action<NetworkBehaviour> call, string what)
        {
            foreach (var nb in NetworkBehaviours)
            {
                if (nb == null) continue;
                try { call(nb); }
                catch (Exception e)
                {
                    Debug.LogError($"[Mirror] exception in {nb.GetType().Name}.{what} on {SafeName}");
                    Debug.LogException(e);
                }
            }
        }

        internal string SafeName
        {
            get
            {
                try { return name; } catch { return $"netId={netId}"; }
            }
        }

        /// <summary>A spawned object destroyed directly (Object.Destroy, scene unload) leaves the network here.</summary>
        private void OnDestroy()
        {
            if (_unspawning) return;
            _unspawning = true;
            try
            {
                if (netId != 0) NetworkServer.UnspawnDestroyed(this);
            }
            finally { _unspawning = false; }
        }

        public override string ToString() => $"NetworkIdentity({SafeName}, netId={netId})";
    }
}
