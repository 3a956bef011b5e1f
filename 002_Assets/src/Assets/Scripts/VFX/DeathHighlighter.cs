/*
 * Plays a unit's death as a highlight step: after an optional delay, Apply records the target
 * transform's scale, position and the sprite's colour. Each frame it then shrinks, raises,
 * optionally spins, tints and fades the target from normalized time, awaiting
 * Awaitable.NextFrameAsync between frames. Once the loop ends it snaps both objects to the curves'
 * end values. _targetTransform must be assigned before Apply, because it is read without a null
 * check when the originals are stored.
 */
using System.Threading.Tasks;
using UnityEngine;
using TurnBasedStrategyFramework.Unity;
using TurnBasedStrategyFramework.Unity.Highlighters;

namespace TacticsGame.VFX
{
    /// <summary>
    /// Special highlighter for unit death animations.
    /// Performs a shrink + fade animation.
    /// </summary>
    public class DeathHighlighter : Highlighter
    {
        [SerializeField] private float _duration = 0.6f;
        [SerializeField] private AnimationCurve _scaleCurve = AnimationCurve.EaseInOut(0, 1f, 1f, 0f);
        [SerializeField] private AnimationCurve _alphaCurve = AnimationCurve.EaseInOut(0, 1f, 1f, 0f);

        [Header("Effects")]
        [SerializeField] private Color _deathTint = new Color(1f, 0.3f, 0.3f, 1f);
        [SerializeField] private bool _useTint = true;
        [SerializeField] private float _floatUpAmount = 0.3f;
        [SerializeField] private float _spinSpeed = 360f;

        [Header("Animation")]
        [SerializeField] private float _preDelay = 0f;
        [SerializeField] private bool _spinOnDeath = false;

        public Transform _targetTransform;
        public SpriteRenderer _targetSprite;

        private Vector3 _originalScale;
        private Color _originalColor;
        private Vector3 _startPosition;
        public override async Task Apply(IHighlightParams @params)
        {
            // Pre-animation delay - lets other effects (damage popup, debug text) play first
            if (_preDelay > 0f)
            {
                await Awaitable.WaitForSecondsAsync(_preDelay);
            }

            // Store original values
            _originalScale = _targetTransform.localScale;
            _startPosition = _targetTransform.position;

            if (_targetSprite != null)
            {
                _originalColor = _targetSprite.color;
            }

            float elapsedTime = 0f;
            float rotation = 0f;

            while (elapsedTime < _duration)
            {
                // Check if target was destroyed (scene change, pool cleanup, etc.)
                if (_targetTransform == null)
                {
                    // Stopping here skips the final-state block, leaving the target as it was on
                    // the last animated frame.
                    return;
                }

                elapsedTime += Time.deltaTime;
                // The clamp lets the last frame land on the curve end; with _duration 0.6, an
                // elapsed time of 0.62 gives t = 1.
                float t = Mathf.Clamp01(elapsedTime / _duration);

                // Animate scale
                float scaleMultiplier = _scaleCurve.Evaluate(t);
                // The default curve goes from 1 to 0, so the unit shrinks to nothing.
                _targetTransform.localScale = _originalScale * scaleMultiplier;

                // Float up slightly while shrinking
                if (_floatUpAmount > 0)
                {
                    // Set from the stored start each frame; the default rise is 0.3 units at t =
                    // 1, and any other movement of the target during the animation is overwritten.
                    _targetTransform.position = _startPosition + Vector3.up * (_floatUpAmount * t);
                }

                // Spin (optional)
                if (_spinOnDeath)
                {
                    // Degrees accumulate frame by frame; at 360 per second over 0.6 seconds the
                    // unit turns about 216 degrees. This replaces any existing rotation with a
                    // pure z rotation.
                    rotation += _spinSpeed * Time.deltaTime;
                    _targetTransform.rotation = Quaternion.Euler(0, 0, rotation);
                }

                // Animate sprite
                if (_targetSprite != null)
                {
                    float alpha = _alphaCurve.Evaluate(t);

                    // The colour moves from the original toward the tint as t rises; the alpha
                    // from the curve then overrides both colours' alpha.
                    Color newColor = _useTint
                        ? Color.Lerp(_originalColor, _deathTint, t)
                        : _originalColor;

                    newColor.a = alpha;
                    _targetSprite.color = newColor;
                }

                await Awaitable.NextFrameAsync();
            }

            // Ensure final state
            if (_targetTransform != null)
            {
                // With the default curve this ends at zero scale.
                _targetTransform.localScale = _originalScale * _scaleCurve.Evaluate(1f);
            }

            if (_targetSprite != null)
            {
                Color finalColor = _useTint ? _deathTint : _originalColor;
                finalColor.a = _alphaCurve.Evaluate(1f);
                _targetSprite.color = finalColor;
            }
        }
    }
}
