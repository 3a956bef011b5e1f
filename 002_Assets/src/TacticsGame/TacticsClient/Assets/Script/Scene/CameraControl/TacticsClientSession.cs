using System;
using Mirror;
using UnityEngine;

namespace TacticsGame.Network
{
    /// <summary>
    /// The client's session: raises <see cref="SessionReset"/> once when the
    /// client's connection ends (disconnect, kick, refused login, the host or
    /// client being stopped, e.g. by "switch account"), so client-side views drop
    /// the battle and match they were bound to.
    ///
    /// Installed before the first scene loads; it listens to
    /// <c>NetworkClient.OnDisconnectedEvent</c> and also watches the client's
    /// state every frame, so a session that ends without the event is noticed too.
    /// </summary>
    public static class TacticsClientSession
    {
        /// <summary>Raised on the client when its session ends.</summary>
        public static event Action SessionReset;

        private static bool s_sessionOpen;

        /// <summary>True while the client is running (connecting or connected).</summary>
        public static bool IsSessionOpen => s_sessionOpen;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            var go = new GameObject("TacticsClientSession");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Watcher>();
        }

        private static void Observe(bool clientActive)
        {
            if (clientActive && !s_sessionOpen)
            {
                s_sessionOpen = true;
                NetworkClient.OnDisconnectedEvent -= OnClientDisconnected;
                NetworkClient.OnDisconnectedEvent += OnClientDisconnected;
            }
            else if (!clientActive && s_sessionOpen)
            {
                EndSession();
            }
        }

        private static void OnClientDisconnected()
        {
            if (s_sessionOpen) EndSession();
        }

        private static void EndSession()
        {
            s_sessionOpen = false;
            NetworkClient.OnDisconnectedEvent -= OnClientDisconnected;
            Debug.Log("[TacticsClientSession] client session ended");
            SessionReset?.Invoke();
        }

        /// <summary>Follows the client's state once a frame (DontDestroyOnLoad).</summary>
        private sealed class Watcher : MonoBehaviour
        {
            private void Update()
            {
                Observe(NetworkClient.active);
            }
        }
    }
}
