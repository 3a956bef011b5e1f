// Stand-in for TurnBasedStrategyFramework.Unity.Highlighters.IHighlightParams (Turn Based Strategy Framework), written for this project's callers.
namespace TurnBasedStrategyFramework.Unity.Highlighters
{
    /// <summary>Data handed to a highlighter; each highlighter checks for the kind it understands.</summary>
    public interface IHighlightParams
    {
    }
}
