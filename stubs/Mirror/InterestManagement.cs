// Stand-in for Mirror's interest management base classes (InterestManagementBase, InterestManagement; Mirror
// networking), written for this project's callers: the base of TacticsMatchInterestManagement, which decides which
// connections observe which spawned objects. Put the component on the NetworkManager's GameObject (or anywhere in the
// scene); the server uses it from StartHost on.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public abstract class InterestManagementBase : MonoBehaviour
    {
        /// <summary>Whether <paramref name="newObserver"/> sees <paramref name="identity"/> (asked when the connection becomes ready).</summary>
        public abstract bool OnCheckObserver(NetworkIdentity identity, NetworkConnectionToClient newObserver);

        /// <summary>Fills <paramref name="newObservers"/> with every connection that sees <paramref name="identity"/>
        /// (asked when the object spawns and on every rebuild; the owner is added anyway).</summary>
        public abstract void OnRebuildObservers(NetworkIdentity identity, HashSet<NetworkConnectionToClient> newObservers);

        /// <summary>Host mode: the host's own client stops or starts seeing the object. The object stays spawned on the
        /// host; by default its renderers are switched off while it is hidden.</summary>
        public virtual void SetHostVisibility(NetworkIdentity identity, bool visible)
        {
            HostVisibility.Apply(identity, visible);
        }

        /// <summary>The server spawned an object (before its observers are first built).</summary>
        public virtual void OnSpawned(NetworkIdentity identity) { }

        /// <summary>The server unspawned or destroyed an object.</summary>
        public virtual void OnDestroyed(NetworkIdentity identity) { }
    }

    /// <summary>Interest management rebuilt on demand (no periodic rebuild): derive and implement the two checks.</summary>
    public abstract class InterestManagement : InterestManagementBase { }
}
