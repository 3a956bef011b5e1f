using System;

namespace TacticsGame.Battle
{
    /// <summary>
    /// Server-side account identity (the <c>players.player_id</c>), carried in
    /// <c>authenticationData</c>; compared by value, <c>default</c> is <see cref="None"/>.
    /// </summary>
    [Serializable]
    public readonly struct PlayerId : IEquatable<PlayerId>
    {
        /// <summary>The absent identity (no value); <see cref="IsValid"/> is false.</summary>
        public static readonly PlayerId None = default;

        /// <summary>The account id as stored in the database; null for <see cref="None"/>.</summary>
        public string Value { get; }

        /// <summary>True when this identity names an account (non-empty value).</summary>
        public bool IsValid => !string.IsNullOrEmpty(Value);

        /// <summary>Wraps the account id read from the <c>players</c> table.</summary>
        public PlayerId(string value)
        {
            Value = value;
        }

        /// <summary>Ordinal equality of the two ids; two invalid ids are equal.</summary>
        public bool Equals(PlayerId other)
        {
            if (!IsValid) return !other.IsValid;
            return string.Equals(Value, other.Value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => obj is PlayerId other && Equals(other);

        public override int GetHashCode() => IsValid ? StringComparer.Ordinal.GetHashCode(Value) : 0;

        /// <summary>The id itself (empty for <see cref="None"/>), as the logs print it.</summary>
        public override string ToString() => Value ?? string.Empty;
    }
}
