using System.Threading.Tasks;
using UnityEngine;
using TurnBasedStrategyFramework.Unity.Highlighters;

namespace TacticsGame.VFX
{
    /// <summary>
    /// Highlighter that tints a SpriteRenderer (e.g., damage flash, heal flash).
    /// Stores original color and can restore it.
    /// </summary>
    public class SpriteRendererHighlighter : Highlighter
    {
        [SerializeField] private SpriteRenderer _targetSprite;
        [SerializeField] private Color _tintColor = Color.red;

        private Color _originalColor;
        private bool _isApplied = false;

        /// <summary>
        /// The lookup also finds a renderer on this GameObject itself, not only on its children.
        /// </summary>
        private void Awake()
        {
            if (_targetSprite == null)
            {
                _targetSprite = GetComponentInChildren<SpriteRenderer>();
            }
        }

        /// <summary>
        /// Apply the highlight tint
        /// </summary>
        public override async Task Apply(IHighlightParams @params)
        {
            if (_targetSprite == null)
            {
                return;
            }

            // Store original color on first apply
            if (!_isApplied)
            {
                _originalColor = _targetSprite.color;
                _isApplied = true;
            }

            // Apply tint
            _targetSprite.color = _tintColor;

            // This completes synchronously. The tint stays until Restore is called.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Restore original color (call this to clear the highlight)
        /// </summary>
        public void Restore()
        {
            // Does nothing unless Apply ran, so calling it twice or before any Apply is harmless.
            if (_targetSprite != null && _isApplied)
            {
                _targetSprite.color = _originalColor;
                _isApplied = false;
            }
        }

        /// <summary>
        /// Restore all highlighters on a given GameObject
        /// </summary>
        public static void RestoreAll(GameObject target)
        {
            if (target == null) return;

            // GetComponentsInChildren skips inactive objects by default, so highlighters on
            // disabled children are not restored.
            var highlighters = target.GetComponentsInChildren<SpriteRendererHighlighter>();
            foreach (var highlighter in highlighters)
            {
                highlighter.Restore();
            }
        }
    }
}
