using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace PuppetAtelier
{
    /// <summary>
    /// The decisions about the device itself, gathered in one place: threads,
    /// GPU copies, memory budgets, canvas and preview sizes.
    /// Callers ask this surface; what it answers is known by the platform and
    /// by hardware.
    /// </summary>
    public static class PlatformRuntime
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr window, int command);

        /// <summary>
        /// Makes a Windows player window disappear before shutdown starts,
        /// instead of lingering on the desktop while Unity finishes cleanup.
        /// </summary>
        public static void HideWindowForQuit()
        {
            using (var current = System.Diagnostics.Process.GetCurrentProcess())
            {
                var window = current.MainWindowHandle;
                // 0 is SW_HIDE. A process without a main window has a zero handle and is left as
                // it is.
                if (window != IntPtr.Zero) ShowWindow(window, 0);
            }
        }

        /// <summary>The process's command-line arguments. Ordinary code may
        ///                    not name System.Environment, so the one reader
        ///                    stands here; callers read the array.</summary>
        public static readonly string[] Arguments = ReadArguments();

        /// <summary>The device's own words for itself, with the test switch
        ///                    --atelier-mobile-preview.</summary>
        public static readonly bool Mobile = Application.isMobilePlatform || Array.IndexOf(Arguments, "--atelier-mobile-preview") >= 0;

        /// <summary>False in the web build, which has no threads.</summary>
        public static bool Threads = Application.platform != RuntimePlatform.WebGLPlayer;

        /// <summary>Runs a task on the threads, and where there are none
        ///                    runs it right here, returning a finished task.</summary>
        public static Task Run(Action work)
        {
            if (Threads) return Task.Run(work);
            // An exception becomes a faulted task, the same shape Task.Run gives, so callers
            // handle both paths alike.
            try { work(); return Task.CompletedTask; }
            catch (Exception e) { return Task.FromException(e); }
        }

        public static Task<T> Run<T>(Func<T> work)
        {
            if (Threads) return Task.Run(work);
            try { return Task.FromResult(work()); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }

        public static void For(int from, int to, Action<int> body)
        {
            // With threads the body runs concurrently and in no set order, so it must not depend
            // on order or share unguarded state.
            if (Threads) Parallel.For(from, to, body);
            else for (int i = from; i < to; i++) body(i);
        }

        /// <summary>Whether this device can copy textures on the GPU, asked
        /// once of SystemInfo; the setter overrides the answer.</summary>
        public static bool NativeCopies
        {
            get
            {
                // SystemInfo is asked only the first time; a value from the setter takes
                // precedence over it.
                if (nativeCopies.HasValue) return nativeCopies.Value;
                bool supported = SystemInfo.copyTextureSupport.HasFlag(CopyTextureSupport.Basic);
                nativeCopies = supported;
                return supported;
            }
            set { nativeCopies = value; }
        }
        static bool? nativeCopies;

        /// <summary>Whether the platform copies by drawing instead — the web build.</summary>
        public static bool DrawnCopies(RuntimePlatform platform)
        {
            return platform == RuntimePlatform.WebGLPlayer;
        }

        public static int DefaultResolution(bool mobile)
        {
            return mobile ? 1024 : 2048;
        }

        public static long HistoryBudget(bool mobile)
        {
            return HistoryBudget(mobile, SystemInfo.graphicsMemorySize, Application.platform == RuntimePlatform.WebGLPlayer);
        }

        /// <summary>The web build gets a fixed budget; elsewhere it follows
        /// the graphics memory.</summary>
        public static long HistoryBudget(bool mobile, int graphicsMegabytes, bool web)
        {
            // 32 MB on mobile and 64 MB on desktop, whatever the graphics memory.
            if (web) return (mobile ? 32 : 64) * 1024L * 1024L;
            return HistoryBudget(mobile, graphicsMegabytes);
        }

        /// <summary>
        /// Desktop: 4096 MB gives 256 MB, 1024 MB rises to 96 and 16384 MB stops at 512. Mobile:
        /// 3072 MB gives 48 MB and 1024 MB rises to 32. Multiplying by 1024L makes the result long.
        /// </summary>
        public static long HistoryBudget(bool mobile, int graphicsMegabytes)
        {
            // A share of the graphics memory, held between a floor and a
            // ceiling, in megabytes.
            return (mobile
                ? Math.Clamp(graphicsMegabytes / 64, 32, 64)
                : Math.Clamp(graphicsMegabytes / 16, 96, 512)) * 1024L * 1024L;
        }

        /// <summary>Ceiling on the preview's long edge: the preview is a
        /// glance, and beyond this it only buys a slower GPU readback.</summary>
        public static int VisibilitySize(bool mobile)
        {
            return mobile ? 1024 : 1536;
        }

        /// <summary>The size of the shelf previews: 256 on desktops, 128 on
        ///                    mobile devices with enough memory, and none on
        ///                    those with less.</summary>
        public static int ShelfPreview(bool mobile, int memoryMegabytes)
        {
            // The floor is 3000 MB.
            return mobile ? (memoryMegabytes >= MobilePreviewFloorMB ? 128 : 0) : 256;
        }

        /// <summary>The GPU texture formats and copies the app depends on.
        ///                    Returns the first problem this device has, or
        ///                    null if everything it checks is in place.</summary>
        public static Phrase GraphicsProblem()
        {
            // Both formats are required, and the first missing one is named in the phrase.
            foreach (var format in new[] { RenderTextureFormat.ARGB32, RenderTextureFormat.ARGBHalf })
                if (!SystemInfo.SupportsRenderTextureFormat(format))
                    return Phrase.Of("fatal.surfaces", "format", format.ToString());

            // Either GPU copies or drawn copies will do; a device without both cannot run.
            if (!NativeCopies && !DrawnCopies(Application.platform))
                return Phrase.Of("fatal.copies");

            return null;
        }

        /// <summary>A stored canvas size this device can use: 1024 everywhere,
        /// 2048 only off mobile devices; anything else falls back to the default.</summary>
        public static int CanvasResolution(int stored, bool mobile)
        {
            // A stored 2048 on mobile becomes 1024, and a stored 0 or any other size becomes the
            // default.
            return stored == 1024 || (!mobile && stored == 2048) ? stored : DefaultResolution(mobile);
        }

        /// <summary>The device's safe area as a viewport rect: lower left
        ///                    origin, 0..1 — the one conversion shared by
        ///                    tests and layout.</summary>
        public static Rect SafeArea(Rect safe, int width, int height)
        {
            // A zero size would divide by zero, so the whole viewport is answered.
            if (width <= 0 || height <= 0) return new Rect(0, 0, 1, 1);
            // The input's y counts from the top: on a 1000-pixel screen, y 0 and height 950 give y
            // 0.05 and height 0.95.
            return new Rect(safe.x / width, 1f - safe.yMax / height, safe.width / width, safe.height / height);
        }

        // Below this much memory, mobile devices keep no shelf previews.
        const int MobilePreviewFloorMB = 3000;

        /// <summary>Reads the process's command-line arguments.</summary>
        static string[] ReadArguments()
        {
            // The first element is the program itself.
            return Environment.GetCommandLineArgs();
        }
    }
}
