/*
 * Shows short-lived floating numbers from a shared static pool: SetPrefab must be called first,
 * since Spawn logs a warning and does nothing while no prefab is set. Spawn jitters the position
 * and takes a popup from GetFromPool, which reuses a deactivated instance or creates one under a
 * persistent parent object. Initialize picks the text, colour and starting scale for the popup
 * type, then starts AnimatePopup. AnimatePopup raises, scales and fades the text over _duration,
 * then ReturnToPool deactivates the popup and queues it for the next Spawn. The prefab, queue,
 * parent and cached camera are static, so every popup shares them.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using TurnBasedStrategyFramework.Common.Utilities;
namespace TacticsGame.VFX
{
    /// <summary>
    /// Floating damage number that appears above attacked characters.
    /// Numbers float up and fade out over time.
    /// </summary>
    public class DamagePopup : MonoBehaviour
    {
        [Header("Animation Settings")]
        [SerializeField] private float _floatSpeed = 1.5f;
        [SerializeField] private float _floatHeight = 1f;
        [SerializeField] private float _duration = 1f;
        [SerializeField] private AnimationCurve _scaleCurve = AnimationCurve.EaseInOut(0, 0.5f, 0.15f, 1f);
        [SerializeField] private AnimationCurve _alphaCurve = AnimationCurve.Linear(0, 1f, 1f, 0f);

        [Header("Appearance")]
        [SerializeField] private Color _damageColor = new Color(1f, 0.3f, 0.3f, 1f);
        [SerializeField] private Color _healColor = new Color(0.3f, 1f, 0.3f, 1f);
        [SerializeField] private Color _magicalColor = new Color(0.5f, 0.3f, 1f, 1f);
        [SerializeField] private Color _strongHitColor = new Color(1f, 0.9f, 0.2f, 1f);
        [SerializeField] private Color _fumbleColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        private TextMeshPro _textMesh;
        private Vector3 _startPosition;
        private float _elapsed;
        private Color _baseColor;
        private float _scaleMultiplier = 1f;

        private static DamagePopup _prefab;
        private static Queue<DamagePopup> _pool = new Queue<DamagePopup>();
        private static Transform _poolParent;
        private static Camera _mainCamera;

        /// <summary>
        /// Set the prefab to use for spawning popups. Call this once on game init.
        /// </summary>
        public static void SetPrefab(DamagePopup prefab)
        {
            _prefab = prefab;
        }

        /// <summary>
        /// Spawn a damage popup at the given world position.
        /// </summary>
        public static void Spawn(Vector3 position, float damage, DamagePopupType type = DamagePopupType.Physical)
        {
            if (_prefab == null)
            {
                Debug.LogWarning("[DamagePopup] No prefab set. Assign DamagePopup prefab to TacticsController.");
                return;
            }

            // Lifts the popup half a unit above the target, then jitters it by up to ±0.5 on x and
            // ±0.2 on y so that several hits on one spot don't print on top of each other; for
            // example, (2, 0, 3) can become (2.3, 0.4, 3).
            Vector3 spawnPos = position + Vector3.up * 0.5f;
            spawnPos += new Vector3(
                Random.Range(-0.5f, 0.5f),
                Random.Range(-0.2f, 0.2f),
                0f
            );

            // Returns null only when no prefab is set.
            DamagePopup popup = GetFromPool();
            if (popup == null)
            {
                Debug.LogError("[DamagePopup] Failed to get popup from pool.");
                return;
            }

            popup.Initialize(spawnPos, damage, type);
        }

        /// <summary>
        /// Spawn at an IVector3 position (grid-space)
        /// </summary>
        public static void Spawn(IVector3 position, float damage, DamagePopupType type = DamagePopupType.Physical)
        {
            // The components are copied as they are and used directly as world coordinates; no
            // grid-to-world conversion happens here.
            Spawn(new Vector3(position.x, position.y, position.z), damage, type);
        }

        private static DamagePopup GetFromPool()
        {
            if (_prefab == null)
            {
                return null;
            }

            // Ensure pool parent exists
            if (_poolParent == null)
            {
                // The parent is created on first use and kept across scene loads, so pooled popups
                // survive scene changes until ClearPool destroys it.
                GameObject parent = new GameObject("DamagePopupPool");
                _poolParent = parent.transform;
                Object.DontDestroyOnLoad(parent);
            }

            DamagePopup popup;
            if (_pool.Count > 0)
            {
                popup = _pool.Dequeue();
                // Check if the popup was destroyed
                if (popup == null)
                {
                    // Unity's == null is true for a destroyed object, so a queued entry whose
                    // object was destroyed is replaced by a fresh instance.
                    popup = Object.Instantiate(_prefab, _poolParent);
                }
                // Reactivation is required because ReturnToPool deactivated it, and a coroutine
                // cannot be started on an inactive object.
                popup.gameObject.SetActive(true);
            }
            else
            {
                popup = Object.Instantiate(_prefab, _poolParent);
            }

            return popup;
        }

        /// <summary>
        /// Called only at the end of AnimatePopup, so a popup is in the queue only after its
        /// previous animation has finished and can't run two animations at once.
        /// </summary>
        private void ReturnToPool()
        {
            gameObject.SetActive(false);
            _pool.Enqueue(this);
        }

        private void Awake()
        {
            // If no TextMeshPro is found, Initialize skips the text, colour and scale setup, but
            // the popup still moves and returns to the pool.
            _textMesh = GetComponent<TextMeshPro>();
            if (_textMesh == null)
            {
                _textMesh = GetComponentInChildren<TextMeshPro>();
            }
        }

        private void Initialize(Vector3 position, float damage, DamagePopupType type)
        {
            // Position
            transform.position = position;
            _startPosition = position;
            _elapsed = 0f;

            // Set text
            if (_textMesh != null)
            {
                // The sign comes from the type's prefix, not from the value; damage of -12.6 or
                // 12.6 both display as 13, and a heal of 5 shows "+5".
                int displayValue = Mathf.RoundToInt(Mathf.Abs(damage));

                // Set text and color based on type
                switch (type)
                {
                    case DamagePopupType.Fumble:
                        // Fumble ignores the damage value entirely.
                        _textMesh.text = "MISS";
                        _baseColor = _fumbleColor;
                        break;
                    case DamagePopupType.StrongHit:
                        _textMesh.text = $"-{displayValue}!";
                        _baseColor = _strongHitColor;
                        break;
                    case DamagePopupType.Magical:
                        _textMesh.text = $"-{displayValue}";
                        _baseColor = _magicalColor;
                        break;
                    case DamagePopupType.Heal:
                        _textMesh.text = $"+{displayValue}";
                        _baseColor = _healColor;
                        break;
                    case DamagePopupType.Physical:
                    default:
                        _textMesh.text = $"-{displayValue}";
                        _baseColor = _damageColor;
                        break;
                }

                // Set color
                _textMesh.color = _baseColor;

                // Force mesh update
                _textMesh.ForceMeshUpdate();

                // Reset scale (strong hits are bigger)
                _scaleMultiplier = type == DamagePopupType.StrongHit ? 1.3f : 1f;
                // With the default scale curve the value at time 0 is 0.5, so a strong hit starts
                // at 0.65 and other types start at 0.5. The curve reaches 1 at t = 0.15 of the
                // duration.
                transform.localScale = Vector3.one * (_scaleCurve.Evaluate(0f) * _scaleMultiplier);
            }

            // Cache main camera
            if (_mainCamera == null)
            {
                _mainCamera = Camera.main;
            }

            StartCoroutine(AnimatePopup());
        }

        private IEnumerator AnimatePopup()
        {
            while (_elapsed < _duration)
            {
                _elapsed += Time.deltaTime;
                // The elapsed time isn't clamped, so on the last frame t can slightly exceed 1;
                // for example, 0.98 + 0.03 gives 1.01 when _duration is 1.
                float t = _elapsed / _duration;

                // Move up
                Vector3 targetPos = _startPosition + Vector3.up * (_floatHeight * t);
                // The position is set from _startPosition each frame rather than added to, so
                // uneven frame times cause no drift; with _floatHeight 1 and t 0.5 the popup sits
                // 0.5 above its start.
                transform.position = targetPos;

                // Scale
                float scale = _scaleCurve.Evaluate(t);
                transform.localScale = Vector3.one * (scale * _scaleMultiplier);

                // Fade
                if (_textMesh != null)
                {
                    float alpha = _alphaCurve.Evaluate(t);
                    // Only alpha changes; the RGB stays at the type colour, and the default alpha
                    // curve falls linearly from 1 to 0.
                    _textMesh.color = new Color(_baseColor.r, _baseColor.g, _baseColor.b, alpha);
                }

                // Waits one frame before the next step.
                yield return null;
            }

            ReturnToPool();
        }

        /// <summary>
        /// Clear all pooled popups (call between scenes or games)
        /// </summary>
        public static void ClearPool()
        {
            // Destroying the parent also destroys every popup under it, including ones still
            // animating. The next Spawn rebuilds the parent, and the prefab stays set.
            _pool.Clear();
            if (_poolParent != null)
            {
                Object.Destroy(_poolParent.gameObject);
                _poolParent = null;
            }
        }
    }
}
