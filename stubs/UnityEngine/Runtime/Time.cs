// Stand-in for part of the Unity engine (not the engine): Time, advanced by PlayerLoop.Frame.
namespace UnityEngine
{
    public static class Time
    {
        internal static float now, delta, fixedClock;
        internal static int frames;
        internal static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public static float time => now;
        public static float unscaledTime => now;
        public static float unscaledDeltaTime => delta;
        public static int frameCount => frames;

        /// <summary>The wall clock; with PlayerLoop.FixedStep set, the simulated clock so runs repeat exactly.</summary>
        public static float realtimeSinceStartup => PlayerLoop.FixedStep > 0 ? fixedClock : (float)clock.Elapsed.TotalSeconds;
    }
}
