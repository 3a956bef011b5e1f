/*
 * Starts a task without awaiting it and logs any fault to the Unity console, tagged with the given
 * context or else the calling member's name.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

namespace TacticsGame.Network
{
    public static class TaskExtensions
    {
        public static void Forget(this Task task, string context = null,
                                  [CallerMemberName] string caller = null)
        {
            if (task == null)
                return;

            var label = context ?? caller ?? "Forget";
            // The label goes in as state so the lambda can stay static; the continuation runs only
            // when the task faults, not when it succeeds or is cancelled.
            _ = task.ContinueWith(static (t, state) =>
            {
                Debug.LogException(new Exception($"[Forget:{state}] background task faulted", t.Exception));
            }, label, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
