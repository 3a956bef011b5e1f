/*
 * Holds one app-wide UI scale value that survives scene loads, is read back from PlayerPrefs on
 * startup and is kept between 0.6 and 1.5. AutoInstantiate creates the controller after the first
 * scene loads if none exists yet. Awake destroys any second copy. SetScale clamps each new value
 * and ignores values that are nearly equal to the current one.
 */
using System;
using UnityEngine;

namespace TacticsGame.UI
{
    /// <summary>
    /// Persisted global UI scale multiplier (PlayerPrefs key <c>tactics.ui_scale</c>).
    /// Broadcasts <see cref="ScaleChanged"/> so panels can rescale / reposition.
    /// </summary>
    public partial class UIScaleController : MonoBehaviour
    {
        public const float MinScale = 0.6f;
        public const float MaxScale = 1.5f;
        public const float DefaultScale = 1f;

        private const string PrefKey = "tactics.ui_scale";

        private static readonly Vector2Int BaseReferenceResolution = new Vector2Int(1920, 1080);

        public static UIScaleController Instance { get; private set; }
        public static event Action<float> ScaleChanged;

        public float Scale => _scale;

        float _scale = DefaultScale;

        /// <summary>
        /// If a controller placed in the scene has already run Awake, Instance is set and no second
        /// object is made.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AutoInstantiate()
        {
            if (Instance != null)
                return;

            var go = new GameObject("UIScaleController");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<UIScaleController>();
        }

        void Awake()
        {
            // The return stops a duplicate from replacing Instance or reloading the saved
            // preference.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            var saved = PlayerPrefs.GetFloat(PrefKey, DefaultScale);
            // Clamping the stored value keeps an out-of-range saved number from getting past the
            // limits.
            ApplyInternal(Mathf.Clamp(saved, MinScale, MaxScale), save: false, notify: false);
        }

        public void SetScale(float scale)
        {
            scale = Mathf.Clamp(scale, MinScale, MaxScale);
            // For example, SetScale(2) at a current scale of 1.5 clamps to 1.5, matches, and
            // returns without calling ApplyInternal.
            if (Mathf.Approximately(scale, _scale))
                return;

            ApplyInternal(scale, save: true, notify: true);
        }
    }
}
