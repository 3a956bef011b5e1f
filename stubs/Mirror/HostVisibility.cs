// Part of the stand-in for Mirror's interest management (Mirror networking), written for this project's callers:
// in host mode an object the host's client does not observe stays in the scene, so its renderers are switched off
// while it is hidden (and only those renderers are switched back on when it shows again).
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    internal static class HostVisibility
    {
        private static readonly Dictionary<NetworkIdentity, List<Renderer>> Hidden = new Dictionary<NetworkIdentity, List<Renderer>>();

        internal static void Apply(NetworkIdentity identity, bool visible)
        {
            if (identity is null) return;
            if (!visible)
            {
                if (identity == null || Hidden.ContainsKey(identity)) return;
                var switchedOff = new List<Renderer>();
                foreach (var r in identity.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.enabled) continue;
                    r.enabled = false;
                    switchedOff.Add(r);
                }
                Hidden[identity] = switchedOff;
            }
            else if (Hidden.TryGetValue(identity, out var switchedOff))
            {
                Hidden.Remove(identity);
                foreach (var r in switchedOff)
                    if (r != null) r.enabled = true;
            }
        }

        /// <summary>The object left the network: forget it (its renderers come back on if it stays in the scene).</summary>
        internal static void Forget(NetworkIdentity identity)
        {
            if (identity is null || !Hidden.ContainsKey(identity)) return;
            Apply(identity, true);
        }
    }
}
