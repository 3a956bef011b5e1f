/*
 * Loads every TraitData asset under Resources/Traits once and keeps it in a dictionary keyed by
 * asset name. Each accessor loads lazily if it runs before the startup hook has run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TacticsGame.Traits
{
    /// <summary>
    /// Loads all <see cref="TraitData"/> assets from Resources/Traits/ at first access.
    /// Caches in a Dictionary keyed by Id (= the asset filename).
    /// </summary>
    public static class TraitDataRegistry
    {
        private static readonly Dictionary<string, TraitData> _registry = new Dictionary<string, TraitData>();
        private static bool _loaded;

        /// <summary>
        /// Unity calls this before the first scene loads. The _loaded flag also covers callers that
        /// run earlier than that.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Load()
        {
            _registry.Clear();
            TraitData[] all = Resources.LoadAll<TraitData>("Traits");
            foreach (TraitData t in all)
            {
                // Two assets with the same name collide on the same key, and the last one loaded
                // wins.
                _registry[t.Id] = t;
            }
            _loaded = true;
            Debug.Log($"[TraitDataRegistry] Loaded {_registry.Count} traits from Resources/Traits/");
        }

        public static TraitData Get(string id)
        {
            // Unknown, null and empty ids all return null, so callers must check the result.
            if (!_loaded) Load();
            if (string.IsNullOrEmpty(id)) return null;
            return _registry.TryGetValue(id, out var t) ? t : null;
        }

        public static IEnumerable<TraitData> GetAllByPool(TraitPool pool)
        {
            if (!_loaded) Load();
            // Where is deferred: the filter runs on each enumeration, over the registry's contents
            // at that time.
            return _registry.Values.Where(t => t.Pool == pool);
        }

        public static IEnumerable<TraitData> GetByPoolAndRarity(TraitPool pool, TraitRarity rarity)
        {
            if (!_loaded) Load();
            return _registry.Values.Where(t => t.Pool == pool && t.Rarity == rarity);
        }

        public static int Count
        {
            get
            {
                if (!_loaded) Load();
                return _registry.Count;
            }
        }
    }
}
