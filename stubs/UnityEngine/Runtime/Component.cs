// Stand-in for part of the Unity engine (not the engine): Component and Behaviour.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();

        /// <summary>The component's copy for GameObject.Copy; the GameObject fixes its links.</summary>
        internal virtual Component CopyComponent()
        {
            var copy = (Component)MemberwiseClone();
            Track(copy);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole GameObject in this stub, unlike Unity,
            // which refuses and logs an error.
            if (this is Transform && !owner.destroying) { owner.DestroyNow(); return; }
            owner.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool enabledSelf = true;

        public bool enabled
        {
            get { return enabledSelf; }
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour b && owner != null && owner.activeInHierarchy) { if (value) b.Activate(); else b.Deactivate(); }
            }
        }

        public bool isActiveAndEnabled => enabledSelf && owner != null && owner.activeInHierarchy;
    }
}
