using System;
using System.Collections.Generic;
using TacticsGame.Grid;
using TacticsGame.Network;
using TacticsGame.Units.Data;
using TacticsGame.Utilities;
using TurnBasedStrategyFramework.Common.Cells;
using UnityEngine;

namespace TacticsGame.AI
{
    /// <summary>
    /// Unified utility scorer for AI decisions.
    /// Uses role-based weight profiles to adjust scoring for different unit roles
    /// without modifying the core scoring logic (Open/Closed Principle).
    /// </summary>
    public static class AIUtilityScorer
    {
        // ------------------------------------------------------------------ //
        //  Context Building
        // ------------------------------------------------------------------ //

        public static ScoringContext BuildContext(NetworkUnit unit, UnitLookup lookup)
        {
            var enemies = new List<NetworkUnit>();
            var allies = new List<NetworkUnit>();
            foreach (var u in lookup.GetAllUnits())
            {
                // Dead and dying units are dropped here, so every list in the context holds only
                // live units at build time.
                if (u == null || u.IsPendingDeath || u.Health <= 0f) continue;
                if (u == unit) continue;
                if (u.PlayerNumber == unit.PlayerNumber) allies.Add(u);
                else enemies.Add(u);
            }

            var cellMgr = unit.CellManager;
            // float.MaxValue is the "no tanker front" sentinel. Scorers compare against it before
            // using the value. The evaluated unit is excluded from allies, so a tanker never sets
            // its own front.
            float tankerFrontDist = float.MaxValue;
            foreach (var ally in allies)
            {
                if (ally.UnitData?.aiRole != AIRole.Tanker) continue;
                // Cache the tanker's own distance to nearest enemy (used by ChokeRespect)
                float d = PathDistToNearestEnemy(ally.CurrentCell, enemies, cellMgr);
                if (d < tankerFrontDist) tankerFrontDist = d;
            }

            // Cache whether this unit is the nearest ally to any enemy (frontliner check)
            float unitDist = PathDistToNearestEnemy(unit.CurrentCell, enemies, cellMgr);
            // Starts true and is cleared only by an ally strictly closer to an enemy. With no
            // allies, no enemies or a tie, the unit counts as a frontliner.
            bool isFrontliner = true;
            foreach (var ally in allies)
            {
                float d = PathDistToNearestEnemy(ally.CurrentCell, enemies, cellMgr);
                if (d < unitDist) { isFrontliner = false; break; }
            }

            // Only these fields are set here. Choke, phase, idle turns, committed targets and the
            // defense cache keep whatever values the ScoringContext type gives them.
            return new ScoringContext
            {
                Enemies        = enemies,
                Allies         = allies,
                TankerFrontDist = tankerFrontDist,
                IsUnitFrontliner = isFrontliner,
                CellManager    = cellMgr,
            };
        }

        // ------------------------------------------------------------------ //
        //  Role Weight Profiles
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Returns weights tuned for the unit's AIRole.
        /// These bias the scorer toward behaviors that make tactical sense for the role.
        ///
        /// Tanker positioning at choke points depends on urgency:
        /// - Frontliner or near a choke: Tanker — holds the choke actively.
        /// - Otherwise: TankerAdvancing — moves forward.
        /// </summary>
        public static AIWeights GetRoleWeights(NetworkUnit unit, ScoringContext context)
        {
            // A unit without UnitData is scored as Default.
            AIRole role = unit.UnitData != null ? unit.UnitData.aiRole : AIRole.Default;

            AIWeights w;
            if (role == AIRole.Tanker)
            {
                bool nearChoke = IsNearAnyChoke(unit.CellPosition, context.Choke);
                w = (context.IsUnitFrontliner || nearChoke) ? AIWeights.Tanker : AIWeights.TankerAdvancing;
            }
            else
            {
                w = role switch
                {
                    AIRole.Skirmisher => AIWeights.Skirmisher,
                    AIRole.Ranged     => AIWeights.Ranged,
                    _                 => AIWeights.Default,
                };
            }

            // Health-scaled safety — injured units become more cautious.
            float healthPct = unit.MaxHealth > 0 ? unit.Health / unit.MaxHealth : 1f;
            // 1 at full HP, 2 at half HP and 3 at 0 HP.
            float healthMult = 1f + (1f - healthPct) * 2f;
            w.SafetyPenalty *= healthMult;

            // Strength-ratio scaling — weaker side plays safe, stronger side pushes.
            if (context.Enemies.Count > 0)
            {
                // The +1 counts the evaluated unit, which BuildContext leaves out of Allies. For
                // example, 2 allies against 4 enemies gives 3/4 = 0.75.
                int totalAllies  = context.Allies.Count + 1;
                int totalEnemies = context.Enemies.Count;
                float ratio = (float)totalAllies / totalEnemies;

                // At 0.75 the safety penalty is multiplied by 1.375 and approach by 0.75. Ratios
                // from 1 to 1.5 leave the weights unchanged.
                if (ratio < 1f)
                {
                    float weakness = 1f - ratio;
                    w.SafetyPenalty *= 1f + weakness * 1.5f;
                    w.ApproachProgress *= ratio;
                }
                else if (ratio > 1.5f)
                {
                    w.KillBonus *= 1.2f;
                    w.ApproachProgress *= 1.3f;
                }
            }

            // Stall-breaker: grows with idleTurns, independent of team phase.
            if (context.IdleTurns >= 1)
            {
                // Capped at 5 idle turns. At the cap, approach is multiplied by 2.5 and the choke
                // bonus by 0.25, so the 0.1 floor is not reached.
                float idleScale = Mathf.Min(context.IdleTurns, 5);
                w.ApproachProgress *= 1f + idleScale * 0.3f;
                w.ChokeBonus       *= Mathf.Max(0.1f, 1f - idleScale * 0.15f);
            }

            // ---- Engage phase: damage trading philosophy ----
            // Fires based on CONTACT, not on reaching any specific cell.
            if (context.Phase == TeamPhase.Engage)
            {
                // Saturates once half the team is engaged. At full engagement, approach is
                // multiplied by 1.8, the choke bonus by 0.3 and safety by 0.85.
                float eng = Mathf.Clamp01(context.EngagedRatio * 2f);
                w.ApproachProgress *= 1f + eng * 0.8f;
                w.ChokeBonus       *= 1f - eng * 0.7f;
                w.SafetyPenalty    *= 1f - eng * 0.15f;
            }

            return w;
        }

        // ------------------------------------------------------------------ //
        //  Unified Scoring
        // ------------------------------------------------------------------ //

        public static float ScoreAttack(NetworkUnit unit,
            UnitActionQuery.AttackTarget target,
            AIWeights weights,
            ScoringContext context)
        {
            // Skip dying targets so the AI doesn't queue a second attack on a
            // unit that has already been killed but is still waiting to be removed.
            if (target.Target == null || target.Target.IsPendingDeath)
                return float.MinValue;
            float rawDmg   = target.EstimatedDamage;
            float maxHp    = target.Target.MaxHealth;
            float curHp    = target.Target.Health;
            float score    = 0f;

            // Uses >= so exactly lethal damage counts as a kill.
            if (rawDmg >= curHp) score += weights.KillBonus;
            if (maxHp > 0)
            {
                score += weights.DamageEfficiency * (rawDmg / maxHp);
                float hpFrac = curHp / maxHp;
                // Quadratic in missing HP. A target at 50% HP adds 0.25x FocusFire and one at 10%
                // adds 0.81x, so nearly dead targets stand out sharply.
                score += weights.FocusFire * (1f - hpFrac) * (1f - hpFrac);
            }

            // Priority-target bonus: rank targets by their strongest offensive
            // stat. EffectiveStr is melee/physical damage, EffectiveIntelligence
            // is spell/support damage, EffectiveDex is the remaining threat stat.
            float maxOffense = Mathf.Max(
                Mathf.Max(target.Target.EffectiveStr, target.Target.EffectiveIntelligence),
                target.Target.EffectiveDex);
            score += maxOffense * 3f;

            // Matchup bonus: magic attackers prefer targets whose DEF clearly
            // exceeds their RES; physical attackers prefer the reverse.
            if (unit.EffectiveIntelligence > unit.EffectiveStr &&
                target.Target.EffectiveDef > target.Target.EffectiveRes + 3)
            {
                score += 20f;
            }
            else if (unit.EffectiveStr >= unit.EffectiveIntelligence &&
                     target.Target.EffectiveRes > target.Target.EffectiveDef + 3)
            {
                score += 20f;
            }

            // The penalty applies only when this hit would not kill. Finishing a target already
            // committed to by others is never discouraged.
            if (weights.CommitmentPenalty > 0f &&
                context.CommittedTargets != null &&
                context.CommittedTargets.Contains(target.Target.netId) &&
                rawDmg < curHp)
            {
                score -= weights.CommitmentPenalty;
            }

            // Protects fragile ranged archetypes from chip-trading with melee
            // frontliners. Expected counter uses the physical damage formula.
            //
            // Reach-scaled: the counterstrike only fires when the attacker is in the
            // target's own attack range, so weight by how likely the AI is to be
            // in that range after acting:
            //   - directly in range      -> full weight
            //   - one enemy-move from it -> discounted
            //   - beyond that            -> minimal weight
            if (weights.CounterstrikePenalty > 0f)
            {
                float expectedCounter = Combat.CombatFormulas.CalculateDamageExpected(
                    target.Target, unit, Abilities.Effects.DamageType.Physical);
                // For example, an expected counter of 20 against 100 max HP with a reach scale of
                // 0.3 subtracts 0.06x CounterstrikePenalty.
                float hpFrac = unit.MaxHealth > 0 ? expectedCounter / unit.MaxHealth : 0f;
                float reachScale = CounterstrikeReachScale(unit.CellPosition, target.Target);
                score -= weights.CounterstrikePenalty * hpFrac * reachScale;
            }

            int myRange = unit.EffectiveAttackRange;
            if (myRange > 1)
            {
                // Flat +15 for any unit whose attack range exceeds 1, whatever the target.
                score += 15f;
            }

            score += Noise(weights);
            return score;
        }

        public static float ScoreMoveAttack(NetworkUnit unit,
            UnitActionQuery.MoveAttackTarget target,
            AIWeights weights,
            ScoringContext context)
        {
            // Skip dying targets (see ScoreAttack).
            if (target.Target == null || target.Target.IsPendingDeath)
                return float.MinValue;
            float predicted = target.EstimatedDamage;
            float maxHp = target.Target.MaxHealth;
            float curHp = target.Target.Health;
            float score = 0f;

            if (predicted >= curHp) score += weights.KillBonus;
            if (maxHp > 0)
            {
                score += weights.DamageEfficiency * (predicted / maxHp);
                float hpFrac = curHp / maxHp;
                score += weights.FocusFire * (1f - hpFrac) * (1f - hpFrac);
            }

            // Priority-target bonus — identical logic to ScoreAttack above.
            float maxOffense = Mathf.Max(
                Mathf.Max(target.Target.EffectiveStr, target.Target.EffectiveIntelligence),
                target.Target.EffectiveDex);
            score += maxOffense * 3f;

            if (unit.EffectiveIntelligence > unit.EffectiveStr &&
                target.Target.EffectiveDef > target.Target.EffectiveRes + 3)
            {
                score += 20f;
            }
            else if (unit.EffectiveStr >= unit.EffectiveIntelligence &&
                     target.Target.EffectiveRes > target.Target.EffectiveDef + 3)
            {
                score += 20f;
            }

            if (weights.CommitmentPenalty > 0f &&
                context.CommittedTargets != null &&
                context.CommittedTargets.Contains(target.Target.netId) &&
                predicted < curHp)
            {
                score -= weights.CommitmentPenalty;
            }

            // See ScoreAttack above — identical counterstrike-risk math for move-attacks,
            // measured from the approach cell the attacker would end up standing on.
            if (weights.CounterstrikePenalty > 0f)
            {
                float expectedCounter = Combat.CombatFormulas.CalculateDamageExpected(
                    target.Target, unit, Abilities.Effects.DamageType.Physical);
                float hpFrac = unit.MaxHealth > 0 ? expectedCounter / unit.MaxHealth : 0f;
                float reachScale = CounterstrikeReachScale(target.ApproachCell, target.Target);
                score -= weights.CounterstrikePenalty * hpFrac * reachScale;
            }

            // Like ScoreAttack, but distance-based terms are measured from the approach cell, not
            // the current cell.
            AIRole roleAtk = unit.UnitData != null ? unit.UnitData.aiRole : AIRole.Default;

            // Safety: threat at the approach cell.
            ICell approachCellRef = target.ApproachCellRef;
            float attackThreat = ComputeThreat(approachCellRef, context.Enemies);
            // Ranged units behind the tanker's front face reduced threat.
            if (roleAtk == AIRole.Ranged && context.TankerFrontDist < float.MaxValue &&
                PathDistToNearestEnemy(approachCellRef, context.Enemies, context.CellManager)
                    > context.TankerFrontDist)
            {
                attackThreat *= 0.4f;
            }
            score -= weights.SafetyPenalty * attackThreat;

            // Tanker discipline — units that respect the tanker's front are
            // penalized for landing past it.
            score -= ChokeViolationPenalty(unit.CurrentCell, approachCellRef, weights, context);
            score += ChokePositionBonus(unit, approachCellRef, weights, context);

            // Skirmisher-only: cohesion and anchor-hugging.
            if (roleAtk == AIRole.Skirmisher && weights.ChokeRespect > 0f &&
                context.Allies.Count > 0)
            {
                // Extra penalty beyond 4 tiles from the nearest ally. For example, 6 tiles costs
                // ChokeRespect x 24.
                float allyDist = GetMinAllyDist(target.ApproachCell, context.Allies);
                if (allyDist > 4f)
                    score -= weights.ChokeRespect * (allyDist - 4f) * 12f;

                NetworkUnit tanker = GetNearestTanker(context.Allies);
                if (tanker != null)
                {
                    // Tanker distances of 4 or less are neutral. At 6 the penalty is 16.
                    int tDist = ManhattanDist(target.ApproachCell, tanker.CellPosition);
                    if (tDist >= 5)
                        score -= (tDist - 4) * 8f;
                }
            }

            if (roleAtk == AIRole.Ranged && context.Allies.Count > 0)
            {
                float allyDist = GetMinAllyDist(target.ApproachCell, context.Allies);
                if (allyDist > 3f)
                {
                    float nearestDist = PathDistToNearestEnemy(approachCellRef, context.Enemies, context.CellManager);
                    // Same urgency curve as in ScoreMove. tScale is 15 when an enemy is within 8,
                    // 10 at 12 or more, linear between.
                    float tScale = Mathf.Lerp(10f, 15f,
                        Mathf.Clamp01(1f - (nearestDist - 8f) / 4f));
                    score -= (allyDist - 3f) * tScale;
                }
            }

            // Positioning bonus for the approach cell, by the unit's role.
            if (weights.PositioningBonus > 0f)
            {
                score += ComputePositioningScore(unit, target.ApproachCell,
                    context.Enemies, roleAtk, weights, context);
            }

            // Tanker shielding plus a saturation bonus so the tanker can hold
            // multiple attackers at once.
            if (roleAtk == AIRole.Tanker)
            {
                score += ComputeShieldingBonus(target.ApproachCell, context);
                // A distance of 0 counts too, so an enemy on the same cell is included.
                score += CountAdjacentEnemies(target.ApproachCell, context.Enemies) * 5f;
            }

            // Per-candidate protectee defense signal (see ComputeDefenseBonusByCell),
            // scaled by the profile's ProtecteeDefense weight.
            if (weights.ProtecteeDefense > 0f &&
                context.DefenseBonusByCell != null &&
                context.DefenseBonusByCell.TryGetValue(target.ApproachCell, out float defBonus))
            {
                score += weights.ProtecteeDefense * defBonus;
            }

            score += Noise(weights);
            return score;
        }

        public static float ScoreMove(NetworkUnit unit,
            UnitActionQuery.ReachableCell cell,
            AIWeights weights,
            ScoringContext context)
        {
            // With no enemies, every move scores 0 and nothing separates the candidates.
            if (context.Enemies.Count == 0) return 0f;

            float currentEnemyDist = PathDistToNearestEnemy(unit.CurrentCell, context.Enemies, context.CellManager);
            float newEnemyDist     = PathDistToNearestEnemy(cell.Cell, context.Enemies, context.CellManager);
            AIRole roleMove = unit.UnitData != null ? unit.UnitData.aiRole : AIRole.Default;

            // Units that respect the tanker's front earn no approach credit for
            // closing in past it: the new distance is capped at the tanker's.
            float effectiveNewEnemyDist = newEnemyDist;
            // Distance is capped at the tanker's, so stepping past the front earns no more
            // approach credit than reaching it. ChokeViolationPenalty adds the cost of going past.
            if (weights.ChokeRespect > 0f &&
                context.TankerFrontDist < float.MaxValue &&
                newEnemyDist < context.TankerFrontDist)
                effectiveNewEnemyDist = context.TankerFrontDist;

            // ApproachDelta is positive when the move brings the unit closer, measured in path
            // cost.
            float score = weights.ApproachProgress * ApproachDelta(currentEnemyDist, effectiveNewEnemyDist);

            float threat = ComputeThreat(cell.Cell, context.Enemies);
            if (roleMove == AIRole.Ranged && context.TankerFrontDist < float.MaxValue &&
                PathDistToNearestEnemy(cell.Cell, context.Enemies, context.CellManager) > context.TankerFrontDist)
            {
                threat *= 0.4f;
            }
            score -= weights.SafetyPenalty * threat;

            if (roleMove == AIRole.Ranged && unit.EffectiveAttackRange > 1)
            {
                // Ranged units (mage/archer): bonus for moving into attack range,
                // smaller bonus for closing the gap.
                float currentDist = PathDistToNearestEnemy(unit.CurrentCell, context.Enemies, context.CellManager);
                float destDist    = PathDistToNearestEnemy(cell.Cell, context.Enemies, context.CellManager);
                // Path cost is compared directly against attack range in tiles. The two branches
                // are exclusive, so entering range pays 40 and merely closing in pays 30.
                if (currentDist > unit.EffectiveAttackRange && destDist <= unit.EffectiveAttackRange)
                    score += 40f;
                else if (currentDist > unit.EffectiveAttackRange && destDist < currentDist)
                    score += 30f;
            }

            // Choke response — "lead, don't abandon the tanker."
            score -= ChokeViolationPenalty(unit.CurrentCell, cell.Cell, weights, context);
            score += ChokePositionBonus(unit, cell.Cell, weights, context);

            if (weights.PositioningBonus > 0f)
            {
                score += ComputePositioningScore(unit, cell.Position,
                    context.Enemies, roleMove, weights, context);
            }

            // Role-specific position adjustments
            if (roleMove == AIRole.Skirmisher && context.Allies.Count > 0)
            {
                // Proximity: landing near allies is safer.
                float allyDist = GetMinAllyDist(cell.Position, context.Allies);
                // Ally distance is Manhattan distance. A unit at 3 to 4 tiles gets neither the
                // bonus nor the penalty.
                if (allyDist <= 2f)
                    score += 10f;
                if (allyDist > 4f)
                    score -= (allyDist - 4f) * 8f;

                // Tanker cohesion: skirmisher prefers landing close to the tanker.
                NetworkUnit tanker = GetNearestTanker(context.Allies);
                if (tanker != null)
                {
                    int tDist = ManhattanDist(cell.Position, tanker.CellPosition);
                    // Distances 3 and 4 from the tanker are neutral. At 6 the penalty is 20.
                    if (tDist == 1)
                        score += 15f; // adjacent to tanker — cohesive flank
                    else if (tDist == 2)
                        score += 8f;  // near tanker — still cohesive
                    else if (tDist >= 5)
                        score -= (tDist - 4) * 10f; // too far from tanker
                }
            }

            // Ranged positioning: stay near allies for protection.
            if (roleMove == AIRole.Ranged && context.Allies.Count > 0)
            {
                float allyDist = GetMinAllyDist(cell.Position, context.Allies);
                if (allyDist > 3f)
                {
                    // Urgency scales up as enemies get closer:
                    // far from enemies (dist=8) → tScale=10
                    // enemy close (dist=4)      → tScale=15
                    float nearestDist = PathDistToNearestEnemy(cell.Cell, context.Enemies, context.CellManager);
                    // Worked from the code: the Lerp parameter is 1 - (d - 8) / 4, clamped to
                    // 0..1. A nearest enemy at 8 or closer gives 15, at 10 gives 12.5, and at 12
                    // or farther gives 10. An unreachable enemy (float.MaxValue) gives 10.
                    float tScale = Mathf.Lerp(10f, 15f,
                        Mathf.Clamp01(1f - (nearestDist - 8f) / 4f));
                    score -= (allyDist - 3f) * tScale;
                }
            }

            // Tanker: reward standing between enemies and allies.
            if (roleMove == AIRole.Tanker)
            {
                score += ComputeShieldingBonus(cell.Position, context);
                // Saturation: reward holding several attackers at once.
                score += CountAdjacentEnemies(cell.Position, context.Enemies) * 5f;
            }

            // Non-ranged units: bonus for stepping into attack range while
            // action points remain.
            if (roleMove != AIRole.Ranged && unit.ActionPoints > 0f)
            {
                float currentDist = PathDistToNearestEnemy(unit.CurrentCell, context.Enemies, context.CellManager);
                float destDist    = PathDistToNearestEnemy(cell.Cell, context.Enemies, context.CellManager);
                if (currentDist > unit.EffectiveAttackRange && destDist <= unit.EffectiveAttackRange)
                    score += 30f;
            }

            // Per-candidate protectee defense signal (see ComputeDefenseBonusByCell).
            // Positive for cells that keep protectees out of enemy reach,
            // negative for cells that bring them into reach.
            if (weights.ProtecteeDefense > 0f &&
                context.DefenseBonusByCell != null &&
                context.DefenseBonusByCell.TryGetValue(cell.Position, out float moveDefBonus))
            {
                score += weights.ProtecteeDefense * moveDefBonus;
            }

            score += Noise(weights);
            return score;
        }

        public static float ScoreRetreat(NetworkUnit unit,
            UnitActionQuery.ReachableCell cell,
            AIWeights weights,
            ScoringContext context)
        {
            if (context.Enemies.Count == 0) return 0f;

            float currentThreat = ComputeThreat(unit.CurrentCell, context.Enemies);
            float retreatThreat = ComputeThreat(cell.Cell, context.Enemies);
            // Positive when the destination is less threatened than the current cell. Retreat
            // scores are therefore relative to staying put.
            float score         = weights.SafetyPenalty * (currentThreat - retreatThreat);

            AIRole retRole = unit.UnitData != null ? unit.UnitData.aiRole : AIRole.Default;
            if (weights.PositioningBonus > 0f && unit.EffectiveAttackRange > 1)
            {
                NetworkUnit nearest = GetNearestEnemy(cell.Position, context.Enemies);
                if (nearest != null)
                {
                    int dist      = ManhattanDist(cell.Position, nearest.CellPosition);
                    // One step inside max range, floored at 1. For example, range 3 gives a target
                    // distance of 2. Farther cells still get a quarter of that bonus.
                    int targetMin = Mathf.Max(1, unit.EffectiveAttackRange - 1);
                    if (dist == targetMin)
                        score += weights.PositioningBonus * 2f;
                    else if (dist > targetMin)
                        score += weights.PositioningBonus * 0.5f;
                }
            }

            // Skirmisher retreat: prefer cells behind the tanker's front.
            if (retRole == AIRole.Skirmisher)
            {
                if (context.TankerFrontDist < float.MaxValue &&
                    PathDistToNearestEnemy(cell.Cell, context.Enemies, context.CellManager)
                        > context.TankerFrontDist)
                {
                    score += 25f;
                }

                // Proximity: disengaging near allies is safer.
                if (context.Allies.Count > 0 &&
                    GetMinAllyDist(cell.Position, context.Allies) <= 2f)
                    score += 10f;
            }

            // Noise is halved for retreats.
            score += Noise(weights) * 0.5f;
            return score;
        }

        // ------------------------------------------------------------------ //
        //  Choke-Point Positioning
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Bonus for a landing position based on choke-point proximity and the
        /// unit's AI role. Landing on a choke gets the full role-scaled bonus;
        /// landing next to one gets a reduced bonus. Both are scaled by urgency
        /// (how close the nearest enemy is).
        ///
        /// Generalizes to any map/size via per-choke width:
        ///   Width 1 — bottleneck    |  Width 2 — doorway    |  Width 3+ — corridor
        /// </summary>
        private static float ChokePositionBonus(NetworkUnit unit,
            ICell landingCell,
            AIWeights weights,
            ScoringContext context)
        {
            if (weights.ChokeBonus <= 0f) return 0f;
            // Nothing is scored without choke data or when the weight has been reduced to 0 or
            // below, for example by the stall-breaker or the engage phase.
            if (context.Choke.Points == null || context.Choke.Points.Count == 0) return 0f;

            AIRole role = unit.UnitData != null ? unit.UnitData.aiRole : AIRole.Default;
            float bonus = 0f;
            Vector2Int landingPos = new Vector2Int(landingCell.GridCoordinates.x, landingCell.GridCoordinates.y);

            // Urgency window: a unit already near a choke only values it when
            // enemies are close; one approaching a choke values it from farther out.
            bool alreadyDefending = IsNearAnyChoke(unit.CellPosition, context.Choke);
            foreach (var point in context.Choke.Points)
            {
                int dist = ManhattanDist(landingPos, point.Position);
                // Only the choke cell itself (full weight) and its four orthogonal neighbours (0.4
                // weight) count. Bonuses from several nearby chokes add up.
                if (dist > 1) continue;

                float roleMul = GetChokeRoleMultiplier(role, point.Width);
                float proximityMul = dist == 0 ? 1f : 0.4f;
                float threatDist = PathDistToNearestEnemy(landingCell, context.Enemies, context.CellManager);
                // A unit already defending is urgent at path distance 4 or less, drops to 0 at 10,
                // and is 0.5 at 7. An approaching unit uses the window from 6 to 12.
                float urgency = alreadyDefending
                    ? Mathf.Clamp01(1f - (threatDist - 4f) / 6f)
                    : Mathf.Clamp01(1f - (threatDist - 6f) / 6f);
                bonus += weights.ChokeBonus * point.Score * roleMul * proximityMul * urgency;
            }

            return bonus;
        }

        /// <summary>
        /// Multiplier on the choke bonus by role and choke width. Tankers get
        /// the strongest pull toward narrow chokes; ranged units get little or none.
        /// </summary>
        private static float GetChokeRoleMultiplier(AIRole role, int width)
        {
            // Any width other than 1 or 2 uses the corridor row.
            return width switch
            {
                1 => role switch
                {
                    AIRole.Tanker    =>  2.0f,
                    AIRole.Skirmisher =>  0.2f,
                    AIRole.Ranged    =>  0.0f, // no nudge; ChokeRespect handles ranged units
                    _               =>  0.4f,
                },
                2 => role switch
                {
                    AIRole.Tanker    =>  1.5f,
                    AIRole.Skirmisher =>  1.2f,
                    AIRole.Ranged    =>  0.1f,
                    _               =>  0.7f,
                },
                _ => role switch // width 3+ corridor
                {
                    AIRole.Tanker    =>  0.4f,
                    AIRole.Skirmisher =>  0.4f,
                    AIRole.Ranged    =>  0.05f,
                    _               =>  0.25f,
                },
            };
        }

        /// <summary>
        /// Scores how well a landing cell positions this unit for follow-up attacks:
        /// - Attack range above 1: prefer landing at range-1 from the nearest enemy, avoid adjacency.
        /// - Skirmisher: prefer landing near the weakest enemy, plus a flank bonus off the tanker's line.
        /// - Otherwise: 0 (ApproachProgress handles positioning).
        /// </summary>
        private static float ComputePositioningScore(NetworkUnit unit,
            Vector2Int landingPos,
            List<NetworkUnit> enemies,
            AIRole role,
            AIWeights weights,
            ScoringContext context = default)
        {
            if (enemies.Count == 0) return 0f;

            // Ranged: favor the range band one step inside max range and
            // penalize sitting adjacent to the enemy.
            if (unit.EffectiveAttackRange > 1)
            {
                NetworkUnit nearest = GetNearestEnemy(landingPos, enemies);
                if (nearest == null) return 0f;
                int dist = ManhattanDist(landingPos, nearest.CellPosition);
                int optimalDist = Mathf.Max(1, unit.EffectiveAttackRange - 1);
                // The equality test comes before the adjacency test. At range 2 the optimal
                // distance is 1, so an adjacent landing gets the +2x bonus rather than the
                // penalty. At range 3 or more, adjacency is penalized and other distances score 0.
                if (dist == optimalDist)
                    return weights.PositioningBonus * 2f;
                if (dist <= 1)
                    return -weights.PositioningBonus;
                return 0f;
            }

            // Skirmisher: Target the weakest enemy.
            if (role == AIRole.Skirmisher)
            {
                NetworkUnit priority = GetWeakestEnemy(enemies);
                if (priority == null) return 0f;

                int distToPriority     = ManhattanDist(landingPos, priority.CellPosition);
                float bonus            = 0f;
                if (distToPriority <= 1)
                    bonus = weights.PositioningBonus * 2f; // Adjacent flank
                else if (distToPriority <= 2)
                    bonus = weights.PositioningBonus;

                NetworkUnit nearestEnemy = GetNearestEnemy(landingPos, enemies);
                // TankerFrontDist below MaxValue means BuildContext found a live tanker ally.
                // Without one, no flank bonus is given.
                if (nearestEnemy != null && context.TankerFrontDist < float.MaxValue)
                {
                    NetworkUnit tanker = GetNearestTanker(context.Allies);
                    if (tanker != null)
                    {
                        Vector2Int enemyPos = nearestEnemy.CellPosition;
                        Vector2Int toTanker = tanker.CellPosition - enemyPos;
                        Vector2Int toLanding = landingPos - enemyPos;
                        // The cross product magnitude is twice the area of the
                        // enemy-tanker-landing triangle. It is 0 when the landing cell lies on the
                        // line through the enemy and the tanker. For example, cross 2 adds 1.0x
                        // the bonus, and it is capped at 1.5x from cross 3 upward.
                        float cross     = Mathf.Abs(toTanker.x * toLanding.y - toTanker.y * toLanding.x);
                        if (cross > 0)
                            bonus += weights.PositioningBonus * Mathf.Min(cross * 0.5f, 1.5f);
                    }
                }

                return bonus;
            }

            return 0f;
        }

        private static float ComputeThreat(ICell cell, List<NetworkUnit> enemies)
        {
            // A null cell reports no threat.
            if (cell == null) return 0f;
            float total = 0f;
            Vector2Int pos = new Vector2Int(cell.GridCoordinates.x, cell.GridCoordinates.y);

            foreach (var enemy in enemies)
            {
                if (enemy == null || enemy.IsPendingDeath || enemy.CurrentCell == null) continue;

                // Threat is scaled by the enemy's damage potential rather than
                // treated as a flat binary.
                float dmgFactor = Mathf.Max(0.5f, Mathf.Max(enemy.EffectiveStr, enemy.EffectiveIntelligence) / 4f);

                int dist = ManhattanDist(pos, enemy.CellPosition);
                // A hard threat uses Manhattan distance within attack range. A soft threat uses
                // path cost within range plus this turn's movement and counts at 35%.
                if (dist <= enemy.EffectiveAttackRange)
                    total += dmgFactor;
                else
                {
                    // An enemy without pathfinding adds only hard threat.
                    if (enemy.Pathfinding == null) continue;
                    float cost = enemy.Pathfinding.GetCostTo(cell);
                    if (cost < float.MaxValue && cost <= enemy.EffectiveAttackRange + enemy.EffectiveMaxMovementPointsThisTurn)
                        // Soft threat: the enemy can reach this cell this turn.
                        total += 0.35f * dmgFactor;
                }
            }
            return total;
        }

        /// <summary>
        /// Tanker-centric discipline: units that respect the tanker's front
        /// (ChokeRespect > 0) shouldn't land past it. This penalty fires when
        /// the landing cell is closer to the enemy than the tanker is —
        /// proportional to how far past, so edging 1 tile beyond isn't
        /// punished as hard as going 3 tiles past.
        /// </summary>
        private static float ChokeViolationPenalty(ICell currentCell,
            ICell landingCell,
            AIWeights weights,
            ScoringContext context)
        {
            if (weights.ChokeRespect <= 0f) return 0f;
            if (context.TankerFrontDist >= float.MaxValue) return 0f;

            float landingDist = PathDistToNearestEnemy(landingCell, context.Enemies, context.CellManager);
            // An unreachable landing cell is never penalized.
            if (landingDist >= float.MaxValue) return 0f;

            // The penalty is linear up to one tile past the front and quadratic after, and it is
            // continuous at 1. For example, 0.5 past costs 0.5R, 1 past costs R, and 3 past costs
            // 5R.
            if (landingDist < context.TankerFrontDist)
            {
                float overshoot = context.TankerFrontDist - landingDist;
                if (overshoot <= 1f)
                    return weights.ChokeRespect * overshoot;
                float extra = overshoot - 1f;
                return weights.ChokeRespect * (1f + extra * extra);
            }
            return 0f;
        }

        private static float ApproachDelta(float currentDist, float newDist)
        {
            bool curUnreachable = currentDist >= float.MaxValue;
            bool newUnreachable = newDist >= float.MaxValue;
            if (curUnreachable && newUnreachable) return 0f;
            // Fixed ±12 for moves that change reachability, since a real difference cannot be
            // computed when one side is float.MaxValue.
            if (curUnreachable) return 12f;
            if (newUnreachable) return -12f;
            return currentDist - newDist;
        }

        /// <summary>
        /// True if the given position is adjacent (Manhattan ≤ 1) to any known
        /// choke point.
        /// </summary>
        private static bool IsNearAnyChoke(Vector2Int pos, ChokeData choke)
        {
            if (choke.Points == null) return false;
            foreach (var point in choke.Points)
            {
                // Distance 0 counts, so standing on a choke is "near" it.
                if (ManhattanDist(pos, point.Position) <= 1)
                    return true;
            }
            return false;
        }

        private static float GetMinAllyDist(Vector2Int pos, List<NetworkUnit> allies)
        {
            float minDist = float.MaxValue;
            foreach (var a in allies)
            {
                if (a == null || a.IsPendingDeath) continue;
                float d = ManhattanDist(pos, a.CellPosition);
                if (d < minDist) minDist = d;
            }
            // Returns 0 when there is no live ally, so to callers "no ally" reads the same as
            // "next to an ally".
            return minDist == float.MaxValue ? 0f : minDist;
        }

        // ------------------------------------------------------------------ //
        //  Protectee defense (symmetric-difference scalar)
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Allies whose survival the AI cares about: Ranged allies AND any ally
        /// currently below 40% HP. Empty list if there are no protectees this turn.
        /// </summary>
        public static List<NetworkUnit> GetProtectees(NetworkUnit evaluatedUnit, ScoringContext context)
        {
            var result = new List<NetworkUnit>();
            foreach (var a in context.Allies)
            {
                if (a == null || a.IsPendingDeath || a == evaluatedUnit) continue;
                // Ranged allies are always protectees. Others qualify only below 40% HP, and
                // exactly 40% does not count.
                if (a.UnitData?.aiRole == AIRole.Ranged)
                    result.Add(a);
                else if (a.MaxHealth > 0 && a.Health / a.MaxHealth < 0.4f)
                    result.Add(a);
            }
            return result;
        }

        /// <summary>
        /// Minimum enemy movement cost required to attack the protectee —
        /// i.e. the cost to move to any of its valid attack cells. Float.MaxValue
        /// if the enemy can't reach any attack cell this turn. Uses the enemy's
        /// own Pathfinding, so movement type and obstacles are accounted for.
        /// </summary>
        public static float MinEnemyAttackCostToProtectee(NetworkUnit enemy,
            NetworkUnit protectee,
            ICellManager cellMgr)
        {
            if (enemy?.Pathfinding == null || protectee?.CurrentCell == null || cellMgr == null)
                return float.MaxValue;

            // Range is floored at 1. Every cell within Manhattan distance range of the protectee
            // is tried, including its own cell. Range 2 covers 13 cells, and cells off the map are
            // skipped.
            int range = Mathf.Max(1, enemy.EffectiveAttackRange);
            float min = float.MaxValue;
            Vector2Int t = protectee.CellPosition;
            for (int dx = -range; dx <= range; dx++)
            for (int dy = -range; dy <= range; dy++)
            {
                if (Mathf.Abs(dx) + Mathf.Abs(dy) > range) continue;
                ICell atk = cellMgr.GetCellAt(new TurnBasedStrategyFramework.Common.Utilities.Vector2IntImpl(t.x + dx, t.y + dy));
                if (atk == null) continue;
                float c = enemy.Pathfinding.GetCostTo(atk);
                if (c < min) min = c;
            }
            // Stays float.MaxValue when no attack cell exists or none has a lower cost.
            return min;
        }

        /// <summary>
        /// Pre-computes a symmetric-difference defense bonus per candidate cell:
        /// record baseline per-enemy reach to each protectee, then for each
        /// candidate invoke preWarmWithHypothetical (caller places the unit at
        /// the candidate and refreshes pathfinding), read the per-enemy reach
        /// again, and finally invoke preWarmBaseline.
        ///
        /// Per candidate score = Σ_enemies Σ_protectees (hypo_reach − baseline_reach),
        /// clamped per term and weighted by enemy damage potential. Writes into
        /// `output` (also pre-cleared).
        /// </summary>
        public static void ComputeDefenseBonusByCell(
            NetworkUnit evaluatedUnit,
            List<Vector2Int> candidates,
            ICellManager cellMgr,
            ScoringContext context,
            Action<NetworkUnit, Vector2Int> preWarmWithHypothetical,
            Action preWarmBaseline,
            Dictionary<Vector2Int, float> output)
        {
            // Cleared first so entries from an earlier unit never leak in. On the early returns
            // below the dictionary stays empty, so TryGetValue in the scorers misses and no
            // defense bonus is added.
            output.Clear();
            if (evaluatedUnit == null || candidates == null || candidates.Count == 0) return;

            var enemies = context.Enemies;
            if (enemies == null || enemies.Count == 0) return;

            List<NetworkUnit> protectees = GetProtectees(evaluatedUnit, context);
            if (protectees.Count == 0) return;

            // Baseline per-enemy reach to each protectee, computed once before
            // the candidate loop.
            var baseline = new Dictionary<uint, Dictionary<uint, float>>();
            // Closest enemy reach to any protectee under baseline; used by the
            // horizon gate below.
            float minEnemyReach = float.MaxValue;
            // The baseline is read from enemy pathfinding as it stands on entry, before any
            // hypothetical placement. It must therefore describe the real board.
            foreach (var enemy in enemies)
            {
                if (enemy == null || enemy.IsPendingDeath) continue;
                var row = new Dictionary<uint, float>();
                foreach (var p in protectees)
                {
                    float c = MinEnemyAttackCostToProtectee(enemy, p, cellMgr);
                    // Rows are keyed by netId. An enemy without a baseline row is skipped in the
                    // candidate loop.
                    row[p.netId] = c;
                    if (c < minEnemyReach) minEnemyReach = c;
                }
                baseline[enemy.netId] = row;
            }

            // Horizon gate: if no enemy can reach any protectee within this
            // budget, there is no threat to defend against.
            float presetHorizon = Mathf.Max(1f, evaluatedUnit.EffectiveMaxMovementPointsThisTurn) * 3f;
            // Horizon is three turns of this unit's movement, with movement floored at 1. For
            // example, 4 movement points give a horizon of 12. If even the closest enemy needs
            // more than that to reach any protectee, every candidate gets 0, so the cache still
            // has an entry for each candidate.
            if (minEnemyReach > presetHorizon)
            {
                Debug.Log($"[AIUtilityScorer] DefenseBonus SKIP unit#{evaluatedUnit.netId} " +
                          $"minEnemyReach={minEnemyReach:F0} horizon={presetHorizon:F0} " +
                          $"candidates={candidates.Count} protectees={protectees.Count}");
                foreach (var c in candidates) output[c] = 0f;
                return;
            }

            foreach (var candidate in candidates)
            {
                // Staying put changes nothing.
                if (candidate == evaluatedUnit.CellPosition) { output[candidate] = 0f; continue; }

                // From here until preWarmBaseline runs, enemy pathfinding reflects this unit
                // standing on the candidate. Every cost read inside this loop is hypothetical.
                preWarmWithHypothetical(evaluatedUnit, candidate);

                float delta = 0f;
                foreach (var enemy in enemies)
                {
                    if (enemy == null || enemy.IsPendingDeath) continue;
                    if (!baseline.TryGetValue(enemy.netId, out var baseRow)) continue;
                    // Damage-potential weighting: weak enemies matter less.
                    float enemyDamagePot = Mathf.Max(0.5f, Mathf.Max(enemy.EffectiveStr, enemy.EffectiveIntelligence) / 4f);
                    // Sign convention: POSITIVE delta = hypothetical keeps the
                    // protectee farther from this enemy (safer), NEGATIVE delta =
                    // hypothetical exposes it more.
                    foreach (var p in protectees)
                    {
                        float hypoCost = MinEnemyAttackCostToProtectee(enemy, p, cellMgr);
                        float baseCost = baseRow.TryGetValue(p.netId, out float b) ? b : float.MaxValue;

                        // A reach that crosses between reachable and unreachable is worth a flat
                        // 25 per damage-potential point. A change within reach counts its cost
                        // difference, capped at 20. For example, potential 3 with the cost going
                        // from 5 to 9 adds 12.
                        if (hypoCost >= float.MaxValue && baseCost < float.MaxValue)
                        {
                            // Hypothetical pushes protectee out of reach.
                            delta += 25f * enemyDamagePot;
                        }
                        else if (baseCost >= float.MaxValue && hypoCost < float.MaxValue)
                        {
                            // Hypothetical brings an unreachable protectee into reach.
                            delta -= 25f * enemyDamagePot;
                        }
                        else if (baseCost < float.MaxValue && hypoCost > baseCost)
                        {
                            // Reach widened — safer. Clamped.
                            float gain = Mathf.Min(hypoCost - baseCost, 20f);
                            delta += gain * enemyDamagePot;
                        }
                        else if (baseCost < float.MaxValue && hypoCost < baseCost)
                        {
                            // Reach tightened — more exposed. Clamped.
                            float deficit = Mathf.Min(baseCost - hypoCost, 20f);
                            delta -= deficit * enemyDamagePot;
                        }
                        // else: both unreachable or equal → delta unchanged.
                    }
                }
                output[candidate] = delta;
            }

            // Runs once after all candidates, restoring pathfinding to the real board. Callers
            // that read enemy path costs later depend on this call having run.
            preWarmBaseline();
        }

        public static float PathDistToNearestEnemy(ICell cell,
            List<NetworkUnit> enemies,
            ICellManager cellMgr = null)
        {
            // A null cell returns 0, which callers read as "an enemy is right here".
            if (cell == null) return 0f;
            // With no enemies, or none with pathfinding, the result stays float.MaxValue. That is
            // the "unreachable" sentinel callers test for.
            float best = float.MaxValue;
            foreach (var e in enemies)
            {
                if (e == null || e.IsPendingDeath) continue;

                // Without pathfinding data the enemy's costs are meaningless;
                // flag the miss rather than mask it.
                if (e.Pathfinding == null)
                {
                    Debug.LogWarning(
                        $"[AIUtilityScorer] Enemy #{e.netId} has no Pathfinding — pre-warm missed");
                    continue;
                }

                // This is the enemy's cost to reach the cell, so the result is how fast an enemy
                // can get here, not the reverse.
                float exact = e.Pathfinding.GetCostTo(cell);
                if (exact < best) best = exact;

                // Also consider one neighbour step out, in case the cell itself
                // was not covered by the enemy's pathfinding.
                if (cellMgr != null)
                {
                    var neighbours = cell.GetNeighbours(cellMgr);
                    foreach (var nbr in neighbours)
                    {
                        float nc = e.Pathfinding.GetCostTo(nbr);
                        // A neighbour's cost plus one step stands in for the cell itself. The +1
                        // is a flat step with no terrain cost.
                        if (nc < float.MaxValue && nc + 1f < best) best = nc + 1f;
                    }
                }
            }
            return best;
        }

        private static int CountAdjacentEnemies(Vector2Int pos, List<NetworkUnit> enemies)
        {
            int count = 0;
            foreach (var e in enemies)
            {
                if (e == null || e.IsPendingDeath) continue;
                if (ManhattanDist(pos, e.CellPosition) <= 1)
                    count++;
            }
            return count;
        }

        private static NetworkUnit GetNearestEnemy(Vector2Int pos, List<NetworkUnit> enemies)
        {
            NetworkUnit nearest = null;
            float best = float.MaxValue;
            foreach (var e in enemies)
            {
                if (e == null || e.IsPendingDeath || e.CurrentCell == null) continue;
                float d = ManhattanDist(pos, e.CellPosition);
                // Strict < keeps the first of equally near enemies.
                if (d < best) { best = d; nearest = e; }
            }
            return nearest;
        }

        private static float ComputeShieldingBonus(Vector2Int tankerPos, ScoringContext context)
        {
            float total = 0f;
            foreach (var ally in context.Allies)
            {
                if (ally == null || ally.IsPendingDeath) continue;
                if (ally.UnitData?.aiRole == AIRole.Tanker) continue; // tankers need no shielding
                foreach (var enemy in context.Enemies)
                {
                    if (enemy == null || enemy.IsPendingDeath) continue;
                    int allyDist = ManhattanDist(enemy.CellPosition, ally.CellPosition);
                    // Adds +3 per non-tanker ally and enemy pair where the enemy is strictly
                    // closer to the tanker spot. For example, 2 allies and 3 enemies give at most
                    // 18.
                    if (ManhattanDist(enemy.CellPosition, tankerPos) < allyDist)
                        total += 3f; // enemy is closer to the tanker than to the ally — tanker shields
                }
            }
            return total;
        }

        private static NetworkUnit GetNearestTanker(List<NetworkUnit> allies)
        {
            foreach (var ally in allies)
            {
                if (ally == null || ally.IsPendingDeath) continue;
                // Returns the first live tanker in list order. Distance is not compared.
                if (ally.UnitData?.aiRole == AIRole.Tanker)
                    return ally;
            }
            return null;
        }

        private static NetworkUnit GetWeakestEnemy(List<NetworkUnit> enemies)
        {
            NetworkUnit lowest = null;
            float lowestHealth = float.MaxValue;
            foreach (var enemy in enemies)
            {
                // Picks the lowest HP fraction, not the lowest absolute HP. Ties keep the earlier
                // unit.
                if (enemy == null || enemy.IsPendingDeath || enemy.MaxHealth <= 0) continue;
                float healthRatio = enemy.Health / enemy.MaxHealth;
                if (healthRatio < lowestHealth)
                {
                    lowestHealth = healthRatio;
                    lowest = enemy;
                }
            }
            return lowest;
        }

        /// <summary>
        /// Scales a score penalty by how likely the target's own counterstrike is
        /// to actually fire. Counterstrike only triggers when the attacker is
        /// inside the target's attack range, so there are three zones:
        ///   - Attacker within the target's attack range -> full weight (1).
        ///   - Attacker within the target's range plus movement -> 0.3.
        ///   - Anything farther -> 0.05.
        /// Shared by ScoreAttack and ScoreMoveAttack so both use the same
        /// reachability reasoning.
        /// </summary>
        private static float CounterstrikeReachScale(Vector2Int attackerPos, NetworkUnit target)
        {
            int curDist = ManhattanDist(attackerPos, target.CellPosition);
            if (curDist <= target.EffectiveAttackRange) return 1f;
            // Movement is floored. For example, range 1 with 3.6 movement gives a reach of 4:
            // distance 1 scores 1, 2 to 4 scores 0.3, and 5 or more scores 0.05.
            int counterReach = target.EffectiveAttackRange + Mathf.FloorToInt(target.EffectiveMaxMovementPointsThisTurn);
            if (curDist > counterReach) return 0.05f;
            return 0.3f;
        }

        private static float Noise(AIWeights w)
        {
            if (w.NoiseScale <= 0f) return 0f;
            // The field is ThreadStatic, so an inline initializer would run only on the first
            // thread. Each thread creates its own Random lazily instead. Seeding with thread id
            // XOR tick count keeps threads created in the same tick from sharing a sequence.
            if (_threadRandom == null)
                _threadRandom = new System.Random(System.Threading.Thread.CurrentThread.ManagedThreadId ^ Environment.TickCount);
            // Uniform in [-NoiseScale, +NoiseScale]. Zero-mean jitter breaks ties between
            // near-equal options.
            return (float)((_threadRandom.NextDouble() * 2.0 - 1.0) * w.NoiseScale);
        }

        [ThreadStatic] private static System.Random _threadRandom;

        private static int ManhattanDist(Vector2Int a, Vector2Int b)
        {
            return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y);
        }
    }
}
