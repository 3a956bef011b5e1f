using System;
using UnityEngine;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Configures line-of-sight checking behavior for ability targeting.
    /// Embedded as a struct in AbilityData; serialized by Unity (ScriptableObject).
    /// </summary>
    [Serializable]
    public struct LineOfSightSettings
    {
        /// <summary>
        /// A default-constructed value has every flag false, so an unconfigured ability requires no
        /// line of sight. Composite commands also skip the check for Self and GlobalEffect
        /// targeting, whatever this flag says.
        /// </summary>
        [Tooltip("If false, skip all LoS checks (ability can shoot through anything)")]
        public bool requiresLineOfSight;

        [Tooltip("Non-walkable cells (movementCost >= 1000) block LoS")]
        public bool blockedByWalls;

        /// <summary>
        /// The ally and enemy flags are independent. With both false, the line passes through every
        /// unit.
        /// </summary>
        [Tooltip("Allied units block LoS")]
        public bool blockedByAllies;

        [Tooltip("Enemy units block LoS")]
        public bool blockedByEnemies;

        /// <summary>
        /// Arguments go in the order: LoS, walls, allies, enemies. All four are bools, so swapped
        /// arguments still compile.
        /// </summary>
        public LineOfSightSettings(bool requiresLoS, bool walls, bool allies, bool enemies)
        {
            requiresLineOfSight = requiresLoS;
            blockedByWalls = walls;
            blockedByAllies = allies;
            blockedByEnemies = enemies;
        }

        /// <summary>
        /// Default offensive attack: walls + enemies block, allies don't.
        /// </summary>
        public static LineOfSightSettings DefaultAttack => new LineOfSightSettings
        {
            requiresLineOfSight = true,
            blockedByWalls = true,
            blockedByAllies = false,
            blockedByEnemies = true
        };

        /// <summary>
        /// Lobbed/arc attack: no LoS check at all.
        /// </summary>
        public static LineOfSightSettings Lobbed => new LineOfSightSettings
        {
            requiresLineOfSight = false,
            blockedByWalls = false,
            blockedByAllies = false,
            blockedByEnemies = false
        };

        /// <summary>
        /// Piercing projectile: line stops at first wall, but passes through units.
        /// </summary>
        public static LineOfSightSettings Piercing => new LineOfSightSettings
        {
            requiresLineOfSight = true,
            blockedByWalls = true,
            blockedByAllies = false,
            blockedByEnemies = false
        };

        /// <summary>
        /// Healing ability: walls block but allies and enemies don't (caster can be obstructed).
        /// </summary>
        public static LineOfSightSettings Heal => new LineOfSightSettings
        {
            requiresLineOfSight = true,
            blockedByWalls = true,
            blockedByAllies = false,
            blockedByEnemies = false
        };

        /// <summary>
        /// Melee ability: no LoS needed for adjacent cells.
        /// </summary>
        public static LineOfSightSettings Melee => new LineOfSightSettings
        {
            requiresLineOfSight = false,
            blockedByWalls = false,
            blockedByAllies = false,
            blockedByEnemies = false
        };
    }
}
