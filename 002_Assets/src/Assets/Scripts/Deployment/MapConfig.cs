/*
 * Holds one map's deployment settings as inspector-edited fields, and keeps the per-player unit
 * limits consistent whenever they are edited.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace TacticsGame.Deployment
{
    /// <summary>
    /// Per-map configuration for deployment and gameplay.
    /// Single source of truth for map metadata, player limits, and deployment settings.
    /// Attach to a GameObject in deployment scenes.
    /// </summary>
    public class MapConfig : MonoBehaviour
    {
        [Header("Map Info")]
        [Tooltip("Display name for this map/layout.")]
        public string mapName;

        [TextArea(2, 4)]
        [Tooltip("Description shown in map selection.")]
        public string description;

        [Header("PvE Configuration")]
        [Tooltip("Whether this layout has PvE units. Units are defined on SpawnZoneTile assets in the layout's SpawnZoneLayer tilemap.")]
        public bool hasPvEUnits;

        /// <summary>
        /// Unity calls this in the editor when a serialized value changes or the script loads, so
        /// the limits below are corrected while editing.
        /// </summary>
        void OnValidate()
        {
            minUnitsPerPlayer = Mathf.Max(1, minUnitsPerPlayer);
            // Runs after the minimum is clamped so it compares against the corrected value; e.g.
            // min 0 and max 0 become min 1 and max 1, and min 4 with max 2 becomes max 4.
            maxUnitsPerPlayer = Mathf.Max(minUnitsPerPlayer, maxUnitsPerPlayer);
        }

        [Header("Players")]
        [Tooltip("Maximum number of players for this map. Player count is flexible - match starts with whoever joins.")]
        [Range(1, 4)]
        public int maxPlayers = 2;

        [Header("Player Units")]
        [Tooltip("Minimum units each player must deploy before ready.")]
        [Min(1)]
        public int minUnitsPerPlayer = 1;

        [Tooltip("Maximum units each player can deploy.")]
        [Min(1)]
        public int maxUnitsPerPlayer = 5;

        [Header("Roster")]
        [Tooltip("Whether new recruits can be deployed on this map. When false, only veteran units can be deployed. Typically true on the first map of a campaign.")]
        public bool allowRecruits = true;
    }
}
