using Mirror;
using TMPro;
using TurnBasedStrategyFramework.Common.Cells;
using TurnBasedStrategyFramework.Unity.Cells;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TacticsGame.Battle;
using TacticsGame.Grid;
using TacticsGame.Network;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace TacticsGame.CameraControl
{
    [RequireComponent(typeof(Camera))]
    public class BattleCamera : MonoBehaviour
    {
        private const int PPU = 16;
        private const int MIN_ZOOM_LEVEL = 2;
        private const int MAX_ZOOM_LEVEL = 10;
        private const int DEFAULT_ZOOM_LEVEL = 5;
        private const float BOTTOM_BAR_PIXELS = 150f;

        // Margine di sicurezza (frazione del viewport) tenuto tra l'unità seguita
        // e i bordi visibili del viewport (sopra BOTTOM_BAR_PIXELS):
        // se la mappa non entra nel visibile ma l'unità si avvicina al bordo
        // entro questa soglia, la camera scatta automaticamente (SmoothDamp).
        private const float VIEWPORT_MARGIN = 0.15f;

        private const float ZOOM_LERP_SPEED = 10f;

        // Smoothing per l'auto-pan: SmoothDamp (inerzia critica) -> arrivo
        // asintotico morbido, zero overshoot, zero jitter su hardware lento.
        private const float PAN_SMOOTH_TIME = 0.4f; // secondi (SmoothDamp)

        [SerializeField]
        private float _padding = 1f;

        // Singleton static reference (niente FindObjectOfType per grid/camera).
        private static BattleCamera _activeInstance;

        private Camera _camera;
        private PixelPerfectCamera _pixelPerfect;

        // Map-wide clamping bounds (from DataLayer tilemap cellBounds).
        private Bounds _mapWorldBounds;
        private Vector3 _mapCenter;
        private Vector2 _mapWorldSize;
        private bool _hasBounds;
        private uint _boundBattleId;

        // Zoom state. The visual orthographic size lerps toward the target every
        // frame (including re-lerp while in motion -- smooth mid-animation
        // direction change, no re-snap). Derived from Screen.height so it stays
        // physically correct as the resolution changes.
        private float _targetOrthoSize;
        private bool _isZoomLerping;

        // Primary (authoritative) camera state: the tilemap center the camera
        // represents.
        private Vector3 _logicalCenter;

        // Pan state.
        private bool _isPanning;
        private Vector2 _panStartScreenPos;

        // Auto-pan state.
        private bool _isAutoPanning;
        private Transform _followTarget;
        private Vector3 _autoPanTarget;

        // Inerzia critica (SmoothDamp) per l'auto-pan: velocity persiste tra i
        // frame e su un eventuale cambio di target -> nessuno snap.
        private Vector3 _panVelocity;

        // Resolution change detection (rare polling, not per-frame).
        private int _cachedScreenHeight;
        private int _cachedScreenWidth;

        // Battle join coordination.
        private BattleBinder _battleBinder = new BattleBinder();

        private int _zoomLevel = DEFAULT_ZOOM_LEVEL;

        // Static notification of a selected unit: the active camera pans to it.
        public static void NotifyUnitSelected(NetworkUnit unit)
        {
            _unitNotified?.Invoke(unit);
        }

        private static event Action<NetworkUnit> _unitNotified;

        /// <summary>
        /// Notifies the camera that a unit is being selected, then yields
        /// control back to the caller until the camera pan has either
        /// completed (target visible), been dropped or retargeted, or timed out.
        /// </summary>
        public static async Task NotifyAndWaitAsync(NetworkUnit unit, float timeoutSeconds = 0.6f)
        {
            if (unit == null) return;

            float t0 = Time.realtimeSinceStartup;
            BattleCamera instance = _activeInstance;
            // Returns at once when there is no camera, no map, or the unit is in another battle,
            // mirroring the checks in OnUnitNotified.
            if (instance == null || !instance._hasBounds)
            {
                Debug.Log($"[BattleCamera] NotifyAndWaitAsync skip (no-bounds) unit={unit.name} elapsed=0ms");
                return;
            }

            if (unit.UnitBattleId != instance._boundBattleId)
            {
                Debug.Log($"[BattleCamera] NotifyAndWaitAsync skip (other-battle) unit={unit.name} unitBattle={unit.UnitBattleId} camBattle={instance._boundBattleId} elapsed=0ms");
                return;
            }

            // Trigger pan via the sync notify path.
            NotifyUnitSelected(unit);

            // If the camera did not enter auto-pan (map fits) there is nothing
            // to wait for — return immediately.
            if (!instance._isAutoPanning)
            {
                Debug.Log($"[BattleCamera] NotifyAndWaitAsync no-op (not-autopanning) unit={unit.name} elapsed={(Time.realtimeSinceStartup - t0) * 1000f:F0}ms");
                return;
            }

            Transform targetTransform = unit.transform;

            if (targetTransform != null && instance.IsWorldPointVisible(targetTransform.position, VIEWPORT_MARGIN))
            {
                Debug.Log($"[BattleCamera] NotifyAndWaitAsync no-op (already-visible) unit={unit.name} elapsed={(Time.realtimeSinceStartup - t0) * 1000f:F0}ms");
                return;
            }

            // The event handler has already run synchronously, so the checks above see this unit's
            // pan state. The deadline uses real time, so it holds even when the time scale is
            // zero.
            await Task.Yield();

            // Exit as soon as the camera is no longer auto-panning towards this
            // unit, or the unit has become visible.
            float deadline = Time.realtimeSinceStartup + timeoutSeconds;
            string exitReason = "timeout";
            while (Time.realtimeSinceStartup < deadline)
            {
                // Unity's null check also catches a camera destroyed while this was awaiting.
                if (instance == null) { exitReason = "destroyed"; break; }
                if (!instance._isAutoPanning) { exitReason = "panning-stopped"; break; }
                if (instance._followTarget != targetTransform) { exitReason = "retargeted"; break; }
                if (targetTransform == null) { exitReason = "target-null"; break; }
                if (instance.IsWorldPointVisible(targetTransform.position, VIEWPORT_MARGIN))
                { exitReason = "visible"; break; }
                await Task.Yield();
            }

            float elapsedMs = (Time.realtimeSinceStartup - t0) * 1000f;
            Debug.Log($"[BattleCamera] NotifyAndWaitAsync exit reason={exitReason} unit={unit?.name} elapsed={elapsedMs:F0}ms");
        }

        // Whether the given NetworkUnit belongs to the battle the local
        // client's camera is currently bound to.
        public static bool IsUnitInLocalBattle(NetworkUnit unit)
        {
            if (unit == null) return false;
            BattleCamera instance = _activeInstance;
            // Returns false with no active camera or before a map is framed, so a cleared battle
            // id of 0 never matches a unit.
            if (instance == null) return false;
            if (!instance._hasBounds) return false;
            return unit.UnitBattleId == instance._boundBattleId;
        }

        // World point broadcast: the camera auto-pans to bring the point into
        // the visible viewport. No-op if the map fits entirely on screen
        // (symmetric with NotifyUnitSelected).
        public static void NotifyCameraTarget(Vector3 worldPoint)
        {
            _pointNotified?.Invoke(worldPoint);
        }

        private static event Action<Vector3> _pointNotified;

        private void Awake()
        {
            _camera = GetComponent<Camera>();
            SetupPixelPerfect();
            _cachedScreenHeight = Screen.height;
            _cachedScreenWidth = Screen.width;
        }

        private void OnEnable()
        {
            // The most recently enabled camera becomes the active instance. OnDisable clears it
            // only if this camera still holds it.
            _activeInstance = this;
            _battleBinder.BattleBound += OnBattleBound;
            _battleBinder.BattleCleared += OnBattleCleared;
            _battleBinder.StartListening();

            // These static events reach every enabled camera, not only the active instance.
            _unitNotified += OnUnitNotified;
            _pointNotified += OnPointNotified;
        }

        private void OnDisable()
        {
            if (_activeInstance == this)
                _activeInstance = null;
            _battleBinder.StopListening();
            _battleBinder.BattleBound -= OnBattleBound;
            _battleBinder.BattleCleared -= OnBattleCleared;

            _unitNotified -= OnUnitNotified;
            _pointNotified -= OnPointNotified;
        }

        private void OnBattleCleared()
        {
            // Dropping the bounds stops LateUpdate and turns the static queries and notifications
            // into no-ops until a new battle is framed.
            _boundBattleId = 0;
            _hasBounds = false;
            _isAutoPanning = false;
            _followTarget = null;
        }

        /// <summary>
        /// Order matters: every step that moves the logical center runs before the clamp, and the
        /// transform is written only after the clamp. Nothing runs until map bounds exist.
        /// </summary>
        private void LateUpdate()
        {
            if (!_hasBounds) return;

            HandleResolutionChange();
            HandleFullscreenToggle();
            HandleZoomInput();
            HandlePanInput();
            UpdateAutoPan();
            ClampToMapBounds();
            UpdatePixelPerfectForMotion();
            ApplyCameraTransform();
        }

        private void UpdatePixelPerfectForMotion()
        {
            // The pixel-perfect component stays off during any zoom lerp, drag or auto-pan. It is
            // re-enabled only once motion ends, after its reference resolution is resynced to the
            // final zoom level.
            bool isMoving = _isZoomLerping || _isAutoPanning || _isPanning;
            if (isMoving)
            {
                if (_pixelPerfect.enabled)
                    _pixelPerfect.enabled = false;
            }
            else if (!_pixelPerfect.enabled)
            {
                SyncPixelPerfectForZoom();
                _pixelPerfect.enabled = true;
            }
        }

        private void SetupPixelPerfect()
        {
            _pixelPerfect = GetComponent<PixelPerfectCamera>();
            if (_pixelPerfect == null)
                _pixelPerfect = gameObject.AddComponent<PixelPerfectCamera>();

            _pixelPerfect.assetsPPU = PPU;
            _pixelPerfect.refResolutionX = 480;
            _pixelPerfect.refResolutionY = 270;
            _pixelPerfect.upscaleRT = false;
            _pixelPerfect.pixelSnapping = true;
            _pixelPerfect.cropFrame = PixelPerfectCamera.CropFrame.None;
        }

        private void OnBattleBound(BattleInstance battle)
        {
            Debug.Log($"[BattleCamera] OnBattleBound - battle netId={battle.netId}, battleId={battle.BattleId}");
            _boundBattleId = battle.BattleId;
            FrameOrWaitForGrid(battle);
        }

        private void FrameOrWaitForGrid(BattleInstance battle)
        {
            if (battle.IsReady)
            {
                FrameFromBattleInstance(battle);
                return;
            }

            battle.GridReady += OnGridReadyForFrame;
        }

        private void OnGridReadyForFrame(IGridContext context)
        {
            BattleInstance battle = context as BattleInstance;
            if (battle != null)
            {
                // The handler removes itself after firing. It frames only if the camera still
                // exists and is still bound to this battle, since a later bind or clear may have
                // happened meanwhile.
                battle.GridReady -= OnGridReadyForFrame;
                if (this != null && battle.BattleId == _boundBattleId)
                    FrameFromBattleInstance(battle);
            }
        }

        private void FrameFromBattleInstance(BattleInstance battle)
        {
            Tilemap dataTilemap = battle.DataTilemap;

            if (dataTilemap == null)
            {
                dataTilemap = FindDataTilemap(battle);
            }

            if (dataTilemap == null)
            {
                Debug.LogWarning("[BattleCamera] No DataLayer tilemap found");
                return;
            }

            SetupMapBounds(dataTilemap);

            Vector3 initialCenter = ComputeInitialFocus(battle);
            FrameMap(initialCenter);
        }

        // Pura lettura: centro iniziale dello zoom = baricentro delle unita
        // proprie vive, dalla prospettiva del giocatore LOCALE. Prima unita
        // proprie -> spawn zone del player -> centro mappa
        // (fallback pre-ready / spettatori / spawn non ancora popolato).
        private Vector3 ComputeInitialFocus(BattleInstance battle)
        {
            TacticsPlayer localPlayer = TacticsPlayer.LocalPlayer;
            if (localPlayer == null) return _mapCenter;

            int playerNumber = localPlayer.PlayerNumber;
            if (playerNumber <= 0) return _mapCenter; // spettatore senza slot

            // 1) Unita proprie vive: baricentro X/Y, Z=0 (convenzione 2D).
            UnitLookup lookup = battle.UnitLookup;
            if (lookup != null)
            {
                Vector3 sum = Vector3.zero;
                int count = 0;
                foreach (NetworkUnit unit in lookup.GetAllUnits())
                {
                    // Units pending death are left out, so the focus ignores units about to be
                    // removed.
                    if (unit == null || unit.IsPendingDeath) continue;
                    if (unit.PlayerNumber != playerNumber) continue;
                    sum += unit.transform.position;
                    count++;
                }
                if (count > 0)
                {
                    Vector3 avg = sum / count;
                    avg.z = 0f;
                    return avg;
                }
            }

            // 2) Spawn zone del giocatore (nessuna unita propria ancora).
            TacticsCellManager zones = battle.TacticsCellManager;
            UnityCellManager cells = battle.CellManager;
            if (zones != null && cells != null)
            {
                Vector3 zoneSum = Vector3.zero;
                int zoneCount = 0;
                IEnumerable<Vector2Int> spawn =
                    zones.GetSpawnZonePositionsForPlayer(playerNumber);
                foreach (Vector2Int pos in spawn)
                {
                    ICell cell = cells.GetCellAt(
                        new TurnBasedStrategyFramework.Common.Utilities.Vector2IntImpl(pos.x, pos.y));
                    if (cell == null) continue;
                    zoneSum += new Vector3(cell.WorldPosition.x, cell.WorldPosition.y, 0f);
                    zoneCount++;
                }
                if (zoneCount > 0)
                {
                    Vector3 avg = zoneSum / zoneCount;
                    avg.z = 0f;
                    return avg;
                }
            }

            // 3) Nessuna unita ne spawn: centro mappa.
            return _mapCenter;
        }

        private static Tilemap FindDataTilemap(BattleInstance battle)
        {
            // Includes inactive children; the first tilemap named DataLayer wins.
            Tilemap[] tilemaps = battle.GetComponentsInChildren<Tilemap>(true);
            for (int i = 0; i < tilemaps.Length; i++)
            {
                if (tilemaps[i].gameObject.name == "DataLayer")
                    return tilemaps[i];
            }
            return null;
        }

        private void SetupMapBounds(Tilemap tilemap)
        {
            // Shrinks cellBounds to the painted tiles so empty margins do not widen the map. With
            // no tiles, the bounds stay unset and the camera remains idle.
            tilemap.CompressBounds();
            BoundsInt cellBounds = tilemap.cellBounds;

            if (cellBounds.size.x == 0 || cellBounds.size.y == 0)
            {
                Debug.LogWarning("[BattleCamera] No tiles found in DataLayer");
                return;
            }

            // cellBounds.max is one past the last cell, so the span covers the last cell in full.
            Vector3 worldMin = tilemap.CellToWorld(cellBounds.min);
            Vector3 worldMax = tilemap.CellToWorld(cellBounds.max);

            _mapCenter = (worldMin + worldMax) * 0.5f;
            _mapCenter.z = 0f;
            _mapWorldSize = new Vector2(worldMax.x - worldMin.x, worldMax.y - worldMin.y);
            _mapWorldBounds = new Bounds(_mapCenter,
                new Vector3(_mapWorldSize.x, _mapWorldSize.y, 0f));
            _hasBounds = true;

            Debug.Log($"[BattleCamera] Map bounds set - center: {_mapCenter}, size: {_mapWorldSize}");
        }

        /// <summary>
        /// Frames the map: centers the camera on the given initial focus, sets the
        /// default zoom level, derives the ortho size, and applies the exact
        /// transform synchronously (no per-frame lerp at join -- instant 2D navigation).
        /// </summary>
        private void FrameMap(Vector3 initialCenter)
        {
            // initialCenter = focus iniziale (centro mappa come fallback,
            // baricentro delle proprie unita quando disponibili -> ComputeInitialFocus).
            _logicalCenter = initialCenter;
            // Framing on join cancels every motion and sets size and position at once, with
            // pixel-perfect already enabled.
            _isAutoPanning = false;
            _followTarget = null;
            _isPanning = false;

            _zoomLevel = DEFAULT_ZOOM_LEVEL;
            _targetOrthoSize = CalculateOrthoSize(_zoomLevel);
            _camera.orthographicSize = _targetOrthoSize;
            _isZoomLerping = false;
            _panVelocity = Vector3.zero;

            SyncPixelPerfectForZoom();
            _pixelPerfect.enabled = true;

            ApplyCameraTransformImmediate();

            Debug.Log($"[BattleCamera] Framed map - zoom: {_zoomLevel}, orthoSize: {_targetOrthoSize}");
        }

        private float CalculateOrthoSize(int zoomLevel)
        {
            // Gives each art pixel zoomLevel screen pixels. At 1080 pixels high and zoom 5: 1080 /
            // (16 * 5 * 2) = 6.75 world units of half-height.
            return (Screen.height / (PPU * zoomLevel * 2f));
        }

        private void SyncPixelPerfectForZoom()
        {
            // The reference resolution follows the zoom so the pixel-perfect component keeps the
            // same scale as the manual ortho size; 1920x1080 at zoom 5 gives 384x216. Max keeps
            // each value at least 1.
            _pixelPerfect.refResolutionY = Mathf.Max(1, Screen.height / _zoomLevel);
            _pixelPerfect.refResolutionX = Mathf.Max(1, Screen.width / _zoomLevel);
        }

        private void HandleZoomInput()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return;

            float scrollY = mouse.scroll.y.ReadValue();
            if (Mathf.Abs(scrollY) < 0.01f)
                return;

            if (IsPointerOverUIToolkit(mouse.position.ReadValue()))
                return;

            int previousZoom = _zoomLevel;

            if (scrollY > 0f)
            {
                _zoomLevel = Mathf.Min(_zoomLevel + 1, MAX_ZOOM_LEVEL);
            }
            else
            {
                _zoomLevel = Mathf.Max(_zoomLevel - 1, MIN_ZOOM_LEVEL);
            }

            if (_zoomLevel == previousZoom)
                return;

            Vector2 screenPos = mouse.position.ReadValue();
            Vector3 worldUnderCursor = _camera.ScreenToWorldPoint(
                new Vector3(screenPos.x, screenPos.y, 0f));
            worldUnderCursor.z = 0f;

            _targetOrthoSize = CalculateOrthoSize(_zoomLevel);

            // Keeps the world point under the cursor fixed while zooming. The ratio uses the
            // current size, which may be mid-lerp, because the cursor point was read against it.
            // From zoom 5 to 6 at 1080 pixels high, the size goes from 6.75 to 5.625, a ratio of
            // 0.833; a cursor 3 units from the center moves the center 0.5 units toward it.
            float zoomRatio = _targetOrthoSize / _camera.orthographicSize;
            // The offset is measured from the camera's actual position, which is the logical
            // center lowered by the bar offset.
            Vector3 cursorOffset = worldUnderCursor -
                new Vector3(_logicalCenter.x, _logicalCenter.y - GetBarOffset(), 0f);
            Vector3 scaledOffset = cursorOffset * zoomRatio;
            Vector3 correction = cursorOffset - scaledOffset;
            _logicalCenter += correction;

            _isZoomLerping = true;
            _isAutoPanning = false;
            _followTarget = null;
            _panVelocity = Vector3.zero; // niente inerzia residua sul nuovo target
        }

        private static bool IsPointerOverUIToolkit(Vector2 screenPos)
        {
            // Searches every UIDocument, but only on frames where the wheel moved.
            var uiDocuments = UnityEngine.Object.FindObjectsByType<UIDocument>(
                FindObjectsSortMode.None);

            for (int i = 0; i < uiDocuments.Length; i++)
            {
                UIDocument doc = uiDocuments[i];
                if (doc == null) continue;

                IPanel panel = doc.rootVisualElement?.panel;
                if (panel == null) continue;

                Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
                    new Vector2(screenPos.x, Screen.height - screenPos.y));
                if (panel.Pick(panelPos) != null)
                    return true;
            }
            return false;
        }

        private void HandlePanInput()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return;

            bool middleButton = mouse.middleButton.isPressed;
            bool rightButton = mouse.rightButton.isPressed;
            bool anyButton = middleButton || rightButton;

            // Either the middle or the right button starts a drag. The start position is reset
            // every frame, so the delta is per frame.
            if (anyButton && !_isPanning)
            {
                _isPanning = true;
                _panStartScreenPos = mouse.position.ReadValue();
            }
            else if (!anyButton && _isPanning)
            {
                _isPanning = false;
            }

            if (_isPanning)
            {
                _isAutoPanning = false;
                _followTarget = null;
                _panVelocity = Vector3.zero; // drag manuale: niente SmoothDamp residuo

                Vector2 currentScreenPos = mouse.position.ReadValue();
                Vector2 screenDelta = currentScreenPos - _panStartScreenPos;
                _panStartScreenPos = currentScreenPos;

                // The map follows the cursor. At size 6.75 on 1080 pixels, a 100 pixel drag to the
                // right moves the center 1.25 units left.
                float worldUnitsPerPixel = _camera.orthographicSize * 2f / Screen.height;
                Vector3 tilemapOffset = new Vector3(
                    -screenDelta.x * worldUnitsPerPixel,
                    -screenDelta.y * worldUnitsPerPixel,
                    0f);
                _logicalCenter += tilemapOffset;
            }
        }

        private void OnUnitNotified(NetworkUnit unit)
        {

            if (!_hasBounds || unit == null)
            {
                return;
            }

            if (unit.UnitBattleId != _boundBattleId)
            {
                return;
            }

            if (MapFitsViewport()) return;

            Transform targetTransform = unit.transform;

            // Reselecting the current follow target keeps its velocity and never snaps.
            bool isNewTarget = _followTarget != targetTransform;
            if (isNewTarget)
                _panVelocity = Vector3.zero; // nuova unita: niente inerzia residua

            // Nuova unita lontana dal centro attuale: snap vicino all'unita
            // (a 0.6 larghezze visibili da essa). Stessa unita riselezionata
            // -> mai snap.
            if (isNewTarget)
            {
                // At 1920x1080 and zoom 5 the visible width is 24 units. A new unit more than 36
                // units away makes the center jump to 14.4 units short of it, and SmoothDamp
                // covers the rest.
                float visibleWidth = _camera.orthographicSize * _camera.aspect * 2f;
                Vector3 unitWorldPos = targetTransform.position;
                unitWorldPos.z = 0f;
                float distBeforeClamp = Vector3.Distance(_logicalCenter, unitWorldPos);

                if (distBeforeClamp > visibleWidth * 1.5f)
                {
                    Vector3 direction = unitWorldPos - _logicalCenter;
                    direction.z = 0f;
                    if (direction.sqrMagnitude > 0.0001f)
                    {
                        direction.Normalize();
                        Vector3 target = unitWorldPos - direction * (visibleWidth * 0.6f);
                        target.z = 0f;
                        // Riposiziona solo il centro; l'inerzia critica porta
                        // poi il centro verso l'unita in modo continuo.
                        _logicalCenter = target;
                    }
                }
            }

            _followTarget = targetTransform;
            _isAutoPanning = true;
        }

        private void OnPointNotified(Vector3 worldPoint)
        {
            // Pan camera verso il punto per mostrarlo all'utente. Inert se la
            // mappa entra interamente nel viewport o il punto e gia visibile
            // (thrash-free per cast ripetuti).
            if (!_hasBounds) return;

            if (MapFitsViewport()) return;

            worldPoint.z = 0f;

            if (IsWorldPointVisible(worldPoint, VIEWPORT_MARGIN))
                return;

            _followTarget = null;
            _autoPanTarget = worldPoint;
            _isAutoPanning = true;
        }

        // True se l'intera mappa e visibile simultaneamente nel viewport
        // visibile disponibile (larghezza piena, altezza sotto la bottom bar).
        private bool MapFitsViewport()
        {
            float currentOrtho = _camera.orthographicSize;
            float barOffset = GetBarOffset();
            float visibleOrtho = currentOrtho - barOffset;
            float visibleHalfWidth = currentOrtho * _camera.aspect;

            // Uses the same fit tests as ClampToMapBounds, so notifications are ignored exactly
            // when the clamp would pin both axes to the map center.
            return _mapWorldSize.x <= visibleHalfWidth * 2f &&
                   _mapWorldSize.y <= visibleOrtho * 2f;
        }

        // True se worldPoint cade all'interno del viewport visibile
        // (sopra BOTTOM_BAR_PIXELS), con margine rientrante di sicurezza
        // margin (frazione del viewport).
        private bool IsWorldPointVisible(Vector3 worldPoint, float margin)
        {
            Vector3 viewport = _camera.WorldToViewportPoint(worldPoint);
            // The bar's share of screen height raises the lower limit. At 1080 pixels and margin
            // 0.15, a point counts as visible for y from about 0.289 to 0.85.
            float minY = (BOTTOM_BAR_PIXELS / Screen.height) + margin;
            float maxY = 1f - margin;
            float minX = margin;
            float maxX = 1f - margin;

            return viewport.x >= minX && viewport.x <= maxX &&
                   viewport.y >= minY && viewport.y <= maxY;
        }

        private void UpdateAutoPan()
        {
            if (!_isAutoPanning)
            {
                return;
            }

            // Auto-pan destination: the followed unit (tracked every frame via
            // its Transform) or the broadcast world point.
            Vector3 targetCenter = _followTarget != null
                ? _followTarget.position
                : _autoPanTarget;
            targetCenter.z = 0f;

            // Inerzia critica (SmoothDamp): arrivo asintotico morbido e
            // frame-rate-independent -> zero overshoot, zero jitter, ideale su
            // hardware lento (niente lotta col rendering -> niente sussulti).
            float dt = Mathf.Min(Time.deltaTime, 1f / 30f); // clamp spike di frame
            _logicalCenter = Vector3.SmoothDamp(
                _logicalCenter, targetCenter,
                ref _panVelocity, PAN_SMOOTH_TIME, float.PositiveInfinity, dt);

            // Arrivato: centro fermo sul target e target visibile entro 'margin'
            // dal bordo del viewport visibile (sopra BOTTOM_BAR_PIXELS) -> termina l'auto-pan.
            bool distanceSettled = (_logicalCenter - targetCenter).sqrMagnitude < 0.0025f;
            bool velocitySettled = _panVelocity.sqrMagnitude < 0.01f;
            bool visible = IsWorldPointVisible(targetCenter, VIEWPORT_MARGIN);
            if (distanceSettled && velocitySettled && visible)
            {
                _isAutoPanning = false;
                _followTarget = null;
                _panVelocity = Vector3.zero;
            }
        }

        private void ClampToMapBounds()
        {
            float currentOrtho = _camera.orthographicSize;
            float visibleHalfWidth = currentOrtho * _camera.aspect;
            float barOffset = GetBarOffset();
            float visibleOrtho = currentOrtho - barOffset;

            float minX = _mapWorldBounds.min.x;
            float maxX = _mapWorldBounds.max.x;
            float minY = _mapWorldBounds.min.y;
            float maxY = _mapWorldBounds.max.y;

            // An axis where the map fits is locked to the map center. Otherwise _padding lets the
            // view go that far past each edge.
            if (_mapWorldSize.x <= visibleHalfWidth * 2f)
            {
                _logicalCenter.x = _mapCenter.x;
            }
            else
            {
                _logicalCenter.x = Mathf.Clamp(_logicalCenter.x,
                    minX + visibleHalfWidth - _padding,
                    maxX - visibleHalfWidth + _padding);
            }

            if (_mapWorldSize.y <= visibleOrtho * 2f)
            {
                _logicalCenter.y = _mapCenter.y;
            }
            else
            {
                // The viewport's usable region sits above the bottom bar, so the
                // camera's vertical center is clamped against the bar-aware bounds
                // (not the bare [min+half, max-half] range). The map's own bottom
                // edge therefore rests on the bar's top border and is never hidden.
                _logicalCenter.y = Mathf.Clamp(_logicalCenter.y,
                    minY + visibleOrtho - _padding,
                    maxY - visibleOrtho + _padding);
            }
        }

        private float GetBarOffset()
        {
            // Half the bar's height in world units. The logical center sits this far above the
            // camera position, in the middle of the strip above the bar. At 1080 pixels high and
            // size 6.75, the 150 pixel bar is 1.875 units tall and the offset is 0.9375.
            return (BOTTOM_BAR_PIXELS / Screen.height) * _camera.orthographicSize * 2f / 2f;
        }

        private void ApplyCameraTransform()
        {
            // Smooth zoom: re-lerp toward the target EVERY frame, even mid-lerp,
            // at the fixed rate. The visual ortho size converges geometrically --
            // readable but not sluggish; not locked to the post-lerp visual state.
            if (_isZoomLerping)
            {
                // A frame-rate dependent approach: at 60 fps each frame closes about a sixth of
                // the remaining gap. The size snaps to the target once within 0.01.
                _camera.orthographicSize = Mathf.Lerp(
                    _camera.orthographicSize,
                    _targetOrthoSize,
                    Time.deltaTime * ZOOM_LERP_SPEED);

                if (Mathf.Abs(_camera.orthographicSize - _targetOrthoSize) < 0.01f)
                {
                    _camera.orthographicSize = _targetOrthoSize;
                    _isZoomLerping = false;
                }
            }

            float barOffset = GetBarOffset();
            Vector3 transformPos = new Vector3(
                _logicalCenter.x,
                _logicalCenter.y - barOffset,
                transform.position.z);

            transform.position = transformPos;
        }

        private void ApplyCameraTransformImmediate()
        {
            float barOffset = GetBarOffset();
            Vector3 transformPos = new Vector3(
                _logicalCenter.x,
                _logicalCenter.y - barOffset,
                transform.position.z);

            transform.position = transformPos;
        }

        private void HandleFullscreenToggle()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;

            // F11 toggles between windowed and fullscreen window; H resets the camera.
            if (keyboard.f11Key.wasPressedThisFrame)
            {
                if (Screen.fullScreenMode == FullScreenMode.FullScreenWindow)
                {
                    Screen.fullScreenMode = FullScreenMode.Windowed;
                }
                else
                {
                    Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                }
            }

            if (keyboard.hKey.wasPressedThisFrame)
            {
                ResetCamera();
            }
        }


        public static void ResetActiveCamera()
        {
            _activeInstance?.ResetCamera();
        }

        /// <summary>
        /// Resets the camera to the map center at the default zoom, releasing
        /// auto-pan and any manual pan or zoom motion.
        /// </summary>
        public void ResetCamera()
        {
            if (!_hasBounds)
                return;

            // Unlike framing on join, a reset goes to the map center rather than the unit focus.
            // The transform is written by the next LateUpdate.
            _logicalCenter = _mapCenter;
            _zoomLevel = DEFAULT_ZOOM_LEVEL;
            _targetOrthoSize = CalculateOrthoSize(_zoomLevel);
            _camera.orthographicSize = _targetOrthoSize;
            _isZoomLerping = false;
            _isAutoPanning = false;
            _followTarget = null;
            _isPanning = false;
            _panVelocity = Vector3.zero; // reset deterministico dell'inerzia critica

            SyncPixelPerfectForZoom();
            _pixelPerfect.enabled = true;
        }

        private void HandleResolutionChange()
        {
            if (Screen.height == _cachedScreenHeight &&
                Screen.width == _cachedScreenWidth)
                return;

            _cachedScreenHeight = Screen.height;
            _cachedScreenWidth = Screen.width;

            // The zoom level is kept across resolution changes, and only the ortho size and
            // reference resolution are recomputed. The pixel scale therefore stays the same, and
            // any running zoom lerp is cut short.
            _zoomLevel = Mathf.Clamp(_zoomLevel, MIN_ZOOM_LEVEL, MAX_ZOOM_LEVEL);

            _targetOrthoSize = CalculateOrthoSize(_zoomLevel);
            _camera.orthographicSize = _targetOrthoSize;
            _isZoomLerping = false;
            SyncPixelPerfectForZoom();
            _pixelPerfect.enabled = true;

            Debug.Log($"[BattleCamera] Resolution changed to {_cachedScreenWidth}x{_cachedScreenHeight}, zoom clamped to {_zoomLevel}");
        }
    }
}
