// Stand-in for TurnBasedStrategyFramework.Common.Utilities.IVector2Int (Turn Based Strategy Framework), written for this project's callers.
namespace TurnBasedStrategyFramework.Common.Utilities
{
    /// <summary>Integer grid coordinates (tilemap cell x, y).</summary>
    public interface IVector2Int
    {
        int x { get; }
        int y { get; }
    }
}
