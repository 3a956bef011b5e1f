using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TacticsGame.Diagnostics
{
    /// <summary>
    /// Drop-in FPS / frame-time overlay.
    ///
    /// Attaches itself to a root GameObject at runtime — no scene setup needed.
    /// Toggle the overlay with F3 at any time during play.
    ///
    /// Displays (rolling-window average):
    ///   FPS        — 1/avgDeltaTime
    ///   Last ms    — duration of the most recent frame in milliseconds
    ///   Min / Max  — best and worst frames in the current window (ms)
    ///
    /// "Spike" logging: if a single frame exceeds 200 ms, a warning is
    /// written to the Unity console with the frame time and a snapshot of
    /// GC memory — useful for pinning down where a hitch is coming from
    /// when you're looking at the Editor console afterwards.
    /// </summary>
    public class FpsCounter : MonoBehaviour
    {
        // -------------------------------------------------------
        // Auto-install: creates this component before
        // any scene loads, so it works in every scene without any
        // prefab wiring. Called reflectively by Unity at startup.
        // -------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AutoInstall()
        {
            var go = new GameObject("[FpsCounter]");
            go.AddComponent<FpsCounter>();
            // Keeps the counter alive through later single-mode scene loads, which would otherwise
            // destroy it.
            DontDestroyOnLoad(go);
        }

        // -------------------------------------------------------
        // Configuration
        // -------------------------------------------------------

        // Rolling window size for FPS averaging (frames).
        private const int   WINDOW_SIZE       = 120;
        // Frame duration above which a spike warning is logged.
        private const float SPIKE_THRESHOLD_MS = 200f;
        // Minimum real-time seconds between spike log entries (avoids flooding).
        private const float SPIKE_COOLDOWN     = 0.25f;

        // -------------------------------------------------------
        // Rolling window
        // -------------------------------------------------------

        private readonly float[] _frameTimesMs = new float[WINDOW_SIZE];
        private int   _writeIdx;
        private int   _count;
        private float _smoothedFps;
        private float _lastMs;
        private float _minMs;
        private float _maxMs;

        // -------------------------------------------------------
        // Overlay
        // -------------------------------------------------------

        private bool _showOverlay;

        // -------------------------------------------------------
        // Spike tracking
        // -------------------------------------------------------

        private float _lastSpikeLogTime = -999f;

        // Previous GC snapshot — diffed each frame to detect collections.
        private int  _lastGen0;
        private int  _lastGen1;
        private int  _lastGen2;
        private long _lastManagedBytes;

        // -------------------------------------------------------
        // Update
        // -------------------------------------------------------

        private void Update()
        {
            float ms = Time.unscaledDeltaTime * 1000f;
            _lastMs  = ms;

            _frameTimesMs[_writeIdx] = ms;
            _writeIdx = (_writeIdx + 1) % WINDOW_SIZE;
            if (_count < WINDOW_SIZE) { _count++; }

            float total = 0f;
            _minMs = float.MaxValue;
            _maxMs = 0f;
            // Reads slots 0.._count-1 in array order, not oldest-first. Sum, min and max don't
            // depend on order, and until the buffer fills only those slots have been written.
            for (int i = 0; i < _count; i++)
            {
                float t = _frameTimesMs[i];
                total += t;
                if (t < _minMs) { _minMs = t; }
                if (t > _maxMs) { _maxMs = t; }
            }

            // Total time over frame count, not a mean of per-frame FPS: 120 frames summing to 2000
            // ms give 60 fps.
            _smoothedFps = _count > 0 ? 1000f * _count / total : 0f;

            // ---- Spike detection ----------------------------------

            // Snapshot GC counters this frame for diff.
            int  gen0 = GC.CollectionCount(0);
            int  gen1 = GC.CollectionCount(1);
            int  gen2 = GC.CollectionCount(2);
            // Passing false means the reading does not itself force a collection.
            long managed = GC.GetTotalMemory(false);

            // The -999 start value lets the first spike log at once. With a 0.25 s cooldown, a
            // second 210 ms frame right after a logged one (about 0.21 s later) is not logged.
            if (ms > SPIKE_THRESHOLD_MS &&
                Time.realtimeSinceStartup - _lastSpikeLogTime > SPIKE_COOLDOWN)
            {
                _lastSpikeLogTime = Time.realtimeSinceStartup;

                float instantFps  = 1000f / ms;
                int   dGen0       = gen0 - _lastGen0;
                int   dGen1       = gen1 - _lastGen1;
                int   dGen2       = gen2 - _lastGen2;
                long  dBytes      = managed - _lastManagedBytes;
                long  managedMB   = managed / (1024 * 1024);
                // Integer division truncates toward zero, so -1500 bytes shows as -1KB and any
                // change under 1024 bytes shows as 0.
                long  dBytesKB    = dBytes  / 1024;

                string hint = ClassifySpike(dGen0, dGen1, dGen2, dBytes, ms);

                Debug.LogWarning(
                    $"[FpsCounter] Frame spike: {ms:F1}ms ({instantFps:F0} fps) " +
                    $"at t={Time.realtimeSinceStartup:F2}s | " +
                    $"{hint} | " +
                    $"GC gen0+{dGen0} gen1+{dGen1} gen2+{dGen2} | " +
                    $"managed {managedMB}MB (Δ{dBytesKB:+#;-#;0}KB)");
            }

            // The snapshot is refreshed every frame, not only after a spike, so the logged deltas
            // cover just the last frame. Inside the spike branch they would add up since the
            // previous spike. On the very first frame the deltas equal the totals since process
            // start.
            _lastGen0        = gen0;
            _lastGen1        = gen1;
            _lastGen2        = gen2;
            _lastManagedBytes = managed;

            // ---- F3 toggle ----------------------------------------

            var kb = Keyboard.current;
            // Keyboard.current is null when no keyboard is present, so the toggle is skipped
            // instead of throwing.
            if (kb != null && kb.f3Key.wasPressedThisFrame)
            {
                _showOverlay = !_showOverlay;
            }
        }

        // -------------------------------------------------------
        // OnGUI — self-drawn IMGUI overlay, no UI prefab needed
        // -------------------------------------------------------

        private void OnGUI()
        {
            if (!_showOverlay) { return; }

            const float w   = 170f;
            const float h   =  66f;
            const float pad =  10f;

            // Anchored top-right: on a 1920-wide screen the box starts at x = 1740.
            Rect boxRect = new Rect(Screen.width - w - pad, pad, w, h);

            var style = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize  = 12,
                padding   = new RectOffset(8, 8, 4, 4),
                normal    = { textColor = GetFpsColor() }
            };

            string label =
                $"FPS: {_smoothedFps:F0}\n" +
                $"last: {_lastMs:F1}ms\n" +
                $"min/max: {_minMs:F1} / {_maxMs:F1}ms";

            GUI.Box(boxRect, label, style);
        }

        // -------------------------------------------------------
        // Spike classification
        // -------------------------------------------------------

        private static string ClassifySpike(int dGen0, int dGen1, int dGen2,
                                             long dBytes, float ms)
        {
            // The first match wins, so the highest collected generation is reported. A 200–300 ms
            // frame with no collection and under 4 MiB (4,194,304 bytes) of growth falls through
            // to unclassified.
            if (dGen2 > 0) return "LIKELY: gen2 GC (large heap collection)";
            if (dGen1 > 0) return "LIKELY: gen1 GC";
            if (dGen0 > 0 && ms > 100f) return "LIKELY: gen0 GC (big allocation burst)";
            if (dGen0 > 0) return "maybe: gen0 GC";
            if (dBytes > 4 * 1024 * 1024) return "LIKELY: large native/managed allocation";
            if (ms > 300f) return "LIKELY: shader compile / asset load / main-thread stall (no GC)";
            return "unclassified (no GC, small alloc)";
        }

        // -------------------------------------------------------
        // Color helpers
        // -------------------------------------------------------

        private Color GetFpsColor()
        {
            if (_smoothedFps >= 55f) return Color.green;
            if (_smoothedFps >= 30f) return Color.yellow;
            return new Color(1f, 0.4f, 0.4f);   // red
        }
    }
}
