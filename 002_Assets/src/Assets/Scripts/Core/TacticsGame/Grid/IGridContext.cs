/*
 * Interface exposing a grid's cell managers, unit lookup and data tilemap, along with a readiness
 * flag and a GridReady event that passes the context itself to its handlers.
 */
using System;
using UnityEngine.Tilemaps;
using TurnBasedStrategyFramework.Unity.Cells;

namespace TacticsGame.Grid
{
    public interface IGridContext
    {
        UnityCellManager CellManager { get; }
        TacticsCellManager TacticsCellManager { get; }
        UnitLookup UnitLookup { get; }
        Tilemap DataTilemap { get; }
        bool IsReady { get; }
        event Action<IGridContext> GridReady;
    }
}
