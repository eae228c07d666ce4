// Stand-in for part of the Unity engine (not the engine): ray with a unit direction.
namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 origin { get; set; }
        /// <summary>
        /// Kept as given when set, unlike Unity, whose setter normalises.
        /// </summary>
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }
}
