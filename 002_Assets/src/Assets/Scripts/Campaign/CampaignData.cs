using System;
using UnityEngine;

namespace TacticsGame.Campaign
{
    /// <summary>
    /// A single map entry in the campaign sequence, bundling the prefab
    /// with its per-map settings (checkpoint + deployment behavior).
    /// </summary>
    [Serializable]
    public class CampaignMapEntry
    {
        [Tooltip("Layout prefab (variant of a base map prefab). Instantiated as the battle root. Must have BattleInstance + MapConfig + MapLayout on root.")]
        public GameObject layoutPrefab;

        [Tooltip("Players may quit to menu after completing this map. The final map is always a checkpoint.")]
        public bool isCheckpoint = false;

        [Tooltip("Skip deployment and auto-deploy survivors from the previous battle. Ignored on the first map.")]
        public bool autoDeploySurvivors = true;
    }

    /// <summary>
    /// Campaign configuration asset. Defines an ordered sequence of map entries
    /// (each a BattleInstance-rooted prefab with its own checkpoint + deployment settings).
    /// </summary>
    [CreateAssetMenu(fileName = "NewCampaign", menuName = "TacticsGame/Campaign Data")]
    public class CampaignData : ScriptableObject
    {
        [Header("Campaign Info")]
        [Tooltip("Display name for this campaign.")]
        public string campaignName;

        [Tooltip("Description shown in campaign selection.")]
        [TextArea(2, 4)]
        public string description;

        [Header("Map Sequence")]
        [Tooltip("Ordered list of layout prefabs in this campaign, each with per-map settings.")]
        public CampaignMapEntry[] mapEntries;

        [Tooltip("If true, players keep their roster between maps. If false, fresh units each map.")]
        public bool persistRoster = true;

        [Tooltip("If true, units heal to full HP between maps. If false, damage carries over.")]
        public bool healBetweenMaps = true;

        [Tooltip("If true, dead units are permanently removed from the roster. If false, dead units are revived after battle.")]
        public bool enablePermadeath = true;

        [Header("Options")]
        [Tooltip("If true, campaign loops back to first map after completing all maps (endless mode).")]
        public bool loopMaps = false;

        [Tooltip("Playtest-only: when a player joins this match, server seeds their roster with one unit of each tier (Bronze/Silver/Gold/Diamond) so badges can be tested.")]
        public bool seedRainbowRoster = false;

        /// <summary>
        /// Total number of maps in this campaign.
        /// </summary>
        public int MapCount => mapEntries?.Length ?? 0;

        /// <summary>
        /// Check if a map exists at the given index.
        /// </summary>
        public bool HasMapAt(int index)
        {
            // A slot counts as a map only if the entry exists and has a layout prefab; a null
            // entry or an empty prefab slot reads as no map.
            return mapEntries != null && index >= 0 && index < mapEntries.Length && mapEntries[index]?.layoutPrefab != null;
        }

        /// <summary>
        /// Get the layout prefab at the given index. Returns null if not configured.
        /// </summary>
        public GameObject GetLayoutPrefab(int index)
        {
            if (!HasMapAt(index)) return null;
            return mapEntries[index].layoutPrefab;
        }

        /// <summary>
        /// Get the full map entry at the given index. Returns null if out of bounds.
        /// </summary>
        public CampaignMapEntry GetEntry(int index)
        {
            // Unlike HasMapAt, this does not check the prefab, so it can return an entry whose
            // layoutPrefab is null.
            if (mapEntries == null || index < 0 || index >= mapEntries.Length) return null;
            return mapEntries[index];
        }

        /// <summary>
        /// Whether survivors should auto-deploy (skip deployment) at the given map index.
        /// First map always uses normal deployment (returns false regardless).
        /// </summary>
        public bool ShouldAutoDeployAt(int mapIndex)
        {
            // Map 0 and negative indices have no previous battle to take survivors from, so they
            // always use normal deployment.
            if (mapIndex <= 0) return false;
            // A missing entry falls back to true, the same as the field's default.
            return GetEntry(mapIndex)?.autoDeploySurvivors ?? true;
        }

        /// <summary>
        /// Check if a battle at the given index is a checkpoint.
        /// Final map is always considered a checkpoint.
        /// </summary>
        public bool IsCheckpointAfter(int mapIndex)
        {
            // Final map is always a checkpoint
            if (!HasMapAt(mapIndex + 1) && !loopMaps)
            {
                // A map with no playable next slot is final. When looping is off, it is a
                // checkpoint even if its flag is false. For example, with 3 maps and looping off,
                // index 2 returns true.
                return true;
            }

            // With loopMaps on, even the last map is a checkpoint only if it is flagged.
            return GetEntry(mapIndex)?.isCheckpoint ?? false;
        }

        /// <summary>
        /// Get the next map index after the given index. Returns -1 if campaign complete.
        /// </summary>
        public int GetNextMapIndex(int currentIndex)
        {
            // An empty or null sequence ends the campaign even with loopMaps on.
            if (mapEntries == null || mapEntries.Length == 0) return -1;

            int nextIndex = currentIndex + 1;
            // This counts slots, not prefabs. For example, with 3 entries and currentIndex 2,
            // nextIndex 3 gives 0 when looping and -1 otherwise.
            if (nextIndex >= mapEntries.Length)
            {
                if (loopMaps)
                {
                    return 0; // Loop back to first map
                }
                return -1; // Campaign complete
            }

            return nextIndex;
        }

        private void OnValidate()
        {
            // Only an empty array warns; a null array passes silently.
            if (mapEntries != null && mapEntries.Length == 0)
            {
                Debug.LogWarning($"Campaign '{campaignName}' has no maps configured.");
            }
        }
    }
}
