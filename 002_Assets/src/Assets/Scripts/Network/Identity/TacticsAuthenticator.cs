using System;
using System.Threading.Tasks;
using Mirror;
using TacticsGame.Battle;
using TacticsGame.Match;
using TacticsGame.Persistence;
using TacticsGame.Roster;
using UnityEngine;

namespace TacticsGame.Network.Identity
{
    /// <summary>
    /// Server-side authenticator that turns a connecting client's
    /// username (read from <c>client_login.json</c>) into a stable
    /// <see cref="PlayerId"/>, ensures the persistent roster exists on
    /// first login, and rejects malformed input before the player ever
    /// becomes a connected <c>TacticsPlayer</c>.
    ///
    /// Wire protocol:
    ///   1. Client → Server: IdentityRequestMessage { username }
    ///   2. Server → Client: IdentityResponseMessage { code, message }
    ///      - code == Ok (0)         : accepted.
    ///      - code == InvalidUsername (1): malformed input or identity
    ///                                 lookup failure; close connection.
    ///      - code == RosterCorrupt  (2): roster could not be loaded;
    ///                                 close connection.
    ///      - code == KickedByNewLogin (3): sent to a previously-bound
    ///                                 connection for this PlayerId when
    ///                                 a newer login replaces it.
    /// </summary>
    public sealed class TacticsAuthenticator : NetworkAuthenticator
    {
        public struct IdentityRequestMessage : NetworkMessage
        {
            public string username;
        }

        public struct IdentityResponseMessage : NetworkMessage
        {
            public byte   code;
            public string message;
        }

        /// <summary>
        /// These values are the wire codes listed in the class summary. The client accepts only 0
        /// and treats every other value, including unknown ones, as a rejection.
        /// </summary>
        public const byte CODE_OK                  = 0;
        public const byte CODE_INVALID_USERNAME    = 1;
        public const byte CODE_ROSTER_CORRUPT      = 2;
        public const byte CODE_KICKED_BY_NEW_LOGIN = 3;

        /// <summary>Client: the server refused the login (code, message), just before the client disconnects.</summary>
        public static event Action<byte, string> LoginRejected;

        // Same shape as SqlitePlayerIdentityRepository.UsernameRegex; the
        // authenticator does its own pre-check before hitting disk so a
        // flagrantly malformed payload is dropped without a Dapper round
        // trip.
        public static readonly System.Text.RegularExpressions.Regex UsernameRegex =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9_\-]{1,32}$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Captured in OnStartServer and used by HopToMainThread to return to the thread that
        /// registered the handler.
        /// </summary>
        private TaskScheduler _mainThreadScheduler;
        private readonly KickOnDuplicateLoginRegistry<NetworkConnectionToClient> _activeSessions =
            new KickOnDuplicateLoginRegistry<NetworkConnectionToClient>();

        /// <summary>
        /// Accessor for the per-PlayerId active-connection registry.
        /// </summary>
        public KickOnDuplicateLoginRegistry<NetworkConnectionToClient> ActiveSessions => _activeSessions;

        // ---- server lifecycle ------------------------------------

        public override void OnStartServer()
        {
            // FromCurrentSynchronizationContext throws when there is no current synchronization
            // context; TaskScheduler.Default is used in that case.
            try { _mainThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext(); }
            catch { _mainThreadScheduler = TaskScheduler.Default; }

            // The request arrives before the connection is authenticated, so the handler must
            // accept unauthenticated senders.
            NetworkServer.RegisterHandler<IdentityRequestMessage>(OnIdentityRequest, requireAuthentication: false);
        }

        public override void OnStopServer()
        {
            NetworkServer.UnregisterHandler<IdentityRequestMessage>();
            // Clearing lets a restarted server begin with no PlayerId slots claimed.
            _activeSessions.Clear();
        }

        public override void OnServerAuthenticate(NetworkConnectionToClient conn)
        {
            // We don't initiate from the server; the client owns the
            // first message.
        }

        // ---- client lifecycle ------------------------------------

        private void OnIdentityRequest(NetworkConnectionToClient conn, IdentityRequestMessage msg)
        {
            // A null username becomes empty, and the regex then rejects it because it requires 1
            // to 32 characters. Surrounding whitespace is trimmed rather than rejected.
            var username = msg.username?.Trim() ?? string.Empty;
            if (!UsernameRegex.IsMatch(username))
            {
                // The raw payload is logged, so it is sanitised; it failed the regex and may be
                // any length or hold control characters.
                Debug.LogWarning($"[TacticsAuthenticator] connId={conn.connectionId} rejected: invalid username '{SanitizeForLog(msg.username)}'");
                Send(conn, CODE_INVALID_USERNAME, "INVALID_USERNAME");
                // The reject is deferred one frame so the code sent above can still go out.
                StartCoroutine(RejectAfterFrame(conn));
                return;
            }

            // Async IO goes off the main thread; OnIdentityRequest itself
            // returns fast so the Mirror update loop isn't stalled while
            // SQLite opens.
            AuthenticateAsync(conn, username).Forget("TacticsAuthenticator.AuthenticateAsync", "OnIdentityRequest");
        }

        private async Task AuthenticateAsync(
            NetworkConnectionToClient conn,
            string username)
        {
            var roster = RosterService.Instance;
            if (roster == null)
            {
                Debug.LogError("[TacticsAuthenticator] RosterService.Instance is null; cannot authenticate");
                // Send and StartCoroutine run only after this hop, on the scheduler captured at
                // server start.
                await HopToMainThread();
                Send(conn, CODE_ROSTER_CORRUPT, "ROSTER_CORRUPT");
                StartCoroutine(RejectAfterFrame(conn));
                return;
            }

            var identityRepo = roster.IdentityRepository;
            if (identityRepo == null)
            {
                Debug.LogError("[TacticsAuthenticator] IdentityRepository is null; cannot authenticate");
                await HopToMainThread();
                Send(conn, CODE_ROSTER_CORRUPT, "ROSTER_CORRUPT");
                StartCoroutine(RejectAfterFrame(conn));
                return;
            }

            // Step 1: resolve or create the player's identity row.
            PlayerId playerId;
            try
            {
                // ConfigureAwait(false) lets the continuation run off the main thread. Every path
                // below hops back before touching Mirror or Unity objects.
                playerId = await identityRepo.ResolveOrCreateByUsernameAsync(username).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                await HopToMainThread();
                // Any identity lookup or creation failure is reported to the client as
                // INVALID_USERNAME.
                Send(conn, CODE_INVALID_USERNAME, "INVALID_USERNAME");
                StartCoroutine(RejectAfterFrame(conn));
                return;
            }

            // Step 2: claim the active session slot for this PlayerId.
            // If a connection already holds it, this is a duplicate
            // login; the older connection is kicked before the roster
            // is loaded so two clients never both own the player.
            await HopToMainThread();
            // ClaimAndSwap returns the connection that held this PlayerId before, or null. It runs
            // after the hop, on the captured scheduler.
            var prior = _activeSessions.ClaimAndSwap(playerId, conn);
            // The same connection re-claiming its own slot is not treated as a duplicate login.
            if (prior != null && !ReferenceEquals(prior, conn))
            {
                Debug.Log($"[TacticsAuthenticator] kicking existing connection for {playerId} (new login as '{username}')");

                // Mark the prior player "kicked" on the server side
                // before disconnecting it.
                if (prior.identity != null)
                {
                    // prior.identity is null if the older connection has no spawned player yet.
                    var prevPlayer = prior.identity.GetComponent<TacticsPlayer>();
                    if (prevPlayer != null) prevPlayer.ServerMarkKicked();
                }

                // Let the lobby drop the old connection's state for this
                // PlayerId now, while we're on the main thread.
                var lobby = LobbyService.Instance;
                // The prior connection is passed so the lobby drops that connection's state, not
                // the new one's.
                if (lobby != null) lobby.OnPlayerDisconnected(playerId, prior);

                // The older connection receives code 3 and is closed one frame later.
                Send(prior, CODE_KICKED_BY_NEW_LOGIN, "KICKED_BY_NEW_LOGIN");
                StartCoroutine(RejectAfterFrame(prior));
            }

            // Step 3: ensure the persistent roster exists.
            try
            {
                // The roster loads only after the slot is claimed, so a duplicate login has
                // already been kicked by now.
                await roster.EnsureRosterLoadedAsync(playerId).ConfigureAwait(false);
            }
            catch (RosterLoadException e)
            {
                Debug.LogError($"[TacticsAuthenticator] roster load failed for {playerId}: {e.Message}");
                await HopToMainThread();
                // This releases the slot claimed in step 2 so the failed login stops holding this
                // PlayerId. The connection kicked in step 2 is not restored.
                _activeSessions.TryRelease(playerId, conn);
                Send(conn, CODE_ROSTER_CORRUPT, "ROSTER_CORRUPT");
                StartCoroutine(RejectAfterFrame(conn));
                return;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                await HopToMainThread();
                // This path matches the RosterLoadException path, so any other load failure also
                // frees the slot and reports ROSTER_CORRUPT.
                _activeSessions.TryRelease(playerId, conn);
                Send(conn, CODE_ROSTER_CORRUPT, "ROSTER_CORRUPT");
                StartCoroutine(RejectAfterFrame(conn));
                return;
            }

            // Step 4: mark the account row as freshly-active.
            try
            {
                // A failure here is only logged, and the login still succeeds.
                await identityRepo.TouchLastLoginAsync(playerId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TacticsAuthenticator] TouchLastLoginAsync failed for {playerId}: {e.Message}");
            }

            await HopToMainThread();
            // authenticationData is set before ServerAccept so OnConnectionClosed can later find
            // the PlayerId to release.
            conn.authenticationData = playerId;
            // OK is sent before ServerAccept so the client gets its code ahead of anything sent
            // after acceptance.
            Send(conn, CODE_OK, "OK");
            ServerAccept(conn);
            Debug.Log($"[TacticsAuthenticator] connId={conn.connectionId} authenticated as {playerId} ('{username}')");
        }

        /// <summary>
        /// Rejects one frame after the response was sent: a message still unsent
        /// when its connection closes is lost, and the client is meant to get the code.
        /// </summary>
        private System.Collections.IEnumerator RejectAfterFrame(NetworkConnectionToClient conn)
        {
            // Yielding null waits one frame before the connection is closed.
            yield return null;
            ServerReject(conn);
        }

        private Task HopToMainThread()
        {
            // _mainThreadScheduler is still null if OnStartServer has not run.
            var sched = _mainThreadScheduler ?? TaskScheduler.Default;
            // This queues an empty task on the captured scheduler; callers await it before using
            // Mirror or Unity objects.
            return Task.Factory.StartNew(
                () => { }, System.Threading.CancellationToken.None,
                TaskCreationOptions.None, sched);
        }

        /// <summary>
        /// Defence against log-injection / log-flooding from a malformed
        /// inbound username payload: cap to 64 chars, strip control
        /// bytes.
        /// </summary>
        private static string SanitizeForLog(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // For example, a 100-character payload is logged as its first 64 characters followed
            // by '…'.
            int len = raw.Length > 64 ? 64 : raw.Length;
            var sb = new System.Text.StringBuilder(len);
            for (int i = 0; i < len; i++)
            {
                char c = raw[i];
                // Characters below 0x20 and DEL become '?', so an embedded newline cannot start a
                // fake log line.
                sb.Append(c < 0x20 || c == 0x7f ? '?' : c);
            }
            if (raw.Length > 64) sb.Append('…');
            return sb.ToString();
        }

        private static void Send(NetworkConnectionToClient conn, byte code, string message)
        {
            // A failed send is only logged, and callers still schedule the reject afterwards.
            try { conn.Send(new IdentityResponseMessage { code = code, message = message }); }
            catch (Exception e) { Debug.LogWarning($"[TacticsAuthenticator] Send failed: {e.Message}"); }
        }

        /// <summary>
        /// Releases the session slot held by a closed connection.
        /// </summary>
        public void OnConnectionClosed(NetworkConnectionToClient conn)
        {
            // Connections that never authenticated have no PlayerId in authenticationData and hold
            // no slot, so nothing is released for them.
            if (conn?.authenticationData is PlayerId pid && pid.IsValid)
                _activeSessions.TryRelease(pid, conn);
        }

        // ---- client methods --------------------------------------

        public override void OnStartClient()
        {
            // The response arrives before the client is authenticated, so the handler must not
            // require authentication.
            NetworkClient.RegisterHandler<IdentityResponseMessage>(OnIdentityResponse, requireAuthentication: false);
        }

        public override void OnStopClient()
        {
            NetworkClient.UnregisterHandler<IdentityResponseMessage>();
        }

        public override void OnClientAuthenticate()
        {
            string username;
            // Without a stored username the client rejects itself and sends no request.
            if (!ClientLoginFile.TryGet(out username))
            {
                Debug.LogError("[TacticsAuthenticator] No client_login.json found; cannot authenticate. The login screen should populate this before connecting.");
                ClientReject();
                return;
            }

            NetworkClient.Send(new IdentityRequestMessage
            {
                username = username,
            });
        }

        private void OnIdentityResponse(IdentityResponseMessage msg)
        {
            if (msg.code == CODE_OK)
            {
                Debug.Log("[TacticsAuthenticator] login OK");
                ClientAccept();
                return;
            }
            Debug.LogError($"[TacticsAuthenticator] login rejected: code={msg.code} message='{msg.message}'");
            // LoginRejected is raised before ClientReject so listeners see the code before the
            // disconnect.
            LoginRejected?.Invoke(msg.code, msg.message);
            ClientReject();
        }
    }
}
