using System;

namespace TacticsGame.Persistence
{
    /// <summary>A database invariant was violated; <see cref="Cause"/> names it (e.g. <c>"gold_nonneg"</c>).</summary>
    [Serializable]
    public sealed class PersistenceInvariantException : Exception
    {
        /// <summary>Machine-readable name of the violated invariant.</summary>
        public string Cause { get; }

        public PersistenceInvariantException(string cause, string message, Exception innerException)
            : base(message, innerException)
        {
            Cause = cause;
        }
    }
}
