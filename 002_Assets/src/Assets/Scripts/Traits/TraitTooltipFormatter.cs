/*
 * Builds display text for traits. BuildTraitTooltip puts together a header line of name, pool and
 * rarity, an optional description block and, for Temper traits only, the trigger sentence from
 * FormatTriggerLine. FormatModifierLine turns a modifier list into a compact signed summary on its
 * own. Numbers are formatted with the invariant culture and trigger parameters are rounded for
 * display, so the output does not depend on the player's locale. Null or empty input gives an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TacticsGame.Traits
{
    /// <summary>
    /// Pure tooltip formatting helpers for a <see cref="TraitData"/>.
    ///
    /// Format:
    ///   "Name [Pool, Rarity]\n\nDescription"
    ///   followed, for Temper traits, by "\n" and the trigger line.
    /// </summary>
    public static class TraitTooltipFormatter
    {
        public static string BuildTraitTooltip(TraitData trait)
        {
            // A null trait gives an empty string, not a header with no name.
            if (trait == null) return string.Empty;

            var sb = new StringBuilder();
            sb.Append(trait.DisplayName);
            // The pool is written from its enum name. Example header: "Berserker [Temper,
            // Common]".
            sb.Append(" [")
              .Append(trait.Pool).Append(", ")
              .Append(FormatRarity(trait.Rarity))
              .Append(']');

            if (!string.IsNullOrEmpty(trait.Description))
                sb.Append("\n\n").Append(trait.Description);

            // Blood traits never show a trigger line. A Temper trait with trigger None adds
            // nothing, because its line is empty and no trailing newline is written.
            if (trait.Pool == TraitPool.Temper)
            {
                string trigger = FormatTriggerLine(trait.Trigger, trait.TriggerParameter);
                if (!string.IsNullOrEmpty(trigger))
                    sb.Append('\n').Append(trigger);
            }

            return sb.ToString();
        }

        /// <summary>Short one-line summary, e.g. "MOV -1 / DEX +2".</summary>
        public static string FormatModifierLine(IReadOnlyList<StatModifier> modifiers)
        {
            if (modifiers == null || modifiers.Count == 0) return string.Empty;

            var sb = new StringBuilder();
            for (int i = 0; i < modifiers.Count; i++)
            {
                StatModifier m = modifiers[i];
                if (i > 0) sb.Append(" / ");
                sb.Append(StatAbbrev(m.stat));
                sb.Append(' ');
                // Zero and positive deltas get an explicit '+'. Negative deltas carry their own
                // minus sign from ToString.
                if (m.delta >= 0) sb.Append('+');
                // Example: MOV -1 and DEX 2 give "MOV -1 / DEX +2".
                sb.Append(m.delta.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Human-readable trigger line, e.g. "When HP &lt; 25%".</summary>
        public static string FormatTriggerLine(TraitTrigger trigger, float param)
        {
            switch (trigger)
            {
                case TraitTrigger.None:                           return string.Empty;
                // The parameter is a fraction. Example: 0.25 is shown as "When HP < 25%".
                case TraitTrigger.HpBelowThreshold:               return $"When HP < {FormatPercent(param)}";
                case TraitTrigger.HpFull:                         return "When at full HP";
                case TraitTrigger.NoAdjacentAlly:                 return "When no ally adjacent (turn start)";
                // Count-based triggers show their parameter rounded to a whole number.
                case TraitTrigger.AdjacentAllyCountAtLeast:       return $"When >={FormatInt(param)} ally adjacent";
                case TraitTrigger.AdjacentEnemyCountExact:        return $"When exactly {FormatInt(param)} enemy adjacent";
                case TraitTrigger.AdjacentEnemyCountAtLeast:      return $"When >={FormatInt(param)} enemy adjacent";
                case TraitTrigger.AdjacentToImpassable:           return "When adjacent to wall/edge";
                case TraitTrigger.NotMovedThisTurn:               return "When you didn't move this turn";
                case TraitTrigger.FirstTurnOfBattle:              return "On turn 1";
                case TraitTrigger.AfterKillOneTurn:               return "On the turn after a kill";
                case TraitTrigger.AfterKillPermanent:             return "After your first kill (rest of battle)";
                case TraitTrigger.AfterAllyDeathPermanent:        return "After first ally death (rest of battle)";
                case TraitTrigger.AttackingTargetBelowHpFraction: return $"When attacking target with HP < {FormatPercent(param)}";
                // Trigger values not listed here fall back to their enum name, so a new trigger
                // still shows something.
                default:                                          return $"Trigger: {trigger}";
            }
        }

        // ---------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------

        private static string FormatPercent(float fraction)
            => ((int)Math.Round(fraction * 100f)).ToString(CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Math.Round rounds halves to even here, so 1.5 becomes 2 and 2.5 also becomes 2.
        /// </summary>
        private static string FormatInt(float value)
            => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);

        private static string FormatRarity(TraitRarity rarity)
        {
            switch (rarity)
            {
                case TraitRarity.Common:         return "Common";
                case TraitRarity.Uncommon:       return "Uncommon";
                case TraitRarity.Rare:           return "Rare";
                case TraitRarity.NegativeCommon: return "NegativeCommon";
                case TraitRarity.NegativeRare:   return "NegativeRare";
                // The listed names match the enum names. Any other value falls back to its enum
                // name.
                default:                         return rarity.ToString();
            }
        }

        private static string StatAbbrev(TraitStatType stat)
        {
            switch (stat)
            {
                case TraitStatType.Str:   return "STR";
                case TraitStatType.Int:   return "INT";
                case TraitStatType.Dex:   return "DEX";
                case TraitStatType.Def:   return "DEF";
                case TraitStatType.Res:   return "RES";
                case TraitStatType.Hp:    return "HP";
                case TraitStatType.Mov:   return "MOV";
                // Range is shown as "RNG", not as its enum name in upper case like the default
                // branch would give.
                case TraitStatType.Range: return "RNG";
                default:                  return stat.ToString().ToUpperInvariant();
            }
        }
    }
}
