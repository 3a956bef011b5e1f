/*
 * Defines a unit type as a ScriptableObject: level-1 base stats, fixed movement and action-point
 * growth, per-stat essence affinities, animation sprite sets, an AI role and a list of AbilityData
 * assets. GetStatsAtLevel builds a PersistentUnit holding only a level, lets its Derive method
 * compute stats from this asset, and copies the result into a UnitStats. GetNextPointCost passes
 * the stat's affinity to EssenceCostCurve. The asset name serves as UnitTypeId, the same key
 * UnitDataRegistry uses, and OnValidate keeps base stats and authoredLevel at or above their
 * minimums.
 */
using UnityEngine;
using TacticsGame.Roster;

namespace TacticsGame.Units.Data
{
    /// <summary>
    /// Base unit stats at level 1.
    /// </summary>
    [System.Serializable]
    public struct UnitBaseStats
    {
        /// <summary>
        /// Health and the two point pools are floats, while range and the five attributes are ints;
        /// UnitData.OnValidate keeps health and attack range at 1 or more and the rest at 0 or
        /// more.
        /// </summary>
        public float health;
        public float movementPoints;
        public float actionPoints;
        public int attackRange;
        public int str;
        public int intelligence;
        public int dex;
        public int def;
        public int res;

        /// <summary>
        /// Returns a fresh value on each access and serves as the initializer for
        /// UnitData.baseStats.
        /// </summary>
        public static UnitBaseStats Default => new UnitBaseStats
        {
            health = 20f,
            movementPoints = 3f,
            actionPoints = 6f,
            attackRange = 1,
            str = 5,
            intelligence = 2,
            dex = 3,
            def = 4,
            res = 2
        };
    }

    /// <summary>
    /// MOV/AP per-level growth magnitudes. These are class-fixed.
    /// </summary>
    [System.Serializable]
    public struct StatGrowth
    {
        [Tooltip("Movement points gained per level (usually 0 — MOV is class-fixed)")]
        public float movementPerLevel;

        [Tooltip("Action points gained per level (usually 0)")]
        public float actionPointsPerLevel;

        /// <summary>
        /// Both growth values are zero by default.
        /// </summary>
        public static StatGrowth Default => new StatGrowth
        {
            movementPerLevel = 0f,
            actionPointsPerLevel = 0f
        };
    }

    /// <summary>
    /// Per-unit-type animation sprite sets.
    /// Each array holds the sprite frames for one animation state.
    /// </summary>
    [System.Serializable]
    public class UnitAnimationSet
    {
        /// <summary>
        /// Unity serializes this class inline inside UnitData, so each UnitData asset holds its own
        /// copy of these arrays.
        /// </summary>
        [Tooltip("Idle animation sprite sheet")]
        public Sprite[] idleFrames;

        [Tooltip("Walk animation sprite sheet")]
        public Sprite[] walkFrames;

        [Tooltip("Attack animation sprite sheet")]
        public Sprite[] attackFrames;

        [Tooltip("Hit/damage taken animation sprite sheet")]
        public Sprite[] hitFrames;

        [Tooltip("Death animation sprite sheet")]
        public Sprite[] deathFrames;

        [Tooltip("Cast/spell animation sprite sheet (targeted spells)")]
        public Sprite[] castFrames;

        [Tooltip("Alternative cast animation sprite sheet (AoE spells)")]
        public Sprite[] castAltFrames;

        [Tooltip("Block animation sprite sheet (played on miss/dodge)")]
        public Sprite[] blockFrames;

        /// <summary>
        /// Frames per second for the matching sprite arrays above; by default attack plays fastest,
        /// at 12.
        /// </summary>
        [Header("Animation Settings")]
        public float idleFPS = 4f;
        public float walkFPS = 8f;
        public float attackFPS = 12f;
        public float hitFPS = 8f;
        public float deathFPS = 8f;
        public float castFPS = 8f;
        public float castAltFPS = 8f;
        public float blockFPS = 8f;
    }

    /// <summary>
    /// ScriptableObject defining a unit type's configuration.
    /// Create instances via Assets > Create > TacticsGame > Unit Data.
    /// </summary>
    [CreateAssetMenu(fileName = "NewUnitData", menuName = "TacticsGame/Unit Data", order = 0)]
    public class UnitData : ScriptableObject
    {
        [Header("Identification")]
        [Tooltip("Display name shown in UI. If empty, uses asset name.")]
        public string displayName;

        [TextArea(2, 4)]
        [Tooltip("Description shown in unit info panels")]
        public string description;

        [Header("Base Stats (Level 1, no Essence spent)")]
        public UnitBaseStats baseStats = UnitBaseStats.Default;

        [Header("Non-Essence Growth (class-fixed)")]
        public StatGrowth statGrowth = StatGrowth.Default;

        [Tooltip("Per-stat essence cost multiplier. Primary=1 (cheap), Secondary=2, Tertiary=3 (expensive).")]
        public StatAffinities affinities = StatAffinities.Default;

        [Header("Class Affinity — Essence costs per stat")]
        [Tooltip("Stat automatically granted +1 free point on every level-up.")]
        public StatType autoBonusStat;

        [Header("Authored Allocations (PvE enemy spawns)")]
        [Tooltip("For PvE units spawned above level 1. Represents the free auto-bonus points accumulated up to that level. Leave empty for recruitable player-class units (they earn points through play).")]
        public int authoredLevel = 1;

        [Header("Visuals")]
        public Sprite icon;
        public Sprite defaultSprite;
        public UnitAnimationSet animations;

        [Header("AI")]
        public AIRole aiRole;

        [Header("Abilities")]
        public AbilityData[] abilities;

        // --- Computed Properties ---

        /// <summary>Unique identifier (uses asset name)</summary>
        public string UnitTypeId => name;

        /// <summary>
        /// Returns the unit's absolute stats at a given level.
        /// </summary>
        public UnitStats GetStatsAtLevel(int level)
        {
            // Levels below 1 are treated as 1; e.g. 0 and -3 both derive level-1 stats.
            if (level < 1) level = 1;

            // Only Level is set, so every other PersistentUnit member keeps its default value
            // while Derive computes the stats.
            var authored = new PersistentUnit { Level = level };
            DerivedStats derived = authored.Derive(this);

            // DerivedStats.MaxHealth becomes UnitStats.health; the other fields copy across under
            // matching names.
            return new UnitStats
            {
                health = derived.MaxHealth,
                movementPoints = derived.MovementPoints,
                actionPoints = derived.ActionPoints,
                attackRange = derived.AttackRange,
                str = derived.Str,
                intelligence = derived.Intelligence,
                dex = derived.Dex,
                def = derived.Def,
                res = derived.Res
            };
        }

        public Affinity GetAffinity(StatType stat) => affinities.For(stat);

        /// <summary>
        /// Cumulative essence cost for the next free point on this stat,
        /// given how many points are already spent.
        /// </summary>
        public int GetNextPointCost(StatType stat, int pointsAlreadySpent)
        {
            // The stat's affinity selects the curve, and EssenceCostCurve receives it along with
            // the number of points already spent.
            return EssenceCostCurve.CostForNextPoint(affinities.For(stat), pointsAlreadySpent);
        }

        // --- Validation ---

        void OnValidate()
        {
            // Health and attack range have a floor of 1, while the other stats only lose negative
            // values; e.g. a health of 0 is saved as 1.
            baseStats.health = Mathf.Max(1f, baseStats.health);
            baseStats.movementPoints = Mathf.Max(0f, baseStats.movementPoints);
            baseStats.actionPoints = Mathf.Max(0f, baseStats.actionPoints);
            baseStats.attackRange = Mathf.Max(1, baseStats.attackRange);
            baseStats.str = Mathf.Max(0, baseStats.str);
            baseStats.intelligence = Mathf.Max(0, baseStats.intelligence);
            baseStats.dex = Mathf.Max(0, baseStats.dex);
            baseStats.def = Mathf.Max(0, baseStats.def);
            baseStats.res = Mathf.Max(0, baseStats.res);

            if (authoredLevel < 1) authoredLevel = 1;
        }
    }
}
