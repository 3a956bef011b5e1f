// Stand-in for the framework's IVector3 -> UnityEngine.Vector3 conversion (Turn Based Strategy Framework), written for this project's callers.
using TurnBasedStrategyFramework.Common.Utilities;
using UnityEngine;

namespace TurnBasedStrategyFramework.Unity.Utilities
{
    public static class IVector3Extensions
    {
        /// <summary>The engine vector with the same x, y, z (zero for null).</summary>
        public static Vector3 ToVector3(this IVector3 v) => v == null ? Vector3.zero : new Vector3(v.x, v.y, v.z);
    }
}
