// Stand-in for TurnBasedStrategyFramework.Unity.Highlighters.Highlighter (Turn Based Strategy Framework), written for this project's callers.
using System.Threading.Tasks;
using UnityEngine;

namespace TurnBasedStrategyFramework.Unity.Highlighters
{
    /// <summary>A component that shows one visual effect (tint, animation, ...); the task ends when the effect is done.</summary>
    public abstract class Highlighter : MonoBehaviour
    {
        public abstract Task Apply(IHighlightParams @params);
    }
}
