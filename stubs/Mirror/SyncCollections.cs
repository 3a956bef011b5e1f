// Stand-in for Mirror's synced collections (SyncSet<T>, SyncHashSet<T>, SyncList<T>; Mirror networking), written for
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

        public new HashSet<T>.Enumerator GetEnumerator() => ((HashSet<T>)objects).GetEnumerator();
    }

    /// <summary>A list whose changes raise <see cref="OnChange"/> with (operation, index, item).</summary>
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte { OP_ADD, OP_SET, OP_INSERT, OP_REMOVEAT, OP_CLEAR }

        private readonly List<T> objects = new List<T>();
        private readonly IEqualityComparer<T> comparer;

        /// <summary>(operation, index, item): the new item for add/insert/set, the removed item for remove; default for clear.</summary>
        public Action<Operation, int, T> OnChange;

        public SyncList() : this(EqualityComparer<T>.Default) { }
        public SyncList(IEqualityComparer<T> comparer) { this.comparer = comparer ?? EqualityComparer<T>.Default; }

        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => objects[index];
            set
            {
                if (comparer.Equals(objects[index], value)) return;
                objects[index] = value;
                Raise(Operation.OP_SET, index, value);
            }
        }

        public void Add(T item)
        {
            objects.Add(item);
            Raise(Operation.OP_ADD, objects.Count - 1, item);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range) Add(item);
        }

        public void Insert(int index, T item)
        {
            objects.Insert(index, item);
            Raise(Operation.OP_INSERT, index, item);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T old = objects[index];
            objects.RemoveAt(index);
            Raise(Operation.OP_REMOVEAT, index, old);
        }

        public void Clear()
        {
            objects.Clear();
            Raise(Operation.OP_CLEAR, 0, default);
        }

        public int IndexOf(T item)
        {
            for (int i = 0; i < objects.Count; i++) if (comparer.Equals(objects[i], item)) return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);
        public List<T>.Enumerator GetEnumerator() => objects.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();

        private void Raise(Operation op, int index, T item)
        {
            try { OnChange?.Invoke(op, index, item); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
