// Stand-in for TurnBasedStrategyFramework.Common.Utilities.Vector2IntImpl (Turn Based Strategy Framework), written for this project's callers.
using System;

namespace TurnBasedStrategyFramework.Common.Utilities
{
    /// <summary>Grid coordinates with value equality (two instances with the same x, y are equal).</summary>
    public readonly struct Vector2IntImpl : IVector2Int, IEquatable<Vector2IntImpl>
    {
        public Vector2IntImpl(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; }
        public int y { get; }

        public bool Equals(Vector2IntImpl other) => x == other.x && y == other.y;

        public override bool Equals(object obj) => obj is IVector2Int other && x == other.x && y == other.y;

        public override int GetHashCode() => HashCode.Combine(x, y);

        public override string ToString() => $"({x}, {y})";
    }
}
