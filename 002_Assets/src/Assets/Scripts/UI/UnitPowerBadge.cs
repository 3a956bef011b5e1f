/*
 * Drives a tier star image and a prestige number above a unit. It finds the NetworkUnit among its
 * parents, builds a stretched child Image in Awake, and in play mode redraws whenever the unit's
 * power score or prestige count changes. A unit entering pending death hides the badge until the
 * next redraw. Sprites for all tiers live in a static array loaded once and shared by every badge.
 * In edit mode it only shows the bronze star as a preview.
 */
using TacticsGame.Network;
using TacticsGame.Roster;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TacticsGame.VFX
{
    /// <summary>
    /// Tier star on the unit head. Shows a prestige number in the label.
    /// </summary>
    [ExecuteAlways]
    public class UnitPowerBadge : MonoBehaviour
    {
        [SerializeField] private TMP_Text _label;

        /// <summary>
        /// Indexed by the integer value of UnitTier, with four slots, one per loaded star.
        /// </summary>
        private static readonly Sprite[] _tierSprites = new Sprite[4];
        private static bool _spritesLoaded;

        private NetworkUnit _unit;
        private Image _starImage;

        private void Awake()
        {
            _unit = GetComponentInParent<NetworkUnit>();
            if (_label == null) _label = GetComponent<TMP_Text>();
            EnsureSpritesLoaded();
            BuildStarVisuals();

            if (!Application.isPlaying && _starImage != null)
                _starImage.sprite = GetTierSprite(UnitTier.Bronze);
        }

        private static void EnsureSpritesLoaded()
        {
            // The flag is set even when a load returns null, so a missing sprite is not retried.
            if (_spritesLoaded) return;
            _tierSprites[0] = Resources.Load<Sprite>("UI/star-bronze");
            _tierSprites[1] = Resources.Load<Sprite>("UI/star-silver");
            _tierSprites[2] = Resources.Load<Sprite>("UI/star-gold");
            _tierSprites[3] = Resources.Load<Sprite>("UI/star-diamond");
            _spritesLoaded = true;
        }

        private static Sprite GetTierSprite(UnitTier tier)
        {
            int idx = (int)tier;
            // A tier outside the array yields a null sprite rather than an exception.
            if (idx < 0 || idx >= _tierSprites.Length) return null;
            return _tierSprites[idx];
        }

        private void BuildStarVisuals()
        {
            var rt = transform as RectTransform;
            // Without a RectTransform no star is built and _starImage stays null; every later use
            // checks for that.
            if (rt == null) return;

            var go = new GameObject("Star", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.layer = gameObject.layer;
            if (!Application.isPlaying)
                go.hideFlags = HideFlags.DontSave;

            var starRt = (RectTransform)go.transform;
            starRt.SetParent(rt, false);
            // These anchors and zero offsets make the star fill its parent rect exactly.
            starRt.anchorMin = Vector2.zero;
            starRt.anchorMax = Vector2.one;
            starRt.offsetMin = Vector2.zero;
            starRt.offsetMax = Vector2.zero;
            starRt.localScale = Vector3.one;

            _starImage = go.GetComponent<Image>();
            _starImage.raycastTarget = false;
            _starImage.preserveAspect = true;
        }

        private void OnEnable()
        {
            if (!Application.isPlaying) return;
            if (_unit == null) return;
            _unit.PowerScoreChanged += OnPowerChanged;
            _unit.PrestigeCountChanged += OnPrestigeChanged;
            // Static event shared by all units; OnPendingDeath filters it down to this badge's
            // unit.
            NetworkUnit.PendingDeathStarted += OnPendingDeath;
        }

        private void OnDisable()
        {
            if (!Application.isPlaying) return;
            if (_unit != null)
            {
                _unit.PowerScoreChanged -= OnPowerChanged;
                _unit.PrestigeCountChanged -= OnPrestigeChanged;
            }
            NetworkUnit.PendingDeathStarted -= OnPendingDeath;
        }

        private void Start()
        {
            if (!Application.isPlaying) return;
            Refresh();
        }

        private void OnPowerChanged(int _, int __) => Refresh();
        private void OnPrestigeChanged(int _, int __) => Refresh();

        private void OnPendingDeath(NetworkUnit unit)
        {
            if (unit == _unit) SetVisible(false);
        }

        private void Refresh()
        {
            if (_unit == null) return;

            UnitTier tier = _unit.Tier;
            int prestige = _unit.PrestigeCount;

            if (_starImage != null)
                _starImage.sprite = GetTierSprite(tier);

            if (_label != null)
            {
                if (prestige > 0)
                {
                    _label.text = $"<b>{prestige}</b>";
                    _label.enabled = true;
                }
                else
                {
                    _label.text = string.Empty;
                    _label.enabled = false;
                }
            }

            // SetVisible reapplies the prestige rule, so the label stays off for zero prestige
            // even after this call.
            SetVisible(true);
        }

        private void SetVisible(bool visible)
        {
            if (_starImage != null) _starImage.enabled = visible;
            // The label needs visibility, a unit and positive prestige; e.g. prestige 2 shows a
            // bold 2, while prestige 0 keeps it hidden.
            if (_label != null) _label.enabled = visible && _unit != null && _unit.PrestigeCount > 0;
        }
    }
}
