using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TacticsGame.Animation;

namespace TacticsGame.Units.Data
{
    /// <summary>
    /// Static registry mapping unit type IDs to UnitData assets.
    /// Enables dynamic unit spawning on clients who receive type ID over network.
    ///
    /// Usage:
    /// 1. Create UnitData assets in a Resources/UnitData/ folder
    /// 2. Registry auto-initializes on first access
    /// 3. Call UnitDataRegistry.GetUnitData("type_id") to lookup
    /// </summary>
    public static class UnitDataRegistry
    {
        /// <summary>
        /// Keys are asset names, compared with the default ordinal, case-sensitive string comparer.
        /// </summary>
        private static Dictionary<string, UnitData> _registry = new Dictionary<string, UnitData>();
        private static bool _initialized = false;

        /// <summary>
        /// Initialize the registry by loading all UnitData assets from Resources.
        /// Called automatically on first access, but can be called manually if needed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Initialize()
        {
            // This runs both before the first scene load and lazily from every accessor. The guard
            // keeps a second call from clearing the table.
            if (_initialized)
                return;

            // Anything added through Register before a reload is discarded here.
            _registry.Clear();

            // Every Resources folder's UnitData subfolder is searched. When two assets share a
            // name, the one LoadAll returns first wins.
            UnitData[] allUnitData = Resources.LoadAll<UnitData>("UnitData");
            foreach (UnitData unitData in allUnitData)
            {
                string typeId = unitData.name;
                if (string.IsNullOrEmpty(typeId))
                {
                    Debug.LogWarning("[UnitDataRegistry] UnitData has no name, skipping");
                    continue;
                }

                if (_registry.ContainsKey(typeId))
                {
                    Debug.LogWarning($"[UnitDataRegistry] Duplicate unit type '{typeId}' found, skipping");
                    continue;
                }

                _registry[typeId] = unitData;
                Debug.Log($"[UnitDataRegistry] Registered unit type: {typeId}");
            }

            Debug.Log($"[UnitDataRegistry] Loaded {_registry.Count} unit types from Resources/UnitData/");
            _initialized = true;
        }

        /// <summary>
        /// Get UnitData by type ID.
        /// </summary>
        /// <param name="unitTypeId">The unit type identifier</param>
        /// <returns>UnitData if found, null otherwise</returns>
        public static UnitData GetUnitData(string unitTypeId)
        {
            if (!_initialized)
                Initialize();

            // Null or empty ids return null without logging, unlike unknown ids.
            if (string.IsNullOrEmpty(unitTypeId))
                return null;

            if (_registry.TryGetValue(unitTypeId, out UnitData unitData))
            {
                return unitData;
            }

            Debug.LogError($"[UnitDataRegistry] Unit type '{unitTypeId}' not found in registry. Ensure asset exists in Resources/UnitData/");
            return null;
        }

        /// <summary>
        /// Check if a unit type exists in the registry.
        /// </summary>
        /// <param name="unitTypeId">The unit type identifier</param>
        /// <returns>True if registered, false otherwise</returns>
        public static bool IsRegistered(string unitTypeId)
        {
            if (!_initialized)
                Initialize();

            return !string.IsNullOrEmpty(unitTypeId) && _registry.ContainsKey(unitTypeId);
        }

        /// <summary>
        /// Get all registered UnitData assets.
        /// </summary>
        /// <returns>Enumerable of registered UnitData assets</returns>
        public static IEnumerable<UnitData> GetAllUnitData()
        {
            if (!_initialized)
                Initialize();
            
            // This is the live dictionary view. Calling Register while enumerating it throws
            // InvalidOperationException.
            return _registry.Values;
        }

        /// <summary>
        /// Manually register a unit type (useful for runtime/test scenarios).
        /// Overwrites existing registration if same type ID.
        /// </summary>
        /// <param name="unitData">The UnitData asset to register</param>
        public static void Register(UnitData unitData)
        {
            if (unitData == null || string.IsNullOrEmpty(unitData.name))
            {
                Debug.LogError("[UnitDataRegistry] Cannot register null UnitData or UnitData without name");
                return;
            }

            // Initialize must run before inserting. Otherwise a later lazy Initialize would clear
            // the table and drop this entry.
            if (!_initialized)
                Initialize();

            string typeId = unitData.name;
            if (_registry.ContainsKey(typeId))
            {
                Debug.LogWarning($"[UnitDataRegistry] Overwriting existing unit type: {typeId}");
            }

            // Unlike Initialize, a duplicate name here replaces the earlier asset.
            _registry[typeId] = unitData;
        }

        /// <summary>
        /// Clear the registry (useful for testing or hot-reload scenarios).
        /// </summary>
        public static void Clear()
        {
            // The next accessor call reloads from Resources.
            _registry.Clear();
            _initialized = false;
        }

        /// <summary>
        /// Force re-initialization (useful for hot-reload).
        /// </summary>
        public static void Reload()
        {
            // Resetting the flag lets the guard pass. Manual registrations are lost.
            _initialized = false;
            Initialize();
        }
    }
}
