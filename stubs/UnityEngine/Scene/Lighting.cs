// Stand-in for part of the Unity engine (not the engine): Light and RenderSettings, which keep what is set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Directional = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        static RenderSettings() { PlayerLoop.Resetting += () => ambientProbe = default; }

        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

}
