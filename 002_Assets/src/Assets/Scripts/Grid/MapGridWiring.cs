/*
 * Hands the scene's serialized tilemaps to the cell managers under this object, including inactive
 * children. The terrain and highlight layers go to TilemapCellManager, and the highlight and arrow
 * layers go to TacticsCellManager.
 */
using TurnBasedStrategyFramework.Unity.Examples.TilemapExample.Cells;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace TacticsGame.Grid
{
    /// <summary>
    /// Scene-level wiring for a Tactics map scene. Resolves the three
    /// tilemaps and hands them to the cell manager. Required.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class MapGridWiring : MonoBehaviour
    {
        [Tooltip("Terrain tilemap. Feeds TilemapCellManager.Initialize for cell construction.")]
        [SerializeField] private Tilemap _dataLayer;

        [Tooltip("Highlight tilemap. Used for reachable cells, attack range, ZoC, etc.")]
        [SerializeField] private Tilemap _highlightLayer;

        [Tooltip("Path-arrow tilemap. Drawn above the highlight layer.")]
        [SerializeField] private Tilemap _arrowLayer;

        /// <summary>
        /// The -100 execution order makes this Awake run before default-order components, so both
        /// managers have their layers before those components' own Awake.
        /// </summary>
        private void Awake()
        {
            var cellManager = GetComponentInChildren<TilemapCellManager>(true);
            if (cellManager != null)
            {
                cellManager.SetDataLayer(_dataLayer);
                cellManager.SetHighlightLayer(_highlightLayer);
            }
            else
            {
                Debug.LogError($"[MapGridWiring] No TilemapCellManager found under {name}. BattleGrid nested prefab missing?");
            }

            // A missing TacticsCellManager is skipped without logging, unlike a missing
            // TilemapCellManager.
            var tacticsCellManager = GetComponentInChildren<TacticsCellManager>(true);
            if (tacticsCellManager != null)
            {
                tacticsCellManager.SetHighlightLayer(_highlightLayer);
                tacticsCellManager.SetArrowLayer(_arrowLayer);
            }
        }
    }
}
