using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TacticsGame.Network
{
    /// <summary>
    /// Runs one player's asynchronous server work one item at a time, in order, each started on
    /// the main thread (Mirror is main-thread only). A faulted item is logged and the queue moves on.
    /// </summary>
    public sealed class PerPlayerCommandQueue
    {
        private readonly object _gate = new object();
        private readonly Queue<Func<Task>> _pending = new Queue<Func<Task>>();
        private readonly SynchronizationContext _mainContext;
        private readonly int _mainThreadId;
        private bool _running;
        private bool _cancelled;

        /// <summary>Creates the queue; must be called on the main thread.</summary>
        public PerPlayerCommandQueue()
        {
            _mainContext = SynchronizationContext.Current;
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>Appends <paramref name="work"/>; it starts when every earlier item has finished. Ignored after <see cref="Cancel"/>.</summary>
        public void Enqueue(Func<Task> work)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));

            lock (_gate)
            {
                if (_cancelled)
                {
                    Debug.LogWarning("[PerPlayerCommandQueue] queue was cancelled; command dropped");
                    return;
                }
                _pending.Enqueue(work);
                if (_running) return;
                _running = true;
            }

            RunOnMainThread(Drain);
        }

        /// <summary>Drops every pending item and refuses new ones (a running item is not interrupted).</summary>
        public void Cancel()
        {
            lock (_gate)
            {
                _cancelled = true;
                _pending.Clear();
            }
        }

        // Runs queued items on the main thread until the queue is empty, or until an
        // item does not complete synchronously; its completion resumes the drain.
        private void Drain()
        {
            while (true)
            {
                Func<Task> work;
                lock (_gate)
                {
                    if (_cancelled || _pending.Count == 0)
                    {
                        _pending.Clear();
                        _running = false;
                        return;
                    }
                    work = _pending.Dequeue();
                }

                Task task;
                try
                {
                    task = work();
                }
                catch (Exception e)
                {
                    LogFault(e);
                    continue;
                }

                if (task == null) continue;
                if (task.IsCompleted)
                {
                    ObserveFault(task);
                    continue;
                }

                task.ContinueWith(t =>
                {
                    ObserveFault(t);
                    RunOnMainThread(Drain);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return;
            }
        }

        private void RunOnMainThread(Action action)
        {
            if (_mainContext == null || Thread.CurrentThread.ManagedThreadId == _mainThreadId)
            {
                action();
                return;
            }
            _mainContext.Post(_ => action(), null);
        }

        private static void ObserveFault(Task task)
        {
            if (task.IsFaulted)
                LogFault(task.Exception?.GetBaseException());
            else if (task.IsCanceled)
                Debug.LogWarning("[PerPlayerCommandQueue] queued command was cancelled");
        }

        private static void LogFault(Exception e)
        {
            Debug.LogException(new Exception("[PerPlayerCommandQueue] queued command faulted", e));
        }
    }
}
