using UnityEngine;
using UnityEngine.UIElements;

namespace TacticsGame.UI
{
    /// <summary>
    /// Applying a scale: clamp it, save it when asked, scale every UI panel,
    /// and raise <see cref="ScaleChanged"/> when asked.
    /// </summary>
    public partial class UIScaleController
    {
        void Start()
        {
            // Documents built after Awake (the scene's own) get the saved scale too.
            ApplyToPanels();
        }

        void ApplyInternal(float scale, bool save, bool notify)
        {
            // Clamp before anything else so both the saved preference and every panel receive a
            // value within MinScale to MaxScale.
            _scale = Mathf.Clamp(scale, MinScale, MaxScale);

            if (save)
            {
                PlayerPrefs.SetFloat(PrefKey, _scale);
                PlayerPrefs.Save();
            }

            ApplyToPanels();

            if (notify)
                ScaleChanged?.Invoke(_scale);
        }

        void ApplyToPanels()
        {
            // Sort order is irrelevant because every document gets the same value. A PanelSettings
            // asset shared by several documents is simply written more than once.
            foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                // A document without PanelSettings has no panel to scale and is skipped.
                if (document == null || document.panelSettings == null)
                    continue;
                document.panelSettings.scale = _scale;
            }
        }
    }
}
