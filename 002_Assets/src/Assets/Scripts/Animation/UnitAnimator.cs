using System;
using System.Threading.Tasks;
using TacticsGame.Units.Data;
using TurnBasedStrategyFramework.Unity.Highlighters;
using UnityEngine;

namespace TacticsGame.Animation
{
    /// <summary>
    /// Runtime animation controller for units.
    /// Handles playing frame-based sprite animations on a SpriteRenderer.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class UnitAnimator : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private SpriteRenderer _spriteRenderer;
        
        [Header("Default Settings")]
        [Tooltip("Default sprite when no animation is set")]
        [SerializeField] private Sprite _defaultSprite;
        
        [Tooltip("Whether the sprite faces right by default")]
        [SerializeField] private bool _defaultFacingRight = true;

        // Animation data
        private UnitAnimationSet _animationSet;
        private UnitAnimationState _currentState;
        private Sprite[] _currentFrames;
        private float _currentFPS = 4f;
        private int _currentFrame;
        private float _frameTimer;
        private bool _isLooping = true;
        private bool _isPlaying;
        private bool _facingRight = true;
        /// <summary>
        /// Set only when a one-shot reaches its last frame, and cleared by every SetState.
        /// OnAnimationComplete reads it to tell whether a handler has started another animation.
        /// </summary>
        private bool _animationComplete;
        /// <summary>
        /// Completion source for the one PlayAnimationAsync caller currently waiting; null when
        /// there is none.
        /// </summary>
        private TaskCompletionSource<bool> _animationCompletionSource;

        /// <summary>
        /// Invoked when an animation finishes playing.
        /// </summary>
        public event Action<UnitAnimationState> AnimationComplete;

        /// <summary>
        /// Current animation state.
        /// </summary>
        public UnitAnimationState CurrentState => _currentState;

        /// <summary>
        /// Whether the animator has animation data loaded.
        /// </summary>
        public bool IsInitialized => _animationSet != null;

        /// <summary>
        /// Whether the unit is currently facing right (flipX = false).
        /// </summary>
        public bool IsFacingRight => _facingRight;

        /// <summary>
        /// Whether an animation is currently playing.
        /// </summary>
        public bool IsPlaying => _isPlaying;

        private void Awake()
        {
            // Falls back to the sibling renderer that RequireComponent guarantees when the field
            // is left unassigned.
            if (_spriteRenderer == null)
            {
                _spriteRenderer = GetComponent<SpriteRenderer>();
            }
        }

        private void Update()
        {
            if (!_isPlaying || _currentFrames == null || _currentFrames.Length == 0)
                return;

            _frameTimer += Time.deltaTime;
            // At 4 FPS a frame lasts 0.25 s. An FPS of 0 gives an infinite duration, so the first
            // frame is held forever.
            float frameDuration = 1f / _currentFPS;

            if (_frameTimer >= frameDuration)
            {
                // Subtracting instead of zeroing carries the overshoot: a 0.3 s tick at 4 FPS
                // leaves 0.05 s toward the next frame. At most one frame advances per Update, even
                // after a long hitch.
                _frameTimer -= frameDuration;
                _currentFrame++;

                if (_currentFrame >= _currentFrames.Length)
                {
                    if (_isLooping)
                    {
                        _currentFrame = 0;
                    }
                    else
                    {
                        _currentFrame = _currentFrames.Length - 1;
                        _isPlaying = false;
                        // Set before OnAnimationComplete, so that method can tell whether an
                        // AnimationComplete handler called SetState, which clears the flag.
                        _animationComplete = true;
                        OnAnimationComplete();
                        // The last frame is already on screen, so UpdateSprite is skipped.
                        return;
                    }
                }

                UpdateSprite();
            }
        }

        /// <summary>
        /// Initialize the animator with unit animation data.
        /// </summary>
        public void Initialize(UnitAnimationSet animationSet, Sprite defaultSprite = null)
        {
            _animationSet = animationSet;
            if (defaultSprite != null)
            {
                _defaultSprite = defaultSprite;
            }
            
            if (_animationSet != null)
            {
                // Starts looping Idle, which also shows its first frame. With a null set only the
                // default sprite is shown.
                SetState(UnitAnimationState.Idle, loop: true);
            }
            else if (_defaultSprite != null)
            {
                _spriteRenderer.sprite = _defaultSprite;
            }
            
            // Auto-configure unit highlighters
            ConfigureUnitHighlighters();
        }

        /// <summary>
        /// Automatically configure Unit's highlighters for high-level animations.
        /// This allows the game logic to trigger animations without knowing about UnitAnimator.
        /// </summary>
        private void ConfigureUnitHighlighters()
        {
            // Without a Unit above this object there is nothing to hook, and no highlighter is
            // added.
            var unit = GetComponentInParent<TurnBasedStrategyFramework.Unity.Units.Unit>();
            if (unit == null)
                return;
            
            // Skip auto-configuration if a better system (DeathHighlighter) is already present
            if (GetComponentInParent<VFX.DeathHighlighter>() != null)
            {
                Debug.Log($"[UnitAnimator] Skipping auto-configuration - DeathHighlighter already exists on {gameObject.name}");
                return;
            }
            
            // Configure death animation highlighter (fallback only)
            var deathHighlighter = CreateHighlighter(UnitAnimationState.Death);
            // The Unit invokes this highlighter when it is marked destroyed, so the death
            // animation plays through it.
            unit.MarkAsDestroyedFn = deathHighlighter;
        }

        /// <summary>
        /// Create a highlighter that plays the specified animation.
        /// </summary>
        private Highlighter CreateHighlighter(UnitAnimationState state)
        {
            // Adds a new component on every call, so calling Initialize again adds another
            // highlighter.
            var highlighter = gameObject.AddComponent<RuntimeAnimationHighlighter>();
            highlighter.Setup(this, state);
            return highlighter;
        }

        /// <summary>
        /// Set the current animation state and optionally start playing.
        /// </summary>
        public void SetState(UnitAnimationState state, bool loop = true)
        {
            // Map CastOrAttack to Cast if frames are available, otherwise Attack
            if (state == UnitAnimationState.CastOrAttack)
            {
                // Resolved before it is stored, so CurrentState never reports CastOrAttack.
                state = HasFrames(UnitAnimationState.Cast) ? UnitAnimationState.Cast : UnitAnimationState.Attack;
            }

            _currentState = state;
            _isLooping = loop;
            _currentFrame = 0;
            _frameTimer = 0f;
            _animationComplete = false;

            // Get frames for this state
            GetFramesForState(state, out _currentFrames, out _currentFPS);

            // GetFramesForState overwrote both fields. With no set, or a state outside its switch,
            // frames are null and FPS is 4.
            if (_currentFrames != null && _currentFrames.Length > 0)
            {
                _isPlaying = true;
                UpdateSprite();
            }
            else
            {
                // With no frames the state still changes but nothing plays, so PlayAnimationAsync
                // returns at once.
                _isPlaying = false;
                if (_defaultSprite != null)
                {
                    _spriteRenderer.sprite = _defaultSprite;
                }
            }
        }

        /// <summary>
        /// Play a one-shot animation and await completion.
        /// </summary>
        public async Task PlayAnimationAsync(UnitAnimationState state)
        {
            // Clean up any previous pending task — prevents orphaned TCS leak and returns stuck callers
            _animationCompletionSource?.TrySetResult(false);
            // A caller already waiting got false from the line above; this caller owns the new
            // source.
            _animationCompletionSource = new TaskCompletionSource<bool>();

            SetState(state, loop: false);

            // Covers states with no frames, for which OnAnimationComplete would never run.
            if (_currentFrames == null || _currentFrames.Length == 0 || !_isPlaying)
            {
                _animationCompletionSource.TrySetResult(true);
                return;
            }

            // Timeout to prevent hanging if animation doesn't complete (3 second max)
            Task timeoutTask = Task.Delay(3000);
            Task<bool> completionTask = _animationCompletionSource.Task;
            
            // WhenAny does not throw, so a source canceled in OnDestroy just ends the await. The
            // 3000 ms cap ignores animation length: 8 frames at 2 FPS need 4 s and always take the
            // timeout path.
            Task completedTask = await Task.WhenAny(completionTask, timeoutTask);
            
            if (completedTask == timeoutTask)
            {
                Debug.LogWarning($"[UnitAnimator] Animation {state} timed out");
                // Only the awaited source is resolved here. The animation keeps playing and still
                // returns to Idle when it finishes.
                _animationCompletionSource.TrySetResult(false);
            }
        }

        /// <summary>
        /// Set whether the sprite should face right.
        /// </summary>
        public void SetFacingRight(bool facingRight)
        {
            _facingRight = facingRight;
            UpdateSpriteFlip();
        }

        /// <summary>
        /// Check if animation data exists for a given state.
        /// </summary>
        public bool HasFrames(UnitAnimationState state)
        {
            GetFramesForState(state, out Sprite[] frames, out _);
            return frames != null && frames.Length > 0;
        }

        /// <summary>
        /// Make this animator's sprite face toward a world position.
        /// </summary>
        public void FaceTowards(Vector3 targetPosition)
        {
            Vector3 directionToTarget = targetPosition - transform.position;
            // Because the test is x >= 0, a target directly above, below or on the unit counts as
            // facing right.
            SetFacingRight(directionToTarget.x >= 0);
        }

        /// <summary>
        /// Stop the current animation (hold on last frame or default).
        /// </summary>
        public void Stop()
        {
            // Keeps the current sprite and does not resolve a pending PlayAnimationAsync, so that
            // caller waits for the timeout.
            _isPlaying = false;
        }

        /// <summary>
        /// Resume playing the current animation.
        /// </summary>
        public void Resume()
        {
            // A finished one-shot stays finished; only SetState restarts it.
            if (_currentFrames != null && _currentFrames.Length > 0 && !_animationComplete)
            {
                _isPlaying = true;
            }
        }

        private void GetFramesForState(UnitAnimationState state, out Sprite[] frames, out float fps)
        {
            frames = null;
            // The same 4 FPS fallback as the field's initial value.
            fps = 4f;

            if (_animationSet == null)
                return;

            switch (state)
            {
                case UnitAnimationState.Idle:
                    frames = _animationSet.idleFrames;
                    fps = _animationSet.idleFPS;
                    break;
                case UnitAnimationState.Walk:
                    frames = _animationSet.walkFrames;
                    fps = _animationSet.walkFPS;
                    break;
                case UnitAnimationState.Attack:
                    frames = _animationSet.attackFrames;
                    fps = _animationSet.attackFPS;
                    break;
                case UnitAnimationState.Hit:
                    frames = _animationSet.hitFrames;
                    fps = _animationSet.hitFPS;
                    break;
                case UnitAnimationState.Death:
                    frames = _animationSet.deathFrames;
                    fps = _animationSet.deathFPS;
                    break;
                case UnitAnimationState.Cast:
                    frames = _animationSet.castFrames;
                    fps = _animationSet.castFPS;
                    break;
                case UnitAnimationState.Block:
                    frames = _animationSet.blockFrames;
                    fps = _animationSet.blockFPS;
                    break;
                case UnitAnimationState.CastAlt:
                    frames = _animationSet.castAltFrames;
                    fps = _animationSet.castAltFPS;
                    break;
                // CastOrAttack is handled in SetState, no direct frame case needed
            }
        }

        /// <summary>
        /// Resolve which animation state to use for an ability based on its animation type.
        /// Cast → Cast (or Attack if no cast frames), AoE → CastAlt or Cast or Attack, Single → Attack.
        /// </summary>
        public UnitAnimationState ResolveAbilityAnimation(AbilityAnimationType type)
        {
            switch (type)
            {
                case AbilityAnimationType.Cast:
                    return HasFrames(UnitAnimationState.Cast) ? UnitAnimationState.Cast : UnitAnimationState.Attack;
                case AbilityAnimationType.AoE:
                    if (HasFrames(UnitAnimationState.CastAlt))
                        return UnitAnimationState.CastAlt;
                    if (HasFrames(UnitAnimationState.Cast))
                        return UnitAnimationState.Cast;
                    return UnitAnimationState.Attack;
                default:
                    return UnitAnimationState.Attack;
            }
        }

        private void UpdateSprite()
        {
            if (_currentFrames != null && _currentFrame < _currentFrames.Length)
            {
                _spriteRenderer.sprite = _currentFrames[_currentFrame];
                UpdateSpriteFlip();
            }
        }

        private void UpdateSpriteFlip()
        {
            // Flip sprite if facing opposite to default direction
            bool shouldFlip = _facingRight != _defaultFacingRight;
            // Flips only when the wanted facing differs from the art's facing. For example, art
            // drawn facing left is flipped when the unit faces right.
            _spriteRenderer.flipX = shouldFlip;
        }

        private void OnAnimationComplete()
        {
            var completionSource = _animationCompletionSource;
            // Cleared before the event, so a handler that calls PlayAnimationAsync creates its own
            // source instead of resolving this one with false.
            _animationCompletionSource = null;
            AnimationComplete?.Invoke(_currentState);
            // Signal completion for one-shot animations
            completionSource?.TrySetResult(true);
            // Return to idle after non-looping animation (except death), unless another animation has started meanwhile
            if (_animationComplete && _currentState != UnitAnimationState.Death)
            {
                // Returns to looping Idle. Death is excluded, so it holds its last frame.
                SetState(UnitAnimationState.Idle);
            }
        }

        private void OnDestroy()
        {
            // Cancel pending animation to prevent callers getting stuck
            _animationCompletionSource?.TrySetCanceled();
        }
    }
}
