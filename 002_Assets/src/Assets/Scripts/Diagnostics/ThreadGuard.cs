using System;
using System.Diagnostics;
using System.Threading;

namespace TacticsGame.Diagnostics
{
    /// <summary>
    /// Tiny debug-only assertions that a method runs on the right thread.
    /// Wraps the error in a descriptive InvalidOperationException so the
    /// stack trace points straight at the offending call site instead of
    /// a confusing Unity main-thread API crash (MissingReferenceException,
    /// AccessViolation, inside a Task, swallowed as a Task fault, etc.).
    ///
    /// Both calls are Conditional-attributed to UNITY_EDITOR/DEVELOPMENT_BUILD
    /// so they compile to a no-op in release builds - zero per-call cost.
    /// </summary>
    public static class ThreadGuard
    {
        /// <summary>
        /// -1 marks "not captured", since managed thread ids are always positive and so can never
        /// match it.
        /// </summary>
        private static int _mainThreadId = -1;

        /// <summary>Call this once from Awake/Start before using the guards.</summary>
        public static void CaptureMainThread()
        {
            // Whichever thread calls this becomes the reference for both guards, and a later call
            // overwrites it. Calling it from a worker thread would invert both assertions.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Both asserts pass silently until capture, so check this if a guard that never fires is
        /// suspicious.
        /// </summary>
        public static bool IsInitialized => _mainThreadId != -1;

        /// <summary>
        /// Throws if the caller is NOT on the Unity main thread. Use at the top
        /// of any method that reads Time, calls UnityEngine.Random, Instantiate,
        /// rigidbody APIs, or anything else Unity-affine.
        /// </summary>
        [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
        public static void AssertMainThread()
        {
            if (_mainThreadId == -1) return;  // not initialized yet, allow freely
            if (Thread.CurrentThread.ManagedThreadId == _mainThreadId) return;

            throw new InvalidOperationException(
                $"[ThreadGuard] Method must run on Unity main thread (id={_mainThreadId}) " +
                $"but was called from thread {Thread.CurrentThread.ManagedThreadId}. " +
                $"Likely cause: a Unity API (Time.*, UnityEngine.Random, Instantiate, etc.) " +
                $"is being called from a Task.Run or background thread."
            );
        }

        /// <summary>
        /// Throws if the caller IS the main thread. Use to flag work that
        /// should be hoisted onto a thread pool.
        /// </summary>
        [Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
        public static void AssertWorkerThread()
        {
            // Before capture this guard passes on every thread, the same as AssertMainThread.
            if (_mainThreadId == -1) return;
            // Any thread other than the captured one counts as a worker here.
            if (Thread.CurrentThread.ManagedThreadId != _mainThreadId) return;

            throw new InvalidOperationException(
                $"[ThreadGuard] Method must run on a worker thread but was called from " +
                $"the Unity main thread (id={_mainThreadId}). " +
                $"Likely cause: the caller forgot to wrap this in Task.Run, which will " +
                $"block the frame and defeats the async design."
            );
        }
    }
}
