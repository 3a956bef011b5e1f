// Stand-in for TurnBasedStrategyFramework.Common.Utilities.IVector3 (Turn Based Strategy Framework), written for this project's callers.
namespace TurnBasedStrategyFramework.Common.Utilities
{
    /// <summary>A world-space position, free of engine types so that it can be read on any thread.</summary>
    public interface IVector3
    {
        float x { get; }
        float y { get; }
        float z { get; }
    }
}
