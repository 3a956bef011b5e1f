using System.Threading.Tasks;
using UnityEngine;
using TurnBasedStrategyFramework.Unity.Highlighters;

namespace TacticsGame.VFX
{
    /// <summary>
    /// Highlighter that swaps a SpriteRenderer's sprite (e.g., burn overlay, status effect sprites)
    /// </summary>
    public class SpriteSwapHighlighter : Highlighter
    {
        [SerializeField] private SpriteRenderer _targetSprite;
        [SerializeField] private Sprite _replacementSprite;

        private Sprite _originalSprite;
        private Color _originalColor;
        private bool _isApplied = false;

        private void Awake()
        {
            if (_targetSprite == null)
            {
                _targetSprite = GetComponentInChildren<SpriteRenderer>();
            }
        }

        /// <summary>
        /// Apply the sprite swap
        /// </summary>
        public override async Task Apply(IHighlightParams @params)
        {
            // With no replacement sprite, nothing is recorded, and a later Restore is a no-op.
            if (_targetSprite == null || _replacementSprite == null)
            {
                return;
            }

            // Store original sprite on first apply
            if (!_isApplied)
            {
                // Sprite and color are saved only once, so a repeated Apply cannot overwrite them
                // with the swapped values.
                _originalSprite = _targetSprite.sprite;
                _originalColor = _targetSprite.color;
                _isApplied = true;
            }

            // Apply new sprite
            _targetSprite.sprite = _replacementSprite;
            // This clears any tint so the replacement sprite shows its own colors. Restore puts
            // the saved color back.
            _targetSprite.color = Color.white; // Reset tint

            await Task.CompletedTask;
        }

        /// <summary>
        /// Restore original sprite (call this to clear the effect)
        /// </summary>
        public void Restore()
        {
            if (_targetSprite != null && _isApplied)
            {
                _targetSprite.sprite = _originalSprite;
                _targetSprite.color = _originalColor;
                _isApplied = false;
            }
        }

        /// <summary>
        /// Restore all sprite swaps on a given GameObject
        /// </summary>
        public static void RestoreAll(GameObject target)
        {
            if (target == null) return;

            // Only active SpriteSwapHighlighters are found, because inactive children are skipped
            // by default.
            var highlighters = target.GetComponentsInChildren<SpriteSwapHighlighter>();
            foreach (var highlighter in highlighters)
            {
                highlighter.Restore();
            }
        }
    }
}
