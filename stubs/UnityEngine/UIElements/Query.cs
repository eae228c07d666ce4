// Stand-in for part of the Unity engine (not the engine): UI Toolkit queries by type, name and class.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            foreach (var found in e.Query<T>(name, className).All()) return found;
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className, null);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string className = null) => e.Query<VisualElement>(null, className);
    }

    /// <summary>The element itself and its whole hierarchy, depth first, that are a T with the name and class asked for.</summary>
    public readonly struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;
        readonly Func<T, bool> filter;

        internal UQueryBuilder(VisualElement root, string name, string className, Func<T, bool> filter)
        {
            this.root = root;
            this.name = name;
            this.className = className;
            this.filter = filter;
        }

        internal IEnumerable<T> All()
        {
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)) && (filter == null || filter(t)))
                    yield return t;
                for (var i = e.hierarchy.childCount - 1; i >= 0; i--) stack.Push(e.hierarchy[i]);
            }
        }

        /// <summary>
        /// A second Where replaces the earlier predicate here instead of adding to it; in Unity,
        /// chained Where calls add up, and every predicate must hold.
        /// </summary>
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => new UQueryBuilder<T>(root, name, className, selectorPredicate);

        public List<T> ToList() => new List<T>(All());

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }
    }
}
