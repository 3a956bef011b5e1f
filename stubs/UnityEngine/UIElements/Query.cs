// Stand-in for UI Toolkit's queries (UnityEngine.UIElements: UQueryExtensions Q/Query, UQueryBuilder<T>),
// written for this project's callers. A query walks the element and its descendants depth first, in tree
// order, and keeps those of type T with the given name and class.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        /// <summary>The first element (this one or a descendant) of type T with that name and class, or null.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            T found = null;
            UQueryBuilder<T>.Walk(e, name, className, x => { found = x; return false; });
            return found;
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className);
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            Walk(_root, _name, _className, x => { list.Add(x); return true; });
            return list;
        }

        /// <summary>Visits matching elements in tree order until visit returns false; returns false if stopped.</summary>
        internal static bool Walk(VisualElement e, string name, string className, Func<T, bool> visit)
        {
            if (e == null) return true;
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
                if (!visit(t)) return false;
            foreach (var c in e.HierarchyChildren)
                if (!Walk(c, name, className, visit)) return false;
            return true;
        }
    }
}
