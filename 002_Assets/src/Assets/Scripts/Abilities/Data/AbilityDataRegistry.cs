/*
 * Loads every AbilityData asset under the Resources "AbilityData" folder into a dictionary keyed
 * by AbilityId before the first scene loads, then answers lookups by id. Get and Contains run the
 * load themselves if the startup hook has not run yet.
 */
using System.Collections.Generic;
using TacticsGame.Units.Data;
using UnityEngine;
using Newtonsoft.Json;
using TacticsGame.Abilities.Effects;

namespace TacticsGame.Abilities.Data
{
    /// <summary>
    /// Central registry for all AbilityData ScriptableObjects.
    /// Resources.LoadAll runs once at startup; all lookups are O(1) dictionary hits.
    /// </summary>
    public static class AbilityDataRegistry
    {
        /// <summary>
        /// Shared by every lookup and filled only by Load.
        /// </summary>
        private static readonly Dictionary<string, AbilityData> _registry = new();
        private static bool _loaded;

        /// <summary>
        /// Runs once before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Load()
        {
            // Clearing first means a repeated call rebuilds the dictionary instead of stacking
            // entries.
            _registry.Clear();
            foreach (var data in Resources.LoadAll<AbilityData>("AbilityData"))
                _registry[data.AbilityId] = data;
            _loaded = true;
            Debug.Log($"[AbilityDataRegistry] Loaded {_registry.Count} abilities from Resources/AbilityData/");
        }

        public static AbilityData Get(string id)
        {
            // Lets lookups work even when called before the startup hook has run.
            if (!_loaded) Load();
            // Returns null for an unknown id rather than throwing.
            return _registry.TryGetValue(id, out var d) ? d : null;
        }

        public static bool Contains(string id)
        {
            if (!_loaded) Load();
            return _registry.ContainsKey(id);
        }
    }
}
