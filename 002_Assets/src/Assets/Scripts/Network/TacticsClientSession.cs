using System;
using Mirror;
using UnityEngine;

namespace TacticsGame.Network
{
    /// <summary>
    /// The client's session: raises <see cref="SessionReset"/> once when a connected client's
    /// connection ends, so client-side views drop the battle and match they were bound to.
    /// </summary>
    public static class TacticsClientSession
    {
        /// <summary>Raised on the client when its session ends.</summary>
        public static event Action SessionReset;

        private static bool _sessionOpen;

        /// <summary>
        /// BeforeSceneLoad subscribes the handlers before any scene can start a connection.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            NetworkClient.OnConnectedEvent += OnClientConnected;
            NetworkClient.OnDisconnectedEvent += OnClientDisconnected;
        }

        private static void OnClientConnected()
        {
            _sessionOpen = true;
        }

        private static void OnClientDisconnected()
        {
            // The flag ensures a disconnect with no prior connect raises nothing, and a repeated
            // disconnect raises SessionReset only once.
            if (!_sessionOpen) return;
            _sessionOpen = false;
            Debug.Log("[TacticsClientSession] client session ended");
            SessionReset?.Invoke();
        }
    }
}
