/*
 * Works out the stat bonus a unit's Temper trait grants right now. The trait is looked up by the
 * unit's TemperTraitId in TraitDataRegistry, its trigger is tested against the unit's own state,
 * its TemperContext and the battle's unit lookup, cells and game state, and its StatModifiers are
 * summed into a StatDelta. RefreshProjection stores the target-independent part on the unit.
 * EvaluateVsTarget adds the attack-time bonus for the one trigger that depends on a target. Every
 * missing piece (no trait id, no battle, no lookup) gives a zero delta or a false trigger.
 */
using System;
using System.Collections.Generic;
using TacticsGame.Battle;
using TacticsGame.Grid;
using TacticsGame.Network;
using TurnBasedStrategyFramework.Common.Utilities;
using TurnBasedStrategyFramework.Unity.Cells;
using UnityEngine;

namespace TacticsGame.Traits
{
    /// <summary>
    /// Stateless evaluator for the stat delta a unit's Temper trait currently grants
    /// (only while its trigger condition holds). The resulting delta is pushed onto the
    /// unit via <see cref="NetworkUnit.ServerSetTemperDelta"/>.
    /// </summary>
    public static class TemperEvaluator
    {
        /// <summary>
        /// Recomputes the <i>self</i> unit's temper trigger state and pushes the resulting
        /// delta onto the unit through its server-side setter.
        /// </summary>
        public static void RefreshProjection(NetworkUnit self, IBattleContext battle)
        {
            if (self == null) return;
            // ComputeSelfDelta returns zero for a target-gated temper, so the stored delta never
            // holds the attack-time bonus; callers get that bonus only through EvaluateVsTarget.
            StatDelta d = ComputeSelfDelta(self, battle);
            self.ServerSetTemperDelta(d);
        }

        /// <summary>
        /// Threshold-style evaluation against a single target. Returns the self delta,
        /// plus the temper bonus when the temper trigger is AttackingTargetBelowHpFraction
        /// and the target's HP fraction is below the trigger parameter.
        /// </summary>
        public static StatDelta EvaluateVsTarget(NetworkUnit self, NetworkUnit target, IBattleContext battle)
        {
            // The same-battle check runs before any of the null handling below.
            GameInvariants.Require(NetworkUnit.AreInSameBattle(self, target),
                () => $"TemperEvaluator.EvaluateVsTarget cross-match: self={(self != null ? self.name : "null")} → target={(target != null ? target.name : "null")}");

            StatDelta baseSelf = ComputeSelfDelta(self, battle);

            // Each of these early returns falls back to the self delta, so a missing id, an
            // unknown trait, another trigger or a null target gives exactly what RefreshProjection
            // would store.
            if (self == null || string.IsNullOrEmpty(self.TemperTraitId)) return baseSelf;
            TraitData temper = TraitDataRegistry.Get(self.TemperTraitId);
            if (temper == null) return baseSelf;
            if (temper.Trigger != TraitTrigger.AttackingTargetBelowHpFraction) return baseSelf;
            if (target == null) return baseSelf;
            // Example: with TriggerParameter 0.5, a target at 0.4 gets the bonus. A target at
            // exactly 0.5 does not, because the comparison is strict.
            if (target.CurrentHealthFraction >= temper.TriggerParameter) return baseSelf;

            // For this trigger baseSelf is zero (see ComputeSelfDelta), so the result is just the
            // temper's modifiers and is not counted twice.
            return baseSelf + AsDelta(temper.StatModifiers);
        }

        // ---------- internals ----------

        private static readonly Vector2Int[] CardinalOffsets = new[]
        {
            Vector2Int.up,
            Vector2Int.down,
            Vector2Int.left,
            Vector2Int.right,
        };

        /// <summary>
        /// This is the target-independent half of the evaluation. Both public methods call it, so
        /// it has to stay free of side effects.
        /// </summary>
        private static StatDelta ComputeSelfDelta(NetworkUnit self, IBattleContext battle)
        {
            if (self == null || string.IsNullOrEmpty(self.TemperTraitId)) return StatDelta.Zero;
            TraitData temper = TraitDataRegistry.Get(self.TemperTraitId);
            GameInvariants.Require(temper != null, () => $"Unknown temper trait id: {self.TemperTraitId}");
            // The unknown-id check reports the id. If execution gets past it, this line keeps the
            // result at zero instead of dereferencing null.
            if (temper == null) return StatDelta.Zero;
            // Target-gated tempers are left to EvaluateVsTarget, which has the target.
            if (temper.Trigger == TraitTrigger.AttackingTargetBelowHpFraction) return StatDelta.Zero;
            if (!EvaluateTrigger(temper, self, battle)) return StatDelta.Zero;
            return AsDelta(temper.StatModifiers);
        }

        private static bool EvaluateTrigger(TraitData trait, NetworkUnit self, IBattleContext battle)
        {
            // The caller has already checked self for null.
            TemperContext ctx = self.TemperContext;
            switch (trait.Trigger)
            {
                case TraitTrigger.None:
                    return false;
                case TraitTrigger.HpBelowThreshold:
                    // The comparison is strict: with a parameter of 0.25, a unit at exactly 25% HP
                    // does not trigger.
                    return self.CurrentHealthFraction < trait.TriggerParameter;
                case TraitTrigger.HpFull:
                    // The 0.001 tolerance lets float health that falls just short of max still
                    // count as full.
                    return self.Health >= self.MaxHealth - 0.001f;
                case TraitTrigger.NoAdjacentAlly:
                    return CountAdjacentAllies(self, battle) == 0;
                case TraitTrigger.AdjacentAllyCountAtLeast:
                    // The (int) cast truncates, so a parameter of 1.9 behaves as 1.
                    return CountAdjacentAllies(self, battle) >= (int)trait.TriggerParameter;
                case TraitTrigger.AdjacentEnemyCountExact:
                    return CountAdjacentEnemies(self, battle) == (int)trait.TriggerParameter;
                case TraitTrigger.AdjacentEnemyCountAtLeast:
                    return CountAdjacentEnemies(self, battle) >= (int)trait.TriggerParameter;
                case TraitTrigger.AdjacentToImpassable:
                    return HasAdjacentImpassable(self, battle);
                case TraitTrigger.NotMovedThisTurn:
                    // The context flag is read as it stands; nothing here resets it per turn.
                    return !ctx.MovedThisTurnAction;
                case TraitTrigger.FirstTurnOfBattle:
                    // This needs both a battle and its game state; without them the trigger is
                    // false.
                    return battle?.GameState != null && battle.GameState.TurnNumber == 1;
                case TraitTrigger.AfterKillOneTurn:
                    // This is true only when exactly one of the unit's own turns has passed since
                    // the recorded kill, so the bonus lasts for that single turn.
                    return ctx.KilledOnTurn.HasValue && ctx.OwnTurnsSinceKill == 1;
                case TraitTrigger.AfterKillPermanent:
                    return ctx.FirstKillLanded;
                case TraitTrigger.AfterAllyDeathPermanent:
                    return ctx.FirstAllyDied;
                case TraitTrigger.AttackingTargetBelowHpFraction:
                    return false;  // handled in EvaluateVsTarget
                default:
                    return false;
            }
        }

        private static int CountAdjacentAllies(NetworkUnit self, IBattleContext battle)
        {
            UnitLookup lookup = battle?.UnitLookup;
            if (lookup == null) return 0;
            int count = 0;
            Vector2Int pos = self.CellPosition;
            foreach (Vector2Int off in CardinalOffsets)
            {
                NetworkUnit n = lookup.GetUnitAt(pos + off);
                // Only the four cardinal neighbours count, and the unit itself is skipped.
                if (n == null || n == self) continue;
                // Units already marked for death no longer count as neighbours, for either side.
                if (n.IsPendingDeath) continue;
                if (n.PlayerNumber == self.PlayerNumber) count++;
            }
            return count;
        }

        private static int CountAdjacentEnemies(NetworkUnit self, IBattleContext battle)
        {
            UnitLookup lookup = battle?.UnitLookup;
            if (lookup == null) return 0;
            int count = 0;
            Vector2Int pos = self.CellPosition;
            foreach (Vector2Int off in CardinalOffsets)
            {
                NetworkUnit n = lookup.GetUnitAt(pos + off);
                if (n == null || n == self) continue;
                if (n.IsPendingDeath) continue;
                if (n.PlayerNumber != self.PlayerNumber) count++;
            }
            return count;
        }

        private static bool HasAdjacentImpassable(NetworkUnit self, IBattleContext battle)
        {
            UnityCellManager cells = battle?.CellManager;
            if (cells == null) return false;
            Vector2Int pos = self.CellPosition;
            foreach (Vector2Int off in CardinalOffsets)
            {
                Vector2Int p = pos + off;
                // Any neighbour position with no cell, including positions past the map edge,
                // counts as impassable.
                if (cells.GetCellAt(new Vector2IntImpl(p.x, p.y)) == null) return true;
            }
            return false;
        }

        private static StatDelta AsDelta(IReadOnlyList<StatModifier> mods)
        {
            // Modifiers on the same stat add up. Example: STR +2 and STR -1 give Str +1.
            StatDelta d = StatDelta.Zero;
            if (mods == null) return d;
            for (int i = 0; i < mods.Count; i++)
            {
                StatModifier m = mods[i];
                switch (m.stat)
                {
                    case TraitStatType.Str:    d.Str += m.delta;    break;
                    case TraitStatType.Int:    d.Int += m.delta;    break;
                    case TraitStatType.Dex:    d.Dex += m.delta;    break;
                    case TraitStatType.Def:    d.Def += m.delta;    break;
                    case TraitStatType.Res:    d.Res += m.delta;    break;
                    case TraitStatType.Mov:    d.Mov += m.delta;    break;
                    case TraitStatType.Range:  d.Range += m.delta;  break;
                }
            }
            return d;
        }
    }
}
