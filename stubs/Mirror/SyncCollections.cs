// Stand-in for Mirror's synced collections (SyncSet<T>, SyncHashSet<T>; Mirror networking), written for
// this project's callers. Server and host client share the object here, so a change raises the callbacks at once.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>A set whose changes raise <see cref="OnChange"/> (and OnAdd/OnRemove/OnClear).</summary>
    public class SyncSet<T> : ICollection<T>, IReadOnlyCollection<T>
    {
        public enum Operation : byte { OP_ADD, OP_REMOVE, OP_CLEAR }

        protected readonly ISet<T> objects;

        /// <summary>(operation, item); item is default for OP_CLEAR.</summary>
        public Action<Operation, T> OnChange;
        public Action<T> OnAdd;
        public Action<T> OnRemove;
        public Action OnClear;

        public SyncSet(ISet<T> set) { objects = set ?? throw new ArgumentNullException(nameof(set)); }

        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public bool Add(T item)
        {
            if (!objects.Add(item)) return false;
            Raise(Operation.OP_ADD, item);
            return true;
        }

        void ICollection<T>.Add(T item) => Add(item);

        public bool Remove(T item)
        {
            if (!objects.Remove(item)) return false;
            Raise(Operation.OP_REMOVE, item);
            return true;
        }

        public void Clear()
        {
            objects.Clear();
            Raise(Operation.OP_CLEAR, default);
        }

        public bool Contains(T item) => objects.Contains(item);
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Raise(Operation op, T item)
        {
            try
            {
                switch (op)
                {
                    case Operation.OP_ADD: OnAdd?.Invoke(item); break;
                    case Operation.OP_REMOVE: OnRemove?.Invoke(item); break;
                    case Operation.OP_CLEAR: OnClear?.Invoke(); break;
                }
                OnChange?.Invoke(op, item);
            }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>A SyncSet backed by a HashSet.</summary>
    public class SyncHashSet<T> : SyncSet<T>
    {
        public SyncHashSet() : this(EqualityComparer<T>.Default) { }
        public SyncHashSet(IEqualityComparer<T> comparer) : base(new HashSet<T>(comparer ?? EqualityComparer<T>.Default)) { }
    }
}
