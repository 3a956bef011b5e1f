using UnityEngine;
using UnityEngine.Tilemaps;

namespace TacticsGame.Grid
{
    /// <summary>
    /// One map layout variant for a battle.
    ///
    /// Drop a MapLayout component on each layout GameObject and assign its SpawnZoneLayer tilemap.
    /// On Awake the tilemap is handed to the TacticsCellManager found in this layout's hierarchy,
    /// so that manager picks up this layout's player and PvE spawn positions.
    /// </summary>
    public class MapLayout : MonoBehaviour
    {
        [Header("Layout")]
        [Tooltip("Display name for this layout (e.g. 'Default', 'Ambush', 'Boss'). For debug only.")]
        public string layoutName = "Default";

        [Tooltip("The SpawnZoneLayer tilemap that defines this layout's player and PvE spawn positions.")]
        [SerializeField] private Tilemap _spawnZoneLayer;
        public Tilemap SpawnZoneLayer => _spawnZoneLayer;

        void Awake()
        {
            // With no layer assigned, SetSpawnZoneLayer is never called, so this component leaves
            // the manager's spawn layer untouched.
            if (_spawnZoneLayer == null)
            {
                Debug.LogError($"[MapLayout:{layoutName}] SpawnZoneLayer is not assigned — PvE spawns and player spawn zones will not work.", this);
                return;
            }

            // Passing true also finds a manager on an inactive child. The search includes this
            // GameObject itself, and only the first match is wired.
            var cellManager = GetComponentInChildren<TacticsCellManager>(true);
            if (cellManager == null)
            {
                Debug.LogError($"[MapLayout:{layoutName}] No TacticsCellManager found in hierarchy — layout cannot be wired.", this);
                return;
            }

            cellManager.SetSpawnZoneLayer(_spawnZoneLayer);
        }
    }
}
