// Stand-in for TurnBasedStrategyFramework.Common.Controllers.IGridController (Turn Based Strategy Framework), written for this project's callers.
namespace TurnBasedStrategyFramework.Common.Controllers
{
    /// <summary>
    /// The turn/grid controller handed to units and abilities. The project only passes it through
    /// (its own controllers pass null), so it carries no members here.
    /// </summary>
    public interface IGridController
    {
    }
}
