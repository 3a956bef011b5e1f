using System;
using UnityEngine;

namespace TacticsGame.Network
{
    /// <summary>
    /// Invariant assertion shim — a failed check is logged with LogError and gameplay continues.
    /// The log line carries the <c>[INVARIANT VIOLATED]</c> tag so it can be found with
    /// <c>grep '\[INVARIANT VIOLATED]'</c>.
    /// </summary>
    public static class GameInvariants
    {
        public static void Require(bool condition, string message)
        {
            if (condition) return;
            FailInternal(message);
        }

        public static void Require(bool condition, Func<string> messageFactory)
        {
            if (condition) return;
            FailInternal(messageFactory != null ? messageFactory() : "(no message)");
        }

        private static void FailInternal(string message)
        {
            string payload = "[INVARIANT VIOLATED] " + message +
                             "\n  This is a server-side state corruption that should not be reachable." +
                             " File a bug with the surrounding logs.";
            Debug.LogError(payload);
        }
    }

    /// <summary>Exception carrying an invariant message.</summary>
    public class InvariantViolationException : Exception
    {
        public InvariantViolationException(string message) : base(message) { }
    }
}
