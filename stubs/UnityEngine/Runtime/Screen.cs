// Stand-in for part of the Unity engine (not the engine): Screen, a fixed window the Player or tests may resize.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 800;
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0, 0, width, height);

        internal static void Set(int w, int h) { width = w; height = h; }
        internal static void Reset() => Set(1280, 800);
    }
}
