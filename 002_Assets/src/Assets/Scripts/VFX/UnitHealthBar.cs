/*
 * Draws an overhead health bar for a unit that carries a NetworkUnit component, and removes itself
 * if that component is missing. Awake builds a dark background and a coloured fill as child
 * SpriteRenderers, both drawn with one shared 1×1 white sprite. OnEnable subscribes to the unit's
 * health and max-health events and to the static pending-death event, and OnDisable unsubscribes.
 * Start and every event call UpdateBar, which recomputes the health ratio, visibility, fill width,
 * position and colour.
 */
using System;
using TacticsGame.Network;
using UnityEngine;

namespace TacticsGame.VFX
{
    /// <summary>
    /// Lightweight overhead HP bar built from two pixel-art SpriteRenderer children.
    /// Attach to unit prefabs — auto-creates bar objects on Awake.
    /// Visible to all units, hidden when health >= 100%.
    /// </summary>
    public class UnitHealthBar : MonoBehaviour
    {
        /// <summary>
        /// Because the sprite is one world unit wide, these sizes are applied directly as local
        /// scale and offsets.
        /// </summary>
        private const float BAR_WIDTH = 0.8f;
        private const float BAR_HEIGHT = 0.08f;
        private const float OFFSET_Y = 0.85f;
        /// <summary>
        /// The background uses this order and the fill one above it, so the fill draws on top.
        /// </summary>
        private const int SORTING_ORDER = 90;

        private static readonly Color ColorGreen = new Color(0.35f, 0.85f, 0.40f);
        private static readonly Color ColorYellow = new Color(0.95f, 0.80f, 0.25f);
        private static readonly Color ColorRed = new Color(0.90f, 0.25f, 0.20f);
        private static readonly Color ColorBg = new Color(0.15f, 0.12f, 0.12f, 0.85f);

        private NetworkUnit _unit;
        private SpriteRenderer _bgRenderer;
        private SpriteRenderer _fillRenderer;
        private Transform _fillTransform;

        private void Awake()
        {
            _unit = GetComponent<NetworkUnit>();
            if (_unit == null)
            {
                // Destroy is deferred to the end of the frame, so OnEnable may still run
                // afterwards; that is why OnEnable checks _unit for null.
                Destroy(this);
                return;
            }

            EnsurePixelSprite();
            CreateBarObjects();
        }

        private void OnEnable()
        {
            if (_unit == null) return;
            _unit.HealthChanged += OnHealthChanged;
            _unit.MaxHealthChanged += OnMaxHealthChanged;
            // This static event fires for every unit, so OnPendingDeath filters on its argument.
            NetworkUnit.PendingDeathStarted += OnPendingDeath;
        }

        private void OnDisable()
        {
            if (_unit != null)
            {
                _unit.HealthChanged -= OnHealthChanged;
                _unit.MaxHealthChanged -= OnMaxHealthChanged;
            }
            // Unsubscribed outside the null check because the event is static and holds this
            // instance independently of _unit.
            NetworkUnit.PendingDeathStarted -= OnPendingDeath;
        }

        private void Start()
        {
            // Sets the bar's initial state; at full health it is hidden straight away.
            UpdateBar();
        }

        /// <summary>
        /// Lazy-initializes a 1x1 white pixel sprite shared by all bars.
        /// </summary>
        private static void EnsurePixelSprite()
        {
            // The sprite is static and created once, then reused by every bar.
            if (_pixelSprite != null) return;

            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            // Point filtering keeps the single pixel hard-edged. A pixels-per-unit of 1 makes the
            // sprite 1×1 world units, centred by the 0.5 pivot.
            tex.filterMode = FilterMode.Point;
            _pixelSprite = Sprite.Create(tex,
                new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        }

        private static Sprite _pixelSprite;

        /// <summary>
        /// Programmatically creates background and fill SpriteRenderer children.
        /// </summary>
        private void CreateBarObjects()
        {
            // Background (full width, dark)
            var bgGo = new GameObject("HPBar_BG");
            // Passing false makes the following values local to the unit.
            bgGo.transform.SetParent(transform, false);
            bgGo.transform.localPosition = new Vector3(0f, OFFSET_Y, 0f);
            bgGo.transform.localScale = new Vector3(BAR_WIDTH, BAR_HEIGHT, 1f);
            _bgRenderer = bgGo.AddComponent<SpriteRenderer>();
            _bgRenderer.sprite = _pixelSprite;
            _bgRenderer.color = ColorBg;
            _bgRenderer.sortingOrder = SORTING_ORDER;

            // Fill (left-aligned, color-coded)
            var fillGo = new GameObject("HPBar_Fill");
            fillGo.transform.SetParent(transform, false);
            // Position offset left by half the bar width so it fills from left edge
            fillGo.transform.localPosition = new Vector3(-0.4f, OFFSET_Y, 0f);
            fillGo.transform.localScale = new Vector3(BAR_WIDTH, BAR_HEIGHT, 1f);
            _fillRenderer = fillGo.AddComponent<SpriteRenderer>();
            _fillRenderer.sprite = _pixelSprite;
            _fillRenderer.color = ColorGreen;
            _fillRenderer.sortingOrder = SORTING_ORDER + 1;
            _fillTransform = fillGo.transform;
        }

        private void OnHealthChanged(float oldValue, float newValue)
        {
            UpdateBar();
        }

        private void OnMaxHealthChanged(float oldValue, float newValue)
        {
            UpdateBar();
        }

        private void OnPendingDeath(NetworkUnit unit)
        {
            if (unit == _unit)
            {
                // Hides at once; UpdateBar also keeps the bar hidden while IsPendingDeath stays
                // true.
                SetVisible(false);
            }
        }

        private void UpdateBar()
        {
            if (_unit == null || _fillTransform == null) return;

            float maxHp = _unit.MaxHealth;
            // Returns early to avoid dividing by zero, leaving the previous visibility unchanged.
            if (maxHp <= 0f) return;

            // The clamp keeps the ratio in 0–1 even when health is over max or negative. The same
            // ratio picks the colour: green above 0.5, yellow above 0.25, otherwise red, so
            // exactly 0.5 is yellow and exactly 0.25 is red.
            float hp = Mathf.Clamp01(_unit.Health / maxHp);

            // Hide at full HP or when pending death
            bool shouldShow = hp < 1f && !_unit.IsPendingDeath;
            SetVisible(shouldShow);
            if (!shouldShow) return;

            // Scale fill bar
            float fillWidth = BAR_WIDTH * hp;
            // For example, a ratio of 0.6 gives a fill width of 0.48.
            _fillTransform.localScale = new Vector3(fillWidth, BAR_HEIGHT, 1f);

            // Shift left so bar drains from right
            float xOffset = -0.4f + fillWidth / 2f;
            // The fill's centre moves right by half its width from -0.4, which is -BAR_WIDTH/2, so
            // its left edge stays fixed; a width of 0.48 gives -0.16, covering -0.4 to 0.08.
            _fillTransform.localPosition = new Vector3(xOffset, OFFSET_Y, 0f);

            // Color by threshold
            if (hp > 0.5f)
                _fillRenderer.color = ColorGreen;
            else if (hp > 0.25f)
                _fillRenderer.color = ColorYellow;
            else
                _fillRenderer.color = ColorRed;
        }

        private void SetVisible(bool visible)
        {
            if (_bgRenderer != null) _bgRenderer.enabled = visible;
            if (_fillRenderer != null) _fillRenderer.enabled = visible;
        }
    }
}
