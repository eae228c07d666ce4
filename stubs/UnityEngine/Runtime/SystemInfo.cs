// Stand-in for part of the Unity engine (not the engine): SystemInfo, Cursor, KeyCode, profiling and accessibility, as a desktop with a capable GPU answers them.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    [Flags]
    public enum CopyTextureSupport { Basic = 1 }

    public enum GraphicsDeviceType { Vulkan = 21 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => "Stand-in CPU renderer";
        public static int graphicsMemorySize => 4096;
        public static bool supportsAsyncGPUReadback => true;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string deviceModel => "PC";
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public sealed class Font : Object
    {
        /// <summary>The font files in the usual Linux font folders.</summary>
        public static string[] GetPathsToOSFonts()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new[] { "/usr/share/fonts", "/usr/local/share/fonts", System.IO.Path.Combine(home, ".local/share/fonts"), System.IO.Path.Combine(home, ".fonts") }
                .Where(System.IO.Directory.Exists)
                .SelectMany(d => System.IO.Directory.EnumerateFiles(d, "*", System.IO.SearchOption.AllDirectories))
                .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }

    public enum KeyCode { Backspace = 8, Tab = 9, Return = 13, Delete = 127, KeypadEnter = 271 }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet;
        public static long GetTotalReservedMemoryLong() => Math.Max(Environment.WorkingSet, System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64);

        /// <summary>A texture's pixels at four bytes each; other objects count nothing.</summary>
        public static long GetRuntimeMemorySizeLong(Object o) => o is Texture t && t ? 4L * t.width * t.height : 0L;
    }
}

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        public static ProfilerCategory Memory => default;
    }

    /// <summary>Reads its counter live: used memory from the process, GC memory from the GC, texture memory from the live textures.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        string counter;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName) => new ProfilerRecorder { counter = statName };

        public long LastValue => counter switch
        {
            "Total Used Memory" => Environment.WorkingSet,
            "GC Used Memory" => GC.GetTotalMemory(false),
            "Texture Memory" => UnityEngine.Object.Live().OfType<UnityEngine.Texture>().Sum(t => UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(t)),
            _ => 0L
        };

        public void Dispose() { }
    }
}

namespace UnityEngine.Accessibility
{
    public static class AccessibilitySettings
    {
        /// <summary>A desktop without a system font scale: always 1, and the event never fires.</summary>
        public static float fontScale => 1f;
        public static event Action<float> fontScaleChanged { add { } remove { } }
    }
}

namespace UnityEngine.Events { internal static class Namespace { } }
namespace UnityEngine.TextCore.LowLevel { internal static class Namespace { } }
namespace UnityEngine.InputSystem.UI { internal static class Namespace { } }
