/*
 * Plain data types for AI scoring: choke points with grid position, width and score, plus a
 * context that bundles enemy and ally units, committed target ids, team phase, per-cell defense
 * bonuses and the cell manager.
 */
using System.Collections.Generic;
using UnityEngine;
using TurnBasedStrategyFramework.Common.Cells;

namespace TacticsGame.AI
{
    public struct ChokeData
    {
        /// <summary>
        /// ChokeData is a struct holding a List reference, so copies of it share one list.
        /// </summary>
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
        public List<TacticsGame.Network.NetworkUnit> Enemies;
        public List<TacticsGame.Network.NetworkUnit> Allies;
        public float TankerFrontDist;
        public bool IsUnitFrontliner;
        public ChokeData Choke;
        public HashSet<uint> CommittedTargets;
        public int IdleTurns;
        public TeamPhase Phase;
        public float EngagedRatio;
        public Dictionary<Vector2Int, float> DefenseBonusByCell;
        public ICellManager CellManager;
    }

    public enum TeamPhase
    {
        Approach,
        Engage,
    }
}
