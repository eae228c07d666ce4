// Stand-in for part of the Unity engine (not the engine): Object, with Unity's rule that a destroyed object equals null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only HideAndDontSave is defined here; Unity's HideFlags has more flags.
    /// </summary>
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0 }

    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        // Every object lives here weakly, so FindObjectsOfTypeAll and PlayerLoop.Reset can reach it;
        // GameObjects are also held strongly by the scene until destroyed.
        static readonly List<WeakReference<Object>> all = new List<WeakReference<Object>>();
        static int prunedAt = 64;

        public Object()
        {
            lock (all) {
                if (all.Count >= prunedAt) { all.RemoveAll(w => !w.TryGetTarget(out _)); prunedAt = Math.Max(64, all.Count * 2); }
                all.Add(new WeakReference<Object>(this));
            }
        }

        public string name
        {
            get { return this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : objectName; }
            set { if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value; else objectName = value ?? ""; }
        }

        /// <summary>
        /// This is only stored and nothing here reads it. Unity uses these flags to hide an object
        /// from the hierarchy and keep it from being saved.
        /// </summary>
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Marks the object for destruction at the end of the current frame (PlayerLoop.Frame).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            PlayerLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>Runs the object's own teardown (components: OnDisable/OnDestroy; GameObjects: the hierarchy).</summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
            OnDestroyed();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = (T)original.Copy();
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            if (copy is GameObject go && go.activeInHierarchy) go.HierarchyActiveChanged(true);
            return copy;
        }

        /// <summary>Makes the copy for Instantiate; parts with arrays or hierarchies override it.</summary>
        internal virtual Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            Track(copy);
            return copy;
        }

        /// <summary>Registers an object made without its constructor (MemberwiseClone).</summary>
        internal static void Track(Object o) { lock (all) all.Add(new WeakReference<Object>(o)); }

        /// <summary>Hook for a part to drop state when its object is destroyed.</summary>
        internal virtual void OnDestroyed() { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var o in Live())
                if (o is T t && (!(o is Component c) || c.gameObject.activeInHierarchy) && (!(o is GameObject g) || g.activeInHierarchy)) found.Add(t);
            return found.ToArray();
        }

        /// <summary>Every object not yet destroyed, oldest first.</summary>
        internal static List<Object> Live()
        {
            var live = new List<Object>();
            lock (all)
                foreach (var w in all)
                    if (w.TryGetTarget(out var o) && !o.destroyed) live.Add(o);
            return live;
        }
    }
}
