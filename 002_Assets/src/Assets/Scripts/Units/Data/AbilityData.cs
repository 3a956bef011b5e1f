/*
 * Defines one ability's designer configuration as a ScriptableObject, together with the
 * AbilityTargeting flags that say what it may target. AbilityFactory reads abilityType to choose
 * the component class, and AttackCommand reads lineOfSight. The asset's own logic is small: a
 * range fallback to the unit's attack range, a flat-plus-percentage heal formula, and OnValidate,
 * which clamps numbers into legal ranges and forces the targeting presets for Move and Heal.
 * AbilityId is the asset name, which AbilityFactory compares when deciding whether to reuse an
 * existing component.
 */
using System;
using UnityEngine;
using UnityEngine.Tilemaps;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Common.Controllers;
using TurnBasedStrategyFramework.Common.Utilities;

namespace TacticsGame.Units.Data
{
    /// <summary>
    /// Defines targeting rules for what an ability can affect.
    /// Used to filter valid targets in ability previews.
    /// </summary>
    [Serializable]
    public struct AbilityTargeting
    {
        /// <summary>
        /// The four flags are independent and any combination is allowed; the presets below are
        /// just common combinations.
        /// </summary>
        [Tooltip("Can target self")]
        public bool canTargetSelf;

        [Tooltip("Can target allied units")]
        public bool canTargetAllies;

        [Tooltip("Can target enemy units")]
        public bool canTargetEnemies;

        [Tooltip("Can target empty cells")]
        public bool canTargetEmptyCells;

        // Preset configurations
        public static AbilityTargeting MoveTargeting => new AbilityTargeting
        {
            canTargetSelf = false,
            canTargetAllies = false,
            canTargetEnemies = false,
            canTargetEmptyCells = true
        };

        /// <summary>
        /// Each preset is a property, so every access builds a new struct value, and changing a
        /// returned copy leaves the preset unchanged.
        /// </summary>
        public static AbilityTargeting AttackTargeting => new AbilityTargeting
        {
            canTargetSelf = false,
            canTargetAllies = false,
            canTargetEnemies = true,
            canTargetEmptyCells = false
        };

        /// <summary>
        /// The only preset that allows targeting self.
        /// </summary>
        public static AbilityTargeting HealTargeting => new AbilityTargeting
        {
            canTargetSelf = true,
            canTargetAllies = true,
            canTargetEnemies = false,
            canTargetEmptyCells = false
        };
    }

    /// <summary>
    /// ScriptableObject defining an ability's configuration.
    /// Abilities are actions a unit can take (attack, move, special).
    /// </summary>
    [CreateAssetMenu(fileName = "NewAbilityData", menuName = "TacticsGame/Ability Data", order = 1)]
    public class AbilityData : ScriptableObject
    {
        [Header("Identification")]
        [Tooltip("Display name shown in UI. If empty, uses asset name.")]
        public string displayName;

        [TextArea(2, 4)]
        [Tooltip("Description shown in ability tooltips")]
        public string description;

        [Tooltip("Icon for UI display")]
        public Sprite icon;

        /// <summary>
        /// AbilityFactory maps only Move, Attack and Composite to component classes by default; any
        /// other type creates no component unless a mapping is registered.
        /// </summary>
        [Header("Ability Type")]
        [Tooltip("The type of ability - determines which component is created.\n\n" +
                 "Move: Range/cost fields ignored - uses unit's movement points dynamically.\n" +
                 "Attack: Uses actionPointCost and range.")]
        public AbilityType abilityType = AbilityType.Attack;

        [Header("Costs (ignored for Move ability)")]
        [Tooltip("Action points required to use this ability")]
        public float actionPointCost = 1f;

        [Tooltip("Movement points required (for non-Move abilities that also move)")]
        public float movementPointCost;

        [Tooltip("Cooldown in turns (0 = no cooldown)")]
        public int cooldownTurns;

        [Header("Range & Targeting")]
        [Tooltip("Maximum range in cells (0 = use unit's attack range)")]
        public int range;

        [Tooltip("Minimum range in cells (0 = can target adjacent)")]
        public int minRange;

        /// <summary>
        /// OnValidate overwrites this with a preset for Move and Heal, so inspector edits persist
        /// only for the other types.
        /// </summary>
        [Tooltip("Targeting rules")]
        public AbilityTargeting targeting = AbilityTargeting.AttackTargeting;

        [Tooltip("How the player selects the target/anchor")]
        public Abilities.Targeting.TargetingMode targetingMode = Abilities.Targeting.TargetingMode.UnitTarget;

        [Tooltip("Area of effect radius (0 = single target)")]
        public int areaOfEffect;

        [Header("Line of Sight")]
        [Tooltip("Controls what blocks this ability's line of sight")]
        public Abilities.LineOfSightSettings lineOfSight = Abilities.LineOfSightSettings.DefaultAttack;

        [Header("Effects")]
        [Tooltip("Damage multiplier (1.0 = 100% of unit's attack)")]
        public float damageMultiplier = 1f;

        [Header("Composite Ability (Shape + Targeting + Effects)")]
        [Tooltip("Shape of the affected area")]
        public Abilities.Shapes.AbilityShapeData shapeData;

        [Tooltip("Effects applied to units in the affected area")]
        public Abilities.Effects.AbilityEffectData[] effects;

        [Tooltip("Heal amount (flat value)")]
        public float healAmount;

        [Tooltip("Heal percentage of max HP (0-1)")]
        public float healPercentage;

        [Header("Animation & Audio")]
        [Tooltip("Semantic animation type: Melee (Attack), Cast (Cast→Attack), AoE (CastAlt→Cast→Attack). Resolved at runtime based on unit's available frames.")]
        public Animation.AbilityAnimationType animationType;

        [Tooltip("Sound effect to play")]
        public AudioClip soundEffect;

        [Header("Visual Effects")]
        [Tooltip("Particle effect prefab to spawn")]
        public GameObject effectPrefab;

        [Tooltip("Projectile prefab for ranged abilities")]
        public GameObject projectilePrefab;

        // --- Computed Properties ---

        /// <summary>Unique identifier (uses asset name)</summary>
        public string AbilityId => name;

        /// <summary>
        /// Gets the effective range for this ability.
        /// If range is 0, returns the unit's attack range.
        /// </summary>
        public int GetEffectiveRange(int unitAttackRange)
        {
            // Example: range 0 with a unit attack range of 2 gives 2, while range 4 gives 4
            // whatever the unit's range.
            return range > 0 ? range : unitAttackRange;
        }

        /// <summary>
        /// Calculates heal amount for a target.
        /// </summary>
        public float CalculateHeal(float targetMaxHealth)
        {
            // Flat amount plus a share of max health; e.g. healAmount 5 and healPercentage 0.25 on
            // a 40 HP target gives 5 + 10 = 15.
            return healAmount + (targetMaxHealth * healPercentage);
        }

        // --- Validation ---

        void OnValidate()
        {
            // Unity calls OnValidate in the editor when the asset loads or a value changes;
            // negative values are raised to 0, so e.g. a cost of -2 is saved as 0.
            actionPointCost = Mathf.Max(0f, actionPointCost);
            movementPointCost = Mathf.Max(0f, movementPointCost);
            cooldownTurns = Mathf.Max(0, cooldownTurns);
            range = Mathf.Max(0, range);
            minRange = Mathf.Max(0, minRange);
            areaOfEffect = Mathf.Max(0, areaOfEffect);
            damageMultiplier = Mathf.Max(0f, damageMultiplier);
            healAmount = Mathf.Max(0f, healAmount);
            // Clamped to 0..1, so 1.3 becomes 1, and the percentage part can add at most the
            // target's full max health.
            healPercentage = Mathf.Clamp01(healPercentage);

            // Apply preset targeting based on ability type
            if (abilityType == AbilityType.Move)
            {
                // Runs after the clamps on every validation, replacing any hand-set targeting
                // whenever the type is Move.
                targeting = AbilityTargeting.MoveTargeting;
            }
            else if (abilityType == AbilityType.Heal)
            {
                targeting = AbilityTargeting.HealTargeting;
            }
        }
    }
}
