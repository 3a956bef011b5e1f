using System.Collections.Generic;
using UnityEngine;
using TurnBasedStrategyFramework.Common.Cells;

namespace TacticsGame.AI
{
    public struct ChokeData
    {
        public List<ChokePoint> Points;
    }

    public struct ChokePoint
    {
        public Vector2Int Position;
        public int Width;
        public float Score;
    }

    public struct ScoringContext
    {
        public System.Collections.Generic.List<TacticsGame.Network.NetworkUnit> Enemies;
        public System.Collections.Generic.List<TacticsGame.Network.NetworkUnit> Allies;
        public float TankerFrontDist;
        public bool IsUnitFrontliner;
        public ChokeData Choke;
        public System.Collections.Generic.HashSet<uint> CommittedTargets;
        public int IdleTurns;
        public TeamPhase Phase;
        public float EngagedRatio;
        public System.Collections.Generic.Dictionary<UnityEngine.Vector2Int, float> DefenseBonusByCell;
        public ICellManager CellManager;
    }

    public enum TeamPhase
    {
        Approach,
        Engage,
    }
}
