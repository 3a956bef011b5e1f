using System.Threading.Tasks;
using TurnBasedStrategyFramework.Unity.Highlighters;

namespace TacticsGame.Animation
{
    /// <summary>
    /// Highlighter created at runtime by UnitAnimator that plays a fixed animation state.
    /// </summary>
    public class RuntimeAnimationHighlighter : Highlighter
    {
        /// <summary>
        /// These stay unset until Setup runs, so Apply does nothing before then.
        /// </summary>
        private UnitAnimator _animator;
        private UnitAnimationState _state;

        /// <summary>
        /// Set the animator to control and the state to play.
        /// </summary>
        public void Setup(UnitAnimator animator, UnitAnimationState state)
        {
            _animator = animator;
            _state = state;
        }

        /// <summary>
        /// The params are ignored, and the same state plays on every call.
        /// </summary>
        public override async Task Apply(IHighlightParams @params)
        {
            if (_animator == null)
                return;

            await _animator.PlayAnimationAsync(_state);
        }
    }
}
