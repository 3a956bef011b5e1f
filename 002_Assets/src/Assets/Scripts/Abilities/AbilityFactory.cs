using System;
using System.Collections.Generic;
using UnityEngine;
using TacticsGame.Network;
using TacticsGame.Units.Data;

namespace TacticsGame.Abilities
{
    /// <summary>
    /// Factory for creating ability components based on AbilityData configuration.
    /// Maps AbilityType to the appropriate component class.
    /// </summary>
    public static class AbilityFactory
    {
        // Map ability types to their concrete component classes
        private static readonly Dictionary<AbilityType, Type> _abilityTypeMap;

        /// <summary>
        /// Creates an ability component on the target GameObject based on the AbilityData configuration.
        /// The ability type determines which concrete class is instantiated.
        /// </summary>
        /// <param name="target">GameObject to add the ability component to</param>
        /// <param name="abilityData">Ability configuration defining the type and parameters</param>
        /// <returns>The created ability component, or null if creation failed</returns>
        public static NetworkAbility CreateAbility(GameObject target, AbilityData abilityData)
        {
            // A null target or null AbilityData is logged and yields null, which CreateAbilities
            // treats as a skipped entry.
            if (target == null)
            {
                Debug.LogError("[AbilityFactory] Cannot create ability - target GameObject is null");
                return null;
            }

            if (abilityData == null)
            {
                Debug.LogError("[AbilityFactory] Cannot create ability - AbilityData is null");
                return null;
            }

            Type componentType;
            // AbilityTypes without a registered component type return null. By default Heal has no
            // mapping.
            if (!_abilityTypeMap.TryGetValue(abilityData.abilityType, out componentType))
            {
                Debug.LogWarning($"[AbilityFactory] No component type registered for AbilityType.{abilityData.abilityType}");
                return null;
            }

            // GetComponents also matches subclasses of componentType, so a derived ability
            // component already on the object can be picked up and reconfigured.
            var existingComponents = target.GetComponents(componentType);
            foreach (var existing in existingComponents)
            {
                if (existing is NetworkAbility networkAbility)
                {
                    // Any non-Composite type reuses the first existing component of its type,
                    // whatever its AbilityId. For example, two Attack AbilityData assets leave one
                    // NetworkAttackAbility configured by whichever came last. Only Composite
                    // abilities get one component per distinct AbilityId.
                    if (networkAbility.AbilityData?.AbilityId == abilityData.AbilityId || 
                        abilityData.abilityType != AbilityType.Composite)
                    {
                        // Configure overwrites the component's previous AbilityData.
                        networkAbility.Configure(abilityData);
                        Debug.Log($"[AbilityFactory] Configured existing {componentType.Name} with {abilityData.displayName}");
                        return networkAbility;
                    }
                }
            }

            // Create and configure the ability component
            var ability = target.AddComponent(componentType) as NetworkAbility;
            
            // netId is only used in log text. It is 0 when the object has no NetworkUnit.
            var networkUnit = target.GetComponent<NetworkUnit>();
            uint netId = networkUnit?.netId ?? 0;
            
            // RegisterAbilityType only admits NetworkAbility subtypes, so null here means
            // AddComponent itself returned nothing.
            if (ability == null)
            {
                Debug.LogError($"[AbilityFactory] Failed to add component {componentType.Name} to #{netId}");
                return null;
            }

            ability.Configure(abilityData);

            Debug.Log($"[AbilityFactory] Created {componentType.Name} from {abilityData.displayName} on #{netId}");

            return ability;
        }

        /// <summary>
        /// Creates all abilities defined in a UnitData onto a GameObject.
        /// Each AbilityData is converted to its corresponding component based on type.
        /// </summary>
        /// <param name="target">GameObject to add ability components to</param>
        /// <param name="unitData">Unit configuration containing ability definitions</param>
        /// <returns>Array of created ability components (may be shorter than input if some failed)</returns>
        public static NetworkAbility[] CreateAbilities(GameObject target, UnitData unitData)
        {
            if (target == null || unitData == null)
            {
                return Array.Empty<NetworkAbility>();
            }

            if (unitData.abilities == null || unitData.abilities.Length == 0)
            {
                Debug.Log($"[AbilityFactory] No abilities defined for {unitData.displayName}");
                return Array.Empty<NetworkAbility>();
            }

            List<NetworkAbility> createdAbilities = new List<NetworkAbility>();

            foreach (var abilityData in unitData.abilities)
            {
                // Null entries in the abilities array are skipped without a log.
                if (abilityData == null) continue;

                NetworkAbility ability = CreateAbility(target, abilityData);
                if (ability != null)
                {
                    createdAbilities.Add(ability);
                }
            }

            var networkUnit = target.GetComponent<NetworkUnit>();
            uint netId = networkUnit?.netId ?? 0;
            Debug.Log($"[AbilityFactory] Created {createdAbilities.Count} abilities for #{netId}");

            // Order follows unitData.abilities minus failed entries. A reused component can appear
            // more than once, e.g. two Move entries give the same instance twice.
            return createdAbilities.ToArray();
        }

        /// <summary>
        /// Registers a custom ability type mapping.
        /// Use this to extend the factory with new ability component types.
        /// </summary>
        /// <param name="type">The ability type to register</param>
        /// <param name="componentType">The component type to create for this ability type</param>
        public static void RegisterAbilityType(AbilityType type, Type componentType)
        {
            // Only NetworkAbility subtypes are accepted, since CreateAbility casts the added
            // component to NetworkAbility.
            if (!typeof(NetworkAbility).IsAssignableFrom(componentType))
            {
                Debug.LogError($"[AbilityFactory] {componentType.Name} must inherit from NetworkAbility");
                return;
            }

            // The indexer replaces any existing mapping, so this can override the built-in Move,
            // Attack and Composite types.
            _abilityTypeMap[type] = componentType;
            Debug.Log($"[AbilityFactory] Registered {componentType.Name} for AbilityType.{type}");
        }

        /// <summary>
        /// Checks if an ability type is registered and can be created.
        /// </summary>
        public static bool IsAbilityTypeSupported(AbilityType type)
        {
            return _abilityTypeMap.ContainsKey(type);
        }
        
        static AbilityFactory()
        {
            // Runs once, before the first use of the factory. Registrations made later add to or
            // replace these defaults.
            _abilityTypeMap = new Dictionary<AbilityType, Type>
            {
                { AbilityType.Move, typeof(NetworkMoveAbility) },
                { AbilityType.Attack, typeof(NetworkAttackAbility) },
                { AbilityType.Composite, typeof(NetworkCompositeAbility) }
            };
        }
    }
}
