using System.Threading.Tasks;
using TurnBasedStrategyFramework.Unity.Highlighters;
using UnityEngine;

namespace TacticsGame.Animation
{
    /// <summary>
    /// Highlighter that plays unit animations.
    /// Attach this to the same GameObject as Unit, and it will be automatically
    /// detected and used when highlighting.
    /// 
    /// Usage:
    ///   - Add to unit prefab alongside UnitAnimator
    ///   - Choose the animation state to play, or set it at runtime via Configure
    /// </summary>
    public class UnitAnimationHighlighter : Highlighter
    {
        [Header("Animation")]
        [Tooltip("The UnitAnimator component to control")]
        [SerializeField] private UnitAnimator _animator;
        
        [Tooltip("The animation state to trigger")]
        [SerializeField] private UnitAnimationState _animationState = UnitAnimationState.Attack;
        
        [Tooltip("Whether to wait for the animation to complete before returning")]
        [SerializeField] private bool _waitForCompletion = true;
        
        [Tooltip("Whether this is a looping animation (ignored if waitForCompletion is true)")]
        [SerializeField] private bool _loop = false;
        
        [Header("Timing")]
        [Tooltip("Additional delay in milliseconds after animation completes")]
        [SerializeField] private int _delayAfterMs = 0;

        /// <summary>
        /// An animator assigned in the inspector is kept. Otherwise the lookup checks this object,
        /// then its parents, then its children, and the first match wins.
        /// </summary>
        private void Awake()
        {
            // Try to auto-find animator if not set
            if (_animator == null)
            {
                _animator = GetComponent<UnitAnimator>();
                if (_animator == null)
                {
                    _animator = GetComponentInParent<UnitAnimator>();
                }
                if (_animator == null)
                {
                    _animator = GetComponentInChildren<UnitAnimator>();
                }
            }
        }

        /// <summary>
        /// The params are ignored, so every call plays the configured state.
        /// </summary>
        public override async Task Apply(IHighlightParams @params)
        {
            // The warning is logged on every Apply while no animator is found.
            if (_animator == null)
            {
                Debug.LogWarning($"[UnitAnimationHighlighter] No UnitAnimator found on {gameObject.name}");
                return;
            }
            
            // Play animation
            if (_waitForCompletion)
            {
                // Only this path waits for the animation to end, and _loop has no effect here.
                await _animator.PlayAnimationAsync(_animationState);
            }
            else
            {
                // SetState returns at once, so any delay below counts from the start of the
                // animation, not its end.
                _animator.SetState(_animationState, _loop);
            }
            
            // Optional delay after animation
            if (_delayAfterMs > 0)
            {
                // Milliseconds are converted to seconds, so 250 becomes 0.25. Zero or negative
                // values skip the wait.
                await Awaitable.WaitForSecondsAsync(_delayAfterMs / 1000f);
            }
        }

        /// <summary>
        /// Set the animator reference at runtime (useful for dynamically added components).
        /// </summary>
        public void SetAnimator(UnitAnimator animator)
        {
            _animator = animator;
        }

        /// <summary>
        /// Configure animation settings at runtime.
        /// </summary>
        public void Configure(UnitAnimationState state, bool waitForCompletion = true, bool loop = false)
        {
            _animationState = state;
            _waitForCompletion = waitForCompletion;
            _loop = loop;
        }
    }
}
