using System;

namespace TacticsGame.Persistence
{
    /// <summary>
    /// A database invariant was violated (a constraint, a trigger or a corrupt
    /// stored value). <see cref="Cause"/> names the invariant in a machine-readable
    /// form, e.g. <c>"foreign_key"</c>, <c>"check_constraint"</c>,
    /// <c>"unique_constraint"</c>, <c>"monotonic_essence"</c>, <c>"gold_nonneg"</c>,
    /// <c>"recruit_roll_corrupt"</c>, so callers can route the failure without
    /// parsing the message.
    /// </summary>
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
