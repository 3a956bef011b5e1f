/*
 * Plays one computer-controlled player's turns on the server. When a turn starts for its player
 * number, a coroutine computes shared tactical state (choke points, team phase, engaged ratio) and
 * warms enemy pathfinding. It then walks the player's units in priority order. For each unit,
 * candidate attacks, move-attacks, moves and composite abilities are scored on a worker task; the
 * coroutine waits for that task, then issues the winning command on the main thread, sometimes
 * followed by a retreat or a follow-up attack. Targets a unit is estimated to kill, plus whether
 * anything attacked, carry over between units and turns through fields read by the scorer.
 * Initialize must run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TacticsGame.Abilities;
using TacticsGame.Abilities.Effects;
using TacticsGame.Abilities.Shapes;
using TacticsGame.Abilities.Targeting;
using TacticsGame.Combat;
using TacticsGame.Diagnostics;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TacticsGame.Utilities;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Common.Units;
using UnityEngine;
using Mirror;
using Debug = UnityEngine.Debug;

namespace TacticsGame.AI
{
    /// <summary>
    /// Runs as a Unity component so turn pacing can use coroutines and WaitForSeconds; all command
    /// execution and Unity API access stay on the main thread.
    /// </summary>
    public class PvEAIController : MonoBehaviour
    {
        /// <summary>
        /// Supplies turn events, the current player, the turn number and the AI player's units;
        /// null until Initialize, which makes TryKickIfMyTurn return early.
        /// </summary>
        private GameState _gameState;
        private UnitLookup _unitLookup;
        /// <summary>
        /// Player slot this controller plays; every unit with a different PlayerNumber is treated
        /// as an enemy.
        /// </summary>
        private int _aiPlayerNumber;
        /// <summary>
        /// Set only by Shutdown and never cleared here; it blocks new turns but does not stop a
        /// turn coroutine already running.
        /// </summary>
        private bool _shutdown;

        // Timing constants for turn pacing between units and actions.
        private const float DELAY_BETWEEN_UNITS = 0.8f;
        /// <summary>
        /// Seconds waited after each successful command; DELAY_BETWEEN_UNITS is also waited once
        /// before the first unit acts.
        /// </summary>
        private const float DELAY_BETWEEN_ACTIONS = 0.5f;

        // Run guard — prevents concurrent ProcessTurnCoroutine executions
        // when both the TurnStarted event and TryKickIfMyTurn fire.
        private bool _isProcessingTurn;

        // ── Tactical state (computed per-AI-turn, consumed by scorer) ──
        private ChokeData _chokeData;
        /// <summary>
        /// Engage once any AI unit is within attack range of an enemy, otherwise Approach; set by
        /// ComputeTeamPhase.
        /// </summary>
        private TeamPhase _teamPhase;
        /// <summary>
        /// Fraction of live AI units counted as engaged, from 0 to 1; 0 when the player has no live
        /// units.
        /// </summary>
        private float _engagedRatio;
        /// <summary>
        /// Consecutive AI turns without a successful attack, move-attack, follow-up or ability;
        /// reset to 0 by any of them, and handed to the scorer as IdleTurns.
        /// </summary>
        private int _idleTurns;
        /// <summary>
        /// Reset at the start of each turn; set only after the server accepts an offensive command.
        /// </summary>
        private bool _attackedThisTurn;  // skip idle increment for units that attacked (killed or hit)
        /// <summary>
        /// Net ids of enemies that an accepted attack was estimated to kill. The set is cleared
        /// each turn and shared by reference into every unit's ScoringContext.CommittedTargets, so
        /// later units see earlier commitments. Units run one at a time, so a worker task reads the
        /// set only while no command is adding to it.
        /// </summary>
        private readonly HashSet<uint> _targetedThisTurn = new HashSet<uint>();

        // Thread-safe noise: System.Random is not thread-safe, so each
        // thread gets its own instance seeded from ThreadId^TickCount.
        [ThreadStatic] private static System.Random _threadRandom;
        /// <summary>
        /// Returns a uniform value in [-scale, scale); for example, scale 10 with NextDouble 0.75
        /// gives (1.5 - 1) * 10 = 5.
        /// </summary>
        private static float ThreadSafeNoise(float scale)
        {
            // A zero or negative scale returns 0 without creating a generator.
            if (scale <= 0f) return 0f;
            // ThreadStatic fields start null on every thread, so each thread builds its own
            // generator the first time it needs one.
            if (_threadRandom == null)
                _threadRandom = new System.Random(
                    Thread.CurrentThread.ManagedThreadId ^ Environment.TickCount);
            return (float)((_threadRandom.NextDouble() * 2.0 - 1.0) * scale);
        }

        private void Awake()
        {
            // Capture main-thread identity before any Task.Run.
            ThreadGuard.CaptureMainThread();
        }

        /// <summary>
        /// Must run before this player's first turn: it stores the references and subscribes
        /// OnTurnStarted, which is what starts turns from then on.
        /// </summary>
        [Server]
        public void Initialize(GameState gameState, UnitLookup unitLookup, int aiPlayerNumber = 0)
        {
            _gameState = gameState;
            _unitLookup = unitLookup;
            _aiPlayerNumber = aiPlayerNumber;

            _gameState.TurnStarted += OnTurnStarted;
        }

        [Server]
        public void Shutdown()
        {
            _shutdown = true;
            if (_gameState != null)
            {
                _gameState.TurnStarted -= OnTurnStarted;
            }
        }

        /// <summary>
        /// Unsubscribes so the game state stops invoking a destroyed component; removing a handler
        /// that Shutdown already removed does nothing.
        /// </summary>
        private void OnDestroy()
        {
            if (_gameState != null)
            {
                _gameState.TurnStarted -= OnTurnStarted;
            }
        }

        private void OnTurnStarted(int playerNumber)
        {
            if (_shutdown) return;
            if (playerNumber != _aiPlayerNumber) return;
            // The run guard is what stops a second coroutine from starting while a turn is still
            // in progress.
            if (_isProcessingTurn) return;
            StartCoroutine(ProcessTurnCoroutine());
        }

        /// <summary>
        /// Start the AI turn if the server is waiting on this controller.
        /// </summary>
        [Server]
        public void TryKickIfMyTurn()
        {
            // Polls CurrentPlayerNumber instead of waiting for TurnStarted. It shares the
            // _isProcessingTurn guard with OnTurnStarted, so a duplicate start is rejected.
            if (_shutdown) return;
            if (_gameState == null) return;
            if (_gameState.CurrentPlayerNumber != _aiPlayerNumber) return;
            if (_isProcessingTurn) return;
            StartCoroutine(ProcessTurnCoroutine());
        }

        public int AiPlayerNumber => _aiPlayerNumber;

        private IEnumerator ProcessTurnCoroutine()
        {
            // StartCoroutine runs the body synchronously up to the first yield, so the guard is
            // already set when the starting call returns; a second start in the same frame is
            // rejected.
            _isProcessingTurn = true;
            // Commitments and the attack flag are per-turn; the idle counter is not reset here.
            _targetedThisTurn.Clear();
            _attackedThisTurn = false;
            Debug.Log($"[PvEAI] Starting AI turn for player {_aiPlayerNumber} (idle={_idleTurns})");

            yield return new WaitForSeconds(DELAY_BETWEEN_UNITS);

            // Units are fetched once, after the opening delay; units that die while the turn runs
            // are skipped by the IsPendingDeath check below.
            var pveUnits = _gameState.GetPlayerUnits(_aiPlayerNumber);

            // ── Tactical pre-computation (once per turn, all units benefit) ──
            _chokeData = ComputeChokeData();
            // Must run before the per-unit tasks, which copy _chokeData, _teamPhase and
            // _engagedRatio into each unit's context.
            ComputeTeamPhase(pveUnits);
            Debug.Log($"[PvEAI] Team phase: {_teamPhase} (engaged {_engagedRatio:P0})");

            // Pre-warm enemy pathfinding cache.
            PreWarmEnemyPathfinding(verbose: false);

            // Process units in priority order, skipping units that died
            // during earlier actions.
            var units = pveUnits.OrderBy(u => ActionPriority(u, _unitLookup)).ToArray();

            foreach (var unit in units)
            {
                if (unit == null || unit.IsPendingDeath) continue;
                // Yielding the nested enumerator makes Unity run ProcessUnit to completion,
                // including its own waits, before the next unit starts.
                yield return ProcessUnit(unit);
                yield return new WaitForSeconds(DELAY_BETWEEN_UNITS);
            }

            // A turn where units attacked counts as "active" — only truly
            // passive turns increment the counter.
            if (_attackedThisTurn)
                _idleTurns = 0;
            else
                _idleTurns++;

            // The turn is handed back even when every unit chose nothing or its decision task
            // faulted.
            _gameState.ServerAdvanceTurn(_aiPlayerNumber);
            _isProcessingTurn = false;
        }

        /// <summary>
        /// Order in which units act: units with a killing blow first, then ranged
        /// units with a direct target, then ranged or badly hurt units, then
        /// tankers, then everyone else.
        /// </summary>
        private static int ActionPriority(NetworkUnit u, UnitLookup lookup)
        {
            // Dead or missing units get 99 so they sort after every real priority, which is at
            // most 4.
            if (u == null || u.IsPendingDeath)
                return 99;

            // Queries the unit's current actions once per sort key; this runs on the main thread,
            // before any unit has moved.
            var actions = UnitActionQuery.GetActions(u, lookup);

            // A kill shot exists when any direct target's estimated damage covers its remaining
            // health, e.g. an estimate of 12 against 10 health gives priority 0.
            bool killShot = actions.DirectAttackTargets.Any(
                t => t.EstimatedDamage >= t.Target.Health);
            if (killShot) return 0;

            if (u.UnitData?.aiRole == AIRole.Ranged && actions.DirectAttackTargets.Count > 0)
                return 1;

            // The MaxHealth check avoids dividing by zero. For example, 30 of 100 health is 0.3,
            // below 0.4, so any role gets 2.
            if (u.UnitData?.aiRole == AIRole.Ranged || (u.MaxHealth > 0f && u.Health / u.MaxHealth < 0.4f))
                return 2;

            // A null UnitData yields a null role, which falls through to the default of 4.
            return u.UnitData?.aiRole switch
            {
                AIRole.Tanker => 3,
                _ => 4,
            };
        }

        /// <summary>
        /// Manhattan distance between two grid coordinates.
        /// </summary>
        private static int ManhattanDist(Vector2Int a, Vector2Int b)
        {
            // Counts grid steps without diagonals; (1,2) to (4,0) is 3 + 2 = 5.
            return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y);
        }

        /// <summary>
        /// Pre-warm the pathfinding cache for all enemy units.
        /// Call once before scoring so subsequent GetReachableCells() and PredictCell calls
        /// can hit the cache instead of triggering synchronous Dijkstra on the main thread.
        ///
        /// Optional hypothetical blocker: pass a unit + position to pre-warm enemy paths
        /// as if that unit had moved there. Used by the defense bonus pre-pass.
        /// </summary>
        private void PreWarmEnemyPathfinding(
            bool verbose,
            NetworkUnit hypotheticalUnit = null,
            Vector2Int hypotheticalPos = default)
        {
            // Runs on the main thread at turn start and again inside each worker decision task,
            // including through the defense callbacks.
            var allUnits = _unitLookup.GetAllUnits();

            foreach (var u in allUnits)
            {
                // Any live unit whose player number differs from the AI's is warmed, so every
                // non-AI player counts as an enemy.
                if (u == null || u.IsPendingDeath || u.PlayerNumber == _aiPlayerNumber)
                    continue;

                if (u.Pathfinding == null)
                {
                    if (verbose)
                        Debug.LogWarning($"[PvEAI] Pre-warm: enemy #{u.netId} has null Pathfinding");
                    continue;
                }

                // ignoreOccupancy false makes other units block paths. With a hypothetical unit,
                // paths are cached as if that unit stood at hypotheticalPos; with none, the plain
                // board is cached.
                u.Pathfinding.CachePaths(u.CurrentCell, ignoreOccupancy: false, movingUnit: u,
                    hypotheticalUnit: hypotheticalUnit,
                    hypotheticalPos: hypotheticalPos);

                if (verbose)
                {
                    int count = u.Pathfinding.CachedCellCount;
                    Debug.Log($"[PvEAI] Pre-warm enemy #{u.netId}@({u.CurrentCell.GridCoordinates.x},{u.CurrentCell.GridCoordinates.y}) cachedCells={count}");
                }
            }
        }

        /// <summary>
        /// Compute choke points once per AI turn. All units in the decision
        /// pipeline share the result through ScoringContext.Choke so the
        /// scorer can evaluate holdable vs non-holdable chokes.
        /// </summary>
        private ChokeData ComputeChokeData()
        {
            // Pick any live AI unit to obtain grid bounds / cell access.
            NetworkUnit refUnit = null;
            // The first live AI unit with a CellManager in GetAllUnits order serves as the grid
            // and context source; the choice does not depend on its position.
            foreach (var u in _unitLookup.GetAllUnits())
            {
                if (u != null && u.PlayerNumber == _aiPlayerNumber
                    && !u.IsPendingDeath && u.CellManager != null)
                {
                    refUnit = u;
                    break;
                }
            }
            // With no such unit the analysis is skipped and the default ChokeData is shared with
            // every unit.
            if (refUnit == null) return default;

            var ctx = AIUtilityScorer.BuildContext(refUnit, _unitLookup);
            ctx.Allies.Add(refUnit); // BuildContext leaves out the unit it is built for
            // Passability predicate: positions off the grid return a null cell and count as
            // blocked, as do cells whose movement cost reaches the wall threshold.
            return ChokeAnalyzer.Analyze(ctx, pos =>
            {
                ICell cell = refUnit.CellManager.GetCellAt(new Vector2IntImpl(pos.x, pos.y));
                return cell != null && cell.MovementCost < LineOfSightService.WALL_MOVEMENT_COST_THRESHOLD;
            });
        }

        /// <summary>
        /// Determine the team phase for the upcoming turn.
        /// Counts how many AI units are in attack range of an enemy.
        /// </summary>
        private void ComputeTeamPhase(IEnumerable<NetworkUnit> pveUnits)
        {
            int total = 0;
            int engaged = 0;
            foreach (var u in pveUnits)
            {
                if (u == null || u.IsPendingDeath) continue;
                total++;

                // The inner loop breaks at the first enemy in range, so each AI unit adds at most
                // 1 to engaged.
                foreach (var enemy in _unitLookup.GetAllUnits())
                {
                    if (enemy == null || enemy.IsPendingDeath || enemy.PlayerNumber == _aiPlayerNumber)
                        continue;
                    int dist = ManhattanDist(u.CellPosition, enemy.CellPosition);
                    // Either side's range counts. With an AI range of 1, an enemy range of 3 and a
                    // distance of 3, the unit is engaged because the enemy can reach it.
                    if (dist <= u.EffectiveAttackRange || dist <= enemy.EffectiveAttackRange)
                    {
                        engaged++;
                        break;
                    }
                }
            }

            // For example, 2 engaged of 5 live units gives 0.4; a single engaged unit is enough to
            // switch to Engage.
            _engagedRatio = total > 0 ? (float)engaged / total : 0f;
            _teamPhase = engaged > 0 ? TeamPhase.Engage : TeamPhase.Approach;
        }

        private IEnumerator ProcessUnit(NetworkUnit unit)
        {
            // Without a lookup, the unit does nothing and the turn carries on.
            if (_unitLookup == null) yield break;

            // ── Phase 1: Pure decision computation (off main thread) ──
            // Snapshot Unity component data on the main thread before
            // offloading. Worker code must never touch UnityEngine components
            // directly.
            unit.Pathfinding?.InvalidateCache();
            // GetComponents and name are Unity API calls and must be read here on the main thread;
            // the worker gets only these captured values.
            var compositeAbilities = unit.GetComponents<NetworkCompositeAbility>();
            var unitName = unit.name;

            var task = Task.Run(() =>
                ComputeDecisionSync(unit, unitName, compositeAbilities));
            // Polls once per frame so the game keeps updating while the decision computes.
            while (!task.IsCompleted)
                yield return null;

            // A faulted decision only skips this unit; the exception is logged and the turn
            // continues.
            if (task.IsFaulted)
            {
                var ex = task.Exception?.GetBaseException();
                Debug.LogError($"[PvEAI] ComputeDecision failed for #{unit.netId}: {ex}");
                yield break;
            }

            var decision = task.Result;

            // ── Phase 2: Emit pre-computed diagnostics on main thread ──
            if (!string.IsNullOrEmpty(decision.PerfLog)) Debug.Log(decision.PerfLog);
            if (!string.IsNullOrEmpty(decision.SummaryLog)) Debug.Log(decision.SummaryLog);
            if (!string.IsNullOrEmpty(decision.CandidatesLog)) Debug.Log(decision.CandidatesLog);
            if (!string.IsNullOrEmpty(decision.NoActionLog)) Debug.Log(decision.NoActionLog);

            // Extract decision fields for Phase 3 execution (mutations on main thread).
            var actions = decision.Actions;
            var context = decision.Context;
            var weights = decision.Weights;
            float bestScore = decision.Score;
            int actionType = decision.ActionType;
            var bestAttack = decision.Attack;
            var bestMoveAttack = decision.MoveAttack;
            var bestMove = decision.Move;
            var bestAbility = decision.Ability;

            // ── Phase 3: Execute decision (main thread — mutations) ──
            switch (actionType)
            {
                case 1: // Attack
                {
                    // Targets are sent by net id along with the current turn number.
                    var cmd = new AttackCommand(bestAttack.Target.netId, _gameState.TurnNumber);
                    // A rejected command sets no flags and skips the retreat.
                    if (unit.ServerExecuteAbilityCommand(cmd))
                    {
                        _attackedThisTurn = true;
                        // Commit only to lethal attacks.
                        if (bestAttack.EstimatedDamage >= bestAttack.Target.Health)
                            _targetedThisTurn.Add(bestAttack.Target.netId);
                        Debug.Log($"[PvEAI] #{unit.netId} attacked #{bestAttack.Target.netId} (score:{bestScore:F0})");
                        yield return new WaitForSeconds(DELAY_BETWEEN_ACTIONS);

                        // Retreat: Ranged always, Skirmisher only when an enemy can reach it.
                        bool isRanged = unit.UnitData?.aiRole == AIRole.Ranged;
                        bool isSkirmisher = unit.UnitData?.aiRole == AIRole.Skirmisher;
                        // Reach uses the enemy's range against the unit's current cell; the enemy
                        // list is the one captured when the decision was made.
                        bool enemyInReach = context.Enemies.Any(e => e != null && !e.IsPendingDeath && e.CurrentCell != null &&
                            ManhattanDist(unit.CellPosition, e.CellPosition) <= e.EffectiveAttackRange);
                        if ((isRanged || (isSkirmisher && enemyInReach)) && unit.MovementPoints > 0f)
                        {
                            // Reuses the reachable cells computed at decision time, unlike the
                            // move-attack and ability cases, which re-query after acting.
                            yield return TryRetreat(unit, actions.ReachableCells, weights, context);
                        }
                    }
                    break;
                }
                case 2: // MoveAttack
                {
                    // The approach cell and path come from the decision; the command carries both
                    // endpoints.
                    var moveAttackCmd = new MoveAttackCommand(
                        unit.CurrentCell,
                        unit.CellManager.GetCellAt(new Vector2IntImpl(bestMoveAttack.ApproachCell.x, bestMoveAttack.ApproachCell.y)),
                        bestMoveAttack.Path,
                        bestMoveAttack.Target.netId,
                        _gameState.TurnNumber);
                    if (unit.ServerExecuteAbilityCommand(moveAttackCmd))
                    {
                        _attackedThisTurn = true;
                        if (bestMoveAttack.EstimatedDamage >= bestMoveAttack.Target.Health)
                            _targetedThisTurn.Add(bestMoveAttack.Target.netId);
                        Debug.Log($"[PvEAI] #{unit.netId} move+attacked #{bestMoveAttack.Target.netId} (score:{bestScore:F0})");
                        yield return new WaitForSeconds(DELAY_BETWEEN_ACTIONS);

                        // Retreat-after-attack: ranged/skirmisher units retreat with remaining MP.
                        if ((unit.UnitData?.aiRole == AIRole.Ranged ||
                            unit.UnitData?.aiRole == AIRole.Skirmisher) &&
                            unit.MovementPoints > 0f)
                        {
                            // The unit has moved, so its path cache is cleared and reachable cells
                            // are rebuilt from the new cell with the remaining movement points.
                            unit.Pathfinding?.InvalidateCache();
                            var updatedActions = UnitActionQuery.GetActions(unit, _unitLookup);
                            yield return TryRetreat(unit, updatedActions.ReachableCells, weights, context);
                        }
                    }
                    break;
                }
                case 4: // Ability
                {
                    // Anchor, facing and target id come straight from the collected option;
                    // TargetNetId is 0 when the option names no unit.
                    var abilityCmd = new CompositeAbilityCommand(
                        bestAbility.Ability.AbilityData.AbilityId,
                        bestAbility.Anchor,
                        bestAbility.Facing,
                        bestAbility.TargetNetId,
                        _gameState.TurnNumber);
                    if (unit.ServerExecuteAbilityCommand(abilityCmd))
                    {
                        // Any accepted ability counts as activity, heals and self-buffs included,
                        // so it resets the idle counter.
                        _attackedThisTurn = true; // offensive ability = engagement
                        Debug.Log($"[PvEAI] #{unit.netId} used {bestAbility.Ability.AbilityData.AbilityId} at {bestAbility.Anchor} (score:{bestScore:F0})");
                        yield return new WaitForSeconds(DELAY_BETWEEN_ACTIONS);

                        bool isRanged = unit.UnitData?.aiRole == AIRole.Ranged;
                        bool isSkirmisher = unit.UnitData?.aiRole == AIRole.Skirmisher;
                        bool enemyInReach = context.Enemies.Any(e => e != null && !e.IsPendingDeath && e.CurrentCell != null &&
                            ManhattanDist(unit.CellPosition, e.CellPosition) <= e.EffectiveAttackRange);
                        if ((isRanged || (isSkirmisher && enemyInReach)) && unit.MovementPoints > 0f)
                        {
                            unit.Pathfinding?.InvalidateCache();
                            var updatedActions = UnitActionQuery.GetActions(unit, _unitLookup);
                            yield return TryRetreat(unit, updatedActions.ReachableCells, weights, context);
                        }
                    }
                    break;
                }
                case 3: // Move
                {
                    // When the best cell is the current one, no move is issued, but a follow-up
                    // attack is still tried.
                    if (bestMove.Position != unit.CellPosition)
                    {
                        var destCell = unit.CellManager.GetCellAt(new Vector2IntImpl(bestMove.Position.x, bestMove.Position.y));
                        if (destCell == null) yield break;
                        // The path comes from the unit's pathfinding cache, which GetActions
                        // filled on the worker.
                        var path = unit.Pathfinding.FindPath(destCell);
                        if (path == null || !path.Any()) yield break;

                        var moveCmd = new MoveCommand(unit.CurrentCell, destCell, path, _gameState.TurnNumber);
                        // A rejected move ends this unit's action with no follow-up attempt.
                        if (!unit.ServerExecuteAbilityCommand(moveCmd)) yield break;

                        Debug.Log($"[PvEAI] #{unit.netId} moved to {bestMove.Position} (score:{bestScore:F0})");
                        yield return new WaitForSeconds(DELAY_BETWEEN_ACTIONS);
                    }

                    // Follow-up attack: if the unit still has AP and can hit a target, do it.
                    if (unit.ActionPoints > 0f)
                    {
                        yield return TryFollowUpAttack(unit, weights, context);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Pure compute (no Unity API mutations): run the full scoring pipeline and
        /// return the decision plus deferred diagnostic logs. Safe to run on a
        /// worker thread; the caller emits debug messages and executes the command
        /// on the main thread.
        /// </summary>
        private AiDecision ComputeDecisionSync(
            NetworkUnit unit,
            string unitName,
            NetworkCompositeAbility[] compositeAbilities)
        {
            // Track time and heap growth per phase for the perf log.
            long tAlgoStart = Stopwatch.GetTimestamp();
            // GetTotalMemory without forcing a collection is approximate, so a phase delta can be
            // negative if a collection happens in between.
            long heapAtAlgoStart = GC.GetTotalMemory(forceFullCollection: false);

            // Warms enemy paths again from their current cells, after any moves made by earlier
            // units this turn.
            PreWarmEnemyPathfinding(verbose: false);
            long tPrewarmDone = Stopwatch.GetTimestamp();
            long heapAfterWarm = GC.GetTotalMemory(forceFullCollection: false);

            var actions = UnitActionQuery.GetActions(unit, _unitLookup);
            long tActionsDone = Stopwatch.GetTimestamp();
            long heapAfterActions = GC.GetTotalMemory(forceFullCollection: false);

            var context = AIUtilityScorer.BuildContext(unit, _unitLookup);
            context.Choke = _chokeData;
            // Passes the live set, not a copy, so kills committed by earlier units lower the value
            // of hitting the same targets.
            context.CommittedTargets = _targetedThisTurn;
            context.IdleTurns = _idleTurns;
            context.Phase = _teamPhase;
            context.EngagedRatio = _engagedRatio;
            AIWeights weights = AIUtilityScorer.GetRoleWeights(unit, context);
            long tCtxDone = Stopwatch.GetTimestamp();
            long heapAfterCtx = GC.GetTotalMemory(forceFullCollection: false);

            int defenseCandidateCount = 0;
            int defensePrewarmCalls = 0;
            // Defense bonuses are computed only for roles with a positive protectee weight and
            // when the unit has somewhere to go.
            if (weights.ProtecteeDefense > 0f && actions.ReachableCells.Count > 0)
            {
                var defenseCandidates = new List<Vector2Int>(actions.ReachableCells.Count + 1);
                // The current cell is listed first and duplicates are skipped, so the list holds
                // at most ReachableCells.Count + 1 entries.
                defenseCandidates.Add(unit.CellPosition);
                foreach (var rc in actions.ReachableCells)
                    if (rc.Position != unit.CellPosition) defenseCandidates.Add(rc.Position);
                defenseCandidateCount = defenseCandidates.Count;
                var defenseBonus = new Dictionary<Vector2Int, float>();
                // The scorer calls back to re-warm enemy paths with this unit placed at a
                // candidate cell, then to restore the plain board; each call is counted for the
                // perf log.
                AIUtilityScorer.ComputeDefenseBonusByCell(
                    unit, defenseCandidates, unit.CellManager, context,
                    preWarmWithHypothetical: (hypoUnit, hypoPos) =>
                    {
                        defensePrewarmCalls++;
                        PreWarmEnemyPathfinding(verbose: false,
                            hypotheticalUnit: hypoUnit, hypotheticalPos: hypoPos);
                    },
                    preWarmBaseline: () =>
                    {
                        defensePrewarmCalls++;
                        PreWarmEnemyPathfinding(verbose: false);
                    },
                    defenseBonus);
                context.DefenseBonusByCell = defenseBonus;
            }
            long tDefDone = Stopwatch.GetTimestamp();
            long heapAfterDef = GC.GetTotalMemory(forceFullCollection: false);

            string perfLog = null;
            long algoAllocDelta = heapAfterDef - heapAtAlgoStart;
            float totalMs = StopwatchMs(tAlgoStart, tDefDone);
            // Logs only slow or allocation-heavy decisions: 30 ms or more, or more than 4 * 1024 *
            // 1024 = 4,194,304 bytes of heap growth.
            if (totalMs >= 30f || algoAllocDelta > 4 * 1024 * 1024)
            {
                // Byte deltas become KB by integer division; the +#;-#;0 format shows the sign of
                // the total delta.
                perfLog = $"[PvEAI:Perf] {unitName} total={totalMs:F0}ms delta={algoAllocDelta / 1024:+#;-#;0}KB | "
                    + $"warm={StopwatchMs(tAlgoStart, tPrewarmDone):F0}ms/{(heapAfterWarm - heapAtAlgoStart) / 1024}KB | "
                    + $"actions={StopwatchMs(tPrewarmDone, tActionsDone):F0}ms/{(heapAfterActions - heapAfterWarm) / 1024}KB | "
                    + $"ctx={StopwatchMs(tActionsDone, tCtxDone):F0}ms/{(heapAfterCtx - heapAfterActions) / 1024}KB | "
                    + $"def={StopwatchMs(tCtxDone, tDefDone):F0}ms/{(heapAfterDef - heapAfterCtx) / 1024}KB "
                    + $"(candidates={defenseCandidateCount} prewarms={defensePrewarmCalls})";
            }

            string summaryLog =
                $"[PvEAI] {unitName} at {unit.CellPosition}: AP={unit.ActionPoints} MP={unit.MovementPoints} " +
                $"directAtk={actions.DirectAttackTargets.Count} moveAtk={actions.MoveAttackTargets.Count} " +
                $"reachable={actions.ReachableCells.Count} role={unit.UnitData?.aiRole}";

            // Score all available actions
            float bestScore = float.MinValue;
            int bestActionType = 0; // 0=none, 1=attack, 2=moveattack, 3=move, 4=ability
            var bestAttack = default(UnitActionQuery.AttackTarget);
            var bestMoveAttack = default(UnitActionQuery.MoveAttackTarget);
            var bestMove = default(UnitActionQuery.ReachableCell);
            AbilityOption bestAbility = default;

            // Track max for diagnostics
            float topAttack = float.MinValue, topMove = float.MinValue, topMoveAttack = float.MinValue, topAbility = float.MinValue;

            // Score attacks
            foreach (var target in actions.DirectAttackTargets)
            {
                float score = AIUtilityScorer.ScoreAttack(unit, target, weights, context);
                if (score > topAttack) topAttack = score;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestActionType = 1;
                    bestAttack = target;
                }
            }

            // Score move+attacks
            foreach (var target in actions.MoveAttackTargets)
            {
                float score = AIUtilityScorer.ScoreMoveAttack(unit, target, weights, context);
                if (score > topMoveAttack) topMoveAttack = score;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestActionType = 2;
                    bestMoveAttack = target;
                }
            }

            // Score moves — every reachable cell is scored against the same
            // objective function as attacks and abilities.
            foreach (var cell in actions.ReachableCells)
            {
                float score = AIUtilityScorer.ScoreMove(unit, cell, weights, context);
                if (score > topMove) topMove = score;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestActionType = 3;
                    bestMove = cell;
                }
            }

            // Candidate log.
            string candidatesLog = null;
            // Re-scores every reachable cell only to log the top three with their path distance to
            // the nearest enemy; this does not affect the choice.
            if (actions.ReachableCells.Count > 0)
            {
                var topCandidates = actions.ReachableCells
                    .Select(c => (
                        cell: c,
                        score: AIUtilityScorer.ScoreMove(unit, c, weights, context),
                        dist: AIUtilityScorer.PathDistToNearestEnemy(c.Cell, context.Enemies, context.CellManager)))
                    .OrderByDescending(x => x.score)
                    .Take(3)
                    .ToList();
                float curDist = AIUtilityScorer.PathDistToNearestEnemy(
                    unit.CurrentCell, context.Enemies, context.CellManager);
                candidatesLog = $"[PvEAI] {unitName} move candidates (curDist={curDist:F1}): " +
                    string.Join(", ", topCandidates.Select(x => $"{x.cell.Position}(s={x.score:F0},d={x.dist:F1})"));
            }

            // Score abilities
            foreach (var option in CollectAbilityOptions(unit, compositeAbilities, context))
            {
                float score = ScoreAbilityOption(unit, option, weights, context);
                if (score > topAbility) topAbility = score;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestActionType = 4;
                    bestAbility = option;
                }
            }

            string noActionLog = null;
            // Type 0 remains only when no candidate exists or every candidate scored
            // float.MinValue; the per-category maxima show which case it was.
            if (bestActionType == 0)
            {
                noActionLog = $"[PvEAI] {unitName} NO ACTION: bestAtk={topAttack:F0} " +
                    $"bestMA={topMoveAttack:F0} bestMv={topMove:F0} bestAb={topAbility:F0}";
            }

            // Only the field selected by ActionType is meaningful; the others stay at their
            // defaults.
            return new AiDecision
            {
                ActionType = bestActionType,
                Score = bestScore,
                Attack = bestAttack,
                MoveAttack = bestMoveAttack,
                Move = bestMove,
                Ability = bestAbility,
                Actions = actions,
                Context = context,
                Weights = weights,
                PerfLog = perfLog,
                SummaryLog = summaryLog,
                CandidatesLog = candidatesLog,
                NoActionLog = noActionLog,
            };
        }

        /// <summary>
        /// Converts timestamp ticks to milliseconds; at a frequency of 10,000,000, a difference of
        /// 250,000 ticks is 25 ms.
        /// </summary>
        private static float StopwatchMs(long startTicks, long endTicks)
            => (endTicks - startTicks) * 1000f / Stopwatch.Frequency;

        private IEnumerator TryRetreat(
            NetworkUnit unit,
            List<UnitActionQuery.ReachableCell> cells,
            AIWeights weights,
            ScoringContext context)
        {
            // Starting at 0 means only cells with a positive retreat score qualify; if none does,
            // the unit stays put.
            float bestRetreat = 0f;
            UnitActionQuery.ReachableCell? bestRetreatCell = null;
            foreach (var cell in cells)
            {
                float score = AIUtilityScorer.ScoreRetreat(unit, cell, weights, context);
                if (score > bestRetreat)
                {
                    bestRetreat = score;
                    bestRetreatCell = cell;
                }
            }
            if (!bestRetreatCell.HasValue) yield break;

            var retreatCell = unit.CellManager.GetCellAt(new Vector2IntImpl(
                bestRetreatCell.Value.Position.x, bestRetreatCell.Value.Position.y));
            if (retreatCell == null) yield break;

            // Rebuilds the unit's path cache from its current cell before FindPath, because the
            // unit may have just moved.
            unit.Pathfinding.CachePaths(unit.CurrentCell, false, unit);
            var path = unit.Pathfinding.FindPath(retreatCell);
            if (path == null || !path.Any()) yield break;

            // The retreat is an ordinary move command, so it spends the movement points left after
            // the attack.
            var moveCmd = new MoveCommand(unit.CurrentCell, retreatCell, path, _gameState.TurnNumber);
            if (unit.ServerExecuteAbilityCommand(moveCmd))
            {
                Debug.Log($"[PvEAI] #{unit.netId} retreated to {bestRetreatCell.Value.Position} (score:{bestRetreat:F0})");
                yield return new WaitForSeconds(DELAY_BETWEEN_ACTIONS);
            }
        }

        private IEnumerator TryFollowUpAttack(
            NetworkUnit unit,
            AIWeights weights,
            ScoringContext context)
        {
            // Re-queries from the unit's position after its move, so targets that only came into
            // range by moving are found.
            unit.Pathfinding?.InvalidateCache();
            var postActions = UnitActionQuery.GetActions(unit, _unitLookup);
            float bestFollowUp = float.MinValue;
            UnitActionQuery.AttackTarget bestFollowUpTarget = default;

            foreach (var target in postActions.DirectAttackTargets)
            {
                float score = AIUtilityScorer.ScoreAttack(unit, target, weights, context);
                if (score > bestFollowUp)
                {
                    bestFollowUp = score;
                    bestFollowUpTarget = target;
                }
            }

            // A default AttackTarget has a null Target, which means no direct target was in range.
            if (bestFollowUpTarget.Target == null) yield break;

            var attackCmd = new AttackCommand(bestFollowUpTarget.Target.netId, _gameState.TurnNumber);
            if (unit.ServerExecuteAbilityCommand(attackCmd))
            {
                _attackedThisTurn = true;
                // Same lethal-only commitment rule as the main attack.
                if (bestFollowUpTarget.EstimatedDamage >= bestFollowUpTarget.Target.Health)
                    _targetedThisTurn.Add(bestFollowUpTarget.Target.netId);
                Debug.Log($"[PvEAI] #{unit.netId} follow-up attacked #{bestFollowUpTarget.Target.netId} (score:{bestFollowUp:F0})");
                yield return new WaitForSeconds(DELAY_BETWEEN_ACTIONS);
            }
        }

        // ───────────────────────────────────────────────────────────────
        // Ability scoring (composite abilities)
        // ───────────────────────────────────────────────────────────────

        private struct AbilityOption
        {
            /// <summary>
            /// For Self, GlobalEffect, CellTarget and DirectionPick options, TargetNetId is 0;
            /// Facing is non-zero only for DirectionPick.
            /// </summary>
            public NetworkCompositeAbility Ability;
            public Vector2Int Anchor;
            public Vector2Int Facing;
            public uint TargetNetId;
        }

        private struct AiDecision
        {
            /// <summary>
            /// 0 none, 1 attack, 2 move-attack, 3 move, 4 ability; ProcessUnit switches on these
            /// codes.
            /// </summary>
            public int ActionType;
            public float Score;
            public UnitActionQuery.AttackTarget Attack;
            public UnitActionQuery.MoveAttackTarget MoveAttack;
            public UnitActionQuery.ReachableCell Move;
            public AbilityOption Ability;
            /// <summary>
            /// Actions, Context and Weights are returned so retreat and follow-up scoring can reuse
            /// what the decision used.
            /// </summary>
            public UnitActionQuery.ActionOptions Actions;
            public ScoringContext Context;
            public AIWeights Weights;
            public string SummaryLog;
            public string CandidatesLog;
            public string PerfLog;
            public string NoActionLog;
        }

        /// <summary>
        /// Enumerate all castable (anchor, facing, targetNetId) combinations for every
        /// composite ability the unit owns. Filters by AP, range, and line-of-sight so
        /// the scorer only sees options the server would actually accept. UnitTarget
        /// options are expanded per-target so each one is scored independently.
        /// </summary>
        private List<AbilityOption> CollectAbilityOptions(
            NetworkUnit unit,
            NetworkCompositeAbility[] compositeAbilities,
            ScoringContext context)
        {
            var options = new List<AbilityOption>();
            // Returns an empty list rather than null, so callers can iterate it directly.
            if (compositeAbilities == null || compositeAbilities.Length == 0) return options;

            ICell casterCell = unit.CurrentCell;
            if (casterCell == null) return options;

            foreach (var composite in compositeAbilities)
            {
                var def = composite.AbilityData;
                if (def == null) continue;
                // Abilities the unit cannot pay for are dropped before any targeting work.
                if (unit.ActionPoints < def.actionPointCost) continue;

                // The ability's range is derived from the unit's current attack range.
                int effectiveRange = def.GetEffectiveRange(unit.EffectiveAttackRange);
                var mode = def.targetingMode;

                switch (mode)
                {
                    // Self and global abilities yield one option anchored on the caster.
                    case TargetingMode.Self:
                    case TargetingMode.GlobalEffect:
                        options.Add(new AbilityOption { Ability = composite, Anchor = unit.CellPosition, Facing = Vector2Int.zero, TargetNetId = 0 });
                        break;

                    case TargetingMode.UnitTarget:
                        foreach (var enemy in context.Enemies)
                        {
                            if (enemy == null || enemy.IsPendingDeath) continue;
                            int dist = ManhattanDist(unit.CellPosition, enemy.CellPosition);
                            // Enemies must sit between minRange and the effective range, in grid
                            // steps.
                            if (dist > effectiveRange || dist < def.minRange) continue;
                            if (def.lineOfSight.requiresLineOfSight)
                            {
                                var tCell = enemy.CurrentCell;
                                if (tCell == null || !LineOfSightService.HasLineOfSight(
                                    casterCell, tCell, def.lineOfSight, unit.CellManager,
                                    unit.PlayerNumber, _unitLookup)) continue;
                            }
                            options.Add(new AbilityOption
                            {
                                Ability = composite,
                                Anchor = enemy.CellPosition,
                                Facing = Vector2Int.zero,
                                TargetNetId = enemy.netId
                            });
                        }
                        // Ally options are filtered only by range.
                        if (def.targeting.canTargetAllies)
                        {
                            foreach (var ally in context.Allies)
                            {
                                if (ally == null || ally.IsPendingDeath) continue;
                                int dist = ManhattanDist(unit.CellPosition, ally.CellPosition);
                                if (dist > effectiveRange) continue;
                                options.Add(new AbilityOption
                                {
                                    Ability = composite,
                                    Anchor = ally.CellPosition,
                                    Facing = Vector2Int.zero,
                                    TargetNetId = ally.netId
                                });
                            }
                        }
                        if (def.targeting.canTargetSelf)
                        {
                            options.Add(new AbilityOption
                            {
                                Ability = composite,
                                Anchor = unit.CellPosition,
                                Facing = Vector2Int.zero,
                                TargetNetId = unit.netId
                            });
                        }
                        break;

                    case TargetingMode.CellTarget:
                    {
                        // Scans the bounding square and keeps the Manhattan diamond; with range 2
                        // and minRange 1 that is 13 diamond cells minus the caster's own cell, so
                        // 12 anchors.
                        for (int dx = -effectiveRange; dx <= effectiveRange; dx++)
                        {
                            for (int dy = -effectiveRange; dy <= effectiveRange; dy++)
                            {
                                int dist = Mathf.Abs(dx) + Mathf.Abs(dy);
                                if (dist > effectiveRange || dist < def.minRange) continue;
                                var cellPos = unit.CellPosition + new Vector2Int(dx, dy);
                                if (def.lineOfSight.requiresLineOfSight && unit.CellManager != null)
                                {
                                    ICell targetCell = unit.CellManager.GetCellAt(
                                        new Vector2IntImpl(cellPos.x, cellPos.y));
                                    if (targetCell == null || !LineOfSightService.HasLineOfSight(
                                        casterCell, targetCell, def.lineOfSight,
                                        unit.CellManager, unit.PlayerNumber, _unitLookup)) continue;
                                }

                                options.Add(new AbilityOption
                                {
                                    Ability = composite,
                                    Anchor = cellPos,
                                    Facing = Vector2Int.zero,
                                    TargetNetId = 0
                                });
                            }
                        }
                        break;
                    }

                    // Modes not listed in this switch produce no options.
                    case TargetingMode.DirectionPick:
                        // Emit the 4 cardinal facings from the caster.
                        options.Add(new AbilityOption { Ability = composite, Anchor = unit.CellPosition, Facing = new Vector2Int(0, 1), TargetNetId = 0 });
                        options.Add(new AbilityOption { Ability = composite, Anchor = unit.CellPosition, Facing = new Vector2Int(0, -1), TargetNetId = 0 });
                        options.Add(new AbilityOption { Ability = composite, Anchor = unit.CellPosition, Facing = new Vector2Int(-1, 0), TargetNetId = 0 });
                        options.Add(new AbilityOption { Ability = composite, Anchor = unit.CellPosition, Facing = new Vector2Int(1, 0), TargetNetId = 0 });
                        break;
                }
            }

            return options;
        }

        /// <summary>
        /// Score one ability option by resolving its shape and summing the value of
        /// each effect on every unit inside it: damage and kills on enemies, a
        /// penalty for friendly fire, and heals weighted by missing health.
        /// </summary>
        private float ScoreAbilityOption(
            NetworkUnit unit,
            AbilityOption option,
            AIWeights weights,
            ScoringContext context)
        {
            var def = option.Ability.AbilityData;
            // float.MinValue never beats the starting best score, so an ability without effects is
            // never picked.
            if (def?.effects == null || def.effects.Length == 0) return float.MinValue;

            var shapeCells = AbilityShapeResolver.Resolve(def.shapeData, option.Anchor, option.Facing, unit.CellManager);
            if (shapeCells == null || shapeCells.Count == 0) return float.MinValue;

            float score = 0f;
            int affectedCount = 0;
            // A unit covering several shape cells is scored only once.
            var seen = new HashSet<uint>();
            foreach (var pos in shapeCells)
            {
                var target = _unitLookup.GetUnitAt(pos);
                if (target == null || target.IsPendingDeath || !seen.Add(target.netId)) continue;

                // The caster has the caster's player number, so it is never counted as an enemy.
                bool isEnemy = target.PlayerNumber != unit.PlayerNumber;
                bool isSelf = target == unit;
                bool isAlly = !isEnemy && !isSelf;

                foreach (var effect in def.effects)
                {
                    if (isSelf && !effect.affectSelf) continue;
                    if (isAlly && !effect.affectAllies) continue;
                    if (isEnemy && !effect.affectEnemies) continue;
                    // Counts unit-effect pairs that apply; a shape that touches no eligible unit
                    // is rejected below.
                    affectedCount++;

                    if (effect.effectType == AbilityEffectType.Damage)
                    {
                        if (isEnemy)
                        {
                            // Expected damage for the effect's damage type is scaled by the
                            // effect's multiplier; the kill bonus applies once the result covers
                            // the target's remaining health.
                            float damage = CombatFormulas.CalculateDamageExpected(unit, target, effect.damageType) * effect.damageMultiplier;
                            if (damage >= target.Health)
                                score += weights.KillBonus;
                            if (target.MaxHealth > 0f)
                            {
                                // For example, 30 damage against 100 max health adds 0.3 *
                                // DamageEfficiency.
                                score += weights.DamageEfficiency * (damage / target.MaxHealth);
                                float healthFraction = target.Health / target.MaxHealth;
                                // Favors wounded targets quadratically: at 25 of 100 health, 0.75
                                // squared = 0.5625 of FocusFire.
                                score += weights.FocusFire * (1f - healthFraction) * (1f - healthFraction);
                            }
                            // Non-lethal damage on a target already committed to this turn is
                            // penalized; lethal damage is not.
                            if (weights.CommitmentPenalty > 0f && context.CommittedTargets != null &&
                                context.CommittedTargets.Contains(target.netId) && damage < target.Health)
                            {
                                score -= weights.CommitmentPenalty;
                            }
                        }
                        else
                        {
                            // Each damage effect that lands on the caster or an ally costs a flat
                            // 400.
                            score -= 400f;
                        }
                    }
                    else if (effect.effectType == AbilityEffectType.Heal && !isEnemy)
                    {
                        // For example, healAmount 10 plus 20% of 100 max health gives 30; at 50 of
                        // 100 health the score rises by 60 * 0.5 + 30 * 0.5 = 45.
                        float healAmount = effect.healAmount + target.MaxHealth * effect.healPercentage;
                        float healthFraction = target.MaxHealth > 0f ? target.Health / target.MaxHealth : 1f;
                        score += 60f * (1f - healthFraction) + healAmount * 0.5f;
                    }
                }
            }

            if (affectedCount == 0) return float.MinValue;

            // Spreads the value over the AP spent; a score of 90 at cost 3 becomes 30, and costs
            // of 1 or less leave it unchanged.
            if (def.actionPointCost > 1f)
                score /= def.actionPointCost;

            // Adds noise up to half the role's noise scale, so near-equal options do not always
            // resolve the same way.
            score += ThreadSafeNoise(weights.NoiseScale * 0.5f);
            return score;
        }
    }
}
