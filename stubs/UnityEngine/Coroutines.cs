// Stand-in for UnityEngine.Coroutine, YieldInstruction, WaitForSeconds and Awaitable (Unity engine), written for this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>Resumes the coroutine once this many seconds of game time have passed.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inline) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _root;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        int _resumeFrame;
        float _resumeTime = float.NegativeInfinity;
        Coroutine _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _root = routine; _stack.Push(routine); }

        internal bool ReadyToResume()
        {
            if (_waitFor != null && !_waitFor._done) return false;
            return Time.frameCount >= _resumeFrame && Time.time + 1e-6f >= _resumeTime;
        }

        /// <summary>Runs the coroutine until its next wait.</summary>
        internal void Advance()
        {
            _waitFor = null;
            _resumeTime = float.NegativeInfinity;
            while (!_done)
            {
                if (_stack.Count == 0) { _done = true; return; }
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); _done = true; _stack.Clear(); return; }
                if (_done) return; // stopped from inside
                if (!moved) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null:
                        _resumeFrame = Time.frameCount + 1; return;
                    case WaitForSeconds w:
                        _resumeFrame = Time.frameCount + 1; _resumeTime = Time.time + w._seconds; return;
                    case Coroutine co:
                        if (co._done) continue;
                        _waitFor = co; return;
                    case IEnumerator nested:
                        _stack.Push(nested); continue;
                    default:
                        _resumeFrame = Time.frameCount + 1; return;
                }
            }
        }
    }

    /// <summary>Awaitable of Unity 2023+: completes on a later frame; continuations run on the main thread.</summary>
    public class Awaitable
    {
        int _frame;
        float _time;
        bool _completed;
        Action _continuation;

        Awaitable() { }

        /// <summary>Completes at the next frame.</summary>
        public static Awaitable NextFrameAsync()
        {
            var a = new Awaitable { _frame = Time.frameCount + 1, _time = float.NegativeInfinity };
            Engine.AddAwaitable(a);
            return a;
        }
        /// <summary>Completes once the given seconds of game time have passed.</summary>
        public static Awaitable WaitForSecondsAsync(float seconds)
        {
            var a = new Awaitable { _frame = Time.frameCount + 1, _time = Time.time + seconds };
            Engine.AddAwaitable(a);
            return a;
        }

        internal bool IsDue() => Time.frameCount >= _frame && Time.time + 1e-6f >= _time;
        internal void Complete()
        {
            _completed = true;
            var c = _continuation; _continuation = null;
            if (c == null) return;
            try { c(); } catch (Exception e) { Debug.LogException(e); }
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable _a;
            public Awaiter(Awaitable a) { _a = a; }
            public bool IsCompleted => _a._completed;
            public void OnCompleted(Action continuation) { if (_a._completed) continuation(); else _a._continuation += continuation; }
            public void GetResult() { }
        }
    }
}
