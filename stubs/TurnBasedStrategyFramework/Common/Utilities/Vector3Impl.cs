// Stand-in for the framework's plain IVector3 value (Turn Based Strategy Framework), written for this project's callers.
using System;

namespace TurnBasedStrategyFramework.Common.Utilities
{
    /// <summary>Immutable world position with value equality.</summary>
    public readonly struct Vector3Impl : IVector3, IEquatable<Vector3Impl>
    {
        public Vector3Impl(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float x { get; }
        public float y { get; }
        public float z { get; }

        public bool Equals(Vector3Impl other) => x == other.x && y == other.y && z == other.z;

        public override bool Equals(object obj) => obj is IVector3 other && x == other.x && y == other.y && z == other.z;

        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => $"({x}, {y}, {z})";
    }
}
