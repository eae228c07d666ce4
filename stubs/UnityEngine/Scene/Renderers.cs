// Stand-in for part of the Unity engine (not the engine): MeshFilter, Renderer and MeshRenderer, which keep what is set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Nothing is drawn: a renderer keeps its settings and reports its mesh's bounds in world space.</summary>
    public class Renderer : Component
    {
        public bool enabled => true;
        public bool forceRenderingOff => false;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Material sharedMaterial { get; set; }

        public Bounds bounds => Physics.WorldBounds(GetComponent<MeshFilter>()?.sharedMesh, transform);

        /// <summary>Per-renderer shader values only change what is drawn.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class MeshRenderer : Renderer { }
}
