// Stand-in for part of the Unity engine (not the engine): GameObject, its components, activation and deep copy.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only Plane exists in this stub, whereas Unity's enum also has Sphere, Capsule, Cylinder,
    /// Cube and Quad.
    /// </summary>
    public enum PrimitiveType { Plane = 4 }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        Transform own;
        bool active = true;
        internal bool asset;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AttachNew(own = new Transform());
            PlayerLoop.Register(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => own;
        /// <summary>
        /// Any int is kept here, whereas Unity takes only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        public Scene scene { get; internal set; } = SceneManager.main;
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !active || asset) return false;
                var parent = transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>A Plane is a 10 by 10 square on XZ facing up, with a MeshFilter, MeshRenderer and MeshCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The plane here has four vertices and two triangles, where Unity's plane is an 11 by
            // 11 grid of vertices. No material is assigned, while Unity gives the renderer its
            // default material.
            var mesh = new Mesh
            {
                name = type.ToString(),
                vertices = new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) },
                normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up },
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                triangles = new[] { 0, 2, 3, 0, 3, 1 }
            };
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachNew(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Activate();
            return component;
        }

        void AttachNew(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive, true);
            return found.ToArray();
        }

        /// <summary>A prefab asset is in no scene, yet a search of its own hierarchy sees its active objects.</summary>
        void Collect<T>(List<T> found, bool includeInactive, bool top)
        {
            if (!includeInactive && !(top && !asset ? activeInHierarchy : active)) return;
            foreach (var c in components) if (c is T t) found.Add(t);
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive, false);
        }

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool wasActive = activeInHierarchy;
            active = value;
            if (wasActive != activeInHierarchy) HierarchyActiveChanged(!wasActive);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through the hierarchy after activeInHierarchy changed.</summary>
        internal void HierarchyActiveChanged(bool nowActive)
        {
            if (!active) return;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour b) { if (nowActive) b.Activate(); else b.Deactivate(); }
            foreach (var child in transform.children.ToArray()) child.gameObject.HierarchyActiveChanged(nowActive);
        }

        internal bool destroying;

        internal override void DestroyNow()
        {
            if (destroying) return;
            if (activeInHierarchy) HierarchyActiveChanged(false);
            destroying = true;
            foreach (var child in own.children.ToArray()) child.gameObject.DestroyNow();
            own.SetParent(null, false);
            for (int i = components.Count - 1; i >= 0; i--) components[i].DestroyNow();
            PlayerLoop.Unregister(this);
            base.DestroyNow();
        }

        internal void RemoveComponent(Component component) => components.Remove(component);

        /// <summary>Deep copy: the hierarchy and its components; references between them are pointed at the copies.</summary>
        internal override Object Copy()
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            copy.transform.Unparent(transform);
            return copy;
        }

        GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)MemberwiseClone();
            Track(copy);
            PlayerLoop.Register(copy);
            map[this] = copy;
            copy.asset = false;
            copy.components = new List<Component>();
            foreach (var c in components)
            {
                var cc = c.CopyComponent();
                map[c] = cc;
                copy.AttachNew(cc);
                if (cc is Transform t) copy.own = t;
            }
            copy.own.children = new List<Transform>();
            foreach (var child in own.children)
            {
                var childCopy = child.gameObject.CopyTree(map);
                childCopy.own.parentTransform = copy.own;
                copy.own.children.Add(childCopy.own);
            }
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(c) is Object target && map.TryGetValue(target, out var copied))
                        field.SetValue(c, copied);
        }
    }
}
