using System.Threading.Tasks;
using TurnBasedStrategyFramework.Unity.Highlighters;
using UnityEngine;

namespace TacticsGame.Animation
{
    /// <summary>
    /// Parameters for triggering a unit facing change.
    /// </summary>
    public struct FacingHighlightParams : IHighlightParams
    {
        public Vector3 TargetPosition;
        
        public FacingHighlightParams(Vector3 targetPosition)
        {
            TargetPosition = targetPosition;
        }
    }

    /// <summary>
    /// Highlighter that makes a unit face toward a target position.
    /// Attach to the same GameObject as Unit and it will be automatically
    /// detected when highlighting with FacingHighlightParams.
    /// </summary>
    public class UnitFacingHighlighter : Highlighter
    {
        [SerializeField] private UnitAnimator _animator;

        /// <summary>
        /// The lookup order is the same as in UnitAnimationHighlighter: this object, then parents,
        /// then children.
        /// </summary>
        private void Awake()
        {
            // Auto-find animator if not set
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
        /// This runs synchronously and always returns a completed task. A missing animator is
        /// skipped without a warning.
        /// </summary>
        public override Task Apply(IHighlightParams @params)
        {
            if (_animator == null)
                return Task.CompletedTask;

            // Any other params type is ignored, so only FacingHighlightParams turns the unit.
            if (@params is FacingHighlightParams facingParams)
            {
                _animator.FaceTowards(facingParams.TargetPosition);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Set the animator reference at runtime.
        /// </summary>
        public void SetAnimator(UnitAnimator animator)
        {
            _animator = animator;
        }
    }
}
