// Stand-in for the framework's UnityEngine.Vector3 -> IVector3 conversion (Turn Based Strategy Framework), used by this replacement's Unit and cell manager.
using TurnBasedStrategyFramework.Common.Utilities;
using UnityEngine;

namespace TurnBasedStrategyFramework.Unity.Extensions
{
    public static class Vector3Extensions
    {
        /// <summary>An engine-free copy of the vector, safe to read on any thread.</summary>
        public static IVector3 ToIVector3(this Vector3 v) => new Vector3Impl(v.x, v.y, v.z);
    }
}
